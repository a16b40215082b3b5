namespace TorveRia.Common.Interfaces.Graphics;

/// <summary>A shader storage buffer bound at a fixed binding index.</summary>
public interface IStorageBuffer : IDisposable
{
    int BindingIndex { get; }
    int Count { get; }
    void Bind();
    void Unbind();
    void BindToIndex(int bindingIndex);
}

/// <summary>A shader storage buffer of <typeparamref name="T"/> elements.</summary>
public interface IStorageBuffer<T> : IStorageBuffer where T : unmanaged
{
    void Update(ReadOnlySpan<T> data);
    void Read(Span<T> destination);
}
