namespace TorveRia.Common.Interfaces.Graphics;

/// <summary>A persistently mapped upload buffer that textures can read from.</summary>
public interface IMappedBuffer : IDisposable
{
    IntPtr MappedPointer { get; }
    int SizeBytes { get; }
    bool IsPersistent { get; }
    void BindForTextureUpload();
    void Unbind();
}
