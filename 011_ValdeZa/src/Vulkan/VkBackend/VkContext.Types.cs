using System.Runtime.InteropServices;
using Silk.NET.Vulkan;
using Buffer = Silk.NET.Vulkan.Buffer;

namespace ValdeZa.Vulkan.VkBackend;

public sealed partial class VkContext
{
    /// <summary>Handles whose destruction waits until the GPU no longer uses them.</summary>
    internal sealed class DeferredBucket
    {
        public readonly List<(Buffer, DeviceMemory)> Buffers = new();
        public readonly List<Image> Images = new();
        public readonly List<ImageView> ImageViews = new();
        public readonly List<DeviceMemory> Memories = new();
        public readonly List<Sampler> Samplers = new();
        public readonly List<Framebuffer> Framebuffers = new();
        public readonly List<RenderPass> RenderPasses = new();
        public readonly List<(DescriptorPool, DescriptorSet)> DescriptorSets = new();
        public readonly List<DescriptorPool> DescriptorPools = new();
        public readonly List<Action> Actions = new();

        public bool IsEmpty => Buffers.Count == 0 && Images.Count == 0 && ImageViews.Count == 0 && Memories.Count == 0
            && Samplers.Count == 0 && Framebuffers.Count == 0 && RenderPasses.Count == 0 && DescriptorSets.Count == 0
            && DescriptorPools.Count == 0 && Actions.Count == 0;
    }

    /// <summary>A dedicated command buffer submitted without waiting; the caller owns its fence, buffer and pool.</summary>
    public struct AsyncDedicatedResult
    {
        public Fence Fence;
        public CommandBuffer CommandBuffer;
        public CommandPool Pool;
        public bool IsValid;
    }

    /// <summary>Nesting depth and pending timestamp-copy slots of one command buffer.</summary>
    private sealed class TsCmdState
    {
        public int Depth;
        public readonly List<uint> PendingSlots = new();
    }

    /// <summary>One GPU zone's query slot; a null label marks the whole-frame zone.</summary>
    private struct GzRecord
    {
        public string? Label;
        public uint Slot;
        public bool Dedicated;
    }

    /// <summary>What a tracked buffer or image is bound to.</summary>
    private readonly record struct BindingInfo(ulong MemoryHandle, ulong Size, bool IsImage, string Owner);

    /// <summary>A host-visible staging buffer kept mapped for reuse.</summary>
    private sealed class PooledStagingBuffer
    {
        public Buffer Buffer;
        public DeviceMemory Memory;
        public ulong Size;
        public nint MappedPtr;
        public long ReturnedAt;
    }

    [UnmanagedFunctionPointer(CallingConvention.Winapi)]
    private unsafe delegate Result PfnGetDeviceFaultInfoEXT(Device device, DeviceFaultCountsEXT* counts, DeviceFaultInfoEXT* info);

    [UnmanagedFunctionPointer(CallingConvention.Winapi)]
    private unsafe delegate void PfnCmdSetCheckpointNV(CommandBuffer commandBuffer, void* checkpointMarker);

    [UnmanagedFunctionPointer(CallingConvention.Winapi)]
    private unsafe delegate void PfnGetQueueCheckpointDataNV(Queue queue, uint* checkpointDataCount, void* checkpointData);
}

/// <summary>The outcome of discarding the pipeline cache file after a device loss.</summary>
internal sealed record PipelineCacheInvalidation(bool Invalidated, string Result)
{
    public static readonly PipelineCacheInvalidation NONE = new(false, "не выполнялся");
    public static readonly PipelineCacheInvalidation Disabled = new(false, "кэш на диске выключен");

    public string Describe() => Result;
}

/// <summary>Deletes the pipeline cache blob and its key file, so the next start builds pipelines afresh.</summary>
internal static class PipelineCacheInvalidator
{
    public static PipelineCacheInvalidation Invalidate(string path)
    {
        try
        {
            bool any = false;
            foreach (var file in new[] { path, PipelineCacheConfigKey.KeyPathFor(path), path + ".tmp" })
            {
                if (!File.Exists(file)) continue;
                File.Delete(file);
                any = true;
            }
            return new PipelineCacheInvalidation(any, any ? "файлы удалены" : "файла не было");
        }
        catch (Exception ex)
        {
            return new PipelineCacheInvalidation(false, "ошибка: " + ex.Message);
        }
    }
}

/// <summary>Size limits of the pipeline cache blob: 128 MiB to load, 256 MiB to save.</summary>
internal static class PipelineCacheSizeRule
{
    public const long MaxLoadBytes = 128L * 1024 * 1024;
    public const long MaxSaveBytes = 268435456L;

    public static bool ShouldLoad(long bytes) => bytes <= MaxLoadBytes;
    public static bool ShouldSave(long bytes) => bytes > 0 && bytes <= MaxSaveBytes;
}

/// <summary>The device-feature fingerprint stored next to the pipeline cache blob.</summary>
internal static class PipelineCacheConfigKey
{
    public static string KeyPathFor(string cachePath) => cachePath + ".key";

    /// <summary>The stored key, or null when there is none.</summary>
    public static string? TryRead(string keyPath)
    {
        try { return File.Exists(keyPath) ? File.ReadAllText(keyPath) : null; }
        catch (IOException) { return null; }
        catch (UnauthorizedAccessException) { return null; }
    }

    public static bool Matches(string? stored, string? current) => stored != null && stored == (current ?? "");
}

/// <summary>Timestamp arithmetic for GPU zones.</summary>
internal static class GpuZoneMath
{
    /// <summary>The mask of the valid timestamp bits; 64 or more gives all bits.</summary>
    public static ulong MaskFor(uint validBits) => validBits >= 64 ? ulong.MaxValue : validBits == 0 ? 0 : (1UL << (int)validBits) - 1;

    /// <summary>Milliseconds from begin to end, allowing for one wrap of the masked counter; -1 without a mask.</summary>
    public static double DeltaMs(ulong begin, ulong end, ulong mask, double periodNs)
    {
        if (mask == 0) return -1;
        ulong ticks = (end - begin) & mask;
        return ticks * periodNs / 1e6;
    }
}
