namespace TorveRia.Common.Interfaces.Graphics;

/// <summary>Blends texture rectangles into a double-buffered texture; returns the texture that holds the result.</summary>
public interface ITextureCombiner : IDisposable
{
    int Combine(List<ITextureRectangles> textures, IDoubleBufferedTexture textureDouble, float opacity);
}
