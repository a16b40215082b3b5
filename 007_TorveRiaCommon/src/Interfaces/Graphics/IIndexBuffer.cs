namespace TorveRia.Common.Interfaces.Graphics;

/// <summary>A GPU buffer of 32-bit vertex indices.</summary>
public interface IIndexBuffer : IDisposable
{
    int Count { get; }
    void Update(ReadOnlySpan<int> indices);
    void Bind();
}
