/*
 * Part of the TriggerUI page component. It declares the tile model, the transfer records for
 * controls, compositions, text state and value updates, and the view state those tiles are built
 * from. It also builds one row per colour channel of a control: a 0–255 slider whose input events
 * go to OnColorChannelChangedAsync together with the control and that channel's code.
 */
using TorveRia.Triggers;
using TorveRia.Web.Services;
using TorveRia.Web.Shared;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Localization;
using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text.Json;

namespace TorveRia.Web.Pages;

public partial class TriggerUI : ComponentBase, IAsyncDisposable
{
    /// <summary>
    /// A menu row entry. Only Id and Text must be given; an entry is enabled, not dangerous,
    /// unchecked and without a value unless the caller says otherwise.
    /// </summary>
    sealed record MenuEntry(MenuRow Row, string Id, string Text, bool Enabled = true, bool Danger = false, string? Value = null, bool Checked = false);

    string renameText = string.Empty;
    static readonly string[] KnownGroups = { "fav", "grp", "comp", "act", "fx" };

    /// <summary>
    /// One tile in the grid. Its fields are filled from a composition, an action, a control or a
    /// group target, depending on Kind.
    /// </summary>
    sealed class Tile
    {
        public TileKind Kind;
        public int Order;
        public string? CustomName;
        public bool Hidden;
        public int CompId;
        public double Duration;
        public ActionKind Action;
        public ControlDto? Ctl;
        public GroupTargetDto? Grp;
        public bool IsGroupControl;

        /// <summary>
        /// Group and HomeGroup both start as "fx", which is one of the KnownGroups, so a tile with
        /// no other group set still belongs to a known group.
        /// </summary>
        public string Key = string.Empty, Group = "fx", HomeGroup = "fx", BaseTitle = string.Empty;
        /// <summary>
        /// A non-empty custom name wins. Null or empty falls back to BaseTitle, so clearing a
        /// rename restores the default title.
        /// </summary>
        public string Title => !string.IsNullOrEmpty(CustomName) ? CustomName! : BaseTitle;
        /// <summary>
        /// Width and height start at one cell each.
        /// </summary>
        public int W = 1, H = 1;
        public bool IsAssigned = true;
    }

    List<Tile> tiles = new();

    List<CompositionDto> compositions = new();
    List<ControlDto> controls = new();
    List<TileLayoutDto> layout = new();

    string query = string.Empty;
    int cols = 3;
    /// <summary>
    /// MinValue stands for "never touched", so any real timestamp compares as later than it.
    /// </summary>
    DateTime lastMasterTouch = DateTime.MinValue;
    /// <summary>
    /// For each group Guid, holds a brightness value together with the time it was recorded.
    /// </summary>
    readonly Dictionary<Guid, (int Value, DateTime Touch)> groupBrightnessTouch = new();
    readonly ProgressBarTransition progressTransition = new();

    public class ControlDto
    {
        public string Header { get; set; } = string.Empty;

        public Guid PropertyId { get; set; }

        public string Type { get; set; } = string.Empty;

        public double? Min { get; set; }
        public double? Max { get; set; }

        public string DisplayName { get; set; } = string.Empty;

        public bool IsAssigned { get; set; } = true;

        public double? DoubleValue { get; set; }

        public string? ColorValue { get; set; }

        public bool? BoolValue { get; set; }

        public Guid? GroupTargetId { get; set; }

        public string? TextValue { get; set; }

        public int TextTargets { get; set; }

        public string? PresetText { get; set; }

        public bool PresetActive { get; set; }

        public List<string>? RecentTexts { get; set; }
    }

    /// <summary>
    /// A snapshot of a text property: its current text, the number of targets, whether a preset is
    /// active, and an optional list of recent texts.
    /// </summary>
    public record TextStateDto(Guid PropertyId, string Type, string Text, int Targets,
                               bool PresetActive, List<string>? Recent);

    public class SetValueDto
    {
        public Guid PropertyId { get; set; }

        public string Value { get; set; } = null!;

        public string Type { get; set; } = null!;
    }

    public record CompositionDto(int Id, string Header, double Duration);

    string textDraft = string.Empty;

    /// <summary>
    /// Code is the character passed to the change handler to name the channel. Color is written
    /// into the slider's --ch style variable.
    /// </summary>
    readonly record struct ChannelInfo(string Name, char Code, int Value, string Color);

    /// <summary>
    /// The builder uses fixed sequence numbers 0–20 inside the loop. Each number marks a position
    /// in this code, not a loop pass, so every channel row reuses the same numbers.
    /// </summary>
    RenderFragment ChannelRows(ControlDto ctl) => __builder =>
    {
        foreach (var ch in Channels(ctl))
        {
            __builder.OpenElement(0, "div");
            __builder.AddAttribute(1, "class", "tg-ch");

            __builder.OpenElement(2, "span");
            __builder.AddAttribute(3, "class", "tg-ch-name");
            __builder.AddContent(4, ch.Name);
            __builder.CloseElement();
            __builder.AddMarkupContent(5, " ");

            __builder.OpenElement(6, "input");
            __builder.AddAttribute(7, "type", "range");
            __builder.AddAttribute(8, "class", "tg-range tg-range-ch");
            __builder.AddAttribute(9, "min", "0");
            __builder.AddAttribute(10, "max", "255");
            __builder.AddAttribute(11, "step", "1");
            __builder.AddAttribute(12, "value", ch.Value);
            // --p is the fill percentage and uses integer division. For example, a value of 128
            // gives 12800/255 = 50, so the style is --p:50%.
            __builder.AddAttribute(13, "style", $"--p:{ch.Value * 100 / 255}%;--ch:{ch.Color}");
            // The slider is disabled while the control is unassigned.
            __builder.AddAttribute(14, "disabled", !ctl.IsAssigned);
            // Stops a click on the slider from reaching click handlers on the elements around it.
            __builder.AddEventStopPropagationAttribute(15, "onclick", true);
            // Fires on every slider movement, not only on release. The lambda captures this row's
            // ch, so each slider reports its own channel code.
            __builder.AddAttribute(16, "oninput",
                EventCallback.Factory.Create<ChangeEventArgs>(this, e => OnColorChannelChangedAsync(ctl, e, ch.Code)));
            __builder.CloseElement();
            __builder.AddMarkupContent(17, " ");

            __builder.OpenElement(18, "span");
            __builder.AddAttribute(19, "class", "tg-ch-val");
            __builder.AddContent(20, ch.Value);
            __builder.CloseElement();

            __builder.CloseElement();
        }
    };
}
