namespace TorveRia.Common.Enums;

/// <summary>
/// What kind of look a group is currently playing (a scene, a playlist or a solid
/// colour) or that it is playing nothing. Groups are driven at the layer level by
/// discrete transitions — never a continuous cross-fade.
/// </summary>
[SmartAssembly.Attributes.DoNotObfuscateType]
public enum GroupPlaybackKind
{
	/// <summary>Not playing anything.</summary>
	None = 0,
	/// <summary>Playing a single scene's compositions.</summary>
	Scene = 1,
	/// <summary>Playing a saved playlist (its own scenes / cues / colours).</summary>
	Playlist = 2,
	/// <summary>Playing a solid colour pushed straight to the layers.</summary>
	Color = 3,
}
