/*
 * Picks what a calendar start time is anchored to: sunrise, sunset or a fixed clock time, each
 * with a localized display name.
 */
using TorveRia.Common.Attributes;
using TorveRia.Common.Properties;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using System.Runtime.Serialization;

namespace TorveRia.Common.Calendar;

/// <summary>
/// StringEnumConverter honours EnumMember, so JSON holds "sunrise", "sunset" or "time".
/// </summary>
[JsonConverter(typeof(StringEnumConverter))]
[SmartAssembly.Attributes.DoNotObfuscateType]
public enum StartTimeType
{
	[LocalizedDescription("Sunrise", typeof(Resources))]
	[EnumMember(Value = "sunrise")]
	Sunrise,
	[LocalizedDescription("Sunset", typeof(Resources))]
	[EnumMember(Value = "sunset")]
	Sunset,
	[LocalizedDescription("Time", typeof(Resources))]
	[EnumMember(Value = "time")]
	Time
}
