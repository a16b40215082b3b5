namespace TorveRia.Common.Calendar;

/// <summary>One resolved occurrence of a calendar event with its start, end and duration.</summary>
public interface ICalendarEventInterval
{
	/// <summary>The calendar event this occurrence belongs to.</summary>
	MyCalendarJsonEvent E { get; }
	/// <summary>Start of the occurrence.</summary>
	DateTime Start { get; }
	/// <summary>End of the occurrence.</summary>
	DateTime End { get; }
	/// <summary>Length of the occurrence.</summary>
	TimeSpan Duration { get; }
}
