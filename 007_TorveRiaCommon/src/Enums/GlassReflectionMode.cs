namespace TorveRia.Common.Enums;

/// <summary>How glass surfaces reflect the scene.</summary>
[SmartAssembly.Attributes.DoNotObfuscateType]
public enum GlassReflectionMode
{
	/// <summary>
	/// The explicit values are what get stored. The Description text is only for display.
	/// </summary>
	[System.ComponentModel.Description("Environment only")]
	Environment = 0,
	[System.ComponentModel.Description("Planar mirror")]
	Planar = 1
}
