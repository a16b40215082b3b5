namespace TorveRia.Common.Graphics;

/// <summary>
/// Shape of the invisible surface the projector throws onto. Cylinder and Box
/// have no inside face and radiate from their own axis/centre; Plane is a single
/// flat face radiating along its normal.
/// </summary>
[SmartAssembly.Attributes.DoNotObfuscateType]
public enum WindowProjectorShape
{
	/// <summary>
	/// Implicit values by position; add new shapes at the end.
	/// </summary>
	Cylinder,
	Box,
	Plane,
}
