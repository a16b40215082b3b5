using Silk.NET.Vulkan;
using TorveRia.Common.Interfaces.Graphics;
using Buffer = Silk.NET.Vulkan.Buffer;

namespace ValdeZa.Vulkan.VkBackend;

/// <summary>
/// A host-visible, host-coherent uniform buffer kept mapped for its lifetime; Upload copies into it
/// directly, so the bytes are visible to the next submitted command buffer.
/// </summary>
public sealed class VkUniformBuffer : IUniformBuffer
{
    private readonly VkContext _ctx;
    private Buffer _buffer;
    private DeviceMemory _memory;
    private nint _mapped;
    private bool _disposed;

    internal unsafe VkUniformBuffer(VkContext ctx, int sizeBytes)
    {
        if (sizeBytes <= 0) throw new ArgumentOutOfRangeException(nameof(sizeBytes));
        _ctx = ctx;
        SizeBytes = sizeBytes;
        (_buffer, _memory) = ctx.CreateBuffer((ulong)sizeBytes, BufferUsageFlags.UniformBufferBit,
            MemoryPropertyFlags.HostVisibleBit | MemoryPropertyFlags.HostCoherentBit);
        void* p;
        var result = ctx.Api.MapMemory(ctx.Device, _memory, 0, (ulong)sizeBytes, 0, &p);
        if (result != Result.Success)
        {
            ctx.DeferDestroyBuffer(_buffer, _memory);
            throw new InvalidOperationException($"Failed to map uniform buffer memory: {result}");
        }
        _mapped = (nint)p;
    }

    public int SizeBytes { get; }

    internal Buffer VulkanBuffer => _buffer;

    /// <summary>Copies <paramref name="size"/> bytes (at most SizeBytes) from <paramref name="data"/>.</summary>
    public unsafe void Upload(IntPtr data, int size)
    {
        if (_disposed || data == IntPtr.Zero || size <= 0) return;
        int n = Math.Min(size, SizeBytes);
        System.Buffer.MemoryCopy((void*)data, (void*)_mapped, SizeBytes, n);
    }

    public unsafe void Upload(ReadOnlySpan<byte> data)
    {
        fixed (byte* p = data) Upload((IntPtr)p, data.Length);
    }

    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        if (_mapped != 0)
        {
            _ctx.Api.UnmapMemory(_ctx.Device, _memory);
            _mapped = 0;
        }
        // The GPU may still read the buffer in a frame in flight.
        _ctx.DeferDestroyBuffer(_buffer, _memory);
        _buffer = default;
        _memory = default;
    }
}
