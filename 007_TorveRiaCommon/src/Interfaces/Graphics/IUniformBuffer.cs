namespace TorveRia.Common.Interfaces.Graphics;

/// <summary>A uniform buffer of a fixed size.</summary>
public interface IUniformBuffer : IDisposable
{
    int SizeBytes { get; }
    void Upload(ReadOnlySpan<byte> data);
}
