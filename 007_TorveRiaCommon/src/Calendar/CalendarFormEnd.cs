namespace TorveRia.Common.Calendar;

/// <summary>How a recurring calendar event ends — never, on a fixed date, or after a number of repeats.</summary>
[SmartAssembly.Attributes.DoNotObfuscateType]
public enum CalendarFormEnd
{
	/// <summary>Repeats indefinitely.</summary>
	Never,
	/// <summary>Stops repeating at the configured 'To' date.</summary>
	ToDate,
	/// <summary>Stops after a fixed number of repeats.</summary>
	Count
}
