using System.Text.Json.Serialization;

namespace TorveRia.Mcp.Actions
{
    // Typed bodies for the event / layer / function admin tools. A field the agent omits
    // (null) is left unchanged.

    /// <summary>Event metadata edit — omitted fields are skipped.</summary>
    public sealed class EventSpec
    {
        [JsonPropertyName("title")]
        public string Title { get; set; }

        /// <summary>What the event plays, e.g. "Scene" | "Sequence".</summary>
        [JsonPropertyName("what_playing_type")]
        public string WhatPlayingType { get; set; }

        [JsonPropertyName("what_playing_id")]
        public int? WhatPlayingId { get; set; }

        [JsonPropertyName("priority")]
        public int? Priority { get; set; }

        /// <summary>"Once" | "Day" | "Week" | "Month" | "Year".</summary>
        [JsonPropertyName("freq")]
        public string Freq { get; set; }

        [JsonPropertyName("interval")]
        public int? Interval { get; set; }

        /// <summary>yyyy-MM-dd.</summary>
        [JsonPropertyName("start_date")]
        public string StartDate { get; set; }

        /// <summary>yyyy-MM-dd.</summary>
        [JsonPropertyName("until_date")]
        public string UntilDate { get; set; }

        /// <summary>HH:mm:ss.</summary>
        [JsonPropertyName("from_time")]
        public string FromTime { get; set; }

        /// <summary>HH:mm:ss.</summary>
        [JsonPropertyName("to_time")]
        public string ToTime { get; set; }

        /// <summary>"Absolute" | "Relative".</summary>
        [JsonPropertyName("from_time_type")]
        public string FromTimeType { get; set; }

        /// <summary>
        /// Takes the same values as FromTimeType.
        /// </summary>
        [JsonPropertyName("to_time_type")]
        public string ToTimeType { get; set; }
    }

    /// <summary>Processing-layer tuning. Null/omitted = leave unchanged. Colors: '#RRGGBB'.
    /// BlendMode: NORMAL | ADD | MULTIPLY | AVERAGE.</summary>
    public sealed class LayerSpec
    {
        [JsonPropertyName("name")]
        public string Name { get; set; }

        [JsonPropertyName("enabled")]
        public bool? Enabled { get; set; }

        [JsonPropertyName("locked")]
        public bool? Locked { get; set; }

        /// <summary>
        /// Seconds on the layer's timeline; a null leaves the bound unchanged.
        /// </summary>
        [JsonPropertyName("time_start_sec")]
        public double? TimeStartSec { get; set; }

        [JsonPropertyName("time_end_sec")]
        public double? TimeEndSec { get; set; }

        /// <summary>0-100.</summary>
        [JsonPropertyName("opacity_percent")]
        public double? OpacityPercent { get; set; }

        [JsonPropertyName("blend_mode")]
        public string BlendMode { get; set; }

        [JsonPropertyName("color")]
        public string Color { get; set; }
    }

    /// <summary>Function (curve) admin. `type` names the function kind; an omitted field is
    /// left at its current (or default) value.</summary>
    public sealed class FunctionSpec
    {
        /// <summary>Function kind name, carried as a string rather than an enum.</summary>
        [JsonPropertyName("type")]
        public string Type { get; set; }

        [JsonPropertyName("period_sec")]
        public double? PeriodSec { get; set; }

        [JsonPropertyName("min")]
        public double? Min { get; set; }

        [JsonPropertyName("max")]
        public double? Max { get; set; }

        [JsonPropertyName("time_offset")]
        public double? TimeOffset { get; set; }

        [JsonPropertyName("offset_y")]
        public double? OffsetY { get; set; }

        [JsonPropertyName("ease_in")]
        public double? EaseIn { get; set; }

        [JsonPropertyName("ease_out")]
        public double? EaseOut { get; set; }

        [JsonPropertyName("impulse")]
        public double? Impulse { get; set; }

        [JsonPropertyName("interval")]
        public double? Interval { get; set; }

        [JsonPropertyName("frequency")]
        public double? Frequency { get; set; }

        /// <summary>
        /// Nullable like the other fields, so an omitted value leaves the function unchanged.
        /// </summary>
        [JsonPropertyName("two_way")]
        public bool? TwoWay { get; set; }
    }
}
