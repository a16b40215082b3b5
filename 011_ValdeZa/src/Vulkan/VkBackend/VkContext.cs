/*
 * Sets up optional NVIDIA Aftermath crash dumps, hands out Vulkan command pools per thread and per
 * nesting depth, and runs one-shot "dedicated" command buffers on the graphics queue. These
 * buffers are submitted either synchronously or asynchronously. BeginDedicatedCommands allocates
 * and begins a buffer and records its pool in _adHocPools. The caller then ends it with either
 * EndDedicatedCommands, which submits and waits, or EndDedicatedCommandsAsync followed later by
 * WaitAndFreeDedicatedAsync. QueueLock serializes queue submits and pool allocation or free calls.
 * Once _deviceLost is set, later submits are skipped and command buffers are no longer freed.
 * Fence waits go through WaitFenceReporting, which waits in 2 s slices and logs while the GPU
 * stays unresponsive.
 */
using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Text;
using TorveRia.Common.Diagnostics;
using TorveRia.Common.Interfaces.Graphics;
using ValdeZa.Vulkan.VkBackend.Fsr3;
using NLog;
using Silk.NET.Core.Native;
using Silk.NET.Vulkan;
using Silk.NET.Vulkan.Extensions.EXT;
using Silk.NET.Vulkan.Extensions.KHR;

namespace ValdeZa.Vulkan.VkBackend;

public sealed unsafe partial class VkContext : IDisposable, IGpuZoneProfiler
{
    /// <summary>
    /// Null until InitAftermath finds the SDK available; DisposeAftermath resets it to null.
    /// </summary>
    private AftermathCrashTracker? _aftermath;

    /// <summary>
    /// True only when a tracker exists and reports itself initialized, so a tracker returned but
    /// not initialized still reads as disabled.
    /// </summary>
    public bool AftermathEnabled => _aftermath != null && _aftermath.Initialized;

    // Всегда включаем Aftermath для диагностики. Отключить можно через LS_AFTERMATH=0.
    private static bool ShouldEnableAftermath()
    {
        // Only the exact string "0" disables; unset, empty, "1" or any other value leaves
        // Aftermath enabled.
        var env = Environment.GetEnvironmentVariable("LS_AFTERMATH");
        if (env == "0") return false;
        // По умолчанию = включено. LS_AFTERMATH=1 тоже работает.
        return true;
    }

    private void InitAftermath()
    {
        // Environment check runs first, so LS_AFTERMATH=0 skips even the driver probe.
        if (!ShouldEnableAftermath())
        {
            Logger.Info("Aftermath: disabled by LS_AFTERMATH=0");
            return;
        }

        // Без драйвера NVIDIA (и без явного LS_AFTERMATH=1) crash dumps не включаем.
        if (!NvidiaDriverPresent() && Environment.GetEnvironmentVariable("LS_AFTERMATH") != "1")
        {
            Logger.Info("Aftermath: NVIDIA driver not found — crash dumps not enabled");
            return;
        }

        // EnableIfAvailable may return null when the SDK cannot be used, in which case no
        // description provider is registered.
        _aftermath = AftermathCrashTracker.EnableIfAvailable();
        if (_aftermath == null) return;

        // Регистрируем наш description-provider: в dump попадает snapshot state движка —
        // текущий frame, drawCalls, atlas rebuild, allocations.
        _aftermath.DescriptionProvider = BuildAftermathDescription;
    }

    /// <summary>Проверяет наличие драйвера NVIDIA: смотрим
    /// на System32\nvapi64.dll. На не-NVIDIA системах этой DLL нет,
    /// поэтому инициализация Aftermath SDK бессмысленна.</summary>
    internal static bool NvidiaDriverPresent()
    {
        // Any exception while probing the system directory counts as "driver present", so a
        // failing probe still lets InitAftermath attempt to enable the SDK.
        try
        {
            string sysDir = Environment.SystemDirectory;
            string dll = Path.Combine(sysDir, "nvapi64.dll");
            return File.Exists(dll);
        }
        catch { return true; }  // если проверка упала, считаем присутствующим — пробуем
    }

    /// <summary>Собираем строку из состояния движка для Aftermath dump'а.
    /// Никаких GPU-side вызовов (vkQueue*, fence wait), только snapshot полей
    /// (_frameCounter, _frameDrawCalls и др.).</summary>
    private string BuildAftermathDescription()
    {
        // Produces a single line such as "frame=120 lastAtlasRebuildFrame=97 drawCalls=340 ...";
        // the counters are read without locking, so the values are whatever the fields hold at
        // that moment.
        var sb = new StringBuilder(512);
        sb.Append("frame=").Append(_frameCounter);
        sb.Append(" lastAtlasRebuildFrame=").Append(_frameAtLastAtlasRebuild);
        sb.Append(" drawCalls=").Append(_frameDrawCalls);
        sb.Append(" textPasses=").Append(_frameTextPassCount);
        sb.Append(" uploadCount=").Append(_frameUploadCount);
        sb.Append(" liveAllocs=").Append(_liveAllocationCount);
        sb.Append(" gpuOpTraceCount=").Append(_gpuOpTraceCount);
        return sb.ToString();
    }

    /// <summary>Block-ждёт (с timeout), пока Aftermath записывает dump.
    /// Без timeout игра могла бы зависнуть навсегда. Default 5 s.</summary>
    internal void WaitForAftermathDump(int timeoutMs = 5000)
        => _aftermath?.WaitForDump(timeoutMs);

    /// <summary>
    /// Setting the field to null after Dispose makes AftermathEnabled false and makes a second call
    /// a no-op.
    /// </summary>
    private void DisposeAftermath()
    {
        _aftermath?.Dispose();
        _aftermath = null;
    }

    /// <summary>
    /// _frameCmdActive and _frameThreadId identify the thread that owns the open frame command
    /// buffer; BeginDedicatedCommands compares against them to detect cross-thread use.
    /// </summary>
    private bool _frameCmdActive;
    /// <summary>
    /// Managed thread id of the frame owner, compared with Environment.CurrentManagedThreadId.
    /// </summary>
    private int _frameThreadId;

    // Глубина открытых dedicated command buffers на текущем потоке.
    [ThreadStatic]
    private static int _tsOpenDedicated;

    // Cap на уровень пула: при вложенности глубже используется пул уровня 3.
    private const int MaxNestedPoolLevel = 3;

    // WaitForFences slice for WaitFenceReporting (2 s).
    internal const ulong FenceReportSliceNs = 2_000_000_000UL;

    /// <summary>
    /// Static, so the one-time warning it guards is shared by all contexts in the process.
    /// </summary>
    private static bool _framesInFlight1Warned;

    /// <summary>
    /// Incremented with Interlocked in NextSubmitId, so ids are unique across threads and contexts.
    /// </summary>
    private static int _globalSubmitCounter;
    private static int _globalWaitCounter;

    private int _skippedFrameCount;

    /// <summary>
    /// Current frame's command buffer and fence, with the previous frame's pair kept separately
    /// while _prevFrameInFlight says it may still be executing.
    /// </summary>
    private CommandBuffer _frameCommandBuffer;
    private Fence _frameFence;
    private CommandBuffer _prevFrameCommandBuffer;
    private Fence _prevFrameFence;
    private bool _prevFrameInFlight;
    /// <summary>
    /// Batch recording state is thread-static, so each thread has its own open batch buffer,
    /// nesting depth, label and scope id.
    /// </summary>
    [ThreadStatic] private static CommandBuffer _tsBatchCommandBuffer;
    [ThreadStatic] private static int _tsBatchDepth;
    [ThreadStatic] private static string? _tsBatchLabel;
    [ThreadStatic] private static long _tsBatchScopeId;
    /// <summary>
    /// Shared static source for _tsBatchScopeId values across all threads.
    /// </summary>
    private static long _batchScopeCounter;

    private readonly Vk _vk;
    private Instance _instance;
    private PhysicalDevice _physicalDevice;
    private Device _device;
    private Queue _graphicsQueue;
    private Queue _computeQueue;
    private Queue _presentQueue;
    private CommandPool _commandPool;
    private DescriptorPool _descriptorPool;
    private PhysicalDeviceProperties _deviceProperties;
    private PhysicalDeviceMemoryProperties _memoryProperties;
    private uint _graphicsQueueFamily;
    private uint _computeQueueFamily;
    private uint _presentQueueFamily;
    /// <summary>
    /// Set by disposal; guards against releasing Vulkan objects twice.
    /// </summary>
    private bool _disposed;
    // VK-25 (VK_ERROR_DEVICE_LOST): set once the device is reported lost; submit paths skip afterwards.
    private volatile bool _deviceLost;
    /// <summary>
    /// Feature flags captured from the physical device; pipelines and samplers consult them before
    /// using the matching optional feature.
    /// </summary>
    private bool _wideLinesSupported;
    private bool _fillModeNonSolidSupported;
    private bool _samplerAnisotropySupported;
    private bool _multiDrawIndirectSupported;
    private bool _largePointsSupported;

    private KhrSurface _khrSurface = null!;
    private KhrWin32Surface _khrWin32Surface = null!;
    private KhrSwapchain _khrSwapchain = null!;
    private VkSwapchainManager _swapchainManager = null!;
    private ExtDebugUtils? _extDebugUtils;
    private DebugUtilsMessengerEXT _debugMessenger;
    private KhrExternalMemoryWin32? _khrExternalMemoryWin32;
    private bool _externalMemoryWin32Supported;

    // CPU profiling accumulators (per-frame)
    private int _frameDrawCalls;
    /// <summary>
    /// Per-frame counters; they are copied into the _prevFrame* fields for the previous frame's
    /// statistics.
    /// </summary>
    private long _frameVertexCount;
    private long _frameInstanceCount;
    private int _frameComputeDispatches;
    private int _framePipelineBinds;
    private int _frameTextPassCount;
    private int _frameTextGlyphCount;
    private int _frameAtlasRebuildCount;
    private long _frameAtlasUploadBytes;
    private double _frameAtlasBuildTotalMs;
    private long _frameCounter;
    private long _frameAtLastAtlasRebuild;

    // Persistent memory stats
    private long _totalAllocatedGpuBytes;
    /// <summary>
    /// Live allocations versus the snapshot taken at the last report lets the report show how many
    /// allocations appeared since then.
    /// </summary>
    private int _totalAllocationCount;
    private int _liveAllocationCount;
    private int _allocCountLastReportSnapshot;

    // Per-frame upload stats
    private long _frameUploadBytes;
    private int _frameUploadCount;
    // Aggregate vkQueueWaitIdle accounting (VK-2 perf)
    private int _qwiCount;
    private double _qwiTotalMs;

    // EndFrame decomposition
    private double _endFrameSubmitMs;
    private double _endFrameWaitFenceMs;
    private double _endFrameCleanupMs;

    // BeginFrame decomposition
    private double _beginFrameWaitFenceMs;
    private double _beginFrameFreeCbMs;
    private double _beginFrameFlushDeferredMs;
    private double _beginFrameAllocCbMs;
    private int _beginFrameDeferredCount;
    /// <summary>
    /// Counts, per resource kind, of objects queued for deferred destruction, plus the time spent
    /// destroying them.
    /// </summary>
    private int _deferredFbCount;
    private int _deferredBufCount;
    private int _deferredImgCount;
    private int _deferredViewCount;
    private int _deferredSamplerCount;
    private int _deferredMemCount;
    private int _deferredDsCount;
    private double _deferredDestroyMs;

    private bool _frameCommandLoggingEnabled;

    // --- GPU op trace (device-loss root-cause) ---------------

    private const int GpuOpTraceCapacity = 256;
    /// <summary>
    /// Ring index into a buffer of GpuOpTraceCapacity (256) entries; _gpuOpTraceCount keeps growing
    /// past 256 and is used to tell how many entries are valid.
    /// </summary>
    private int _gpuOpTraceHead;
    private long _gpuOpTraceCount;
    /// <summary>
    /// Keeps the op trace from being dumped more than once.
    /// </summary>
    private bool _gpuOpTraceDumped;

    // --- End GPU op trace ----------------

    // Статистика предыдущего кадра.
    private int _prevFrameDrawCalls;
    private int _prevFrameTextPassCount;
    private int _prevFrameTextGlyphCount;
    private int _prevFrameAtlasRebuildCount;
    private long _prevFrameAtlasUploadBytes;
    private double _prevFrameAtlasBuildMs;
    private int _prevFrameUploadCount;
    private long _prevFrameUploadBytes;

    // LUID адаптера (VK-16).
    private long _adapterLuid;
    private bool _adapterLuidValid;

    private VkFixtureLightBuffer _fixtureLights = null!;
    private VkSunShadowMap _sunShadowMap = null!;
    private VkFixtureShadowAtlas _fixtureShadowAtlas = null!;

    private VkScreenAoDepth _screenAoDepth = null!;

    private VkScreenColorSnapshot _screenColor = null!;

    private VkScreenReflectionHalf _screenReflectionHalf = null!;

    private VkScreenAoHalf _screenAoHalf = null!;

    private VkFsr3Upscaler _fsr3 = null!;

    private VkArenaCull _arenaCull = null!;

    private CommandBuffer _framePreCommandBuffer;
    private VkSceneMeshBufferCache? _sceneMeshCache;
    private VkLightInstanceBufferCache? _lightInstanceCache;

    private bool _keepInstanceOnDispose;
    /// <summary>
    /// Bucket of Vulkan objects whose destruction is postponed until the GPU is done with them.
    /// </summary>
    private VkContext.DeferredBucket _destroyBucket;

    // ---- GPU zone profiling --------------------------
    private const uint GpuZoneHalfQueries = 256u;
    /// <summary>
    /// Timestamp bits reported for the graphics queue family; a value of zero means timestamps
    /// cannot be measured on it.
    /// </summary>
    private uint _graphicsQueueTimestampValidBits;
    private bool _gzEnabled;
    /// <summary>
    /// Bitmask filter for GPU zones. Frame and dedicated queries use separate pools, and _gzHalf
    /// selects which half of the frame pool is written this frame.
    /// </summary>
    private ulong _gzMask;
    private QueryPool _gzFramePool;
    private QueryPool _gzDedicatedPool;
    private int _gzHalf;
    private uint _gzFrameUsed;
    private uint _gzDedicatedUsed;
    private bool _gzFrameOpen;
    private int _gzDepth;
    private string? _gzCurrentLabel;
    private double _gzFrameMsAcc;
    private int _gzFrameCount;

    /// <summary>
    /// Volatile because it can be set by one thread and read by others without a lock.
    /// </summary>
    private volatile bool _gpuHung;
    /// <summary>
    /// Log deduplication: each validation message id is logged in full for its first 5 occurrences,
    /// and after that only a summary every 1000 suppressed messages.
    /// </summary>
    private const int LogFirstNPerMessageId = 5;
    private const int SuppressedSummaryEvery = 1000;
    private const int MemoryAliasWindowMs = 500;
    private ulong _deviceLocalHeapBytes;
    internal const string MemoryBudgetExtensionName = "VK_EXT_memory_budget";
    private bool _memoryBudgetSupported;
    public const float DefaultTextureAnisotropy = 8f;
    /// <summary>
    /// Cached anisotropy override; _anisotropyOverrideRead ensures the source is read once per
    /// process.
    /// </summary>
    private static float? _anisotropyOverride;
    private static bool _anisotropyOverrideRead;

    private PfnGetDeviceFaultInfoEXT? _pfnGetDeviceFaultInfoEXT;
    private bool _deviceFaultEnabled;
    public const string VK_EXT_DEVICE_FAULT_EXTENSION_NAME = "VK_EXT_device_fault";
    /// <summary>
    /// Used to size buffers for the device-fault description strings; the structure-type constants
    /// below identify the extension's structs.
    /// </summary>
    private const int VK_MAX_DESCRIPTION_SIZE = 256;
    public const StructureType VK_STRUCTURE_TYPE_PHYSICAL_DEVICE_FAULT_FEATURES_EXT = (StructureType)1000341000;
    public const StructureType VK_STRUCTURE_TYPE_DEVICE_FAULT_COUNTS_EXT = (StructureType)1000341001;
    public const StructureType VK_STRUCTURE_TYPE_DEVICE_FAULT_INFO_EXT = (StructureType)1000341002;

    /// <summary>
    /// Number of recent GPU ops included in a device-loss report.
    /// </summary>
    internal const int DeviceLossReportOps = 40;

    private PfnCmdSetCheckpointNV? _pfnCmdSetCheckpointNV;
    private PfnGetQueueCheckpointDataNV? _pfnGetQueueCheckpointDataNV;
    private bool _nvCheckpointsEnabled;
    private const int CheckpointDataNvSize = 32;

    private PipelineCache _pipelineCache;
    /// <summary>
    /// Disk path and configuration key for the pipeline cache; a cache whose 32-byte header does
    /// not match is discarded, and _pipelineCacheDiscarded records this.
    /// </summary>
    private string? _pipelineCacheFilePath;
    private string? _pipelineCacheConfigKey;
    private const int PipelineCacheHeaderSize = 32;
    /// <summary>
    /// Volatile because it may be set off the render thread.
    /// </summary>
    private volatile bool _pipelineCacheDiscarded;
    private const string GraphicsPipelineLibraryExtensionName = "VK_EXT_graphics_pipeline_library";
    private const string PipelineLibraryExtensionName = "VK_KHR_pipeline_library";
    private bool _graphicsPipelineLibrarySupported;
    private const string PipelineExecutablePropertiesExtensionName = "VK_KHR_pipeline_executable_properties";
    /// <summary>
    /// Static test hook that forces pipeline statistics on.
    /// </summary>
    internal static bool PipelineStatisticsForTests;
    private bool _pipelineStatisticsEnabled;

    private bool _rayQuerySupported;
    private KhrAccelerationStructure? _khrAccelerationStructure;
    private VkSceneRayTracing? _sceneRayTracing;
    /// <summary>
    /// Set when ray queries are supported by the hardware but turned off by a runtime guard.
    /// </summary>
    private bool _rayQueryBlockedByGuard;
    private long _renderPassSerialSource;
    private VkSceneReflection? _sceneReflection;

    private long _stagingRecycleCount;
    /// <summary>
    /// Staging buffers released during a thread's batch are gathered here so they are recycled when
    /// the batch ends.
    /// </summary>
    [ThreadStatic] private static List<PooledStagingBuffer>? _tsBatchReleasedStaging;
    /// <summary>
    /// 16 MiB; buffers of at least this size go back to the device after LargeStagingIdleRecycles
    /// recycle passes without use.
    /// </summary>
    public const ulong LargeStagingBytes = 16_777_216UL;
    public const long LargeStagingIdleRecycles = 600L;

    private const int TimestampSlotCount = 512;
    private const int TimestampSlotBytes = 16;
    private QueryPool _timestampPool;
    private Silk.NET.Vulkan.Buffer _timestampResultBuffer;
    private DeviceMemory _timestampResultMemory;
    /// <summary>
    /// Persistently mapped pointer into _timestampResultMemory; it is read directly rather than
    /// re-mapped on each read.
    /// </summary>
    private ulong* _timestampMappedPtr;
    private bool _timestampsSupported;
    private float _timestampNanoSecondsPerTick;
    private int _tsNextIndex;
    private bool _tsDumpedForDeviceLost;

    private VkPipelineWarmup? _pipelineWarmup;
    private int _blockingSceneCaptures;

    private void CreateCommandPool()
    {
        // ResetCommandBufferBit allows individual buffers from this pool to be reset; the pool
        // serves the graphics queue family only.
        var poolInfo = new CommandPoolCreateInfo
        {
            SType = StructureType.CommandPoolCreateInfo,
            QueueFamilyIndex = _graphicsQueueFamily,
            Flags = CommandPoolCreateFlags.ResetCommandBufferBit
        };

        // The field is pinned so Vulkan can write the new handle straight into _commandPool;
        // failure throws because there is no fallback pool yet.
        fixed (CommandPool* pool = &_commandPool)
        {
            var result = _vk.CreateCommandPool(_device, &poolInfo, null, pool);
            if (result != Result.Success)
                throw new InvalidOperationException($"Failed to create command pool: {result}");
        }
    }

    /// <summary>
    /// Nesting depth picks the pool: an outermost dedicated buffer uses level 0, one opened inside
    /// it uses level 1, and so on up to level 3. Any deeper nesting also shares level 3.
    /// </summary>
    internal CommandPool GetAllocationCommandPool()
        => GetThreadCommandPool(Math.Min(_tsOpenDedicated, MaxNestedPoolLevel));

    internal void NoteAdHocPool(CommandBuffer cmd, CommandPool pool)
    {
        // A null handle is never recorded, so a failed allocation leaves no stale entry.
        if (cmd.Handle != 0)
            _adHocPools[cmd.Handle] = pool;
    }

    /// <summary>
    /// Looks up the pool without removing the entry, unlike TakeAdHocPool.
    /// </summary>
    internal bool TryPeekAdHocPool(CommandBuffer cmd, out CommandPool pool)
        => _adHocPools.TryGetValue(cmd.Handle, out pool);

    internal CommandPool TakeAdHocPool(CommandBuffer cmd)
    {
        // When no pool was recorded, falls back to the calling thread's level-0 pool; this is only
        // correct if the buffer actually came from that pool.
        if (cmd.Handle == 0 || !_adHocPools.TryRemove(cmd.Handle, out var pool))
            return GetThreadCommandPool();
        return pool;
    }

    internal CommandPool GetThreadCommandPool() => GetThreadCommandPool(0);

    private CommandPool GetThreadCommandPool(int level)
    {
        int threadId = Environment.CurrentManagedThreadId;
        // The key packs thread id and level: thread 7 at level 2 gives (7 << 8) | 2 = 1794. The
        // level fits in the low 8 bits because callers pass 0 to 3.
        long key = ((long)threadId << 8) | (uint)level;
        if (_threadCommandPools.TryGetValue(key, out var existing))
            return existing;

        var poolInfo = new CommandPoolCreateInfo
        {
            SType = StructureType.CommandPoolCreateInfo,
            QueueFamilyIndex = _graphicsQueueFamily,
            Flags = CommandPoolCreateFlags.ResetCommandBufferBit
        };
        CommandPool pool;
        // Each thread/level pair gets its own pool, because a Vulkan command pool must not be used
        // from two threads at once.
        var result = _vk.CreateCommandPool(_device, &poolInfo, null, &pool);
        if (result != Result.Success)
        {
            Logger.Warn("GetThreadCommandPool: CreateCommandPool failed ({Result}) for thread {Tid} level {Level} — falling back to shared pool",
                result, threadId, level);
            // On failure the shared pool is cached under this key, so later calls do not retry
            // creation and keep using the shared pool.
            pool = _commandPool;
        }

        _threadCommandPools[key] = pool;
        if (pool.Handle != _commandPool.Handle)
            Logger.Info("GetThreadCommandPool: created pool 0x{Pool:X} for thread {Tid} level {Level}", pool.Handle, threadId, level);
        return pool;
    }

    private void DestroyThreadCommandPools()
    {
        foreach (var entry in _threadCommandPools)
        {
            // The shared pool may appear as a fallback entry; skipping its handle avoids
            // destroying it here, since _commandPool is released separately.
            if (entry.Value.Handle != 0 && entry.Value.Handle != _commandPool.Handle)
                _vk.DestroyCommandPool(_device, entry.Value, null);
        }
        _threadCommandPools.Clear();
        // Recorded buffer-to-pool mappings refer to the pools just destroyed, so they are dropped
        // too.
        _adHocPools.Clear();
    }

    /// <summary>
    /// Waits in slices of FenceReportSliceNs (2 s) and never returns Timeout. It returns the first
    /// non-timeout result, such as Success or ErrorDeviceLost, and logs how long the wait took when
    /// it needed more than one slice.
    /// </summary>
    private Result WaitFenceReporting(Fence fence, string caller)
    {
        var sw = Stopwatch.StartNew();
        int slices = 0;
        while (true)
        {
            var result = _vk.WaitForFences(_device, 1, &fence, true, FenceReportSliceNs);
            if (result != Result.Timeout)
            {
                if (slices > 0)
                {
                    Logger.Warn("[VK WAIT] GPU ответил через {Sec:F1} с (caller={Caller}, result={Result})",
                        sw.Elapsed.TotalSeconds, caller, result);
                }
                return result;
            }

            slices++;
            // Report at powers of two, then every 30 slices.
            if ((slices & (slices - 1)) != 0 && slices % 30 != 0)
                continue;

            // The stall is also written into the GPU op trace, so a later device-loss dump shows
            // how long the wait lasted.
            RecordGpuOp($"!!! FENCE WAIT {sw.Elapsed.TotalSeconds:F0}s caller={caller}");
            Logger.Error("[VK WAIT] GPU не отвечает {Sec:F0} с — ждём забор выделенных команд (caller={Caller}, frame={Frame}). Обычно это перегрузка или зависание видеокарты (нехватка видеопамяти, TDR).",
                sw.Elapsed.TotalSeconds, caller, _frameCounter);
        }
    }

    public CommandBuffer BeginDedicatedCommands([CallerMemberName] string caller = "")
    {
        // Returns a null handle when the device is lost; both End methods treat a zero handle as a
        // no-op, so callers can pass the result straight through.
        if (_deviceLost)
            return default;

        // Cross-thread use is only logged, not blocked: the per-thread pools make allocation
        // valid, but this call's submit waits behind the frame owner.
        if (_frameCmdActive && Environment.CurrentManagedThreadId != _frameThreadId)
        {
            int threadId = Environment.CurrentManagedThreadId;
            RecordGpuOp($"!!! CROSS-THREAD Dedicated caller={caller} thread={threadId} whileFrameOwner={_frameThreadId} frame={_frameCounter}");
            Logger.Warn("BeginDedicatedCommands: CROSS-THREAD call caller={Caller} thread={Tid} while frame owner={Owner} is active (frame={Frame}). Pool-safe (per-thread pools), but the caller will stall behind the frame — prefer SuspendRender or defer to the render thread.",
                caller, threadId, _frameThreadId, _frameCounter);
        }

        CommandBuffer cmd;
        lock (QueueLock)
        {
            // Checked again under the lock because another thread may have marked the device lost
            // after the first check.
            if (_deviceLost)
                return default;

            CommandPool pool = GetAllocationCommandPool();
            var allocInfo = new CommandBufferAllocateInfo
            {
                SType = StructureType.CommandBufferAllocateInfo,
                CommandPool = pool,
                Level = CommandBufferLevel.Primary,
                CommandBufferCount = 1
            };
            // Allocation goes to the pool chosen by the current nesting depth, and pool use is
            // serialized by QueueLock.
            var result = _vk.AllocateCommandBuffers(_device, &allocInfo, &cmd);
            if (result != Result.Success)
            {
                Logger.Error("VkContext.BeginDedicatedCommands: AllocateCommandBuffers failed: {Result}", result);
                return default;
            }

            // The pool is recorded before the depth counter increments; End frees the buffer into
            // exactly this pool even though depth has changed by then.
            NoteAdHocPool(cmd, pool);
            // The depth counter is thread-static, so it stays balanced only when End runs on the
            // thread that called Begin.
            _tsOpenDedicated++;

            var beginInfo = new CommandBufferBeginInfo
            {
                SType = StructureType.CommandBufferBeginInfo,
                Flags = CommandBufferUsageFlags.OneTimeSubmitBit
            };
            // OneTimeSubmit: each dedicated buffer is submitted once and then freed, never
            // re-recorded.
            _vk.BeginCommandBuffer(cmd, &beginInfo);
            GpuZonesOnDedicatedBegin(cmd);
        }
        return cmd;
    }

    public void EndDedicatedCommands(CommandBuffer cmdBuffer, [CallerMemberName] string caller = "")
    {
        if (cmdBuffer.Handle == 0)
            return;

        Fence fence = default;
        bool useFence = false;
        // The mapping is removed before anything else, so the entry is gone even if the device is
        // lost or the submit fails.
        CommandPool pool = TakeAdHocPool(cmdBuffer);
        // The counter is clamped at zero, so an unmatched End cannot drive the depth negative.
        if (_tsOpenDedicated > 0)
            _tsOpenDedicated--;

        lock (QueueLock)
        {
            // The GPU zone queries are closed before EndCommandBuffer, because commands cannot be
            // recorded into a buffer that has been ended.
            GpuZonesOnDedicatedEnd(cmdBuffer);
            _vk.EndCommandBuffer(cmdBuffer);
            // With the device lost, nothing is submitted and the buffer is returned to its pool
            // immediately.
            if (_deviceLost)
            {
                _vk.FreeCommandBuffers(_device, pool, 1, &cmdBuffer);
                return;
            }

            var fenceInfo = new FenceCreateInfo { SType = StructureType.FenceCreateInfo };
            // Failure to create a fence is not fatal: the submit still happens, and completion is
            // detected with QueueWaitIdle instead.
            useFence = _vk.CreateFence(_device, &fenceInfo, null, &fence) == Result.Success;

            var submitInfo = new SubmitInfo
            {
                SType = StructureType.SubmitInfo,
                CommandBufferCount = 1,
                PCommandBuffers = &cmdBuffer
            };
            var submitResult = _vk.QueueSubmit(_graphicsQueue, 1, &submitInfo, useFence ? fence : default);
            if (submitResult != Result.Success)
            {
                Logger.Error("VkContext.EndDedicatedCommands: QueueSubmit failed: {Result} (caller={Caller})", submitResult, caller);
                // Device loss is latched and the op trace is dumped. The buffer is then not freed,
                // because after device loss its execution state is unknown.
                if (submitResult == Result.ErrorDeviceLost)
                {
                    _deviceLost = true;
                    DumpGpuOpTrace("EndDedicatedCommands QueueSubmit ErrorDeviceLost (caller=" + caller + ")");
                }
                if (useFence)
                    _vk.DestroyFence(_device, fence, null);
                if (!_deviceLost)
                    _vk.FreeCommandBuffers(_device, pool, 1, &cmdBuffer);
                return;
            }
        }

        Result waitResult = Result.Success;
        double waitMs = 0;
        // The fence wait happens outside QueueLock so other threads can keep submitting while this
        // thread blocks.
        if (useFence)
        {
            _qwiStopwatch.Restart();
            waitResult = WaitFenceReporting(fence, caller);
            waitMs = _qwiStopwatch.Elapsed.TotalMilliseconds;
        }
        else
        {
            // The fallback path idles the whole queue and holds QueueLock throughout, so no other
            // thread submits until the queue drains.
            lock (QueueLock)
            {
                _qwiStopwatch.Restart();
                waitResult = _vk.QueueWaitIdle(_graphicsQueue);
                waitMs = _qwiStopwatch.Elapsed.TotalMilliseconds;
            }
        }

        // A single wait over 500 ms is logged with the caller and whether a fence was used.
        if (waitMs > 500)
            Logger.Warn("EndDedicatedCommands: GPU wait SLOW {Elapsed:F1}ms (caller={Caller}, fence={UseFence})", waitMs, caller, useFence);

        _qwiTotalMs += waitMs;
        _qwiCount++;
        // Per-caller (count, total ms) pairs: a second 12 ms wait after a first 8 ms wait becomes
        // (2, 20).
        if (_qwiCallers.TryGetValue(caller, out var stats))
            _qwiCallers[caller] = (stats.Item1 + 1, stats.Item2 + waitMs);
        else
            _qwiCallers[caller] = (1, waitMs);

        TrackCommand("Dedicated:" + caller);

        // Any failed wait is logged, but only ErrorDeviceLost latches _deviceLost.
        if (waitResult != Result.Success)
        {
            Logger.Error("VkContext.EndDedicatedCommands: WaitForFences failed: {Result} (caller={Caller})", waitResult, caller);
            if (waitResult == Result.ErrorDeviceLost)
            {
                _deviceLost = true;
                DumpGpuOpTrace("EndDedicatedCommands WaitForFences ErrorDeviceLost (caller=" + caller + ")");
            }
        }

        lock (QueueLock)
        {
            if (useFence)
                _vk.DestroyFence(_device, fence, null);
            // The buffer is freed only after a confirmed successful wait; after a failed wait it
            // may still be pending on the GPU and is left allocated.
            if (!_deviceLost && waitResult == Result.Success)
                _vk.FreeCommandBuffers(_device, pool, 1, &cmdBuffer);
        }
    }

    /// <summary>
    /// Submits without waiting and returns the fence, buffer and pool so the caller can wait later.
    /// Every valid result is meant to be passed to WaitAndFreeDedicatedAsync, which destroys the
    /// fence and frees the buffer.
    /// </summary>
    public AsyncDedicatedResult EndDedicatedCommandsAsync(CommandBuffer cmdBuffer, [CallerMemberName] string caller = "")
    {
        if (cmdBuffer.Handle == 0)
            return default;

        CommandPool pool = TakeAdHocPool(cmdBuffer);
        if (_tsOpenDedicated > 0)
            _tsOpenDedicated--;

        lock (QueueLock)
        {
            GpuZonesOnDedicatedEnd(cmdBuffer);
            _vk.EndCommandBuffer(cmdBuffer);
            if (_deviceLost)
            {
                _vk.FreeCommandBuffers(_device, pool, 1, &cmdBuffer);
                return default;
            }

            // FenceCreateFlags.None creates the fence unsignaled, so it signals only when this
            // submit completes.
            var fenceInfo = new FenceCreateInfo { SType = StructureType.FenceCreateInfo, Flags = FenceCreateFlags.None };
            Fence fence;
            var createResult = _vk.CreateFence(_device, &fenceInfo, null, &fence);
            if (createResult != Result.Success)
            {
                Logger.Error("VkContext.EndDedicatedCommandsAsync: CreateFence failed: {Result} (caller={Caller})", createResult, caller);
                // Without a fence there is nothing to hand back, so this path submits and idles
                // the queue synchronously. It returns an invalid result, which makes a later
                // WaitAndFreeDedicatedAsync a no-op.
                var fallbackSubmit = new SubmitInfo
                {
                    SType = StructureType.SubmitInfo,
                    CommandBufferCount = 1,
                    PCommandBuffers = &cmdBuffer
                };
                if (_vk.QueueSubmit(_graphicsQueue, 1, &fallbackSubmit, default) == Result.ErrorDeviceLost)
                    _deviceLost = true;
                // A submit that already reported device loss skips the idle wait, and its result
                // is treated as ErrorDeviceLost.
                var idleResult = _deviceLost ? Result.ErrorDeviceLost : _vk.QueueWaitIdle(_graphicsQueue);
                if (idleResult == Result.ErrorDeviceLost)
                    _deviceLost = true;
                if (!_deviceLost && idleResult == Result.Success)
                    _vk.FreeCommandBuffers(_device, pool, 1, &cmdBuffer);
                return default;
            }

            var submitInfo = new SubmitInfo
            {
                SType = StructureType.SubmitInfo,
                CommandBufferCount = 1,
                PCommandBuffers = &cmdBuffer
            };
            var submitResult = _vk.QueueSubmit(_graphicsQueue, 1, &submitInfo, fence);
            if (submitResult != Result.Success)
            {
                Logger.Error("VkContext.EndDedicatedCommandsAsync: QueueSubmit failed: {Result} (caller={Caller})", submitResult, caller);
                if (submitResult == Result.ErrorDeviceLost)
                {
                    _deviceLost = true;
                    DumpGpuOpTrace("EndDedicatedCommandsAsync QueueSubmit ErrorDeviceLost (caller=" + caller + ")");
                }
                // The fence is destroyed because it was never attached to a successful submit, so
                // no caller will wait on it.
                _vk.DestroyFence(_device, fence, null);
                if (!_deviceLost)
                    _vk.FreeCommandBuffers(_device, pool, 1, &cmdBuffer);
                return default;
            }

            // The returned struct is the only record of the fence and the buffer, because the
            // _adHocPools entry was already taken.
            TrackCommand("DedicatedAsync:" + caller);
            return new AsyncDedicatedResult
            {
                Fence = fence,
                CommandBuffer = cmdBuffer,
                Pool = pool,
                IsValid = true
            };
        }
    }

    /// <summary>
    /// Unlike EndDedicatedCommands, this wait runs while holding QueueLock, so other threads cannot
    /// submit until the fence signals or the wait fails.
    /// </summary>
    public void WaitAndFreeDedicatedAsync(AsyncDedicatedResult asyncResult, [CallerMemberName] string caller = "")
    {
        if (!asyncResult.IsValid)
            return;

        Result waitResult = Result.Success;
        lock (QueueLock)
        {
            // A zero fence handle or a lost device takes the else branch, which reports
            // ErrorDeviceLost and skips the wait.
            if (!_deviceLost && asyncResult.Fence.Handle != 0)
            {
                _qwiStopwatch.Restart();
                waitResult = WaitFenceReporting(asyncResult.Fence, caller);
                double waitMs = _qwiStopwatch.Elapsed.TotalMilliseconds;
                _qwiTotalMs += waitMs;
                _qwiCount++;
                if (_qwiCallers.TryGetValue(caller, out var stats))
                    _qwiCallers[caller] = (stats.Item1 + 1, stats.Item2 + waitMs);
                else
                    _qwiCallers[caller] = (1, waitMs);

                if (waitResult != Result.Success)
                {
                    Logger.Error("VkContext.WaitAndFreeDedicatedAsync: WaitForFences failed: {Result} (caller={Caller})", waitResult, caller);
                    if (waitResult == Result.ErrorDeviceLost)
                    {
                        _deviceLost = true;
                        DumpGpuOpTrace("WaitAndFreeDedicatedAsync WaitForFences ErrorDeviceLost (caller=" + caller + ")");
                    }
                }
            }
            else
            {
                // The failure result here makes the buffer stay allocated below, while the fence
                // is still destroyed.
                waitResult = Result.ErrorDeviceLost;
            }

            // The fence is destroyed whether or not the wait succeeded, so each valid result
            // releases its fence exactly once.
            if (asyncResult.Fence.Handle != 0)
                _vk.DestroyFence(_device, asyncResult.Fence, null);

            // The buffer is freed only after a successful wait on a live device, mirroring the
            // synchronous path.
            if (asyncResult.CommandBuffer.Handle != 0 && !_deviceLost && waitResult == Result.Success)
            {
                CommandBuffer cmd = asyncResult.CommandBuffer;
                // A zero pool handle falls back to the calling thread's level-0 pool.
                CommandPool pool = asyncResult.Pool.Handle != 0 ? asyncResult.Pool : GetThreadCommandPool();
                _vk.FreeCommandBuffers(_device, pool, 1, &cmd);
            }
        }
    }

    /// <summary>
    /// Atomic, so concurrent callers always get distinct ids; the first call returns 1.
    /// </summary>
    public static int NextSubmitId() => Interlocked.Increment(ref _globalSubmitCounter);
}
