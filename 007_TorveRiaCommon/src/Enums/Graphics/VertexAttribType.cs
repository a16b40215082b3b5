namespace TorveRia.Common.Enums.Graphics;

/// <summary>
/// Specifies the type of data contained in each element of a vertex attribute.
/// </summary>
public enum VertexAttribType
{
	/// <summary>32-bit signed floating-point values.</summary>
	Float,
	/// <summary>32-bit signed integer values.</summary>
	Int,
	/// <summary>8-bit signed integer values.</summary>
	Byte,
	/// <summary>8-bit unsigned integer values, normalized to [0.0, 1.0].</summary>
	UnsignedByte,
	/// <summary>16-bit signed integer values.</summary>
	Short,
	/// <summary>16-bit unsigned integer values, normalized to [0.0, 1.0].</summary>
	UnsignedShort
}
