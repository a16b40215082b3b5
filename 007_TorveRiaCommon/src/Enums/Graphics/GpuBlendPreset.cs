namespace TorveRia.Common.Enums.Graphics;

/// <summary>Predefined color-blend presets for a GPU pipeline state.</summary>
public enum GpuBlendPreset
{
	/// <summary>No blending — the color attachment is completely replaced.</summary>
	None,
	/// <summary>Standard alpha blending: out = src * a + dst * (1 - a).</summary>
	Alpha,
	/// <summary>Additive blending: out = src + dst. Useful for overlays and neon effects.</summary>
	Additive,
	/// <summary>Premultiplied alpha blending: out = src + dst * (1 - a).</summary>
	Premultiplied
}
