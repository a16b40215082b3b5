namespace TorveRia.Common.Enums.Graphics;

/// <summary>
/// Setting a texture wrapping mode determines how texture coordinates which fall
/// outside [0..1] interval are interpreted by the hardware.
/// </summary>
public enum TextureWrap
{
	/// <summary>Tiles the texture repeatedly, creating a seamless pattern.</summary>
	Repeat,
	/// <summary>Causes coordinates to be clamped to the range [0, 1].</summary>
	ClampToEdge,
	/// <summary>Alternates between mirrored and non-mirrored repeats of the texture.</summary>
	MirroredRepeat
}
