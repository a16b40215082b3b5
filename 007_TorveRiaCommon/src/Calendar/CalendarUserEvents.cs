/*
 * Removes one blackout event from event sequences. IsBlackout matches it by reference or by
 * Equals. Of(events, blackout) lazily yields each non-null event that does not match. Of(service)
 * passes in the service's own events and blackout, and CountOf counts what that yields. Null
 * inputs give empty results or false here, not exceptions.
 */
using System.Collections.Generic;

namespace TorveRia.Common.Calendar
{
    /// <summary>
    /// The events a user sees. The blackout bookkeeping event is left out
    /// of lists and counts.
    /// </summary>
    public static class CalendarUserEvents
    {
        public static bool IsBlackout(MyCalendarJsonEvent calendarEvent, MyCalendarJsonEvent blackout)
        {
            if (calendarEvent == null)
                return false;

            if (blackout == null)
                return false;

            // An event that is not the same instance still counts as the blackout when its Equals
            // accepts it.
            return ReferenceEquals(calendarEvent, blackout) || calendarEvent.Equals(blackout);
        }

        /// <summary>
        /// Every event bar the blackout.
        /// </summary>
        public static IEnumerable<MyCalendarJsonEvent> Of(
            IEnumerable<MyCalendarJsonEvent> events, MyCalendarJsonEvent blackout)
        {
            if (events == null)
                yield break;

            foreach (var calendarEvent in events)
            {
                if (calendarEvent == null || IsBlackout(calendarEvent, blackout))
                    continue;
                yield return calendarEvent;
            }
        }

        /// <summary>
        /// A null service passes two nulls, so the result is empty.
        /// </summary>
        public static IEnumerable<MyCalendarJsonEvent> Of(ICalendarEventService service) =>
            Of(service?.Events, service?.BlackoutCalendarJsonEvent);

        public static int CountOf(ICalendarEventService service)
        {
            var n = 0;
            foreach (var _ in Of(service))
                n++;

            return n;
        }
    }
}
