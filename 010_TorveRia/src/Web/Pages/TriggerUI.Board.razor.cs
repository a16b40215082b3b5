/*
 * Part of a Blazor page component that turns compositions, group targets, two fixed actions and
 * controls into a tile board, overlays a saved layout, and keeps everything current from a
 * timer-driven status poll. PollLoopAsync reads status on each tick and updates shared fields:
 * stamps, live, master, calendarRunning and the buffered group board. It then reloads the board or
 * rebuilds tiles through BuildTiles, but only when neither edit mode nor dragging is active. Tap
 * and group handlers post to HTTP endpoints and set local state, or call RefreshGroupsNowAsync so
 * the next render shows the result. Layout edits change tile Group and Order in place, renumber
 * the orders and post the whole layout; leaving edit mode also asks the server to save it to the
 * file.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Threading.Tasks;
using TorveRia.Web.Pages;
using TorveRia.Web.Services;
using TorveRia.Web.Shared;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.Localization;
using Microsoft.Extensions.Logging;

namespace TorveRia.Web.Pages
{
    public partial class TriggerUI : ComponentBase, IAsyncDisposable
    {
    /// <summary>
    /// Fetches the group board and returns true only when the stamp or the target count differs
    /// from the previous board, which signals that tiles need rebuilding. A null response or any
    /// exception returns false and keeps the previous board.
    /// </summary>
    async Task<bool> LoadGroupsAsync()
    {
        try
        {
            var b = await Http.GetFromJsonAsync<GroupsBoardDto>("api/groups");
            if (b == null) return false;
            // On the first load groupsBoard is null and compares as -1, so the result is always
            // true. Example: old stamp 5 with 3 targets and new stamp 5 with 3 targets gives
            // false; new stamp 5 with 4 targets gives true.
            bool changed = b.Stamp != groupsStamp || (groupsBoard?.Targets.Count ?? -1) != b.Targets.Count;
            groupsStamp = b.Stamp;
            groupsBoard = b;
            // When the set is unchanged, refreshed DTOs are swapped into the existing group tiles
            // so playing and elapsed state update without a rebuild. When it changed, tiles keep
            // the old DTOs until a caller runs BuildTiles.
            if (!changed)
                foreach (var t in tiles)
                {
                    if (t.Kind != TileKind.GroupTarget || t.Grp == null) continue;
                    // Tiles are matched by Id; a tile whose target has vanished keeps its old DTO.
                    var fresh = b.Targets.FirstOrDefault(g => g.Id == t.Grp.Id);
                    if (fresh != null) t.Grp = fresh;
                }
            // the open picker shows the current assignment: keep it in sync
            if (pickerGroup != null)
                pickerGroup = b.Targets.FirstOrDefault(g => g.Id == pickerGroup.Id) ?? pickerGroup;
            return changed;
        }
        catch (Exception ex) { Logger?.LogDebug(ex, "Failed to load groups board"); return false; }
    }

    /// <summary>
    /// Runs until _timer is null or WaitForNextTickAsync returns false. An exception inside a tick
    /// is logged at debug level and the loop waits for the next tick.
    /// </summary>
    async Task PollLoopAsync()
    {
        while (_timer != null && await _timer.WaitForNextTickAsync())
        {
            try
            {
                var s = await Http.GetFromJsonAsync<StatusDto>("api/triggers/status");
                // A null status skips the whole tick, including the re-render.
                if (s == null) continue;
                // A reload is needed when the project-open flag flipped, or when the board is
                // loaded and a composition or control stamp changed. While compStamp is still 0,
                // stamp changes are ignored. Example: compStamp 0 and status 7 gives no reload and
                // stores 7; a later status of 8 reloads.
                bool needReload = s.ProjectOpen != projectOpen
                    || (boardLoaded && (s.CompositionsStamp != compStamp || s.ControlsStamp != ctlStamp) && compStamp != 0);
                // The stamps are stored before the reload decision is carried out, so a reload
                // skipped below during editing or dragging is not raised again by the same stamps.
                compStamp = s.CompositionsStamp;
                ctlStamp = s.ControlsStamp;
                live = s.Live;
                // größter Hebel: der eingeprägte „*"-Zustand lebt nur im Balken —
                // ohne Status-Echo gäb's die Speicher-Erkenntnis erst nach F5
                unsavedProject = s.UnsavedChanges;
                ApplyTextStates(s.Texts);
                // For 2 seconds after lastMasterTouch the polled master is ignored, so a value the
                // user just set locally is not snapped back by an older server value.
                if ((DateTime.UtcNow - lastMasterTouch).TotalSeconds > 2.0)
                    master = s.Master;
                // A failure here is swallowed and calendarRunning keeps its previous value; a null
                // response sets it to false.
                try
                {
                    var c = await Http.GetFromJsonAsync<CalendarStateDto>("api/calendar/status");
                    calendarRunning = c?.RunState == "run";
                }
                catch { }
                // Gruppen nur puffern: ein Re-Render mit aktuellem Status passiert
                // unten bei jedem Tick (Fortschrittsbalken, Wiedergabe-Markierungen)
                bool groupBufferDirty = boardLoaded && projectOpen && await LoadGroupsAsync();
                // A full board reload takes precedence over a tile rebuild; both wait while
                // editing or dragging.
                if (needReload && !editMode && !dragging)
                    await LoadBoardAsync();
                else if (groupBufferDirty && !editMode && !dragging)
                    BuildTiles();
                // Re-renders every tick so progress and playback markers move, except while
                // dragging.
                if (!dragging) await InvokeAsync(StateHasChanged);
            }
            catch (Exception ex) { Logger?.LogDebug(ex, "Status poll failed"); }
        }

    }

    /// <summary>
    /// Builds a fresh tile list segment by segment, each numbered from 0 in its home group. It then
    /// applies the saved layout by key, renumbers the orders and replaces tiles.
    /// </summary>
    void BuildTiles()
    {
        var list = new List<Tile>();

        int o = 0;
        foreach (var c in compositions)
            list.Add(new Tile { Key = $"comp:{c.Id}", Kind = TileKind.Scene, Group = "comp", HomeGroup = "comp", Order = o++,
                BaseTitle = c.Header, CompId = c.Id, Duration = c.Duration });

        // Gruppen-Targets: eigenes Board-Segment, im Gruppenmodus aus der Wiedergabe ausgeblendet
        o = 0;
        // With no group board loaded, no group tiles are produced.
        foreach (var g in groupsBoard?.Targets ?? new List<GroupTargetDto>())
            list.Add(new Tile { Key = $"grp:{g.Id}", Kind = TileKind.GroupTarget, Group = "grp", HomeGroup = "grp",
                Order = o++, W = 2, H = 1, BaseTitle = g.Name, Grp = g });

        // The stop and calendar tiles have fixed keys, so their layout entries survive rebuilds.
        o = 0;
        list.Add(new Tile { Key = "stop", Kind = TileKind.Action, Action = ActionKind.Stop, Group = "act", HomeGroup = "act", Order = o++, BaseTitle = L["StopTile"] });
        list.Add(new Tile { Key = "calendar", Kind = TileKind.Action, Action = ActionKind.Calendar, Group = "act", HomeGroup = "act", Order = o++, BaseTitle = L["CalendarTile"] });

        // an id may occur twice (a button and a slider for the same property) -> disambiguate with the type
        var dupCount = new Dictionary<string, int>();
        o = 0;
        // Only the Slider control for masterPropertyId is skipped; other control types on that
        // property still get tiles.
        foreach (var c in controls)
        {
            // der dedizierte Masterschieber hat ein eigenes Band unter der Szenenzeile
            if (masterPropertyId.HasValue && c.PropertyId == masterPropertyId.Value && c.Type == "Slider") continue;
            var baseId = $"ctl:{c.PropertyId}:{c.Type}";
            // The first occurrence gets index 0, the next 1, and so on. Example: two Button
            // controls on property 12 give keys ctl:12:Button:0 and ctl:12:Button:1. Keys
            // therefore depend on the order of controls.
            dupCount[baseId] = dupCount.TryGetValue(baseId, out var n) ? n + 1 : 0;
            var key = $"{baseId}:{dupCount[baseId]}";
            // Any unrecognised type becomes a Button tile.
            var kind = c.Type switch { "Slider" => TileKind.Slider, "Color" => TileKind.Color,
                "ToggleButton" => TileKind.Toggle, "Text" => TileKind.Text, _ => TileKind.Button };
            // Slider/Farbe/Textbox sind 2 (bzw. 2×2) breit — eine halbe Spalte auf dem 4er-Raster
            list.Add(new Tile { Key = key, Kind = kind, Group = "fx", HomeGroup = "fx", Order = o++,
                W = (kind == TileKind.Slider || kind == TileKind.Color || kind == TileKind.Text) ? 2 : 1,
                H = kind == TileKind.Color ? 2 : 1,
                BaseTitle = c.PresetText ?? (string.IsNullOrEmpty(c.DisplayName) ? c.Header : c.DisplayName),
                IsAssigned = c.IsAssigned, IsGroupControl = c.GroupTargetId.HasValue, Ctl = c });
        }

        // Layout (group/order/size/name)
        foreach (var t in list)
        {
            // Layout entries are matched by key; if a key occurs twice, the first entry wins.
            var lay = layout.FirstOrDefault(x => x.Key == t.Key);
            if (lay != null)
            {
                // A group name not in KnownGroups falls back to the tile's default group.
                t.Group = KnownGroups.Contains(lay.Group) ? lay.Group : t.Group;
                t.Order = lay.Order;
                // Width is clamped to 1..4 and height to 1..3. Example: a stored width of 6
                // becomes 4.
                t.W = Math.Clamp(lay.W, 1, 4);
                // Gruppen-Targets sind 1-zeilig (Name + Zeit + Status-Band)
                t.H = t.Kind == TileKind.GroupTarget ? 1 : Math.Clamp(lay.H, 1, 3);
                // Custom names are dropped for scenes and group targets, even if stored.
                t.CustomName = SupportsCustomName(t.Kind) ? lay.Name : null;
                t.Hidden = lay.Hidden;
            }
            else
            {
                // Example: saved tiles hold orders 0..4 and a new tile with order 0 becomes 10000,
                // which NormalizeOrders renumbers to 5.
                t.Order += 10000; // new tiles: at the end of their group
            }
        }
        NormalizeOrders(list);
        tiles = list;
        // The open color and text panels are re-pointed to the new tile instances by key; a key
        // that no longer exists sets them to null.
        if (colorTile != null) colorTile = tiles.FirstOrDefault(x => x.Key == colorTile.Key);
        if (textTile != null) textTile = tiles.FirstOrDefault(x => x.Key == textTile.Key);
    }

    // ------------------------------------------------------------------ Tiles / filter

    static bool SupportsCustomName(TileKind kind) => !(kind == TileKind.Scene || kind == TileKind.GroupTarget);

    /// <summary>
    /// Renumbers each group to 0..n-1 by current Order. OrderBy is stable, so ties keep list order.
    /// Example: orders 3, 10000, 7 become 0, 2, 1.
    /// </summary>
    static void NormalizeOrders(List<Tile> list)
    {
        foreach (var groupTiles in list.GroupBy(t => t.Group))
        {
            int i = 0;
            foreach (var t in groupTiles.OrderBy(x => x.Order)) t.Order = i++;
        }
    }

    /// <summary>
    /// Hidden tiles appear only in edit mode. The query is trimmed and matched as a
    /// case-insensitive substring of Title; an empty query matches every tile.
    /// </summary>
    List<Tile> VisibleTiles(string group)
    {
        var f = query.Trim();
        return tiles.Where(t => t.Group == group && !HiddenByPlaybackMode(t) && (editMode || !t.Hidden)
            && (f.Length == 0 || t.Title.Contains(f, StringComparison.OrdinalIgnoreCase)))
            .OrderBy(t => t.Order).ToList();
    }

    /// <summary>
    /// Uses the same filter as VisibleTiles but counts across all groups.
    /// </summary>
    int VisibleCount => tiles.Count(t => !HiddenByPlaybackMode(t) && (editMode || !t.Hidden)
        && (query.Trim().Length == 0 || t.Title.Contains(query.Trim(), StringComparison.OrdinalIgnoreCase)));

    // Wiedergabe-Feld: im Assign-Modus selektiv (klassische Szenen/Aktionen
    // ausgeblendet, die Gruppen-Kacheln kommen in die frei gewordenen
    // Slots). FX-Kacheln bleiben dort sichtbar: sie sind die
    // Zielflächen der Gruppen — ausblenden wäre assign-verbietend.
    bool HiddenByPlaybackMode(Tile t) => GroupsByGroups
        ? t.Kind == TileKind.Scene || t.Kind == TileKind.Action
        : (t.Kind == TileKind.GroupTarget || t.IsGroupControl);

    // ------------------------------------------------------------------ Tile tap (play)

    async Task OnTileTapAsync(Tile t)
    {
        // Taps do nothing in edit mode, on hidden or unassigned tiles, or on kinds IsTappable
        // rejects.
        if (editMode || t.Hidden || !t.IsAssigned || !IsTappable(t.Kind)) return;
        // Started without awaiting, so the flash runs alongside the request below.
        FlashTapAsync(t.Key);
        switch (t.Kind)
        {
            case TileKind.Scene:
                // An exception breaks out before live is set. PostAsync does not throw on an error
                // status code, so live is still set in that case.
                try { await Http.PostAsync($"api/compositions/play/{t.CompId}", new StringContent("")); }
                catch (Exception ex) { Logger?.LogError(ex, "Failed to play composition"); break; }
                // Live is set locally with elapsed 0; the next poll replaces it with server state.
                live = new LiveDto(t.CompId, t.Title, t.Duration, 0);
                break;
            case TileKind.Action:
                if (t.Action == ActionKind.Stop)
                {
                    try { await Http.PostAsync("api/compositions/stop", new StringContent("")); }
                    catch (Exception ex) { Logger?.LogError(ex, "Failed to stop composition"); break; }
                    live = null;
                }
                else if (t.Action == ActionKind.Calendar)
                {
                    try { await Http.PostAsync("api/calendar/start", new StringContent("")); }
                    catch (Exception ex) { Logger?.LogError(ex, "Failed to start calendar"); break; }
                    calendarRunning = true;
                }
                break;
            case TileKind.Button:
                // A button always sends true; preset buttons are also marked active.
                if (t.Ctl != null) { t.Ctl.BoolValue = true; if (t.Ctl.PresetText != null) t.Ctl.PresetActive = true; await SendControlValue(t.Ctl); }
                break;
            case TileKind.Text:
                if (t.Ctl != null) OpenText(t); // tap opens the text edit, doesn't send
                break;
            case TileKind.Toggle:
                // A null value counts as false, so the first tap sends true.
                if (t.Ctl != null) { t.Ctl.BoolValue = !(t.Ctl.BoolValue ?? false); await SendControlValue(t.Ctl); }
                break;
        }
    }

    // kurzer Zustands-Farbimpuls im Kacheldruck (Alternierung triggert die Animation)
    async Task FlashTapAsync(string key)
    {
        // flashAlt alternates so repeated taps switch between the classes f1 and f2. After
        // FlashHoldMs the flash is cleared only if no other tile took flashKey in the meantime.
        flashKey = key;
        flashAlt = !flashAlt;
        await InvokeAsync(StateHasChanged);
        await Task.Delay(FlashHoldMs);
        if (flashKey != key) return;
        flashKey = null;
        await InvokeAsync(StateHasChanged);
    }

    string FlashClass(Tile t) => flashKey == t.Key ? (flashAlt ? "f1" : "f2") : null;

    // ------------------------------------------------------------------ Edit-Modus (Gruppenzuordnung)

    async Task ToggleEdit()
    {
        if (panelRole) return;   // Bedienfeld fasst kein Layout an
        // Entering edit mode posts nothing; leaving it posts the layout and asks for a file save.
        editMode = !editMode;
        CloseMenu();
        if (!editMode) { await PostLayoutAsync(saveFile: true); }
    }

    async Task TogglePinAsync(Tile t)
    {
        // Pinning moves the tile to fav; unpinning returns it to HomeGroup. It lands after the
        // highest order there. Example: fav orders 0, 1, 2 give 3; an empty group gives 0.
        string target = t.Group == "fav" ? t.HomeGroup : "fav";
        t.Group = target;
        t.Order = tiles.Where(x => x.Group == target && x != t).Select(x => x.Order + 1).DefaultIfEmpty(0).Max();
        // Renumbering all tiles also closes the gap left in the source group.
        NormalizeOrders(tiles);
        await PostLayoutAsync();
    }

    async Task ResetLayoutAsync()
    {
        // The local layout is cleared and rebuilt with defaults, even when the reset request
        // failed.
        resetConfirm = false;
        try { await Http.PostAsync("api/triggers/reset-layout", new StringContent("")); }
        catch (Exception ex) { Logger?.LogError(ex, "Failed to reset layout"); }
        layout = new List<TileLayoutDto>();
        BuildTiles();
    }

    async Task PostLayoutAsync(bool saveFile = false)
    {
        try
        {
            // Hidden tiles are included. layout is replaced before the post, so a later BuildTiles
            // uses it even if the post throws.
            var list = tiles.Select(t => new TileLayoutDto(t.Key, t.Group, t.Order, t.W, t.H, t.CustomName, t.Hidden)).ToList();
            layout = list;
            await Http.PostAsJsonAsync("api/triggers/tiles-layout", list);
        }
        catch (Exception ex) { Logger?.LogError(ex, "Failed to post tiles layout"); return; }
        // The file save runs only when the layout post did not throw.
        if (saveFile) await SaveLayoutFileAsync();
    }

    async Task SaveLayoutFileAsync()
    {
        try { await Http.PostAsync("api/triggers/save-file", new StringContent("")); }
        catch (Exception ex) { Logger?.LogError(ex, "Failed to save layout to project file"); }
    }

    /// <summary>
    /// With no board loaded, the classic playback mode applies.
    /// </summary>
    bool GroupsByGroups => groupsBoard?.ByGroups == true;
    bool HasGroupTargets => (groupsBoard?.Targets?.Count ?? 0) > 0;

    // ------------------------------------------------------------------ Farbe
    void OpenColor(Tile t)
    {
        // The color panel opens only outside edit mode for an assigned tile with a control.
        if (editMode || !t.IsAssigned || t.Ctl == null) return;
        colorTile = t;
        SyncColorHue(t);
    }
    void CloseColor() { colorTile = null; }

    // ------------------------------------------------------------------ Gruppenmodus-Targets

    string GroupStateLabel(GroupTargetDto g) => g.Kind == 0
        ? L["GroupNotAssigned"]
        : (g.IsPlaying ? L["GroupPlaying"] : (g.IsPaused ? L["GroupPaused"] : L["GroupStopped"]));

    /// <summary>
    /// Unassigned or stopped groups show a dash. The total shows ∞ for infinite or non-positive
    /// durations.
    /// </summary>
    static string GroupTimeLabel(GroupTargetDto g)
    {
        if (g.Kind == 0 || (!g.IsPlaying && !g.IsPaused)) return "—";
        string total = g.Infinite || g.DurationSeconds <= 0 ? "∞" : HeaderStatus.Hms(g.DurationSeconds);
        return HeaderStatus.Hms(g.ElapsedSeconds) + " / " + total;
    }

    /// <summary>
    /// Example: 30 s elapsed of 120 s gives 25; infinite, zero-length or stopped groups give 0.
    /// </summary>
    static int GroupPct(GroupTargetDto g) =>
        (g.Infinite || g.DurationSeconds <= 0 || (!g.IsPlaying && !g.IsPaused))
            ? 0 : (int)Math.Round(Math.Clamp(g.ElapsedSeconds / g.DurationSeconds * 100, 0, 100));
    // Proben-Helligkeit einer Gruppe 0-100 %: lokal gehaltener Wert hat Vorrang
    int GroupBrightnessPct(GroupTargetDto g) =>
        groupBrightnessTouch.TryGetValue(g.Id, out var t) && (DateTime.UtcNow - t.Touch).TotalSeconds < 2.0
            ? t.Value
            : (int)Math.Round(Math.Clamp(g.Brightness, 0f, 1f) * 100);
    /// <summary>
    /// Fills the fixture count into the localized GroupFixtures format.
    /// </summary>
    string GroupMeta(GroupTargetDto g) => string.Format(L["GroupFixtures"].Value, g.FixtureCount);
    /// <summary>
    /// Falls back to the not-assigned label when ItemHeader is null or empty.
    /// </summary>
    string AssignNameLabel(GroupTargetDto g) => !string.IsNullOrEmpty(g.ItemHeader) ? g.ItemHeader : L["GroupNotAssigned"].Value;

    /// <summary>
    /// Kind 2 marks a playlist, matching the picker tabs and OptionMeta.
    /// </summary>
    static string KindGlyph(int kind) => kind == 2 ? "≡" : "⧉";
    /// <summary>
    /// The version query value changes the URL so a new image is fetched. Callers pass whole
    /// elapsed seconds while playing, which refreshes about once per second, and otherwise a stamp.
    /// </summary>
    static string ThumbUrl(int kind, int itemId, object version) => $"api/groups/thumb/{kind}/{itemId}?v={version}";

    // Kachel-/Optionsbilder aus dem Gruppen-Board (stamp-gecacht; Gruppen-Kachel
    // während der Wiedergabe zusätzlich pro Sekunde neu geladen)
    string GroupThumb(GroupTargetDto g) => (g.Kind == 0 || g.ItemId == 0) ? null
        : ThumbUrl(g.Kind, g.ItemId, g.IsPlaying ? (int)g.ElapsedSeconds : groupsStamp);
    string OptionThumb(GroupOptionDto o) => ThumbUrl(o.Kind, o.ItemId, groupsStamp);
    // Miniatur der Szene: während der Wiedergabe sekündlich neu, sonst stamp-gecacht
    string SceneThumb(Tile t) => (t.Kind == TileKind.Scene && t.CompId != 0)
        ? ThumbUrl(1, t.CompId, IsLive(t) && live != null ? (int)live.Elapsed : compStamp) : null;

    /// <summary>
    /// Playlists show item count and duration; scenes show only duration.
    /// </summary>
    string OptionMeta(GroupOptionDto o) => o.Kind == 2
        ? string.Format(L["GroupPlaylistMeta"].Value, o.ItemCount, HeaderStatus.Hms(o.DurationSeconds))
        : HeaderStatus.Hms(o.DurationSeconds);

    /// <summary>
    /// Unassigned groups (Kind 0) cannot be toggled.
    /// </summary>
    async Task GroupToggleAsync(GroupTargetDto g)
    {
        if (editMode || g.Kind == 0) return;
        await PostGroupAsync($"api/groups/toggle/{g.Id}");
        await RefreshGroupsNowAsync();
    }

    async Task GroupStopAsync(GroupTargetDto g)
    {
        if (editMode) return;
        await PostGroupAsync($"api/groups/stop/{g.Id}");
        await RefreshGroupsNowAsync();
    }

    /// <summary>
    /// Unlike the single-group handlers, this is not blocked in edit mode.
    /// </summary>
    async Task GroupsStopAllAsync()
    {
        await PostGroupAsync("api/groups/stop-all");
        await RefreshGroupsNowAsync();
    }

    async Task SetGroupsModeAsync(bool byGroups)
    {
        // Selecting the current mode does nothing. Otherwise the picker, color panel and help
        // close before the post, and groups refresh even if it failed.
        if (GroupsByGroups == byGroups) return;
        pickerGroup = null;
        colorTile = null;
        modeHelp = false;
        try { await Http.PostAsJsonAsync("api/groups/mode", new { byGroups }); }
        catch (Exception ex) { Logger?.LogError(ex, "Failed to switch groups mode"); }
        await RefreshGroupsNowAsync();
    }

    // ----------------------------------------------------- Einlege-Picker (Kassetten-Modus)

    void OpenPicker(GroupTargetDto g)
    {
        if (editMode) return;
        pickerGroup = g;
        // Opens on the playlist tab when the group holds a playlist, otherwise on scenes.
        pickerPlaylists = g.Kind == 2; // current assignment decides the tab
    }

    void ClosePicker() => pickerGroup = null;
    void ShowScenes() => pickerPlaylists = false;
    void ShowPlaylists() => pickerPlaylists = true;

    /// <summary>
    /// Shows playlists (Kind 2) or all other kinds, depending on the tab.
    /// </summary>
    IEnumerable<GroupOptionDto> PickerOptions => (groupsBoard?.Options ?? new List<GroupOptionDto>())
        .Where(o => (o.Kind == 2) == pickerPlaylists);
    bool IsCurrentAssignment(GroupOptionDto o) => pickerGroup != null
        && pickerGroup.Kind == o.Kind && pickerGroup.ItemId == o.ItemId;

    Task PickAsync(GroupOptionDto o) => AssignAsync(o.Kind, o.ItemId);
    Task UnassignAsync() => AssignAsync(0, 0);

    /// <summary>
    /// The picker closes even when nothing is posted because it was already closed or edit mode is
    /// on. Kind 0 with item 0 is the unassign request.
    /// </summary>
    async Task AssignAsync(int kind, int itemId)
    {
        var g = pickerGroup;
        pickerGroup = null; // close first: instant visual feedback
        if (g == null || editMode) return;
        try { await Http.PostAsJsonAsync($"api/groups/assign/{g.Id}", new { kind, itemId }); }
        catch (Exception ex) { Logger?.LogError(ex, "Failed to assign group playback"); }
        await RefreshGroupsNowAsync();
    }

    // Proben-Helligkeit einer Gruppe (Gruppenkachel-Grundfunktion, NICHT editor-
    // gated wie der Master: im Editmodus verdeckt die Assign-Ebene den Slider)
    async Task SetGroupBrightnessAsync(GroupTargetDto g, double v)
    {
        // Example: 57.6 becomes 58 and 120 becomes 100. The touch record lets GroupBrightnessPct
        // show this value for 2 seconds instead of the polled one.
        int pct = (int)Math.Round(Math.Clamp(v, 0, 100));
        groupBrightnessTouch[g.Id] = (pct, DateTime.UtcNow);   // Griff bleibt, bis der Poll es bestätigt
        try { await Http.PostAsJsonAsync($"api/groups/brightness/{g.Id}", new { value = pct }); }
        catch (Exception ex) { Logger?.LogError(ex, "Failed to set group brightness"); }
    }

    /// <summary>
    /// Failures are only logged; callers refresh the board regardless.
    /// </summary>
    async Task PostGroupAsync(string url)
    {
        try { await Http.PostAsync(url, new StringContent("")); }
        catch (Exception ex) { Logger?.LogError(ex, "Group request failed: {Url}", url); }
    }

    /// <summary>
    /// Tiles are rebuilt only when the group set changed and neither edit mode nor dragging is
    /// active; the page re-renders in every case.
    /// </summary>
    async Task RefreshGroupsNowAsync()
    {
        bool changed = await LoadGroupsAsync();
        if (changed && !editMode && !dragging) BuildTiles();
        await InvokeAsync(StateHasChanged);
    }

    /// <summary>
    /// MasterValue is the raw value rounded. MasterPct scales 0..255 to percent; example: 128 gives
    /// 50.
    /// </summary>
    int MasterValue => master == null ? 0 : (int)Math.Round(master.Value);
    int MasterPct => master == null ? 0 : (int)Math.Round(master.Value / 255.0 * 100);
    }
}
