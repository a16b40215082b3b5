using TorveRia.Common.Enums.Graphics;

namespace TorveRia.Common.Interfaces.Graphics;

/// <summary>A GPU vertex buffer, whatever its element type.</summary>
public interface IVertexBuffer : IDisposable
{
    int Count { get; }
    void Bind();
    void Unbind();
    void Draw(PrimitiveTopology topology);
    void Draw(PrimitiveTopology topology, int first, int count);
}

/// <summary>A GPU vertex buffer of <typeparamref name="T"/> elements laid out by a <see cref="VertexLayout"/>.</summary>
public interface IVertexBuffer<T> : IVertexBuffer
{
    void Update(ReadOnlySpan<T> data);
    void Update(T[] data);
}
