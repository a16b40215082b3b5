namespace TorveRia.Common.Interfaces.Graphics;

/// <summary>A texture that can build its own mip chain.</summary>
public interface IMipmappedTexture
{
    void GenerateMipmaps();
}
