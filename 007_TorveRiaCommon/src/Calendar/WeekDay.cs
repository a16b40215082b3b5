using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace TorveRia.Common.Calendar;

/// <summary>Two-letter weekday codes used inside the SCHEDULE JSON documents (wire format).</summary>
[SmartAssembly.Attributes.DoNotObfuscateType]
[JsonConverter(typeof(StringEnumConverter))]
public enum WeekDay
{
	/// <summary>Monday.</summary>
	MO,
	/// <summary>Tuesday.</summary>
	TU,
	/// <summary>Wednesday.</summary>
	WE,
	/// <summary>Thursday.</summary>
	TH,
	/// <summary>Friday.</summary>
	FR,
	/// <summary>Saturday.</summary>
	SA,
	/// <summary>Sunday.</summary>
	SU
}
