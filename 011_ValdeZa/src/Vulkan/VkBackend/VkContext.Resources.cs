/*
 * Creates and tracks the Vulkan resources of the context and watches the GPU for trouble. Buffers
 * and images each get their own device memory allocation, and are bound at offset 0. The memory
 * for each is chosen by scanning the physical device's memory types for the needed property bits.
 * Each allocation is counted, can be tagged with its origin, and is checked against recently freed
 * handles. A staging path copies host data into a device buffer chunk by chunk through one reused
 * host-visible buffer. Alongside this, GPU zone timings are drained under a lock, repeated
 * fence-wait timeouts become a device-lost state, and validation-layer messages are rate-limited
 * per message id.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;  // Marshal
using NLog;
using Silk.NET.Vulkan;
using Silk.NET.Vulkan.Extensions.KHR;
using Silk.NET.Vulkan.Extensions.EXT;
using Buffer = Silk.NET.Vulkan.Buffer;
using Debug = System.Diagnostics.Debug;
using Semaphore = Silk.NET.Vulkan.Semaphore;

namespace ValdeZa.Vulkan.VkBackend;

/// <summary>
/// Vulkan context: device, memory and resource creation.
/// </summary>
public sealed partial class VkContext : IDisposable, TorveRia.Common.Interfaces.Graphics.IGpuZoneProfiler
{
    /// <summary>Returns the accumulated GPU zone timings (frame count, frame ms, per-zone
    /// count and ms) and resets the accumulators.</summary>
    public (int, double, List<(string, long, double)>) ConsumeGpuZoneTimings()
    {
        // Copying and resetting inside one lock makes the snapshot and the reset a single step for
        // any other code that also takes _gzAccLock.
        lock (_gzAccLock)
        {
            // The dictionary is flattened into a new list so later frames cannot change what the
            // caller received. In each value, the first item is the zone's count and the second
            // its accumulated milliseconds.
            var zones = new List<(string, long, double)>(_gzAcc.Count);
            foreach (var entry in _gzAcc)
            {
                zones.Add((entry.Key, entry.Value.Item1, entry.Value.Item2));
            }
            var result = (_gzFrameCount, _gzFrameMsAcc, zones);
            // Clearing after the snapshot starts the next window from zero, so the next call
            // reports only what was accumulated after this one.
            _gzAcc.Clear();
            _gzFrameMsAcc = 0d;
            _gzFrameCount = 0;
            return result;
        }
    }

    /// <summary>True once a GPU hang was detected.</summary>
    public bool IsGpuHung => _gpuHung;

    /// <summary>How long the GPU has made no progress across fence waits, in milliseconds.</summary>
    public double GpuStuckMs => _hangWatch.StuckMs(HangWatchNow());

    /// <summary>
    /// Converts the Stopwatch timestamp into 100-nanosecond units (10,000,000 per second). Whole
    /// seconds and the remainder are scaled separately, so ts * 10,000,000 is never formed and
    /// cannot overflow. Example: with Frequency 3,000,000 and ts 7,500,000, the first term is 2 *
    /// 10,000,000 and the second is 1,500,000 * 10,000,000 / 3,000,000 = 5,000,000. Together they
    /// give 25,000,000, which is 2.5 s.
    /// </summary>
    private static long HangWatchNow()
    {
        var ts = Stopwatch.GetTimestamp();
        var freq = Stopwatch.Frequency;
        return ts / freq * 10_000_000L + ts % freq * 10_000_000L / freq;
    }

    /// <summary>
    /// Called when a fence wait times out. Nothing is declared until the hang watch's NoteTimeout
    /// returns true. Only then is the device marked hung and lost, and the op trace and checkpoints
    /// dumped.
    /// </summary>
    private void NoteGpuWaitTimeout(string @where)
    {
        // Once the device is lost, later timeouts return here, so the error log and both dumps
        // happen at most once per loss.
        if (_deviceLost) return;
        var now = HangWatchNow();
        if (!_hangWatch.NoteTimeout(now)) return;
        // Both flags are set before logging and dumping, so any timeout noted after this point
        // returns at the device-lost check above.
        _gpuHung = true;
        _deviceLost = true;
        var reason = $"GPU hang: ожидания забора истекают {_hangWatch.StuckMs(now) / 1000d:F0} с подряд " +
                     $"({_hangWatch.Timeouts} раз), последнее — {@where}";
        Logger.Error("VkContext: видеокарта зависла — работа не завершается, устройство считается потерянным. {Reason}", reason);
        DumpGpuOpTrace(reason);
        DumpNvCheckpoints(reason);
    }

    /// <summary>
    /// Counterpart of NoteGpuWaitTimeout. It passes a completed fence wait to the hang watch, whose
    /// state decides both GpuStuckMs and when a run of timeouts counts as a hang.
    /// </summary>
    private void NoteGpuWaitProgress()
    {
        _hangWatch.NoteProgress();
    }

    /// <summary>
    /// Debug-utils messenger callback. Messages are counted per message id. The first five of each
    /// id are logged in full at a level matching their severity; after that, only every 1000th
    /// occurrence produces a one-line summary. Example: for one id, calls 1–5 log their text, 6–999
    /// are dropped, and 1000 and 2000 log summaries. Returning 0 (VK_FALSE) lets the Vulkan call
    /// that raised the message carry on.
    /// </summary>
    private static unsafe uint VulkanDebugCallback(
        DebugUtilsMessageSeverityFlagsEXT severity,
        DebugUtilsMessageTypeFlagsEXT types,
        DebugUtilsMessengerCallbackDataEXT* pCallbackData,
        void* pUserData)
    {
        var messageId = pCallbackData->MessageIdNumber;
        // Ids in the suppression set are dropped before counting, so they never reach the counters
        // or the log.
        if (_suppressedMessageIds.Contains(messageId)) return 0;

        long count;
        bool logFull, logSummary;
        // Vulkan may invoke the callback from any thread that makes Vulkan calls, so reading,
        // incrementing and storing the count happen under one lock.
        lock (_validationCounterLock)
        {
            _validationCounters.TryGetValue(messageId, out count);
            count++;
            _validationCounters[messageId] = count;
            logFull = count <= 5;
            logSummary = !logFull && count % 1000 == 0;
        }
        // Returning before marshalling avoids converting the native strings of messages that will
        // not be logged.
        if (!logFull && !logSummary) return 0;

        // The message and id name are native ANSI strings owned by the layer. They are copied into
        // managed strings here, with placeholders when null.
        var message = Marshal.PtrToStringAnsi((nint)pCallbackData->PMessage) ?? "(null)";
        var idName = Marshal.PtrToStringAnsi((nint)pCallbackData->PMessageIdName) ?? "";

        if (logSummary)
        {
            // Summaries use only two levels: Warn for errors and warnings, Info for everything
            // else.
            var serious = severity.HasFlag(DebugUtilsMessageSeverityFlagsEXT.ErrorBitExt) ||
                          severity.HasFlag(DebugUtilsMessageSeverityFlagsEXT.WarningBitExt);
            Logger.Log(serious ? LogLevel.Warn : LogLevel.Info,
                "[VK VALIDATION] {Id} fired {Count} times — further occurrences suppressed.", idName, count);
            return 0;
        }

        if (severity.HasFlag(DebugUtilsMessageSeverityFlagsEXT.ErrorBitExt))
            Logger.Error("[VK VALIDATION] {Id}: {Msg}", idName, message);
        else if (severity.HasFlag(DebugUtilsMessageSeverityFlagsEXT.WarningBitExt))
            Logger.Warn("[VK VALIDATION] {Id}: {Msg}", idName, message);
        else
            Logger.Info("[VK VALIDATION] {Id}: {Msg}", idName, message);
        return 0;
    }

    /// <summary>Records a freed memory handle so a near-term re-allocate of the same VALUE
    /// can be flagged.</summary>
    internal void RecordMemoryFreed(ulong handle)
    {
        // A zero handle is the null handle and is not recorded.
        if (handle == 0) return;
        // A later free of the same handle value overwrites the timestamp, so the window is
        // measured from the most recent free.
        _recentlyFreedMemory[handle] = Environment.TickCount64;
    }
    /// <summary>
    /// Called right after an allocation. If the new handle equals one freed within
    /// MemoryAliasWindowMs, a warning is logged with the age. Example: a handle freed at tick
    /// 10,000 and returned again at tick 10,040 logs age 40, provided the window is at least 40 ms.
    /// An age exactly equal to the window still warns.
    /// </summary>
    private void CheckMemoryAlias(ulong newHandle)
    {
        if (newHandle == 0) return;
        if (!_recentlyFreedMemory.TryGetValue(newHandle, out var freedAt)) return;
        var age = Environment.TickCount64 - freedAt;
        // Stale entries are removed lazily, only when their handle value is allocated again. An
        // entry still inside the window is kept and warns again on each further reuse within it.
        if (age > MemoryAliasWindowMs) { _recentlyFreedMemory.TryRemove(newHandle, out _); return; }
        Logger.Warn("[VKMEM_ALIAS] handle=0x{H:X} reused {Age}ms after free (window={Win}ms) thread={Tid}",
            newHandle, age, MemoryAliasWindowMs, Environment.CurrentManagedThreadId);
    }
    /// <summary>
    /// Records origin and size per allocation only while origin tracking is on. A repeated handle
    /// replaces the earlier entry, so the map holds one entry per handle value.
    /// </summary>
    private void TrackLiveMemory(ulong memHandle, ulong size)
    {
        if (!VkGraphicsDevice.TrackResourceOrigins || memHandle == 0) return;
        var origin = VkGraphicsDevice.CaptureOrigin() ?? "(unknown)";
        _liveDeviceMemory[memHandle] = (origin, size);
    }
    /// <summary>
    /// Removes the entry whatever the tracking switch says, so entries made while tracking was on
    /// are still cleared after it is turned off.
    /// </summary>
    internal void UntrackLiveMemory(ulong memHandle)
    {
        if (memHandle == 0) return;
        _liveDeviceMemory.TryRemove(memHandle, out _);
    }
    /// <summary>Live device allocations grouped by creation origin, most allocations first
    /// (diagnostics / leak hunting). Empty when tracking is off.</summary>
    public IReadOnlyList<(string origin, int count, long bytes)> GetLiveMemoryByOrigin() =>
        _liveDeviceMemory.Values.GroupBy(v => v.Item1)
            .Select(g => (g.Key, g.Count(), (long)g.Sum(v => (double)v.Item2)))
            .OrderByDescending(t => t.Item2).ToList();
    /// <summary>
    /// Counts the entries recorded while origin tracking was on, minus those untracked since.
    /// </summary>
    public int LiveDeviceMemoryCount => _liveDeviceMemory.Count;
    public uint FindMemoryType(uint typeFilter, MemoryPropertyFlags properties)
    {
        // Bit i of typeFilter set means memory type i is allowed for the resource. The first
        // allowed type whose flags include every requested bit wins, and extra flags on the type
        // do not disqualify it. Example: filter 0b0110 allows types 1 and 2; if both are
        // host-visible and host-visible is requested, 1 is returned.
        for (var i = 0u; i < _memoryProperties.MemoryTypeCount; i++)
        {
            if ((typeFilter & (1u << (int)i)) != 0 &&
                (_memoryProperties.MemoryTypes[(int)i].PropertyFlags & properties) == properties)
            {
                return i;
            }
        }
        throw new InvalidOperationException($"Failed to find suitable memory type (filter={typeFilter}, flags={properties})");
    }

    /// <summary>
    /// Memory type selection with fallback: REQUIRED flags must be present; PREFERRED flags
    /// are added only if a matching type exists.
    /// </summary>
    /// <returns>(memoryTypeIndex, the flags actually found).</returns>
    public (uint index, MemoryPropertyFlags flags) FindMemoryTypePrefer(uint typeFilter, MemoryPropertyFlags required, MemoryPropertyFlags preferred)
    {
        // The first pass wants every required and preferred bit. Only if no allowed type has them
        // all does the second pass settle for the required bits. The returned flags are the set
        // that was matched, not the type's full flags, so testing a preferred bit in them tells
        // whether the first pass succeeded.
        var ideal = required | preferred;
        // First pass: best = required + preferred.
        for (var i = 0u; i < _memoryProperties.MemoryTypeCount; i++)
        {
            if ((typeFilter & (1u << (int)i)) != 0 &&
                (_memoryProperties.MemoryTypes[(int)i].PropertyFlags & ideal) == ideal)
                return (i, ideal);
        }
        // Fallback: required only.
        for (var i = 0u; i < _memoryProperties.MemoryTypeCount; i++)
        {
            if ((typeFilter & (1u << (int)i)) != 0 &&
                (_memoryProperties.MemoryTypes[(int)i].PropertyFlags & required) == required)
                return (i, required);
        }
        throw new InvalidOperationException($"Failed to find suitable memory type (filter={typeFilter}, required={required}, preferred={preferred})");
    }

    // ══════════════════════════════════════════════════════════════════════════
    // Memory Allocation
    // ══════════════════════════════════════════════════════════════════════════

    public unsafe DeviceMemory AllocateMemory(MemoryRequirements requirements, MemoryPropertyFlags properties)
    {
        // Memory type lookup throws before any Vulkan call when nothing fits, so a failed lookup
        // leaves nothing allocated.
        var allocInfo = new MemoryAllocateInfo
        {
            SType = StructureType.MemoryAllocateInfo,
            AllocationSize = requirements.Size,
            MemoryTypeIndex = FindMemoryType(requirements.MemoryTypeBits, properties)
        };

        DeviceMemory memory;
        var result = _vk.AllocateMemory(_device, &allocInfo, null, &memory);
        if (result != Result.Success)
            throw new InvalidOperationException($"Failed to allocate device memory: {result}");
        // Counters, origin tracking and the alias check run only after a successful allocation; a
        // failure throws above without touching them.
        TrackAllocation((long)requirements.Size);
        TrackLiveMemory(memory.Handle, requirements.Size);

        // The alias check compares the handle just returned, so it must follow the allocation.
        CheckMemoryAlias(memory.Handle);
        Logger.Log(VkHandleLog.Level, "[VKMEM] ALLOCATE handle=0x{H:X} size={Size}B typeIdx={Type} thread={Tid}", memory.Handle,
            requirements.Size, allocInfo.MemoryTypeIndex,
            Environment.CurrentManagedThreadId);
        return memory;
    }

    /// <summary>
    /// Create a buffer whose backing memory must be HOST_VISIBLE | HOST_COHERENT and
    /// prefers HOST_CACHED. Same layout as <see cref="CreateBuffer"/>:
    /// memory bound at offset 0 (single buffer, no suballocation).
    /// </summary>
    /// <returns>(buffer, memory, hostCached) — whether the chosen memory type is host-cached.</returns>
    public unsafe (Buffer buffer, DeviceMemory memory, bool hostCached) CreateBufferPreferCached(
        ulong size, BufferUsageFlags usage)
    {
        var bufferInfo = new BufferCreateInfo
        {
            SType = StructureType.BufferCreateInfo,
            Size = size,
            Usage = usage,
            SharingMode = SharingMode.Exclusive
        };

        Buffer buffer;
        var result = _vk.CreateBuffer(_device, &bufferInfo, null, &buffer);
        if (result != Result.Success)
            throw new InvalidOperationException($"Failed to create buffer: {result}");

        MemoryRequirements requirements;
        _vk.GetBufferMemoryRequirements(_device, buffer, &requirements);

        // Required: host-visible + host-coherent. Preferred: host-cached.
        var reqFlags = MemoryPropertyFlags.HostVisibleBit | MemoryPropertyFlags.HostCoherentBit;
        var prefFlags = MemoryPropertyFlags.HostCachedBit;
        // Host-cached is only a preference. Without a cached host-visible coherent type, the
        // buffer still gets uncached host memory and hostCached comes back false.
        var (memType, chosenFlags) = FindMemoryTypePrefer(requirements.MemoryTypeBits, reqFlags, prefFlags);
        var hostCached = (chosenFlags & MemoryPropertyFlags.HostCachedBit) != 0;

        var allocInfo = new MemoryAllocateInfo
        {
            SType = StructureType.MemoryAllocateInfo,
            AllocationSize = requirements.Size,
            MemoryTypeIndex = memType
        };

        DeviceMemory memory;
        result = _vk.AllocateMemory(_device, &allocInfo, null, &memory);
        if (result != Result.Success)
            throw new InvalidOperationException($"Failed to allocate device memory: {result}");
        TrackAllocation((long)requirements.Size);
        TrackLiveMemory(memory.Handle, requirements.Size);

        CheckMemoryAlias(memory.Handle);
        Logger.Log(VkHandleLog.Level, "[VKMEM] ALLOCATE handle=0x{H:X} size={Size}B typeIdx={Type} cached={Cached} thread={Tid}",
            memory.Handle, requirements.Size, memType, hostCached, Environment.CurrentManagedThreadId);

        Logger.Log(VkHandleLog.Level, "[VKBUF] CREATE handle=0x{H:X} size={Size}B usage=0x{U:X} memory=0x{M:X} cached={Cached} thread={Tid}",
            buffer.Handle, size, (ulong)usage, memory.Handle, hostCached, Environment.CurrentManagedThreadId);

        // The allocation is exactly the buffer's required size and is bound at offset 0, so this
        // buffer owns all of it.
        _vk.BindBufferMemory(_device, buffer, memory, 0);
        TrackBinding(buffer.Handle, memory.Handle, requirements.Size, isImage: false, "CreateBufferPreferCached");
        return (buffer, memory, hostCached);
    }

    /// <summary>
    /// Like <see cref="CreateBufferPreferCached"/>, but the HOST_VISIBLE | HOST_COHERENT
    /// backing memory prefers DEVICE_LOCAL. If the device-local allocation itself fails,
    /// it is retried once on a host-visible | host-coherent type. Memory is bound at
    /// offset 0 (single buffer, no suballocation).
    /// </summary>
    /// <returns>(buffer, memory, deviceLocal) — deviceLocal false ⇒ host fallback taken.</returns>
    public unsafe (Buffer buffer, DeviceMemory memory, bool deviceLocal) CreateBufferPreferDeviceLocal(
        ulong size, BufferUsageFlags usage)
    {
        var bufferInfo = new BufferCreateInfo
        {
            SType = StructureType.BufferCreateInfo,
            Size = size,
            Usage = usage,
            SharingMode = SharingMode.Exclusive
        };

        Buffer buffer;
        var result = _vk.CreateBuffer(_device, &bufferInfo, null, &buffer);
        if (result != Result.Success)
            throw new InvalidOperationException($"Failed to create buffer: {result}");

        MemoryRequirements requirements;
        _vk.GetBufferMemoryRequirements(_device, buffer, &requirements);

        // Required: host-visible + host-coherent. Preferred: device-local.
        var reqFlags = MemoryPropertyFlags.HostVisibleBit | MemoryPropertyFlags.HostCoherentBit;
        var prefFlags = MemoryPropertyFlags.DeviceLocalBit;
        // A type that is device-local as well as host-visible and coherent is chosen when one is
        // allowed. Otherwise plain host-visible coherent memory is used and deviceLocal comes back
        // false.
        var (memType, chosenFlags) = FindMemoryTypePrefer(requirements.MemoryTypeBits, reqFlags, prefFlags);
        var deviceLocal = (chosenFlags & MemoryPropertyFlags.DeviceLocalBit) != 0;

        var allocInfo = new MemoryAllocateInfo
        {
            SType = StructureType.MemoryAllocateInfo,
            AllocationSize = requirements.Size,
            MemoryTypeIndex = memType
        };

        DeviceMemory memory;
        result = _vk.AllocateMemory(_device, &allocInfo, null, &memory);
        if (result != Result.Success)
        {
            // Device-local type existed per FindMemoryTypePrefer but the allocation
            // itself failed — retry once on the host-visible|host-coherent type
            // before giving up.
            if (deviceLocal)
            {
                // The fallback type must still have the required bits; FindMemoryType throws if
                // none does.
                var hostMemType = FindMemoryType(requirements.MemoryTypeBits, reqFlags);
                allocInfo.MemoryTypeIndex = hostMemType;
                result = _vk.AllocateMemory(_device, &allocInfo, null, &memory);
                // deviceLocal is cleared before the retry's result is checked. A failed retry
                // throws anyway, so only a successful retry reports false.
                deviceLocal = false;
            }
            if (result != Result.Success)
            {
                // The buffer has no memory bound yet, so it is destroyed directly before throwing,
                // leaving the caller nothing to clean up.
                _vk.DestroyBuffer(_device, buffer, null);
                throw new InvalidOperationException($"Failed to allocate device memory: {result}");
            }
        }
        TrackAllocation((long)requirements.Size);
        TrackLiveMemory(memory.Handle, requirements.Size);

        CheckMemoryAlias(memory.Handle);
        Logger.Log(VkHandleLog.Level, "[VKMEM] ALLOCATE handle=0x{H:X} size={Size}B typeIdx={Type} deviceLocal={Local} thread={Tid}",
            memory.Handle, requirements.Size, allocInfo.MemoryTypeIndex, deviceLocal, Environment.CurrentManagedThreadId);

        Logger.Log(VkHandleLog.Level, "[VKBUF] CREATE handle=0x{H:X} size={Size}B usage=0x{U:X} memory=0x{M:X} deviceLocal={Local} thread={Tid}",
            buffer.Handle, size, (ulong)usage, memory.Handle, deviceLocal, Environment.CurrentManagedThreadId);

        _vk.BindBufferMemory(_device, buffer, memory, 0);
        TrackBinding(buffer.Handle, memory.Handle, requirements.Size, isImage: false, "CreateBufferPreferDeviceLocal");
        return (buffer, memory, deviceLocal);
    }

    /// <summary>
    /// Cached size of the largest DEVICE_LOCAL memory heap the GPU exposes. Returns 0
    /// if the physical device exposes no DEVICE_LOCAL heap, in which case the caller
    /// should fall back to a safe default.
    /// </summary>
    public ulong DeviceLocalHeapBytes
    {
        get
        {
            // Zero doubles as "not computed yet". When no heap is device-local, the scan repeats
            // on every read and keeps returning 0. Only heaps are compared, not memory types.
            // Example: an 8 GiB device-local heap and a 16 GiB host heap give 8 GiB.
            if (_deviceLocalHeapBytes != 0) return _deviceLocalHeapBytes;
            ulong max = 0;
            for (var i = 0; i < (int)_memoryProperties.MemoryHeapCount; ++i)
            {
                var heap = _memoryProperties.MemoryHeaps[i];
                var isDeviceLocal = ((uint)heap.Flags & (uint)MemoryHeapFlags.DeviceLocalBit) != 0;
                if (isDeviceLocal && heap.Size > max) max = heap.Size;
            }
            _deviceLocalHeapBytes = max;
            return max;
        }
    }

    /// <summary>Whether the device has VK_EXT_memory_budget enabled.</summary>
    public bool MemoryBudgetSupported => _memoryBudgetSupported;

    /// <summary>
    /// Uploads <paramref name="bytes"/> from host memory into <paramref name="dst"/> through a
    /// host-visible staging buffer, in chunks of at most <paramref name="chunkBytes"/>; each
    /// chunk is copied in its own dedicated command buffer. The staging buffer is released
    /// through a deferred destroy. Returns false on any failure so the caller can fall back.
    /// </summary>
    public unsafe bool TryUploadViaStaging(Buffer dst, nint src, ulong bytes, ulong chunkBytes, string tag)
    {
        // A null destination, a null source or a zero length fails at once, with nothing
        // allocated.
        if (dst.Handle == 0 || src == nint.Zero || bytes == 0) return false;
        // Staging is sized to one chunk, not the whole upload. Example: 10 MiB with chunkBytes of
        // 4 MiB gives a 4 MiB staging buffer and three copies of 4, 4 and 2 MiB, at destination
        // offsets 0, 4 and 8 MiB. A chunkBytes of 0 makes chunk 0 and the call fails.
        var chunk = Math.Min(bytes, chunkBytes);
        if (chunk == 0) return false;
        Buffer stag = default;
        DeviceMemory stagMem = default;
        try
        {
            // Host-visible staging buffer.
            (stag, stagMem) = CreateBuffer(chunk,
                BufferUsageFlags.TransferSrcBit,
                MemoryPropertyFlags.HostVisibleBit | MemoryPropertyFlags.HostCoherentBit);
            void* mapped;
            // A mapping failure returns false, and the outer finally still hands the created
            // staging buffer to the deferred destroy.
            if (_vk.MapMemory(_device, stagMem, 0, chunk, 0, &mapped) != Result.Success) return false;
            try
            {
                // The same mapped staging memory is overwritten for every chunk. The previous
                // chunk's copy must therefore be done reading it by the time EndDedicatedCommands
                // returns and the next MemoryCopy runs.
                for (ulong done = 0; done < bytes;)
                {
                    var c = Math.Min(chunk, bytes - done);
                    // The destination capacity passed is the full chunk, while only c bytes are
                    // copied; c is smaller than chunk for a final partial piece.
                    System.Buffer.MemoryCopy((void*)(src + (nint)done), mapped, chunk, c);
                    var cmd = BeginDedicatedCommands(tag);
                    // A null command buffer ends the upload with false. Chunks already copied stay
                    // in dst, so false does not mean dst is untouched.
                    if (cmd.Handle == 0) return false;
                    var region = new BufferCopy { SrcOffset = 0, DstOffset = done, Size = c };
                    _vk.CmdCopyBuffer(cmd, stag, dst, 1, &region);
                    EndDedicatedCommands(cmd, tag);
                    done += c;
                }
            }
            finally { _vk.UnmapMemory(_device, stagMem); }
            // Success also leaves through the outer finally, which schedules the staging buffer
            // for deferred destruction.
            return true;
        }
        catch (Exception ex)
        {
            // Exceptions from buffer creation or command recording are logged and turned into
            // false rather than rethrown.
            Logger.Warn(ex, "TryUploadViaStaging: upload failed ({Bytes} B, tag={Tag})", bytes, tag);
            return false;
        }
        finally
        {
            // Destruction is deferred rather than immediate. stag stays default, and nothing is
            // released, when CreateBuffer threw.
            if (stag.Handle != 0) DeferDestroyBuffer(stag, stagMem);
        }
    }

    /// <summary>
    /// Create a buffer with its own memory allocation bound at offset 0.
    /// </summary>
    public unsafe (Buffer buffer, DeviceMemory memory) CreateBuffer(ulong size, BufferUsageFlags usage, MemoryPropertyFlags memoryProperties)
    {
        var bufferInfo = new BufferCreateInfo
        {
            SType = StructureType.BufferCreateInfo,
            Size = size,
            Usage = usage,
            SharingMode = SharingMode.Exclusive
        };

        Buffer buffer;
        var result = _vk.CreateBuffer(_device, &bufferInfo, null, &buffer);
        if (result != Result.Success)
            throw new InvalidOperationException($"Failed to create buffer: {result}");

        MemoryRequirements requirements;
        _vk.GetBufferMemoryRequirements(_device, buffer, &requirements);

        // AllocateMemory chooses the type, counts, tracks and alias-checks the allocation, so this
        // method only binds and records the binding.
        var memory = AllocateMemory(requirements, memoryProperties);
        _vk.BindBufferMemory(_device, buffer, memory, 0);
        TrackBinding(buffer.Handle, memory.Handle, requirements.Size, isImage: false, "CreateBuffer");

        Logger.Log(VkHandleLog.Level, "[VKBUF] CREATE handle=0x{H:X} size={Size}B usage=0x{U:X} memory=0x{M:X} thread={Tid}",
            buffer.Handle, size, (ulong)usage, memory.Handle, Environment.CurrentManagedThreadId);
        return (buffer, memory);
    }

    /// <summary>
    /// Create a buffer usable through its device address: adds SHADER_DEVICE_ADDRESS usage
    /// and allocates the memory with the DEVICE_ADDRESS allocate flag.
    /// </summary>
    public unsafe (Buffer buffer, DeviceMemory memory) CreateBufferWithDeviceAddress(ulong size, BufferUsageFlags usage, MemoryPropertyFlags memoryProperties)
    {
        // The usage bit is added whatever the caller passed. Vulkan requires memory bound to such
        // a buffer to be allocated with the DEVICE_ADDRESS flag, which the flags structure below
        // supplies.
        usage |= BufferUsageFlags.ShaderDeviceAddressBit;
        var bufferInfo = new BufferCreateInfo
        {
            SType = StructureType.BufferCreateInfo,
            Size = size,
            Usage = usage,
            SharingMode = SharingMode.Exclusive
        };

        Buffer buffer;
        var result = _vk.CreateBuffer(_device, &bufferInfo, null, &buffer);
        if (result != Result.Success)
            throw new InvalidOperationException($"Failed to create buffer (device address): {result}");

        MemoryRequirements requirements;
        _vk.GetBufferMemoryRequirements(_device, buffer, &requirements);

        // This is chained through PNext. flagsInfo lives on this stack frame, so the pointer stays
        // valid for the AllocateMemory call that reads it.
        var flagsInfo = new MemoryAllocateFlagsInfo
        {
            SType = StructureType.MemoryAllocateFlagsInfo,
            Flags = MemoryAllocateFlags.DeviceAddressBit
        };
        var allocInfo = new MemoryAllocateInfo
        {
            SType = StructureType.MemoryAllocateInfo,
            PNext = &flagsInfo,
            AllocationSize = requirements.Size,
            MemoryTypeIndex = FindMemoryType(requirements.MemoryTypeBits, memoryProperties)
        };

        DeviceMemory memory;
        result = _vk.AllocateMemory(_device, &allocInfo, null, &memory);
        if (result != Result.Success)
        {
            // A failed allocation destroys the new buffer before throwing, so no handle reaches
            // the caller.
            _vk.DestroyBuffer(_device, buffer, null);
            throw new InvalidOperationException($"Failed to allocate device memory (device address): {result}");
        }
        TrackAllocation((long)requirements.Size);
        TrackLiveMemory(memory.Handle, requirements.Size);

        CheckMemoryAlias(memory.Handle);
        Logger.Log(VkHandleLog.Level, "[VKMEM] ALLOCATE handle=0x{H:X} size={Size}B typeIdx={Type} deviceAddress=True thread={Tid}",
            memory.Handle, requirements.Size, allocInfo.MemoryTypeIndex, Environment.CurrentManagedThreadId);

        _vk.BindBufferMemory(_device, buffer, memory, 0);
        TrackBinding(buffer.Handle, memory.Handle, requirements.Size, isImage: false, "CreateBufferWithDeviceAddress");

        Logger.Log(VkHandleLog.Level, "[VKBUF] CREATE handle=0x{H:X} size={Size}B usage=0x{U:X} memory=0x{M:X} deviceAddress=True thread={Tid}",
            buffer.Handle, size, (ulong)usage, memory.Handle, Environment.CurrentManagedThreadId);
        return (buffer, memory);
    }

    /// <summary>
    /// Create a 2D image with its own memory allocation bound at offset 0.
    /// </summary>
    public unsafe (Image image, DeviceMemory memory) CreateImage(
        uint width, uint height, Format format, ImageTiling tiling, ImageUsageFlags usage,
        MemoryPropertyFlags memoryProperties, uint mipLevels = 1,
        SampleCountFlags samples = SampleCountFlags.Count1Bit, uint arrayLayers = 1,
        ImageCreateFlags flags = ImageCreateFlags.None)
    {
        // The image is always single-depth 2D and starts in the Undefined layout, so callers must
        // transition it before use. An arrayLayers of 0 is raised to 1.
        var imageInfo = new ImageCreateInfo
        {
            SType = StructureType.ImageCreateInfo,
            Flags = flags,
            ImageType = ImageType.Type2D,
            Extent = new Extent3D(width, height, 1),
            MipLevels = mipLevels,
            ArrayLayers = Math.Max(1u, arrayLayers),
            Format = format,
            Tiling = tiling,
            InitialLayout = ImageLayout.Undefined,
            Usage = usage,
            SharingMode = SharingMode.Exclusive,
            Samples = samples
        };

        Image image;
        var result = _vk.CreateImage(_device, &imageInfo, null, &image);
        if (result != Result.Success)
            throw new InvalidOperationException($"Failed to create image: {result}");

        MemoryRequirements requirements;
        _vk.GetImageMemoryRequirements(_device, image, &requirements);

        // This is the same allocation path as CreateBuffer; the image owns its whole allocation,
        // bound at offset 0.
        var memory = AllocateMemory(requirements, memoryProperties);
        _vk.BindImageMemory(_device, image, memory, 0);
        TrackBinding(image.Handle, memory.Handle, requirements.Size, isImage: true, "CreateImage");
        return (image, memory);
    }

    public unsafe ImageView CreateImageView(
        Image image, Format format, ImageAspectFlags aspectFlags = ImageAspectFlags.ColorBit,
        uint mipLevels = 1, ImageViewType viewType = ImageViewType.Type2D, uint layerCount = 1)
    {
        // The view always starts at mip 0 and layer 0 and spans mipLevels levels and layerCount
        // layers. A layerCount of 0 is raised to 1.
        var viewInfo = new ImageViewCreateInfo
        {
            SType = StructureType.ImageViewCreateInfo,
            Image = image,
            ViewType = viewType,
            Format = format,
            SubresourceRange = new ImageSubresourceRange
            {
                AspectMask = aspectFlags,
                BaseMipLevel = 0,
                LevelCount = mipLevels,
                BaseArrayLayer = 0,
                LayerCount = Math.Max(1u, layerCount)
            }
        };

        ImageView view;
        var result = _vk.CreateImageView(_device, &viewInfo, null, &view);
        if (result != Result.Success)
            throw new InvalidOperationException($"Failed to create image view: {result}");

        Logger.Log(VkHandleLog.Level, "[VKVIEW] CREATE handle=0x{H:X} image=0x{Img:X} format={Fmt} aspect={Asp} mips={M} thread={Tid}",
            view.Handle, viewInfo.Image.Handle, viewInfo.Format, viewInfo.SubresourceRange.AspectMask,
            viewInfo.SubresourceRange.LevelCount, Environment.CurrentManagedThreadId);
        return view;
    }

    internal unsafe Sampler CreateNearestClampSampler()
    {
        // Nearest filtering with MaxLod 0 samples only the base mip level, and coordinates outside
        // 0–1 clamp to the edge texel. Anisotropy and depth comparison stay off, as their fields
        // are left at zero.
        var samplerInfo = new SamplerCreateInfo
        {
            SType = StructureType.SamplerCreateInfo,
            MinFilter = Filter.Nearest,
            MagFilter = Filter.Nearest,
            MipmapMode = SamplerMipmapMode.Nearest,
            AddressModeU = SamplerAddressMode.ClampToEdge,
            AddressModeV = SamplerAddressMode.ClampToEdge,
            AddressModeW = SamplerAddressMode.ClampToEdge,
            BorderColor = BorderColor.IntOpaqueBlack,
            CompareOp = CompareOp.Always,
            MinLod = 0f,
            MaxLod = 0f
        };

        Sampler sampler;
        var result = _vk.CreateSampler(_device, &samplerInfo, null, &sampler);
        if (result != Result.Success)
            throw new InvalidOperationException($"vkCreateSampler (nearest) failed: {result}");
        return sampler;
    }

    public unsafe Sampler CreateSampler(
        Filter minFilter, Filter magFilter, SamplerAddressMode addressModeU, SamplerAddressMode addressModeV,
        uint mipLevels = 1)
    {
        // The highest sampleable level is mipLevels - 1, and 0 or 1 mip gives MaxLod 0. Example: 8
        // levels give MaxLod 7. The result is a float because the conditional mixes uint and
        // float.
        var maxLod = mipLevels > 1 ? mipLevels - 1 : 0f;
        // Anisotropy is switched on only when TextureAnisotropyFor returns more than 1. The W
        // address mode is fixed to Repeat and mip interpolation to Linear, whatever the arguments.
        var anisotropy = TextureAnisotropyFor(minFilter, mipLevels);
        var samplerInfo = new SamplerCreateInfo
        {
            SType = StructureType.SamplerCreateInfo,
            MinFilter = minFilter,
            MagFilter = magFilter,
            AddressModeU = addressModeU,
            AddressModeV = addressModeV,
            AddressModeW = SamplerAddressMode.Repeat,
            AnisotropyEnable = anisotropy > 1f,
            MaxAnisotropy = anisotropy,
            BorderColor = BorderColor.IntOpaqueBlack,
            UnnormalizedCoordinates = false,
            CompareEnable = false,
            CompareOp = CompareOp.Always,
            MipmapMode = SamplerMipmapMode.Linear,
            MipLodBias = 0f,
            MinLod = 0f,
            MaxLod = maxLod
        };

        Sampler sampler;
        var result = _vk.CreateSampler(_device, &samplerInfo, null, &sampler);
        if (result != Result.Success)
            throw new InvalidOperationException($"Failed to create sampler: {result}");
        return sampler;
    }
}
