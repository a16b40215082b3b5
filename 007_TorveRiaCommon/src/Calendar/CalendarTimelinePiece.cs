using System;

namespace TorveRia.Common.Calendar
{
    /// <summary>
    /// A <c>[start,end)</c> span of <see cref="Occurrence"/> inside one timeline
    /// day window. The piece keeps only the part of the occurrence that falls
    /// inside the window.
    /// </summary>
    public sealed record CalendarTimelinePiece(
        ICalendarEventInterval Occurrence, DateTime Start, DateTime End)
    {
        /// <summary>
        /// Shorthand for the occurrence's event.
        /// </summary>
        public MyCalendarJsonEvent E => Occurrence.E;

        /// <summary>True when the occurrence actually begins at this piece's start.</summary>
        public bool OwnsStart => Start == Occurrence.Start;

        /// <summary>True when the occurrence actually ends at this piece's end.</summary>
        public bool OwnsEnd => End == Occurrence.End;
    }
}
