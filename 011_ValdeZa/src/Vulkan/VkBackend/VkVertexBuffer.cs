/*
 * Keeps vertex data of unmanaged type T in a device-local Vulkan buffer that is filled through a
 * rented staging buffer. Buffer, memory, count and capacity live together in one immutable
 * Snapshot, read and replaced with volatile operations, so a reader sees all four from the same
 * moment. Update copies the data into staging, then into the current buffer or a larger new one,
 * publishes a new snapshot, and after growth hands the old buffer to the context's deferred
 * destruction. Dispose defers destruction of the current buffer and publishes the empty snapshot.
 */
using TorveRia.Common.Core.Global;
using TorveRia.Common.Interfaces.Graphics;
using TorveRia.Common.Enums.Graphics;
using Silk.NET.Vulkan;
using System.Collections.Concurrent;
using System;
using System.Threading;
using Buffer = Silk.NET.Vulkan.Buffer;
using PrimitiveTopology = TorveRia.Common.Enums.Graphics.PrimitiveTopology;


namespace ValdeZa.Vulkan.VkBackend;

public sealed class VkVertexBuffer<T> : IVertexBuffer<T>, IVkVertexBufferHandle
    where T : unmanaged
{
    private readonly VkContext _context;
    private readonly VertexLayout _layout;

    // PTR guard: single publication point for all mutable state
    private Snapshot _snapshot;
    private bool _disposed;

    private Snapshot Current => Volatile.Read(ref _snapshot);

    public int Count => Current.Count;
    /// <summary>
    /// The mask keeps the low 31 bits so the result is never negative; a handle of 0x1_8000_0005
    /// gives 5.
    /// </summary>
    public int Handle => (int)(Current.Buffer.Handle & 0x7FFFFFFF);
    /// <summary>
    /// Shifting right one bit before masking gives a value that differs from Handle; a handle of 6
    /// gives 3.
    /// </summary>
    public int DataBufferHandle => (int)((Current.Buffer.Handle >> 1) & 0x7FFFFFFF);

    Buffer IVkVertexBufferHandle.VulkanBuffer => Current.Buffer;
    internal VertexLayout Layout => _layout;

    internal VkVertexBuffer(VkContext context, VertexLayout layout, BufferUsage usage)
    {
        _context = context;
        _layout = layout;

        // Allocate minimal capacity; Update() will resize as needed
        var (buffer, memory) = _context.CreateBuffer(
            (ulong)layout.StrideBytes,
            BufferUsageFlags.VertexBufferBit | BufferUsageFlags.TransferDstBit,
            MemoryPropertyFlags.DeviceLocalBit);

        // Count starts at zero and capacity at one stride, so the first Update with more than one
        // vertex takes the resize path.
        _snapshot = new Snapshot(buffer, memory, 0, (ulong)layout.StrideBytes);
    }

    public unsafe void Update(ReadOnlySpan<T> data)
    {
        // The product is computed as int before the cast: a vertex of 12 bytes times 100 elements
        // gives 1200.
        ulong byteSize = (ulong)(System.Runtime.InteropServices.Marshal.SizeOf<T>() * data.Length);


        // Empty input keeps the existing buffer and capacity and only publishes a count of zero.
        if (byteSize == 0)
        {
            // Clear to empty state
            var current = Current;
            Volatile.Write(ref _snapshot, new Snapshot(current.Buffer, current.Memory, 0, current.Capacity));
            return;
        }

        var snap = Current;
        bool needsResize = byteSize > snap.Capacity;

        Buffer targetBuffer;
        DeviceMemory targetMemory;
        ulong targetCapacity;

        if (needsResize)
        {
            // Growth: 1.5x the requested size
            ulong newCapacity = Math.Max(byteSize, (ulong)(byteSize * 1.5));
            var (newBuffer, newMemory) = _context.CreateBuffer(
                newCapacity,
                BufferUsageFlags.VertexBufferBit | BufferUsageFlags.TransferDstBit,
                MemoryPropertyFlags.DeviceLocalBit);

            targetBuffer = newBuffer;
            targetMemory = newMemory;
            targetCapacity = newCapacity;
        }
        else
        {
            targetBuffer = snap.Buffer;
            targetMemory = snap.Memory;
            targetCapacity = snap.Capacity;
        }

        // Upload via staging buffer
        var (staging, _, stagingMapped) = _context.RentStagingBuffer(byteSize);
        // Pinning stops the garbage collector from moving the source while MemoryCopy reads
        // through the raw pointer.
        fixed (T* srcPtr = &data.GetPinnableReference())
        {
            System.Buffer.MemoryCopy(srcPtr, (void*)stagingMapped, (long)byteSize, (long)byteSize);
        }

        // The copy completes before the new snapshot is published, so a reader that sees the new
        // count finds the buffer the data was written to.
        _context.CopyBuffer(staging, targetBuffer, byteSize, nameof(Update));
        _context.ReleaseStagingBuffer(staging);

        // Publish new snapshot atomically
        Volatile.Write(ref _snapshot, new Snapshot(targetBuffer, targetMemory, data.Length, targetCapacity));

        // Defer destruction of old buffer to ring
        if (needsResize && (snap.Buffer.Handle != 0 || snap.Memory.Handle != 0))
        {
            _context.DeferDestroyBuffer(snap.Buffer, snap.Memory);
        }
    }

    public void Update(T[] data) => Update(data.AsSpan());

    public void Bind() { }
    public void Unbind() { }
    public void Draw(PrimitiveTopology topology) => Draw(topology, 0, Count);
    public void Draw(PrimitiveTopology topology, int first, int count) { }

    /// <summary>Returns the pseudo handle of the current buffer.</summary>
    public int CreateSharedHandle() => Handle;

    public void Dispose()
    {
        // A second call returns here, so the same buffer is never queued for destruction twice.
        if (_disposed) return;
        _disposed = true;

        // Defer destruction to ring
        var snap = Volatile.Read(ref _snapshot);
        if (snap.Buffer.Handle != 0 || snap.Memory.Handle != 0)
        {
            _context.DeferDestroyBuffer(snap.Buffer, snap.Memory);
        }

        // Clear snapshot so stale handle access sees an empty buffer rather than a dangling one
        Volatile.Write(ref _snapshot, Snapshot.Empty);
    }

    // PTR: Immutable snapshot of mutable state for atomic publication
    private sealed record Snapshot(Buffer Buffer, DeviceMemory Memory, int Count, ulong Capacity)
    {
        /// <summary>
        /// Zero handles make the destroy checks skip this snapshot and make Handle and Count read
        /// as zero.
        /// </summary>
        public static readonly Snapshot Empty = new(default, default, 0, 0);
    }
}
