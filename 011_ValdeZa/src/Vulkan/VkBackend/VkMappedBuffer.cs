/*
 * Allocates a host-visible, coherent buffer usable as a transfer source through VkContext and maps
 * its full size once in the constructor. Callers write through MappedPointer and use VulkanBuffer
 * as a copy source. Dispose unmaps the memory and passes the buffer and memory to the context's
 * deferred destruction.
 */
using TorveRia.Common.Interfaces.Graphics;
using Silk.NET.Vulkan;
using System;
using Buffer = Silk.NET.Vulkan.Buffer;

namespace ValdeZa.Vulkan.VkBackend;

/// <summary>
/// Persistently mapped host-visible+coherent Vulkan buffer. Stays mapped until disposed;
/// the GL-style bind methods are no-ops.
/// </summary>
public sealed class VkMappedBuffer : IMappedBuffer
{
    private readonly VkContext _context;
    private Buffer _buffer;
    private DeviceMemory _memory;
    private bool _disposed;

    internal unsafe VkMappedBuffer(VkContext context, int sizeBytes)
    {
        _context = context;
        SizeBytes = sizeBytes;
        (_buffer, _memory) = _context.CreateBuffer((ulong)sizeBytes, BufferUsageFlags.TransferSrcBit,
            MemoryPropertyFlags.HostVisibleBit | MemoryPropertyFlags.HostCoherentBit);

        void* pMapped;
        // Maps the whole allocation from offset 0, so MappedPointer covers exactly SizeBytes
        // bytes.
        var result = _context.Api.MapMemory(_context.Device, _memory, 0, (ulong)sizeBytes, 0, &pMapped);
        if (result != Result.Success)
            throw new InvalidOperationException($"Failed to persistently map buffer memory: {result}");
        MappedPointer = (IntPtr)pMapped;
    }

    public IntPtr MappedPointer { get; private set; }
    public int SizeBytes { get; }
    public bool IsPersistent => true;

    internal Buffer VulkanBuffer => _buffer;

    public void BindAsPixelUnpackBuffer() { }
    public void BindForTextureUpload() { }
    public void Unbind() { }

    public void Dispose()
    {
        // The flag turns every later Dispose call into a no-op.
        if (_disposed) return;
        _disposed = true;
        if (MappedPointer != IntPtr.Zero)
        {
            _context.Api.UnmapMemory(_context.Device, _memory);
            // Zeroing the pointer marks the memory as unmapped for anyone still reading
            // MappedPointer.
            MappedPointer = IntPtr.Zero;
        }
        if (_buffer.Handle != 0 || _memory.Handle != 0)
        {
            // Destruction is handed to the context rather than done here, and both handles are
            // cleared.
            _context.DeferDestroyBuffer(_buffer, _memory);
            _buffer = default;
            _memory = default;
        }
    }
}
