namespace TorveRia.Common.Enums.Graphics;

/// <summary>
/// Pixel channel order used when reading back from a framebuffer.
/// </summary>
public enum PixelReadFormat
{
	/// <summary>Red, Green, Blue, Alpha — OpenGL native order.</summary>
	RGBA,
	/// <summary>Blue, Green, Red, Alpha — Windows System.Drawing.Bitmap native order.</summary>
	BGRA,
	/// <summary>The Vulkan backend's name for <see cref="BGRA"/>.</summary>
	Bgra8Unorm = BGRA
}
