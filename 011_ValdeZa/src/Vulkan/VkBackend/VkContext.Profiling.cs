using System;
using System.Buffers;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using TorveRia.Common.Interfaces;
using TorveRia.Common.Interfaces.Graphics;
using TorveRia.Common.Utils;
using ValdeZa.Vulkan;
using NLog;
using OpenTK.Mathematics;
using Prism.Ioc;
using Silk.NET.Core;
using Silk.NET.Core.Native;
using Silk.NET.Vulkan;
using Format = Silk.NET.Vulkan.Format;
using Stopwatch = System.Diagnostics.Stopwatch;
using Image = Silk.NET.Vulkan.Image;


namespace ValdeZa.Vulkan.VkBackend;

/// <summary>
/// Vulkan backend context.
/// Implements <see cref="IGpuZoneProfiler"/> so <see cref="GpuZones"/> can time
/// individual GPU passes via timestamp queries.
/// </summary>
public sealed partial class VkContext : IDisposable, IGpuZoneProfiler
{
    // ---- GPU op trace ring buffer (diagnostic only) ----
    // Holds the last 256 recorded entries so the recorded work can be inspected
    // when a device-lost occurs.

    internal void DumpGpuOpTrace(string reason)
    {
        lock (_gpuOpTraceLock)
        {
            // The full trace is printed at most once per context; later calls only add a short
            // note and then return before the remaining dumps below run.
            if (_gpuOpTraceDumped)
            {
                // Already dumped once; emit a short note so the log records
                // every subsequent lost-frame submission without re-printing
                // the whole trace.
                try { GpuLossRecovery.NoteDeviceLost(reason, Array.Empty<string>()); }
                catch (Exception ex) { Logger.Warn(ex, "VkContext: GpuLossRecovery repeat note threw"); }
                return;
            }
            _gpuOpTraceDumped = true;

            Logger.Error("VkContext: GPU OP TRACE DUMP — reason: {Reason} (last {Count} ops, frame={Frame})",
                reason, Math.Min(_gpuOpTraceCount, GpuOpTraceCapacity), _frameCounter);
            // The total can exceed 256 once the ring has wrapped, so only the last 256 entries are
            // still held.
            int count = (int)Math.Min(_gpuOpTraceCount, GpuOpTraceCapacity);
            // Start of the oldest retained entry in the 256-slot ring. Adding 256 keeps the left
            // operand non-negative before the modulo; e.g. head=10, count=256 gives pos=10, while
            // head=10, count=4 gives pos=6.
            int pos = (_gpuOpTraceHead - count + GpuOpTraceCapacity) % GpuOpTraceCapacity;
            for (int i = 0; i < count; i++)
            {
                string entry = _gpuOpTrace[(pos + i) % GpuOpTraceCapacity];
                // Slots that were never written stay null, so they are skipped.
                if (entry != null)
                    Logger.Error("  [{Idx,4}] {Entry}", i, entry);
            }
            Logger.Error("VkContext: END GPU OP TRACE DUMP");
        }

        // Each diagnostic step runs outside the trace lock and is wrapped separately, so one step
        // that throws does not stop the steps after it.
        try { DiscardPipelineCacheAfterDeviceLost(reason); }
        catch (Exception ex) { Logger.Warn(ex, "VkContext: DiscardPipelineCacheAfterDeviceLost threw"); }

        try { DumpTimestamps(reason); }
        catch (Exception ex) { Logger.Warn(ex, "VkContext: DumpTimestamps threw"); }

        try { DumpImageViewRegistry(reason); }
        catch (Exception ex) { Logger.Warn(ex, "VkContext: DumpImageViewRegistry threw"); }

        try { DumpDeviceFault(reason); }
        catch (Exception ex) { Logger.Warn(ex, "VkContext: DumpDeviceFault threw"); }

        try { CheckMemoryAliasing(reason); }
        catch (Exception ex) { Logger.Warn(ex, "VkContext: CheckMemoryAliasing threw"); }

        // Wait up to 5 seconds for the Aftermath crash dump.
        try { WaitForAftermathDump(5000); }
        catch (Exception ex) { Logger.Warn(ex, "VkContext: WaitForAftermathDump threw"); }

        // Wrapped in try/catch because this runs on the lost-frame path and any
        // I/O failure must not crash further.
        try { WriteDeviceLossReport(reason); }
        catch (Exception ex) { Logger.Warn(ex, "VkContext: WriteDeviceLossReport threw"); }
    }


    internal void ReportDescriptorCacheSize(string pipelineName, int count)
    {
        // Last value wins, keyed by pipeline name, so each pipeline reports one current size and
        // not a running total.
        _descriptorCacheStats[pipelineName] = count;
    }

    private void LogDescriptorCacheStatsIfDue()
    {
        // Stats are logged at most once every 10 seconds. The stopwatch is restarted even when
        // there is nothing to log, so the next check waits another full 10 seconds.
        if (_descriptorLogStopwatch.Elapsed.TotalSeconds < 10.0)
            return;
        _descriptorLogStopwatch.Restart();

        if (_descriptorCacheStats.IsEmpty)
            return;

        var sb = new System.Text.StringBuilder("VkContext: DescriptorCache sizes:");
        foreach (var kvp in _descriptorCacheStats)
            sb.Append($" {kvp.Key}={kvp.Value}");
        sb.Append($" | EvictionSubscribers={_imageViewEvictionCallbacks.Count}");
        Logger.Info(sb.ToString());
    }
    // ---- Frame diagnostics ----
    public int PrevFrameDrawCalls => _prevFrameDrawCalls;
    public int PrevFrameTextPassCount => _prevFrameTextPassCount;
    public int PrevFrameTextGlyphCount => _prevFrameTextGlyphCount;
    public int PrevFrameAtlasRebuildCount => _prevFrameAtlasRebuildCount;
    public long PrevFrameAtlasUploadBytes => _prevFrameAtlasUploadBytes;
    public double PrevFrameAtlasBuildMs => _prevFrameAtlasBuildMs;
    public int PrevFrameUploadCount => _prevFrameUploadCount;
    public long PrevFrameUploadBytes => _prevFrameUploadBytes;

    public void ResetFrameMetrics()
    {
        // This runs before the counters are reset, so the log reflects the state at the frame
        // boundary.
        LogDescriptorCacheStatsIfDue();

        // Snapshot current frame's counters into the "previous" slot before resetting.
        _prevFrameDrawCalls = _frameDrawCalls;
        _prevFrameTextPassCount = _frameTextPassCount;
        _prevFrameTextGlyphCount = _frameTextGlyphCount;
        _prevFrameAtlasRebuildCount = _frameAtlasRebuildCount;
        _prevFrameAtlasUploadBytes = _frameAtlasUploadBytes;
        // The atlas build time is guarded by _textDiagLock while the other counters are not, which
        // suggests it may be written from another thread. Both the read here and the reset below
        // take the lock.
        lock (_textDiagLock) { _prevFrameAtlasBuildMs = _frameAtlasBuildTotalMs; }
        _prevFrameUploadCount = _frameUploadCount;
        _prevFrameUploadBytes = _frameUploadBytes;

        // Reset current-frame accumulators.
        _frameDrawCalls = 0;
        _frameVertexCount = 0;
        _frameInstanceCount = 0;
        _frameComputeDispatches = 0;
        _framePipelineBinds = 0;
        _frameUploadBytes = 0;
        _frameUploadCount = 0;
        _frameTextPassCount = 0;
        _frameTextGlyphCount = 0;
        _frameAtlasRebuildCount = 0;
        _frameAtlasUploadBytes = 0;
        lock (_textDiagLock) { _frameAtlasBuildTotalMs = 0.0; }
        _qwiCount = 0;
        _qwiTotalMs = 0.0;
        _qwiCallers.Clear();

        // Reset frame phase timings (End/Begin/Deferred)
        _endFrameSubmitMs = 0; _endFrameWaitFenceMs = 0; _endFrameCleanupMs = 0;
        _beginFrameWaitFenceMs = 0; _beginFrameFreeCbMs = 0;
        _beginFrameFlushDeferredMs = 0; _beginFrameAllocCbMs = 0;
        _beginFrameDeferredCount = 0;
        _deferredFbCount = _deferredBufCount = _deferredImgCount = 0;
        _deferredViewCount = _deferredSamplerCount = _deferredMemCount = _deferredDsCount = 0;
        _deferredDestroyMs = 0;
        // Vertex, instance, dispatch and bind counts are cleared without any snapshot, so only the
        // counters copied above survive into the PrevFrame properties.
        _frameCommandLog.Clear();
    }

    // ---- Properties ----
    public unsafe string DeviceName
    {
        get
        {
            // DeviceName is a fixed byte buffer inside the properties struct. It is pinned so it
            // can be read as a NUL-terminated ANSI string.
            fixed (byte* name = _deviceProperties.DeviceName)
                return Marshal.PtrToStringAnsi((nint)name) ?? "Unknown Vulkan Device";
        }
    }
    public uint ApiVersion => _deviceProperties.ApiVersion;

    // ---- Cross-GPU resource sharing (Spout sender/receiver via KMT handles) ----
    /// <summary>
    /// Adapter LUID of the physical device. Returns false if the property
    /// wasn't available.
    /// </summary>
    public bool TryGetAdapterLuid(out long luid)
    {
        // luid is always assigned, even when the returned value is false, so callers must check
        // the return value before using it.
        luid = _adapterLuid;
        return _adapterLuidValid;
    }

    /// <summary>
    /// Imports a D3D11-exported KMT shared handle as a Vulkan 2D image.
    /// The image is created with <c>OPAQUE_WIN32_KMT</c> external memory so it
    /// is bound to the memory the sender shared.
    /// </summary>
    /// <remarks>
    /// Returns <c>(image, memory)</c> on success; on any failure (missing
    /// extension, handle rejected, no compatible memory type) returns
    /// <c>(default, default)</c>.
    /// </remarks>
    public unsafe (Image image, DeviceMemory memory) ImportD3D11KmtImage(
        nint kmtHandle, uint width, uint height, Format format)
    {
        // Any missing precondition returns (default, default) before any Vulkan object is created,
        // so there is nothing to clean up.
        if (!_externalMemoryWin32Supported || _khrExternalMemoryWin32 is null || kmtHandle == 0
            || width == 0 || height == 0)
            return default;

        var extInfo = new ExternalMemoryImageCreateInfo
        {
            SType = StructureType.ExternalMemoryImageCreateInfo,
            HandleTypes = ExternalMemoryHandleTypeFlags.OpaqueWin32KmtBit,
        };

        var imgInfo = new ImageCreateInfo
        {
            SType = StructureType.ImageCreateInfo,
            PNext = &extInfo,
            ImageType = ImageType.Type2D,
            Extent = new Extent3D(width, height, 1),
            MipLevels = 1,
            ArrayLayers = 1,
            Format = format,
            Tiling = ImageTiling.Optimal,
            InitialLayout = ImageLayout.Undefined,
            // Sampled: passes sample the imported image like any other layer.
            // TransferSrc: blit-based copy paths.
            Usage = ImageUsageFlags.SampledBit | ImageUsageFlags.TransferSrcBit,
            SharingMode = SharingMode.Exclusive,
            Samples = SampleCountFlags.Count1Bit,
        };

        // The image must exist before the handle properties and memory requirements are checked,
        // because the memory type has to satisfy both the image and the handle.
        Result createRes = _vk.CreateImage(_device, in imgInfo, null, out var image);
        if (createRes != Result.Success)
        {
            Logger.Warn("Spout import: vkCreateImage failed: {R}", createRes);
            return default;
        }

        var memProps = new MemoryWin32HandlePropertiesKHR
        {
            SType = StructureType.MemoryWin32HandlePropertiesKhr,
        };
        Result propsRes = _khrExternalMemoryWin32.GetMemoryWin32HandleProperties(
            _device, ExternalMemoryHandleTypeFlags.OpaqueWin32KmtBit, kmtHandle, &memProps);
        if (propsRes != Result.Success)
        {
            // Every failure path after image creation destroys the image, so a failed import never
            // leaks Vulkan objects.
            Logger.Warn("Spout import: vkGetMemoryWin32HandlePropertiesKHR failed: {R} (likely adapter/LUID mismatch — sender on a different GPU)", propsRes);
            _vk.DestroyImage(_device, image, null);
            return default;
        }

        _vk.GetImageMemoryRequirements(_device, image, out var memReq);
        // Only memory types accepted by both the image and the imported handle are usable. Zero
        // means there is no overlap. For example, image bits 0x6 and handle bits 0x3 leave 0x2,
        // which is type index 1.
        uint typeBits = memReq.MemoryTypeBits & memProps.MemoryTypeBits;
        if (typeBits == 0)
        {
            Logger.Warn("Spout import: no compatible memory type (imgBits=0x{A:X} handleBits=0x{B:X})",
                memReq.MemoryTypeBits, memProps.MemoryTypeBits);
            _vk.DestroyImage(_device, image, null);
            return default;
        }

        // Prefer DEVICE_LOCAL among the negotiated types.
        uint memTypeIndex;
        try
        {
            // The catch handles the case where no device-local type exists among typeBits, which
            // FindMemoryType reports by throwing.
            memTypeIndex = FindMemoryType(typeBits, MemoryPropertyFlags.DeviceLocalBit);
        }
        catch (Exception ex)
        {
            Logger.Warn(ex, "Spout import: no DEVICE_LOCAL memory type among compatible bits");
            _vk.DestroyImage(_device, image, null);
            return default;
        }

        // VK_KHR_dedicated_allocation: pair the import allocation with an
        // explicit Image binding.
        var dedicatedAi = new MemoryDedicatedAllocateInfo
        {
            SType = StructureType.MemoryDedicatedAllocateInfo,
            Image = image,
        };

        var importInfo = new ImportMemoryWin32HandleInfoKHR
        {
            SType = StructureType.ImportMemoryWin32HandleInfoKhr,
            PNext = &dedicatedAi,
            HandleType = ExternalMemoryHandleTypeFlags.OpaqueWin32KmtBit,
            Handle = kmtHandle,
        };

        // Chain: MemoryAllocateInfo → ImportMemoryWin32HandleInfoKHR →
        // MemoryDedicatedAllocateInfo. Each struct lives on the stack, so the pointers stay valid
        // only within this method.
        var allocInfo = new MemoryAllocateInfo
        {
            SType = StructureType.MemoryAllocateInfo,
            PNext = &importInfo,
            AllocationSize = memReq.Size,
            MemoryTypeIndex = memTypeIndex,
        };

        Result allocRes = _vk.AllocateMemory(_device, in allocInfo, null, out var memory);
        if (allocRes != Result.Success)
        {
            Logger.Warn("Spout import: vkAllocateMemory(import) failed: {R}", allocRes);
            _vk.DestroyImage(_device, image, null);
            return default;
        }

        Result bindRes = _vk.BindImageMemory(_device, image, memory, 0);
        if (bindRes != Result.Success)
        {
            Logger.Warn("Spout import: vkBindImageMemory failed: {R}", bindRes);
            // Memory is freed before the image is destroyed, the reverse of creation order.
            _vk.FreeMemory(_device, memory, null);
            _vk.DestroyImage(_device, image, null);
            return default;
        }

        // Transition the imported image from UNDEFINED (post-import) to
        // SHADER_READ_ONLY_OPTIMAL.
        TransitionImageLayout(image, format,
            ImageLayout.Undefined, ImageLayout.ShaderReadOnlyOptimal);

        // On success the caller owns both handles and must destroy the image and free the memory.
        Logger.Info("Spout import OK: image=0x{Img:X} mem=0x{Mem:X} {W}x{H} fmt={Fmt} kmt=0x{H:X}",
            image.Handle, memory.Handle, width, height, format, kmtHandle);
        return (image, memory);
    }

    // ---- Audio-reactive fixture lights buffer (lazily constructed) ----
    internal VkFixtureLightBuffer FixtureLights => _fixtureLights ??= new VkFixtureLightBuffer(this);

    // ---- Sun-direction shadow map (lazily constructed) ----
    internal VkSunShadowMap SunShadowMap => _sunShadowMap ??= new VkSunShadowMap(this);
    /// <summary>
    /// The IfCreated accessors let teardown or optional paths check for an instance without
    /// creating one.
    /// </summary>
    internal VkSunShadowMap? SunShadowMapIfCreated => _sunShadowMap;

    // ---- Fixture-light shadow atlas (lazily constructed) ----
    internal VkFixtureShadowAtlas FixtureShadowAtlas => _fixtureShadowAtlas ??= new VkFixtureShadowAtlas(this);
    internal VkFixtureShadowAtlas? FixtureShadowAtlasIfCreated => _fixtureShadowAtlas;

    // ---- Screen-space AO depth (lazily constructed) ----
    internal VkScreenAoDepth ScreenAoDepth => _screenAoDepth ??= new VkScreenAoDepth(this);
    internal VkScreenAoDepth? ScreenAoDepthIfCreated => _screenAoDepth;

    // ---- Screen color snapshot (lazily constructed) ----
    internal VkScreenColorSnapshot ScreenColor => _screenColor ??= new VkScreenColorSnapshot(this);
    internal VkScreenColorSnapshot? ScreenColorIfCreated => _screenColor;

    // ---- Half-resolution reflection source (lazily constructed) ----
    internal VkScreenReflectionHalf ScreenReflectionHalf => _screenReflectionHalf ??= new VkScreenReflectionHalf(this);
    internal VkScreenReflectionHalf? ScreenReflectionHalfIfCreated => _screenReflectionHalf;

    // ---- Half-resolution screen-space AO output (lazily constructed) ----
    internal VkScreenAoHalf ScreenAoHalf => _screenAoHalf ??= new VkScreenAoHalf(this);
    internal VkScreenAoHalf? ScreenAoHalfIfCreated => _screenAoHalf;

    // ---- FSR3 upscaler (lazily constructed) ----
    internal ValdeZa.Vulkan.VkBackend.Fsr3.VkFsr3Upscaler Fsr3 =>
        _fsr3 ??= new ValdeZa.Vulkan.VkBackend.Fsr3.VkFsr3Upscaler(this);

    // ---- Arena cull (lazily constructed) ----
    internal VkArenaCull ArenaCull => _arenaCull ??= new VkArenaCull(this);

    /// <summary>
    /// Non-creating accessors: unlike the properties above (which create their
    /// instance on first access), these return the lazy fields without forcing
    /// creation.
    /// </summary>
    internal VkArenaCull? ArenaCullIfCreated => _arenaCull;
    internal ValdeZa.Vulkan.VkBackend.Fsr3.VkFsr3Upscaler? Fsr3IfCreated => _fsr3;
    /// <summary>
    /// The method disposes every lazily created helper. Fields are
    /// nulled afterwards, so a later property access would create a new instance.
    /// </summary>
    private void DisposeLazyHelpers()
    {
        _arenaCull?.Dispose();
        _arenaCull = null;
        _fsr3?.Dispose();
        _fsr3 = null;
        _fixtureLights?.Dispose();
        _fixtureLights = null;
        _sunShadowMap?.Dispose();
        _sunShadowMap = null;
        _fixtureShadowAtlas?.Dispose();
        _fixtureShadowAtlas = null;
        _screenAoDepth?.Dispose();
        _screenAoDepth = null;
        _screenColor?.Dispose();
        _screenColor = null;
        _screenReflectionHalf?.Dispose();
        _screenReflectionHalf = null;
        _screenAoHalf?.Dispose();
        _screenAoHalf = null;
    }

    /// <summary>
    /// Returns a null handle outside an open frame, so callers can test Handle == 0.
    /// </summary>
    internal Silk.NET.Vulkan.CommandBuffer CurrentFrameCommandBuffer =>
        _frameCmdActive ? _frameCommandBuffer : default;

    /// <summary>
    /// Ensures a command buffer exists that will be submitted BEFORE the
    /// current frame command buffer. Lazily allocated and begun on first call —
    /// subsequent calls return the same handle. The buffer is ended and
    /// submitted ahead of the frame CB.
    /// </summary>
    internal unsafe Silk.NET.Vulkan.CommandBuffer BeginFramePreCommands()
    {
        // Pre-commands exist only while a frame is open on a live device with a real frame command
        // buffer.
        if (!_frameCmdActive || _deviceLost || _frameCommandBuffer.Handle == 0)
            return default;
        // Pre-commands are recorded on the frame-owner thread only.
        if (Environment.CurrentManagedThreadId != _frameThreadId) return default;
        // One pre-command buffer per frame. Repeated calls share it until CollectFrameSubmit takes
        // it.
        if (_framePreCommandBuffer.Handle != 0)
            return _framePreCommandBuffer;

        Silk.NET.Vulkan.CommandBuffer preCmd;
        // The command pool is also used by queue submission, so allocation and free from the pool
        // are serialized under QueueLock.
        lock (QueueLock)
        {
            var allocInfo = new Silk.NET.Vulkan.CommandBufferAllocateInfo
            {
                SType = Silk.NET.Vulkan.StructureType.CommandBufferAllocateInfo,
                CommandPool = _commandPool,
                Level = Silk.NET.Vulkan.CommandBufferLevel.Primary,
                CommandBufferCount = 1
            };
            if (_vk.AllocateCommandBuffers(_device, &allocInfo, out preCmd) != Silk.NET.Vulkan.Result.Success)
                return default;
        }

        var beginInfo = new Silk.NET.Vulkan.CommandBufferBeginInfo
        {
            SType = Silk.NET.Vulkan.StructureType.CommandBufferBeginInfo,
            Flags = Silk.NET.Vulkan.CommandBufferUsageFlags.OneTimeSubmitBit
        };
        // If begin fails, the buffer is freed straight away and is never stored, so the next call
        // will retry.
        if (_vk.BeginCommandBuffer(preCmd, &beginInfo) != Silk.NET.Vulkan.Result.Success)
        {
            lock (QueueLock)
            {
                _vk.FreeCommandBuffers(_device, _commandPool, 1, &preCmd);
            }
            return default;
        }

        _framePreCommandBuffer = preCmd;
        return preCmd;
    }

    /// <summary>
    /// Returns a pre-command buffer that will be submitted before the given
    /// buffer. Uses <see cref="BeginFramePreCommands"/> when <paramref name="active"/>
    /// is the frame CB, or delegates to the swapchain manager for the
    /// ActiveFrameCommandBuffer (used during swapchain frames).
    /// </summary>
    internal Silk.NET.Vulkan.CommandBuffer BeginPreCommandsFor(Silk.NET.Vulkan.CommandBuffer active)
    {
        if (active.Handle == 0 || _deviceLost)
            return default;
        // Another thread must not claim pre-commands while the frame owner's
        // frame is open.
        if (Environment.CurrentManagedThreadId != _frameThreadId && _frameCmdActive)
            return default;

        var frameCmd = CurrentFrameCommandBuffer;
        if (frameCmd.Handle != 0 && active.Handle == frameCmd.Handle)
            return BeginFramePreCommands();

        var mgr = _swapchainManager;
        if (mgr is not null && active.Handle == mgr.ActiveFrameCommandBuffer.Handle)
            return mgr.BeginActiveFramePreCommands();

        return default;
    }

    /// <summary>
    /// Builds the buffer array for a frame submit: ends the open frame pre-command
    /// buffer (if any) and writes both handles IN SUBMISSION ORDER, returning the
    /// count. The pre-command buffer is queued for freeing.
    /// </summary>
    private unsafe uint CollectFrameSubmit(Silk.NET.Vulkan.CommandBuffer* buffers,
        Silk.NET.Vulkan.CommandBuffer frame)
    {
        uint count = 0;
        var preCmd = _framePreCommandBuffer;
        // The field is cleared first, so the next frame starts without a pre-command buffer even
        // if End fails.
        _framePreCommandBuffer = default;
        if (preCmd.Handle != 0)
        {
            // A buffer that fails to end is left out of the submit, but it is still queued for
            // freeing.
            if (_vk.EndCommandBuffer(preCmd) == Silk.NET.Vulkan.Result.Success)
                buffers[count++] = preCmd;
            _frameCmdBuffersToFree.Add(preCmd);
        }
        // The frame buffer always comes last, so its commands run after the pre-commands. The
        // array must hold at least 2 entries.
        buffers[count++] = frame;
        return count;
    }

    // ======================================================================
    // GPU zone profiling — IGpuZoneProfiler (timestamp-query layer timings).
    // The GPU writes a bottom-of-pipe timestamp at each zone boundary on the open
    // frame command buffer. A zone always writes into the CURRENT half's window
    // [half*256 .. half*256+255]; the previous half is drained at the start of
    // each frame.
    // ======================================================================

    /// <summary>True when GPU layer timings are active.</summary>
    public bool GpuZonesEnabled => _gzEnabled;

    /// <summary>
    /// Mask of meaningful timestamp bits on the graphics queue family, or 0 when
    /// GPU layer timings are inactive.
    /// </summary>
    internal ulong GpuTimestampMask => _gzEnabled ? _gzMask : 0ul;

    internal double GpuTimestampPeriodNs => _deviceProperties.Limits.TimestampPeriod;

    /// <summary>
    /// Creates the frame and dedicated timestamp query pools and registers this
    /// context as the GPU zone profiler.
    /// </summary>
    internal unsafe void CreateGpuZonePools()
    {
        if (_gpuZonesDisabledByEnv)
        {
            Logger.Info("VkContext: GPU layer timings disabled (LS_DISABLE_GPU_LAYER_TIMINGS=1)");
            return;
        }
        uint validBits = _graphicsQueueTimestampValidBits;
        float period = _deviceProperties.Limits.TimestampPeriod;
        // A zero timestampValidBits means the queue cannot write timestamps. A non-positive period
        // would make tick-to-ms conversion meaningless.
        if (validBits == 0 || period <= 0f)
        {
            Logger.Info("VkContext: GPU layer timings unavailable " +
                        "(timestampValidBits={Bits}, timestampPeriod={Period})", validBits, period);
            return;
        }

        // 512 queries form two halves of 256, so one half can be recorded while the other half's
        // earlier results are read.
        var poolInfo = new QueryPoolCreateInfo
        {
            SType = StructureType.QueryPoolCreateInfo,
            QueryType = QueryType.Timestamp,
            QueryCount = GpuZoneHalfQueries * 2,
        };
        if (_vk.CreateQueryPool(_device, in poolInfo, null, out QueryPool framePool) != Result.Success)
        {
            Logger.Warn("VkContext: GPU layer timings — CreateQueryPool(frame) failed");
            return;
        }
        if (_vk.CreateQueryPool(_device, in poolInfo, null, out QueryPool dedicatedPool) != Result.Success)
        {
            // If the second pool fails, the first is destroyed, so the profiler is either fully
            // enabled or not enabled at all.
            _vk.DestroyQueryPool(_device, framePool, null);
            Logger.Warn("VkContext: GPU layer timings — CreateQueryPool(dedicated) failed");
            return;
        }

        _gzFramePool = framePool;
        _gzDedicatedPool = dedicatedPool;
        _gzMask = GpuZoneMath.MaskFor(validBits);
        _gzEnabled = true;
        // The profiler is published only after both pools and the mask are set.
        GpuZones.Profiler = this;
        Logger.Info("VkContext: GPU layer timings enabled — timestampValidBits={Bits}, " +
                    "{Period:F2}ns/tick", validBits, period);
    }

    /// <summary>Teardown hook, before the logical device is destroyed.</summary>
    internal unsafe void DestroyGpuZonePools()
    {
        // The global profiler is only cleared if it still points to this context.
        if (GpuZones.Profiler == this)
            GpuZones.Profiler = null;
        _gzEnabled = false;
        if (_gzFramePool.Handle != 0)
        {
            _vk.DestroyQueryPool(_device, _gzFramePool, null);
            _gzFramePool = default;
        }
        if (_gzDedicatedPool.Handle != 0)
        {
            _vk.DestroyQueryPool(_device, _gzDedicatedPool, null);
            _gzDedicatedPool = default;
        }
    }

    // ---- frame hooks (VkEngine BeginFrame/EndFrame)

    /// <summary>
    /// Frame open on <paramref name="cmd"/>. Drains the previous half's completed
    /// results, flips halves, resets the current half and starts the whole-frame zone.
    /// </summary>
    private void GpuZonesOnFrameBegin(CommandBuffer cmd)
    {
        if (!_gzEnabled || cmd.Handle == 0)
            return;
        // The half recorded last frame is drained before flipping. After the flip, this frame
        // reuses the half drained one frame earlier.
        CollectGpuZones(_gzHalf);

        _gzHalf ^= 1;
        _gzRecords[_gzHalf].Clear();
        _gzPendingDedicated.Clear();
        _gzFrameUsed = 0;
        _gzDedicatedUsed = 0;
        _gzDepth = 0;
        _gzCurrentLabel = null;

        // The current half must be reset inside the command buffer before any timestamp is written
        // into it.
        _vk.CmdResetQueryPool(cmd, _gzFramePool, HalfBase(), GpuZoneHalfQueries);
        // Slots base and base+1 hold the whole-frame zone. It is the first allocation after
        // resetting _gzFrameUsed, so it always succeeds.
        uint slot = AllocFrameSlots();                     // 2 (a half is 256 = always fits)
        _vk.CmdWriteTimestamp(cmd, PipelineStageFlags.BottomOfPipeBit, _gzFramePool, slot);
        _gzRecords[_gzHalf].Add(new GzRecord { Label = null, Slot = slot });
        _gzFrameOpen = true;
    }

    /// <summary>Closing timestamp; records readable by the next begin's drain.</summary>
    private void GpuZonesOnFrameEnd(CommandBuffer cmd)
    {
        if (!_gzEnabled || !_gzFrameOpen || cmd.Handle == 0)
            return;
        _gzFrameOpen = false;
        // The end is written into base+1, the pair allocated at frame begin.
        _vk.CmdWriteTimestamp(cmd, PipelineStageFlags.BottomOfPipeBit, _gzFramePool, HalfBase() + 1);
    }

    private uint HalfBase() => (uint)(_gzHalf * GpuZoneHalfQueries);

    /// <summary>Two zone slots in the current half; uint.MaxValue when the half is full.</summary>
    private uint AllocFrameSlots()
    {
        // Each zone uses a consecutive pair: start at slot, end at slot+1.
        if (_gzFrameUsed + 2 > GpuZoneHalfQueries)
            return uint.MaxValue;
        uint slot = HalfBase() + _gzFrameUsed;
        _gzFrameUsed += 2;
        return slot;
    }

    /// <summary>
    /// True while a zone may record: active open frame on the frame-owner thread
    /// with a real frame command buffer and no device loss.
    /// </summary>
    private bool OnFrameThread() =>
        _frameCmdActive && _gzFrameOpen && !_deviceLost &&
        Environment.CurrentManagedThreadId == _frameThreadId &&
        _frameCommandBuffer.Handle != 0;

    // ---- IGpuZoneProfiler

    public int BeginZone(string label)
    {
        if (!_gzEnabled || !OnFrameThread())
            return -2;                                     // no zone
        _gzDepth++;
        // Depth is incremented before the nested check, so every -1 token must still be ended to
        // keep the depth balanced.
        if (_gzDepth > 1)
            return -1;                                     // nested: only the parent times
        uint slot = AllocFrameSlots();
        // The depth stays incremented on overflow, and EndZone decrements it for -1.
        if (slot == uint.MaxValue)
            return -1;                                     // half full this frame
        _vk.CmdWriteTimestamp(_frameCommandBuffer, PipelineStageFlags.BottomOfPipeBit, _gzFramePool, slot);
        _gzCurrentLabel = label ?? "?";
        return (int)slot;
    }

    public void EndZone(int token)
    {
        if (token == -2)
            return;
        if (_gzDepth > 0)
            _gzDepth--;
        if (token < 0)
            return;                                        // skipped (nested/overflow): fine
        if (!_gzEnabled || !OnFrameThread())
        {
            _gzCurrentLabel = null;
            return;
        }
        uint slot = (uint)token;
        // The token must fall within the current half. A token kept across a frame flip points to
        // the other half, which has already been drained and reset.
        if (slot < HalfBase() || slot >= HalfBase() + GpuZoneHalfQueries)
        {
            _gzCurrentLabel = null;
            return;                                        // stale token from the other half
        }
        _vk.CmdWriteTimestamp(_frameCommandBuffer, PipelineStageFlags.BottomOfPipeBit, _gzFramePool, slot + 1);
        _gzRecords[_gzHalf].Add(new GzRecord { Label = _gzCurrentLabel, Slot = slot });
        _gzCurrentLabel = null;
    }

    // ---- GPU zones for dedicated submits. Such a submit is bracketed with two
    // timestamps in the dedicated pool and recorded as a zone labelled like the
    // surrounding zone + " · отд. отправка" ("… · separate submit").

    /// <summary>
    /// Writes the begin timestamp of a dedicated submit's buffer while a zone is open.
    /// </summary>
    private void GpuZonesOnDedicatedBegin(CommandBuffer cmd)
    {
        // A dedicated submit is timed only inside an open zone, and it takes the label of that
        // zone.
        if (!_gzEnabled || _gzCurrentLabel is null || cmd.Handle == 0 || !OnFrameThread())
            return;
        // The dedicated pool uses the same 256-query halves as the frame pool, with its own usage
        // counter.
        if (_gzDedicatedUsed + 2 > GpuZoneHalfQueries)
            return;                                        // half full this frame
        uint slot = HalfBase() + _gzDedicatedUsed;
        _gzDedicatedUsed += 2;
        // Each pair is reset individually on the dedicated buffer, because that buffer is
        // submitted separately from the frame's half reset.
        _vk.CmdResetQueryPool(cmd, _gzDedicatedPool, slot, 2);
        _vk.CmdWriteTimestamp(cmd, PipelineStageFlags.BottomOfPipeBit, _gzDedicatedPool, slot);
        string measuredLabel;
        if (!_gzDedicatedLabels.TryGetValue(_gzCurrentLabel, out measuredLabel))
        {
            measuredLabel = _gzCurrentLabel + " · отд. отправка";
            // The label cache is cleared once it grows past 1024 entries, which bounds memory when
            // labels vary without limit.
            if (_gzDedicatedLabels.Count > 1024)
                _gzDedicatedLabels.Clear();
            _gzDedicatedLabels[_gzCurrentLabel] = measuredLabel;
        }
        // The key is the command buffer handle, so a second begin on the same buffer replaces the
        // earlier pending entry.
        _gzPendingDedicated[cmd.Handle] = (measuredLabel, slot);
    }

    /// <summary>Closing timestamp, written on the frame-owner thread only. Unmatched
    /// entries never close and are dropped with the half.</summary>
    private void GpuZonesOnDedicatedEnd(CommandBuffer cmd)
    {
        if (!_gzEnabled || cmd.Handle == 0 || _gzPendingDedicated.Count == 0)
            return;
        if (Environment.CurrentManagedThreadId != _frameThreadId)
            return;                                        // not the frame-owner thread
        if (!_gzPendingDedicated.Remove(cmd.Handle, out (string Name, uint Slot) pair))
            return;
        _vk.CmdWriteTimestamp(cmd, PipelineStageFlags.BottomOfPipeBit, _gzDedicatedPool, pair.Slot + 1);
        _gzRecords[_gzHalf].Add(new GzRecord { Label = pair.Name, Slot = pair.Slot, Dedicated = true });
    }

    /// <summary>
    /// Drains the given half: one GetQueryPoolResults per record, then wrap-correct
    /// subtraction through GpuZoneMath and a lock-protected accumulate.
    /// </summary>
    private unsafe void CollectGpuZones(int half)
    {
        var records = _gzRecords[half];
        if (records.Count == 0)
            return;
        if (_deviceLost)
        {
            // After device loss the query results cannot be trusted, so the records are dropped
            // unread.
            records.Clear();
            return;
        }
        double periodNs = _deviceProperties.Limits.TimestampPeriod;
        double frameMs = -1.0;

        // Four ulongs with a stride of 16 bytes give [start, startAvail, end, endAvail] for the
        // two queries.
        ulong* data = stackalloc ulong[4];                 // 2 queries × (value, availability)
        lock (_gzAccLock)
        {
            foreach (GzRecord record in records)
            {
                QueryPool pool = record.Dedicated ? _gzDedicatedPool : _gzFramePool;
                Result res = _vk.GetQueryPoolResults(_device, pool, record.Slot, 2, 32,
                    data, 16, QueryResultFlags.Result64Bit | QueryResultFlags.ResultWithAvailabilityBit);
                // NotReady is accepted because the availability words below decide, for each
                // query, whether the value landed.
                if (res != Result.Success && res != Result.NotReady)
                    continue;
                if (data[1] == 0 || data[3] == 0)
                    continue;                              // a zone write didn't land
                // Wrap-correct delta using the valid-bit mask. For example, at a period of 1 ns,
                // 1,000,000 ticks give 1.0 ms. A negative result is discarded.
                double ms = GpuZoneMath.DeltaMs(data[0], data[2], _gzMask, periodNs);
                if (ms < 0)
                    continue;
                // The record with a null label is the whole-frame zone, whose end was written at
                // frame end.
                if (record.Label is null)
                    frameMs = ms;
                else
                {
                    _gzAcc[record.Label] = _gzAcc.TryGetValue(record.Label, out (long Count, double Sum) cur)
                        ? (cur.Count + 1, cur.Sum + ms)
                        : (1L, ms);
                }
            }
            // The frame time is added only when its pair was available, so _gzFrameCount counts
            // only measured frames.
            if (frameMs >= 0)
            {
                _gzFrameMsAcc += frameMs;
                _gzFrameCount++;
            }
        }
        records.Clear();
    }
}
