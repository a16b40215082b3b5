namespace TorveRia.Common.Enums.Graphics;

/// <summary>Programmable shader program stages.</summary>
public enum ShaderStageType
{
	/// <summary>Fragment shader.</summary>
	FragmentShader = 35632,

	/// <summary>Vertex shader.</summary>
	VertexShader = 35633,

	/// <summary>Geometry shader.</summary>
	GeometryShader = 36313,

	/// <summary>Tessellation evaluation shader.</summary>
	TessEvaluationShader = 36487,

	/// <summary>Tessellation control shader.</summary>
	TessControlShader = 36488,

	/// <summary>Compute shader.</summary>
	ComputeShader = 37305,

	// Short names the Vulkan backend uses for the same stages.
	Vertex = VertexShader,
	Fragment = FragmentShader,
	Geometry = GeometryShader,
	Compute = ComputeShader,
	PixelShader = FragmentShader
}
