using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace TorveRia.Common.Calendar;

/// <summary>Calendar month names used inside the SCHEDULE JSON documents (wire format).</summary>
[SmartAssembly.Attributes.DoNotObfuscateType]
[JsonConverter(typeof(StringEnumConverter))]
public enum Month
{
	/// <summary>January</summary>
	January = 1,
	/// <summary>February</summary>
	February,
	/// <summary>March</summary>
	March,
	/// <summary>April</summary>
	April,
	/// <summary>May</summary>
	May,
	/// <summary>June</summary>
	June,
	/// <summary>July</summary>
	July,
	/// <summary>August</summary>
	August,
	/// <summary>September</summary>
	September,
	/// <summary>October</summary>
	October,
	/// <summary>November</summary>
	November,
	/// <summary>December</summary>
	December
}
