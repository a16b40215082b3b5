/*
 * Keeps one Vulkan swapchain per string key, each tied to a Win32 window handle, and runs its
 * frame loop. EnsureSwapchain creates a swapchain, or queues the old one for destruction when it
 * has to be recreated. BeginFrame waits on the in-flight fence, acquires an image and opens the
 * command buffer and render pass; EndFrame closes them, may add bloom and timestamps, and submits.
 * FlushDeferredPresentsAsync first drains the previous cycle's thread-pool presents, then runs the
 * queued destroys, then launches new presents. Nested frames for different keys are kept on a
 * stack, and per-key timestamp pools feed the skip, pass-timing, benchmark and guard statistics.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;
using TorveRia.Common.Graphics;
using TorveRia.Common.Interfaces.Graphics;
using NLog;
using Silk.NET.Vulkan;
using Silk.NET.Vulkan.Extensions.KHR;
using SwapchainKHR = Silk.NET.Vulkan.SwapchainKHR;
using Semaphore = Silk.NET.Vulkan.Semaphore;
using Image = Silk.NET.Vulkan.Image;

namespace ValdeZa.Vulkan.VkBackend;

/// <summary>
/// Manages Vulkan swapchains for Win32 viewport windows.
/// </summary>
public sealed partial class VkSwapchainManager
{
    static readonly NLog.Logger Logger = LogManager.GetCurrentClassLogger();
    /// <summary>
    /// Read once when the type initializes, so changing LS_SWAPCHAIN_RESIZE_INTERVAL_MS after
    /// start-up has no effect.
    /// </summary>
    internal static readonly int ResizeRecreateIntervalMs = ReadResizeInterval();

    /// <summary>
    /// Upper bound passed to WaitIdleWithTimeout by Destroy and DestroyAll. When it expires,
    /// Destroy re-queues the key and DestroyAll leaves the native objects to the device.
    /// </summary>
    private const int DestroyWaitIdleTimeoutMs = 3000;
    /// <summary>
    /// Size of each viewport's timestamp pool. Slot 0 holds the frame start and slot 1 the frame
    /// end, and MarkActiveFrame hands out slots 2 to 63, so at most 62 labelled marks fit in one
    /// frame.
    /// </summary>
    private const uint ViewportZoneQueries = 64u;
    /// <summary>
    /// Size of the separate pre-frame pool. Each zone takes a start/end pair of slots, so at most 8
    /// pre-frame zones are recorded per frame.
    /// </summary>
    private const uint PreZoneQueries = 16u;
    /// <summary>
    /// Label that MarkActiveFrameBoundary passes as an ordinary mark.
    /// </summary>
    internal const string BoundaryLabel = "\0граница";
    /// <summary>
    /// Guard samples are stale after this many TickCount64 milliseconds. After such a gap
    /// CollectViewportZones reseeds the guard average, and TryGetHeaviestSceneFrameMs ignores the
    /// viewport.
    /// </summary>
    private const long GuardFreshMs = 2000L;
    /// <summary>
    /// Minimum number of guard samples a viewport needs before TryGetHeaviestSceneFrameMs reports
    /// it.
    /// </summary>
    internal const int GuardMinSamples = 3;
    internal const string FixtureShadowMapZoneLabel = "тени приборов (карта)";
    internal const string SunShadowMapZoneLabel = "карта Солнца";

    [DllImport("kernel32.dll", EntryPoint = "GetModuleHandle")]
    private static extern nint GetModuleHandle(string lpModuleName);

    /// <summary>
    /// A missing, unparsable or negative value falls back to 80. The value 0 is accepted, and
    /// ResizeRecreateDue then treats every resize as due.
    /// </summary>
    static int ReadResizeInterval()
    {
        return int.TryParse(Environment.GetEnvironmentVariable("LS_SWAPCHAIN_RESIZE_INTERVAL_MS"), out var v) && v >= 0
                   ? v
                   : 80;
    }

    /// <summary>
    /// true — свопчейн старше интервала пересоздания (или интервал выключен), и ресайз
    /// может его пересоздать. Интервал задаётся переменной окружения
    /// LS_SWAPCHAIN_RESIZE_INTERVAL_MS (0 = выкл), по умолчанию 80 мс.
    /// </summary>
    internal static bool ResizeRecreateDue(long createdAtTicks)
    {
        // A zero creation timestamp means no time was recorded, so recreation is allowed at once.
        if (ResizeRecreateIntervalMs <= 0 || createdAtTicks == 0)
            return true;
        // Converts the tick delta to milliseconds. With Frequency 10,000,000 and a swapchain
        // created 500,000 ticks ago, 500,000 × 1000 / 10,000,000 = 50 ms, which is below the
        // default 80, so the resize is held back.
        return (Stopwatch.GetTimestamp() - createdAtTicks) * 1000.0 / Stopwatch.Frequency >= ResizeRecreateIntervalMs;
    }

    /// <summary>
    /// Queues the swapchain for destruction by <see cref="ProcessDeferredSwapchainDestroys"/>.
    /// </summary>
    public void DeferDestroySwapchain(string key)
    {
        // The pending list is shared with BeginFrame and the test helper under this lock. The
        // Contains check keeps each key in it at most once.
        lock (_pendingDestroyLock)
        {
            if (!_pendingSwapchainDestroys.Contains(key))
                _pendingSwapchainDestroys.Add(key);
        }
    }

    /// <summary>
    /// Destroys all swapchains queued by <see cref="DeferDestroySwapchain"/>.
    /// </summary>
    internal void ProcessDeferredSwapchainDestroys()
    {
        List<string> keys;
        lock (_pendingDestroyLock)
        {
            if (_pendingSwapchainDestroys.Count == 0) return;
            // The queue is copied and cleared under the lock, and Destroy then runs outside it.
            // Destroy can re-queue the same key when its GPU wait times out, which would otherwise
            // change the list while it is being iterated.
            keys = new List<string>(_pendingSwapchainDestroys);
            _pendingSwapchainDestroys.Clear();
        }

        foreach (var key in keys)
            Destroy(key);
    }

    /// <summary>
    /// Stored until Destroy or DestroyAll removes it. BeginFrame reads it to choose the clear
    /// alpha, and TryRecordBloom reads it to decide whether bloom runs and at what resolution
    /// divider.
    /// </summary>
    internal void SetBloomForKey(string key, in BloomSettings settings)
    {
        _perKeyBloomSettings[key] = settings;
    }

    internal string ActiveFrameKey => _activeFrameKey;

    internal CommandBuffer ActiveFrameCommandBuffer
    {
        get
        {
            // Returns a default, null-handle buffer when no frame is open or its swapchain has
            // since been removed.
            if (_activeFrameKey == null || !_swapchains.TryGetValue(_activeFrameKey, out var data))
                return default;
            return data.CommandBuffer;
        }
    }

    /// <summary>
    /// Fails when no frame is open, the image index is out of range, or the swapchain was not
    /// created with transfer-source support. The last check also fails on a null color or depth
    /// handle, although the outputs have already been filled by then.
    /// </summary>
    internal bool TryGetActiveFrameImages(out Image color, out Image depth, out Format colorFormat, out Extent2D extent)
    {
        color = default;
        depth = default;
        colorFormat = Format.Undefined;
        extent = default;
        if (_activeFrameKey == null)
            return false;
        if (!_swapchains.TryGetValue(_activeFrameKey, out var data))
            return false;
        if (data.Images == null || _activeImageIndex >= data.Images.Length)
            return false;
        if (!data.SupportsTransferSrc)
            return false;
        color = data.Images[_activeImageIndex];
        depth = data.DepthImage;
        colorFormat = data.Format;
        extent = data.Extent;
        return color.Handle != 0 && depth.Handle != 0;
    }

    internal bool TryGetSwapchainHwndForTest(string key, out nint hwnd)
    {
        if (_swapchains.TryGetValue(key, out var data))
        {
            hwnd = data.Hwnd;
            return true;
        }
        hwnd = 0;
        return false;
    }

    internal bool IsPendingDestroyForTest(string key)
    {
        lock (_pendingDestroyLock)
            return _pendingSwapchainDestroys.Contains(key);
    }

    private readonly VkContext _ctx;
    private readonly Dictionary<string, SwapchainData> _swapchains = new();
    private readonly Dictionary<string, VkBloomPipeline> _bloomPipelines = new();
    private readonly List<string> _pendingSwapchainDestroys = new();
    private readonly object _pendingDestroyLock = new();
    // Per-swapchain bloom settings, set via SetBloomForKey.
    private readonly Dictionary<string, BloomSettings> _perKeyBloomSettings = new();
    /// <summary>
    /// Holds the outer frames saved when BeginFrame runs while another frame is open. EndFrame pops
    /// them back, so frames for different keys nest in LIFO order.
    /// </summary>
    private readonly Stack<(string Key, uint ImageIndex)> _activeFrameStack = new();
    /// <summary>
    /// Key and image index of the innermost open frame. Mark writing, mid-frame bloom and the
    /// pre-command helpers all target it.
    /// </summary>
    private string _activeFrameKey;
    private uint _activeImageIndex;

    /// <summary>Per-viewport timing tuple, updated when a deferred present completes.</summary>
    private readonly Dictionary<string, (double presentMs, double waitFenceMs, double fenceSubmitMs)> _lastEndFrameTimings = new();

    /// <summary>Per-key fence wait time from BeginFrame; consumed by EndFrame.</summary>
    private readonly Dictionary<string, double> _pendingFenceWaitMs = new();

    /// <summary>Per-key acquire-image time from last BeginFrame.</summary>
    public IReadOnlyDictionary<string, double> LastAcquireImageMs => _lastAcquireImageMs;

    /// <summary>Per-key wait-for-previous-present time from last BeginFrame.</summary>
    public IReadOnlyDictionary<string, double> LastWaitPresentMs => _lastWaitPresentMs;

    /// <summary>Per-key timing tuple, updated when a deferred present completes.</summary>
    public IReadOnlyDictionary<string, (double presentMs, double waitFenceMs, double fenceSubmitMs)> LastEndFrameTimings
        => _lastEndFrameTimings;

    /// <summary>
    /// Updated by each BeginFrame call that gets as far as the present drain or the image acquire,
    /// including calls that then skip the frame.
    /// </summary>
    private readonly Dictionary<string, double> _lastAcquireImageMs = new();
    private readonly Dictionary<string, double> _lastWaitPresentMs = new();

    /// <summary>
    /// Presents queued by EndFrame and issued by <see cref="FlushDeferredPresentsAsync"/>.
    /// </summary>
    private readonly List<(string Key, SwapchainKHR Swapchain, uint ImageIndex, Semaphore RenderFinishedSemaphore,
        double fenceSubmitMs, double waitFenceMs)> _deferredPresents = new();
    /// <summary>Pending async present task per viewport key — drained on next BeginFrame.</summary>
    private readonly Dictionary<string, Task<(double presentMs, Result result)>> _pendingPresentTasks = new();
    /// <summary>
    /// Stores the entry behind each running present task, so that DrainPendingPresent can pass the
    /// key, image index and timings to ProcessPresentResultSingle once the task finishes.
    /// </summary>
    private readonly Dictionary<string, (string Key, SwapchainKHR Swapchain, uint ImageIndex, Semaphore RenderFinishedSemaphore,
        double fenceSubmitMs, double waitFenceMs)> _pendingPresentEntriesByKey = new();
    /// <summary>
    /// Keys whose bloom was already recorded during the current frame by RecordBloomForActiveFrame.
    /// BeginFrame clears the flag and EndFrame consumes it, so EndFrame does not record bloom a
    /// second time.
    /// </summary>
    private readonly HashSet<string> _bloomAppliedMidFrame = new();

    /// <summary>
    /// Accumulated per-viewport skip counters since last snapshot. Drained by
    /// <see cref="ConsumeFrameSkipStats"/>.
    /// </summary>
    private readonly Dictionary<string, FrameSkipStats> _frameSkipStats = new();

    /// <summary>
    /// Per-key timestamp state. The statistics readers and the create and destroy paths take
    /// _viewportZonesLock.
    /// </summary>
    private readonly Dictionary<string, ViewportZoneState> _viewportZones = new();
    private readonly object _viewportZonesLock = new();
    private readonly Dictionary<string, PreCommands> _preCommands = new();
    /// <summary>
    /// Set and cleared by BeginBenchWindow and EndBenchWindow. While it is true,
    /// CollectViewportZones also adds to the Bench* accumulators.
    /// </summary>
    private volatile bool _benchWindow;
    /// <summary>
    /// Set when creating a main zone pool fails, and not cleared anywhere in this class. Once set,
    /// zone timing stops for every viewport.
    /// </summary>
    private bool _viewportZonesFailed;
    /// <summary>
    /// Incremented by RestartGuardMeasure. Each ViewportZoneState compares its own copy with it to
    /// detect a restart and reset its guard average.
    /// </summary>
    private long _guardEpoch;

    /// <summary>
    /// Per-key counters filled by NoteFrameDrawn and NoteFrameSkipped and handed out by
    /// ConsumeFrameSkipStats.
    /// </summary>
    public struct FrameSkipStats
    {
        public int Drawn;
        public int GpuBusySkips;     // skipped because the in-flight fence was not signaled in time
        public int NoImageSkips;     // skipped because AcquireNextImage timed out
        public double SkipWaitMs;    // total ms spent waiting before each skip
    }

    /// <summary>
    /// Консьюмит накопленную статистику пропусков кадров с момента прошлого вызова.
    /// </summary>
    public List<(string Key, FrameSkipStats Stats)> ConsumeFrameSkipStats()
    {
        // Copies the counters and then clears them, so each drawn or skipped frame is reported by
        // exactly one call. Keys with no activity since the last call do not appear.
        var list = new List<(string Key, FrameSkipStats Stats)>(_frameSkipStats.Count);
        foreach (var kv in _frameSkipStats)
            list.Add((kv.Key, kv.Value));
        _frameSkipStats.Clear();
        return list;
    }

    public VkSwapchainManager(VkContext ctx)
    {
        _ctx = ctx ?? throw new ArgumentNullException(nameof(ctx));
    }

    /// <summary>
    /// Ensures a swapchain exists for the given HWND with the requested dimensions.
    /// Called before BeginFrame.
    /// </summary>
    public void EnsureSwapchain(string key, IntPtr hwnd, int width, int height)
    {
        // A non-positive size or a null window handle is ignored, and any existing swapchain for
        // the key stays as it is.
        if (width <= 0 || height <= 0 || hwnd == IntPtr.Zero) return;
        if (_ctx.KhrSurface is null || _ctx.KhrWin32Surface is null || _ctx.KhrSwapchain is null)
        {
            Logger.Warn("VkSwapchainManager: KHR extensions not available, cannot create swapchain");
            return;
        }

        // An existing swapchain is never replaced in place. When the size, the window or
        // NeedsRecreate differ, it is only queued here; BeginFrame refuses it while it is queued.
        // After the flush destroys it, a later EnsureSwapchain call finds the key gone and creates
        // a new one.
        if (_swapchains.TryGetValue(key, out var existing))
        {
            // Nothing changed — keep the existing swapchain.
            if (existing.LastWidth == width && existing.LastHeight == height
                && existing.Hwnd == hwnd && !existing.NeedsRecreate)
                return;
            // Same window, recreated recently — throttle recreation while resizing.
            if (existing.Hwnd == hwnd && !ResizeRecreateDue(existing.CreatedAtTicks))
                return;

            // Destroy later; a new swapchain is created once the old one is gone.
            DeferDestroySwapchain(key);
            return;
        }

        try
        {
            // If creation throws, the key is not added, and the next call tries again.
            var newData = CreateSwapchainData(key, hwnd, width, height);
            _swapchains[key] = newData;
            // Drop a pending deferred destroy for this key so the fresh swapchain is kept.
            lock (_pendingDestroyLock) _pendingSwapchainDestroys.Remove(key);
            Logger.Debug("VkSwapchainManager: Created swapchain for '{Key}' ({W}x{H})", key, width, height);
        }
        catch (Exception ex)
        {
            Logger.Error(ex, "VkSwapchainManager: Failed to create swapchain for '{Key}'", key);
        }
    }

    /// <summary>
    /// Unknown keys are ignored. Before any handle is released, it drains the pending presents of
    /// every key, not only this one, and then waits for the device to go idle.
    /// </summary>
    public void Destroy(string key)
    {
        if (_swapchains.TryGetValue(key, out var data))
        {
            // Drain any in-flight previous-frame present before destroying old semaphores.
            WaitForPendingPresent();
            // Bounded WaitIdle: if the GPU does not go idle in time, destruction is deferred.
            if (!_ctx.WaitIdleWithTimeout(DestroyWaitIdleTimeoutMs))
            {
                // Re-queued, so the next ProcessDeferredSwapchainDestroys call, run from
                // FlushDeferredPresentsAsync, tries again. The entry stays in the map, but
                // BeginFrame refuses it while it is queued.
                Logger.Warn("VkSwapchainManager: Destroy('{Key}') — GPU не дождались, снос отложен до следующего флаша", key);
                DeferDestroySwapchain(key);
                return;
            }
            // Teardown order: the native swapchain objects, then the pre-command buffer, the map
            // entry, this key's bloom pipeline and settings, and last the timestamp pools. The
            // shared pipelines are kept.
            DestroySwapchainData(ref data);
            DestroyPreCommands(key, destroyNative: true);
            _swapchains.Remove(key);
            if (_bloomPipelines.TryGetValue(key, out var bloom))
            {
                bloom.Dispose();
                _bloomPipelines.Remove(key);
            }
            _perKeyBloomSettings.Remove(key);
            _bloomAppliedMidFrame.Remove(key);
            DestroyViewportZones(key);
            Logger.Debug("VkSwapchainManager: Destroyed swapchain for '{Key}'", key);
        }
    }

    /// <summary>
    /// deviceIdle: the caller has already waited for the device to go idle.
    /// </summary>
    public void DestroyAll(bool deviceIdle = false)
    {
        // Presents are drained before the idle wait, so their semaphores are no longer in use when
        // they are destroyed.
        WaitForPendingPresent();
        // With deviceIdle true the wait is skipped and the device is taken to be idle.
        var settled = deviceIdle || _ctx.WaitIdleWithTimeout(DestroyWaitIdleTimeoutMs);
        if (!settled)
            Logger.Warn("VkSwapchainManager: DestroyAll — GPU не дождались, нативные объекты свопчейнов оставлены устройству");
        if (settled)
        {
            foreach (var kv in _swapchains)
            {
                // Copied to a local because a foreach iteration variable cannot be passed by ref.
                // DestroySwapchainData zeroes only this copy, and the map is cleared right after.
                var data = kv.Value;
                DestroySwapchainData(ref data);
            }
        }
        // The managed bookkeeping is cleared whether or not the GPU settled. The flag only decides
        // whether the helpers below destroy the native handles.
        _swapchains.Clear();
        DestroyAllPreCommands(settled);
        DestroyAllViewportZones(settled);

        // WaitIdle timed out — the GPU may still use the shared pipelines, so
        // only the references are dropped; the objects are left to the device.
        if (!settled)
        {
            _quadPipeline = null;
            _colorQuadPipeline = null;
            _texturedQuadPipeline = null;
            _texturedQuadPipelineKeepAlpha = null;
            _mappingChannelsPipeline = null;
            _linePipeline = null;
            _textPipeline = null;
            _fixtureQuadPipeline = null;
            _fixtureTextPipeline = null;
            _selectionOutlinePipeline = null;
            _bloomPipelines.Clear();
            _perKeyBloomSettings.Clear();
            _bloomAppliedMidFrame.Clear();
            // Clearing the flag makes the next BeginFrame rebuild the shared pipelines against
            // that frame's render pass.
            _pipelinesCreated = false;
            return;
        }
        else
        {
            _quadPipeline?.Dispose();
            _quadPipeline = null;
            _colorQuadPipeline?.Dispose();
            _colorQuadPipeline = null;
            _texturedQuadPipeline?.Dispose();
            _texturedQuadPipeline = null;
            _texturedQuadPipelineKeepAlpha?.Dispose();
            _texturedQuadPipelineKeepAlpha = null;
            _mappingChannelsPipeline?.Dispose();
            _mappingChannelsPipeline = null;
            _linePipeline?.Dispose();
            _linePipeline = null;
            _textPipeline?.Dispose();
            _textPipeline = null;
            _fixtureQuadPipeline?.Dispose();
            _fixtureQuadPipeline = null;
            _fixtureTextPipeline?.Dispose();
            _fixtureTextPipeline = null;
            _selectionOutlinePipeline?.Dispose();
            _selectionOutlinePipeline = null;
            foreach (var b in _bloomPipelines.Values)
                b.Dispose();
            _bloomPipelines.Clear();
            _perKeyBloomSettings.Clear();
            _bloomAppliedMidFrame.Clear();
            // As in the unsettled branch, the next BeginFrame rebuilds the shared pipelines.
            _pipelinesCreated = false;
        }
        Logger.Debug("VkSwapchainManager: Destroyed all swapchains");
    }

    /// <summary>
    /// Begins rendering into a swapchain image.
    /// Returns ActiveFrame with command buffer and extent, or null if no frame available.
    /// </summary>
    internal FrameInfo? BeginFrame(string key, float clearR, float clearG, float clearB, float clearA)
        => BeginFrame(key, clearR, clearG, clearB, clearA, fenceTimeoutNs: 5_000_000);

    /// <param name="fenceTimeoutNs">
    /// Timeout for vkWaitForFences on the in-flight fence; the frame is skipped when it expires.
    /// </param>
    internal unsafe FrameInfo? BeginFrame(string key, float clearR, float clearG, float clearB, float clearA,
        ulong fenceTimeoutNs)
    {
        // A lost device, an unknown key or a key queued for deferred destroy gives no frame.
        // Callers treat null as "skip this frame".
        if (_ctx.IsDeviceLost) return null;
        if (!_swapchains.TryGetValue(key, out var data)) return null;
        // Свопчейн уже в очереди на отложенный снос — не рендерим в него кадр.
        lock (_pendingDestroyLock)
            if (_pendingSwapchainDestroys.Contains(key)) return null;

        var presentSw = Stopwatch.StartNew();
        // Only this key's previous present is drained. The time spent is recorded as
        // LastWaitPresentMs even if the frame is skipped later.
        WaitForPendingPresent(key);
        presentSw.Stop();
        _lastWaitPresentMs[key] = presentSw.Elapsed.TotalMilliseconds;

        // The swapchain may be gone after draining the pending present.
        if (!_swapchains.TryGetValue(key, out data)) return null;

        // data now holds the copy read after the drain. SwapchainData is a struct, so any field
        // changed later in this method must be written back with _swapchains[key] = data to last.
        var api = _ctx.Api;
        var device = _ctx.Device;
        var khrSwapchain = _ctx.KhrSwapchain;

        var fence = data.InFlightFence;
        // The wait id only links the START and DONE debug log lines.
        var fenceWaitId = VkContext.NextWaitId();
        Logger.Debug("[VK WAIT ] #{Id} Swapchain key={Key} thread={Tid} fence=0x{Fence:X} START",
            fenceWaitId, key, Environment.CurrentManagedThreadId, fence.Handle);
        var fenceSw = Stopwatch.StartNew();
        // Waits for this swapchain's previous submit, which EndFrame signals through QueueSubmit.
        // The short overload uses 5,000,000 ns, that is 5 ms, before giving up.
        var fenceResult = api.WaitForFences(device, 1, &fence, true, fenceTimeoutNs);
        fenceSw.Stop();
        var waitFenceMs = fenceSw.Elapsed.TotalMilliseconds;
        Logger.Debug("[VK WAIT ] #{Id} Swapchain key={Key} DONE elapsed={El:F1}ms result={Result}",
            fenceWaitId, key, waitFenceMs, fenceResult);

        // NotReady is handled like Timeout. The fence is left untouched, so the next BeginFrame
        // waits on the same submission again.
        if (fenceResult == Result.Timeout || fenceResult == Result.NotReady)
        {
            // GPU still busy. Skip this frame, don't reset fence.
            data.SkippedFrames++;
            // SkippedFrames keeps counting across skips. Only the first three skips are logged,
            // and the counter is reset only at the first successful present after creation.
            if (data.SkippedFrames <= 3)
                Logger.Debug("VkSwapchainManager: Fence timeout for '{Key}' (skip #{N})", key, data.SkippedFrames);
            _swapchains[key] = data;
            NoteFrameSkipped(key, gpuBusy: true, _lastWaitPresentMs[key] + waitFenceMs);
            return null;
        }

        // Acquire next image
        ulong acquireTimeoutNs = data.ConsecutiveAcquireSkips >= 3 ? 20_000_000UL : 0UL;
        // Acquire normally polls with a zero timeout. After three consecutive acquire timeouts it
        // waits up to 20,000,000 ns (20 ms): attempts 1 to 3 poll, and the fourth may block for 20
        // ms. A successful acquire resets the count.
        var imageIndex = 0u;
        var acquireSw = Stopwatch.StartNew();
        // The acquire signals ImageAvailableSemaphore, and EndFrame's submit waits on it before
        // color output. No fence is passed to the acquire.
        var acquireResult = khrSwapchain.AcquireNextImage(device, data.Swapchain,
            acquireTimeoutNs, data.ImageAvailableSemaphore, default(Fence), &imageIndex);
        _lastAcquireImageMs[key] = acquireSw.Elapsed.TotalMilliseconds;

        // Counted as a no-image skip. The wait charged to it is the present drain plus the fence
        // wait plus the acquire time.
        if (acquireResult == Result.Timeout || acquireResult == Result.NotReady)
        {
            data.SkippedFrames++;
            data.ConsecutiveAcquireSkips++;
            if (data.SkippedFrames <= 3)
                Logger.Debug("VkSwapchainManager: AcquireNextImage timeout for '{Key}' (skip #{N})", key, data.SkippedFrames);
            _swapchains[key] = data;
            NoteFrameSkipped(key, gpuBusy: false, _lastWaitPresentMs[key] + waitFenceMs + _lastAcquireImageMs[key]);
            return null;
        }

        // Out-of-date, suboptimal and surface-lost results only flag the swapchain for recreation,
        // and no frame is drawn now. EnsureSwapchain queues the destroy on its next call.
        // ConsecutiveAcquireSkips is left as it is.
        if (acquireResult == Result.ErrorOutOfDateKhr ||
            acquireResult == Result.SuboptimalKhr ||
            acquireResult == Result.ErrorSurfaceLostKhr)
        {
            data.NeedsRecreate = true;
            _swapchains[key] = data;
            return null;
        }

        // Any other failure is logged, and the frame is dropped without changing the stored state.
        if (acquireResult != Result.Success)
        {
            Logger.Warn("VkSwapchainManager: AcquireNextImage failed for '{Key}': {Result}", key, acquireResult);
            return null;
        }

        // Reset only the fence now that we know the frame will be drawn.
        // Resetting before AcquireNextImage left the fence unsignaled when acquire
        // returned a timeout/skip.
        api.ResetFences(device, 1, &fence);
        NoteFrameDrawn(key);
        // Writes back only when the counter actually changes, which spares a dictionary store on
        // the common path.
        if (data.ConsecutiveAcquireSkips != 0)
        {
            data.ConsecutiveAcquireSkips = 0;
            _swapchains[key] = data;
        }

        // Begin command buffer
        var cmd = data.CommandBuffer;
        // The per-swapchain buffer is reused every frame. The fence wait above has succeeded, so
        // its previous submission has finished before the reset.
        api.ResetCommandBuffer(cmd, 0);
        var beginInfo = new CommandBufferBeginInfo
        {
            SType = StructureType.CommandBufferBeginInfo,
            Flags = CommandBufferUsageFlags.OneTimeSubmitBit,
        };
        api.BeginCommandBuffer(cmd, &beginInfo);
        // A pre-command buffer left Recording by a frame that never reached EndFrame is marked
        // idle, so BeginActiveFramePreCommands resets it and begins it again.
        ResetPreCommandsState(key);
        // Collects the previous frame's timings and records the query pool reset at the top of the
        // buffer. Vulkan requires vkCmdResetQueryPool to be outside a render pass instance.
        ViewportZonesOnFrameBegin(key, cmd);

        // Clears a mid-frame bloom flag left behind by a frame that never ended.
        _bloomAppliedMidFrame.Remove(key);
        // When no settings are stored for the key, the default BloomSettings value is used.
        if (!_perKeyBloomSettings.TryGetValue(key, out var cachedBloom))
            cachedBloom = default;

        // Begin render pass
        var swapClearAlpha = cachedBloom.IsActive ? 0f : clearA;
        // When bloom is active, the color attachment is cleared with alpha 0 instead of clearA.
        // Entry 0 is the color clear, and entry 1 clears depth to 1.0 and stencil to 0.
        var clearValues = stackalloc ClearValue[2];
        clearValues[0] = new ClearValue { Color = new(clearR, clearG, clearB, swapClearAlpha) };
        clearValues[1] = new ClearValue { DepthStencil = new(1.0f, 0) };

        // Uses the clearing render pass and the framebuffer that matches the acquired image.
        // Callers that must keep the contents in a second pass use LoadRenderPass from FrameInfo.
        var rpInfo = new RenderPassBeginInfo
        {
            SType = StructureType.RenderPassBeginInfo,
            RenderPass = data.RenderPass,
            Framebuffer = data.Framebuffers[imageIndex],
            RenderArea = new() { Offset = new Offset2D(0, 0), Extent = data.Extent },
            ClearValueCount = 2,
            PClearValues = clearValues,
        };

        _ctx.NotifyRenderPassBegin(cmd);
        api.CmdBeginRenderPass(cmd, &rpInfo, SubpassContents.Inline);
        _ctx.SetCheckpoint(cmd, $"Swapchain '{key}' RenderPass BEGIN (img={imageIndex})");

        // Set dynamic viewport and scissor
        var viewport = new Viewport
        {
            X = 0, Y = 0,
            Width = data.Extent.Width, Height = data.Extent.Height,
            MinDepth = 0f, MaxDepth = 1f,
        };
        api.CmdSetViewport(cmd, 0, 1, &viewport);
        var scissor = new Rect2D { Offset = new Offset2D(0, 0), Extent = data.Extent };
        api.CmdSetScissor(cmd, 0, 1, &scissor);

        // The first frame on any swapchain builds the shared pipelines against this swapchain's
        // render pass and extent. Later swapchains reuse them.
        EnsurePipelines(data.RenderPass, data.Extent);

        // Per-swapchain line pipeline targets the swapchain's own render pass.
        if (data.LinePipeline == null)
        {
            try
            {
                // Built the first time each swapchain begins a frame. If creation throws, the
                // field goes back to null and the next BeginFrame tries again. A pipeline that is
                // invalid but did not throw is kept and only logged.
                data.LinePipeline = new VkLinePipeline(_ctx);
                data.LinePipeline.Create(data.RenderPass, hasDepth: true);
                if (!data.LinePipeline.IsValid)
                    Logger.Warn("VkSwapchainManager: Per-swapchain line pipeline invalid for '{Key}'", key);
                _swapchains[key] = data;
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "VkSwapchainManager: Failed to create per-swapchain line pipeline for '{Key}'", key);
                data.LinePipeline?.Dispose();
                data.LinePipeline = null;
                _swapchains[key] = data;
            }
        }

        // Save previous frame context for nesting
        if (_activeFrameKey != null)
            _activeFrameStack.Push((_activeFrameKey, _activeImageIndex));

        // From here until the matching EndFrame this key is the active frame, so marks, mid-frame
        // bloom and pre-commands refer to it.
        _activeFrameKey = key;
        _activeImageIndex = imageIndex;

        // Stash fence-wait time for EndFrame.
        _pendingFenceWaitMs[key] = waitFenceMs;

        // The framebuffer index equals the acquired image index. The caller records into
        // CommandBuffer between this call and EndFrame.
        return new FrameInfo
        {
            CommandBuffer = cmd,
            Extent = data.Extent,
            RenderPass = data.RenderPass,
            LinePipeline = data.LinePipeline,
            Framebuffer = data.Framebuffers[imageIndex],
            LoadRenderPass = data.LoadRenderPass,
        };
    }

    /// <summary>
    /// Handles that BeginFrame hands to the caller. All of them belong to the swapchain entry and
    /// are released by DestroySwapchainData.
    /// </summary>
    internal struct FrameInfo
    {
        public CommandBuffer CommandBuffer;
        public Extent2D Extent;
        public RenderPass RenderPass;
        public VkLinePipeline LinePipeline;
        public Framebuffer Framebuffer;

        /// <summary>
        /// Load-op render pass variant — for callers that start a second render pass
        /// over the same framebuffer and must keep the color attachment instead of
        /// clearing it. See <see cref="SwapchainData.LoadRenderPass"/>.
        /// </summary>
        public RenderPass LoadRenderPass;
    }

    /// <summary>
    /// True when bloom is active for the current frame's swapchain.
    /// </summary>
    internal bool BloomPendingForActiveFrame
    {
        get
        {
            var key = _activeFrameKey;
            if (key == null) return false;
            if (!_swapchains.TryGetValue(key, out var data)) return false;
            _perKeyBloomSettings.TryGetValue(key, out var settings);
            // The same test TryRecordBloom makes before recording, applied to the innermost open
            // frame.
            return settings.IsActive && data.SupportsTransferSrc;
        }
    }

    /// <summary>
    /// Record the bloom pass into the active swapchain frame's command buffer.
    /// Returns true when bloom was recorded; <see cref="EndFrame"/> then skips its
    /// own bloom step.
    /// </summary>
    internal bool RecordBloomForActiveFrame()
    {
        var key = _activeFrameKey;
        if (key == null) return false;
        if (!_swapchains.TryGetValue(key, out var data)) return false;
        if (!TryRecordBloom(key, data, _activeImageIndex)) return false;
        _bloomAppliedMidFrame.Add(key);
        return true;
    }

    /// <summary>
    /// Creates the key's bloom pipeline on first use, then calls EnsureResources on every call with
    /// the current format, extent and SafeResolutionDivider. It records into the swapchain's own
    /// command buffer, using the acquired image and its view. Exceptions are logged and returned as
    /// false, so a failure only drops bloom for that frame.
    /// </summary>
    bool TryRecordBloom(string key, SwapchainData data, uint imageIndex)
    {
        _perKeyBloomSettings.TryGetValue(key, out var settings);
        if (!settings.IsActive || !data.SupportsTransferSrc)
            return false;
        try
        {
            if (!_bloomPipelines.TryGetValue(key, out var bloomPipeline))
            {
                bloomPipeline = new VkBloomPipeline(_ctx) { IsInteractiveView = true };
                _bloomPipelines[key] = bloomPipeline;
            }
            bloomPipeline.EnsureResources(data.Format, data.Extent.Width, data.Extent.Height,
                settings.SafeResolutionDivider);

            // If the pipeline is still invalid after EnsureResources, nothing is recorded.
            if (!bloomPipeline.IsValid) return false;

            bloomPipeline.RecordBloom(
                data.CommandBuffer,
                data.Images[imageIndex],
                data.ImageViews[imageIndex],
                data.Extent,
                in settings);
            return true;
        }
        catch (Exception ex)
        {
            Logger.Error(ex, "VkSwapchainManager: Bloom processing failed for '{Key}'", key);
            return false;
        }
    }

    /// <summary>
    /// A key that is not the innermost open frame is ignored completely, so EndFrame calls must
    /// mirror the order of the BeginFrame calls.
    /// </summary>
    public unsafe void EndFrame(string key)
    {
        if (_ctx.IsDeviceLost) return;

        if (_activeFrameKey != key) return; // mismatched frame key — safety guard

        if (!_swapchains.TryGetValue(key, out var data)) return;

        // Snapshot the image index before the active frame is popped.
        var imageIndex = _activeImageIndex;

        // Restores the outer frame, if there is one, before recording. From here on, the method
        // works only from the local key and imageIndex.
        if (_activeFrameStack.Count > 0)
        {
            var popped = _activeFrameStack.Pop();
            _activeFrameKey = popped.Key;
            _activeImageIndex = popped.ImageIndex;
        }
        else
        {
            _activeFrameKey = null;
        }

        var api = _ctx.Api;
        var cmd = data.CommandBuffer;

        _ctx.SetCheckpoint(cmd, $"Swapchain '{key}' RenderPass END");
        // Bloom, unless it was already recorded mid-frame, and the end timestamp are recorded
        // after the render pass ends, into the same command buffer.
        api.CmdEndRenderPass(cmd);
        _ctx.NotifyRenderPassEnd(cmd);
        _ctx.InsertDiagRenderPassBarrier(cmd, $"Swapchain '{key}'");

        if (_bloomAppliedMidFrame.Remove(key))
        {
            // bloom already recorded by RecordBloomForActiveFrame
        }
        else
        {
            TryRecordBloom(key, data, imageIndex);
        }

        // Writes the frame-end timestamp into slot 1 just before the buffer is closed.
        ViewportZonesOnFrameEnd(key, cmd);
        api.EndCommandBuffer(cmd);

        // QueueSubmit
        var imageAvailableSemaphore = data.ImageAvailableSemaphore;
        var renderFinishedSemaphore = data.RenderFinishedSemaphore;
        // The submit waits on the image-available semaphore only at the color-attachment-output
        // stage. It signals the render-finished semaphore for the present and the in-flight fence
        // for the next BeginFrame.
        var waitStages = PipelineStageFlags.ColorAttachmentOutputBit;

        {
            // Pre-frame commands go into the same submit, ahead of the frame's own buffer.
            var cbs = stackalloc CommandBuffer[2];
            var cbCount = 0u;
            // At most two buffers are submitted. The pre-command buffer, if one was recorded this
            // frame, runs first, then the frame's own buffer.
            var pre = TakePreCommandsForSubmit(key);
            if (pre.Handle != 0)
                cbs[cbCount++] = pre;
            cbs[cbCount++] = cmd;

            var submitInfo = new SubmitInfo
            {
                SType = StructureType.SubmitInfo,
                WaitSemaphoreCount = 1,
                PWaitSemaphores = &imageAvailableSemaphore,
                PWaitDstStageMask = &waitStages,
                CommandBufferCount = cbCount,
                PCommandBuffers = cbs,
                SignalSemaphoreCount = 1,
                PSignalSemaphores = &renderFinishedSemaphore,
            };

            var submitSw = Stopwatch.StartNew();
            Result submitResult;
            // Queue access must be externally synchronized.
            lock (_ctx.QueueLock)
                submitResult = api.QueueSubmit(_ctx.PresentQueue, 1, &submitInfo, data.InFlightFence);
            var submitMs = submitSw.Elapsed.TotalMilliseconds;

            Logger.Debug("[VK SUBMIT] #{Id} Swapchain key={Key} thread={Tid} fence=0x{Fence:X} cb=0x{Cb:X} queue=Present result={Result}",
                VkContext.NextSubmitId(), key, Environment.CurrentManagedThreadId,
                data.InFlightFence.Handle, cmd.Handle, submitResult);
            if (submitMs > 100)
                Logger.Warn("VkSwapchainManager.EndFrame: QueueSubmit SLOW {Elapsed:F1}ms for '{Key}'", submitMs, key);

            // On failure no present is queued. Device loss is also reported to the context.
            if (submitResult != Result.Success)
            {
                Logger.Warn("VkSwapchainManager: QueueSubmit failed for '{Key}': {Result}", key, submitResult);
                if (submitResult == Result.ErrorDeviceLost) _ctx.NoteDeviceLostOnSubmit($"Swapchain '{key}'");
                return;
            }

            // Consume the fence-wait time we stashed in BeginFrame.
            _pendingFenceWaitMs.TryGetValue(key, out var waitFenceMs);
            // If no wait time was stashed for the key, the value is 0 ms.
            _pendingFenceWaitMs.Remove(key);

            // Defer QueuePresent until FlushDeferredPresentsAsync; one entry per key.
            for (int di = 0; di < _deferredPresents.Count; di++)
            {
                // If this key already has a queued present, the new one is not added, so there is
                // a single entry per key until the next flush.
                if (_deferredPresents[di].Key == key) return;
            }
            // The entry carries the render-finished semaphore that the present waits on. It also
            // carries the submit and fence-wait times that are later reported through
            // LastEndFrameTimings.
            _deferredPresents.Add((key, data.Swapchain, imageIndex, renderFinishedSemaphore,
                submitMs, waitFenceMs));
        }
    }

    /// <summary>
    /// Duration of the most recently completed async QueuePresent.
    /// </summary>
    public double LastAsyncPresentMs { get; private set; }

    /// <summary>
    /// Order matters: the previous presents finish first, then the queued destroys run, then new
    /// presents start. As a result, no swapchain is destroyed while a present on it is still
    /// running.
    /// </summary>
    public void FlushDeferredPresentsAsync()
    {
        // With a lost device, the queued presents are dropped, and neither the drains nor the
        // destroys run.
        if (_ctx.IsDeviceLost) { _deferredPresents.Clear(); return; }

        // Drain any present still in flight from the PREVIOUS frame BEFORE scheduling new ones.
        if (_pendingPresentTasks.Count > 0)
        {
            // The keys are copied because DrainPendingPresent removes them from the dictionary
            // being enumerated.
            foreach (var oldKey in new List<string>(_pendingPresentTasks.Keys))
                DrainPendingPresent(oldKey);
        }

        // Destroy deferred swapchains now that their presents have completed.
        ProcessDeferredSwapchainDestroys();

        if (_deferredPresents.Count == 0) return;

        foreach (var entry in _deferredPresents)
        {
            // Skip presents whose swapchain was destroyed above.
            if (!_swapchains.TryGetValue(entry.Key, out var live) || live.Swapchain.Handle != entry.Swapchain.Handle)
                continue;
            // Entries reaching here still match the live swapchain handle, so a key recreated
            // since EndFrame does not present its old handle.
            _pendingPresentEntriesByKey[entry.Key] = entry;
            // Copied to a local for the lambda. The task runs QueuePresent on a thread-pool
            // worker, and its result is processed later by DrainPendingPresent during the next
            // flush, BeginFrame or destroy.
            var local = entry;
            _pendingPresentTasks[entry.Key] = Task.Run<(double presentMs, Result result)>(() =>
                ExecuteQueuePresentSingle(local));
        }
        _deferredPresents.Clear();
    }

    /// <summary>
    /// Per-swapchain QueuePresent executed on a thread-pool worker.
    /// </summary>
    unsafe (double presentMs, Result result) ExecuteQueuePresentSingle(
        (string Key, SwapchainKHR Swapchain, uint ImageIndex, Semaphore RenderFinishedSemaphore,
         double fenceSubmitMs, double waitFenceMs) entry)
    {
        // Runs on a worker thread and touches only the copied entry, the context and QueueLock.
        // PResults is null, so the returned result is the overall result for the one swapchain.
        var swap = entry.Swapchain;
        var imageIndex = entry.ImageIndex;
        var semaphore = entry.RenderFinishedSemaphore;
        var presentInfo = new PresentInfoKHR
        {
            SType = StructureType.PresentInfoKhr,
            WaitSemaphoreCount = 1,
            PWaitSemaphores = &semaphore,
            SwapchainCount = 1,
            PSwapchains = &swap,
            PImageIndices = &imageIndex,
            PResults = null
        };
        // Measure ONLY the QueuePresent call; the stopwatch starts before the queue lock.
        var presentSw = Stopwatch.StartNew();
        Result presentResult;
        lock (_ctx.QueueLock)
            presentResult = _ctx.KhrSwapchain!.QueuePresent(_ctx.PresentQueue, &presentInfo);
        // The elapsed time is returned together with the result instead of being stored. The
        // dictionary updates are left to ProcessPresentResultSingle on the draining thread.
        return (presentSw.Elapsed.TotalMilliseconds, presentResult);
    }

    void DrainPendingPresent(string key)
    {
        if (!_pendingPresentTasks.TryGetValue(key, out var task)) return;
        // Both dictionaries lose the key before blocking on the task, so a faulted task is handled
        // only once.
        _pendingPresentTasks.Remove(key);

        _pendingPresentEntriesByKey.TryGetValue(key, out var entry);
        _pendingPresentEntriesByKey.Remove(key);

        try
        {
            // Result blocks until the worker finishes. A failure arrives as an AggregateException,
            // is logged with its inner exception, and skips result processing.
            var (presentMs, result) = task.Result;
            ProcessPresentResultSingle(entry, presentMs, result);
        }
        catch (AggregateException ae)
        {
            Logger.Error(ae.InnerException ?? ae, "VkSwapchainManager: Pending async present failed for '{Key}'", key);
        }
    }

    /// <summary>
    /// Records the timings first. Out-of-date, suboptimal and surface-lost results then flag the
    /// swapchain for recreation, if it still exists.
    /// </summary>
    void ProcessPresentResultSingle(
        (string Key, SwapchainKHR Swapchain, uint ImageIndex, Semaphore RenderFinishedSemaphore,
         double fenceSubmitMs, double waitFenceMs) entry,
        double presentMs, Result result)
    {
        LastAsyncPresentMs = presentMs;
        _lastEndFrameTimings[entry.Key] = (presentMs, entry.waitFenceMs, entry.fenceSubmitMs);
        if (result == Result.ErrorOutOfDateKhr ||
            result == Result.SuboptimalKhr ||
            result == Result.ErrorSurfaceLostKhr)
        {
            if (_swapchains.TryGetValue(entry.Key, out var d))
            {
                d.NeedsRecreate = true;
                _swapchains[entry.Key] = d;
            }
        }
        else if (result == Result.Success)
        {
            // Only the first successful present after creation is logged and clears SkippedFrames.
            // Later successes change nothing.
            if (_swapchains.TryGetValue(entry.Key, out var d) && !d.FirstPresentLogged)
            {
                d.FirstPresentLogged = true;
                d.SkippedFrames = 0;
                _swapchains[entry.Key] = d;
                Logger.Info("VkSwapchainManager: First present for '{Key}' (image #{Idx}, mode={Mode})",
                    entry.Key, entry.ImageIndex, d.PresentMode);
            }
        }
        else
        {
            Logger.Warn("VkSwapchainManager: QueuePresent failed for '{Key}': {Result}", entry.Key, result);
        }

        // A present taking more than 100 ms is warned about whatever its result.
        if (presentMs > 100)
            Logger.Warn("VkSwapchainManager: Async QueuePresent SLOW {Elapsed:F1}ms (key={Key})", presentMs, entry.Key);
    }

    /// <summary>
    /// Drain all in-flight async QueuePresent tasks; blocks until they complete.
    /// </summary>
    public void WaitForPendingPresent()
    {
        // Drains every key in turn, and each drain blocks on its own task.
        if (_pendingPresentTasks.Count == 0) return;
        foreach (var key in new List<string>(_pendingPresentTasks.Keys))
            DrainPendingPresent(key);
    }
    public void WaitForPendingPresent(string key) => DrainPendingPresent(key);

    void NoteFrameDrawn(string key)
    {
        // A key not yet tracked starts from a zeroed struct. The copy has to be stored back.
        _frameSkipStats.TryGetValue(key, out var stats);
        stats.Drawn++;
        _frameSkipStats[key] = stats;
    }

    /// <summary>
    /// waitedMs is the time spent before giving up. For example, a 0.2 ms present wait plus a 5 ms
    /// fence timeout adds 5.2 ms to SkipWaitMs.
    /// </summary>
    void NoteFrameSkipped(string key, bool gpuBusy, double waitedMs)
    {
        _frameSkipStats.TryGetValue(key, out var stats);
        if (gpuBusy) stats.GpuBusySkips++; else stats.NoImageSkips++;
        stats.SkipWaitMs += waitedMs;
        _frameSkipStats[key] = stats;
    }

    /// <summary>Starts a benchmark window: per-viewport bench accumulators are reset.</summary>
    public void BeginBenchWindow()
    {
        // The accumulators are zeroed under the lock before the flag is raised, so only frames
        // collected after this call count toward the new window.
        lock (_viewportZonesLock)
        {
            foreach (var st in _viewportZones.Values)
            {
                st.BenchFrames = 0;
                st.BenchFrameMs = 0;
                st.BenchAcc.Clear();
            }
            _benchWindow = true;
        }
    }

    /// <summary>Ends the benchmark window and returns the per-viewport accumulated timings.</summary>
    public List<(string Key, int Frames, double FrameMs, List<(string Pass, double Ms)>)> EndBenchWindow()
    {
        var list = new List<(string, int, double, List<(string, double)>)>();
        lock (_viewportZonesLock)
        {
            // The flag drops first. Viewports with no bench frames are left out, and each viewport
            // that is included has its bench totals reset.
            _benchWindow = false;
            foreach (var kv in _viewportZones)
            {
                var st = kv.Value;
                if (st.BenchFrames <= 0)
                    continue;
                var map = new List<(string, double)>(st.BenchAcc.Count);
                foreach (var kvp in st.BenchAcc)
                    map.Add((kvp.Key, kvp.Value));
                list.Add((kv.Key, st.BenchFrames, st.BenchFrameMs, map));
                st.BenchFrames = 0;
                st.BenchFrameMs = 0;
                st.BenchAcc.Clear();
            }
        }
        return list;
    }

    /// <summary>
    /// Nothing is measured when the timestamp mask is zero, after an earlier pool failure, for a
    /// null buffer, or on a lost device.
    /// </summary>
    private unsafe void ViewportZonesOnFrameBegin(string key, CommandBuffer cmd)
    {
        var mask = _ctx.GpuTimestampMask;
        if (mask == 0 || _viewportZonesFailed || cmd.Handle == 0 || _ctx.IsDeviceLost)
            return;
        ViewportZoneState st;
        lock (_viewportZonesLock)
        {
            if (!_viewportZones.TryGetValue(key, out st))
            {
                // The main pool is created the first time this key has a frame measured.
                var poolInfo = new QueryPoolCreateInfo
                {
                    SType = StructureType.QueryPoolCreateInfo,
                    QueryType = QueryType.Timestamp,
                    QueryCount = ViewportZoneQueries,
                };
                QueryPool pool;
                if (_ctx.Api.CreateQueryPool(_ctx.Device, &poolInfo, null, &pool) != Result.Success)
                {
                    _viewportZonesFailed = true;
                    Logger.Warn("VkSwapchainManager: GPU viewport timings — CreateQueryPool failed, замер выключен");
                    return;
                }
                st = new ViewportZoneState { Pool = pool };
                _viewportZones[key] = st;
            }
            // Reads the previous frame's results from this pool before the reset recorded below
            // overwrites them. The fence wait in BeginFrame has already completed that frame's
            // submission.
            CollectViewportZones(st, mask);
            st.Probe.SyncRun(MeshCostProbe.Generation);
            // The probe picks which mesh-cost part this frame measures. FramePartActive is filled
            // in at frame end.
            st.FramePart = st.Probe.NextFrame(MeshCostProbe.Enabled, MeshCostProbe.CurrentEveryFrames);
            st.FramePartActive = false;
        }
        MeshCostProbe.Open(st.FramePart, key);
        st.Marks.Clear();
        st.PreMarks.Clear();
        st.PreUsed = 0;
        // Slots 0 and 1 are reserved, so labelled marks start at 2. EndSlot stays uint.MaxValue
        // until frame end writes slot 1, and that tells CollectViewportZones whether the frame was
        // closed.
        st.Used = 2;
        st.EndSlot = uint.MaxValue;
        st.Cmd = cmd;
        st.Open = true;
        // Resets all 64 slots in the command stream, then writes the start timestamp into slot 0
        // at bottom-of-pipe.
        _ctx.Api.CmdResetQueryPool(cmd, st.Pool, 0, ViewportZoneQueries);
        _ctx.Api.CmdWriteTimestamp(cmd, PipelineStageFlags.BottomOfPipeBit, st.Pool, 0);
    }

    private void ViewportZonesOnFrameEnd(string key, CommandBuffer cmd)
    {
        // The probe is closed even when the key has no zone state, which keeps Open and Close
        // paired.
        var partActive = MeshCostProbe.Close();
        if (!_viewportZones.TryGetValue(key, out var st) || !st.Open)
            return;
        st.Open = false;
        st.FramePartActive = partActive;
        // If the buffer is not the one opened at frame begin, no end stamp is written and EndSlot
        // stays unset, so the next collect discards the frame.
        if (cmd.Handle != st.Cmd.Handle)
            return;
        _ctx.Api.CmdWriteTimestamp(cmd, PipelineStageFlags.BottomOfPipeBit, st.Pool, 1);
        st.EndSlot = 1;
    }

    /// <summary>
    /// Writes a labelled timestamp into the active frame's zone query pool.
    /// </summary>
    internal void MarkActiveFrame(CommandBuffer cmd, string label)
    {
        // Silently does nothing when no frame is open, zone timing is off for the key, the buffer
        // is not the frame's own, or all 64 slots are used.
        var key = _activeFrameKey;
        if (key == null || cmd.Handle == 0)
            return;
        if (!_viewportZones.TryGetValue(key, out var st) || !st.Open)
            return;
        // Only on the swapchain frame's own command buffer.
        if (st.Cmd.Handle != cmd.Handle)
            return;
        if (st.Used >= ViewportZoneQueries)
            return;
        // Slots are handed out in order: the first mark of a frame gets slot 2, the next slot 3,
        // and so on.
        var slot = st.Used++;
        _ctx.Api.CmdWriteTimestamp(cmd, PipelineStageFlags.BottomOfPipeBit, st.Pool, slot);
        st.Marks.Add((label ?? "?", slot));
    }

    internal void MarkActiveFrameBoundary(CommandBuffer cmd)
    {
        MarkActiveFrame(cmd, BoundaryLabel);
    }

    private unsafe void CollectViewportZones(ViewportZoneState st, ulong mask)
    {
        // No end timestamp recorded for the previous frame.
        if (st.EndSlot == uint.MaxValue)
        {
            st.Probe.Report(st.FramePart, false, null);
            return;
        }
        var used = st.Used;
        // Each slot gives two 64-bit words, the value and an availability flag, hence the 16-byte
        // stride and a size of used × 16. For example, Used = 5 reads 80 bytes into r[0..9].
        var r = stackalloc ulong[(int)ViewportZoneQueries * 2]; // (value, available) per slot
        var res = _ctx.Api.GetQueryPoolResults(_ctx.Device, st.Pool, 0, used, used * 2 * 8,
            r, 16, QueryResultFlags.Result64Bit | QueryResultFlags.ResultWithAvailabilityBit);
        // EndSlot is reset right away, so the same results are never collected twice.
        st.EndSlot = uint.MaxValue;
        var nsPerTick = _ctx.GpuTimestampPeriodNs;
        // The frame time needs both slot 0 and slot 1 to be available. NotReady is accepted
        // because availability is checked per slot. Any other outcome gives -1, and the frame is
        // dropped.
        var frameMs = res == Result.Success || res == Result.NotReady
            ? (r[1] != 0 && r[3] != 0 ? GpuZoneMath.DeltaMs(r[0], r[2], mask, nsPerTick) : -1)
            : -1;
        if (frameMs < 0)
        {
            st.Probe.Report(st.FramePart, false, null);
            return;
        }
        // Each mark keeps its own availability flag. ViewportZoneMath.Passes uses these marks,
        // together with the frame start r[0], to produce per-label pass times.
        var marks = new List<(string Label, ulong Value, bool Available)>(st.Marks.Count);
        foreach (var (label, slot) in st.Marks)
            marks.Add((label, r[slot * 2], r[slot * 2 + 1] != 0));
        var passes = ViewportZoneMath.Passes(r[0], marks, mask, nsPerTick);
        // The pre-frame zones run in the buffer submitted ahead of the frame, so their time is
        // added both to the pass list and to the frame total.
        var preMs = CollectPreFrameZones(st, mask, nsPerTick, passes);
        frameMs += preMs;
        var measuredMs = 0d;
        var sawMeasured = false;
        // Passes whose label is in MeshCostProbe.MeasuredLabels are summed for the probe. Every
        // pass also feeds the consumable total, the bench total while a window is open, and a
        // value smoothed with factor 0.15.
        foreach (var (label, ms) in passes)
        {
            if (Array.IndexOf(MeshCostProbe.MeasuredLabels, label) >= 0)
            {
                measuredMs += ms;
                sawMeasured = true;
            }

            st.Acc[label] = st.Acc.TryGetValue(label, out var acc) ? acc + ms : ms;
            if (_benchWindow)
                st.BenchAcc[label] = st.BenchAcc.TryGetValue(label, out var ba) ? ba + ms : ms;
            st.SmoothPass[label] = LightingDebugView.Smooth(st.SmoothPass.TryGetValue(label, out var sp) ? sp : 0, ms, 0.15);
        }
        st.Probe.Report(st.FramePart, st.FramePartActive, sawMeasured ? measuredMs : null);

        // Frames and FrameMs are cleared by ConsumeViewportGpuTimings. TotalFrames and
        // TotalFrameMs are not reset by any consume method and serve TryGetSceneGpuTotals.
        st.Frames++;
        st.FrameMs += frameMs;
        if (_benchWindow)
        {
            st.BenchFrames++;
            st.BenchFrameMs += frameMs;
        }

        st.SmoothFrameMs = LightingDebugView.Smooth(st.SmoothFrameMs, frameMs, 0.15);
        st.TotalFrames++;
        st.TotalFrameMs += frameMs;
        var now = Environment.TickCount64;
        // An epoch change zeroes the guard average and discards the current sample. The next
        // sample, or one arriving more than 2000 ms after the last collect, reseeds it, and later
        // ones are smoothed. After a restart, successive collects leave GuardSamples at 0, 1, 2
        // and 3, so the fourth reaches GuardMinSamples.
        var epoch = Interlocked.Read(ref _guardEpoch);
        if (st.GuardEpoch != epoch)
        {
            st.GuardEpoch = epoch;
            st.GuardSamples = 0;
            st.GuardFrameMs = 0;
        }
        else if (now - st.LastCollectMs > GuardFreshMs || st.GuardSamples == 0)
        {
            st.GuardFrameMs = frameMs;
            st.GuardSamples = 1;
        }
        else
        {
            st.GuardFrameMs = LightingDebugView.Smooth(st.GuardFrameMs, frameMs, 0.15);
            st.GuardSamples++;
        }
        st.LastCollectMs = now;
    }

    /// <summary>Restarts the guard measurement on all viewports.</summary>
    public void RestartGuardMeasure() => Interlocked.Increment(ref _guardEpoch);

    /// <summary>
    /// Heaviest fresh guard frame time among viewports that draw meshes.
    /// </summary>
    public bool TryGetHeaviestSceneFrameMs(out double frameMs)
    {
        frameMs = 0;
        var now = Environment.TickCount64;
        lock (_viewportZonesLock)
        {
            foreach (var kv in _viewportZones)
            {
                var st = kv.Value;
                // A viewport counts only with a positive guard average, at least 3 samples, a
                // collect within the last 2000 ms and a pass labelled "меши". The method returns
                // false when none qualifies.
                if (st.GuardFrameMs <= 0 || st.GuardSamples < GuardMinSamples
                    || now - st.LastCollectMs > GuardFreshMs)
                    continue;
                if (!st.SmoothPass.ContainsKey("меши"))
                    continue;
                if (st.GuardFrameMs > frameMs)
                    frameMs = st.GuardFrameMs;
            }
        }
        return frameMs > 0;
    }

    /// <summary>Total frames and GPU time of the viewport with the most frames that draws meshes.</summary>
    public bool TryGetSceneGpuTotals(out long frames, out double totalMs)
    {
        frames = 0;
        totalMs = 0;
        var found = false;
        lock (_viewportZonesLock)
        {
            foreach (var kv in _viewportZones)
            {
                var st = kv.Value;
                // The strict comparison keeps the first viewport found on a tie. Because the count
                // starts at 0, a viewport needs at least one frame to be chosen.
                if (st.TotalFrames <= frames || !st.SmoothPass.ContainsKey("меши"))
                    continue;
                frames = st.TotalFrames;
                totalMs = st.TotalFrameMs;
                found = true;
            }
        }
        return found;
    }

    /// <summary>
    /// Returns and resets the per-viewport accumulated GPU zone timings.
    /// </summary>
    public List<(string Key, int Frames, double FrameMs, List<(string Pass, double Ms)>)> ConsumeViewportGpuTimings()
    {
        var list = new List<(string, int, double, List<(string, double)>)>();
        lock (_viewportZonesLock)
        {
            foreach (var kv in _viewportZones)
            {
                var st = kv.Value;
                // Viewports with no frames since the last consume are left out. Those included are
                // reset, so each frame is reported once.
                if (st.Frames <= 0)
                    continue;
                var map = new List<(string, double)>(st.Acc.Count);
                foreach (var kvp in st.Acc)
                    map.Add((kvp.Key, kvp.Value));
                list.Add((kv.Key, st.Frames, st.FrameMs, map));
                st.Frames = 0;
                st.FrameMs = 0;
                st.Acc.Clear();
            }
        }
        return list;
    }

    /// <summary>Mesh cost probe summaries per viewport.</summary>
    public List<(string Key, string Summary, int ImageCount)> CollectMeshCostResults()
    {
        var list = new List<(string, string, int)>();
        lock (_viewportZonesLock)
        {
            foreach (var kv in _viewportZones)
            {
                var probe = kv.Value.Probe;
                // Viewports whose probe never saw a measured pass, or that give no summary, are
                // left out.
                if (!probe.SawMeasured)
                    continue;
                var summary = probe.FormatSummary();
                if (summary != null)
                    list.Add((kv.Key, summary, probe.SampleCount));
            }
        }
        return list;
    }

    /// <summary>Median mesh cost and baseline mean per part, per viewport.</summary>
    public List<(string Key, Dictionary<MeshCostPart, (double Median, double BaselineMean)>)>
        CollectMeshCostMedians()
    {
        var list = new List<(string, Dictionary<MeshCostPart, (double, double)>)>();
        lock (_viewportZonesLock)
        {
            foreach (var kv in _viewportZones)
            {
                var probe = kv.Value.Probe;
                if (!probe.SawMeasured)
                    continue;
                var map = new Dictionary<MeshCostPart, (double, double)>();
                foreach (var part in MeshCostProbe.Parts)
                {
                    var med = probe.MedianCost(part);
                    // Parts whose median is NaN are left out of that viewport's map.
                    if (!double.IsNaN(med))
                        map[part] = (med, probe.MeanBaseline(part));
                }

                list.Add((kv.Key, map));
            }
        }
        return list;
    }

    /// <summary>
    /// Latest smoothed frame and pass GPU times for a viewport.
    /// </summary>
    public bool TryGetViewportGpuLatest(string key, string pass, out double frameMs, out double passMs)
    {
        frameMs = 0;
        passMs = 0;
        if (key == null)
            return false;
        lock (_viewportZonesLock)
        {
            // Returns false until the first smoothed frame time exists. A null or unknown pass
            // still returns true, with passMs 0.
            if (!_viewportZones.TryGetValue(key, out var st) || st.SmoothFrameMs <= 0)
                return false;
            frameMs = st.SmoothFrameMs;
            if (pass != null && st.SmoothPass.TryGetValue(pass, out var pm))
                passMs = pm;
            return true;
        }
    }

    /// <summary>
    /// Mutable per-key record. Because it is a class, changes made through a local reference update
    /// the stored state, unlike SwapchainData.
    /// </summary>
    private sealed class ViewportZoneState
    {
        public QueryPool Pool;
        /// <summary>
        /// Next free slot in Pool. It is 2 at frame begin.
        /// </summary>
        public uint Used;
        public bool Open;
        public CommandBuffer Cmd;
        public int Frames;
        public double FrameMs;
        public double SmoothFrameMs;
        public long TotalFrames;
        public double TotalFrameMs;
        public long LastCollectMs;
        public double GuardFrameMs;
        public int GuardSamples;
        public long GuardEpoch;
        /// <summary>
        /// Slot of the end timestamp written for the last frame, or uint.MaxValue when that frame
        /// has no usable end stamp.
        /// </summary>
        public uint EndSlot = uint.MaxValue;
        public readonly Dictionary<string, double> Acc = new();
        public readonly Dictionary<string, double> SmoothPass = new();

        public readonly MeshCostProbeSeries Probe = new();

        public MeshCostPart FramePart;
        public bool FramePartActive;

        public int BenchFrames;
        public double BenchFrameMs;
        public readonly Dictionary<string, double> BenchAcc = new();

        // Zones recorded in the pre-frame command buffer use a separate query pool.
        public Silk.NET.Vulkan.QueryPool PrePool;
        /// <summary>
        /// Next free slot in PrePool. It moves in steps of 2 because each zone takes a start/end
        /// pair.
        /// </summary>
        public uint PreUsed;
        public readonly List<(string Label, uint Slot)> Marks = new();
        public readonly List<(string Label, uint Start, uint End)> PreMarks = new();
    }

    /// <summary>
    /// Pre-frame command buffer of a swapchain.
    /// </summary>
    private sealed class PreCommands
    {
        public CommandBuffer Buffer;
        public bool Recording;
    }

    /// <summary>
    /// Value type: a copy taken from _swapchains must be written back after any field change.
    /// </summary>
    private struct SwapchainData
    {
        public SurfaceKHR Surface;
        public SwapchainKHR Swapchain;
        public Image[] Images;
        public ImageView[] ImageViews;
        public Format Format;
        public Extent2D Extent;
        public RenderPass RenderPass;
        public RenderPass LoadRenderPass;
        public Framebuffer[] Framebuffers;
        public CommandBuffer CommandBuffer;
        public Semaphore ImageAvailableSemaphore;
        public Semaphore RenderFinishedSemaphore;
        public Fence InFlightFence;
        public int LastWidth;
        public int LastHeight;
        public nint Hwnd;
        public bool NeedsRecreate;
        /// <summary>
        /// Stopwatch timestamp that ResizeRecreateDue compares against the resize interval.
        /// </summary>
        public long CreatedAtTicks;
        public int SkippedFrames;
        /// <summary>
        /// Acquire timeouts in a row. At 3 or more, BeginFrame switches from polling to a 20 ms
        /// acquire wait.
        /// </summary>
        public int ConsecutiveAcquireSkips;
        public bool FirstPresentLogged;
        public PresentModeKHR PresentMode;
        /// <summary>
        /// Gates both bloom and TryGetActiveFrameImages.
        /// </summary>
        public bool SupportsTransferSrc;
        public Image DepthImage;
        public DeviceMemory DepthImageMemory;
        public ImageView DepthImageView;
        public VkLinePipeline LinePipeline;
    }

    /// <summary>
    /// Begins (or continues) recording the active frame's pre-command buffer, which
    /// EndFrame submits just ahead of the frame's own command buffer.
    /// </summary>
    internal unsafe CommandBuffer BeginActiveFramePreCommands()
    {
        // Within one frame, repeated calls return the same buffer while it is recording. Across
        // frames, the buffer is allocated once from the shared pool and then reset and begun
        // again. Any failure returns a null handle, so callers must check Handle.
        var key = _activeFrameKey;
        if (key == null || _ctx.IsDeviceLost) return default;
        if (!_swapchains.TryGetValue(key, out var data)) return default;
        if (!_preCommands.TryGetValue(key, out var pre))
            _preCommands[key] = pre = new PreCommands();
        if (pre.Recording) return pre.Buffer;
        var api = _ctx.Api;
        if (pre.Buffer.Handle == 0)
        {
            // The shared command pool is accessed under QueueLock.
            lock (_ctx.QueueLock)
            {
                var allocInfo = new CommandBufferAllocateInfo
                {
                    SType = StructureType.CommandBufferAllocateInfo,
                    CommandPool = _ctx.CommandPool,
                    Level = CommandBufferLevel.Primary,
                    CommandBufferCount = 1,
                };
                // On allocation failure nothing is stored, and the next call tries again.
                if (api.AllocateCommandBuffers(_ctx.Device, &allocInfo, out var buffer) != Result.Success)
                    return default;
                pre.Buffer = buffer;
            }
        }
        else
            api.ResetCommandBuffer(pre.Buffer, 0);
        var beginInfo = new CommandBufferBeginInfo
        {
            SType = StructureType.CommandBufferBeginInfo,
            Flags = CommandBufferUsageFlags.OneTimeSubmitBit,
        };
        // A failed begin leaves Recording false, so EndFrame submits without a pre buffer.
        if (api.BeginCommandBuffer(pre.Buffer, &beginInfo) != Result.Success)
            return default;
        pre.Recording = true;
        return pre.Buffer;
    }

    CommandBuffer TakePreCommandsForSubmit(string key)
    {
        if (!_preCommands.TryGetValue(key, out var pre) || !pre.Recording)
            return default;
        // Recording is cleared before the buffer is ended. If EndCommandBuffer fails, the frame is
        // submitted on its own.
        pre.Recording = false;
        return _ctx.Api.EndCommandBuffer(pre.Buffer) == Result.Success ? pre.Buffer : default;
    }

    void ResetPreCommandsState(string key)
    {
        if (_preCommands.TryGetValue(key, out var pre))
            pre.Recording = false;
    }

    unsafe void DestroyPreCommands(string key, bool destroyNative)
    {
        if (!_preCommands.Remove(key, out var pre))
            return;
        // With destroyNative false, the entry is only dropped and the buffer stays with the pool.
        if (!destroyNative || pre.Buffer.Handle == 0)
            return;
        var cmdBuf = pre.Buffer;
        lock (_ctx.QueueLock)
            _ctx.Api.FreeCommandBuffers(_ctx.Device, _ctx.CommandPool, 1, &cmdBuf);
    }

    void DestroyAllPreCommands(bool destroyNative)
    {
        foreach (var key in new List<string>(_preCommands.Keys))
            DestroyPreCommands(key, destroyNative);
    }

    /// <summary>
    /// Writes the start timestamp of a pre-frame zone; returns its slot or uint.MaxValue.
    /// </summary>
    internal unsafe uint BeginPreFrameZone(CommandBuffer pre)
    {
        var mask = _ctx.GpuTimestampMask;
        var key = _activeFrameKey;
        // Needs timing to be enabled, an open frame, pre being the key's currently recording
        // pre-command buffer, and an open zone state. Otherwise it returns uint.MaxValue, which
        // EndPreFrameZone ignores.
        if (mask == 0 || _viewportZonesFailed || key == null || pre.Handle == 0 || _ctx.IsDeviceLost)
            return uint.MaxValue;
        if (!_preCommands.TryGetValue(key, out var preCommands) || !preCommands.Recording
            || preCommands.Buffer.Handle != pre.Handle)
            return uint.MaxValue;
        if (!_viewportZones.TryGetValue(key, out var st) || !st.Open)
            return uint.MaxValue;
        // Created the first time it is needed. A creation failure here only turns off pre-frame
        // zones; it does not set _viewportZonesFailed.
        if (st.PrePool.Handle == 0)
        {
            var poolInfo = new QueryPoolCreateInfo
            {
                SType = StructureType.QueryPoolCreateInfo,
                QueryType = QueryType.Timestamp,
                QueryCount = PreZoneQueries,
            };
            QueryPool pool;
            if (_ctx.Api.CreateQueryPool(_ctx.Device, &poolInfo, null, &pool) != Result.Success)
                return uint.MaxValue;
            lock (_viewportZonesLock)
                st.PrePool = pool;
        }
        // Checks room for a pair. With 16 slots, PreUsed = 14 passes because 16 is not > 16,
        // giving slots 14 and 15. After that PreUsed = 16, and further zones are refused.
        if (st.PreUsed + 2 > PreZoneQueries)
            return uint.MaxValue;
        // The first zone of a frame resets the whole pre pool inside the pre buffer, before any of
        // its timestamps are written.
        if (st.PreUsed == 0)
            _ctx.Api.CmdResetQueryPool(pre, st.PrePool, 0, PreZoneQueries);
        var slot = st.PreUsed;
        st.PreUsed += 2;
        _ctx.Api.CmdWriteTimestamp(pre, PipelineStageFlags.BottomOfPipeBit, st.PrePool, slot);
        return slot;
    }

    /// <summary>
    /// Writes the end timestamp of a pre-frame zone started by <see cref="BeginPreFrameZone"/>.
    /// </summary>
    internal void EndPreFrameZone(CommandBuffer pre, uint startSlot, string label)
    {
        if (startSlot == uint.MaxValue || pre.Handle == 0)
            return;
        var key = _activeFrameKey;
        if (key == null || !_viewportZones.TryGetValue(key, out var st) || !st.Open || st.PrePool.Handle == 0)
            return;
        // The end slot must belong to a pair reserved this frame. BeginPreFrameZone adds 2 to
        // PreUsed, so a valid start satisfies startSlot + 1 < PreUsed.
        if (startSlot + 1 >= st.PreUsed)
            return;
        _ctx.Api.CmdWriteTimestamp(pre, PipelineStageFlags.BottomOfPipeBit, st.PrePool, startSlot + 1);
        // Only completed pairs are recorded, so a zone that was begun but never ended contributes
        // nothing.
        st.PreMarks.Add((label ?? "?", startSlot, startSlot + 1));
    }

    private unsafe double CollectPreFrameZones(ViewportZoneState st, ulong mask, double nsPerTick,
        List<(string Pass, double Ms)> passes)
    {
        // There is nothing to read when no zone was closed or the pre pool does not exist.
        if (st.PreMarks.Count == 0 || st.PrePool.Handle == 0)
            return 0;
        var used = st.PreUsed;
        if (used == 0)
            return 0;
        var r = stackalloc ulong[(int)PreZoneQueries * 2];
        var res = _ctx.Api.GetQueryPoolResults(_ctx.Device, st.PrePool, 0, used, used * 2 * 8,
            r, 16, QueryResultFlags.Result64Bit | QueryResultFlags.ResultWithAvailabilityBit);
        if (res != Result.Success && res != Result.NotReady)
            return 0;
        var total = 0d;
        foreach (var (label, start, end) in st.PreMarks)
        {
            // Skips zones whose start or end stamp is unavailable, or whose delta comes back
            // negative.
            if (r[start * 2 + 1] == 0 || r[end * 2 + 1] == 0)
                continue;
            var ms = GpuZoneMath.DeltaMs(r[start * 2], r[end * 2], mask, nsPerTick);
            if (ms < 0)
                continue;
            total += ms;
            // AddPass merges a label that repeats across zones, or that already came from the main
            // marks, into one entry.
            AddPass(passes, label, ms);
        }
        return total;
    }

    internal static void AddPass(List<(string Pass, double Ms)> passes, string label, double ms)
    {
        // Finds the label by linear search. Adding 0.4 ms under a label that already holds 1.1 ms
        // leaves one entry of 1.5 ms.
        var index = passes.FindIndex(p => p.Pass == label);
        if (index >= 0)
        {
            passes[index] = (label, passes[index].Ms + ms);
            return;
        }
        passes.Add((label, ms));
    }

    private unsafe void DestroyViewportZones(string key)
    {
        lock (_viewportZonesLock)
        {
            // Destroys both native pools. In Destroy this runs only after the device idle wait has
            // succeeded.
            if (!_viewportZones.Remove(key, out var state))
                return;
            if (state.Pool.Handle != 0)
                _ctx.Api.DestroyQueryPool(_ctx.Device, state.Pool, null);
            if (state.PrePool.Handle != 0)
                _ctx.Api.DestroyQueryPool(_ctx.Device, state.PrePool, null);
        }
    }

    private unsafe void DestroyAllViewportZones(bool destroyNative)
    {
        lock (_viewportZonesLock)
        {
            // If the GPU did not settle, the states are dropped but their pools are left to the
            // device.
            if (destroyNative)
            {
                foreach (var state in _viewportZones.Values)
                {
                    if (state.Pool.Handle != 0)
                        _ctx.Api.DestroyQueryPool(_ctx.Device, state.Pool, null);
                    if (state.PrePool.Handle != 0)
                        _ctx.Api.DestroyQueryPool(_ctx.Device, state.PrePool, null);
                }
            }
            _viewportZones.Clear();
        }
    }

    /// <summary>
    /// Releases the native objects of one swapchain and skips null handles, so it also works on
    /// data that was only partly created. At the end it zeroes the caller's struct through ref.
    /// </summary>
    private unsafe void DestroySwapchainData(ref SwapchainData data)
    {
        var api = _ctx.Api;
        var device = _ctx.Device;

        // Per-swapchain line pipeline (per-swapchain VkRenderPass).
        data.LinePipeline?.Dispose();
        // Next, every bloom pipeline has its swapchain framebuffers invalidated, not only this
        // key's, because the loop covers all entries.
        data.LinePipeline = null;

        // Bloom pipelines reference the swapchain's framebuffer views.
        foreach (var bloom in _bloomPipelines.Values)
            bloom.InvalidateSwapchainFramebuffers();
        if (data.InFlightFence.Handle != 0)
            api.DestroyFence(device, data.InFlightFence, null);
        if (data.RenderFinishedSemaphore.Handle != 0)
            api.DestroySemaphore(device, data.RenderFinishedSemaphore, null);
        if (data.ImageAvailableSemaphore.Handle != 0)
            api.DestroySemaphore(device, data.ImageAvailableSemaphore, null);

        // The command buffer goes back to the shared pool under QueueLock, the same lock taken for
        // every other pool access here.
        if (data.CommandBuffer.Handle != default)
        {
            var cmd = data.CommandBuffer;
            lock (_ctx.QueueLock)
                api.FreeCommandBuffers(device, _ctx.CommandPool, 1, &cmd);
        }

        // Framebuffers are destroyed before the render passes and image views they reference.
        if (data.Framebuffers != null)
        {
            foreach (var fb in data.Framebuffers)
                if (fb.Handle != 0) api.DestroyFramebuffer(device, fb, null);
        }

        if (data.DepthImageView.Handle != 0)
            api.DestroyImageView(device, data.DepthImageView, null);
        if (data.DepthImage.Handle != 0)
        {
            // The untrack calls keep the context's tracking in step with the destroyed depth image
            // and its memory.
            _ctx.UntrackBinding(data.DepthImage.Handle);
            api.DestroyImage(device, data.DepthImage, null);
        }
        if (data.DepthImageMemory.Handle != 0)
        {
            _ctx.UntrackLiveMemory(data.DepthImageMemory.Handle);
            api.FreeMemory(device, data.DepthImageMemory, null);
        }

        // The recipes are unregistered before the render pass handles are destroyed.
        _ctx.UnregisterRenderPassRecipe(data.RenderPass);
        _ctx.UnregisterRenderPassRecipe(data.LoadRenderPass);

        if (data.RenderPass.Handle != 0)
            api.DestroyRenderPass(device, data.RenderPass, null);
        if (data.LoadRenderPass.Handle != 0)
            api.DestroyRenderPass(device, data.LoadRenderPass, null);

        if (data.ImageViews != null)
        {
            foreach (var iv in data.ImageViews)
                if (iv.Handle != 0) api.DestroyImageView(device, iv, null);
        }

        // The swapchain is destroyed before the surface it was created on. The swapchain images
        // belong to the swapchain and are not destroyed one by one.
        if (data.Swapchain.Handle != 0)
            _ctx.KhrSwapchain!.DestroySwapchain(device, data.Swapchain, null);
        if (data.Surface.Handle != 0)
            _ctx.KhrSurface!.DestroySurface(_ctx.Instance, data.Surface, null);

        data = default;
    }

    /// <summary>
    /// Shared pipelines. Each one is null until the first BeginFrame builds it, and stays null if
    /// its creation threw.
    /// </summary>
    internal VkColorQuadPipeline? ColorQuadPipeline => _colorQuadPipeline;
    internal VkTexturedQuadPipeline? TexturedQuadPipeline => _texturedQuadPipeline;
    internal VkTexturedQuadPipeline? TexturedQuadPipelineKeepAlpha => _texturedQuadPipelineKeepAlpha;
    internal VkMappingChannelsPipeline? MappingChannelsPipeline => _mappingChannelsPipeline;
    internal VkLinePipeline? LinePipeline => _linePipeline;
    internal VkTextPipeline? TextPipeline => _textPipeline;
    internal VkFixtureQuadPipeline? FixtureQuadPipeline => _fixtureQuadPipeline;
    internal VkFixtureTextPipeline? FixtureTextPipeline => _fixtureTextPipeline;
    internal VkSelectionOutlinePipeline? SelectionOutlinePipeline => _selectionOutlinePipeline;

    /// <summary>Shared FXAA post-pass pipeline.</summary>
    internal VkFxaaPipeline? FxaaPipeline => _fxaaPipeline;

    // Shared, device-level pipelines.
    VkFullscreenQuadPipeline? _quadPipeline;
    VkColorQuadPipeline? _colorQuadPipeline;
    VkTexturedQuadPipeline? _texturedQuadPipeline;
    VkTexturedQuadPipeline? _texturedQuadPipelineKeepAlpha;
    VkMappingChannelsPipeline? _mappingChannelsPipeline;
    VkLinePipeline? _linePipeline;
    VkTextPipeline? _textPipeline;
    VkFixtureQuadPipeline? _fixtureQuadPipeline;
    VkFixtureTextPipeline? _fixtureTextPipeline;
    VkSelectionOutlinePipeline? _selectionOutlinePipeline;
    VkFxaaPipeline? _fxaaPipeline;
    /// <summary>
    /// Set by EnsurePipelines on its first run and cleared by DestroyAll.
    /// </summary>
    bool _pipelinesCreated;

    void EnsurePipelines(RenderPass renderPass, Extent2D extent)
    {
        if (_pipelinesCreated)
            return;

        // The flag is set before anything is created, so a pipeline that fails is not retried on
        // later frames. Only DestroyAll clearing the flag causes a rebuild.
        _pipelinesCreated = true;
        try
        {
            // Each pipeline is built in its own try block, so a failure leaves only that field
            // null and the rest are still created. All of them use the render pass passed in, and
            // only the fullscreen quad also takes the extent.
            _quadPipeline = new VkFullscreenQuadPipeline(_ctx);
            _quadPipeline.Create(renderPass, extent);
            if (!_quadPipeline.IsValid)
                Logger.Warn("VkSwapchainManager: Fullscreen quad pipeline invalid");
        }
        catch (Exception ex)
        {
            Logger.Error(ex, "VkSwapchainManager: Failed to create fullscreen quad pipeline");
            _quadPipeline?.Dispose();
            _quadPipeline = null!;
        }

        try
        {
            _colorQuadPipeline = new VkColorQuadPipeline(_ctx);
            _colorQuadPipeline.Create(renderPass);
            if (!_colorQuadPipeline.IsValid)
                Logger.Warn("VkSwapchainManager: Color quad pipeline invalid");
        }
        catch (Exception ex)
        {
            Logger.Error(ex, "VkSwapchainManager: Failed to create color quad pipeline");
            _colorQuadPipeline?.Dispose();
            _colorQuadPipeline = null!;
        }

        try
        {
            _texturedQuadPipeline = new VkTexturedQuadPipeline(_ctx);
            // The two textured quad variants differ only in the last Create argument; the
            // keep-alpha one passes true.
            _texturedQuadPipeline.Create(renderPass, false, false, false);
            if (!_texturedQuadPipeline.IsValid)
                Logger.Warn("VkSwapchainManager: Textured quad pipeline invalid");
        }
        catch (Exception ex)
        {
            Logger.Error(ex, "VkSwapchainManager: Failed to create textured quad pipeline");
            _texturedQuadPipeline?.Dispose();
            _texturedQuadPipeline = null!;
        }

        try
        {
            _texturedQuadPipelineKeepAlpha = new VkTexturedQuadPipeline(_ctx);
            _texturedQuadPipelineKeepAlpha.Create(renderPass, false, false, true);
            if (!_texturedQuadPipelineKeepAlpha.IsValid)
                Logger.Warn("VkSwapchainManager: Textured quad (keep-alpha) pipeline invalid");
        }
        catch (Exception ex)
        {
            Logger.Error(ex, "VkSwapchainManager: Failed to create textured quad (keep-alpha) pipeline");
            _texturedQuadPipelineKeepAlpha?.Dispose();
            _texturedQuadPipelineKeepAlpha = null!;
        }

        try
        {
            _mappingChannelsPipeline = new VkMappingChannelsPipeline(_ctx);
            _mappingChannelsPipeline.Create(renderPass);
            if (!_mappingChannelsPipeline.IsValid)
                Logger.Warn("VkSwapchainManager: Mapping channels pipeline invalid");
        }
        catch (Exception ex)
        {
            Logger.Error(ex, "VkSwapchainManager: Failed to create mapping channels pipeline");
            _mappingChannelsPipeline?.Dispose();
            _mappingChannelsPipeline = null!;
        }

        try
        {
            _linePipeline = new VkLinePipeline(_ctx);
            _linePipeline.Create(renderPass, hasDepth: true);
            if (!_linePipeline.IsValid)
                Logger.Warn("VkSwapchainManager: Line pipeline invalid");
        }
        catch (Exception ex)
        {
            Logger.Error(ex, "VkSwapchainManager: Failed to create line pipeline");
            _linePipeline?.Dispose();
            _linePipeline = null!;
        }

        try
        {
            _textPipeline = new VkTextPipeline(_ctx);
            _textPipeline.Create(renderPass, loadExisting: false);
            if (!_textPipeline.IsValid)
                Logger.Warn("VkSwapchainManager: Text pipeline invalid");
        }
        catch (Exception ex)
        {
            Logger.Error(ex, "VkSwapchainManager: Failed to create text pipeline");
            _textPipeline?.Dispose();
            _textPipeline = null!;
        }

        try
        {
            _fixtureQuadPipeline = new VkFixtureQuadPipeline(_ctx);
            _fixtureQuadPipeline.Create(renderPass);
            if (!_fixtureQuadPipeline.IsValid)
                Logger.Warn("VkSwapchainManager: Fixture quad pipeline invalid");
        }
        catch (Exception ex)
        {
            Logger.Error(ex, "VkSwapchainManager: Failed to create fixture quad pipeline");
            _fixtureQuadPipeline?.Dispose();
            _fixtureQuadPipeline = null!;
        }

        try
        {
            _fixtureTextPipeline = new VkFixtureTextPipeline(_ctx);
            _fixtureTextPipeline.Create(renderPass);
            if (!_fixtureTextPipeline.IsValid)
                Logger.Warn("VkSwapchainManager: Fixture text pipeline invalid");
        }
        catch (Exception ex)
        {
            Logger.Error(ex, "VkSwapchainManager: Failed to create fixture text pipeline");
            _fixtureTextPipeline?.Dispose();
            _fixtureTextPipeline = null!;
        }

        try
        {
            _selectionOutlinePipeline = new VkSelectionOutlinePipeline(_ctx);
            _selectionOutlinePipeline.Create(renderPass);
            if (!_selectionOutlinePipeline.IsValid)
                Logger.Warn("VkSwapchainManager: Selection outline pipeline invalid");
        }
        catch (Exception ex)
        {
            Logger.Error(ex, "VkSwapchainManager: Failed to create selection outline pipeline");
            _selectionOutlinePipeline?.Dispose();
            _selectionOutlinePipeline = null!;
        }

        try
        {
            _fxaaPipeline = new VkFxaaPipeline(_ctx);
            _fxaaPipeline.Create(renderPass);
            if (!_fxaaPipeline.IsValid)
                Logger.Warn("VkSwapchainManager: FXAA pipeline invalid");
        }
        catch (Exception ex)
        {
            Logger.Error(ex, "VkSwapchainManager: Failed to create FXAA pipeline");
            _fxaaPipeline?.Dispose();
            _fxaaPipeline = null!;
        }
    }
}
