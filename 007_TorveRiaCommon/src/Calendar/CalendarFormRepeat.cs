namespace TorveRia.Common.Calendar;

/// <summary>How often a calendar event repeats — once only, or on a daily/weekly/monthly/yearly rule.</summary>
[SmartAssembly.Attributes.DoNotObfuscateType]
public enum CalendarFormRepeat
{
	/// <summary>Runs once at the start date.</summary>
	Once,
	/// <summary>Repeats every day.</summary>
	Daily,
	/// <summary>Repeats on selected weekdays every week.</summary>
	Weekly,
	/// <summary>Repeats on selected days of the month every month.</summary>
	Monthly,
	/// <summary>Repeats on selected months each year.</summary>
	Yearly
}
