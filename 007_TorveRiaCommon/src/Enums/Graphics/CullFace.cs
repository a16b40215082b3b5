namespace TorveRia.Common.Enums.Graphics;

/// <summary>
/// Specifies whether the front and/or back faces are culled.
/// </summary>
public enum CullFace
{
	/// <summary>No face culling.</summary>
	None,
	/// <summary>Cull front faces.</summary>
	Front,
	/// <summary>Cull back faces.</summary>
	Back
}
