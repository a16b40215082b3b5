namespace TorveRia.Common.Enums.Graphics;

/// <summary>
/// Specifies how the source and destination colors are combined.
/// </summary>
public enum BlendEquation
{
	/// <summary>Source + Destination.</summary>
	Add,
	/// <summary>Source - Destination.</summary>
	Subtract,
	/// <summary>Destination - Source.</summary>
	ReverseSubtract,
	/// <summary>Minimum of Source and Destination.</summary>
	Min,
	/// <summary>Maximum of Source and Destination.</summary>
	Max
}
