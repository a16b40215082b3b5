namespace TorveRia.Common.Graphics;

/// <summary>How the lens focus distance is determined for depth of field.</summary>
[SmartAssembly.Attributes.DoNotObfuscateType]
public enum DofFocusMode
{
	/// <summary>Focus distance is that of an attached camera target entity.</summary>
	Target,
	/// <summary>Focus distance where the scene centre is when no target is attached.</summary>
	Distance,
	/// <summary>Focus is initially set to where the scene centre is, and lens follows focus entity.</summary>
	Auto
}
