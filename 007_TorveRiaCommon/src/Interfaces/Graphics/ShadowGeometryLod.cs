namespace TorveRia.Common.Interfaces.Graphics;

/// <summary>
/// Участок LOD-индексного буфера геометрии теней объекта.
/// </summary>
public readonly struct ShadowGeometryLod
{
    /// <summary>
    /// Fields are stored as given; the range is not checked against the index buffer here, so
    /// callers must keep FirstIndex plus IndexCount within it.
    /// </summary>
    public ShadowGeometryLod(int firstIndex, int indexCount, float error)
    {
        FirstIndex = firstIndex;
        IndexCount = indexCount;
        Error = error;
    }

    /// <summary>Смещение участка в индексном буфере (индексов).</summary>
    public int FirstIndex { get; }

    /// <summary>Число индексов участка.</summary>
    public int IndexCount { get; }

    /// <summary>Относительная ошибка LOD.</summary>
    public float Error { get; }
}
