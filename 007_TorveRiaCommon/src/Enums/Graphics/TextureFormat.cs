namespace TorveRia.Common.Enums.Graphics;

/// <summary>
/// Internal storage format for textures and framebuffer color attachments.
/// </summary>
public enum TextureFormat
{
	/// <summary>Red, Green, Blue, and Alpha components stored as bytes.</summary>
	RGBA8,
	/// <summary>Blue, Green, Red, and Alpha components stored as bytes.</summary>
	BGRA8,
	/// <summary>Red, Green, Blue, and Alpha components with implementation-defined bit depths.</summary>
	RGBA,
	/// <summary>Red, Green, Blue, and Alpha components as 16-bit floats.</summary>
	RGBA16F,
	/// <summary>Red, Green, Blue, and Alpha components as 32-bit floats.</summary>
	RGBA32F,
	/// <summary>Red, Green, and Blue components stored as bytes.</summary>
	RGB8,
	/// <summary>A single red component stored as bytes.</summary>
	R8,
	/// <summary>A single red component stored as an unsigned normalised 16-bit value — the ID buffer.</summary>
	R16,
	/// <summary>A single red component stored as a 32-bit float.</summary>
	R32F,
	/// <summary>Red and Green components stored as 32-bit floats — ray-queue payloads.</summary>
	RG32F,
	/// <summary>Red, Green, Blue components stored as 32-bit floats — compact HDR colour.</summary>
	RGB32F,
	/// <summary>A 24-bit depth component.</summary>
	Depth24,
	/// <summary>Red, Green, Blue, and Alpha components stored as unsigned normalised 16-bit values.</summary>
	RGBA16,
	/// <summary>Red, Green, and Blue as 10-bit unsigned normalised values, Alpha as 2 bits.</summary>
	RGB10A2,
	/// <summary>Blue, Green and Red stored as bytes, padded to four bytes a pixel.</summary>
	Bgr8,
	/// <summary>Red, Green, Blue, and Alpha components stored as sRGB-encoded bytes.</summary>
	RGBA8_UNorm_SRGB,

	// Names the Vulkan backend uses for the formats above.
	Rgba8 = RGBA8,
	Bgra8 = BGRA8,
	Rgba16F = RGBA16F,
	Rgba32F = RGBA32F,
	Rgb8 = RGB8,
	Rg32F = RG32F,
	Rgb32F = RGB32F,
	Rgba16 = RGBA16,
	Rgb10A2 = RGB10A2,
	Depth24Stencil8 = Depth24
}
