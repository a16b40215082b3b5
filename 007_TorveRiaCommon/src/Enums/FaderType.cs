namespace TorveRia.Common.Enums;

/// <summary>
/// Type of fader, used to distinguish between master faders.
/// </summary>
[SmartAssembly.Attributes.DoNotObfuscateType]
public enum FaderType
{
	/// <summary>
	/// Implicit values; Linear is the default (0).
	/// </summary>
	Linear,
	Blackout
}
