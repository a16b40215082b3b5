using OpenTK.Mathematics;

namespace TorveRia.Common.Interfaces.Graphics;

/// <summary>Draws the patch view's fixture quads and their labels.</summary>
public interface IPatchFixturesRenderer
{
    void RenderFixturesText(Matrix4 mvp, int vao, int count);
}
