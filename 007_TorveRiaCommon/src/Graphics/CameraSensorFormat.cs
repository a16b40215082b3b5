namespace TorveRia.Common.Graphics;

/// <summary>
/// Preset image sensor dimensions (horizontal × vertical) in millimetres.
/// The default <see cref="TorveRia"/> sensor matches the historically horizontal-locked
/// gate (16:9), so scenes upgrade without changing their framing.
/// </summary>
[SmartAssembly.Attributes.DoNotObfuscateType]
public enum CameraSensorFormat
{
	/// <summary>
	/// Implicit values; TorveRia is 0 and therefore the default format.
	/// </summary>
	TorveRia,
	FullFrame,
	Super35,
	ApsC,
	MicroFourThirds,
	Imax70
}
