using TorveRia.Common.Enums;
using Newtonsoft.Json;
using SmartAssembly.Attributes;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace TorveRia.Common.Calendar
{
    /// <summary>
    /// One scheduled calendar event as the scheduler stores it (JSON): what plays, its recurrence
    /// rule (Freq, Interval, Count, ByMonth, ByMonthDay, ByWeekDay), the period it is confined to
    /// (StartDate/StartTime .. UntilDate/UntilTime) and, for repeating events, the daily range
    /// FromTime .. ToTime. Dates are "yyyy-MM-dd", times "HH:mm".
    /// </summary>
    [DoNotObfuscateType]
    public sealed class MyCalendarJsonEvent
    {
        private const string DateFormat = "yyyy-MM-dd";
        private const string TimeFormat = "HH:mm";
        private static readonly string[] TimeFormats = ["HH:mm", "H:mm", "HH:mm:ss", "H:mm:ss"];

        [JsonProperty("id", NullValueHandling = NullValueHandling.Ignore)]
        public Guid? Id { get; set; }

        [JsonProperty("title")]
        public string Title { get; set; }

        [JsonProperty("priority")]
        public int Priority { get; set; }

        [JsonProperty("freq")]
        public Frequency Freq { get; set; } = Frequency.DAILY;

        [JsonProperty("interval")]
        public int Interval { get; set; } = 1;

        [JsonProperty("count", NullValueHandling = NullValueHandling.Ignore)]
        public int? Count { get; set; }

        [JsonProperty("byMonth", NullValueHandling = NullValueHandling.Ignore)]
        public List<Month> ByMonth { get; set; }

        [JsonProperty("byMonthDay", NullValueHandling = NullValueHandling.Ignore)]
        public List<int> ByMonthDay { get; set; }

        [JsonProperty("byWeekDay", NullValueHandling = NullValueHandling.Ignore)]
        public List<WeekDay> ByWeekDay { get; set; }

        [JsonProperty("startDate", NullValueHandling = NullValueHandling.Ignore)]
        public string StartDate { get; set; }

        [JsonProperty("startTime", NullValueHandling = NullValueHandling.Ignore)]
        public string StartTime { get; set; }

        [JsonProperty("startTimeType")]
        public StartTimeType StartTimeType { get; set; } = StartTimeType.Time;

        /// <summary>Minutes added to a sunrise or sunset start.</summary>
        [JsonProperty("startTimeOffset")]
        public int StartTimeOffset { get; set; }

        [JsonProperty("untilDate", NullValueHandling = NullValueHandling.Ignore)]
        public string UntilDate { get; set; }

        [JsonProperty("untilTime", NullValueHandling = NullValueHandling.Ignore)]
        public string UntilTime { get; set; }

        [JsonProperty("untilTimeType", NullValueHandling = NullValueHandling.Ignore)]
        public StartTimeType? UntilTimeType { get; set; }

        [JsonProperty("untilTimeOffset")]
        public int UntilTimeOffset { get; set; }

        /// <summary>Start of the daily range of a repeating event.</summary>
        [JsonProperty("fromTime", NullValueHandling = NullValueHandling.Ignore)]
        public string FromTime { get; set; }

        [JsonProperty("fromTimeType", NullValueHandling = NullValueHandling.Ignore)]
        public StartTimeType? FromTimeType { get; set; }

        /// <summary>Start of the daily range given as a minute of the day.</summary>
        [JsonProperty("fromMin", NullValueHandling = NullValueHandling.Ignore)]
        public int? FromMin { get; set; }

        /// <summary>End of the daily range of a repeating event.</summary>
        [JsonProperty("toTime", NullValueHandling = NullValueHandling.Ignore)]
        public string ToTime { get; set; }

        [JsonProperty("toTimeType", NullValueHandling = NullValueHandling.Ignore)]
        public StartTimeType? ToTimeType { get; set; }

        [JsonProperty("toMin", NullValueHandling = NullValueHandling.Ignore)]
        public int? ToMin { get; set; }

        /// <summary>The event plays per fixture group rather than one item for all.</summary>
        [JsonProperty("playsByGroups")]
        public bool PlaysByGroups { get; set; }

        [JsonProperty("whatPlaying", NullValueHandling = NullValueHandling.Ignore)]
        public WhatPlaying WhatPlaying { get; set; }

        /// <summary>
        /// A single event runs once, from StartDate/StartTime to UntilDate/UntilTime. It has no
        /// daily range: FromTime and ToTime are both empty or midnight and no minute range is set.
        /// </summary>
        public bool IsSingleEvent()
        {
            return FromMin == null && ToMin == null
                   && IsMidnight(FromTime) && IsMidnight(ToTime);
        }

        private static bool IsMidnight(string time)
        {
            return string.IsNullOrEmpty(time) || ConvertToTime(time).TimeOfDay == TimeSpan.Zero;
        }

        /// <summary>Makes this event a copy of <paramref name="source"/>, lists included.</summary>
        public void CopyFrom(MyCalendarJsonEvent source)
        {
            Id = source.Id;
            Title = source.Title;
            Priority = source.Priority;
            Freq = source.Freq;
            Interval = source.Interval;
            Count = source.Count;
            ByMonth = source.ByMonth?.ToList();
            ByMonthDay = source.ByMonthDay?.ToList();
            ByWeekDay = source.ByWeekDay?.ToList();
            StartDate = source.StartDate;
            StartTime = source.StartTime;
            StartTimeType = source.StartTimeType;
            StartTimeOffset = source.StartTimeOffset;
            UntilDate = source.UntilDate;
            UntilTime = source.UntilTime;
            UntilTimeType = source.UntilTimeType;
            UntilTimeOffset = source.UntilTimeOffset;
            FromTime = source.FromTime;
            FromTimeType = source.FromTimeType;
            FromMin = source.FromMin;
            ToTime = source.ToTime;
            ToTimeType = source.ToTimeType;
            ToMin = source.ToMin;
            PlaysByGroups = source.PlaysByGroups;
            WhatPlaying = source.WhatPlaying == null
                ? null
                : new WhatPlaying { EntityType = source.WhatPlaying.EntityType, EntityId = source.WhatPlaying.EntityId };
        }

        public string ToJson() => JsonConvert.SerializeObject(this, Formatting.None);

        public static MyCalendarJsonEvent FromJson(string json) => JsonConvert.DeserializeObject<MyCalendarJsonEvent>(json);

        /// <summary>Two events are equal when they serialize alike.</summary>
        public override bool Equals(object obj) =>
            obj is MyCalendarJsonEvent other && string.Equals(ToJson(), other.ToJson(), StringComparison.Ordinal);

        public override int GetHashCode() => ToJson().GetHashCode(StringComparison.Ordinal);

        /// <summary>Parses a "yyyy-MM-dd" date; DateTime.MinValue when it cannot.</summary>
        public static DateTime ConvertToDate(string date)
        {
            return DateTime.TryParseExact(date?.Trim(), DateFormat, CultureInfo.InvariantCulture, DateTimeStyles.None, out var parsed)
                ? parsed
                : DateTime.MinValue;
        }

        public static string ConvertToDate(DateTime date) => date.ToString(DateFormat, CultureInfo.InvariantCulture);

        /// <summary>
        /// Parses an "HH:mm" time; callers read its TimeOfDay. DateTime.MinValue when it cannot.
        /// </summary>
        public static DateTime ConvertToTime(string time)
        {
            return DateTime.TryParseExact(time?.Trim(), TimeFormats, CultureInfo.InvariantCulture, DateTimeStyles.None, out var parsed)
                ? DateTime.MinValue + parsed.TimeOfDay
                : DateTime.MinValue;
        }

        public static string ConvertToTime(DateTime time) => time.ToString(TimeFormat, CultureInfo.InvariantCulture);
    }

    /// <summary>What a calendar event plays: a playlist or a composition, by id.</summary>
    [DoNotObfuscateType]
    public sealed class WhatPlaying
    {
        [JsonProperty("entityType")]
        public EntityType EntityType { get; set; }

        [JsonProperty("entityId")]
        public int EntityId { get; set; }
    }
}
