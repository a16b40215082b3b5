namespace TorveRia.Common.Interfaces.Graphics;

/// <summary>A multisampled colour target that resolves into a plain texture.</summary>
public interface IMsaaTarget : IDisposable
{
    int Width { get; }
    int Height { get; }
    int Samples { get; }
    nint NativeHandle { get; }
    void Resolve(ITexture destination);
}
