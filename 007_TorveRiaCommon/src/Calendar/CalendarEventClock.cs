using System;
using System.Linq;
using TorveRia.Common.Utils;

namespace TorveRia.Common.Calendar
{
    /// <summary>
    /// Works out when a <see cref="MyCalendarJsonEvent"/> starts and ends, and whether
    /// it falls on a given day.
    /// </summary>
    public static class CalendarEventClock
    {
        /// <summary>
        /// The instant an event starting on <c>date</c> begins.
        ///
        /// <see cref="StartTimeType.Time"/> is a wall clock reading. Sunrise and sunset
        /// add the offset in minutes to the solar time.
        /// </summary>
        public static DateTime Resolve(DateTime date, StartTimeType type, string time, int? offsetMinutes)
        {
            // Any time part of the date passed in is dropped, so each case builds from midnight.
            DateTime day = date.Date;

            switch (type)
            {
                case StartTimeType.Sunrise:
                    // Only the time of day of the solar result is used. Sunrise at 06:12 with
                    // offset -30 gives 05:42 on that day. A null offset counts as 0.
                    return day + SolarTimeOfDay(GeolocationHelper.GetSunrise(0, day)) + TimeSpan.FromMinutes(offsetMinutes ?? 0);
                case StartTimeType.Sunset:
                    return day + SolarTimeOfDay(GeolocationHelper.GetSunset(0, day)) + TimeSpan.FromMinutes(offsetMinutes ?? 0);
                default:
                    // A missing or unreadable time resolves to midnight of that day.
                    return day + ParseTime(time);
            }
        }

        /// <summary>
        /// When the period covered by <c>e</c> begins, or <c>null</c> if it has no fixed
        /// start.
        /// </summary>
        public static DateTime? PeriodStart(MyCalendarJsonEvent e)
        {
            // Without a start date the period has no lower bound.
            if (e == null || string.IsNullOrEmpty(e.StartDate))
            {
                return null;
            }

            DateTime date = MyCalendarJsonEvent.ConvertToDate(e.StartDate);

            // ConvertToDate signals a failed parse with DateTime.MinValue, and that is treated
            // here as having no date.
            if (date == DateTime.MinValue)
            {
                return null;
            }

            return Resolve(date, e.StartTimeType, e.StartTime, e.StartTimeOffset);
        }

        /// <summary>
        /// When the period covered by <c>e</c> ends, or <c>null</c> if it runs on
        /// indefinitely.
        ///
        /// For a single event, an end time that falls at or before the start on the
        /// same day or earlier is moved one day later.
        /// </summary>
        public static DateTime? PeriodEnd(MyCalendarJsonEvent e)
        {
            if (e == null || string.IsNullOrEmpty(e.UntilDate))
            {
                return null;
            }

            DateTime date = MyCalendarJsonEvent.ConvertToDate(e.UntilDate);

            if (date == DateTime.MinValue)
            {
                return null;
            }

            // An end with no time type set is read as a wall clock time.
            DateTime end = Resolve(date, e.UntilTimeType ?? StartTimeType.Time, e.UntilTime, e.UntilTimeOffset);

            if (e.IsSingleEvent())
            {
                DateTime? start = PeriodStart(e);

                // For example, a start at 22:00 and an end at 02:00 on the same day becomes 02:00
                // the next day. An end date later than the start date is never shifted.
                if (start != null && end <= start && date.Date <= start.Value.Date)
                {
                    end = end.AddDays(1);
                }
            }

            return end;
        }

        /// <summary>
        /// Narrows <c>start</c> and <c>end</c> to the part of that range <c>e</c> covers.
        /// Returns false when there is no overlap at all.
        /// </summary>
        public static bool ClipToPeriod(MyCalendarJsonEvent e, ref DateTime start, ref DateTime end)
        {
            DateTime? periodStart = PeriodStart(e);
            DateTime? periodEnd = PeriodEnd(e);

            // A missing bound on either side leaves that side of the range unchanged.
            if (periodStart != null && start < periodStart.Value)
            {
                start = periodStart.Value;
            }

            if (periodEnd != null && end > periodEnd.Value)
            {
                end = periodEnd.Value;
            }

            // A range that shrinks to zero length also counts as no overlap.
            return end > start;
        }

        /// <summary>
        /// True when the event happens on <c>day</c>, going by its recurrence rule alone -
        /// i.e. ignoring the period it is confined to.
        /// </summary>
        public static bool MatchesRule(MyCalendarJsonEvent e, DateTime day)
        {
            // A null event puts no limit on the day.
            if (e == null)
            {
                return true;
            }

            switch (e.Freq)
            {
                case Frequency.WEEKLY:
                    // An empty or missing weekday list means every day of the week matches.
                    return e.ByWeekDay == null || e.ByWeekDay.Count == 0 || e.ByWeekDay.Contains(ToWeekDay(day.DayOfWeek));
                case Frequency.MONTHLY:
                    return e.ByMonthDay == null || e.ByMonthDay.Count == 0 || e.ByMonthDay.Contains(day.Day);
                case Frequency.YEARLY:
                    // Both the month filter and the day filter must pass. An empty filter passes.
                    return (e.ByMonth == null || e.ByMonth.Count == 0 || e.ByMonth.Any(m => (int)m == day.Month))
                           && (e.ByMonthDay == null || e.ByMonthDay.Count == 0 || e.ByMonthDay.Contains(day.Day));
                // Any other frequency matches every day.
                default:
                    return true;
            }
        }

        private static WeekDay ToWeekDay(DayOfWeek day)
        {
            switch (day)
            {
                case DayOfWeek.Monday: return WeekDay.MO;
                case DayOfWeek.Tuesday: return WeekDay.TU;
                case DayOfWeek.Wednesday: return WeekDay.WE;
                case DayOfWeek.Thursday: return WeekDay.TH;
                case DayOfWeek.Friday: return WeekDay.FR;
                case DayOfWeek.Saturday: return WeekDay.SA;
                // Sunday is the only value left for the default case.
                default: return WeekDay.SU;
            }
        }

        private static TimeSpan SolarTimeOfDay(DateTime solar)
        {
            return solar.TimeOfDay;
        }

        private static TimeSpan ParseTime(string time)
        {
            if (string.IsNullOrEmpty(time))
            {
                return TimeSpan.Zero;
            }

            DateTime parsed = MyCalendarJsonEvent.ConvertToTime(time);

            // An unreadable time resolves to midnight, the same as an empty one.
            return parsed == DateTime.MinValue
                ? TimeSpan.Zero
                : parsed.TimeOfDay;
        }
    }
}
