using System;
using System.Collections.Generic;
using System.Linq;

namespace TorveRia.Common.Calendar
{
    /// <summary>
    /// Retiming core for a timeline drag. It resolves the dragged piece's bounds and clamps a
    /// candidate shift to a visual drag mode. It then returns a retimed copy of the source event.
    /// </summary>
    public static class CalendarEventDragEditor
    {
        public static readonly TimeSpan MinimalLength = TimeSpan.FromMinutes(15);
        private const int LeapYear = 2024;

        /// <summary>
        /// A moved event may change its start day, except on hourly rules.
        /// </summary>
        public static bool CanMoveBetweenDays(MyCalendarJsonEvent source)
        {
            return source is not null && (source.IsSingleEvent() || source.Freq != Frequency.HOURLY);
        }

        /// <summary>
        /// Time bounds of the dragged piece. A single event is its own range, and a timed recurrence piece is its window on
        /// the plate day. Pieces not given as clock times have no local bounds, so the result is null.
        /// </summary>
        public static (DateTime Start, DateTime End)? Bounds(MyCalendarJsonEvent source, DateTime plateDay)
        {
            if (source is null)
            {
                return null;
            }

            if (source.IsSingleEvent())
            {
                if (source.StartTimeType != StartTimeType.Time || (source.UntilTimeType.HasValue && source.UntilTimeType.Value != StartTimeType.Time))
                {
                    return null;
                }

                var start = Combine(source.StartDate, source.StartTime);
                var end = Combine(source.UntilDate, source.UntilTime);
                // An end not after the start is read as crossing midnight, so 22:00 until 01:00 on
                // the same date becomes a three-hour range.
                if (end <= start)
                {
                    end = end.AddDays(1);
                }

                return (start, end);
            }

            if (source.Freq == Frequency.HOURLY)
            {
                return null;
            }

            if (source.FromTimeType.GetValueOrDefault() != StartTimeType.Time || source.ToTimeType.GetValueOrDefault() != StartTimeType.Time)
            {
                return null;
            }

            var start2 = plateDay.Date + TimeOfDay(source.FromTime);
            var end2 = plateDay.Date + TimeOfDay(source.ToTime);
            // Same midnight rule as for single events: a window 23:00 to 00:30 ends on the next
            // day.
            if (end2 <= start2)
            {
                end2 = end2.AddDays(1);
            }

            return (start2, end2);
        }

        /// <summary>
        /// Applies a drag to the bounds. A move shifts both edges and keeps the duration. A resize changes one edge and clamps it to the
        /// minimal length on the other side.
        /// </summary>
        public static (DateTime Start, DateTime End) Shift((DateTime Start, DateTime End) bounds, CalendarDragMode mode, TimeSpan timeDelta, int dayDelta)
        {
            var (start, end) = bounds;
            switch (mode)
            {
                case CalendarDragMode.Move:
                    // AddDays before adding timeDelta keeps both edges shifted by the same amount,
                    // so the duration is unchanged.
                    start = start.AddDays(dayDelta) + timeDelta;
                    end = end.AddDays(dayDelta) + timeDelta;
                    break;
                case CalendarDragMode.ResizeStart:
                    start += timeDelta;
                    // Clamped so the start never comes closer than MinimalLength to the end;
                    // 10:00-10:30 dragged +25 min gives start 10:15.
                    if (start > end - MinimalLength)
                    {
                        start = end - MinimalLength;
                    }

                    break;
                case CalendarDragMode.ResizeEnd:
                    end += timeDelta;
                    // Clamped so the end stays at least MinimalLength after the start.
                    if (end < start + MinimalLength)
                    {
                        end = start + MinimalLength;
                    }

                    break;
            }

            return (start, end);
        }

        public static (DateTime Start, DateTime End)? Preview(MyCalendarJsonEvent source, DateTime plateDay, CalendarDragMode mode, TimeSpan timeDelta, int dayDelta)
        {
            var result = Resolve(source, plateDay, mode, timeDelta, dayDelta);
            return result is null ? null : result.Value.Shifted;
        }

        /// <summary>
        /// The retimed copy of the event, or null when nothing changes. Only the copy is changed; the source
        /// stays untouched.
        /// </summary>
        public static MyCalendarJsonEvent Apply(MyCalendarJsonEvent source, DateTime plateDay, CalendarDragMode mode, TimeSpan timeDelta, int dayDelta)
        {
            var result = Resolve(source, plateDay, mode, timeDelta, dayDelta);
            if (result is null)
            {
                return null;
            }

            var (source1, shifted, ruleDayShift) = result.Value;
            // Compares whole ranges, so a drag with no net effect yields null rather than an
            // identical copy.
            if (shifted == source1 && ruleDayShift == 0)
            {
                return null;
            }

            var target = new MyCalendarJsonEvent();
            target.CopyFrom(source);
            if (source.IsSingleEvent())
            {
                target.StartDate = MyCalendarJsonEvent.ConvertToDate(shifted.Start);
                target.StartTime = MyCalendarJsonEvent.ConvertToTime(shifted.Start);
                target.StartTimeType = StartTimeType.Time;
                target.UntilDate = MyCalendarJsonEvent.ConvertToDate(shifted.End);
                target.UntilTime = MyCalendarJsonEvent.ConvertToTime(shifted.End);
                target.UntilTimeType = StartTimeType.Time;
            }
            else
            {
                target.FromTime = MyCalendarJsonEvent.ConvertToTime(shifted.Start);
                target.ToTime = MyCalendarJsonEvent.ConvertToTime(shifted.End);
                // A resize of the end leaves StartTime as it was, since the start edge did not
                // move.
                if (mode != CalendarDragMode.ResizeEnd)
                {
                    // A moved or start-resized recurrence takes its start time from the piece.
                    target.StartTime = target.FromTime;
                }

                ShiftRuleDays(target, ruleDayShift);
            }

            return target;
        }

        private readonly record struct DragResult((DateTime Start, DateTime End) Source, (DateTime Start, DateTime End) Shifted, int RuleDayShift);

        private static DragResult? Resolve(MyCalendarJsonEvent source, DateTime plateDay, CalendarDragMode mode, TimeSpan timeDelta, int dayDelta)
        {
            var b = Bounds(source, plateDay);
            if (b is null)
            {
                return null;
            }

            if (!CanMoveBetweenDays(source))
            {
                // Hourly rules have their day part dropped before shifting, so only the time delta
                // applies.
                dayDelta = 0;
            }

            var shifted = Shift(b.Value, mode, timeDelta, dayDelta);
            if (source.IsSingleEvent())
            {
                return new DragResult(b.Value, shifted, 0);
            }

            // The rule days travel with the moved piece. If they cannot be shifted, the piece stays on its original day.
            var ruleDayShift = (shifted.Start.Date - b.Value.Start.Date).Days;
            if (ruleDayShift != 0 && !CanShiftRuleDays(source, ruleDayShift))
            {
                // Undoing the day part keeps the time-of-day change, so a blocked cross-day move
                // still retimes within the original day.
                shifted = (shifted.Start.AddDays(-ruleDayShift), shifted.End.AddDays(-ruleDayShift));
                ruleDayShift = 0;
            }

            return new DragResult(b.Value, shifted, ruleDayShift);
        }

        private static bool CanShiftRuleDays(MyCalendarJsonEvent source, int days)
        {
            switch (source.Freq)
            {
                case Frequency.HOURLY:
                    return false;
                case Frequency.MONTHLY:
                    // A month day is kept only if every shifted day stays in 1 to 31; a null list
                    // counts as shiftable.
                    return source.ByMonthDay == null || source.ByMonthDay.All(day => day + days >= 1 && day + days <= 31);
                case Frequency.YEARLY:
                    // The month day is checked against its month in a leap year.
                    return source.ByMonth is { Count: 1 } && source.ByMonthDay is { Count: 1 } && source.ByMonth[0] >= (Month)1 && source.ByMonth[0] <= (Month)12
                                                            && source.ByMonthDay[0] >= 1 && source.ByMonthDay[0] <= DateTime.DaysInMonth(LeapYear, (int)source.ByMonth[0]);
                default:
                    return true;
            }
        }

        private static void ShiftRuleDays(MyCalendarJsonEvent target, int days)
        {
            if (days == 0)
            {
                return;
            }

            switch (target.Freq)
            {
                case Frequency.WEEKLY:
                    // Distinct drops duplicates created when two days map onto the same weekday.
                    target.ByWeekDay = target.ByWeekDay?.Select(day => ShiftWeekDay(day, days)).Distinct().ToList();
                    break;
                case Frequency.MONTHLY:
                    target.ByMonthDay = target.ByMonthDay?.Select(day => day + days).Distinct().ToList();
                    break;
                case Frequency.YEARLY:
                    // A leap year lets Feb 29 exist; a shift of +1 from Feb 28 gives Feb 29, and
                    // from Dec 31 rolls into Jan 1 of the next year, whose month and day are kept.
                    var shifted = new DateTime(LeapYear, (int)target.ByMonth![0], target.ByMonthDay![0]).AddDays(days);
                    target.ByMonth = [(Month)shifted.Month];
                    target.ByMonthDay = [shifted.Day];
                    // Returns early so the start and until dates of a yearly rule are left
                    // unshifted.
                    return;
            }

            // Weekly, monthly and other non-yearly rules also move their date range by the same
            // number of days.
            target.StartDate = ShiftDate(target.StartDate, days);
            target.UntilDate = ShiftDate(target.UntilDate, days);
        }

        private static WeekDay ShiftWeekDay(WeekDay day, int days)
        {
            // The inner % 7 keeps the sum from going negative for large negative shifts:
            // Monday-like value 0 with days = -9 gives -9 % 7 = -2, then (0 - 2 + 7) % 7 = 5.
            return (WeekDay)(((int)day + days % 7 + 7) % 7);
        }

        private static string ShiftDate(string date, int days)
        {
            if (string.IsNullOrEmpty(date))
            {
                return date;
            }

            var converted = MyCalendarJsonEvent.ConvertToDate(date);
            // A date that parses to DateTime.MinValue is returned as given rather than shifted.
            return converted == DateTime.MinValue ? date : MyCalendarJsonEvent.ConvertToDate(converted.AddDays(days));
        }

        private static DateTime Combine(string date, string time)
        {
            return MyCalendarJsonEvent.ConvertToDate(date).Date + TimeOfDay(time);
        }

        private static TimeSpan TimeOfDay(string time)
        {
            // An empty time counts as midnight.
            return string.IsNullOrEmpty(time) ? TimeSpan.Zero : MyCalendarJsonEvent.ConvertToTime(time).TimeOfDay;
        }
    }
}
