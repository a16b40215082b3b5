namespace TorveRia.Common.Enums.Graphics;

/// <summary>How the blurred highlights are recombined over the scene.</summary>
[SmartAssembly.Attributes.DoNotObfuscateType]
public enum BloomBlendMode
{
	/// <summary>Add — blows out toward white in the stack.</summary>
	Add,
	/// <summary>Screen — saturates smoothly without the harsh blow-out.</summary>
	Screen
}
