/*
 * Manages the lifetime side of the Vulkan context. The constructor builds the instance, device,
 * pools and caches in dependency order, and Dispose tears them down with device children first and
 * the instance last. Objects released during a frame are not destroyed at once: the Defer* methods
 * queue them into _pendingBucket under _deferLock, and FlushPendingDestroys waits for the device
 * to go idle under QueueLock before rotating and flushing them. The descriptor-pool helpers take
 * _drainLock and then _deferLock so they can edit every bucket in one step. This lets a pool be
 * destroyed without leaving queued frees of its sets behind. NotifyImageViewDisposed and
 * NotifyTextureDisposed pass a released handle to the registered eviction callbacks, and
 * WaitIdleWithTimeout bounds the idle wait so that a hung GPU cannot block the caller forever.
 */
using System.Diagnostics;
using TorveRia.Common;
using TorveRia.Common.Graphics;
using TorveRia.Common.Graphics.Vertices;
using TorveRia.Common.Interfaces.Graphics;
using ValdeZa.Vulkan.VkBackend.GI;
using ValdeZa.Vulkan.VkBackend.RenderPasses;
using Silk.NET.Core;
using Silk.NET.Core.Native;
using Silk.NET.Vulkan;
using Silk.NET.Vulkan.Extensions.EXT;
using Silk.NET.Vulkan.Extensions.KHR;

namespace ValdeZa.Vulkan.VkBackend;

/// <summary>
/// Core Vulkan context: instance, physical/logical device, command pool, descriptor pool.
/// </summary>
public sealed partial class VkContext : IDisposable, IGpuZoneProfiler
{
    /// <summary>
    /// Регистрирует колбэк, который вызывается при dispose'е ImageView.
    /// Делегат получает Vulkan-хэндл освобождённого view.
    /// </summary>
    public void RegisterImageViewEviction(System.Action<ulong> callback)
    {
        // There is no duplicate check here, unlike RegisterTextureEviction, so registering the
        // same delegate twice makes each notification call it twice.
        lock (_imageViewEvictionLock) { _imageViewEvictionCallbacks.Add(callback); }
    }

    public void UnregisterImageViewEviction(System.Action<ulong> callback)
    {
        // List.Remove drops only the first matching delegate, so a delegate registered twice needs
        // two calls; removing an unknown delegate does nothing.
        lock (_imageViewEvictionLock) { _imageViewEvictionCallbacks.Remove(callback); }
    }

    // Колбэки вызываются по снимку списка, взятому под _imageViewEvictionLock;
    // исключение одного колбэка не прерывает остальные.
    internal void NotifyImageViewDisposed(ulong imageViewHandle)
    {
        // A zero handle is the Vulkan null handle and is not reported.
        if (imageViewHandle == 0) return;
        System.Action<ulong>[] snapshot;
        // Callbacks run on a copy taken under the lock, so a callback may register or unregister
        // delegates without changing the array being iterated.
        lock (_imageViewEvictionLock) { snapshot = _imageViewEvictionCallbacks.ToArray(); }
        foreach (var cb in snapshot)
        {
            try { cb(imageViewHandle); }
            catch (System.Exception ex)
            {
                TorveRia.Common.NLogHelper.Logger.Warn(ex,
                    "VkContext: ImageView eviction callback failed for handle {Handle}", imageViewHandle);
            }
        }
    }

    /// <summary>
    /// Регистрирует колбэк, который вызывается при <c>VkTexture.Dispose</c>. Делегат получает
    /// <c>DebugId</c> освобождённой текстуры. Повторная регистрация того же делегата игнорируется.
    /// </summary>
    public void RegisterTextureEviction(System.Action<int> callback)
    {
        lock (_textureEvictionLock)
        {
            // Contains uses delegate equality, so a new delegate instance for the same method and
            // target still counts as a duplicate.
            if (!_textureEvictionCallbacks.Contains(callback)) _textureEvictionCallbacks.Add(callback);
        }
    }

    public void UnregisterTextureEviction(System.Action<int> callback)
    {
        lock (_textureEvictionLock) { _textureEvictionCallbacks.Remove(callback); }
    }

    internal void NotifyTextureDisposed(int debugId)
    {
        // A DebugId of 0 is treated as no texture and skipped.
        if (debugId == 0) return;
        System.Action<int>[] snapshot;
        // This uses the same snapshot pattern as NotifyImageViewDisposed, so callbacks run outside
        // _textureEvictionLock.
        lock (_textureEvictionLock) { snapshot = _textureEvictionCallbacks.ToArray(); }
        foreach (var cb in snapshot)
        {
            try { cb(debugId); }
            catch (System.Exception ex)
            {
                TorveRia.Common.NLogHelper.Logger.Warn(ex,
                    "VkContext: Texture eviction callback failed for DebugId {Id}", debugId);
            }
        }
    }

    public KhrExternalMemoryWin32 KhrExternalMemoryWin32 => _khrExternalMemoryWin32;
    /// <summary>
    /// Расширения внешней памяти Win32 загружены и поддерживаются этим устройством.
    /// </summary>
    public bool ExternalMemoryWin32Supported => _externalMemoryWin32Supported;
    public Silk.NET.Vulkan.Vk Api => _vk;
    public Silk.NET.Vulkan.Instance Instance => _instance;
    public Silk.NET.Vulkan.PhysicalDevice PhysicalDevice => _physicalDevice;
    public Silk.NET.Vulkan.Device Device => _device;
    public Silk.NET.Vulkan.Queue GraphicsQueue => _graphicsQueue;
    public Silk.NET.Vulkan.Queue ComputeQueue => _computeQueue;
    public Silk.NET.Vulkan.Queue PresentQueue => _presentQueue;
    public Silk.NET.Vulkan.CommandPool CommandPool => _commandPool;
    public Silk.NET.Vulkan.DescriptorPool DescriptorPool => _descriptorPool;
    public uint GraphicsQueueFamily => _graphicsQueueFamily;
    public uint ComputeQueueFamily => _computeQueueFamily;
    public uint PresentQueueFamily => _presentQueueFamily;
    public Silk.NET.Vulkan.Extensions.KHR.KhrSurface KhrSurface => _khrSurface;
    public Silk.NET.Vulkan.Extensions.KHR.KhrWin32Surface KhrWin32Surface => _khrWin32Surface;
    public Silk.NET.Vulkan.Extensions.KHR.KhrSwapchain KhrSwapchain => _khrSwapchain;

    /// <summary>
    /// These command pools are keyed by a long; Dispose destroys them together through
    /// DestroyThreadCommandPools, before the main command pool and the device.
    /// </summary>
    private readonly System.Collections.Concurrent.ConcurrentDictionary<long, Silk.NET.Vulkan.CommandPool> _threadCommandPools = new();
    private readonly System.Collections.Concurrent.ConcurrentDictionary<IntPtr, Silk.NET.Vulkan.CommandPool> _adHocPools = new();

    /// <summary>
    /// The manager is created on first access and receives this context; Dispose calls DestroyAll
    /// on it only if it was ever created.
    /// </summary>
    public VkSwapchainManager SwapchainManager =>
        _swapchainManager ??= new VkSwapchainManager(this);

    public bool IsDeviceLost => _deviceLost;

    /// <summary>
    /// Clears the lost flag together with the GPU operation trace flag and the timestamp dump
    /// latch, so WaitIdleWithTimeout and FlushPendingDestroys touch the device again after
    /// recovery.
    /// </summary>
    public void ResetDeviceLost()
    {
        _deviceLost = false;
        _gpuOpTraceDumped = false;
        ResetTimestampDumpLatch();
    }

    /// <summary>
    /// Ждёт простоя устройства не дольше <paramref name="timeoutMs"/>. Возвращает false
    /// по тайм-ауту (устройство hung) либо если устройство потеряно.
    /// <para/>
    /// Если вызывающий поток уже держит <see cref="QueueLock"/>, ожидание идёт синхронно
    /// на этом потоке. Иначе оно выполняется в фоновой задаче, которая захватывает
    /// <see cref="QueueLock"/> в пределах оставшегося бюджета; по тайм-ауту задача
    /// помечается брошенной и не запускает <c>DeviceWaitIdle</c>, если ещё не начала.
    /// </summary>
    public bool WaitIdleWithTimeout(int timeoutMs)
    {
        // Returns at once, without calling into the driver, when the context is disposed or the
        // device is already known to be lost.
        if (_disposed || _deviceLost) return false;

        // The stopwatch covers both paths, so FinishWaitIdle reports the total time, including any
        // wait for a thread-pool thread and for QueueLock.
        var sw = Stopwatch.StartNew();
        // Момент, когда фоновый DeviceWaitIdle фактически стартовал (-1 пока нет).
        long startedAtMs = -1;

        // Monitor locks belong to a thread: if this thread already holds QueueLock, the background
        // task could never take it while the caller blocks in task.Wait, and every call would time
        // out. The wait is therefore made here directly and is not time-limited.
        if (Monitor.IsEntered(QueueLock))
        {
            Interlocked.Exchange(ref startedAtMs, 0);
            Result immediate;
            try { immediate = _vk.DeviceWaitIdle(_device); }
            catch (Exception ex)
            {
                NLogHelper.Logger.Error(ex, "WaitIdleWithTimeout: DeviceWaitIdle threw");
                immediate = Result.ErrorUnknown;
            }
            return FinishWaitIdle(immediate, sw);
        }

        int abandoned = 0; // Interlocked: выставляется при тайм-ауте вызывающей стороны.
        var task = Task.Run(() =>
        {
            bool taken = false;
            try
            {
                // The budget is whatever remains of timeoutMs once the task is scheduled; for
                // example, timeoutMs 1000 with a 300 ms pool delay leaves 700 ms for TryEnter.
                // Math.Max holds it at 0, because a negative timeout makes TryEnter throw, or wait
                // forever at exactly -1.
                var remaining = Math.Max(0, timeoutMs - (int)sw.ElapsedMilliseconds);
                Monitor.TryEnter(QueueLock, remaining, ref taken);
                // Checking abandoned after the lock is taken means a caller that has already given
                // up does not start a DeviceWaitIdle that nobody waits for.
                if (!taken || Volatile.Read(ref abandoned) != 0) return Result.Timeout;

                // Records when the real wait began, for the timeout log message.
                Interlocked.Exchange(ref startedAtMs, sw.ElapsedMilliseconds);
                return _vk.DeviceWaitIdle(_device);
            }
            catch (Exception ex)
            {
                NLogHelper.Logger.Error(ex, "WaitIdleWithTimeout: DeviceWaitIdle threw");
                return Result.ErrorUnknown;
            }
            finally
            {
                // The lock is released only if TryEnter succeeded, and it is released on the
                // task's own thread, which is the thread that took it.
                if (taken) Monitor.Exit(QueueLock);
            }
        });

        // task.Wait measures its own timeoutMs from here, so the caller waits about timeoutMs in
        // total; after a timeout the task keeps running and its result is dropped.
        if (!task.Wait(timeoutMs))
        {
            Interlocked.Exchange(ref abandoned, 1);
            // A value still at -1 means the task never reached DeviceWaitIdle, which the message
            // puts down to a busy thread pool.
            var started = Interlocked.Read(ref startedAtMs);
            NLogHelper.Logger.Warn(
                "WaitIdleWithTimeout: TIMEOUT after {Timeout}ms — GPU likely hung. Caller MUST abort GPU work. Background DeviceWaitIdle will complete when driver recovers (TDR) or returns ErrorDeviceLost. DeviceWaitIdle started: {Started}",
                timeoutMs, started < 0 ? "NO (thread pool busy)" : $"after {started}ms");
            return false;
        }

        return FinishWaitIdle(task.Result, sw);
    }

    /// <summary>
    /// Общий хвост ожидания idle'а: разбирает результат <c>DeviceWaitIdle</c>, обновляет
    /// <see cref="_deviceLost"/> и логирует медленные ожидания.
    /// </summary>
    private bool FinishWaitIdle(Result result, Stopwatch sw)
    {
        var elapsed = sw.Elapsed.TotalMilliseconds;
        // Device loss is sticky: _deviceLost stays set until ResetDeviceLost, and until then
        // WaitIdleWithTimeout and FlushPendingDestroys skip the device.
        if (result == Result.ErrorDeviceLost)
        {
            _deviceLost = true;
            NLogHelper.Logger.Error("WaitIdleWithTimeout: DeviceWaitIdle returned ErrorDeviceLost after {Elapsed:F1}ms", elapsed);
            return false;
        }
        // Any other non-success result, including Timeout when the lock could not be taken, counts
        // as failure but does not mark the device lost.
        if (result != Result.Success)
        {
            NLogHelper.Logger.Warn("WaitIdleWithTimeout: DeviceWaitIdle returned {Result} after {Elapsed:F1}ms", result, elapsed);
            return false;
        }

        // A slow wait still returns true; for example, 250.0 ms logs a SLOW warning and 150.0 ms
        // does not.
        if (elapsed > 200)
            NLogHelper.Logger.Warn("WaitIdleWithTimeout: SLOW {Elapsed:F1}ms", elapsed);
        return true;
    }

    public bool WideLinesSupported => _wideLinesSupported;
    public bool FillModeNonSolidSupported => _fillModeNonSolidSupported;

    /// <summary>
    /// True if a frame command buffer is currently being recorded.
    /// </summary>
    public bool IsFrameActive => _frameCmdActive;

    /// <summary>
    /// Monotonic frame counter.
    /// </summary>
    public long FrameCounter => _frameCounter;

    // Кеш mesh-буферов для VkSceneMeshExec — lazy-создание при первом обращении.
    internal VkSceneMeshBufferCache SceneMeshCache =>
        _sceneMeshCache ?? (_sceneMeshCache = new VkSceneMeshBufferCache(this));

    // Lazy-кеш инстанс-буферов, создаётся при первом обращении.
    internal VkLightInstanceBufferCache LightInstanceCache =>
        _lightInstanceCache ?? (_lightInstanceCache = new VkLightInstanceBufferCache(this));

    /// <summary>
    /// ID потока рендера кадра.
    /// </summary>
    public int FrameThreadId => _frameThreadId;

    public void NotifyAtlasRebuild()
    {
        // Stores the current frame number as the frame of the last atlas rebuild.
        _frameAtLastAtlasRebuild = _frameCounter;
    }

    /// <summary>Max supported image dimension (2D).</summary>
    public int MaxTextureSize => (int)_deviceProperties.Limits.MaxImageDimension2D;

    /// <summary>Требуемое устройством выравнивание смещений динамических uniform-буферов.</summary>
    public ulong MinUniformBufferOffsetAlignment => _deviceProperties.Limits.MinUniformBufferOffsetAlignment;

    /// <summary>
    /// Максимальный размер push constants, поддерживаемый устройством.
    /// </summary>
    public uint MaxPushConstantsSize => _deviceProperties.Limits.MaxPushConstantsSize;

    /// <summary>
    /// Максимально поддерживаемое число MSAA-семплов, не превышающее <paramref name="requested"/>:
    /// берётся пересечение <c>framebufferColor/DepthSampleCounts</c> устройства и проверяется
    /// убывающими степенями двойки (64..2). Минимум — без MSAA (1).
    /// </summary>
    public int SupportedSampleCount(int requested)
    {
        // Zero, negative values and 1 all mean no multisampling.
        if (requested <= 1) return 1;
        var limits = _deviceProperties.Limits;
        // The bitwise AND keeps only the counts that both color and depth attachments accept.
        var supported = limits.FramebufferColorSampleCounts & limits.FramebufferDepthSampleCounts;
        // Walks 64, 32, 16, 8, 4, 2 and returns the first supported count not above requested. For
        // example, requested 6 with support for 1, 2, 4 and 8 skips 8 and returns 4, so a count
        // that is not a power of two is rounded down.
        for (int s = 64; s >= 2; s >>= 1)
            if (s <= requested
                && (supported & VkEnumMapping.ToVkSampleCount(s)) != 0)
                return s;
        // Reached when no count from 2 up to requested is supported.
        return 1;
    }

    public Format DepthFormat { get; private set; }

    /// <summary>
    /// Aspect mask для <see cref="DepthFormat"/>: только Depth для D32_SFLOAT, иначе Depth+Stencil.
    /// </summary>
    public ImageAspectFlags DepthAspectFlags => DepthFormat == Format.D32Sfloat
        ? ImageAspectFlags.DepthBit
        : ImageAspectFlags.DepthBit | ImageAspectFlags.StencilBit;

    /// <summary>
    /// Поддерживает ли <see cref="DepthFormat"/> сэмплирование при optimal tiling
    /// (<c>VK_FORMAT_FEATURE_SAMPLED_IMAGE_BIT</c>). Результат кешируется.
    /// </summary>
    internal bool DepthFormatSampleable
    {
        get
        {
            // Queried once, on the first read; the cached value is not recomputed if DepthFormat
            // changes later, so DepthFormat must already be final at that point.
            if (_depthFormatSampleable < 0)
            {
                Api.GetPhysicalDeviceFormatProperties(PhysicalDevice, DepthFormat, out var props);
                _depthFormatSampleable = (props.OptimalTilingFeatures & FormatFeatureFlags.SampledImageBit) != 0 ? 1 : 0;
            }
            return _depthFormatSampleable == 1;
        }
    }
    /// <summary>
    /// Tri-state cache: -1 means not queried yet, 0 means not sampleable and 1 means sampleable.
    /// </summary>
    private int _depthFormatSampleable = -1;

    internal VkShaderModuleFactory ShaderModuleFactory { get; private set; } = null!;

    internal IVkShaderCompiler ShaderCompiler { get; } = new VkRuntimeShaderCompiler();

    private readonly List<CommandBuffer> _frameCmdBuffersToFree = new();
    private readonly List<CommandBuffer> _prevFrameCmdBuffersToFree = new();
    private long _submitRateLastLogTicks = Stopwatch.GetTimestamp();
    private readonly object _renderSurfaceLock = new();
    private readonly object _imageViewEvictionLock = new();
    private readonly List<System.Action<ulong>> _imageViewEvictionCallbacks = new();
    private readonly object _textureEvictionLock = new();
    private readonly List<System.Action<int>> _textureEvictionCallbacks = new();
    /// <summary>
    /// Public so other code can serialize queue use with this context; every DeviceWaitIdle in this
    /// file is issued while this lock is held.
    /// </summary>
    public readonly object QueueLock = new();
    private readonly Dictionary<string, (nint Handle, int Width, int Height)> _renderSurfaces = new();

    /// <summary>
    /// The Defer* methods write only to _pendingBucket; the descriptor-pool helpers also search
    /// _readyBucket and _destroyBucket.
    /// </summary>
    private DeferredBucket _pendingBucket = new();
    private DeferredBucket _readyBucket = new();
    private readonly object _deferLock = new();
    /// <summary>
    /// The helpers in this file always take _drainLock before _deferLock, and code taking them in
    /// the opposite order could deadlock against them.
    /// </summary>
    private readonly object _drainLock = new();
    private readonly object _textDiagLock = new();
    private readonly Stopwatch _qwiStopwatch = new();
    private readonly Dictionary<string, (int Count, double TotalMs)> _qwiCallers = new();
    private readonly List<string> _frameCommandLog = new();
    private readonly string[] _gpuOpTrace = new string[GpuOpTraceCapacity];
    private readonly object _gpuOpTraceLock = new();
    private readonly Stopwatch _descriptorLogStopwatch = Stopwatch.StartNew();
    private readonly System.Collections.Concurrent.ConcurrentDictionary<string, int> _descriptorCacheStats = new();
    private readonly List<GzRecord>[] _gzRecords = { new List<GzRecord>(), new List<GzRecord>() };
    private readonly Dictionary<nint, (string, uint)> _gzPendingDedicated = new();
    private readonly Dictionary<string, string> _gzDedicatedLabels = new();
    private readonly object _gzAccLock = new();
    private readonly Dictionary<string, (long, double)> _gzAcc = new();
    private readonly TorveRia.Common.Graphics.GpuHangWatch _hangWatch = new();
    private readonly System.Collections.Concurrent.ConcurrentDictionary<ulong, (string, ulong)> _liveDeviceMemory = new();
    private readonly System.Collections.Concurrent.ConcurrentDictionary<ulong, long> _recentlyFreedMemory = new();
    private readonly System.Collections.Concurrent.ConcurrentDictionary<ulong, BindingInfo> _resourceBindings = new();
    private readonly System.Collections.Concurrent.ConcurrentDictionary<ulong, string> _imageViewNames = new();
    private readonly Dictionary<string, nint> _checkpointMarkers = new();
    private readonly object _checkpointMarkersLock = new();
    private readonly object _pipelineCacheSaveLock = new();
    internal string PipelineCacheLoadMode { get; private set; } = "выключен";
    private ulong _asScratchOffsetAlignment = 256;
    private readonly System.Collections.Concurrent.ConcurrentDictionary<ulong, VkRenderPassRecipe> _renderPassRecipes = new();
    private readonly System.Collections.Concurrent.ConcurrentDictionary<ulong, long> _renderPassSerials = new();
    private readonly System.Collections.Concurrent.ConcurrentDictionary<ulong, SampleCountFlags> _renderPassSamples = new();
    private readonly object _poolLock = new();
    private readonly List<PooledStagingBuffer> _stagingAvailable = new();
    private readonly List<PooledStagingBuffer> _stagingInFlight = new();
    private readonly List<PooledStagingBuffer> _drawAvailable = new();
    private readonly List<PooledStagingBuffer> _drawInFlight = new();
    private readonly string[] _tsLabels = new string[TimestampSlotCount];
    private readonly long[] _tsFrames = new long[TimestampSlotCount];
    private readonly int[] _tsThreadIds = new int[TimestampSlotCount];
    private readonly Dictionary<nint, TsCmdState> _tsCmdState = new();
    private readonly object _tsCmdStateLock = new();
    private long _reflectionTraceFrame = long.MinValue;

    public VkContext()
    {
        // With LS_VK_SANITIZE_VK_ENV=1, the Vulkan loader's layer and driver override variables
        // are removed from this process before Vk.GetApi loads the loader, so they cannot change
        // which layers or drivers get used.
        if (Environment.GetEnvironmentVariable("LS_VK_SANITIZE_VK_ENV") == "1")
        {
            foreach (var name in new[] { "VK_LAYER_PATH", "VK_INSTANCE_LAYERS", "VK_ICD_FILENAMES", "VK_ADD_LAYER_PATH" })
            {
                var value = Environment.GetEnvironmentVariable(name);
                if (!string.IsNullOrEmpty(value))
                {
                    NLogHelper.Logger.Warn("Vulkan: Clearing env var {Var}={Val}", name, value);
                    Environment.SetEnvironmentVariable(name, null);
                }
            }
        }

        // Order matters here. A physical device can only be picked from the instance, and the
        // logical device only from the physical device. The command, descriptor and query pools
        // and the pipeline cache are all created from the logical device.
        InitAftermath();
        _vk = Vk.GetApi();
        CreateInstance();
        PickPhysicalDevice();
        CreateLogicalDevice();
        CreateCommandPool();
        CreateDescriptorPool();
        CreateTimestampPool();
        CreateGpuZonePools();
        InitPipelineCache();
        // Created last because it receives this context with every device object already in place.
        ShaderModuleFactory = new VkShaderModuleFactory(this);
    }

    public void DisposeForProcessExit()
    {
        // By default the VkInstance is left for process exit; setting
        // LS_GPU_SHUTDOWN_DESTROY_INSTANCE=1 makes Dispose destroy it too.
        _keepInstanceOnDispose = Environment.GetEnvironmentVariable("LS_GPU_SHUTDOWN_DESTROY_INSTANCE") != "1";
        Dispose();
    }

    public unsafe void Dispose()
    {
        if (_disposed) return;

        lock (_renderSurfaceLock) { _renderSurfaces.Clear(); }
        // Set before any teardown work, so a re-entrant Dispose returns at once and
        // WaitIdleWithTimeout refuses to wait during shutdown.
        _disposed = true;

        // Waits up to 3000 ms for the background pipeline warmup when the instance is kept, and
        // passes -1 otherwise. If the warmup has not stopped, only the pipeline cache is saved and
        // every device object is left for process exit.
        if (!ShutdownPipelineWarmup(_keepInstanceOnDispose ? 3000 : -1))
        {
            NLogHelper.Logger.Warn("[Shutdown] GPU: фоновая сборка конвейера не закончилась — устройство оставлено завершению процесса");
            SavePipelineCache();
            return;
        }

        // Waits for all queued GPU work under QueueLock before anything is destroyed; the result
        // is not checked, so a lost device does not stop teardown.
        lock (QueueLock) { _vk.DeviceWaitIdle(_device); }

        WaitForAllFrames();
        _sceneMeshCache?.DestroyAll();
        _sceneMeshCache = null;
        _lightInstanceCache?.DestroyAll();
        _lightInstanceCache = null;
        // The first flush releases deferred objects while the device and its pools are all still
        // intact.
        FlushAllDeferredImmediate();
        DisposeLazyHelpers();
        DisposeSceneReflection();
        DisposeSceneRayTracing();

        // Checking the handle and resetting the fence to default keeps a repeated path from
        // destroying a null or already destroyed fence.
        if (_frameFence.Handle != 0)
        {
            _vk.DestroyFence(_device, _frameFence, null);
            _frameFence = default;
        }
        if (_prevFrameFence.Handle != 0)
        {
            _vk.DestroyFence(_device, _prevFrameFence, null);
            _prevFrameFence = default;
        }

        // Flushed again after the caches, helpers and fences above are torn down, so entries
        // deferred since the first flush are released before the pools and the device go.
        FlushAllDeferredImmediate();
        DisposeStagingPool();
        DisposeDrawPool();
        // The flag tells the swapchain manager whether the device is still alive.
        _swapchainManager?.DestroyAll(!_deviceLost);
        // The cache data is saved before the cache object is destroyed, and both happen before
        // DestroyDevice, because the pipeline cache belongs to the device.
        SavePipelineCache();
        DestroyPipelineCache();

        // The descriptor, query and command pools are device children, so Vulkan requires them to
        // be destroyed before DestroyDevice.
        if (_descriptorPool.Handle != 0)
            _vk.DestroyDescriptorPool(_device, _descriptorPool, null);
        DestroyTimestampPool();
        DestroyGpuZonePools();
        DestroyThreadCommandPools();
        if (_commandPool.Handle != 0)
            _vk.DestroyCommandPool(_device, _commandPool, null);
        if (_device.Handle != 0)
            _vk.DestroyDevice(_device, null);

        // On the kept-instance path the device is gone, but the instance, the debug messenger and
        // the extension wrappers stay for process exit; only the checkpoint markers and the
        // Aftermath state are disposed.
        if (_keepInstanceOnDispose)
        {
            NLogHelper.Logger.Info("[Shutdown] GPU: VkInstance оставлен завершению процесса");
            DisposeNvCheckpointMarkers();
            DisposeAftermath();
            return;
        }

        // The debug messenger is a child of the instance and must be destroyed before it.
        if (_debugMessenger.Handle != 0 && _extDebugUtils != null)
            _extDebugUtils.DestroyDebugUtilsMessenger(_instance, _debugMessenger, null);
        if (_instance.Handle != 0)
            _vk.DestroyInstance(_instance, null);

        // The extension wrappers and _vk are disposed only after the instance, because the
        // instance is destroyed through _vk.
        _khrSwapchain?.Dispose();
        _khrWin32Surface?.Dispose();
        _khrSurface?.Dispose();
        _extDebugUtils?.Dispose();
        _vk.Dispose();
        DisposeNvCheckpointMarkers();
        DisposeAftermath();
    }

    public void DeferDestroyFramebuffer(Framebuffer framebuffer)
    {
        // Zero handles are ignored; each entry is only queued here and is destroyed later, when
        // the deferred buckets are flushed.
        if (framebuffer.Handle == 0) return;
        lock (_deferLock) { _pendingBucket.Framebuffers.Add(framebuffer); }
    }

    public void DeferDestroyRenderPass(RenderPass renderPass)
    {
        if (renderPass.Handle == 0) return;
        lock (_deferLock) { _pendingBucket.RenderPasses.Add(renderPass); }
    }

    public void DeferDestroyBuffer(Silk.NET.Vulkan.Buffer buffer, DeviceMemory memory)
    {
        // The buffer and its memory are queued as one pair, and live-memory tracking is dropped
        // right away, outside the lock, not when the memory is actually freed.
        lock (_deferLock) { _pendingBucket.Buffers.Add((buffer, memory)); }
        UntrackLiveMemory(memory.Handle);
    }

    public void DeferDestroyImage(Image image)
    {
        if (image.Handle == 0) return;
        lock (_deferLock) { _pendingBucket.Images.Add(image); }
    }

    public void DeferDestroyImageView(ImageView imageView)
    {
        if (imageView.Handle == 0) return;
        lock (_deferLock) { _pendingBucket.ImageViews.Add(imageView); }
    }

    public void DeferDestroySampler(Sampler sampler)
    {
        if (sampler.Handle == 0) return;
        lock (_deferLock) { _pendingBucket.Samplers.Add(sampler); }
    }

    public void DeferFreeMemory(DeviceMemory memory)
    {
        if (memory.Handle == 0) return;
        lock (_deferLock) { _pendingBucket.Memories.Add(memory); }
        // As in DeferDestroyBuffer, tracking stops at the defer call, not at the actual free.
        UntrackLiveMemory(memory.Handle);
    }

    public void DeferFreeDescriptorSet(Silk.NET.Vulkan.DescriptorPool pool, DescriptorSet set)
    {
        // Both handles must be non-zero, because the pool is needed later to free the set.
        if (set.Handle == 0 || pool.Handle == 0) return;
        lock (_deferLock) { _pendingBucket.DescriptorSets.Add((pool, set)); }
    }

    /// <summary>
    /// Немедленно уничтожает пул дескрипторов, предварительно снимая все отложенные
    /// освобождения его наборов. Возвращает число снятых записей.
    /// </summary>
    public unsafe int DestroyDescriptorPoolNow(Silk.NET.Vulkan.DescriptorPool pool)
    {
        if (pool.Handle == 0) return 0;
        // Queued frees of this pool's sets are removed first, because destroying a pool frees its
        // sets implicitly and a later free would use a dead pool handle. A queued destroy of the
        // same pool is removed too, so the pool is not destroyed twice.
        int dropped = DropDeferredForPool(pool);
        _vk.DestroyDescriptorPool(_device, pool, null);
        if (dropped > 0)
            NLogHelper.Logger.Info("VkContext: пул дескрипторов 0x{Pool:X} уничтожен, снято отложенных освобождений его наборов: {N}", pool.Handle, dropped);
        return dropped;
    }

    internal int DropDeferredForPool(Silk.NET.Vulkan.DescriptorPool pool)
    {
        // Removes both queued destroys of the pool and queued frees of its sets, but returns only
        // the set count; for example, a bucket holding the pool once and 3 of its sets returns 3.
        static int DropFrom(DeferredBucket bucket, Silk.NET.Vulkan.DescriptorPool p)
        {
            bucket.DescriptorPools.RemoveAll(x => x.Handle == p.Handle);
            return bucket.DescriptorSets.RemoveAll(x => x.Item1.Handle == p.Handle);
        }

        int dropped = 0;
        // Holding both locks in the order _drainLock then _deferLock lets all three buckets be
        // edited as one step.
        lock (_drainLock)
        {
            lock (_deferLock)
            {
                dropped += DropFrom(_pendingBucket, pool);
                dropped += DropFrom(_readyBucket, pool);
                // _destroyBucket can be null and is checked, while the pending and ready buckets
                // are used directly.
                if (_destroyBucket != null)
                    dropped += DropFrom(_destroyBucket, pool);
            }
        }
        return dropped;
    }

    internal int PendingDescriptorSetFreesFor(Silk.NET.Vulkan.DescriptorPool pool)
    {
        int count = 0;
        lock (_drainLock)
        {
            lock (_deferLock)
            {
                // Counts matches without removing anything, over the same three buckets and under
                // the same locks as DropDeferredForPool.
                count += _pendingBucket.DescriptorSets.Count(x => x.Item1.Handle == pool.Handle);
                count += _readyBucket.DescriptorSets.Count(x => x.Item1.Handle == pool.Handle);
                if (_destroyBucket != null)
                    count += _destroyBucket.DescriptorSets.Count(x => x.Item1.Handle == pool.Handle);
            }
        }
        return count;
    }

    internal int ForgetDeferredDescriptorSets(Silk.NET.Vulkan.DescriptorPool pool)
    {
        // Unlike DropDeferredForPool, only the set frees are removed; a queued destroy of the pool
        // itself stays in place.
        if (pool.Handle == 0) return 0;
        int forgotten = 0;
        lock (_drainLock)
        {
            lock (_deferLock)
            {
                forgotten += ForgetSetsOf(_pendingBucket, pool);
                forgotten += ForgetSetsOf(_readyBucket, pool);
                // No null check is needed here, because ForgetSetsOf handles a null _destroyBucket
                // itself.
                forgotten += ForgetSetsOf(_destroyBucket, pool);
            }
        }
        return forgotten;
    }

    private static int ForgetSetsOf(DeferredBucket bucket, Silk.NET.Vulkan.DescriptorPool pool)
    {
        // A null bucket or an empty set list returns 0 without scanning.
        if (bucket == null || bucket.DescriptorSets.Count == 0) return 0;
        return bucket.DescriptorSets.RemoveAll(e => e.Item1.Handle == pool.Handle);
    }

    public void DeferDestroyDescriptorPool(Silk.NET.Vulkan.DescriptorPool pool)
    {
        if (pool.Handle == 0) return;
        lock (_deferLock) { _pendingBucket.DescriptorPools.Add(pool); }
    }

    public void DeferAction(System.Action destroy)
    {
        // Null actions are ignored; others are queued alongside the pending object destroys.
        if (destroy == null) return;
        lock (_deferLock) { _pendingBucket.Actions.Add(destroy); }
    }

    public bool HasPendingDestroys
    {
        get
        {
            lock (_deferLock)
            {
                // Looks only at the pending and ready buckets, not _destroyBucket.
                return !_pendingBucket.IsEmpty || !_readyBucket.IsEmpty;
            }
        }
    }

    public void FlushPendingDestroys()
    {
        // With a lost device nothing is flushed here, and an empty queue skips the costly
        // DeviceWaitIdle.
        if (_deviceLost) return;
        if (!HasPendingDestroys) return;

        lock (QueueLock)
        {
            // Rechecked under the lock because another thread may have marked the device lost in
            // the meantime; if so, the idle wait is skipped but the buckets are still rotated.
            if (!_deviceLost)
            {
                var result = _vk.DeviceWaitIdle(_device);
                // A failed wait is logged, and only ErrorDeviceLost marks the device lost; either
                // way, rotation still runs.
                if (result != Result.Success)
                {
                    NLogHelper.Logger.Error("VkContext.FlushPendingDestroys: DeviceWaitIdle failed: {Result}", result);
                    if (result == Result.ErrorDeviceLost)
                        _deviceLost = true;
                }
            }
            // This runs while QueueLock is still held, so threads that submit under QueueLock
            // cannot queue new GPU work between the idle wait and the destroys.
            RotateAndFlushDeferred();
        }
    }
}
