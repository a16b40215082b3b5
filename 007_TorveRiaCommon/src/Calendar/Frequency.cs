using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace TorveRia.Common.Calendar;

/// <summary>Recurrence frequency of a calendar SCHEDULE document (wire value).</summary>
[SmartAssembly.Attributes.DoNotObfuscateType]
[JsonConverter(typeof(StringEnumConverter))]
public enum Frequency
{
	/// <summary>Repeats yearly.</summary>
	YEARLY,
	/// <summary>Repeats monthly.</summary>
	MONTHLY,
	/// <summary>Repeats weekly on selected weekdays.</summary>
	WEEKLY,
	/// <summary>Repeats daily.</summary>
	DAILY,
	/// <summary>Repeats hourly.</summary>
	HOURLY
}
