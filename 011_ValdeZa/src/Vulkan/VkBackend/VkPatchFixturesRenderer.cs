using TorveRia.Common.Interfaces.Graphics;
using OpenTK.Mathematics;

namespace ValdeZa.Vulkan.VkBackend;

/// <summary>
/// Заглушка IPatchFixturesRenderer — все методы no-op: точки/квады фиксчер
/// не рисуются на Vulkan, но провайдер регистрируется, чтобы не ломать контейнер.
/// </summary>
public sealed class VkPatchFixturesRenderer : IPatchFixturesRenderer
{
	/// <summary>
	/// The context is stored but unused while every method is a no-op.
	/// </summary>
	private readonly VkContext _ctx;

	/// <summary>
	/// The internal constructor means only this assembly can create it.
	/// </summary>
	internal VkPatchFixturesRenderer(VkContext ctx) => _ctx = ctx;

	public void RenderFixturesQuadsAddColor(int vao, int pointsCount, int textureId, OpenTK.Mathematics.Vector2 textureSize,
		Matrix4d projection, Vector4d color, Vector4d activeColor, double pointHalfSize, bool addTextureColor)
	{
	}

	public void RenderFixturesQuadsNormal(int vao, int pointsCount, int textureId, OpenTK.Mathematics.Vector2 textureSize,
		Matrix4d projection, Vector4d color, Vector4d activeColor, double pointHalfSize, bool addTextureColor)
	{
	}

	/// <summary>
	/// Text rendering is also a no-op, so fixture labels do not appear either.
	/// </summary>
	public void RenderFixturesText(Matrix4 mvp, int vao, int count)
	{
	}
}
