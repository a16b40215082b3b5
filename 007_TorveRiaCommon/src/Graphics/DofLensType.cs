namespace TorveRia.Common.Graphics;

/// <summary>Shape of the lens flares and focus disc highlights.</summary>
[SmartAssembly.Attributes.DoNotObfuscateType]
public enum DofLensType
{
	/// <summary>Round spherical lens (no flares).</summary>
	Spherical,
	/// <summary>Oval anamorphic lens with a slice of horizontal lens flares.</summary>
	Anamorphic
}
