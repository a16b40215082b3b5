/*
 * Connects the browser-side JavaScript board and knobs to the page state of the partial TriggerUI
 * component. Callbacks marked JSInvokable change the shared fields (tiles, cols, dragging,
 * resizingKey), ask the component to re-render through InvokeAsync, and send changes to the server
 * over HTTP. After a drop or at the end of a resize, the page re-renders first and then posts the
 * layout. The text editor works in two steps: OpenText sets textFocusPending, and
 * FocusTextIfNeededAsync uses that flag at render time, once the input exists.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http.Json;
using System.Threading.Tasks;
using TorveRia.Web.Services;
using TorveRia.Web.Shared;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.Localization;
using Microsoft.Extensions.Logging;
using Microsoft.JSInterop;
// ReSharper disable RedundantStringFormatCall

namespace TorveRia.Web.Pages
{
    public partial class TriggerUI : ComponentBase, IAsyncDisposable
    {
        #region Master

        /// <summary>
        /// The master slider commits its value at once through <see cref="SetMasterAsync"/>.
        /// </summary>
        private Task SetMasterPresetAsync(double v) => SetMasterAsync(v);

        private async Task SetMasterAsync(double v)
        {
            // Example: 300 becomes 255 and -5 becomes 0. The touch time is stored before the post,
            // so it is recorded even if the request fails.
            master = Math.Clamp(v, 0, 255);
            lastMasterTouch = DateTime.UtcNow;
            // A failure is only logged, so the local master keeps its clamped value even when the
            // server did not take it.
            try { await Http.PostAsJsonAsync("api/triggers/master", new { value = master.Value }); }
            catch (Exception ex) { Logger?.LogError(ex, "Failed to set master brightness"); }
        }

        #endregion

        #region JS knob interop

        [JSInvokable]
        public async Task OnKnob(string key, double value)
        {
            // The key "master" is reserved for the master knob and is routed to SetMasterAsync
            // instead of a tile lookup.
            if (key == "master")
            {
                await SetMasterAsync(value);
                await RepaintAfterKnobAsync();
                return;
            }
            // An unknown key returns here without a repaint.
            var tile = tiles.FirstOrDefault(x => x.Key == key);
            if (tile == null) return;
            // Group targets set the group's brightness. A slider changes only when it has a
            // control and is assigned. Any other tile returns without sending or repainting.
            if (tile.Kind == TileKind.GroupTarget && tile.Grp != null)
                await SetGroupBrightnessAsync(tile.Grp, value);
            else if (tile.Kind == TileKind.Slider && tile.Ctl != null && tile.IsAssigned)
            {
                // The value is written into the control first, because SendControlValue sends the
                // control as it stands.
                tile.Ctl.DoubleValue = value;
                await SendControlValue(tile.Ctl);
            }
            else return;
            await RepaintAfterKnobAsync();
        }

        /// <summary>Repaints after a knob move, except while a drag is in progress.</summary>
        private Task RepaintAfterKnobAsync() => dragging ? Task.CompletedTask : InvokeAsync(StateHasChanged);

        #endregion

        #region JS board interop

        [JSInvokable]
        public void SetCols(int n)
        {
            // Rejects counts below 1 and repeats of the current count, so repeated reports from JS
            // do not cause extra renders.
            if (n < 1 || n == cols) return;
            cols = n;
            InvokeAsync(StateHasChanged);
        }

        [JSInvokable]
        public void SetDragging(bool on)
        {
            // While this is true, knob repaints are skipped. Clearing it renders once to catch up.
            dragging = on;
            if (!on) InvokeAsync(StateHasChanged);
        }

        [JSInvokable]
        public async Task OnTileDropped(string key, string group, int index)
        {
            // A drop always ends the drag. An unknown key or group only re-renders, so the board
            // returns to its last state.
            dragging = false;
            var t = tiles.FirstOrDefault(x => x.Key == key);
            if (t == null || !KnownGroups.Contains(group))
            {
                await InvokeAsync(StateHasChanged);
                return;
            }

            // Position = slot among the destination zone's visible tiles (self excluded).
            var zone = VisibleTiles(group).Where(x => x.Key != key).ToList();
            // An index outside the visible slots gives no anchor, and the tile is appended.
            var anchor = index >= 0 && index < zone.Count ? zone[index] : null;

            // dest also holds tiles of the group that are not visible, so the anchor is mapped to
            // its place in the full order. Example: dest [A,B,C] with only A and C visible; index
            // 1 gives anchor C, pos 2, and the result [A,B,T,C].
            var dest = tiles.Where(x => x.Group == group && x.Key != key).OrderBy(x => x.Order).ToList();
            var pos = anchor != null ? dest.IndexOf(anchor) : dest.Count;
            // If IndexOf does not find the anchor, it returns -1, and the tile then goes to the
            // end.
            if (pos < 0) pos = dest.Count;
            t.Group = group;
            dest.Insert(pos, t);
            // The destination is renumbered 0..n-1, then NormalizeOrders runs over the whole tile
            // list.
            for (int i = 0; i < dest.Count; i++) dest[i].Order = i;
            NormalizeOrders(tiles);
            // The page renders before the layout post, so the view does not wait on the network.
            await InvokeAsync(StateHasChanged);
            await PostLayoutAsync(false);
        }

        [JSInvokable]
        public void OnTileResized(string key, int w, int h)
        {
            var t = tiles.FirstOrDefault(x => x.Key == key);
            if (t == null) return;
            // Width is clamped to 1..4 and height to 1..3, so 6×0 becomes 4×1. resizingKey marks
            // the tile being resized. The layout is not posted until OnResizeEnd.
            t.W = Math.Clamp(w, 1, 4);
            t.H = Math.Clamp(h, 1, 3);
            resizingKey = key;
            InvokeAsync(StateHasChanged);
        }

        [JSInvokable]
        public async Task OnResizeEnd()
        {
            // The layout is posted once, when the resize ends, rather than on each resize step.
            resizingKey = null;
            await InvokeAsync(StateHasChanged);
            await PostLayoutAsync(false);
        }

        #endregion

        #region Writes

        private async Task OnColorChannelChangedAsync(ControlDto ctl, ChangeEventArgs e, char channel)
        {
            // Input that is not a number is ignored. A value such as 300 is clamped to 255 before
            // the channel is written.
            if (!int.TryParse(e.Value?.ToString(), out int v)) return;
            v = Math.Clamp(v, 0, 255);
            ctl.ColorValue = RgbwHex.SetChannel(ctl.ColorValue, channel, v);
            await SendControlValue(ctl);
        }

        #endregion

        #region View helpers

        /// <summary>
        /// Slider, Color and GroupTarget tiles are not tappable.
        /// </summary>
        private static bool IsTappable(TileKind k) => k is TileKind.Scene or TileKind.Action or TileKind.Toggle or TileKind.Button or TileKind.Text;

        /// <summary>
        /// Any kind not listed, Button included, maps to "button".
        /// </summary>
        private static string KindClass(TileKind k) => k switch
        {
            TileKind.Scene => "scene", TileKind.Action => "action", TileKind.Slider => "slider",
            TileKind.Color => "color", TileKind.Toggle => "toggle", TileKind.Text => "text", TileKind.GroupTarget => "group", _ => "button",
        };

        private string MetaLabel(Tile t)
        {
            // An unassigned tile shows the not-assigned label, whatever its kind.
            if (!t.IsAssigned) return L["MetaNotAssigned"];
            // The order of the cases matters: guarded cases come before the general ones. A
            // GroupTarget with a null Grp falls through to the default button label.
            return t.Kind switch
            {
                TileKind.GroupTarget when t.Grp != null => GroupMeta(t.Grp),
                TileKind.Scene => $"{HeaderStatus.Hms(t.Duration)} · {L["TypeComposition"]}",
                TileKind.Action => L["TypeAction"],
                TileKind.Slider when t.Ctl?.TextValue != null => TextMeta(t.Ctl, L["TypeTextSlider"]),
                TileKind.Slider => L["TypeParameter"],
                TileKind.Color => L["TypeColor"],
                TileKind.Toggle => L["TypeToggle"],
                TileKind.Text => TextMeta(t.Ctl, L["TypeText"]),
                TileKind.Button when t.Ctl?.PresetText != null => $"{L["TypePreset"]} · {t.Ctl.Header}",
                TileKind.Button when t.Ctl?.TextValue != null => TextMeta(t.Ctl, L["TypeButton"]),
                _ => L["TypeButton"],
            };
        }

        /// <summary>
        /// Only Stop has fixed text. Every other action depends on calendarRunning.
        /// </summary>
        private string ActionDescription(Tile t) => t.Action switch
        {
            ActionKind.Stop => L["StopOutput"],
            _ => calendarRunning ? L["CalendarRunning"] : L["BackToSchedule"],
        };

        /// <summary>
        /// The live highlight is off in groups-by-groups mode. A scene counts as live when its
        /// CompId equals the live output's Id.
        /// </summary>
        private bool IsLive(Tile t) => !GroupsByGroups && t.Kind == TileKind.Scene && live != null && t.CompId == live.Id;

        private string LiveNameLabel => string.IsNullOrEmpty(live?.Header) ? L["NoOutput"].Value : live!.Header;

        private string LiveTimeLabel => live == null ? "—" : $"{HeaderStatus.Hms(live.Elapsed)} / {HeaderStatus.Hms(live.Duration)}";

        /// <summary>
        /// Example: Elapsed 30 and Duration 120 give 25. A Duration of 0 or less gives 0, so there
        /// is no division by zero.
        /// </summary>
        private int LivePct => (live == null || live.Duration <= 0) ? 0 : (int)Math.Round(Math.Clamp(live.Elapsed / live.Duration * 100, 0, 100));

        private string ProgressStyle(string key, int pct) => progressTransition.Style(key, pct);

        /// <summary>
        /// The invariant culture keeps "." as the decimal point in markup values, whatever the
        /// locale.
        /// </summary>
        private static string Inv(double v) => v.ToString(System.Globalization.CultureInfo.InvariantCulture);

        /// <summary>
        /// Yields the six channels in a fixed order. Each has a label, the channel character passed
        /// to RgbwHex, the current value and a swatch colour.
        /// </summary>
        private static IEnumerable<ChannelInfo> Channels(ControlDto ctl)
        {
            var hex = ctl.ColorValue;
            yield return new("R", 'R', RgbwHex.Channel(hex, 'R'), "#e0403a");
            yield return new("G", 'G', RgbwHex.Channel(hex, 'G'), "#3ec46a");
            yield return new("B", 'B', RgbwHex.Channel(hex, 'B'), "#3a72e0");
            yield return new("W", 'W', RgbwHex.Channel(hex, 'W'), "#d8d8d8");
            yield return new("W1", '1', RgbwHex.Channel(hex, '1'), "#f0dfae");
            yield return new("W2", '2', RgbwHex.Channel(hex, '2'), "#c8e0f4");
        }

        #endregion

        /// <summary>Opens the text editor for an assigned control tile.</summary>
        private void OpenText(Tile t)
        {
            // Control-less or unassigned tiles do not open the editor.
            if (t.Ctl == null || !t.IsAssigned) return;
            textTile = t;
            // Shared multiple values indicator — editing starts from blank
            textDraft = t.Ctl.TextTargets > 1 ? string.Empty : (t.Ctl.TextValue ?? string.Empty);
            // Focus is applied later by FocusTextIfNeededAsync, after the input has rendered.
            textFocusPending = true;
        }

        private void CloseText() => textTile = null;

        private async Task TextKeyDownAsync(KeyboardEventArgs e)
        {
            // Any key other than Escape or Enter is ignored.
            if (e.Key == "Escape") CloseText();
            else if (e.Key == "Enter") await SendText(textDraft);
        }

        /// <summary>Immediate update of the recent list (no duplicates, limit 8).</summary>
        private static List<string> PushRecentLocal(List<string> recent, string text)
        {
            // The new text goes first, followed by the older entries that differ from it, up to 8
            // in all. Example: [a,b,c] with "b" gives [b,a,c]. Blank text is not added, but
            // entries equal to it are still dropped.
            var r = new List<string>();
            if (!string.IsNullOrWhiteSpace(text)) r.Add(text);
            foreach (var x in recent ?? new())
            {
                if (r.Count >= 8) break;
                if (!string.Equals(x, text, StringComparison.Ordinal)) r.Add(x);
            }
            return r;
        }

        /// <summary>The editor input grabs focus when it opens (deferred from the tap to render time).</summary>
        private async Task FocusTextIfNeededAsync()
        {
            if (!textFocusPending || textTile == null) return;
            // The flag is cleared before the attempt, so a failed focus is not retried.
            textFocusPending = false;
            try { await textInput.FocusAsync(); } catch { /* element not rendered yet */ }
        }

        private void ApplyTextStates(List<TextStateDto>? states)
        {
            if (states == null) return;
            foreach (var st in states)
            {
                // A control is matched on both PropertyId and Type, and only the first match is
                // updated. States with no matching control are dropped.
                var ctl = controls.FirstOrDefault(c => c.PropertyId == st.PropertyId && c.Type == st.Type);
                if (ctl != null)
                {
                    ctl.TextValue = st.Text;
                    ctl.TextTargets = st.Targets;
                    ctl.PresetActive = st.PresetActive;
                    ctl.RecentTexts = st.Recent;
                }
            }
        }

        /// <summary>Meta for text-carrying tiles: multi-fan shared-value indicator kept.</summary>
        private string TextMeta(ControlDto? c, string kind)
        {
            // A null control or a single target gives just the kind. Three targets give the kind
            // followed by " · " and the formatted count.
            if (c == null || c.TextTargets <= 1) return kind;
            return kind + " · " + string.Format(L["TextTargetsFormat"], c.TextTargets);
        }

        /// <summary>
        /// A null or empty text shows the localized placeholder instead.
        /// </summary>
        private string ShownText(ControlDto c) => !string.IsNullOrEmpty(c?.TextValue) ? c.TextValue! : L["TextEmpty"].Value;
    }
}
