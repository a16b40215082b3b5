/*
 * Record and class shapes for a trigger board page. BoardDto bundles the whole board: project
 * state, master value, live fast-forward progress, controls, compositions and tile layout.
 * StatusDto is a lighter snapshot with integer stamps for compositions and controls plus optional
 * text states. GroupTargetDto and GroupOptionDto describe container-editor targets and the items
 * selectable per kind.
 */
using Microsoft.AspNetCore.Components;
using System;
using System.Collections.Generic;

namespace TorveRia.Web.Pages
{
    public partial class TriggerUI : ComponentBase, IAsyncDisposable
    {
        /// <summary>
        /// Geteilte Live-Fast-Forward-Anzeige.
        /// </summary>
        public record LiveDto(int Id, string Header, double Duration, double Elapsed);

        /// <summary>Ein Board-Tile, wie der Admin es angeordnet hat (Key { Group, Order, W, H }).</summary>
        public record TileLayoutDto(string Key, string Group, int Order, int W, int H, string? Name = null, bool Hidden = false);

        /// <summary>Das komplette Board in einem Bündel.</summary>
        public class BoardDto
        {
            public bool ProjectOpen { get; set; }
            /// <summary>
            /// Nullable, so a board can be built with no master value at all.
            /// </summary>
            public double? Master { get; set; }
            public Guid? MasterPropertyId { get; set; }
            /// <summary>
            /// Null when no live display is attached; otherwise it carries duration and elapsed
            /// values.
            /// </summary>
            public LiveDto? Live { get; set; }
            /// <summary>
            /// Starts as an empty list, so a new board can be iterated without null checks; the
            /// setter can still replace it.
            /// </summary>
            public List<ControlDto> Controls { get; set; } = new();
            public List<CompositionDto> Compositions { get; set; } = new();
            public List<TileLayoutDto> Layout { get; set; } = new();
        }

        /// <summary>
        /// Leichtgewichtiger Status.
        /// </summary>
        public record StatusDto(bool ProjectOpen, double? Master, LiveDto? Live, int CompositionsStamp, int ControlsStamp, bool UnsavedChanges = false, List<TextStateDto>? Texts = null);

        /// <summary>Ziel-Option des Container-Editors.</summary>
        public record GroupTargetDto(
            Guid Id,
            string Name,
            string ColorHex,
            bool IsUngrouped,
            int FixtureCount,
            int Kind,
            int ItemId,
            string? ItemHeader,
            bool IsPlaying,
            bool IsPaused,
            double ElapsedSeconds,
            double DurationSeconds,
            bool Infinite,
            float Brightness);

        /// <summary>Auswählbares Item für <see cref="GroupTargetDto.Kind"/>.</summary>
        public record GroupOptionDto(int Kind, int ItemId, string Header, double DurationSeconds, int ItemCount = 0);
    }
}
