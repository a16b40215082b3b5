namespace TorveRia.Common.Enums.Graphics;

/// <summary>Which graphics API a <c>ILsGraphicsContext</c> is driving.</summary>
public enum GraphicsBackend
{
	/// <summary>The Vulkan 1.2 renderer — the only supported backend since the OpenGL migration.</summary>
	Vulkan,
}
