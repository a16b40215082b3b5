using ValdeZa.Vulkan.VkBackend.FontRendering;
using ValdeZa.Vulkan.VkBackend.ShaderCompiler;
using ValdeZa.Vulkan.VkBackend.Shaders.GLSL;
using ValdeZa.Vulkan.VkBackend.ShaderCompiler;
using ValdeZa.Vulkan.VkBackend.Imgui;
using ValdeZa.Vulkan.VkBackend.VkObjectManagers;
using ValdeZa.Vulkan.VkBackend.VkResources;
using ValdeZa.Utilities.Stopwatch;
using ValdeZa.Vulkan.VkBackend.Helpers;
using ValdeZa.Vulkan.VkBackend.OITImpl;
using ValdeZa.Vulkan.VkBackend.ShaderCompiler;
using ValdeZa.Vulkan.VkBackend.VkLowLevelHelpers;
using ValdeZa.Vulkan.VkBackend.VkObjectManagers;
using ValdeZa.Vulkan.VkBackend.VkPipelineConfigs;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using TorveRia.Common.Interfaces.Graphics;
using NLog;
using Silk.NET.Vulkan;
using Silk.NET.Vulkan.Extensions.EXT;
using Silk.NET.Vulkan.Extensions.KHR;
using AccessFlags = Silk.NET.Vulkan.AccessFlags;
using Buffer = Silk.NET.Vulkan.Buffer;

namespace ValdeZa.Vulkan.VkBackend;

/// <summary>
/// Ядро Vulkan: запись и отправка command buffer кадра, единовременные команды
/// (в том числе пакетные), ожидание fence и диагностика потери устройства.
/// </summary>
public sealed partial class VkContext : IDisposable, IGpuZoneProfiler
{

    public static int NextWaitId()
    {
        return Interlocked.Increment(ref _globalWaitCounter);
    }

    public bool IsFrameCommandBufferActive => _frameCmdActive;

    /// <summary>
    /// Начать накопление команд рендера в едином command buffer.
    /// Все записи команд (копирование на GPU и т.д.) добавятся в этот буфер.
    /// </summary>
    public unsafe void BeginFrameCommands()
    {
        ResetFrameMetrics();
        if (_deviceLost) return;

        var sw = Stopwatch.StartNew();

        // Wait + cleanup previous frame ONLY (not current frame!)
        // Previous frame's fence is either signaled (idle) or still in-flight on GPU.
        if (_prevFrameInFlight && _prevFrameFence.Handle != 0)
        {
            // The id pairs this START log line with its DONE line when several waits interleave in
            // the log.
            int waitId = Interlocked.Increment(ref _globalWaitCounter);
            Logger.Debug("[VK WAIT ] #{Id} Main-Frame-prev frame={Frame} thread={Tid} fence=0x{Fence:X} START",
                waitId, _frameCounter, Environment.CurrentManagedThreadId, _prevFrameFence.Handle);
            _qwiStopwatch.Restart();
            // The timeout is in nanoseconds: 1,500,000,000 ns is 1.5 s. A stuck GPU produces
            // Result.Timeout instead of hanging the frame loop.
            var waitResult = _vk.WaitForFences(_device, 1, ref _prevFrameFence, true, 1_500_000_000);
            double waitMs = _qwiStopwatch.Elapsed.TotalMilliseconds;
            Logger.Debug("[VK WAIT ] #{Id} Main-Frame-prev DONE elapsed={El:F1}ms result={Result}",
                waitId, waitMs, waitResult);
            // The same wait is reported both as the end-of-frame wait and the begin-of-frame wait,
            // because the fence submitted at EndFrameCommands is only waited on here.
            _endFrameWaitFenceMs = waitMs;
            _beginFrameWaitFenceMs = waitMs;
            _qwiTotalMs += waitMs;
            _qwiCount++;
            if (waitMs > 1000)
            {
                Logger.Warn("BeginFrameCommands: WaitForFences(prev) SLOW {Elapsed:F1}ms (frame={Frame}) " +
                    "prev-frame workload: draws={Draws} glyphs={Glyphs} textPasses={Passes} " +
                    "atlasRebuilds={Atlases} atlasUploadKB={AtlasKB:F1} atlasBuildMs={BuildMs:F1} " +
                    "uploads={Uploads} uploadKB={UpKB:F1}",
                    waitMs, _frameCounter,
                    _prevFrameDrawCalls, _prevFrameTextGlyphCount, _prevFrameTextPassCount,
                    _prevFrameAtlasRebuildCount, _prevFrameAtlasUploadBytes / 1024.0,
                    _prevFrameAtlasBuildMs, _prevFrameUploadCount, _prevFrameUploadBytes / 1024.0);
            }
            // Frame waits are counted under the fixed key "FrameSubmit", next to the per-caller
            // single-time entries.
            if (_qwiCallers.TryGetValue("FrameSubmit", out var existing))
                _qwiCallers["FrameSubmit"] = (existing.Count + 1, existing.TotalMs + waitMs);
            else
                _qwiCallers["FrameSubmit"] = (1, waitMs);

            // If WaitForFences timed out, the previous frame's fence is still unsignaled.
            // Skip cleanup of fence, command buffer, and staging buffers — GPU is still using them.
            // Next frame will retry the wait.
            if (waitResult == Result.Timeout)
            {
                _skippedFrameCount++;
                Logger.Warn("BeginFrameCommands: WaitForFences TIMEOUT after {Ms:F0}ms — skipping frame cleanup (consecutiveSkips={Skips}, frame={Frame})",
                    waitMs, _skippedFrameCount, _frameCounter);
                // Don't touch _prevFrameInFlight, _prevFrameFence, _prevFrameCommandBuffer
                // Don't recycle staging buffers or draw buffers
                ResetFrameMetrics(); // reset per-frame counters that were set by EndFrameCommands
                NoteGpuWaitTimeout($"BeginFrameCommands WaitForFences(prev) frame={_frameCounter}");
                return;
            }

            // For any failure other than timeout, cleanup below still runs, including the rotation
            // and recycling of resources.
            if (waitResult != Result.Success)
            {
                Logger.Error("VkContext.BeginFrameCommands: WaitForFences(prev) failed: {Result} (frame={Frame})",
                    waitResult, _frameCounter);
                // A value of -4 is VK_ERROR_DEVICE_LOST. Once _deviceLost is set, every later
                // Begin/End call returns early.
                if ((int)waitResult == -4)
                {
                    _deviceLost = true;
                    string reason = $"BeginFrameCommands WaitForFences(prev) ErrorDeviceLost (frame={_frameCounter})";
                    DumpGpuOpTrace(reason);
                    DumpNvCheckpoints(reason);
                }
            }
            else
            {
                NoteGpuWaitProgress();
            }

            // Recovery: if we had skipped frames, log that we recovered
            if (waitResult == Result.Success && _skippedFrameCount > 0)
            {
                Logger.Info("BeginFrameCommands: recovered after {Skips} skipped frames (frame={Frame})",
                    _skippedFrameCount, _frameCounter);
                _skippedFrameCount = 0;
            }

            // Free previous frame command buffer
            sw.Restart();
            // Command buffers are freed under QueueLock because the pool is shared with submits
            // and single-time allocations on other threads.
            lock (QueueLock)
            {
                if (_prevFrameCommandBuffer.Handle != 0)
                {
                    var prevCbuf = _prevFrameCommandBuffer;
                    _vk.FreeCommandBuffers(_device, _commandPool, 1, &prevCbuf);
                    _prevFrameCommandBuffer = default;
                }
                // Free batch command buffers of the previous frame
                foreach (var batchCbuf in _prevFrameCmdBuffersToFree)
                {
                    // A local copy is needed so its address can be taken for the native call.
                    var bc = batchCbuf;
                    _vk.FreeCommandBuffers(_device, _commandPool, 1, &bc);
                }
                _prevFrameCmdBuffersToFree.Clear();
            }
            _beginFrameFreeCbMs = sw.Elapsed.TotalMilliseconds;

            // Recycle previous frame staging buffers to pool (GPU is done with them)
            RecycleStagingBuffers();

            // Recycle draw staging buffers
            RecycleDrawBuffers();

            // Process destroy-when-free queue
            sw.Restart();
            // Deferred destroys are handled only after the previous frame's fence has been waited
            // on. That fence covers every resource that frame could still reference.
            _beginFrameDeferredCount = RotateDeferred();
            _beginFrameFlushDeferredMs = sw.Elapsed.TotalMilliseconds;

            _prevFrameInFlight = false;
        }

        // The wait above may have just detected device loss. In that case no new frame is started.
        if (_deviceLost) return;

        // Now start fresh frame
        _frameCmdActive = true;
        // Recording the owner thread is what lets BeginSingleTimeCommands and
        // EndSingleTimeCommands route same-thread copies into the frame buffer. Copies from other
        // threads take the submit-and-wait path instead.
        _frameThreadId = Environment.CurrentManagedThreadId;
        _frameCounter++;

        // Advance the scene-mesh cache to the new frame.
        _sceneMeshCache?.OnFrame(_frameCounter);

        // Start per-frame per-instance light matrix cache.
        _lightInstanceCache?.OnFrame(_frameCounter);

        sw.Restart();
        lock (QueueLock)
        {
            // Allocate new primary command buffer
            var cmdAllocInfo = new CommandBufferAllocateInfo
            {
                SType = (StructureType)DeviceLossReportOps,
                CommandPool = _commandPool,
                Level = CommandBufferLevel.Primary,
                CommandBufferCount = 1
            };
            fixed (CommandBuffer* ptr = &_frameCommandBuffer)
                _vk.AllocateCommandBuffers(_device, &cmdAllocInfo, ptr);

            // Create frame fence on first use, or reset on subsequent frames
            if (_frameFence.Handle == 0)
            {
                var fenceInfo = new FenceCreateInfo { SType = StructureType.FenceCreateInfo, Flags = FenceCreateFlags.None };
                fixed (Fence* ptr = &_frameFence)
                    _vk.CreateFence(_device, &fenceInfo, null, ptr);
            }
            else
            {
                // This is the fence rotated in at the previous EndFrameCommands. It must be reset
                // before it is reused in QueueSubmit.
                _vk.ResetFences(_device, 1, ref _frameFence);
            }

            // Begin recording with ONE_TIME_SUBMIT.
            var beginInfo = new CommandBufferBeginInfo
            {
                SType = StructureType.CommandBufferBeginInfo,
                Flags = CommandBufferUsageFlags.OneTimeSubmitBit
            };
            _vk.BeginCommandBuffer(_frameCommandBuffer, &beginInfo);

            // First command in the new frame — marks where the new frame's commands begin.
            ResetTimestampPoolForFrame(_frameCommandBuffer);

            SetCheckpoint(_frameCommandBuffer, $"Frame {_frameCounter} BEGIN");

            GpuZonesOnFrameBegin(_frameCommandBuffer);

            if (_sceneRayTracing != null)
            {
                // A failure in the ray tracing prologue is logged and does not stop the frame.
                try { _sceneRayTracing.RecordFramePrologue(_frameCommandBuffer); }
                catch (Exception e) { Logger.Error(e, "VkContext.BeginFrameCommands: пролог трассировки не записался"); }
            }
        }
        _beginFrameAllocCbMs = sw.Elapsed.TotalMilliseconds;
    }

    /// <summary>
    /// Завершить запись command buffer и отправить на GPU (non-blocking).
    /// Прежний frame fence ждётся на следующем BeginFrameCommands,
    /// чтобы main thread не блокировался.
    /// </summary>
    public unsafe void EndFrameCommands()
    {
        if (_frameCmdActive)
        {
            // The flag is cleared first, so single-time calls made after this point no longer
            // record into a buffer that is being ended.
            _frameCmdActive = false;
            var sw = Stopwatch.StartNew();
            lock (QueueLock)
            {
                if (!_deviceLost && _frameCommandBuffer.Handle != 0)
                {
                    // Checkpoint before submit so a DEVICE_LOST dump shows where the frame ended.
                    SetCheckpoint(_frameCommandBuffer, $"Frame {_frameCounter} END-before-submit");

                    GpuZonesOnFrameEnd(_frameCommandBuffer);

                    _vk.EndCommandBuffer(_frameCommandBuffer);

                    // Record the Submit event so the trace shows it in GPU command-stream order.
                    RecordGpuOp($"Submit frame={_frameCounter} draws={_frameDrawCalls} " +
                              $"glyphs={_frameTextGlyphCount} textPasses={_frameTextPassCount} " +
                              $"atlasRebuilds={_frameAtlasRebuildCount} " +
                              $"atlasUploadKB={_frameAtlasUploadBytes / 1024}");

                    // Collect batch command buffers + this frame
                    var cmdBufsToSubmit = stackalloc CommandBuffer[2];
                    // The frame buffer and any collected batch buffer are submitted together, at
                    // most two in total, in a single QueueSubmit.
                    uint toSubmit = CollectFrameSubmit(cmdBufsToSubmit, _frameCommandBuffer);

                    var submitInfo = new SubmitInfo
                    {
                        SType = StructureType.SubmitInfo,
                        CommandBufferCount = toSubmit,
                        PCommandBuffers = cmdBufsToSubmit
                    };

                    sw.Restart();
                    Result submitResult = _vk.QueueSubmit(_graphicsQueue, 1, &submitInfo, _frameFence);
                    _endFrameSubmitMs = sw.Elapsed.TotalMilliseconds;
                    Logger.Debug("[VK SUBMIT] #{Id} Main-Frame frame={Frame} thread={Tid} fence=0x{Fence:X} cb=0x{Cb:X} result={Result}",
                        Interlocked.Increment(ref _globalSubmitCounter),
                        _frameCounter, Environment.CurrentManagedThreadId,
                        _frameFence.Handle, _frameCommandBuffer.Handle, submitResult);
                    if (submitResult != Result.Success)
                    {
                        Logger.Error("VkContext.EndFrameCommands: QueueSubmit failed: {Result} (frame={Frame})",
                            submitResult, _frameCounter);
                        if ((int)submitResult == -4)
                        {
                            _deviceLost = true;
                            string reason = $"EndFrameCommands QueueSubmit ErrorDeviceLost (frame={_frameCounter})";
                            DumpGpuOpTrace(reason);
                            DumpNvCheckpoints(reason);
                        }
                        var failedCbuf = _frameCommandBuffer;
                        _vk.FreeCommandBuffers(_device, _commandPool, 1, &failedCbuf);
                        _frameCommandBuffer = default;
                    }

                    // Ring buffer: move current frame → previous frame
                    _prevFrameCommandBuffer = _frameCommandBuffer;
                    // Fence also rotates: submitted fence becomes prev, the old prev fence becomes current.
                    var oldPrevFence = _prevFrameFence;
                    // The fences are swapped instead of recreated. This keeps exactly two fences
                    // in use, and the one waited on next frame is the one just submitted.
                    _prevFrameFence = _frameFence;
                    _frameFence = oldPrevFence;
                    _prevFrameInFlight = submitResult == Result.Success;
                    // Clearing the handle makes later single-time calls in this frame fall back to
                    // their own submit.
                    _frameCommandBuffer = default;
                }
                // DIAG: CPU stall for frames-in-flight=1 diagnosis (LS_DEBUG_FRAMES_IN_FLIGHT_1).
                if (_debugFramesInFlight1 && _prevFrameInFlight && _prevFrameFence.Handle != 0)
                {
                    if (!_framesInFlight1Warned)
                    {
                        _framesInFlight1Warned = true;
                        Logger.Warn("DIAG LS_DEBUG_FRAMES_IN_FLIGHT_1=1 — forcing serialized frames (halved FPS).");
                    }
                    // This is a diagnostic mode. It blocks right after submit, so only one frame
                    // is ever in flight.
                    _vk.WaitForFences(_device, 1, ref _prevFrameFence, true, 1_500_000_000);
                }

                sw.Restart();
                // Track batch command buffers for deferred free
                _prevFrameCmdBuffersToFree.AddRange(_frameCmdBuffersToFree);
                _frameCmdBuffersToFree.Clear();

                _endFrameCleanupMs = sw.Elapsed.TotalMilliseconds;
            }
        }
    }

    /// <summary>
    /// Block until ALL in-flight GPU frames complete. Only used on exit/device recreate.
    /// Normal frame submission is non-blocking (see <see cref="EndFrameCommands"/>).
    /// </summary>
    internal unsafe void WaitForAllFrames()
    {
        if (_prevFrameInFlight && _prevFrameFence.Handle != 0)
        {
            // There is no timeout here. This is meant for shutdown or device recreation, where
            // everything must finish before resources are destroyed.
            _vk.WaitForFences(_device, 1, ref _prevFrameFence, true, ulong.MaxValue);
            _prevFrameInFlight = false;
        }
        // Free command buffers from previous frame (GPU is done)
        if (_prevFrameCommandBuffer.Handle != 0)
        {
            var prevCbuf = _prevFrameCommandBuffer;
            _vk.FreeCommandBuffers(_device, _commandPool, 1, &prevCbuf);
            _prevFrameCommandBuffer = default;
        }
        foreach (var cbuf in _prevFrameCmdBuffersToFree)
        {
            var cb = cbuf;
            _vk.FreeCommandBuffers(_device, _commandPool, 1, &cb);
        }
        _prevFrameCmdBuffersToFree.Clear();
    }

    /// <summary>
    /// Per-caller submit rate counter for <see cref="VkContext.EndSingleTimeCommands"/>.
    /// Lock-free: counters use Interlocked on long values.
    /// </summary>
    private readonly ConcurrentDictionary<string, CallerRateBucket> _submitRateBuckets = new();

    /// <summary>
    /// These are per-caller counters, shared across threads and changed only through Interlocked.
    /// </summary>
    private sealed class CallerRateBucket
    {
        public long Count;
        public long TotalWaitTicks; // Stopwatch.GetTimestamp units
        public long MaxWaitTicks;
    }

    private void RecordSubmitRate(string caller, double waitMs)
    {
        var bucket = _submitRateBuckets.GetOrAdd(caller, _ => new CallerRateBucket());
        // The wait is converted to Stopwatch ticks so it can be summed with Interlocked. For
        // example, 2.5 ms at a frequency of 10,000,000 gives 25,000 ticks.
        long waitTicks = (long)(waitMs * Stopwatch.Frequency / 1000.0);
        Interlocked.Increment(ref bucket.Count);
        Interlocked.Add(ref bucket.TotalWaitTicks, waitTicks);
        // This is a lock-free max. It retries only while another thread raced in a different
        // value, and it stops as soon as the stored max is already at least this wait.
        while (true)
        {
            long curMax = Interlocked.Read(ref bucket.MaxWaitTicks);
            if (waitTicks <= curMax) break;
            if (Interlocked.CompareExchange(ref bucket.MaxWaitTicks, waitTicks, curMax) == curMax) break;
        }

        // Periodically dump and reset the per-caller counters.
        long now = Stopwatch.GetTimestamp();
        // Only the thread whose CompareExchange wins moves the window start forward, so each
        // window is dumped by exactly one caller even under concurrent submits.
        long lastLogged = Interlocked.Read(ref _submitRateLastLogTicks);
        if (now - lastLogged >= _submitRateWindowTicks
            && Interlocked.CompareExchange(ref _submitRateLastLogTicks, now, lastLogged) == lastLogged)
        {
            DumpSubmitRate(elapsedTicks: now - lastLogged);
        }
    }

    private void DumpSubmitRate(long elapsedTicks)
    {
        // Snapshot+reset under no global lock — concurrent submits in between
        // may slip into the next window. They are Interlocked-safe.
        var entries = new List<(string Caller, long Count, double AvgWaitMs, double MaxWaitMs)>();
        long total = 0;
        foreach (var kv in _submitRateBuckets)
        {
            // Each counter is swapped to zero on its own. A submit that lands between these
            // exchanges can be split across two windows, but no count is ever lost.
            long c = Interlocked.Exchange(ref kv.Value.Count, 0);
            long totalTicks = Interlocked.Exchange(ref kv.Value.TotalWaitTicks, 0);
            long maxTicks = Interlocked.Exchange(ref kv.Value.MaxWaitTicks, 0);
            // Buckets with no submits in this window are left out of the log line, and so is their
            // reset-to-zero max.
            if (c == 0) continue;
            double avgMs = totalTicks * 1000.0 / Stopwatch.Frequency;
            // The average is computed per entry below as avgMs / c, so this holds the summed wait
            // for the window, not the average. For example, 3 submits with a total of 12 ms are
            // logged as avgWait=4.00ms.
            double maxMs = maxTicks * 1000.0 / Stopwatch.Frequency;
            entries.Add((kv.Key, c, avgMs, maxMs));
            total += c;
        }
        // Nothing is logged for a window with no submits at all.
        if (entries.Count == 0) return;
        double windowMs = elapsedTicks * 1000.0 / Stopwatch.Frequency;
        // The busiest callers are listed first.
        entries.Sort((a, b) => b.Count.CompareTo(a.Count));
        var sb = new System.Text.StringBuilder();
        sb.Append("[SUBMIT_RATE ").Append(windowMs.ToString("F0"))
          .Append("ms window] total=")
          .Append(total)
          .Append(" submits");
        foreach (var (caller, c, avgMs, maxMs) in entries)
        {
            sb.Append(" | ").Append(caller).Append('=').Append(c)
              .Append(" (avgWait=")
              .Append((avgMs / c).ToString("F2"))
              .Append("ms maxWait=")
              .Append(maxMs.ToString("F1"))
              .Append("ms)");
        }
        Logger.Info(sb.ToString());
    }

    /// <summary>
    /// Batched wrapper over BeginSingleTimeCommands + EndSingleTimeCommands.
    /// All GPU copies recorded between Begin and End land in ONE command buffer
    /// and get submitted as a single QueueSubmit at End time. Nested Begin/End
    /// pairs after the first Begin are no-ops — their copies all join the same
    /// batch buffer. By the time the scope exits, there is exactly one GPU wait
    /// regardless of how many copies the scope did.
    /// </summary>

    // --- Batched single-time command state (main thread only) ---
    // Nested allowed: depth counter lets inner scopes join the outer batch.

    /// <summary>
    /// Diagnostic id for the current batched single-time scope, or 0 if no
    /// batch is active.
    /// </summary>
    public long BatchedSingleTimeScopeId => _tsBatchScopeId;

    public void BeginBatchedSingleTime(string label)
    {
        if (_deviceLost) return;
        // Inside the active frame on the frame owner thread, copies go straight
        // into the frame command buffer, so no batch is started.
        if (_frameCmdActive && Environment.CurrentManagedThreadId == _frameThreadId) return;
        // Only the outermost Begin resets state. Inner Begin calls must be matched by End calls so
        // that the submit happens at the outermost End.
        if (_tsBatchDepth > 0)
        {
            // Nested call: just bump depth, every copy keeps joining _tsBatchCommandBuffer.
            _tsBatchDepth++;
            return;
        }
        // Begin a new batch. The command buffer is allocated lazily on the first copy.
        _tsBatchCommandBuffer = default;
        _tsBatchDepth = 1;
        _tsBatchLabel = label ?? "BatchedSingleTime";
        // Fresh id per top-level scope; nested scopes keep the outer id.
        _tsBatchScopeId = Interlocked.Increment(ref _batchScopeCounter);
    }

    /// <summary>
    /// Lazy-allocate the batched command buffer on the first copy that actually
    /// lands inside an active BeginBatchedSingleTime scope.
    /// </summary>
    private unsafe CommandBuffer EnsureBatchedCommandBuffer()
    {
        // The buffer is reused for every copy in the scope once it has been allocated.
        if (_tsBatchCommandBuffer.Handle != 0) return _tsBatchCommandBuffer;
        CommandBuffer cmdBuffer;
        CommandPool allocPool;
        lock (QueueLock)
        {
            // Returns default when the device is lost or allocation fails. BeginSingleTimeCommands
            // then falls back to a per-call buffer.
            if (_deviceLost) return default;

            // Record on this thread's allocation pool; the owning pool is tracked per buffer.
            allocPool = GetAllocationCommandPool();
            var allocInfo = new CommandBufferAllocateInfo
            {
                SType = (StructureType)DeviceLossReportOps,
                CommandPool = allocPool,
                Level = CommandBufferLevel.Primary,
                CommandBufferCount = 1
            };
            var allocResult = _vk.AllocateCommandBuffers(_device, &allocInfo, &cmdBuffer);
            if (allocResult != Result.Success)
            {
                Logger.Warn("EnsureBatchedCommandBuffer: AllocateCommandBuffers failed: {Result}", allocResult);
                return default;
            }
            // The owning pool is recorded so the final End frees the buffer back to the pool that
            // allocated it.
            NoteAdHocPool(cmdBuffer, allocPool);
            var beginInfo = new CommandBufferBeginInfo
            {
                SType = StructureType.CommandBufferBeginInfo,
                Flags = CommandBufferUsageFlags.OneTimeSubmitBit
            };
            _vk.BeginCommandBuffer(cmdBuffer, &beginInfo);
        }
        _tsBatchCommandBuffer = cmdBuffer;
        return cmdBuffer;
    }

    /// <summary>
    /// Close the current batch scope. At depth 0 the batch buffer is ended,
    /// submitted once (with a fence), and waited on once.
    /// </summary>
    public void EndBatchedSingleTime()
    {
        // Extra End calls without a matching Begin are ignored, so the depth never goes negative.
        if (_tsBatchDepth == 0) return;
        _tsBatchDepth--;
        if (_tsBatchDepth > 0) return;

        var batchedBuffer = _tsBatchCommandBuffer;
        string label = _tsBatchLabel ?? "BatchedSingleTime";
        // The state is cleared before the submit, so the End call below does not see this buffer
        // as the batch buffer. It takes the submit-and-wait path instead.
        _tsBatchCommandBuffer = default;
        _tsBatchLabel = null;

        if (batchedBuffer.Handle != 0)
            EndSingleTimeCommands(batchedBuffer, label, true);

        // Release the staging buffers used by the batch.
        RecycleBatchStaging();

        _tsBatchScopeId = 0;
    }

    /// <summary>
    /// Начать запись единовременных команд. Возвращает command buffer.
    /// Вызывающий код записывает команды, затем вызывает EndSingleTimeCommands.
    /// В render-кадре (после BeginFrameCommands) команды пишутся в текущий
    /// command buffer вместе с остальной отрисовкой — без отдельного submit.
    /// Если активен <see cref="BeginBatchedSingleTime"/> — все команды пишутся
    /// в один общий batch command buffer.
    /// </summary>
    public unsafe CommandBuffer BeginSingleTimeCommands(
        [System.Runtime.CompilerServices.CallerMemberName] string caller = "")
    {
        if (_deviceLost) return default;

        // If we're in a render frame on the frame owner thread, record into the frame command buffer directly.
        // This avoids a separate submit+fence that would block the GPU pipeline.
        if (_frameCmdActive && _frameCommandBuffer.Handle != 0 &&
            Environment.CurrentManagedThreadId == _frameThreadId)
            return _frameCommandBuffer;

        // Multi-submit batching: all copies inside a BeginBatchedSingleTime scope
        // land in one command buffer and end with a single QueueSubmit.
        if (_tsBatchDepth > 0)
        {
            var batched = EnsureBatchedCommandBuffer();
            if (batched.Handle != 0)
                return batched;
            // Lazy allocation failed — fall through to the per-call path so
            // callers still get a working command buffer.
        }

        // Cross-thread call while the frame owner thread is recording: log it loudly.
        if (_frameCmdActive && Environment.CurrentManagedThreadId != _frameThreadId)
        {
            int callerTid = Environment.CurrentManagedThreadId;
            RecordGpuOp($"!!! CROSS-THREAD SingleTime caller={caller} thread={callerTid} whileFrameOwner={_frameThreadId} frame={_frameCounter}");
            Logger.Warn("BeginSingleTimeCommands: CROSS-THREAD call caller={Caller} thread={Tid} while frame owner={Owner} is active (frame={Frame}). Pool-safe (per-thread pools), but the caller will stall behind the frame — prefer SuspendRender or defer to the render thread.",
                caller, callerTid, _frameThreadId, _frameCounter);
        }

        // Non-render-frame path: allocate + begin + submit + wait.
        lock (QueueLock)
        {
            // Device loss is checked again under the lock, because another thread may have set it
            // since the check at entry.
            if (_deviceLost) return default;

            // Record on this thread's allocation pool; the owning pool is tracked per buffer
            // so TakeAdHocPool frees it to the right allocator.
            var allocPool = GetAllocationCommandPool();
            var allocInfo = new CommandBufferAllocateInfo
            {
                SType = (StructureType)DeviceLossReportOps,
                CommandPool = allocPool,
                Level = CommandBufferLevel.Primary,
                CommandBufferCount = 1
            };
            CommandBuffer cmdBuffer;
            var allocResult = _vk.AllocateCommandBuffers(_device, &allocInfo, &cmdBuffer);
            // A zero handle is treated as a failure even when the result reports success.
            if (allocResult != Result.Success || cmdBuffer.Handle == 0)
            {
                Logger.Warn("BeginSingleTimeCommands: AllocateCommandBuffers failed: {Result} caller={Caller}", allocResult, caller);
                return default;
            }
            NoteAdHocPool(cmdBuffer, allocPool);

            var beginInfo = new CommandBufferBeginInfo
            {
                SType = StructureType.CommandBufferBeginInfo,
                Flags = CommandBufferUsageFlags.OneTimeSubmitBit
            };
            _vk.BeginCommandBuffer(cmdBuffer, &beginInfo);
            return cmdBuffer;
        }
    }

    /// <summary>
    /// Завершить запись единовременных команд и отправить на GPU.
    /// Если буфер записан в текущий render-кадр или в batch — только барьер и учёт
    /// (submit произойдёт позже).
    /// Если вне кадра — submit с fence и ожидание завершения.
    /// <paramref name="hasSelfBarrier"/>: буфер уже содержит собственный барьер,
    /// общий барьер transfer → чтение не добавляется.
    /// </summary>
    public unsafe void EndSingleTimeCommands(CommandBuffer cmdBuffer, [System.Runtime.CompilerServices.CallerMemberName] string caller = "",
        bool hasSelfBarrier = false)
    {
        if (cmdBuffer.Handle == 0) return;
        // Inside a batch, this End only records a barrier and counts the call. The submit happens
        // at the outermost EndBatchedSingleTime.
        if (_tsBatchDepth > 0 && cmdBuffer.Handle == _tsBatchCommandBuffer.Handle)
        {
            if (!hasSelfBarrier)
            {
                // Make the recorded copies visible to later reads in the batch.
                var memBarrier = new MemoryBarrier
                {
                    SType = StructureType.MemoryBarrier,
                    SrcAccessMask = AccessFlags.TransferWriteBit | AccessFlags.ColorAttachmentWriteBit |
                                    AccessFlags.ShaderWriteBit,
                    DstAccessMask = AccessFlags.TransferWriteBit | AccessFlags.TransferReadBit |
                                    AccessFlags.ColorAttachmentWriteBit | AccessFlags.ColorAttachmentReadBit |
                                    AccessFlags.ShaderReadBit | AccessFlags.VertexAttributeReadBit
                };
                _vk.CmdPipelineBarrier(cmdBuffer,
                    PipelineStageFlags.TransferBit | PipelineStageFlags.ColorAttachmentOutputBit | PipelineStageFlags.FragmentShaderBit,
                    PipelineStageFlags.TransferBit | PipelineStageFlags.ColorAttachmentOutputBit | PipelineStageFlags.FragmentShaderBit | PipelineStageFlags.VertexInputBit,
                    0,
                    1, &memBarrier,
                    0, null,
                    0, null);
            }
            // Batched and in-frame calls add to the count but add 0 ms. The real wait is counted
            // once, under the batch label or "FrameSubmit".
            _qwiCount++;
            if (_qwiCallers.TryGetValue(caller, out var batchEntry))
                _qwiCallers[caller] = (batchEntry.Count + 1, batchEntry.TotalMs);
            else
                _qwiCallers[caller] = (1, 0);
            TrackCommand(caller);
            return;
        }
        // The thread check keeps another thread's buffer from being treated as frame work, even if
        // the handle values were equal.
        if (_frameCmdActive && cmdBuffer.Handle == _frameCommandBuffer.Handle &&
             Environment.CurrentManagedThreadId == _frameThreadId)
        {
            if (!hasSelfBarrier)
            {
                // Add barrier so copies are visible to the render pass that reads them as shader inputs
                var memBarrier = new MemoryBarrier
                {
                    SType = StructureType.MemoryBarrier,
                    SrcAccessMask = AccessFlags.TransferWriteBit | AccessFlags.ColorAttachmentWriteBit |
                                    AccessFlags.ShaderWriteBit,
                    DstAccessMask = AccessFlags.TransferWriteBit | AccessFlags.TransferReadBit |
                                    AccessFlags.ColorAttachmentWriteBit | AccessFlags.ColorAttachmentReadBit |
                                    AccessFlags.ShaderReadBit | AccessFlags.VertexAttributeReadBit
                };
                _vk.CmdPipelineBarrier(cmdBuffer,
                    PipelineStageFlags.TransferBit | PipelineStageFlags.ColorAttachmentOutputBit | PipelineStageFlags.FragmentShaderBit,
                    PipelineStageFlags.TransferBit | PipelineStageFlags.ColorAttachmentOutputBit | PipelineStageFlags.FragmentShaderBit | PipelineStageFlags.VertexInputBit,
                    0,
                    1, &memBarrier,
                    0, null,
                    0, null);
            }
            // Track for perf monitor (lightweight, no GPU wait)
            _qwiCount++;
            if (_qwiCallers.TryGetValue(caller, out var entry))
                _qwiCallers[caller] = (entry.Count + 1, entry.TotalMs);
            else
                _qwiCallers[caller] = (1, 0);
            TrackCommand(caller);
            return; // Already part of the frame — submit at EndFrameCommands
        }

        Fence fence = default;
        var useFence = false;

        // TakeAdHocPool frees back to the buffer's owning pool.
        var freePool = TakeAdHocPool(cmdBuffer);

        lock (QueueLock)
        {
            _vk.EndCommandBuffer(cmdBuffer);
            // Once the device is lost, the buffer is ended and freed without being submitted.
            if (_deviceLost) { _vk.FreeCommandBuffers(_device, freePool, 1, &cmdBuffer); return; }

            var fenceInfo = new FenceCreateInfo { SType = StructureType.FenceCreateInfo };
            // If fence creation fails, the submit proceeds without a fence and completion is
            // awaited with QueueWaitIdle.
            useFence = _vk.CreateFence(_device, &fenceInfo, null, &fence) == Result.Success;

            var submitInfo = new SubmitInfo
            {
                SType = StructureType.SubmitInfo,
                CommandBufferCount = 1,
                PCommandBuffers = &cmdBuffer
            };

            var submitResult = _vk.QueueSubmit(_graphicsQueue, 1, &submitInfo, useFence ? fence : default);
            Logger.Debug("[VK SUBMIT] #{Id} SingleTime caller={Caller} thread={Tid} fence=0x{Fence:X} cb=0x{Cb:X} result={Result}",
                Interlocked.Increment(ref _globalSubmitCounter),
                caller, Environment.CurrentManagedThreadId,
                fence.Handle, cmdBuffer.Handle, submitResult);
            if (submitResult != Result.Success)
            {
                Logger.Error("VkContext.EndSingleTimeCommands: QueueSubmit failed: {Result} (caller={Caller}, deviceLostBefore={WasLost}, thread={Tid})",
                    submitResult, caller, _deviceLost, Environment.CurrentManagedThreadId);
                if ((int)submitResult == -4)
                {
                    _deviceLost = true;
                    string reason = $"EndSingleTimeCommands QueueSubmit ErrorDeviceLost (caller={caller}, thread={Environment.CurrentManagedThreadId})";
                    DumpGpuOpTrace(reason);
                    DumpNvCheckpoints(reason);
                }
                // On a submit failure, the fence and buffer are freed at once, because nothing was
                // queued that uses them.
                if (useFence) _vk.DestroyFence(_device, fence, null);
                _vk.FreeCommandBuffers(_device, freePool, 1, &cmdBuffer);
                return;
            }
        }

        // Wait OUTSIDE lock. 5s timeout — prevents main thread hang when GPU is stuck.
        var waitResult = Result.Success;
        double waitMs = 0;
        if (useFence)
        {
            int waitId = Interlocked.Increment(ref _globalWaitCounter);
            Logger.Debug("[VK WAIT ] #{Id} SingleTime caller={Caller} thread={Tid} fence=0x{Fence:X} START",
                waitId, caller, Environment.CurrentManagedThreadId, fence.Handle);
            _qwiStopwatch.Restart();
            waitResult = _vk.WaitForFences(_device, 1, &fence, true, 5_000_000_000);
            waitMs = _qwiStopwatch.Elapsed.TotalMilliseconds;
            Logger.Debug("[VK WAIT ] #{Id} SingleTime DONE elapsed={El:F1}ms result={Result}",
                waitId, waitMs, waitResult);
        }
        else
        {
            // QueueWaitIdle needs the queue to be externally synchronized, so it runs under
            // QueueLock. Other submitters are blocked for the whole wait.
            lock (QueueLock)
            {
                _qwiStopwatch.Restart();
                waitResult = _vk.QueueWaitIdle(_graphicsQueue);
                waitMs = _qwiStopwatch.Elapsed.TotalMilliseconds;
            }
        }
        // Waits over 500 ms are logged as warnings and waits over 50 ms as info.
        if (waitMs > 500)
            Logger.Warn("EndSingleTimeCommands: GPU wait SLOW {Elapsed:F1}ms (caller={Caller}, fence={UseFence})",
                waitMs, caller, useFence);
        else if (waitMs > 50)
            Logger.Info("EndSingleTimeCommands: GPU wait elevated {Elapsed:F1}ms (caller={Caller})", waitMs, caller);
        // Track per-caller GPU wait time so the frame-stat output can attribute
        // cost to specific callers.
        _qwiTotalMs += waitMs;
        _qwiCount++;
        if (_qwiCallers.TryGetValue(caller, out var entry2))
            _qwiCallers[caller] = (entry2.Count + 1, entry2.TotalMs + waitMs);
        else
            _qwiCallers[caller] = (1, waitMs);
        // Per-caller submit-rate counter, dumped to the log periodically.
        RecordSubmitRate(caller, waitMs);
        if (waitResult != Result.Success)
        {
            Logger.Error("VkContext.EndSingleTimeCommands: WaitForFences failed: {Result} (caller={Caller}, thread={Tid})",
                waitResult, caller, Environment.CurrentManagedThreadId);
            // Both device loss and timeout trigger a dump. Only -4 (VK_ERROR_DEVICE_LOST) sets
            // _deviceLost; a timeout leaves the device usable.
            if ((int)waitResult == -4 /* ErrorDeviceLost */ || waitResult == Result.Timeout)
            {
                _deviceLost = (int)waitResult == -4;
                string reason = $"EndSingleTimeCommands WaitForFences {waitResult} (caller={caller}, thread={Environment.CurrentManagedThreadId}, elapsed={waitMs:F1}ms)";
                DumpGpuOpTrace(reason);
                DumpNvCheckpoints(reason);
                if (waitResult == Result.Timeout) NoteGpuWaitTimeout($"EndSingleTimeCommands caller={caller}");
            }
        }
        else NoteGpuWaitProgress();

        // After a timeout the buffer may still be executing, so the fence and buffer are kept.
        if (waitResult == Result.Timeout) return;

        lock (QueueLock)
        {
            // The fence and buffer are freed here once the wait has finished.
            if (useFence) _vk.DestroyFence(_device, fence, null);
            _vk.FreeCommandBuffers(_device, freePool, 1, &cmdBuffer);
        }
    }

    // --- Gated extension capabilities ---

    /// <summary>
    /// True if the <c>multiDrawIndirect</c> feature was enabled on the logical device.
    /// </summary>
    public bool MultiDrawIndirectSupported => _multiDrawIndirectSupported;

    /// <summary>
    /// True if the <c>largePoints</c> feature was enabled on the logical device.
    /// </summary>
    public bool LargePointsSupported => _largePointsSupported;
}
