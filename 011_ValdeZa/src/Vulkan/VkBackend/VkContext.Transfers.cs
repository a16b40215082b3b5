/*
 * Adds GPU timestamp profiling, image layout barriers, one-shot copy helpers, a diagnostic barrier
 * and environment-variable switches to the Vulkan context. CreateTimestampPool sets up a timestamp
 * query pool and a persistently mapped result buffer. ResetTimestampPoolForFrame clears that
 * buffer and the slot counter each frame. WriteTimestamp claims slots and records a copy of each
 * result into the buffer, holding the copy back while NotifyRenderPassBegin/NotifyRenderPassEnd
 * report that the command buffer is inside a render pass. DumpTimestamps later reads the mapped
 * buffer to log which slots the GPU reached. The transfer helpers wrap one command in
 * BeginSingleTimeCommands/EndSingleTimeCommands and do nothing if no command buffer was obtained.
 */
#nullable enable
using TorveRia.Common.Interfaces.Graphics;
using OpenTK.Mathematics;
using Silk.NET.Core;
using Silk.NET.Core.Native;
using Silk.NET.Vulkan;
using Silk.NET.Vulkan.Extensions.EXT;
using Silk.NET.Vulkan.Extensions.KHR;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Runtime.Intrinsics;
using System.Threading;
using Buffer = Silk.NET.Vulkan.Buffer;
using Format = Silk.NET.Vulkan.Format;
using Image = Silk.NET.Vulkan.Image;
namespace ValdeZa.Vulkan.VkBackend;
public sealed partial class VkContext : IDisposable, IGpuZoneProfiler
{
    private static readonly NLog.Logger Logger = NLog.LogManager.GetCurrentClassLogger();
    // Set by LS_DEBUG_FRAMES_IN_FLIGHT_1=1.
    private static readonly bool _debugFramesInFlight1 = Environment.GetEnvironmentVariable("LS_DEBUG_FRAMES_IN_FLIGHT_1") == "1";
    /// <summary>
    /// Human-readable form of the last GPU timestamp slot that was reached, as recorded by
    /// <see cref="DumpTimestamps"/>. Empty until the first dump.
    /// </summary>
    internal string LastReachedGpuMark { get; private set; } = "";
    // Set by LS_DEBUG_OFFSCREEN_BARRIER=1: InsertDiagRenderPassBarrier then records a full
    // memory barrier at every call site.
    private static readonly bool _debugRenderPassBarrier = Environment.GetEnvironmentVariable("LS_DEBUG_OFFSCREEN_BARRIER") == "1";
    // Callers of InsertDiagRenderPassBarrier(); remember each tag we've warned about
    // so the warning fires once per tag per run instead of once per frame.
    private static readonly System.Collections.Concurrent.ConcurrentDictionary<string, byte> _barrierCallersSeen
        = new();
    /// <summary>
    /// Obtain the <see cref="VkPipelineWarmup"/> instance, creating it on first use.
    /// Safe to call from any thread — the first caller wins via Interlocked.CompareExchange.
    /// </summary>
    internal VkPipelineWarmup PipelineWarmup
    {
        get
        {
            // Fast path: once an instance has been published, every caller returns it without
            // allocating.
            var w = Volatile.Read(ref _pipelineWarmup);
            if (w is not null) return w;
            var created = new VkPipelineWarmup(this);
            // If two threads race, CompareExchange stores only the first instance and returns it
            // to the loser, whose own newly built instance is dropped unused; the `?? created`
            // branch runs only for the winner, since CompareExchange returned null.
            return Interlocked.CompareExchange(ref _pipelineWarmup, created, null) ?? created;
        }
    }
    // One second in Stopwatch ticks.
    private static readonly long _submitRateWindowTicks = Stopwatch.Frequency;
    /// <summary>
    /// Records the current frame as the latest trace request, so
    /// <see cref="ReflectionTraceWanted"/> stays true for one frame afterwards.
    /// </summary>
    internal void NoteReflectionTraceRequested()
        => Volatile.Write(ref _reflectionTraceFrame, FrameCounter);
    /// <summary>
    /// True while a trace request is fresh (made in this frame or the previous one).
    /// </summary>
    internal bool ReflectionTraceWanted
    {
        get
        {
            // long.MinValue is treated as "no request yet", so the frame subtraction is never done
            // against that sentinel.
            long requestFrame = Volatile.Read(ref _reflectionTraceFrame);
            // Example: a request made at frame 10 reads true at frames 10 and 11 and false from
            // frame 12, since 12 - 10 = 2 > 1.
            return requestFrame != long.MinValue && FrameCounter - requestFrame <= 1;
        }
    }
    /// <summary>
    /// True while at least one blocking scene capture is in flight.
    /// </summary>
    internal bool SceneCaptureNeedsAllPipelines => Volatile.Read(ref _blockingSceneCaptures) > 0;
    /// <summary>
    /// The counter is shared by all capture callers, so each Begin must be paired with one End; an
    /// unmatched Begin keeps SceneCaptureNeedsAllPipelines true.
    /// </summary>
    internal void BeginBlockingSceneCapture() => Interlocked.Increment(ref _blockingSceneCaptures);
    internal void EndBlockingSceneCapture() => Interlocked.Decrement(ref _blockingSceneCaptures);
    /// <summary>
    /// Reads the field, not PipelineWarmup, so shutdown never creates a warmup. With no warmup it
    /// reports success; otherwise it returns the result of Shutdown(timeoutMs).
    /// </summary>
    private bool ShutdownPipelineWarmup(int timeoutMs)
    {
        var warmup = Volatile.Read(ref _pipelineWarmup);
        return warmup is null || warmup.Shutdown(timeoutMs);
    }
    /// <summary>
    /// No failure path sets _timestampsSupported to true, so a failure leaves every timestamp
    /// method gated on that flag returning early. Each failure path destroys what it had already
    /// created.
    /// </summary>
    internal unsafe void CreateTimestampPool()
    {
        _timestampNanoSecondsPerTick = _deviceProperties.Limits.TimestampPeriod;
        // A zero period would make every tick-to-nanosecond conversion zero, so timestamps are
        // treated as unavailable and no pool is created.
        if (_timestampNanoSecondsPerTick == 0f)
        {
            Logger.Warn("VkContext: timestamp queries unavailable (TimestampPeriod=0)");
            return;
        }
        var createInfo = new QueryPoolCreateInfo
        {
            SType = StructureType.QueryPoolCreateInfo,
            QueryType = QueryType.Timestamp,
            QueryCount = TimestampSlotCount,
        };
        QueryPool pool;
        var pResult = _vk.CreateQueryPool(_device, &createInfo, null, &pool);
        if (pResult != Result.Success)
        {
            Logger.Warn("VkContext: CreateQueryPool(Timestamp) failed: {Result}", pResult);
            return;
        }
        _timestampPool = pool;
        // Host-visible, host-coherent result buffer. Two u64s per slot: the timestamp
        // value followed by its availability word.
        var bufferSize = (ulong)(TimestampSlotCount * sizeof(ulong) * 2);
        // The catch handles CreateBuffer throwing. If it throws, the tuple is never assigned, so
        // only the query pool needs destroying there.
        try
        {
            (_timestampResultBuffer, _timestampResultMemory) = CreateBuffer(
                bufferSize,
                BufferUsageFlags.TransferDstBit,
                MemoryPropertyFlags.HostVisibleBit | MemoryPropertyFlags.HostCoherentBit);
            void* ptr;
            var mapResult = _vk.MapMemory(_device, _timestampResultMemory, 0, bufferSize, 0, &ptr);
            // A failed map unwinds in reverse order of creation (buffer, memory, then pool) and
            // zeroes each field, so DestroyTimestampPool later finds nothing to free twice.
            if (mapResult != Result.Success)
            {
                Logger.Warn("VkContext: MapMemory(timestamp result buffer) failed: {Result}", mapResult);
                _vk.DestroyBuffer(_device, _timestampResultBuffer, null);
                _vk.FreeMemory(_device, _timestampResultMemory, null);
                _timestampResultBuffer = default;
                _timestampResultMemory = default;
                _vk.DestroyQueryPool(_device, _timestampPool, null);
                _timestampPool = default;
                return;
            }
            // The mapping stays open until DestroyTimestampPool. Because the memory is
            // host-coherent, GPU-written results can be read through this pointer without an
            // explicit invalidate.
            _timestampMappedPtr = (ulong*)ptr;
        }
        catch (Exception ex)
        {
            Logger.Warn(ex, "VkContext: failed to allocate timestamp result buffer");
            _vk.DestroyQueryPool(_device, _timestampPool, null);
            _timestampPool = default;
            return;
        }
        _timestampsSupported = true;
        Logger.Info("VkContext: timestamp queries enabled — {Count} slots, {Period:F1}ns/tick, buffer={Bytes}B mapped",
            TimestampSlotCount, _timestampNanoSecondsPerTick, bufferSize);
    }
    /// <summary>
    /// Per-frame query-pool reset entry point.
    ///
    /// Resets the query pool, zeroes the mapped result slots so a stale read doesn't
    /// produce bogus ms numbers on labels we never visited, and restarts the slot counter.
    /// _tsCmdState entries with Depth &gt; 0 (still inside a scene render pass) are kept
    /// with their pending slots cleared; all other entries are removed so the dictionary
    /// doesn't grow unbounded.
    /// </summary>
    internal unsafe void ResetTimestampPoolForFrame(CommandBuffer cmd)
    {
        // A null handle (zero) or missing timestamp support turns the whole reset into a no-op,
        // including the CPU-side clearing below.
        if (!_timestampsSupported || cmd.Handle == 0) return;
        // Reset every timestamp slot this frame; Vulkan requires a query to be reset
        // before it is written again.
        _vk.CmdResetQueryPool(cmd, _timestampPool, 0, TimestampSlotCount);
        // Zero the result slots so ReadTimestampResults gives us "not reached" (zero) for
        // labels this frame didn't write. Critical: without this reset, _timestampResultBuffer
        // retains prior-frame values and DumpTimestamps reports a STALE LastReachedGpuMark
        // that misleads users about where the GPU actually hung.
        if ((nint)_timestampMappedPtr != 0)
        {
            // Each slot holds two ulongs (value and availability), hence TimestampSlotCount * 2
            // elements; zero availability is what DumpTimestamps reads as NOT_REACHED.
            new Span<ulong>(_timestampMappedPtr, TimestampSlotCount * 2).Clear();
        }
        // Reset the slot counter so WriteTimestamp starts the next frame from slot 0.
        _tsNextIndex = 0;
        // Command buffers still inside a scene render pass keep their state but drop the
        // slots queued for copy; all others are forgotten.
        lock (_tsCmdStateLock)
        {
            // Handles to drop are gathered into a separate list and removed after the loop, so the
            // dictionary is not changed while it is being enumerated. The list is only allocated
            // if something needs removing.
            List<nint>? toRemove = null;
            foreach (var (cmdHandle, state) in _tsCmdState)
            {
                if (state.Depth != 0)
                {
                    state.PendingSlots.Clear();
                    continue;
                }
                (toRemove ??= new List<nint>()).Add(cmdHandle);
            }
            if (toRemove is not null)
            {
                foreach (var h in toRemove) _tsCmdState.Remove(h);
            }
        }
    }
    /// <summary>
    /// Writes a GPU timestamp into the next free slot and records its label, frame and
    /// thread. Inside a scene render pass the result copy is deferred until the pass ends,
    /// since copies can't be recorded there.
    /// </summary>
    internal void WriteTimestamp(CommandBuffer cmd, string label, PipelineStageFlags stage = PipelineStageFlags.BottomOfPipeBit)
    {
        // A null or empty label is ignored, so every recorded slot has a label for the dump.
        if (!_timestampsSupported || cmd.Handle == 0 || string.IsNullOrEmpty(label)) return;
        // Interlocked.Increment returns the new value, so subtracting one yields the slot this
        // call owns; for example, a counter at 5 becomes 6 and this call gets slot 5. Concurrent
        // writers therefore never share a slot.
        var slot = Interlocked.Increment(ref _tsNextIndex) - 1;
        // Slots past capacity are dropped silently, but the counter keeps climbing, which is why
        // DumpTimestamps clamps with Math.Min.
        if (slot >= TimestampSlotCount) return;
        // The label, frame and thread arrays are indexed by slot, so they line up with the
        // value/availability pair at slot * 2 in the mapped buffer.
        _tsLabels[slot] = label;
        _tsFrames[slot] = _frameCounter;
        _tsThreadIds[slot] = Environment.CurrentManagedThreadId;
        // With the default BottomOfPipeBit, the timestamp is written once all earlier commands in
        // the buffer have finished.
        _vk.CmdWriteTimestamp(cmd, stage, _timestampPool, (uint)slot);
        var deferred = false;
        lock (_tsCmdStateLock)
        {
            // The copy is deferred only when this command buffer has an entry with positive depth,
            // meaning NotifyRenderPassBegin was called without a matching End.
            if (_tsCmdState.TryGetValue(cmd.Handle, out var state) && state.Depth > 0)
            {
                state.PendingSlots.Add((uint)slot);
                deferred = true;
            }
        }
        // The copy is recorded outside the lock so _tsCmdStateLock is held only for the dictionary
        // lookup.
        if (!deferred) EmitCopyQueryPoolResults(cmd, (uint)slot);
    }
    private void EmitCopyQueryPoolResults(CommandBuffer cmd, uint slotIdx)
    {
        // The destination offset is slotIdx * 16, holding the 8-byte result followed by its 8-byte
        // availability word. For slot 3 that is bytes 48–63, the ulongs at indices 6 and 7 that
        // DumpTimestamps reads as i*2 and i*2+1. ResultWaitBit makes the GPU wait until the query
        // is available before it copies.
        _vk.CmdCopyQueryPoolResults(cmd, _timestampPool, slotIdx, 1, _timestampResultBuffer,
            slotIdx * 16ul, 16,
            QueryResultFlags.Result64Bit | QueryResultFlags.ResultWaitBit | QueryResultFlags.ResultWithAvailabilityBit);
    }
    /// <summary>
    /// Depth counts nested render passes per command buffer handle. The entry is created on the
    /// first Begin, and each Begin must be matched by NotifyRenderPassEnd.
    /// </summary>
    internal void NotifyRenderPassBegin(CommandBuffer cmd)
    {
        if (!_timestampsSupported || cmd.Handle == 0) return;
        lock (_tsCmdStateLock)
        {
            if (!_tsCmdState.TryGetValue(cmd.Handle, out var state))
            {
                state = new TsCmdState();
                _tsCmdState[cmd.Handle] = state;
            }
            state.Depth++;
        }
    }
    /// <summary>
    /// Must be called after the render pass has ended, because the deferred copies are recorded
    /// into cmd from here. An unknown handle returns without doing anything, and depth never goes
    /// below zero.
    /// </summary>
    internal void NotifyRenderPassEnd(CommandBuffer cmd)
    {
        if (!_timestampsSupported || cmd.Handle == 0) return;
        List<uint>? toCopy = null;
        lock (_tsCmdStateLock)
        {
            if (!_tsCmdState.TryGetValue(cmd.Handle, out var state)) return;
            if (state.Depth > 0) state.Depth--;
            if (state.Depth == 0)
            {
                if (state.PendingSlots.Count > 0)
                {
                    toCopy = new List<uint>(state.PendingSlots);
                    state.PendingSlots.Clear();
                }
                // When the outermost pass ends, the entry is removed, so the next Begin on this
                // handle starts a fresh state.
                _tsCmdState.Remove(cmd.Handle);
            }
        }
        if (toCopy is null) return;
        // Deferred copies are emitted in the order their slots were written, after the lock is
        // released.
        foreach (var slot in toCopy) EmitCopyQueryPoolResults(cmd, slot);
    }
    /// <summary>
    /// Logs every timestamp written this frame, marking which were reached by the GPU.
    /// Runs once until <see cref="ResetTimestampDumpLatch"/> is called.
    /// </summary>
    internal unsafe void DumpTimestamps(string reason)
    {
        if (!_timestampsSupported) return;
        // The latch makes only the first call log until ResetTimestampDumpLatch re-arms it. It is
        // set before the early "nothing to dump" return, so an empty dump still uses up the latch.
        if (_tsDumpedForDeviceLost) return;
        _tsDumpedForDeviceLost = true;
        // _tsNextIndex can exceed the slot count once writes overflow, so reads are clamped to the
        // buffer size.
        var count = Math.Min(_tsNextIndex, TimestampSlotCount);
        if (count == 0 || (nint)_timestampMappedPtr == 0)
        {
            Logger.Info("[TS] No timestamps to dump (reason={Reason})", reason);
            return;
        }
        Logger.Error("[TS] DUMP start — {Count} slots, reason={Reason}, nsPerTick={Period:F1}",
            count, reason, _timestampNanoSecondsPerTick);
        // A non-zero availability word means the GPU reached that slot.
        ulong? firstTicks = null;
        var lastReached = -1;
        // The first pass takes the baseline from the lowest-index reached slot (by slot order, not
        // by smallest tick value) and remembers the highest reached index.
        for (var i = 0; i < count; i++)
        {
            if (_timestampMappedPtr[i * 2 + 1] == 0) continue;
            firstTicks ??= _timestampMappedPtr[i * 2];
            lastReached = i;
        }
        for (var i = 0; i < count; i++)
        {
            var ticks = _timestampMappedPtr[i * 2];
            var available = _timestampMappedPtr[i * 2 + 1];
            var label = _tsLabels[i] ?? "(null)";
            var frame = _tsFrames[i];
            var threadId = _tsThreadIds[i];
            if (available == 0)
            {
                Logger.Error("[TS] #{Idx,3} f={F} t={T} NOT_REACHED  {Label}", i, frame, threadId, label);
                continue;
            }
            // Ticks are converted to milliseconds as delta * nsPerTick / 1e6; for example, a delta
            // of 2,000,000 ticks at 1.0 ns per tick logs +2.000ms.
            double elapsedMs = firstTicks.HasValue
                ? (ticks - firstTicks.Value) * _timestampNanoSecondsPerTick / 1e6
                : 0d;
            var tag = i == lastReached ? "  <-- LAST REACHED" : "";
            Logger.Error("[TS] #{Idx,3} f={F} t={T} +{El,9:F3}ms  {Label}{Tag}", i, frame, threadId, elapsedMs, label, tag);
        }
        // With no reached slot, lastReached stays -1, so the mark reads "0/count (NONE)".
        // Otherwise it is one-based; for example, reaching index 3 of 10 gives "4/10 (label)".
        var lastLabel = lastReached < 0 ? "NONE" : _tsLabels[lastReached] ?? "?";
        LastReachedGpuMark = $"{lastReached + 1}/{count} ({lastLabel})";
        Logger.Error("[TS] DUMP end — lastReached={Last}/{Count} ({Label})", lastReached + 1, count, lastLabel);
    }
    /// <summary>
    /// Clears the latch that DumpTimestamps sets, so the next call produces a full dump again.
    /// </summary>
    internal void ResetTimestampDumpLatch()
    {
        _tsDumpedForDeviceLost = false;
    }
    /// <summary>
    /// Memory is unmapped before it is freed, and the buffer is destroyed before its memory. Each
    /// handle is zeroed after release, so a repeated call is a no-op. Clearing _timestampsSupported
    /// turns all timestamp recording and reset into early returns.
    /// </summary>
    internal unsafe void DestroyTimestampPool()
    {
        if ((nint)_timestampMappedPtr != 0 && _timestampResultMemory.Handle != 0)
        {
            _vk.UnmapMemory(_device, _timestampResultMemory);
            _timestampMappedPtr = null;
        }
        if (_timestampResultBuffer.Handle != 0)
        {
            _vk.DestroyBuffer(_device, _timestampResultBuffer, null);
            _timestampResultBuffer = default;
        }
        if (_timestampResultMemory.Handle != 0)
        {
            _vk.FreeMemory(_device, _timestampResultMemory, null);
            _timestampResultMemory = default;
        }
        if (_timestampPool.Handle != 0)
        {
            _vk.DestroyQueryPool(_device, _timestampPool, null);
            _timestampPool = default;
        }
        _timestampsSupported = false;
    }
    /// <summary>
    /// Records one barrier in its own single-use command buffer and hands it to
    /// EndSingleTimeCommands. Only the color aspect of mip 0, layer 0 is transitioned.
    /// </summary>
    public unsafe void TransitionImageLayout(Image image, Format format, ImageLayout oldLayout, ImageLayout newLayout)
    {
        var cmd = BeginSingleTimeCommands("TransitionImageLayout");
        if (cmd.Handle == 0) return;
        var barrier = new ImageMemoryBarrier
        {
            SType = StructureType.ImageMemoryBarrier,
            OldLayout = oldLayout,
            NewLayout = newLayout,
            SrcQueueFamilyIndex = Vk.QueueFamilyIgnored,
            DstQueueFamilyIndex = Vk.QueueFamilyIgnored,
            Image = image,
            SubresourceRange = new ImageSubresourceRange
            {
                AspectMask = ImageAspectFlags.ColorBit,
                BaseMipLevel = 0,
                LevelCount = 1,
                BaseArrayLayer = 0,
                LayerCount = 1,
            },
        };
        PipelineStageFlags srcStage, dstStage;
        // Each known pair makes the destination stage wait on the source stage's writes. The
        // access masks name exactly which writes must become visible to which reads.
        if (oldLayout == ImageLayout.Undefined && newLayout == ImageLayout.TransferDstOptimal)
        {
            // Leaving Undefined discards the old contents, so there is nothing to wait on;
            // TopOfPipe with an empty source mask blocks no earlier work.
            barrier.SrcAccessMask = 0;
            barrier.DstAccessMask = AccessFlags.TransferWriteBit;
            srcStage = PipelineStageFlags.TopOfPipeBit;
            dstStage = PipelineStageFlags.TransferBit;
        }
        else if (oldLayout == ImageLayout.TransferDstOptimal && newLayout == ImageLayout.ShaderReadOnlyOptimal)
        {
            barrier.SrcAccessMask = AccessFlags.TransferWriteBit;
            barrier.DstAccessMask = AccessFlags.ShaderReadBit;
            srcStage = PipelineStageFlags.TransferBit;
            // Both fragment and compute shader stages wait, so the image can be sampled by
            // graphics or read by compute after the upload.
            dstStage = PipelineStageFlags.FragmentShaderBit | PipelineStageFlags.ComputeShaderBit;
        }
        else if (oldLayout == ImageLayout.Undefined && newLayout == ImageLayout.ColorAttachmentOptimal)
        {
            barrier.SrcAccessMask = 0;
            barrier.DstAccessMask = AccessFlags.ColorAttachmentWriteBit;
            srcStage = PipelineStageFlags.TopOfPipeBit;
            dstStage = PipelineStageFlags.ColorAttachmentOutputBit;
        }
        else if (oldLayout == ImageLayout.ColorAttachmentOptimal && newLayout == ImageLayout.ShaderReadOnlyOptimal)
        {
            barrier.SrcAccessMask = AccessFlags.ColorAttachmentWriteBit;
            barrier.DstAccessMask = AccessFlags.ShaderReadBit;
            srcStage = PipelineStageFlags.ColorAttachmentOutputBit;
            dstStage = PipelineStageFlags.FragmentShaderBit | PipelineStageFlags.ComputeShaderBit;
        }
        else if (oldLayout == ImageLayout.ShaderReadOnlyOptimal && newLayout == ImageLayout.TransferSrcOptimal)
        {
            barrier.SrcAccessMask = AccessFlags.ShaderReadBit;
            barrier.DstAccessMask = AccessFlags.TransferReadBit;
            srcStage = PipelineStageFlags.FragmentShaderBit;
            dstStage = PipelineStageFlags.TransferBit;
        }
        else if (oldLayout == ImageLayout.TransferSrcOptimal && newLayout == ImageLayout.ShaderReadOnlyOptimal)
        {
            barrier.SrcAccessMask = AccessFlags.TransferReadBit;
            barrier.DstAccessMask = AccessFlags.ShaderReadBit;
            srcStage = PipelineStageFlags.TransferBit;
            dstStage = PipelineStageFlags.FragmentShaderBit | PipelineStageFlags.ComputeShaderBit;
        }
        else if (oldLayout == ImageLayout.Undefined && newLayout == ImageLayout.General)
        {
            // General is the layout used here for compute images that are both read and written,
            // so compute waits with shader read and write access.
            barrier.SrcAccessMask = 0;
            barrier.DstAccessMask = AccessFlags.ShaderReadBit | AccessFlags.ShaderWriteBit;
            srcStage = PipelineStageFlags.TopOfPipeBit;
            dstStage = PipelineStageFlags.ComputeShaderBit;
        }
        else
        {
            // Unknown pair: conservative full barrier over the stages we use.
            barrier.SrcAccessMask = AccessFlags.MemoryWriteBit;
            barrier.DstAccessMask = AccessFlags.MemoryWriteBit | AccessFlags.MemoryReadBit;
            srcStage = PipelineStageFlags.TransferBit | PipelineStageFlags.ColorAttachmentOutputBit | PipelineStageFlags.FragmentShaderBit;
            dstStage = srcStage;
        }
        // Exactly one image barrier is passed, with no global memory or buffer barriers.
        _vk.CmdPipelineBarrier(cmd, srcStage, dstStage, 0, 0, null, 0, null, 1, &barrier);
        EndSingleTimeCommands(cmd, "TransitionImageLayout", true);
    }
    /// <summary>
    /// Unlike TransitionImageLayout, this only records into the caller's command buffer and submits
    /// nothing, so the caller controls when it executes. It also covers more layout pairs.
    /// </summary>
    public unsafe void TransitionImageLayoutInCmd(CommandBuffer cmd, Image image, ImageLayout oldLayout, ImageLayout newLayout)
    {
        // Equal layouts record no barrier at all.
        if (oldLayout == newLayout) return;
        var barrier = new ImageMemoryBarrier
        {
            SType = StructureType.ImageMemoryBarrier,
            OldLayout = oldLayout,
            NewLayout = newLayout,
            SrcQueueFamilyIndex = Vk.QueueFamilyIgnored,
            DstQueueFamilyIndex = Vk.QueueFamilyIgnored,
            Image = image,
            SubresourceRange = new ImageSubresourceRange
            {
                AspectMask = ImageAspectFlags.ColorBit,
                BaseMipLevel = 0,
                LevelCount = 1,
                BaseArrayLayer = 0,
                LayerCount = 1,
            },
        };
        PipelineStageFlags srcStage, dstStage;
        if (oldLayout == ImageLayout.Undefined && newLayout == ImageLayout.TransferDstOptimal)
        {
            barrier.SrcAccessMask = 0;
            barrier.DstAccessMask = AccessFlags.TransferWriteBit;
            srcStage = PipelineStageFlags.TopOfPipeBit;
            dstStage = PipelineStageFlags.TransferBit;
        }
        else if (oldLayout == ImageLayout.TransferDstOptimal && newLayout == ImageLayout.ShaderReadOnlyOptimal)
        {
            barrier.SrcAccessMask = AccessFlags.TransferWriteBit;
            barrier.DstAccessMask = AccessFlags.ShaderReadBit;
            srcStage = PipelineStageFlags.TransferBit;
            dstStage = PipelineStageFlags.FragmentShaderBit | PipelineStageFlags.ComputeShaderBit;
        }
        else if (oldLayout == ImageLayout.ShaderReadOnlyOptimal && newLayout == ImageLayout.TransferDstOptimal)
        {
            barrier.SrcAccessMask = AccessFlags.ShaderReadBit;
            barrier.DstAccessMask = AccessFlags.TransferWriteBit;
            srcStage = PipelineStageFlags.FragmentShaderBit;
            dstStage = PipelineStageFlags.TransferBit;
        }
        else if (oldLayout == ImageLayout.ColorAttachmentOptimal && newLayout == ImageLayout.ShaderReadOnlyOptimal)
        {
            barrier.SrcAccessMask = AccessFlags.ColorAttachmentWriteBit;
            barrier.DstAccessMask = AccessFlags.ShaderReadBit;
            srcStage = PipelineStageFlags.ColorAttachmentOutputBit;
            dstStage = PipelineStageFlags.FragmentShaderBit | PipelineStageFlags.ComputeShaderBit;
        }
        else if (oldLayout == ImageLayout.ShaderReadOnlyOptimal && newLayout == ImageLayout.ColorAttachmentOptimal)
        {
            barrier.SrcAccessMask = AccessFlags.ShaderReadBit;
            barrier.DstAccessMask = AccessFlags.ColorAttachmentWriteBit | AccessFlags.ColorAttachmentReadBit;
            srcStage = PipelineStageFlags.FragmentShaderBit;
            dstStage = PipelineStageFlags.ColorAttachmentOutputBit;
        }
        else if (oldLayout == ImageLayout.ColorAttachmentOptimal && newLayout == ImageLayout.TransferDstOptimal)
        {
            barrier.SrcAccessMask = AccessFlags.ColorAttachmentWriteBit;
            barrier.DstAccessMask = AccessFlags.TransferWriteBit;
            srcStage = PipelineStageFlags.ColorAttachmentOutputBit;
            dstStage = PipelineStageFlags.TransferBit;
        }
        else if (oldLayout == ImageLayout.TransferDstOptimal && newLayout == ImageLayout.ColorAttachmentOptimal)
        {
            barrier.SrcAccessMask = AccessFlags.TransferWriteBit;
            barrier.DstAccessMask = AccessFlags.ColorAttachmentWriteBit;
            srcStage = PipelineStageFlags.TransferBit;
            dstStage = PipelineStageFlags.ColorAttachmentOutputBit;
        }
        else if (newLayout == ImageLayout.TransferSrcOptimal)
        {
            barrier.SrcAccessMask = AccessFlags.TransferWriteBit | AccessFlags.ColorAttachmentWriteBit;
            barrier.DstAccessMask = AccessFlags.TransferReadBit;
            srcStage = PipelineStageFlags.TransferBit | PipelineStageFlags.ColorAttachmentOutputBit;
            dstStage = PipelineStageFlags.TransferBit;
        }
        else if (oldLayout == ImageLayout.TransferSrcOptimal)
        {
            barrier.SrcAccessMask = AccessFlags.TransferReadBit;
            barrier.DstAccessMask = AccessFlags.TransferWriteBit | AccessFlags.ColorAttachmentWriteBit | AccessFlags.ShaderReadBit;
            srcStage = PipelineStageFlags.TransferBit;
            dstStage = PipelineStageFlags.TransferBit | PipelineStageFlags.ColorAttachmentOutputBit | PipelineStageFlags.FragmentShaderBit;
        }
        else
        {
            // Unknown pair: conservative full barrier over the stages we use.
            barrier.SrcAccessMask = AccessFlags.MemoryWriteBit;
            barrier.DstAccessMask = AccessFlags.MemoryWriteBit | AccessFlags.MemoryReadBit;
            srcStage = PipelineStageFlags.TransferBit | PipelineStageFlags.ColorAttachmentOutputBit | PipelineStageFlags.FragmentShaderBit;
            dstStage = srcStage;
        }
        _vk.CmdPipelineBarrier(cmd, srcStage, dstStage, 0, 0, null, 0, null, 1, &barrier);
    }
    /// <summary>
    /// The image must already be in TransferDstOptimal. A row length and image height of 0 mean the
    /// buffer is read as tightly packed rows of width texels.
    /// </summary>
    public unsafe void CopyBufferToImage(Buffer buffer, Image image, uint width, uint height)
    {
        var cmd = BeginSingleTimeCommands("CopyBufferToImage");
        if (cmd.Handle == 0) return;
        var region = new BufferImageCopy
        {
            BufferOffset = 0,
            BufferRowLength = 0,
            BufferImageHeight = 0,
            ImageSubresource = new ImageSubresourceLayers
            {
                AspectMask = ImageAspectFlags.ColorBit,
                MipLevel = 0,
                BaseArrayLayer = 0,
                LayerCount = 1,
            },
            ImageOffset = new Offset3D(0, 0, 0),
            ImageExtent = new Extent3D(width, height, 1),
        };
        _vk.CmdCopyBufferToImage(cmd, buffer, image, ImageLayout.TransferDstOptimal, 1, &region);
        // Upload accounting assumes 4 bytes per texel; for example, 256 x 128 counts as 131072
        // bytes.
        TrackUpload(width * height * 4u);
        EndSingleTimeCommands(cmd, "CopyBufferToImage", true);
    }
    /// <summary>
    /// The image must already be in TransferSrcOptimal. Rows are written tightly packed from buffer
    /// offset 0, and this readback is not counted by TrackUpload.
    /// </summary>
    public unsafe void CopyImageToBuffer(Image image, Buffer buffer, uint width, uint height)
    {
        var cmd = BeginSingleTimeCommands("CopyImageToBuffer");
        if (cmd.Handle == 0) return;
        var region = new BufferImageCopy
        {
            BufferOffset = 0,
            BufferRowLength = 0,
            BufferImageHeight = 0,
            ImageSubresource = new ImageSubresourceLayers
            {
                AspectMask = ImageAspectFlags.ColorBit,
                MipLevel = 0,
                BaseArrayLayer = 0,
                LayerCount = 1,
            },
            ImageOffset = new Offset3D(0, 0, 0),
            ImageExtent = new Extent3D(width, height, 1),
        };
        _vk.CmdCopyImageToBuffer(cmd, image, ImageLayout.TransferSrcOptimal, buffer, 1, &region);
        EndSingleTimeCommands(cmd, "CopyImageToBuffer", true);
    }
    /// <summary>
    /// Copies a width x height region from the origin of mip 0, layer 0. The source must be in
    /// TransferSrcOptimal and the destination in TransferDstOptimal beforehand.
    /// </summary>
    public unsafe void CopyImage(Image src, Image dst, uint width, uint height)
    {
        var cmd = BeginSingleTimeCommands("CopyImage");
        if (cmd.Handle == 0) return;
        var colorLayer = new ImageSubresourceLayers
        {
            AspectMask = ImageAspectFlags.ColorBit,
            MipLevel = 0,
            BaseArrayLayer = 0,
            LayerCount = 1,
        };
        var region = new ImageCopy
        {
            SrcSubresource = colorLayer,
            SrcOffset = new Offset3D(0, 0, 0),
            DstSubresource = colorLayer,
            DstOffset = new Offset3D(0, 0, 0),
            Extent = new Extent3D(width, height, 1),
        };
        _vk.CmdCopyImage(cmd, src, ImageLayout.TransferSrcOptimal, dst, ImageLayout.TransferDstOptimal, 1, &region);
        EndSingleTimeCommands(cmd, "CopyImage", true);
    }
    /// <summary>
    /// Diagnostic: when LS_DEBUG_OFFSCREEN_BARRIER=1, records a full memory barrier
    /// across all commands. Warns once per caller tag.
    /// </summary>
    public unsafe void InsertDiagRenderPassBarrier(CommandBuffer cmd, string callerTag)
    {
        if (!_debugRenderPassBarrier) return;
        // A null tag is stored as "?", so all null callers share one warning. TryAdd returns true
        // only the first time a tag is seen in this process.
        if (_barrierCallersSeen.TryAdd(callerTag ?? "?", 0))
        {
            Logger.Warn("DIAG LS_DEBUG_OFFSCREEN_BARRIER=1 — barrier active at '{Caller}' (kills perf).", callerTag);
        }
        var memoryBarrier = new MemoryBarrier
        {
            SType = StructureType.MemoryBarrier,
            SrcAccessMask = AccessFlags.MemoryWriteBit | AccessFlags.MemoryReadBit,
            DstAccessMask = AccessFlags.MemoryWriteBit | AccessFlags.MemoryReadBit,
        };
        // AllCommandsBit on both sides with full memory read/write masks makes every later command
        // wait for every earlier one in this buffer.
        _vk.CmdPipelineBarrier(cmd, PipelineStageFlags.AllCommandsBit, PipelineStageFlags.AllCommandsBit, 0,
            1, &memoryBarrier, 0, null, 0, null);
    }
    /// <summary>
    /// [CallerMemberName] fills tag with the calling method's name, so a call from a method named
    /// UploadMesh is labelled "CopyBuffer.UploadMesh". Size bytes are copied from offset 0 of src
    /// to offset 0 of dst. EndSingleTimeCommands gets false here, whereas the image helpers pass
    /// true.
    /// </summary>
    public unsafe void CopyBuffer(Buffer src, Buffer dst, ulong size, [CallerMemberName] string tag = "")
    {
        var label = string.IsNullOrEmpty(tag) ? "CopyBuffer" : "CopyBuffer." + tag;
        var cmd = BeginSingleTimeCommands(label);
        if (cmd.Handle == 0) return;
        var region = new BufferCopy { Size = size };
        _vk.CmdCopyBuffer(cmd, src, dst, 1, &region);
        TrackUpload((long)size);
        EndSingleTimeCommands(cmd, label, false);
    }
    private static readonly NLog.Logger _nameRegistryLogger = NLog.LogManager.GetCurrentClassLogger();
    /// <summary>
    /// Set by LS_DISABLE_GPL=1.
    /// </summary>
    internal static readonly bool GraphicsPipelineLibraryDisabledByEnv =
        Environment.GetEnvironmentVariable("LS_DISABLE_GPL") == "1";
    /// <summary>
    /// Set by LS_FORCE_GPL=1.
    /// </summary>
    internal static readonly bool GraphicsPipelineLibraryForcedByEnv =
        Environment.GetEnvironmentVariable("LS_FORCE_GPL") == "1";
    /// <summary>
    /// As with the other switches, only the exact value "1" turns this on; an unset variable or any
    /// other value leaves it false. The value is read once, when the type is initialized.
    /// </summary>
    private static readonly bool RayQueryDisabledByEnv
        = Environment.GetEnvironmentVariable("LS_DISABLE_RAY_QUERY") == "1";
    // Set by LS_DISABLE_GPU_LAYER_TIMINGS=1.
    private static readonly bool _gpuZonesDisabledByEnv =
        Environment.GetEnvironmentVariable("LS_DISABLE_GPU_LAYER_TIMINGS") == "1";
    private static readonly HashSet<int> _suppressedMessageIds = new() { 1123218669 };
    private static readonly Dictionary<int, long> _validationCounters = new();
    private static readonly object _validationCounterLock = new();
    private static readonly string[] s_addressTypeNames = ["NONE", "READ_INVALID", "WRITE_INVALID",
        "EXECUTE_INVALID", "INSTRUCTION_POINTER_UNKNOWN", "INSTRUCTION_POINTER_INVALID",
        "INSTRUCTION_POINTER_FAULT"];
}
