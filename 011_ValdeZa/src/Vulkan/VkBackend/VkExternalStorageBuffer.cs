using TorveRia.Common.Interfaces.Graphics;
using Silk.NET.Vulkan;
using System;
using System.Runtime.InteropServices;
using Buffer = Silk.NET.Vulkan.Buffer;

namespace ValdeZa.Vulkan.VkBackend;

/// <summary>
/// Zero-copy read-only view of a GPU storage buffer owned by a subsystem
/// (e.g. a compute-shader vertex buffer written by the GPU, read by the
/// graphics backend). Implements <see cref="IStorageBuffer{T}"/> so the
/// renderer can reference it without cross-project type-checks; the
/// <c>Update</c> / <c>Read</c> methods throw because the owning subsystem
/// is the only writer.
/// </summary>
/// <typeparam name="T">The struct type of each element in the buffer.</typeparam>
public sealed class VkExternalStorageBuffer<T> : IStorageBuffer<T> where T : unmanaged
{
    /// <summary>
    /// Marshal size is the managed interop layout size. It is taken once for each T, and Count
    /// divides the byte size by it.
    /// </summary>
    private static readonly int ElementSize = Marshal.SizeOf<T>();

    /// <summary>Vulkan buffer handle, refreshed by the subsystem on each rebuild.</summary>
    public Buffer VulkanBuffer { get; private set; }

    /// <summary>Byte size of the underlying buffer (may exceed live-region count).</summary>
    public ulong SizeBytes { get; private set; }

    /// <summary>
    /// Element count derived from buffer size — an upper bound, since the
    /// subsystem's real live element count lives in a separate GPU buffer.
    /// </summary>
    public int Count => (int)(SizeBytes / (ulong)ElementSize);

    /// <summary>Unused for external buffers — the renderer tracks the time-buffer binding separately.</summary>
    public int BindingIndex { get; }

    /// <summary>
    /// The binding index is only stored, and the Bind methods ignore it.
    /// </summary>
    public VkExternalStorageBuffer(int bindingIndex)
    {
        BindingIndex = bindingIndex;
    }

    /// <summary>Refresh the buffer/size references. Called by the subsystem after a rebuild.</summary>
    public void Refresh(Buffer buffer, ulong sizeBytes)
    {
        // Handle and size are replaced together. Count changes as soon as SizeBytes does, for
        // example 4096 bytes of 16-byte elements gives 256.
        VulkanBuffer = buffer;
        SizeBytes = sizeBytes;
    }

    /// <summary>No-op — Vulkan has no global storage binding.</summary>
    public void Bind() { }
    /// <summary>
    /// Vulkan binds through descriptor sets, so these calls have nothing to do.
    /// </summary>
    public void Unbind() { }
    public void BindToIndex(int bindingIndex) { }

    /// <summary>
    /// Writes come only from the owning subsystem on the GPU, so any CPU update is rejected.
    /// </summary>
    public void Update(ReadOnlySpan<T> data) =>
        throw new NotSupportedException("VkExternalStorageBuffer is a read-only view — the owning subsystem writes it on the GPU.");

    /// <summary>
    /// No host-visible copy is kept here, so CPU reads are rejected.
    /// </summary>
    public void Read(Span<T> destination) =>
        throw new NotSupportedException("VkExternalStorageBuffer has no CPU readback path — read via the owning subsystem.");

    /// <summary>
    /// The buffer belongs to the subsystem, so dispose releases nothing here.
    /// </summary>
    public void Dispose() { }
}
