namespace TorveRia.Common.Enums.Graphics;

/// <summary>
/// Describes how vertices are made into geometric primitives.
/// </summary>
public enum PrimitiveTopology
{
	/// <summary>Treats every three vertices as an independent triangle.</summary>
	Triangles,
	/// <summary>Connects every vertex to the next with a triangle.</summary>
	TriangleStrip,
	/// <summary>Connects the first vertex to every other pair.</summary>
	TriangleFan,
	/// <summary>Draws a line between every pair of vertices.</summary>
	Lines,
	/// <summary>Connects each vertex to the next.</summary>
	LineStrip,
	/// <summary>Connects each vertex to the next, and the last to the first.</summary>
	LineLoop,
	/// <summary>Draws a point at each vertex.</summary>
	Points,
	/// <summary>The Vulkan backend's name for <see cref="Triangles"/>.</summary>
	TriangleList = Triangles,
	/// <summary>The Vulkan backend's name for <see cref="Lines"/>.</summary>
	LineList = Lines
}
