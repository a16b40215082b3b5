namespace TorveRia.Common.Enums;

/// <summary>
/// Kind of entity the controller is currently playing.
/// </summary>
[SmartAssembly.Attributes.DoNotObfuscateType]
[Newtonsoft.Json.JsonConverter(typeof(Newtonsoft.Json.Converters.StringEnumConverter))]
public enum EntityType
{
	/// <summary>
	/// Written as "playlist" or "cue" through StringEnumConverter. The string, not the number, is
	/// the persisted form.
	/// </summary>
	[System.Runtime.Serialization.EnumMember(Value = "playlist")]
	Playlist,
	[System.Runtime.Serialization.EnumMember(Value = "cue")]
	Composition
}
