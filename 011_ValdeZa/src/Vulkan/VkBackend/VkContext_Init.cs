using NLog;
using Silk.NET.Core;
using Silk.NET.Vulkan;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using TorveRia.Common.Interfaces.Graphics;

namespace ValdeZa.Vulkan.VkBackend;

public sealed partial class VkContext : IDisposable, IGpuZoneProfiler
{
    /// <summary>
    /// Handle to the pipeline cache; for VkComputePipeline AND VkGraphicsPipeline.
    /// </summary>
    public PipelineCache PipelineCache => _pipelineCache;

    private static string ResolvePipelineCacheFilePath()
    {
        // When no per-user local data folder is available, the cache goes to the temp directory
        // instead.
        if (string.IsNullOrEmpty(Environment.GetFolderPath(
                Environment.SpecialFolder.LocalApplicationData)))
            return Path.Combine(Path.GetTempPath(), "pipeline_cache.bin");
        return TorveRia.Common.Utils.LsAppFolders.PipelineCacheFile;
    }

    /// <summary>
    /// Creates the shared pipeline cache, seeded from the on-disk blob unless the
    /// <c>LS_PIPELINE_CACHE</c> variable disables it or a recovery start skips loading.
    /// Falls back to an empty cache, and to no cache at all if even that fails.
    /// </summary>
    private unsafe void InitPipelineCache()
    {
        // Only "off" or "0" (case-insensitive) disable the cache. Any other value, or no value,
        // keeps it on.
        string envMode = Environment.GetEnvironmentVariable("LS_PIPELINE_CACHE");
        if (string.Equals(envMode, "off", StringComparison.OrdinalIgnoreCase) ||
            string.Equals(envMode, "0", StringComparison.OrdinalIgnoreCase))
        {
            Logger.Info("PipelineCache: disabled by LS_PIPELINE_CACHE env var");
            return;
        }

        // The path is resolved even on the recovery path, so the save later in the session still
        // targets the usual file.
        _pipelineCacheFilePath = ResolvePipelineCacheFilePath();

        byte[] blob;
        if (TorveRia.Common.Utils.GpuLossRecovery.SkipPipelineCacheLoad)
        {
            blob = null;
            // -1 marks "no file or size unknown" and selects the second message text.
            long onDiskBytes = -1;
            try
            {
                if (File.Exists(_pipelineCacheFilePath))
                    onDiskBytes = new FileInfo(_pipelineCacheFilePath).Length;
            }
            catch
            {
                // Size is informational only.
            }
            PipelineCacheLoadMode = onDiskBytes >= 0
                ? $"пропущен запуском восстановления (на диске {onDiskBytes} байт)"
                : "пропущен запуском восстановления (файла нет)";
            Logger.Warn("PipelineCache: запуск восстановления после потери устройства — файл кэша не читается ({Mode})",
                PipelineCacheLoadMode);
        }
        else
        {
            blob = TryLoadCacheBlob(_pipelineCacheFilePath);
            PipelineCacheLoadMode = blob != null ? "загружен" : "пустой (файла нет или отброшен)";
        }
        // This stays 0 whenever nothing was loaded, including a recovery start where a file does
        // exist.
        PipelineCacheLoadedBytes = blob?.Length ?? 0;

        var createInfo = new PipelineCacheCreateInfo
        {
            SType = StructureType.PipelineCacheCreateInfo,
            InitialDataSize = (nuint)(blob?.Length ?? 0),
        };

        PipelineCache cache;
        Result res;
        if (blob != null)
        {
            // The blob is pinned only for the duration of the create call, which consumes the
            // initial data.
            fixed (byte* pBlob = blob)
            {
                createInfo.PInitialData = pBlob;
                res = _vk.CreatePipelineCache(_device, &createInfo, null, &cache);
            }
        }
        else
        {
            res = _vk.CreatePipelineCache(_device, &createInfo, null, &cache);
        }

        // A rejected blob gets one retry with no initial data. Only if that also fails does the
        // session run without a cache.
        if (res != Result.Success)
        {
            Logger.Warn("PipelineCache: vkCreatePipelineCache with initialData failed ({Res}), retrying empty", res);
            createInfo.InitialDataSize = 0;
            createInfo.PInitialData = null;
            res = _vk.CreatePipelineCache(_device, &createInfo, null, &cache);
            if (res != Result.Success)
            {
                Logger.Warn("PipelineCache: vkCreatePipelineCache failed even empty ({Res}); pipeline reuse disabled this session", res);
                // _pipelineCache is left unassigned, so pipeline creation runs without a cache.
                return;
            }
        }

        _pipelineCache = cache;
        Logger.Info("PipelineCache: ready (file={Path}, loaded={Loaded} bytes)",
            _pipelineCacheFilePath, blob?.Length ?? 0);
    }

    /// <summary>
    /// Reads the on-disk cache blob and validates its header (size, version, vendor,
    /// device, driver UUID) and the stored feature fingerprint. Returns null when the
    /// blob should not be used.
    /// </summary>
    private unsafe byte[] TryLoadCacheBlob(string path)
    {
        try
        {
            if (!File.Exists(path))
                return null;

            var info = new FileInfo(path);
            // A version-one header is 32 bytes: four uints (16 bytes) plus the 16-byte UUID.
            // Shorter files are rejected before any offset is read.
            if (info.Length < 32)
            {
                Logger.Info("PipelineCache: file too small ({Len}b), starting fresh", info.Length);
                return null;
            }
            // Oversized files are dropped so that stale entries do not accumulate. The logged cap
            // is 128 MiB.
            if (!PipelineCacheSizeRule.ShouldLoad(info.Length))
            {
                Logger.Info("PipelineCache: file {Len}b > {Cap}b — starting fresh to drop entries of old shader versions",
                    info.Length, 128L * 1024 * 1024);
                return null;
            }

            byte[] blob = File.ReadAllBytes(path);

            // VkPipelineCacheHeaderVersionOne: headerSize, headerVersion, vendorID, deviceID, pipelineCacheUUID[16]
            uint headerSize = BitConverter.ToUInt32(blob, 0);
            uint headerVersion = BitConverter.ToUInt32(blob, 4);
            uint vendorId = BitConverter.ToUInt32(blob, 8);
            uint deviceId = BitConverter.ToUInt32(blob, 12);

            if (headerSize != 32 || headerVersion != 1)
            {
                Logger.Info("PipelineCache: header mismatch (size={Size}, ver={Ver}), starting fresh",
                    headerSize, headerVersion);
                return null;
            }

            if (vendorId != _deviceProperties.VendorID || deviceId != _deviceProperties.DeviceID)
            {
                Logger.Info("PipelineCache: GPU mismatch (file vendor=0x{FV:X} device=0x{FD:X}, current vendor=0x{CV:X} device=0x{CD:X}), starting fresh",
                    vendorId, deviceId, _deviceProperties.VendorID, _deviceProperties.DeviceID);
                return null;
            }

            const int uuidOffset = 16;
            const int uuidSize = 16;
            // The UUID is a fixed-size buffer in the properties struct, so it is compared byte by
            // byte through a pinned pointer.
            fixed (byte* uuid = _deviceProperties.PipelineCacheUuid)
            {
                for (int i = 0; i < uuidSize; i++)
                {
                    if (blob[uuidOffset + i] != uuid[i])
                    {
                        Logger.Info("PipelineCache: driver UUID mismatch (likely driver update), starting fresh");
                        return null;
                    }
                }
            }

            // The feature fingerprint lives in a separate key file next to the blob. A missing key
            // file reads as null and counts as a mismatch.
            string storedKey = PipelineCacheConfigKey.TryRead(PipelineCacheConfigKey.KeyPathFor(path));
            if (!PipelineCacheConfigKey.Matches(storedKey, _pipelineCacheConfigKey))
            {
                Logger.Warn("PipelineCache: файл записан при другом наборе возможностей устройства ({Reason}) — кэш конвейеров начинается с чистого листа",
                    storedKey == null ? "отпечатка нет — файл прежней версии" : "отпечаток не совпал");
                Logger.Info("PipelineCache: отпечаток сейчас: {Key}", _pipelineCacheConfigKey);
                return null;
            }

            return blob;
        }
        catch (Exception ex)
        {
            Logger.Warn(ex, "PipelineCache: load failed, starting fresh");
            return null;
        }
    }

    /// <summary>Блоб пайплайн-кэша при старте: 0 = файла не было / он скип / пуст.</summary>
    internal long PipelineCacheLoadedBytes { get; private set; }

    internal PipelineCacheInvalidation LastPipelineCacheInvalidation { get; private set; } =
        PipelineCacheInvalidation.NONE;

    internal void SavePipelineCacheSnapshot()
    {
        // Nothing is saved after disposal, because the device and cache handles are gone by then.
        if (_disposed) return;
        SavePipelineCache();
    }

    // Memory aliasing detector — every tracked VkBuffer/VkImage gets a
    // (resourceHandle → memoryHandle + size) row registered here so we can
    // detect "two alive resources share the same VkDeviceMemory".
    internal void TrackBinding(ulong resourceHandle, ulong memoryHandle, ulong size,
        bool isImage, string owner)
    {
        // Zero handles are ignored. Tracking the same resource again overwrites its row, so a
        // rebind replaces the old memory.
        if (resourceHandle == 0 || memoryHandle == 0) return;
        _resourceBindings[resourceHandle] = new BindingInfo(memoryHandle, size, isImage, owner);
    }

    internal void UntrackBinding(ulong resourceHandle)
    {
        if (resourceHandle == 0) return;
        // Untracking an unknown handle is a no-op.
        _resourceBindings.TryRemove(resourceHandle, out _);
    }

    /// <summary>
    /// Public on-demand scan: walks the full binding table, finds entries
    /// that share a memoryHandle, and logs them. Cheap when empty.
    /// </summary>
    public void CheckMemoryAliasing(string reason)
    {
        try
        {
            // The count is read before grouping. Concurrent track or untrack calls can make it
            // differ from the grouped rows.
            int alive = _resourceBindings.Count;
            var groups = _resourceBindings
                .GroupBy(kvp => kvp.Value.MemoryHandle)
                .Where(g => g.Count() > 1)
                .ToList();

            if (groups.Count == 0)
            {
                Logger.Info("[ALIAS] CHECK CLEAN — {Count} alive resources, no two share VkDeviceMemory (reason={R})",
                    alive, reason);
                return;
            }

            Logger.Error("[ALIAS] !!! ALIASING DETECTED — {N} memory handles each bound to multiple alive resources (alive={T}, reason={R})",
                groups.Count, alive, reason);

            foreach (var g in groups)
            {
                Logger.Error("[ALIAS]   memory=0x{M:X} (count={C}):",
                    g.Key, g.Count());
                foreach (var kvp in g)
                {
                    var b = kvp.Value;
                    string kind = b.IsImage ? "image" : "buffer";
                    Logger.Error("[ALIAS]     {T}=0x{H:X} size={S}B owner='{O}'",
                        kind, kvp.Key, b.Size, b.Owner);
                }
            }
        }
        catch (Exception ex)
        {
            // The scan is diagnostic only, so any exception is logged and never propagated.
            Logger.Error(ex, "[ALIAS] CheckMemoryAliasing threw");
        }
    }

    // ------------- ImageView name registry -------------

    /// <summary>
    /// Registers a human-readable name (e.g. "PlayerSkin + Mip0") for an image view.
    /// </summary>
    internal void RegisterImageViewName(ulong viewHandle, string name)
    {
        // Empty names and zero handles are not stored. A repeated handle takes the latest name.
        if (viewHandle == 0 || string.IsNullOrEmpty(name)) return;
        _imageViewNames[viewHandle] = name;
    }

    /// <summary>
    /// Removes entry when the image view is destroyed. Safe to call multiple times.
    /// </summary>
    internal void UnregisterImageViewName(ulong viewHandle)
    {
        if (viewHandle == 0) return;
        _imageViewNames.TryRemove(viewHandle, out _);
    }

    /// <summary>
    /// Returns the human-readable name for an ImageView handle, or a placeholder if unknown.
    /// </summary>
    public string GetImageViewName(ulong viewHandle)
    {
        // A zero handle gets its own placeholder, distinct from unknown non-zero handles.
        if (viewHandle == 0) return "(null)";
        return _imageViewNames.TryGetValue(viewHandle, out var name)
            ? name
            : $"(unknown 0x{viewHandle:X})";
    }

    /// <summary>
    /// Logs every live ImageView entry in the registry, sorted by name.
    /// </summary>
    internal void DumpImageViewRegistry(string reason)
    {
        // Snapshot under no explicit lock — ConcurrentDictionary.ToArray is thread-safe.
        var snapshot = _imageViewNames.ToArray();
        _nameRegistryLogger.Error("[ImageViewRegistry] DUMP — {Count} live ImageViews, reason={Reason}",
            snapshot.Length, reason);
        // Ordinal sorting keeps the dump order independent of culture.
        foreach (var (handle, name) in snapshot.OrderBy(x => x.Value, StringComparer.Ordinal))
        {
            _nameRegistryLogger.Error("[ImageViewRegistry]   0x{Handle:X16} = {Name}", handle, name);
        }
        _nameRegistryLogger.Error("[ImageViewRegistry] DUMP END");
    }

    /// <summary>Number of live ImageView entries currently tracked in the name registry.</summary>
    public int LiveImageViewNameCount => _imageViewNames.Count;

    /// <summary>
    /// True if VK_NV_device_diagnostic_checkpoints is active.
    /// </summary>
    public bool NvCheckpointsEnabled => _nvCheckpointsEnabled;

    /// <summary>
    /// Loads function pointers for vkCmdSetCheckpointNV / vkGetQueueCheckpointDataNV
    /// via vkGetDeviceProcAddr.
    /// </summary>
    private unsafe void InitNvCheckpoints()
    {
        // Both names are freed in the finally block, including on the early return when resolution
        // fails.
        IntPtr namePtr = Marshal.StringToHGlobalAnsi("vkCmdSetCheckpointNV");
        IntPtr getPtr  = Marshal.StringToHGlobalAnsi("vkGetQueueCheckpointDataNV");
        try
        {
            var cmdAddr = _vk.GetDeviceProcAddr(_device, (byte*)namePtr);
            var getAddr = _vk.GetDeviceProcAddr(_device, (byte*)getPtr);
            var cmdIntPtr = (IntPtr)cmdAddr;
            var getIntPtr = (IntPtr)getAddr;
            // The extension is enabled only if both entry points resolve. Otherwise the delegates
            // stay unset and _nvCheckpointsEnabled stays false.
            if (cmdIntPtr == IntPtr.Zero || getIntPtr == IntPtr.Zero)
            {
                Logger.Warn("VK_NV_device_diagnostic_checkpoints: failed to resolve function pointers");
                return;
            }
            _pfnCmdSetCheckpointNV = Marshal.GetDelegateForFunctionPointer<PfnCmdSetCheckpointNV>(cmdIntPtr);
            _pfnGetQueueCheckpointDataNV = Marshal.GetDelegateForFunctionPointer<PfnGetQueueCheckpointDataNV>(getIntPtr);
            _nvCheckpointsEnabled = true;
            Logger.Info("VK_NV_device_diagnostic_checkpoints: enabled — checkpoints will be dumped on DeviceLost");
        }
        finally
        {
            Marshal.FreeHGlobal(namePtr);
            Marshal.FreeHGlobal(getPtr);
        }
    }

    /// <summary>
    /// Writes a timestamp for the marker and records a vkCmdSetCheckpointNV bookmark
    /// into the given command buffer. The checkpoint part is a no-op when the extension
    /// is not loaded. The marker pointer must remain alive until the command buffer has
    /// executed on the GPU — that's why we keep a per-context dictionary of pinned
    /// markers and only free them in <see cref="DisposeNvCheckpointMarkers"/>.
    /// </summary>
    public unsafe void SetCheckpoint(CommandBuffer cb, string marker)
    {
        if (cb.Handle == 0 || string.IsNullOrEmpty(marker)) return;

        // Always write a BOTTOM_OF_PIPE timestamp for this marker — independent of
        // VK_NV_device_diagnostic_checkpoints availability.
        WriteTimestamp(cb, marker, PipelineStageFlags.BottomOfPipeBit);

        // The timestamp above is written even when the extension is off. Only the checkpoint part
        // depends on it.
        if (!_nvCheckpointsEnabled) return;

        IntPtr markerPtr;
        bool isNewPointer = false;
        // Account the marker's character bytes into AftermathCrashTracker once per
        // unique pointer.
        int markerCharBytes = 0;
        // Each distinct marker string maps to one unmanaged pointer for the whole context.
        // Repeated markers reuse it, so memory grows with the number of unique strings, not with
        // calls.
        lock (_checkpointMarkersLock)
        {
            if (!_checkpointMarkers.TryGetValue(marker, out markerPtr))
            {
                markerPtr = Marshal.StringToHGlobalAnsi(marker);
                _checkpointMarkers[marker] = markerPtr;
                isNewPointer = true;
                // The +1 counts the terminating NUL that StringToHGlobalAnsi appends. For example,
                // "abc" gives 4 bytes.
                markerCharBytes = Encoding.Default.GetByteCount(marker) + 1;
            }
        }

        // Only a freshly allocated pointer is registered, so each marker is accounted once.
        if (isNewPointer && AftermathCrashTracker.Instance is { } tracker)
            tracker.RegisterMarker(markerPtr, markerCharBytes);

        try
        {
            // A failure here only loses the bookmark and is logged. The timestamp above has
            // already been recorded.
            _pfnCmdSetCheckpointNV(cb, (void*)markerPtr);
        }
        catch (Exception ex)
        {
            Logger.Warn(ex, "VK_NV_device_diagnostic_checkpoints: CmdSetCheckpointNV failed");
        }
    }

    /// <summary>
    /// Dumps all checkpoint data for the three canonical queues (graphics, compute, present).
    /// Logged with NLog Error level so the post-mortem file captures it.
    /// </summary>
    public void DumpNvCheckpoints(string reason)
    {
        if (!_nvCheckpointsEnabled)
        {
            Logger.Warn("VK_NV checkpoints dump requested but extension is not enabled (reason={Reason})", reason);
            return;
        }

        Logger.Error("VK_NV_device_diagnostic_checkpoints DUMP — reason: {Reason}", reason);

        DumpCheckpointsForQueue("graphics", _graphicsQueue);
        // A compute or present queue that shares the graphics handle is skipped, so the same
        // checkpoints are not dumped twice.
        if (_computeQueue.Handle != _graphicsQueue.Handle && _computeQueue.Handle != 0)
            DumpCheckpointsForQueue("compute", _computeQueue);

        if (_presentQueue.Handle != _graphicsQueue.Handle && _presentQueue.Handle != 0)
            DumpCheckpointsForQueue("present", _presentQueue);

        Logger.Error("VK_NV_device_diagnostic_checkpoints DUMP END");
    }

    /// <summary>
    /// Reads VkCheckpointDataNV entries for one queue and logs them.
    /// </summary>
    private unsafe void DumpCheckpointsForQueue(string queueName, Queue queue)
    {
        if (queue.Handle == 0) return;

        try
        {
            uint count = 0;
            // This is the standard two-call query: the first call, with a null buffer, only
            // reports how many entries the queue holds.
            _pfnGetQueueCheckpointDataNV(queue, &count, null);

            if (count == 0)
            {
                Logger.Info("[NV_CHK] queue='{Q}' — no checkpoint data", queueName);
                return;
            }

            // VkCheckpointDataNV is 32 bytes on the wire (sType + pNext + stage + pCheckpointMarker).
            const int dataSize = 32;
            // The count comes back in uint, so the buffer is count × 32 bytes. For example, 5
            // checkpoints give 160 bytes. The 32-byte stride and the offsets 16 and 24 read below
            // assume 8-byte pointers.
            var buffer = new byte[count * dataSize];
            fixed (byte* pBuf = buffer)
            {
                // The second call may lower count to the number of entries it actually wrote, so
                // the loop uses the updated value.
                _pfnGetQueueCheckpointDataNV(queue, &count, pBuf);

                Logger.Error("[NV_CHK] queue='{Q}' count={Count}", queueName, count);
                for (uint i = 0; i < count; i++)
                {
                    byte* entry = pBuf + (i * dataSize);
                    // Layout of VkCheckpointDataNV:
                    //   offset  0: VkStructureType sType
                    //   offset  8: void* pNext
                    //   offset 16: VkPipelineStageFlagBits stage
                    //   offset 24: void* pCheckpointMarker
                    uint stage = *(uint*)(entry + 16);
                    IntPtr markerPtr = *(IntPtr*)(entry + 24);

                    // Marker pointers come from _checkpointMarkers and stay allocated until
                    // DisposeNvCheckpointMarkers. The dump has to run before that for these reads
                    // to see live memory.
                    string marker = markerPtr == IntPtr.Zero
                        ? "(null)"
                        : (Marshal.PtrToStringAnsi(markerPtr) ?? "(unreadable)");

                    Logger.Error("[NV_CHK]   [{Idx}] stage=0x{Stage:X8} marker='{Marker}'",
                        i, stage, marker);
                }
            }
        }
        catch (Exception ex)
        {
            Logger.Error(ex, "[NV_CHK] Failed to read checkpoints for queue '{Q}'", queueName);
        }
    }

    /// <summary>
    /// Frees all pinned NV checkpoint marker pointers.
    /// </summary>
    private void DisposeNvCheckpointMarkers()
    {
        lock (_checkpointMarkersLock)
        {
            foreach (var ptr in _checkpointMarkers.Values)
                Marshal.FreeHGlobal(ptr);
            // After clearing, a later SetCheckpoint allocates a fresh pointer instead of reusing a
            // freed one.
            _checkpointMarkers.Clear();
        }
    }

    private unsafe void PickPhysicalDevice()
    {
        uint count = 0;
        _vk.EnumeratePhysicalDevices(_instance, ref count, null);
        if (count == 0)
            throw new InvalidOperationException("No Vulkan-capable GPU found");

        var devices = new PhysicalDevice[count];
        fixed (PhysicalDevice* pDevices = devices)
            _vk.EnumeratePhysicalDevices(_instance, ref count, pDevices);

        // Prefer discrete GPU, fall back to first available
        _physicalDevice = devices[0];
        foreach (var dev in devices)
        {
            _vk.GetPhysicalDeviceProperties(dev, out var props);
            if (props.DeviceType == PhysicalDeviceType.DiscreteGpu)
            {
                _physicalDevice = dev;
                break;
            }
        }

        // The properties are queried again because the loop's props belong to whichever device was
        // last inspected.
        _vk.GetPhysicalDeviceProperties(_physicalDevice, out _deviceProperties);

        QueryAdapterLuid();

        Logger.Info("Vulkan GPU: {Name}, type={Type}, driver={DriverVer}, api={ApiVer}",
            DeviceName,
            _deviceProperties.DeviceType,
            _deviceProperties.DriverVersion,
            _deviceProperties.ApiVersion);

        // Compute/SSBO hardware limits — logged once at startup as a device-identity fact.
        var limits = _deviceProperties.Limits;
        Logger.Info(
            "Vulkan compute/SSBO limits: maxStorageBufferRange={SBR}B (~{SBRmb:F0}MB) · " +
            "maxUniformBufferRange={UBR}B · " +
            "maxComputeWorkGroupCount.x={WGCx} · " +
            "maxComputeWorkGroupInvocations={WGI} · " +
            "maxComputeWorkGroupSize.x={WGSx} · " +
            "maxComputeSharedMemorySize={SHM}B · " +
            "maxPerStageDescriptorStorageBuffers={PSB} · " +
            "maxDescriptorSetStorageBuffers={DSB} · " +
            "maxBoundDescriptorSets={BDS}",
            limits.MaxStorageBufferRange, limits.MaxStorageBufferRange / (1024.0 * 1024.0),
            limits.MaxUniformBufferRange,
            limits.MaxComputeWorkGroupCount[0],
            limits.MaxComputeWorkGroupInvocations,
            limits.MaxComputeWorkGroupSize[0],
            limits.MaxComputeSharedMemorySize,
            limits.MaxPerStageDescriptorStorageBuffers,
            limits.MaxDescriptorSetStorageBuffers,
            limits.MaxBoundDescriptorSets);

        _vk.GetPhysicalDeviceMemoryProperties(_physicalDevice, out _memoryProperties);

        // The depth format depends on the chosen physical device, so it is picked only after
        // selection.
        DepthFormat = PickDepthFormat();
        Logger.Info("Vulkan depth format: {Format}", DepthFormat);
    }

    private unsafe Format PickDepthFormat()
    {
        // Try formats in priority order
        var candidates = new[] { Format.D24UnormS8Uint, Format.D32SfloatS8Uint, Format.D32Sfloat };
        foreach (var fmt in candidates)
        {
            _vk.GetPhysicalDeviceFormatProperties(_physicalDevice, fmt, out var props);
            // Only optimal tiling is checked, because depth attachments use optimal-tiled images.
            if ((props.OptimalTilingFeatures & FormatFeatureFlags.DepthStencilAttachmentBit) != 0)
                return fmt;
        }
        // Fallback — D32 should always be supported
        Logger.Warn("No supported depth format found, defaulting to D32_SFLOAT");
        return Format.D32Sfloat;
    }

    /// <summary>
    /// Anisotropic filtering degree for a text texture sampler, or 1 (isotropic).
    /// Returns 1 when anisotropy is unsupported, the mip chain is absent, or the
    /// sampler's min filter isn't LINEAR. Otherwise 8×, or the value of
    /// <c>LS_TEXTURE_ANISOTROPY</c> (read once per session), clamped to the device limit.
    /// </summary>
    internal float TextureAnisotropyFor(Filter minFilter, uint mipLevels)
    {
        // Any of these conditions forces isotropic filtering before the environment variable is
        // ever read.
        if (!_samplerAnisotropySupported || mipLevels <= 1 || minFilter != Filter.Linear)
            return 1f;

        // The variable is read once. A missing or unparsable value leaves the override null, so
        // the default of 8 applies.
        if (!_anisotropyOverrideRead)
        {
            _anisotropyOverrideRead = true;
            string envValue = Environment.GetEnvironmentVariable("LS_TEXTURE_ANISOTROPY");
            if (!string.IsNullOrWhiteSpace(envValue) &&
                float.TryParse(envValue, NumberStyles.Float, CultureInfo.InvariantCulture, out var parsed))
                _anisotropyOverride = parsed;
        }

        // For example, LS_TEXTURE_ANISOTROPY=16 on a device whose limit is 8 gives 8. A value of
        // 0.5 gives 1.
        return ClampAnisotropy(_anisotropyOverride ?? 8f, _deviceProperties.Limits.MaxSamplerAnisotropy);
    }

    /// <summary>
    /// Clamps the wanted anisotropy to [1, deviceMax]; NaN or values below 1 give 1.
    /// </summary>
    public static float ClampAnisotropy(float wanted, float deviceMax)
    {
        // The explicit NaN check is needed because comparisons with NaN are false, so NaN would
        // otherwise fall through to Math.Min.
        if (float.IsNaN(wanted) || wanted < 1f)
            return 1f;
        // A reported limit below 1 is treated as 1, so the result never drops under isotropic.
        if (deviceMax < 1f)
            deviceMax = 1f;
        return Math.Min(wanted, deviceMax);
    }

    /// <summary>
    /// Generates the mip chain of an image in a one-shot command buffer.
    /// mipLevels &lt;= 1 is a no-op.
    ///
    /// Synchronous: submits a one-shot command buffer and waits for it.
    /// </summary>
    public void GenerateMipmaps2D(Image image, int width, int height, uint mipLevels,
        ImageLayout mip0CurrentLayout)
    {
        if (mipLevels <= 1) return;
        var cmd = BeginSingleTimeCommands("GenerateMipmaps2D");
        // If the one-shot command buffer cannot be begun, the mips are silently left ungenerated.
        if (cmd.Handle == 0) return;
        RecordGenerateMipmaps2D(cmd, image, width, height, mipLevels, mip0CurrentLayout, 0);
        EndSingleTimeCommands(cmd, "GenerateMipmaps2D", hasSelfBarrier: true);
    }

    /// <summary>
    /// Records a per-mip vkCmdBlitImage chain into a caller-supplied command buffer,
    /// so uploads and blits can share a single submit.
    /// </summary>
    /// <remarks>
    /// <para>
    /// Mip0 is expected to be in <paramref name="mip0CurrentLayout"/> on entry —
    /// typically <see cref="ImageLayout.TransferDstOptimal"/> from a preceding
    /// CmdCopyBufferToImage. The function transitions mip0 → TransferSrcOptimal
    /// before the blits and finally every mip to <see cref="ImageLayout.ShaderReadOnlyOptimal"/>
    /// at the end (one combined barrier).
    /// </para>
    /// <para>
    /// If <paramref name="mipLevels"/> &lt;= 1 the call is a no-op.
    /// </para>
    /// </remarks>
    public unsafe void RecordGenerateMipmaps2D(CommandBuffer cmd, Image image, int width, int height,
        uint mipLevels, ImageLayout mip0CurrentLayout, uint arrayLayer = 0)
    {
        if (mipLevels <= 1) return;

        // Mip0: current → TransferSrcOptimal for the blit source.
        var preBarrier = new ImageMemoryBarrier
        {
            SType = StructureType.ImageMemoryBarrier,
            OldLayout = mip0CurrentLayout,
            NewLayout = ImageLayout.TransferSrcOptimal,
            SrcQueueFamilyIndex = Vk.QueueFamilyIgnored,
            DstQueueFamilyIndex = Vk.QueueFamilyIgnored,
            Image = image,
            SubresourceRange = new ImageSubresourceRange
            {
                AspectMask = ImageAspectFlags.ColorBit,
                BaseMipLevel = 0,
                LevelCount = 1,
                BaseArrayLayer = arrayLayer,
                LayerCount = 1,
            },
            SrcAccessMask = mip0CurrentLayout == ImageLayout.ShaderReadOnlyOptimal
                ? AccessFlags.ShaderReadBit
                : AccessFlags.TransferWriteBit,
            DstAccessMask = AccessFlags.TransferReadBit,
        };

        var preStage = mip0CurrentLayout == ImageLayout.ShaderReadOnlyOptimal
            ? PipelineStageFlags.FragmentShaderBit
            : PipelineStageFlags.TransferBit;

        _vk.CmdPipelineBarrier(cmd,
            preStage,
            PipelineStageFlags.TransferBit,
            0, 0, null, 0, null, 1, &preBarrier);

        // All non-zero mips: Undefined → TransferDstOptimal (first touch).
        // Source stage is TOP_OF_PIPE since the upcoming blit-write is the
        // first touch on those mips — there's nothing to sync against.
        var allocBarrier = new ImageMemoryBarrier
        {
            SType = StructureType.ImageMemoryBarrier,
            OldLayout = ImageLayout.Undefined,
            NewLayout = ImageLayout.TransferDstOptimal,
            SrcQueueFamilyIndex = Vk.QueueFamilyIgnored,
            DstQueueFamilyIndex = Vk.QueueFamilyIgnored,
            Image = image,
            SubresourceRange = new ImageSubresourceRange
            {
                AspectMask = ImageAspectFlags.ColorBit,
                BaseMipLevel = 1,
                LevelCount = mipLevels - 1,
                BaseArrayLayer = arrayLayer,
                LayerCount = 1,
            },
            SrcAccessMask = 0,
            DstAccessMask = AccessFlags.TransferWriteBit,
        };
        _vk.CmdPipelineBarrier(cmd,
            PipelineStageFlags.TopOfPipeBit,
            PipelineStageFlags.TransferBit,
            0, 0, null, 0, null, 1, &allocBarrier);

        int mipWidth = width, mipHeight = height;
        // Each level is blitted from the one above it. For example, 100×60 with 4 levels gives
        // 50×30, then 25×15, then 12×7.
        for (uint i = 1; i < mipLevels; i++)
        {
            // Each dimension is clamped to 1 on its own, so non-square images keep halving along
            // the longer side.
            int nextWidth  = Math.Max(mipWidth  >> 1, 1);
            int nextHeight = Math.Max(mipHeight >> 1, 1);

            var blit = new ImageBlit
            {
                SrcOffsets = new ImageBlit.SrcOffsetsBuffer
                {
                    Element0 = new Offset3D(0, 0, 0),
                    Element1 = new Offset3D(mipWidth, mipHeight, 1),
                },
                DstOffsets = new ImageBlit.DstOffsetsBuffer
                {
                    Element0 = new Offset3D(0, 0, 0),
                    Element1 = new Offset3D(nextWidth, nextHeight, 1),
                },
                SrcSubresource = new ImageSubresourceLayers
                {
                    AspectMask = ImageAspectFlags.ColorBit,
                    MipLevel = i - 1,
                    BaseArrayLayer = arrayLayer,
                    LayerCount = 1,
                },
                DstSubresource = new ImageSubresourceLayers
                {
                    AspectMask = ImageAspectFlags.ColorBit,
                    MipLevel = i,
                    BaseArrayLayer = arrayLayer,
                    LayerCount = 1,
                },
            };

            _vk.CmdBlitImage(cmd,
                image, ImageLayout.TransferSrcOptimal,
                image, ImageLayout.TransferDstOptimal,
                1, &blit, Filter.Linear);

            // Mip i TransferDstOptimal → TransferSrcOptimal so it can be
            // sourced by the next iteration (and matches the final barrier).
            var barrier = new ImageMemoryBarrier
            {
                SType = StructureType.ImageMemoryBarrier,
                OldLayout = ImageLayout.TransferDstOptimal,
                NewLayout = ImageLayout.TransferSrcOptimal,
                SrcQueueFamilyIndex = Vk.QueueFamilyIgnored,
                DstQueueFamilyIndex = Vk.QueueFamilyIgnored,
                Image = image,
                SubresourceRange = new ImageSubresourceRange
                {
                    AspectMask = ImageAspectFlags.ColorBit,
                    BaseMipLevel = i,
                    LevelCount = 1,
                    BaseArrayLayer = arrayLayer,
                    LayerCount = 1,
                },
                SrcAccessMask = AccessFlags.TransferWriteBit,
                DstAccessMask = AccessFlags.TransferReadBit,
            };
            _vk.CmdPipelineBarrier(cmd,
                PipelineStageFlags.TransferBit,
                PipelineStageFlags.TransferBit,
                0, 0, null, 0, null, 1, &barrier);

            mipWidth = nextWidth;
            mipHeight = nextHeight;
        }

        // Final: every mip → ShaderReadOnlyOptimal.
        var finalBarrier = new ImageMemoryBarrier
        {
            SType = StructureType.ImageMemoryBarrier,
            OldLayout = ImageLayout.TransferSrcOptimal,
            NewLayout = ImageLayout.ShaderReadOnlyOptimal,
            SrcQueueFamilyIndex = Vk.QueueFamilyIgnored,
            DstQueueFamilyIndex = Vk.QueueFamilyIgnored,
            Image = image,
            SubresourceRange = new ImageSubresourceRange
            {
                AspectMask = ImageAspectFlags.ColorBit,
                BaseMipLevel = 0,
                LevelCount = mipLevels,
                BaseArrayLayer = arrayLayer,
                LayerCount = 1,
            },
            SrcAccessMask = AccessFlags.TransferReadBit,
            DstAccessMask = AccessFlags.ShaderReadBit,
        };
        // The image is made visible to both fragment and compute shaders.
        _vk.CmdPipelineBarrier(cmd,
            PipelineStageFlags.TransferBit,
            PipelineStageFlags.FragmentShaderBit | PipelineStageFlags.ComputeShaderBit,
            0, 0, null, 0, null, 1, &finalBarrier);
    }
}
