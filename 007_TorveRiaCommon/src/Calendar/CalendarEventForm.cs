/*
 * Converts between a question-style editor form and a scheduler event, in both directions.
 * Validate checks the fields in a fixed order and names the first bad one. ToJsonEvent reruns
 * Validate and throws on failure. It then turns a one-off entry into a dated DAILY event from
 * start to end, or a repeating entry into a frequency, interval, daily time window and day lists,
 * with the start moved to the first matching day. TryFrom goes the other way and returns null for
 * settings the form cannot hold. CalendarEventKey hashes an event's JSON into a short key for
 * finding it again.
 */
using TorveRia.Common.Enums;
using SmartAssembly.Attributes;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace TorveRia.Common.Calendar
{
    /// <summary>
    /// Pure planning model behind the calendar event editor.
    /// Takes a friendly question-style form and turns it into the
    /// calendar event the scheduler works with.
    /// </summary>
    [DoNotObfuscateType]
    public sealed class CalendarEventForm
    {
        public const int MaxPriority = 255; // A sane maximum for event priority
        public const int MaxInterval = 999; // A sane maximum for repeat interval in days/weeks/months/years
        public const int MaxRepeatCount = 9999; // A sane maximum for number of repeats for "How long" = "Count" option

        /// <summary>
        /// Every date the form reads or writes uses this invariant form, for example 2024-05-10.
        /// </summary>
        private const string DateFormat = "yyyy-MM-dd";
        private const string TimeFormat = "HH:mm";
        private const string Midnight = "00:00";
        private const int LeapYear = 2024; // For yearly repeat because it allows 29 Feb

        /// <summary>
        /// Parsing accepts single-digit hours and optional seconds, but FormatTime always writes
        /// HH:mm, so "9:05:30" is read as 09:05:30 and written back as "09:05".
        /// </summary>
        private static readonly string[] TimeFormats = ["HH:mm", "H:mm", "HH:mm:ss", "H:mm:ss"];

        public string Title { get; set; } = string.Empty;

        public EntityType Kind { get; set; } = EntityType.Composition;

        /// <summary>
        /// For a one-off entry these are the event's start and end, and an EndTime at or before
        /// StartTime ends on the next day; for repeats they become the daily FromTime to ToTime
        /// window.
        /// </summary>
        public string StartTime { get; set; } = "18:00";

        public string EndTime { get; set; } = "22:00";

        public CalendarFormRepeat Repeat { get; set; }

        public int Interval { get; set; } = 1;

        public List<WeekDay> WeekDays { get; set; } = [];

        public List<int> MonthDays { get; set; } = [];

        /// <summary>
        /// YearMonth (1 to 12) and YearDay are read only for yearly repeats; YearDay is checked
        /// against a leap year, so day 29 of month 2 passes.
        /// </summary>
        public int YearMonth { get; set; }

        public int YearDay { get; set; }

        public string FromDate { get; set; } = string.Empty;

        public CalendarFormEnd End { get; set; }

        public int RepeatCount { get; set; } = 1;

        /// <summary>
        /// Null by default and read only when End is ToDate; it must parse and must not fall before
        /// FromDate.
        /// </summary>
        public string ToDate { get; set; }

        public int TargetId { get; set; }

        public int Priority { get; set; } = 1;

        /// <summary>
        /// Checks the form for values the editor cannot bring into a valid event.
        /// Returns the name of the first invalid field, or null when all is well.
        /// </summary>
        public string Validate()
        {
            // Checks run in this order and the first failure wins, so an empty Title together with
            // a bad StartTime reports "Title".
            if (string.IsNullOrWhiteSpace(Title)) return nameof(Title);
            if (!TryParseTime(StartTime, out _)) return nameof(StartTime);
            if (!TryParseTime(EndTime, out _)) return nameof(EndTime);
            if (!TryParseDate(FromDate, out var fromDate)) return nameof(FromDate);
            if (Priority is < 0 or > MaxPriority) return nameof(Priority);

            // A one-off entry has no use for the interval, repeat or end fields, so their values
            // are never checked.
            if (Repeat is CalendarFormRepeat.Once) return null;

            if (Interval is < 1 or > MaxInterval)
                return nameof(Interval);

            switch (Repeat)
            {
                case CalendarFormRepeat.Weekly when WeekDays.Count == 0:
                    return nameof(WeekDays);
                case CalendarFormRepeat.Monthly
                    when MonthDays.Count == 0
                         || MonthDays.Any(d => d is < 1 or > 31):
                    return nameof(MonthDays);
                // The month test short-circuits first, so DaysInMonth, which throws for a month
                // outside 1 to 12, only sees valid months; the returned name then tells which of
                // the two caused it.
                case CalendarFormRepeat.Yearly
                    when YearMonth is < 1 or > 12
                         || YearDay < 1 || YearDay > DateTime.DaysInMonth(LeapYear, YearMonth):
                    return YearMonth is < 1 or > 12 ? nameof(YearMonth) : nameof(YearDay);
            }

            switch (End)
            {
                // A ToDate equal to FromDate passes. When End is neither option, no end field is
                // checked.
                case CalendarFormEnd.ToDate
                    when !TryParseDate(ToDate ?? string.Empty, out var toDate) || toDate < fromDate:
                    return nameof(ToDate);
                case CalendarFormEnd.Count when RepeatCount is < 1 or > MaxRepeatCount:
                    return nameof(RepeatCount);
            }

            return null;
        }

        /// <summary>
        /// Builds the scheduler event the form describes.
        /// </summary>
        public MyCalendarJsonEvent ToJsonEvent()
        {
            // Because Validate passed, the parse calls below get strings that already parsed and
            // do not throw.
            if (Validate() is { } invalid)
                throw new InvalidOperationException($"Calendar event form is invalid: {invalid}");

            var fromDate = ParseDate(FromDate);
            var startTime = ParseTime(StartTime);
            var endTime = ParseTime(EndTime);

            var jsonEvent = new MyCalendarJsonEvent
            {
                Title = Title.Trim(),
                Priority = Priority,
                Interval = 1,
                WhatPlaying = new WhatPlaying { EntityType = Kind, EntityId = TargetId }
            };

            // Example: FromDate 2024-05-10 from 22:00 to 02:00 gives StartDate 2024-05-10 22:00
            // and UntilDate 2024-05-11 02:00. Equal times also roll to the next day, because the
            // test is <=. Interval stays at 1.
            if (Repeat is CalendarFormRepeat.Once)
            {
                // A range that wraps midnight ends on the next day.
                var endDate = endTime <= startTime ? fromDate.AddDays(1) : fromDate;

                jsonEvent.Freq = Frequency.DAILY;
                jsonEvent.StartDate = FormatDate(fromDate);
                jsonEvent.StartTimeType = StartTimeType.Time;
                jsonEvent.StartTime = FormatTime(startTime);
                jsonEvent.UntilDate = FormatDate(endDate);
                jsonEvent.UntilTimeType = StartTimeType.Time;
                jsonEvent.UntilTime = FormatTime(endTime);
                // For one-off events FromTime and ToTime are fixed at "00:00", and their time
                // types are not set.
                jsonEvent.FromTime = Midnight;
                jsonEvent.ToTime = Midnight;
                return jsonEvent;
            }

            // Once has already returned; any value other than Daily, Weekly or Monthly maps to
            // YEARLY.
            jsonEvent.Freq = Repeat switch
            {
                CalendarFormRepeat.Daily => Frequency.DAILY,
                CalendarFormRepeat.Weekly => Frequency.WEEKLY,
                CalendarFormRepeat.Monthly => Frequency.MONTHLY,
                _ => Frequency.YEARLY
            };
            // StartTime serves both as the event's start time of day and as the window start
            // FromTime; EndTime is the window end.
            jsonEvent.Interval = Interval;
            jsonEvent.StartTimeType = StartTimeType.Time;
            jsonEvent.StartTime = FormatTime(startTime);
            jsonEvent.FromTimeType = StartTimeType.Time;
            jsonEvent.FromTime = FormatTime(startTime);
            jsonEvent.ToTimeType = StartTimeType.Time;
            jsonEvent.ToTime = FormatTime(endTime);

            // Daily keeps FromDate as the start. The other cases move it to the first day on or
            // after FromDate that fits their rule.
            var startDate = fromDate;
            switch (Repeat)
            {
                case CalendarFormRepeat.Weekly:
                    // Duplicates are dropped and the days are sorted. Example: FromDate 2024-05-10
                    // is a Friday, so WeekDays [MO] starts on 2024-05-13. Seven days of search
                    // always reach every weekday.
                    jsonEvent.ByWeekDay = [.. WeekDays.Distinct().OrderBy(d => d)];
                    startDate = FirstMatchingDay(fromDate, d => jsonEvent.ByWeekDay.Contains(ToWeekDay(d.DayOfWeek)), 7);
                    break;

                case CalendarFormRepeat.Monthly:
                    // Example: FromDate 2024-05-10 with MonthDays [20, 5, 5] stores [5, 20] and
                    // starts on 2024-05-20.
                    jsonEvent.ByMonthDay = [.. MonthDays.Distinct().OrderBy(d => d)];
                    startDate = FirstMatchingDay(fromDate, d => jsonEvent.ByMonthDay.Contains(d.Day), 366);
                    break;

                case CalendarFormRepeat.Yearly:
                    jsonEvent.ByMonth = [(Month)YearMonth];
                    jsonEvent.ByMonthDay = [YearDay];
                    // Example: month 2, day 29 searched from 2024-05-10 finds 2028-02-29.
                    startDate = FirstMatchingDay(fromDate, d => d.Month == YearMonth && d.Day == YearDay, 2928);
                    break;
            }

            jsonEvent.StartDate = FormatDate(startDate);

            switch (End)
            {
                case CalendarFormEnd.ToDate:
                    // The ToDate text is copied as entered, which Validate already parsed as
                    // yyyy-MM-dd. The until time is fixed at the end of that day.
                    jsonEvent.UntilDate = ToDate;
                    jsonEvent.UntilTimeType = StartTimeType.Time;
                    jsonEvent.UntilTime = "23:59";
                    break;
                case CalendarFormEnd.Count:
                    // When End is neither option, the event gets neither UntilDate nor Count.
                    jsonEvent.Count = RepeatCount;
                    break;
            }

            return jsonEvent;
        }

        /// <summary>
        /// Turns an event back into a form for editing.
        /// Returns null for events the form cannot represent faithfully,
        /// so those are not edited and changed out from under the user.
        /// </summary>
        public static CalendarEventForm TryFrom(MyCalendarJsonEvent e)
        {
            if (e.PlaysByGroups) return null;
            if (e.WhatPlaying == null) return null;
            if (e.FromMin != null || e.ToMin != null) return null; // Minute during the day
            if (e.StartTimeType != StartTimeType.Time) return null; // On a certain time
            // A null UntilTimeType, FromTimeType or ToTimeType passes; only a non-null value other
            // than Time rejects the event, while StartTimeType itself must be Time.
            if (e.UntilTimeType is { } untilTimeType && untilTimeType != StartTimeType.Time) // Until a certain time
                return null;
            if (e.FromTimeType is { } fromTimeType && fromTimeType != StartTimeType.Time) // From a certain time
                return null;
            if (e.ToTimeType is { } toTimeType && toTimeType != StartTimeType.Time) // To a certain time
                return null;
            // StartDate is reformatted through FormatDate, so FromDate holds the canonical string.
            if (!TryParseDate(e.StartDate ?? string.Empty, out var startDate)) return null;

            // Title is not checked here, so a returned form can still fail Validate, for example
            // with an empty Title.
            var form = new CalendarEventForm
            {
                Title = e.Title ?? string.Empty,
                Kind = e.WhatPlaying.EntityType,
                TargetId = e.WhatPlaying.EntityId,
                Priority = e.Priority,
                FromDate = FormatDate(startDate),
            };

            if (e.IsSingleEvent())
            {
                // A one-off form has no count or interval field, so a set Count or an Interval
                // above 1 cannot be shown.
                if (e.Count != null || e.Interval > 1) return null;

                // The single event must end on its start day, or on the next day
                // when its range wraps midnight.
                if (e.ByWeekDay is { Count: > 0 } || e.ByMonth is { Count: > 0 } || e.ByMonthDay is { Count: > 0 })
                    return null;
                if (!TryParseTime(e.StartTime ?? string.Empty, out var single_events_start)) return null;
                // A missing UntilTime reads as 00:00, but an UntilDate is required.
                if (!TryParseTime(e.UntilTime ?? Midnight, out var single_event_end)) return null;
                if (!TryParseDate(e.UntilDate ?? string.Empty, out var default_end)) return null;
                // Example: start 2024-05-10 22:00 with until 2024-05-11 02:00 is one day ending
                // before the start time, so it is accepted. Until 2024-05-11 23:00 spans more than
                // a day and is rejected, as is an until date before the start or two or more days
                // after it.
                var days_over_midnight = (default_end - startDate).Days;
                if (days_over_midnight is < 0 or > 1)
                    return null;
                if (days_over_midnight == 1 && single_event_end > single_events_start)
                    return null;

                form.Repeat = CalendarFormRepeat.Once;
                form.StartTime = FormatTime(single_events_start);
                form.EndTime = FormatTime(single_event_end);
                form.ToDate = null;
                return form;
            }

            var weekDays = e.ByWeekDay ?? [];
            var monthDays = e.ByMonthDay ?? [];
            var months = e.ByMonth ?? [];

            switch (e.Freq)
            {
                case Frequency.DAILY:
                    // Each frequency accepts only the lists its form mode can show; any other
                    // non-empty list returns null.
                    if (weekDays.Count > 0 || monthDays.Count > 0 || months.Count > 0) return null;
                    form.Repeat = CalendarFormRepeat.Daily;
                    break;

                case Frequency.WEEKLY:
                    if (monthDays.Count > 0 || months.Count > 0) return null;
                    form.Repeat = CalendarFormRepeat.Weekly;
                    // With no weekdays listed, the start date's weekday is used: StartDate
                    // 2024-05-10 gives [FR].
                    form.WeekDays = weekDays.Count > 0
                        ? [.. weekDays.Distinct().OrderBy(d => d)]
                        : [ToWeekDay(startDate.DayOfWeek)];
                    break;

                case Frequency.MONTHLY:
                    if (weekDays.Count > 0 || months.Count > 0) return null;
                    if (monthDays.Any(d => d is < 1 or > 31)) return null;
                    form.Repeat = CalendarFormRepeat.Monthly;
                    form.MonthDays = monthDays.Count > 0
                        ? [.. monthDays.Distinct().OrderBy(d => d)]
                        : [startDate.Day];
                    break;

                case Frequency.YEARLY:
                    // At most one month and one day are allowed. Missing ones come from the start
                    // date, and the pair must fit a leap year, so month 2, day 30 returns null.
                    if (weekDays.Count > 0 || months.Count > 1 || monthDays.Count > 1) return null;
                    form.Repeat = CalendarFormRepeat.Yearly;
                    form.YearMonth = months.Count == 1 ? (int)months[0] : startDate.Month;
                    form.YearDay = monthDays.Count == 1 ? monthDays[0] : startDate.Day;
                    if (form.YearMonth is < 1 or > 12) return null;
                    if (form.YearDay < 1 || form.YearDay > DateTime.DaysInMonth(LeapYear, form.YearMonth)) return null;
                    break;

                default:
                    return null;
            }

            // An Interval of 0 or below becomes 1; one above MaxInterval rejects the event.
            form.Interval = Math.Max(1, e.Interval);
            if (form.Interval > MaxInterval) return null;

            // The window start falls back to StartTime, but ToTime has no fallback, so an event
            // without a ToTime returns null.
            if (!TryParseTime(e.FromTime ?? e.StartTime ?? string.Empty, out var rangeFrom)) return null;
            if (!TryParseTime(e.ToTime ?? string.Empty, out var rangeTo)) return null;
            form.StartTime = FormatTime(rangeFrom);
            form.EndTime = FormatTime(rangeTo);

            // A non-empty UntilDate wins over Count. With neither, End keeps its default and
            // RepeatCount stays 1.
            if (!string.IsNullOrEmpty(e.UntilDate))
            {
                if (!TryParseDate(e.UntilDate, out var toDate)) return null;
                form.End = CalendarFormEnd.ToDate;
                form.ToDate = FormatDate(toDate);
            }
            else if (e.Count is { } count)
            {
                if (count is < 1 or > MaxRepeatCount) return null;
                form.End = CalendarFormEnd.Count;
                form.RepeatCount = count;
            }

            return form;
        }

        /// <summary>
        /// Tries from, then each following day, lookAheadDays days in all, and returns the first
        /// match; if none matches, from is returned unchanged.
        /// </summary>
        private static DateTime FirstMatchingDay(DateTime from, Func<DateTime, bool> matches, int lookAheadDays)
        {
            for (var days = 0; days < lookAheadDays; days++)
            {
                var date = from.AddDays(days);
                if (matches(date))
                    return date;
            }

            return from;
        }

        /// <summary>
        /// Sunday and any unlisted value map to SU.
        /// </summary>
        public static WeekDay ToWeekDay(DayOfWeek day) => day switch
        {
            DayOfWeek.Monday => WeekDay.MO,
            DayOfWeek.Tuesday => WeekDay.TU,
            DayOfWeek.Wednesday => WeekDay.WE,
            DayOfWeek.Thursday => WeekDay.TH,
            DayOfWeek.Friday => WeekDay.FR,
            DayOfWeek.Saturday => WeekDay.SA,
            _ => WeekDay.SU
        };

        public static bool TryParseDate(string value, out DateTime date) =>
            DateTime.TryParseExact(value, DateFormat, CultureInfo.InvariantCulture, DateTimeStyles.None, out date);

        public static bool TryParseTime(string value, out TimeSpan time)
        {
            // Null becomes an empty string, which fails to parse, so null gives false rather than
            // an exception; surrounding spaces are trimmed first.
            if (DateTime.TryParseExact(value?.Trim() ?? string.Empty, TimeFormats, CultureInfo.InvariantCulture,
                    DateTimeStyles.None, out var parsed))
            {
                // Only the time of day is kept, so the result is always under 24 hours.
                time = parsed.TimeOfDay;
                return true;
            }
            time = default;
            return false;
        }

        private static DateTime ParseDate(string value) =>
            DateTime.ParseExact(value, DateFormat, CultureInfo.InvariantCulture);

        private static TimeSpan ParseTime(string value) =>
            TryParseTime(value, out var time) ? time : throw new FormatException($"Time must be HH:mm: {value}");

        public static string FormatDate(DateTime date) => date.ToString(DateFormat, CultureInfo.InvariantCulture);

        /// <summary>
        /// The time is added to a fixed date and formatted as a DateTime, so any seconds are
        /// dropped.
        /// </summary>
        public static string FormatTime(TimeSpan time) =>
            new DateTime(2000, 1, 1).Add(time).ToString(TimeFormat, CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Stable identity for a <see cref="MyCalendarJsonEvent"/>, so it does not rest
    /// on object references. Derived from the event's JSON, truncated to a short
    /// hex token.
    /// </summary>
    public static class CalendarEventKey
    {
        /// <summary>
        /// The key is the first 8 bytes of the SHA-1 of the event's UTF-8 JSON, written as 16
        /// lowercase hex characters. Any change to the JSON gives a new key, and events with the
        /// same JSON share one key.
        /// </summary>
        public static string Of(MyCalendarJsonEvent calendarEvent)
        {
            var hash = System.Security.Cryptography.SHA1.HashData(
                System.Text.Encoding.UTF8.GetBytes(calendarEvent.ToJson()));
            return Convert.ToHexString(hash, 0, 8).ToLowerInvariant();
        }

        /// <summary>
        /// Hashes each candidate in turn and returns the first whose key matches, ignoring case.
        /// Returns null when nothing matches or the sequence is empty.
        /// </summary>
        public static MyCalendarJsonEvent Find(IEnumerable<MyCalendarJsonEvent> events, string key)
        {
            foreach (var candidate in events)
                if (string.Equals(Of(candidate), key, StringComparison.OrdinalIgnoreCase))
                    return candidate;
            return null;
        }
    }
}
