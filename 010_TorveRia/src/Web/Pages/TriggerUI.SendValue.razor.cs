/*
 * Sends a control's new value from the trigger page to the server, and declares the wire DTOs and
 * enums the page uses. SendText commits the text from the text modal: it consumes the pending text
 * tile, flashes its lamp, updates local state, then sends. SendControlValue turns a control's
 * typed value into a string. Both methods build a SetValueDto and send it over the SignalR hub
 * when it is connected, otherwise they POST it to the REST endpoint. Send failures are logged, not
 * rethrown.
 */
using System.Collections.Concurrent;
using System.Globalization;
using System.Net.Http.Json;
using System.Text.Json;
using System.Timers;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.SignalR.Client;
using Microsoft.JSInterop;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.FileProviders;
using Prism.Events;
using TorveRia.Triggers;
using TorveRia.Web.Services;
using TorveRia.Web.Shared;

namespace TorveRia.Web.Pages;

public partial class TriggerUI : ComponentBase, IAsyncDisposable
{
    // wire DTO for the aggregated option-group drop-down + the blackout target list / sync state / all-targets toggle
    public class GroupsBoardDto
    {
        public List<GroupOptionDto> Options { get; set; } = new();
        public List<GroupTargetDto> Targets { get; set; } = new();
        public bool ByGroups { get; set; }
        public bool Blackout { get; set; }
        public int Stamp { get; set; }
    }

    // wire DTO for the current calendar run state
    sealed class CalendarStateDto
    {
        /// <summary>
        /// Defaults to "stop" until a state is received.
        /// </summary>
        public string RunState { get; set; } = "stop";
    }

    enum ActionKind
    {
        Stop = 0,
        Calendar = 1,
    }

    enum MenuRow
    {
        Command = 0,
        Separator = 1,
        Stepper = 2,
    }

    enum TileKind
    {
        Scene = 0,
        Action = 1,
        Slider = 2,
        Color = 3,
        Toggle = 4,
        Button = 5,
        GroupTarget = 6,
        Text = 7,
    }

    async Task SendText(string? text)
    {
        Tile? t = textTile;                 // captured: a button may still fire on release after the modal closes
        // With no pending text tile, or a tile without a control, nothing is sent.
        if (t?.Ctl is null) return;
        if (text == null) text = string.Empty;
        // The tile is cleared before the first await, so a second commit hits the null check above
        // and does nothing.
        textTile = null;
        FlashTapAsync(t.Key);               // lamp flash: SendText fires only on a real commit (modal OK)
        // A count of 0 also takes the local update; with 2 or more targets, TextValue keeps its
        // old value.
        if (t.Ctl.TextTargets <= 1)         // only a bound text control reflects the value locally
            t.Ctl.TextValue = text;
        t.Ctl.RecentTexts = PushRecentLocal(t.Ctl.RecentTexts, text); // remember for the modal's recent list
        try
        {
            SetValueDto dto = new SetValueDto { PropertyId = t.Ctl.PropertyId, Type = t.Ctl.Type, Value = text };
            if (_hub is not null && _hub.State == HubConnectionState.Connected)
                await _hub.SendAsync("SetValue", dto);
            else
                await Http.PostAsJsonAsync("api/triggers/set", dto);
        }
        catch (Exception ex)
        {
            // The local TextValue and recent list stay updated even when the send fails.
            Logger?.LogError(ex, "Failed to send text");
        }
    }

    async Task SendControlValue(ControlDto ctl)
    {
        try
        {
            SetValueDto dto = new SetValueDto
            {
                PropertyId = ctl.PropertyId,
                Type = ctl.Type
            };
            // Values become strings. A slider's 0.5 becomes "0.5" in every culture, and bools
            // become "True" or "False". Any other type sends ColorValue as it is. A null typed
            // value sends a null Value.
            switch (ctl.Type)
            {
                case "Slider":
                    dto.Value = ctl.DoubleValue?.ToString(CultureInfo.InvariantCulture);
                    break;
                case "Button":
                    dto.Value = ctl.BoolValue?.ToString();
                    break;
                case "ToggleButton":
                    dto.Value = ctl.BoolValue?.ToString();
                    break;
                default:
                    dto.Value = ctl.ColorValue;
                    break;
            }

            if (_hub is not null && _hub.State == HubConnectionState.Connected)
                await _hub.SendAsync("SetValue", dto);
            else
                await Http.PostAsJsonAsync("api/triggers/set", dto);
        }
        catch (Exception ex)
        {
            Logger?.LogError(ex, "Failed to send control value");
        }
    }
}
