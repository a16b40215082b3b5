namespace TorveRia.Common.Graphics;

/// <summary>
/// What image the projector converts into light and casts onto the scene.
/// </summary>
[SmartAssembly.Attributes.DoNotObfuscateType]
public enum WindowProjectorSource
{
	/// <summary>Solid random-colour cells over a black background.</summary>
	Random = 0,

	/// <summary>Animated greyscale camera-map cellular field.</summary>
	Map = 1,

	/// <summary>A loaded picture, drawn through the mapper transform.</summary>
	Picture = 2,
}
