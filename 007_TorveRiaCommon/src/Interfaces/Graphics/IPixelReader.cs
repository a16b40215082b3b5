using TorveRia.Common.Enums.Graphics;

namespace TorveRia.Common.Interfaces.Graphics;

/// <summary>
/// Reads pixels back from the GPU without stalling: ScheduleRead copies, a later TryGetData
/// hands the bytes over once they arrived.
/// </summary>
public interface IPixelReader : IDisposable
{
    bool HasData { get; }
    void ScheduleRead(IRenderTarget source, PixelReadFormat format);
    void ScheduleRead(ITexture source, PixelReadFormat format);
    bool TryGetData(Span<byte> destination);
    bool TryGetDataTopDown(Span<byte> destination);
    byte[] GetData();
}
