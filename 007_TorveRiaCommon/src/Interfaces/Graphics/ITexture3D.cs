namespace TorveRia.Common.Interfaces.Graphics;

/// <summary>A 3D texture (noise volumes, colour look-up tables).</summary>
public interface ITexture3D : IDisposable
{
    void BindToUnit(int unit);
}
