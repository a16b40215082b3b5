namespace TorveRia.Common.Enums.Graphics;

/// <summary>
/// Describes how pixels are interpolated when a texture is scaled.
/// </summary>
public enum TextureFilter
{
	/// <summary>Returns the value of the texture element that is nearest to the center of the pixel. Use for pixel art.</summary>
	Nearest,
	/// <summary>Returns the weighted average of the four texture elements nearest to the center of the pixel.</summary>
	Linear
}
