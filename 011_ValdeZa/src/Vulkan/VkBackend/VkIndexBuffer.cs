/*
 * Keeps a device-local Vulkan index buffer whose buffer, memory, index count and byte capacity are
 * published together as one immutable snapshot. Update copies indices through a rented staging
 * buffer. When the data outgrows the current capacity, Update copies into a larger new buffer and
 * hands the old one to deferred destruction. Dispose does the same for the current buffer and
 * leaves an empty snapshot.
 */
using TorveRia.Common.Enums.Graphics;
using TorveRia.Common.Interfaces.Graphics;
using Silk.NET.Vulkan;

using Buffer=Silk.NET.Vulkan.Buffer;
using IndexType = Silk.NET.Vulkan.IndexType;

namespace ValdeZa.Vulkan.VkBackend;

/// <summary>
/// Atomic snapshot (Buffer, Memory, Count, Capacity) + capacity-growth + orphan.
/// See VkVertexBuffer for capacity-vs-Count contract and orphan discipline.
/// </summary>
public sealed class VkIndexBuffer : IIndexBuffer
{
    /// <summary>
    /// Swapping a single reference publishes all four values at once. Capacity counts bytes, while
    /// Count counts indices.
    /// </summary>
    private sealed record Snapshot(Buffer Buffer, DeviceMemory Memory, int Count, ulong Capacity)
    {
        public static readonly Snapshot Empty = new(default, default, 0, 0);
    }

    private readonly VkContext _context;
    private Snapshot _snapshot;
    private bool _disposed;
    /// <summary>
    /// This volatile read pairs with the Volatile.Write calls in Update and Dispose.
    /// </summary>
    private Snapshot Current => Volatile.Read(ref _snapshot);

    public int Count => Current.Count;
    internal Buffer VulkanBuffer => Current.Buffer;

    /// <summary>Caller uses this for CmdBindIndexBuffer. Today int==UInt32 — fixed at Init.</summary>
    internal IndexType VulkanIndexType => IndexType.Uint32;

    internal VkIndexBuffer(VkContext context, BufferUsage usage)
    {
        _context = context;
        // The buffer starts with room for one index, so a valid handle exists before the first
        // upload while Count stays 0.
        ulong initial = sizeof(int);
        var (buf, mem) = _context.CreateBuffer(initial, BufferUsageFlags.IndexBufferBit | BufferUsageFlags.TransferDstBit, MemoryPropertyFlags.DeviceLocalBit);
        _snapshot = new Snapshot(buf, mem, 0, initial);
    }

    public unsafe void Update(ReadOnlySpan<int> indices)
    {
        // The size is in bytes: 10 indices need 40 bytes. An empty span returns early and keeps
        // the previous contents and Count.
        ulong requiredBytes = (ulong)(sizeof(int) * indices.Length);
        if (requiredBytes == 0) return;

        var old = Current;
        bool grew = requiredBytes > old.Capacity;

        Buffer newBuf;
        DeviceMemory newMem;
        ulong newCap;
        if (grew)
        {
            // Capacity grows by half again: 40 required bytes give a 60-byte buffer, so later,
            // slightly larger updates can reuse it.
            ulong newCapacity = Math.Max(requiredBytes, (ulong)(requiredBytes * 1.5));
            (newBuf, newMem) = _context.CreateBuffer(newCapacity, BufferUsageFlags.IndexBufferBit | BufferUsageFlags.TransferDstBit, MemoryPropertyFlags.DeviceLocalBit);
            newCap = newCapacity;
        }
        else
        {
            newBuf = old.Buffer; newMem = old.Memory; newCap = old.Capacity;
        }

        var (stagBuf, _, stagPtr) = _context.RentStagingBuffer(requiredBytes);
        fixed (int* src = &indices.GetPinnableReference())
        {
            System.Buffer.MemoryCopy(src, (void*)stagPtr, (long)requiredBytes, (long)requiredBytes);
        }
        _context.CopyBuffer(stagBuf, newBuf, requiredBytes);
        _context.ReleaseStagingBuffer(stagBuf);

        // The snapshot is published only after the copy is issued, so readers see the new buffer
        // and its new count together.
        Volatile.Write(ref _snapshot, new Snapshot(newBuf, newMem, indices.Length, newCap));

        // The old buffer is released only when it was replaced, and is skipped when both of its
        // handles are zero.
        if (grew && (old.Buffer.Handle != 0 || old.Memory.Handle != 0))
        {
            _context.DeferDestroyBuffer(old.Buffer, old.Memory);
        }
    }

    /// <summary>
    /// No-op at Layer 0 — backend rebinds index buffer inline on every Draw.
    /// See VkVertexBuffer.Bind for rationale.
    /// </summary>
    public void Bind() { }

    public void Dispose()
    {
        // A second Dispose returns here, so the buffer goes to deferred destruction only once.
        if (_disposed) return;
        _disposed = true;
        var s = Current;
        if (s.Buffer.Handle != 0 || s.Memory.Handle != 0)
        {
            _context.DeferDestroyBuffer(s.Buffer, s.Memory);
        }
        // After this, Count reads 0 and VulkanBuffer returns a default handle.
        Volatile.Write(ref _snapshot, Snapshot.Empty);
    }
}
