namespace TorveRia.Common.Enums.Graphics;

/// <summary>
/// Pixel channel order used when reading back from a framebuffer.
/// </summary>
public enum PixelReadFormat
{
	/// <summary>Red, Green, Blue, Alpha — OpenGL native order.</summary>
	RGBA,
	/// <summary>Blue, Green, Red, Alpha — Windows System.Drawing.Bitmap native order.</summary>
	BGRA
}
