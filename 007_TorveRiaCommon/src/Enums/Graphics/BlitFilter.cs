namespace TorveRia.Common.Enums.Graphics;

/// <summary>
/// Filter applied to color data being written from a framebuffer to the default framebuffer.
/// </summary>
public enum BlitFilter
{
	/// <summary>Nearest-neighbor filtering — use for pixel art.</summary>
	Nearest,
	/// <summary>Bilinear filtering — use for upscaling from low to high resolution.</summary>
	Linear
}
