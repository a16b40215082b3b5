using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Threading.Tasks;
using TorveRia.Web.Services;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.AspNetCore.SignalR.Client;
using Microsoft.Extensions.Localization;
using Microsoft.Extensions.Logging;
using Microsoft.JSInterop;

namespace TorveRia.Web.Pages
{
    /// <summary>
    /// The trigger board: a grid of tiles that fire compositions and drive their properties (slider, colour,
    /// text, toggle, group playback), with a right-click menu for rename, hide, favourite and tile size.
    /// Value changes pushed by the trigger hub are applied to the loaded controls live.
    /// </summary>
    [Authorize]
    [PanelAllowed]
    [Layout(typeof(Shared.TabLayout))]
    [Route("/trigger-ui")]
    public partial class TriggerUI : ComponentBase, IAsyncDisposable
    {
        [Inject] private NavigationManager Nav { get; set; } = null!;
        [Inject] private ILogger<TriggerUI> Logger { get; set; } = null!;
        [Inject] private SelfApiCookie SelfCookie { get; set; } = null!;   // authorises the hub connection: the cookie is forwarded on the hub request
        [Inject] private HttpClient Http { get; set; } = null!;
        [Inject] private IStringLocalizer<TriggerUI> L { get; set; } = null!;
        [Inject] private IJSRuntime JS { get; set; } = null!;     // the grid and its context menu are driven from JS
        [CascadingParameter] private Task<AuthenticationState>? AuthState { get; set; }  // role=panel: the trigger panel
        private bool panelRole;

        // ---- right-click menu -------------------------------------
        private Tile? menuTile;                         // the tile the board menu targets; null = the board itself
        private bool menuOpen;
        private double menuX, menuY;
        private const double MenuWidth = 244;

        private bool unsavedProject;
        private bool boardLoaded;
        private bool projectOpen;
        private bool editMode;
        private bool dragging;
        private string? resizingKey;
        private bool resetConfirm;
        private bool modeHelp;
        private double colorHue = 0;       // the remembered hue (degrees), kept while the value itself has none
        private Tile? colorTile;           // the colour-picker pane's tile (null = closed)
        private string? flashKey;            // the tile currently flashing, null = none
        private bool flashAlt;
        private double? master;             // the master slider (null = no master assigned), from the board endpoint
        private Guid? masterPropertyId;  // the master's composition property key
        private LiveDto? live;              // the now-playing indicator (null = nothing live), from the board endpoint
        private bool calendarRunning;
        private int compStamp, ctlStamp;    // running counters for tile keys
        private GroupsBoardDto? groupsBoard;  // the picker's data
        private int groupsStamp;
        private Microsoft.AspNetCore.SignalR.Client.HubConnection? _hub;
        private System.Threading.PeriodicTimer? _timer;       // the 1 s poll strand — see PollLoopAsync
        private Task? _pollTask;                              // the poll strand's task (stopped by DisposeAsync)
        private DotNetObjectReference<TriggerUI>? _selfRef;
        private bool _jsReady;
        private bool _needJsEnsure;
        private bool _disposed;                               // set once DisposeAsync has begun

        // ---- flash ----
        private const int FlashHoldMs = 500;     // how long the red edge shows before flipping green

        // ---- group-target picker ----
        private GroupTargetDto? pickerGroup;   // the group being managed
        private bool pickerPlaylists;          // the playlist columns flipped in
        private TriggerUI.Tile? textTile;      // the text-entry pane's tile (null = closed)
        private ElementReference textInput;
        private bool textFocusPending;

        // ---- colour picker ----
        private Services.WebHsv.Hsv ColorHsv => Services.WebHsv.FromRgb(Services.RgbwHex.Rgb(colorTile?.Ctl?.ColorValue));

        private string ColorHueCss => WebHsv.HueColor(colorHue);

        private static string Pct(double v) => (Math.Clamp(v, 0, 1) * 100).ToString("0.##", System.Globalization.CultureInfo.InvariantCulture);

        // the remembered hue only updates while the picked colour has one (not black/white/desaturated)
        private void SyncColorHue(Tile t)
        {
            var h = WebHsv.FromRgb(RgbwHex.Rgb(t.Ctl?.ColorValue));
            if (h.S > 0.001 && h.V > 0.001)
            {
                colorHue = h.H;
            }
        }

        private string ColorSvDotStyle { get { var h = ColorHsv; return $"left:{Pct(h.S)}%;top:{Pct(1 - h.V)}%"; } }

        private string ColorHueDotStyle => $"top:{Pct(colorHue / 360.0)}%";

        // the picker's JS reports a picked colour (live while dragging)
        [JSInvokable]
        public async Task OnColorPick(string key, string hex, double hue)
        {
            // Prefers the open picker's tile and falls back to a search by key, so a pick still
            // lands when the pane was opened for a different tile.
            var t = colorTile?.Key == key ? colorTile : tiles.FirstOrDefault(x => x.Key == key);
            if (t?.Ctl == null || !t.IsAssigned)
            {
                return;
            }
            colorHue = hue;
            t.Ctl.ColorValue = RgbwHex.SetRgb(t.Ctl.ColorValue, hex);
            await SendControlValue(t.Ctl);
            // The re-render is skipped while a drag is in progress, so the grid is not redrawn
            // under the pointer; the value has already been sent.
            if (!dragging)
            {
                await InvokeAsync(StateHasChanged);
            }
        }

        // JS calls this on right-click over a tile (key = "" for the bare board) with the viewport size.
        // Panel users never see the menu.
        [JSInvokable]
        public Task OnContextMenu(string key, double x, double y, double vw, double vh)
        {
            if (panelRole)
            {
                return Task.CompletedTask;
            }
            // A key that matches no tile also gives null, so the menu then opens as the board
            // menu.
            menuTile = string.IsNullOrEmpty(key) ? null : tiles.FirstOrDefault(t => t.Key == key);
            menuOpen = true;
            // A viewport size of 0 disables the overflow checks and keeps only the 8px minimum
            // margin.
            PlaceMenu(x, y, vw, vh);   // 0/0 = no measurement
            return InvokeAsync(StateHasChanged);
        }

        // position the menu so the whole panel stays on screen: the click point, pushed left/up when it would overflow
        private void PlaceMenu(double x, double y, double vw, double vh)
        {
            var h = MenuHeight();
            var nx = x;
            // Flips the menu to the left of the click point when its right edge would pass the
            // viewport. Example: x=1000, vw=1100 gives 1000+244+8=1252>1100, so nx=1000-244=756.
            if (vw > 0 && nx + MenuWidth + 8 > vw)
            {
                nx = Math.Max(8, x - MenuWidth);
            }
            if (nx < 8)
            {
                nx = 8;
            }
            var ny = y;
            // Pins the bottom edge 8px above the viewport instead of flipping. Example: vh=800,
            // h=300, y=700 gives ny=800-300-8=492.
            if (vh > 0 && ny + h + 8 > vh)
            {
                ny = Math.Max(8, vh - h - 8);
            }
            if (ny < 8)
            {
                ny = 8;
            }
            (menuX, menuY) = (nx, ny);
        }

        // approximate panel height for the flip: the head (56px) + per-entry rows (32px; 9px separators)
        private double MenuHeight()
        {
            // Built from the same entries that will be shown, so the estimate tracks the visible
            // rows. Example for the bare board with hidden tiles: 56+32 (edit)+32 (show hidden)+9
            // (separator)+32 (reset)=161.
            var h = 56.0;
            foreach (var e in MenuEntries())
            {
                h += e.Row == MenuRow.Separator ? 9 : 32;
            }
            return h;
        }

        private void CloseMenu()
        {
            // Closing is idempotent, so callers may close unconditionally.
            if (!menuOpen)
            {
                return;
            }
            menuOpen = false;
            menuTile = null;
        }
        private string MenuTitle => menuTile?.Title ?? L["PageTitle"];

        private string? MenuSubtitle => menuTile != null ? MetaLabel(menuTile) : L["MenuBoardSubtitle"];

        // The board menu, over a tile or the board's bare area.
        // Bare board: edit, show hidden, reset. Tile: rename, reset name, the tile's actions, fav/hide, size, edit.
        private List<MenuEntry> MenuEntries()
        {
            var outArr = new List<MenuEntry>();
            var t = menuTile;
            if (t == null)
            {
                outArr.Add(new MenuEntry(MenuRow.Command, "edit", editMode ? L["Done"] : L["EditLayout"], true, false, null, editMode));
                var hidden = tiles.Count(x => x.Hidden);
                if (hidden > 0)
                {
                    outArr.Add(new MenuEntry(MenuRow.Command, "showall", string.Format(L["MenuShowHidden"], hidden), true, false, null, false));
                }
                outArr.Add(new MenuEntry(MenuRow.Separator, string.Empty, string.Empty));
                outArr.Add(new MenuEntry(MenuRow.Command, "reset", L["ResetLayout"], true, true, null, false));
                return outArr;
            }

            outArr.Add(new MenuEntry(MenuRow.Command, "rename", L["MenuRename"], CanRename(t)));
            if (!string.IsNullOrEmpty(t.CustomName))
            {
                outArr.Add(new MenuEntry(MenuRow.Command, "resetname", L["MenuResetName"]));
            }

            var actions = TileActions(t);
            if (actions.Count > 0)
            {
                outArr.Add(new MenuEntry(MenuRow.Separator, string.Empty, string.Empty));
                outArr.AddRange(actions);
            }

            outArr.Add(new MenuEntry(MenuRow.Separator, string.Empty, string.Empty));
            var star = t.Group == "fav";
            outArr.Add(new MenuEntry(MenuRow.Command, "fav", star ? L["MenuUnfavorite"] : L["MenuFavorite"], true, false, null, star));
            outArr.Add(new MenuEntry(MenuRow.Command, "hide", t.Hidden ? L["MenuShowTile"] : L["MenuHideTile"]));

            // size steppers (group tiles keep a fixed height)
            outArr.Add(new MenuEntry(MenuRow.Separator, string.Empty, string.Empty));
            outArr.Add(new MenuEntry(MenuRow.Stepper, "w", L["MenuWidth"], true, false, t.W.ToString()));
            if (t.Kind != TileKind.GroupTarget)
            {
                outArr.Add(new MenuEntry(MenuRow.Stepper, "h", L["MenuHeight"], true, false, t.H.ToString()));
            }
            outArr.Add(new MenuEntry(MenuRow.Separator, string.Empty, string.Empty));
            outArr.Add(new MenuEntry(MenuRow.Command, "edit", editMode ? L["Done"] : L["EditLayout"], true, false, null, editMode));
            return outArr;
        }

        /// <summary>
        /// A tile's action rows (empty when it has none)
        /// </summary>
        private List<MenuEntry> TileActions(Tile t)
        {
            var acts = new List<MenuEntry>();
            switch (t.Kind)
            {
                case TileKind.Scene:
                    acts.Add(new MenuEntry(MenuRow.Command, "run", IsLive(t) ? L["Restart"] : L["Run"]));   // the tile's live state decides the label
                    break;
                case TileKind.Action:
                    acts.Add(new MenuEntry(MenuRow.Command, "run", ActionDescription(t), true, t.Action == ActionKind.Stop));
                    break;
                case TileKind.Button:
                    acts.Add(new MenuEntry(MenuRow.Command, "run", L["Press"], t.IsAssigned));
                    break;
                case TileKind.Toggle:
                    acts.Add(new MenuEntry(MenuRow.Command, "run", t.Ctl?.BoolValue == true ? L["MenuTurnOff"] : L["MenuTurnOn"], t.IsAssigned));
                    break;
                case TileKind.Color:
                    acts.Add(new MenuEntry(MenuRow.Command, "color", L["MenuOpenChannels"], t.IsAssigned));
                    break;
                case TileKind.Text:
                    acts.Add(new MenuEntry(MenuRow.Command, "text", L["MenuEditText"], t.IsAssigned));
                    acts.Add(new MenuEntry(MenuRow.Command, "cleartext", L["MenuClearText"], t.IsAssigned));   // clears the value (empty string)
                    break;
                case TileKind.Slider:
                    acts.Add(new MenuEntry(MenuRow.Command, "min", L["MenuSetMin"], t.IsAssigned));
                    acts.Add(new MenuEntry(MenuRow.Command, "mid", L["MenuSetMid"], t.IsAssigned));
                    acts.Add(new MenuEntry(MenuRow.Command, "max", L["MenuSetMax"], t.IsAssigned));
                    break;
                case TileKind.GroupTarget:
                    if (t.Grp != null)
                    {
                        acts.Add(new MenuEntry(MenuRow.Command, "assign", L["MenuPickAssignment"]));
                        acts.Add(new MenuEntry(MenuRow.Command, "play", t.Grp.IsPlaying ? L["GroupPause"] : L["GroupPlay"], t.Grp.Kind != 0));   // ungrouped can't run
                        acts.Add(new MenuEntry(MenuRow.Command, "stop", L["GroupStop"]));
                    }
                    break;
            }
            return acts;
        }
        private static bool CanRename(Tile t) => t.Kind != TileKind.GroupTarget || (t.Grp is { IsUngrouped: false });   // only ungrouped can't be renamed

        // run a row's action — close the panel, then act
        private async Task MenuActionAsync(MenuEntry e)
        {
            if (!e.Enabled || e.Row != MenuRow.Command)
            {
                return;
            }
            // The target is captured before CloseMenu, because CloseMenu clears menuTile.
            var t = menuTile;
            CloseMenu();

            // Board verbs run even without a tile; every other verb returns here when no tile was
            // targeted.
            switch (e.Id)   // bare-board verbs first (no tile needed)
            {
                case "edit":
                    await ToggleEdit();
                    return;
                case "showall":
                    foreach (var x in tiles)
                    {
                        x.Hidden = false;
                    }
                    await PostLayoutAsync(true);
                    return;
                case "reset":
                    // Only raises the confirmation; nothing is reset yet.
                    resetConfirm = true;   // asks for confirmation first
                    return;
                default:
                    if (t == null)
                    {
                        return;   // every verb from here reads a tile
                    }
                    break;
            }

            switch (e.Id)
            {
                case "rename":
                    OpenRename(t);
                    break;
                case "resetname":
                    t.CustomName = null;
                    await PostLayoutAsync(true);
                    break;
                case "fav":
                    await TogglePinAsync(t);
                    break;
                case "hide":
                    t.Hidden = !t.Hidden;
                    await PostLayoutAsync(true);
                    break;

                case "run":
                    await OnTileTapAsync(t);
                    break;
                case "color":
                    OpenColor(t);
                    break;
                case "text":
                    OpenText(t);
                    break;
                case "cleartext":
                    // SendText works on textTile, so the target is set first and no pane is
                    // opened.
                    textTile = t;
                    await SendText(string.Empty);
                    break;
                case "min":
                    if (t.Ctl == null)
                    {
                        break;
                    }
                    await SetSliderAsync(t, t.Ctl.Min ?? 0);
                    break;
                case "mid":
                    if (t.Ctl == null)
                    {
                        break;
                    }
                    // Missing bounds default to 0..255, so the midpoint is 127.5; a double, not
                    // rounded.
                    await SetSliderAsync(t, ((t.Ctl.Min ?? 0) + (t.Ctl.Max ?? 255)) / 2);
                    break;
                case "max":
                    if (t.Ctl == null)
                    {
                        break;
                    }
                    await SetSliderAsync(t, t.Ctl.Max ?? 255);
                    break;

                case "assign":
                    if (t.Grp != null)
                    {
                        OpenPicker(t.Grp);
                    }
                    break;
                case "play":
                    if (t.Grp != null)
                    {
                        await GroupToggleAsync(t.Grp);
                    }
                    break;
                case "stop":
                    if (t.Grp != null)
                    {
                        await GroupStopAsync(t.Grp);
                    }
                    break;
            }
        }

        /// <summary>
        /// Sets a slider tile's value locally and sends it
        /// </summary>
        private async Task SetSliderAsync(Tile t, double value)
        {
            if (t.Ctl == null || !t.IsAssigned)
            {
                return;
            }
            t.Ctl.DoubleValue = value;
            await SendControlValue(t.Ctl);
            await InvokeAsync(StateHasChanged);
        }

        /// <summary>
        /// The panel's width/height steppers
        /// </summary>
        private async Task StepSizeAsync(MenuEntry e, int delta)
        {
            var t = menuTile;
            if (t == null)
            {
                return;
            }
            if (e.Id == "w")
            {
                // Width stays between 1 and the smaller of 4 and the column count (at least 1).
                // Example: cols=3, W=3, delta=+1 stays 3.
                t.W = Math.Clamp(t.W + delta, 1, Math.Min(4, Math.Max(1, cols)));
            }
            else // h
            {
                // Height is kept between 1 and 3 rows.
                t.H = Math.Clamp(t.H + delta, 1, 3);
            }
            await PostLayoutAsync(true);
            await InvokeAsync(StateHasChanged);
        }

        // ---- rename: the inline prompt ------
        private Tile? renameTile;   // the name prompt's tile (null = closed)
        private bool renameBusy;    // a rename is in flight
        private bool renameFocusPending;
        private ElementReference renameInput;
        private void OpenRename(Tile t) { renameTile = t; renameText = t.Title; renameBusy = false; renameFocusPending = true; }
        private void CloseRename()
        {
            renameTile = null;
            renameBusy = false;
        }

        // the prompt's hint row says what the rename will point at
        private string RenameHint(Tile t)
        {
            switch (t.Kind)
            {
                case TileKind.Scene:
                    return L["MenuRenameScene"].Value;
                case TileKind.GroupTarget:
                    return L["MenuRenameGroup"].Value;
                default:
                    return L["MenuRenameTile"].Value;
            }
        }
        private async Task RenameKeyDownAsync(KeyboardEventArgs e)
        {
            if (e.Key == "Escape")
            {
                CloseRename();
            }
            else if (e.Key == "Enter")
            {
                await ApplyRenameAsync();
            }
        }

        private async Task ApplyRenameAsync()
        {
            var t = renameTile;
            // The name is trimmed, so a whitespace-only name counts as empty and is ignored.
            var name = renameText?.Trim() ?? string.Empty;
            if (t == null || renameBusy || name.Length == 0)
            {
                return;   // an empty name is not applied: Escape cancels
            }
            // Guards against a second Enter while the first rename is still awaiting the server.
            renameBusy = true;
            try
            {
                switch (t.Kind)
                {
                    case TileKind.Scene:   // the composition's own name
                        await RenameProjectItemAsync($"api/compositions/rename/{t.CompId}", name);
                        // The board is reloaded so every tile that shows this composition picks up
                        // the new name.
                        await LoadBoardAsync(); // the tiles re-read the name
                        break;
                    case TileKind.GroupTarget when t.Grp != null:   // the group's name
                        await RenameProjectItemAsync($"api/groups/rename/{t.Grp.Id}", name);
                        await RefreshGroupsNowAsync();
                        break;
                    default: // any other tile's name is board-local
                        // Typing the base title back clears the custom name, so the tile follows
                        // later base-name changes again.
                        t.CustomName = name == t.BaseTitle ? null : name;
                        await PostLayoutAsync(true);
                        break;
                }
            }
            catch (Exception ex)
            {
                // A failure is logged and the prompt still closes; the old name stays.
                Logger?.LogError(ex, "Failed to rename tile {Key}", t.Key);
            }
            // Reached after success and after a caught failure alike.
            CloseRename();   // every exit closes the prompt
            await InvokeAsync(StateHasChanged);
        }

        /// <summary>
        /// POST a project item's rename (composition/group); a success marks the project unsaved
        /// </summary>
        private async Task RenameProjectItemAsync(string url, string name)
        {
            // Sends a JSON body with a single "name" field. A non-success status is only logged
            // and does not throw.
            var resp = await Http.PostAsJsonAsync(url, new { name });
            if (resp.IsSuccessStatusCode)
            {
                // Only an accepted rename marks the project unsaved.
                unsavedProject = true;
            }
            else
            {
                Logger?.LogWarning("Rename refused: {Url} -> {Status}", url, resp.StatusCode);
            }
        }

        private async Task FocusRenameIfNeededAsync()
        {
            if (!renameFocusPending || renameTile == null)
            {
                return;
            }
            // Cleared before the call, so focus is attempted once per open even if it fails.
            renameFocusPending = false;
            try
            {
                await renameInput.FocusAsync();
            }
            catch
            {
            }
        }

        private async Task SaveProjectAsync()
        {
            try
            {
                // The POST has an empty body. The unsaved flag clears only on a success status and
                // stays set on failure.
                var resp = await Http.PostAsync("api/projects/save", new StringContent(string.Empty));
                if (resp.IsSuccessStatusCode)
                {
                    unsavedProject = false;
                }
            }
            catch (Exception ex)
            {
                Logger?.LogError(ex, "Failed to save project from the trigger board");
            }
            await InvokeAsync(StateHasChanged);
        }

        // the tile groups: key and localized label
        private (string, string)[] GroupDefs => new[]
        {
            ("fav", L["GroupFavorites"].Value),
            ("grp", L["GroupTargets"].Value),
            ("comp", L["GroupCompositions"].Value),
            ("act", L["GroupActions"].Value),
            ("fx", L["GroupEffects"].Value),
        };

        protected override async Task OnInitializedAsync()
        {
            // The role is resolved before the board loads, so the menu guard is set before any
            // tile can be right-clicked.
            panelRole = AuthState != null && WebSessionAuth.IsPanel((await AuthState).User);
            await LoadBoardAsync();
            if (_disposed)
            {
                return;
            }

            // The cookie is read once, here; it is sent as a header on the hub's requests.
            var cookie = SelfCookie.Value;
            _hub = new HubConnectionBuilder()
                .WithUrl(Nav.ToAbsoluteUri("/triggerHub"), options =>
                {
                    if (!string.IsNullOrEmpty(cookie))
                    {
                        options.Headers.Add("Cookie", cookie);
                    }
                })
                .WithAutomaticReconnect()
                .Build();

            // live values pushed back by the hub overlay the loaded controls
            _hub.On<ControlDto>("TriggerChanged", dto =>
            {
                // Matches on both the property and the control type, since one property can back
                // more than one control. Updates for unknown controls are dropped.
                var c = controls.FirstOrDefault(x => x.PropertyId == dto.PropertyId && x.Type == dto.Type);
                if (c == null)
                {
                    return;
                }
                c.DoubleValue = dto.DoubleValue;
                c.ColorValue = dto.ColorValue;
                c.BoolValue = dto.BoolValue;
                c.IsAssigned = dto.IsAssigned;
                c.TextValue = dto.TextValue;
                c.TextTargets = dto.TextTargets;
                c.PresetActive = dto.PresetActive;
                c.RecentTexts = dto.RecentTexts;
                if (!dragging)
                {
                    // The hub callback does not await the render; the call is marshalled onto the
                    // component's dispatcher.
                    _ = InvokeAsync(StateHasChanged);
                }
            });

            try
            {
                // A failed start is logged and the page stays usable without live updates.
                await _hub.StartAsync();
            }
            catch (Exception ex)
            {
                Logger?.LogError(ex, "Failed to start trigger hub");
            }

            // The poll loop starts only after the first board load and the hub start attempt.
            if (_disposed)
            {
                return;
            }
            _timer = new System.Threading.PeriodicTimer(TimeSpan.FromSeconds(1));
            _pollTask = PollLoopAsync();
        }

        protected override async Task OnAfterRenderAsync(bool firstRender)
        {
            if (firstRender)
            {
                _selfRef = DotNetObjectReference.Create(this);
                try
                {
                    await JS.InvokeVoidAsync("triggerGrid.init", _selfRef);
                    // Set only when init succeeds, so ensure and dispose calls are skipped if the
                    // JS side never initialised.
                    _jsReady = true;
                }
                catch (Exception ex)
                {
                    Logger?.LogError(ex, "triggerGrid.init failed");
                }
            }
            else if (_needJsEnsure && _jsReady)
            {
                // Cleared before the call, so one ensure runs per board load even if it throws.
                _needJsEnsure = false;
                try
                {
                    await JS.InvokeVoidAsync("triggerGrid.ensure");
                }
                catch
                {
                }
            }
            // Focus runs after render, once the input elements exist in the DOM.
            await FocusRenameIfNeededAsync();
            await FocusTextIfNeededAsync();
        }

        public async ValueTask DisposeAsync()
        {
            _disposed = true;
            // Disposing the PeriodicTimer makes its pending WaitForNextTickAsync return false,
            // which lets the poll loop end before it is awaited.
            _timer?.Dispose();
            _timer = null;
            if (_pollTask != null)
            {
                try
                {
                    // Awaited so no poll iteration runs against a disposed hub; its exceptions are
                    // swallowed during teardown.
                    await _pollTask;
                }
                catch
                {
                }
                _pollTask = null;
            }
            if (_hub != null)
            {
                try
                {
                    // StopAsync failures are ignored so that DisposeAsync still runs.
                    await _hub.StopAsync();
                }
                catch
                {
                }
                await _hub.DisposeAsync();
                _hub = null;
            }
            if (_jsReady)
            {
                try
                {
                    await JS.InvokeVoidAsync("triggerGrid.dispose");
                }
                catch
                {
                }
            }
            // The .NET reference is released only after the JS grid has been told to dispose.
            _selfRef?.Dispose();
            _selfRef = null;
        }

        private async Task LoadBoardAsync()   // the board endpoint: compositions, controls, the saved tile layout, master and live state
        {
            try
            {
                var b = await Http.GetFromJsonAsync<BoardDto>("api/triggers/board");
                // A null body leaves the previous state untouched; on the first load boardLoaded
                // stays false.
                if (b == null)
                {
                    return;
                }
                projectOpen = b.ProjectOpen;
                // Null lists from the server become empty lists, so BuildTiles never sees null.
                compositions = b.Compositions ?? new();
                controls = b.Controls ?? new();
                layout = b.Layout ?? new();
                master = b.Master;
                masterPropertyId = b.MasterPropertyId;
                live = b.Live;
                // Groups are loaded before BuildTiles, since group tiles are built from them.
                await LoadGroupsAsync();
                BuildTiles();
                boardLoaded = true;
                // Any failure is logged and leaves the earlier board as it was.
                _needJsEnsure = true;    // the next render re-places the grid's JS observer
            }
            catch (Exception e)
            {
                Logger?.LogError(e, "Failed to load trigger board");
            }
        }
    }
}
