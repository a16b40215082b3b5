namespace TorveRia.Common.Graphics;

/// <summary>Rendering feature a per-mesh cost is attributed to.</summary>
[SmartAssembly.Attributes.DoNotObfuscateType]
public enum MeshCostPart
{
	/// <summary>
	/// None (0) means the cost is not attributed to any feature.
	/// </summary>
	None,
	ScreenReflections,
	RayReflections,
	AmbientOcclusion,
	Shadows,
	BounceLight,
	FixtureLight,
	HazeLights,
	SkyHaze,
	HazeShadows
}
