namespace TorveRia.Common.Enums.Graphics;

/// <summary>
/// Specifies the pixel arithmetic performed by the blender.
/// </summary>
public enum BlendFactor
{
	/// <summary>(0, 0, 0, 0)</summary>
	Zero,
	/// <summary>(1, 1, 1, 1)</summary>
	One,
	/// <summary>(Rs / kR, Gs / kG, Bs / kB, As / kA)</summary>
	SrcColor,
	/// <summary>(1, 1, 1, 1) - (Rs / kR, Gs / kG, Bs / kB, As / kA)</summary>
	OneMinusSrcColor,
	/// <summary>(Rd / kR, Gd / kG, Bd / kB, Ad / kA)</summary>
	DstColor,
	/// <summary>(1, 1, 1, 1) - (Rd / kR, Gd / kG, Bd / kB, Ad / kA)</summary>
	OneMinusDstColor,
	/// <summary>(As / kA, As / kA, As / kA, As / kA)</summary>
	SrcAlpha,
	/// <summary>(1, 1, 1, 1) - (As / kA, As / kA, As / kA, As / kA)</summary>
	OneMinusSrcAlpha,
	/// <summary>(Ad / kA, Ad / kA, Ad / kA, Ad / kA)</summary>
	DstAlpha,
	/// <summary>(1, 1, 1, 1) - (Ad / kA, Ad / kA, Ad / kA, Ad / kA)</summary>
	OneMinusDstAlpha,
	/// <summary>(C, C, C, C)</summary>
	ConstantAlpha,
	/// <summary>(1, 1, 1, 1) - (C, C, C, C)</summary>
	OneMinusConstantAlpha
}
