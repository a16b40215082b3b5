using System.Drawing;

namespace TorveRia.Common.Interfaces.Graphics;

/// <summary>Two textures that take turns as source and destination of a layer blend.</summary>
public interface IDoubleBufferedTexture : IDisposable
{
    Size Size { get; }
    int TextureIn { get; }
    int TextureOut { get; }
    ITexture TextureInRef { get; }
    ITexture TextureOutRef { get; }
    void Swap();
    void ClearTextures();
}
