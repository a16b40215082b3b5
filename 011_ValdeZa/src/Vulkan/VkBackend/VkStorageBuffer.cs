using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Threading;
using TorveRia.Common.Interfaces.Graphics;
using NLog;
using Silk.NET.Vulkan;
using Vk = Silk.NET.Vulkan;

namespace ValdeZa.Vulkan.VkBackend;

/// <summary>
/// Shader Storage Buffer Object (SSBO) for Vulkan.
/// 
/// <para><b>Why SSBOs?</b>
/// OpenGL needed separate <c>Bind()</c>/<c>Unbind()</c> calls to activate a buffer
/// before reading or writing.  Vulkan binds buffers through <e>descriptor sets</e>
/// that are attached to pipelines — the GPU already knows which buffer to use.
/// <c>Bind()</c> / <c>Unbind()</c> / <c>BindToIndex()</c> are therefore no-ops;
/// the renderer embeds the correct descriptor set inside the command buffer.</para>
/// 
/// <para><b>Data transfer model</b>
/// <list type="bullet">
/// <item><description><c>Update()</c> and <c>Read()</c> use explicit <c>VK_BUFFER_USAGE_TRANSFER_*</c>
/// copies through host-visible staging buffers; the device-local buffer itself is never mapped.</description></item>
/// </list>
/// This mirrors the OpenGL orphan+upload pattern and avoids incoherent/unflushed mapped reads.
/// </para>
/// 
/// <para><b>Thread safety</b>
/// Buffer metadata, such as capacity and size, is managed through an immutable state
/// reference, providing thread-safe access during resize operations. Resource
/// destruction is deferred until the GPU is no longer using the buffer.</para>
/// </summary>
public sealed class VkStorageBuffer<T> : IStorageBuffer<T> where T : unmanaged
{
    private static readonly Logger Logger = LogManager.GetCurrentClassLogger();
    private static int s_nextId;

#pragma warning disable IDE0060, IDE1006
    /// <summary>Unique diagnostic ID for this buffer instance.</summary>
    public readonly int InstanceId = Interlocked.Increment(ref s_nextId);
#pragma warning restore IDE0060, IDE1006

    // ------------------------------------------------------------------
    // Internal state snapshot
    //
    // Replacing a reference is atomic. Readers capture one coherent snapshot;
    // writers update the handles together after copying to the new buffer.
    // ------------------------------------------------------------------
    private sealed record Snapshot(
        Vk.Buffer Buffer,
        Vk.DeviceMemory Memory,
        int Count,
        ulong Capacity)
    {
        public static readonly Snapshot Empty = new(default, default, 0, 0);
    }

    // ------------------------------------------------------------------
    // Fields
    // ------------------------------------------------------------------
    private readonly VkContext _context;
    /// <summary>
    /// Marshal.SizeOf gives the marshaled size, which for unmanaged structs with default layout
    /// matches the layout used for the byte copies.
    /// </summary>
    private readonly int _elementSize;
    private Snapshot _snapshot;

    /// <summary>
    /// Tracks how many times the internal buffer has been replaced.
    /// Each replacement (<c>orphan()</c>) destroyed the previous
    /// <c>VkBuffer</c>, detaching any GPU descriptor bindings to it.
    /// Expect at most a few grows per run for a well-sized buffer.
    /// </summary>
    private int _growCount;

    private bool _disposed;
    /// <summary>Binding index that shaders will use to locate this buffer.</summary>
    public int BindingIndex { get; }

    /// <inheritdoc/>
    public int Count => Current.Count;

    private Snapshot Current => Volatile.Read(ref _snapshot);

    // ------------------------------------------------------------------
    // Internal accessors
    // ------------------------------------------------------------------

    /// <summary>Raw Vulkan buffer handle — used by pool descriptor setup.</summary>
    internal Vk.Buffer VulkanBuffer => Current.Buffer;

    /// <summary>Size of the valid data region in bytes.</summary>
    internal ulong SizeBytes => (ulong)(_elementSize * Current.Count);

    /// <summary>Maximum capacity in bytes (includes idle slots).</summary>
    internal ulong CapacityBytes => Current.Capacity;

    /// <summary>Number of times this buffer has been replaced (orphaned).</summary>
    internal int GrowCount => _growCount;

    // ------------------------------------------------------------------
    // Constructor
    // ------------------------------------------------------------------

    /// <summary>Allocates a new SSBO with the specified capacity.</summary>
    internal VkStorageBuffer(VkContext context, int capacity, int bindingIndex)
    {
        _context = context;
        _elementSize = Marshal.SizeOf<T>();
        BindingIndex = bindingIndex;

        // Count starts at capacity, not 0, so Read works right after construction and returns
        // whatever the new buffer holds.
        ulong byteSize = (ulong)(_elementSize * capacity);
        var (buffer, memory) = _context.CreateBuffer(
            byteSize,
            BufferUsageFlags.StorageBufferBit | BufferUsageFlags.TransferSrcBit | BufferUsageFlags.TransferDstBit,
            MemoryPropertyFlags.DeviceLocalBit);

        _snapshot = new Snapshot(buffer, memory, capacity, byteSize);
        Logger.Info("[SSBO #{Id}] CREATE binding={Bind} capacity={Cap}B elemSize={E} handle=0x{H:X} type={T}",
            InstanceId, bindingIndex, byteSize, _elementSize, buffer.Handle, typeof(T).Name);
    }

    // ------------------------------------------------------------------
    // IStorageBuffer<T>
    // ------------------------------------------------------------------

    /// <inheritdoc/>
    public void Bind()    { }   // no-op: descriptor sets embed the binding

    /// <inheritdoc/>
    public void Unbind( ) { }   // no-op: nothing to restore

    /// <inheritdoc/>
    public void BindToIndex(int bindingIndex) { }  // no-op: set at construction

    /// <summary>
    /// Uploads <paramref name="data"/> via an explicit transfer copy.
    /// Uses orphaning semantics: a new buffer is allocated and the buffer
    /// reference is atomically replaced if the old one is too small.
    /// The old buffer is queued for deferred destruction after the copy.
    /// </summary>
    [MethodImpl(MethodImplOptions.Synchronized)]
    public unsafe void Update(ReadOnlySpan<T> data)
    {
        // The size is computed in int before the cast, so a very large element count times element
        // size can overflow.
        ulong byteSize = (ulong)(_elementSize * data.Length);
        // An empty span leaves both the data and Count unchanged. The old contents stay visible
        // rather than being cleared.
        if (byteSize == 0) return;

        // -------------------------------------------------------------------
        // Snapshot the current buffer information
        // -------------------------------------------------------------------
        Snapshot snapshot = Current;
        Vk.Buffer targetBuffer;
        Vk.DeviceMemory targetMemory;
        ulong targetCapacity;

        // -------------------------------------------------------------------
        // Reallocate when the new data exceeds capacity
        // -------------------------------------------------------------------
        bool resized = byteSize > snapshot.Capacity;
        if (resized)
        {
            ulong oldCapacity = snapshot.Capacity;
            ulong oldVkBuf    = snapshot.Buffer.Handle;
            // The buffer grows by 50% to amortize repeated growth. For example, needing 1000 bytes
            // allocates 1500. The Max guards against rounding down for tiny sizes.
            ulong newCapacity = Math.Max(byteSize, (ulong)(byteSize * 1.5));
            (targetBuffer, targetMemory) = _context.CreateBuffer(
                newCapacity,
                BufferUsageFlags.StorageBufferBit | BufferUsageFlags.TransferSrcBit | BufferUsageFlags.TransferDstBit,
                MemoryPropertyFlags.DeviceLocalBit);
            targetCapacity = newCapacity;

            // Update calls are serialized, so _growCount and the snapshot are updated by one
            // thread at a time.
            _growCount++;
            Logger.Info("[SSBO #{Id}] GROW binding={Bind} need={Need}B {OldCap}B->{NewCap}B " +
                "oldHandle=0x{Old:X} newHandle=0x{New:X} growCount={Gc} thread={Tid}",
                InstanceId, BindingIndex, byteSize, oldCapacity, newCapacity,
                oldVkBuf, targetBuffer.Handle, _growCount,
                Environment.CurrentManagedThreadId);
        }
        else
        {
            // When the data fits, the same buffer is written in place. Commands already recorded
            // against it will see the new contents if they run after the copy.
            targetBuffer = snapshot.Buffer;
            targetMemory = snapshot.Memory;
            targetCapacity = snapshot.Capacity;
        }

        // The staging buffer is released right after CopyBuffer, so the copy must either complete
        // or take its own hold on the staging memory before the release.
        var (stagingBuffer, _, stagingPtr) = _context.RentStagingBuffer(byteSize);
        fixed (T* srcPtr = &data.GetPinnableReference())
        {
            System.Buffer.MemoryCopy(srcPtr, stagingPtr.ToPointer(), (long)byteSize, (long)byteSize);
        }

        // Record the copy, then atomically replace the buffer handles.
        // All readers after this point use the new buffers; any command buffers
        // currently executing keep their references alive via deferred destruction.
        _context.CopyBuffer(stagingBuffer, targetBuffer, byteSize, "Update");
        _context.ReleaseStagingBuffer(stagingBuffer);

        // Count is set in elements, not bytes. Capacity stays in bytes.
        Volatile.Write(ref _snapshot, new Snapshot(targetBuffer, targetMemory, data.Length, targetCapacity));
        
        if (resized)
        {
            // The old handles are destroyed only after the new snapshot is published, so no reader
            // can pick up handles that are already queued for destruction.
            if (snapshot.Buffer.Handle != 0 || snapshot.Memory.Handle != 0)
            {
                Logger.Info("[SSBO #{Id}] DEFER-DESTROY binding={Bind} handle=0x{H:X} capacity={Cap}B thread={Tid}",
                    InstanceId, BindingIndex, snapshot.Buffer.Handle, snapshot.Capacity,
                    Environment.CurrentManagedThreadId);
                _context.DeferDestroyBuffer(snapshot.Buffer, snapshot.Memory);
            }
        }
    }

    /// <summary>
    /// Copies up to <paramref name="destination"/>.Length elements from the GPU
    /// buffer into <paramref name="destination"/> using an explicit readback copy.
    /// No-op when the buffer is empty (Count == 0).
    /// </summary>
    public unsafe void Read(Span<T> destination)
    {
        Snapshot snapshot = Current;
        // The read is capped at the valid element count. Destination elements beyond that are left
        // untouched.
        int elementsToRead = Math.Min(destination.Length, snapshot.Count);
        ulong byteSize = (ulong)(_elementSize * elementsToRead);
        if (byteSize == 0) return;

        // Host-visible staging buffer for the GPU→CPU copy
        var (staging, stagingMem) = _context.CreateBuffer(
            byteSize,
            BufferUsageFlags.TransferDstBit,
            MemoryPropertyFlags.HostVisibleBit | MemoryPropertyFlags.HostCoherentBit);

        try
        {
            // Copy the device-local data into the staging buffer
            _context.CopyBuffer(snapshot.Buffer, staging, byteSize, "Read");

            // Map and read from host-visible memory
            void* mapped;
            var mapRes = _context.Api.MapMemory(_context.Device, stagingMem, 0, byteSize, 0, &mapped);
            if (mapRes != Result.Success)
                throw new InvalidOperationException($"Failed to map readback memory: {mapRes}");

            // Pinning with fixed stops the GC from moving the destination while the raw copy runs.
            fixed (T* destPtr = &destination.GetPinnableReference())
            {
                System.Buffer.MemoryCopy(mapped, destPtr, (long)byteSize, (long)byteSize);
            }
            // If the map or copy throws, Unmap is skipped and the staging buffer is still queued
            // for destruction in the finally block.
            _context.Api.UnmapMemory(_context.Device, stagingMem);
        }
        finally
        {
            // Staging must be freed only after the transfer has completed
            _context.DeferDestroyBuffer(staging, stagingMem);
        }
    }

    // ------------------------------------------------------------------
    // IDisposable
    // ------------------------------------------------------------------

    /// <inheritdoc/>
    public void Dispose()
    {
        // This flag makes a second Dispose a no-op, but it is not synchronized across threads.
        if (_disposed) return;
        _disposed = true;

        Snapshot snapshot = Current;
        Logger.Info("[SSBO #{Id}] DISPOSE binding={Bind} thread={Tid}",
            InstanceId, BindingIndex, Environment.CurrentManagedThreadId);

        // Do not wait here; the buffer resources are queued for deferred destruction.
        if (snapshot.Buffer.Handle != 0 || snapshot.Memory.Handle != 0)
        {
            _context.DeferDestroyBuffer(snapshot.Buffer, snapshot.Memory);
        }

        // Publishing the Empty snapshot makes later Count, Read and VulkanBuffer calls see
        // zero-sized, null handles instead of the destroyed buffer.
        Volatile.Write(ref _snapshot, Snapshot.Empty);
    }
}
