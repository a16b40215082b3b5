using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading;
using NLog;

namespace ValdeZa.Vulkan.VkBackend;

/// <summary>
/// Кэш device-local буферов для списков источников — большие списки живут в VRAM,
/// а не переливаются над PCIe каждый кадр.
/// <para>
/// Ключ — 64-битный штамп содержимого: запись с прежним штампом переиспользуется,
/// новая загружается один раз.
/// </para>
/// <para>
/// Вытеснение буфера — через отложенную очередь: буфер ещё может рисоваться GPU.
/// </para>
/// </summary>
internal sealed partial class VkLightInstanceBufferCache
{
    /// <summary>
    /// Порог размера, ниже которого отдельный device-local буфер не оправдан.
    /// </summary>
    public const ulong MinBytes = 4UL * 1024 * 1024;
    /// <summary>
    /// MaxEntries is a limit on entry count, separate from the byte budget; both are enforced
    /// before a new entry is created.
    /// </summary>
    private const int MaxEntries = 8;
    /// <summary>
    /// An entry used in the last frame or the one before is never evicted, because the GPU may
    /// still be drawing from it.
    /// </summary>
    private const int MinIdleFramesToEvict = 2;
    private const int IdleEvictFrames = 600;
    private const int SweepInterval = 128;
    private const ulong StagingChunkBytes = 64UL * 1024 * 1024;

    /// <summary>
    /// Доля device-local кучи под кэш. Без сведений о куче — запасной бюджет,
    /// и бюджет не бывает меньше него.
    /// </summary>
    private const double VramBudgetFraction = 0.25;
    private const ulong FallbackBudgetBytes = 512UL * 1024 * 1024;

    private readonly VkContext _ctx;

    private readonly ConcurrentDictionary<long, Entry> _entries = new();
    private readonly object _createLock = new();
    private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

    /// <summary>
    /// Кадр, раньше которого после сбоя создания не пробуем снова.
    /// </summary>
    private long _retryAfterFrame;

    /// <summary>Сумма байт всех записей.</summary>
    private long _totalBytes;
    private ulong _budgetBytes;

    public VkLightInstanceBufferCache(VkContext ctx)
    {
        _ctx = ctx ?? throw new ArgumentNullException(nameof(ctx));
    }

    /// <summary>Байт под кэшем сейчас.</summary>
    public long TotalBytes => Interlocked.Read(ref _totalBytes);

    /// <summary>
    /// Бюджет считается лениво, один раз, и пишется в лог.
    /// </summary>
    private ulong BudgetBytes
    {
        get
        {
            // Zero means "not computed yet". A computed budget is never zero, because it is at
            // least FallbackBudgetBytes.
            if (_budgetBytes != 0) return _budgetBytes;

            ulong heap = _ctx.DeviceLocalHeapBytes;
            if (heap == 0) _budgetBytes = FallbackBudgetBytes;
            else
            {
                // Example: a 16 GiB heap times 0.25 gives a 4 GiB budget. A 1 GiB heap gives 256
                // MiB, which is raised to the 512 MiB fallback.
                var byFraction = (ulong)(heap * VramBudgetFraction);
                _budgetBytes = Math.Max(FallbackBudgetBytes, byFraction);
            }

            Logger.Info("VkLightInstanceBufferCache: VRAM heap={Heap}MB, budget={Budget}MB",
                heap / (1024 * 1024), _budgetBytes / (1024 * 1024));
            return _budgetBytes;
        }
    }

    /// <summary>
    /// Уже загруженная в VRAM или свежезагруженная запись со штампом
    /// <paramref name="contentStamp"/>; null — нечего грузить или создать не вышло.
    /// </summary>
    public Entry GetOrCreate(long contentStamp, nint instances, int count, ulong bytes)
    {
        // A stamp of 0 is reserved to mean "no content" and is never cached.
        if (contentStamp == 0 || instances == IntPtr.Zero || count <= 0 || bytes == 0) return null;

        long frame = _ctx.FrameCounter;

        // Горячий путь без лока: запись обычно уже есть.
        if (_entries.TryGetValue(contentStamp, out Entry hit))
        {
            // Another thread may write LastUsedFrame at the same time; the last writer wins, which
            // only shifts the order of eviction.
            hit.LastUsedFrame = frame;
            return hit;
        }

        // После недавнего сбоя создания не пробуем снова.
        if (frame < _retryAfterFrame) return null;

        lock (_createLock)
        {
            // This second lookup under the lock keeps two threads from uploading the same stamp
            // twice.
            if (_entries.TryGetValue(contentStamp, out hit))
            {
                hit.LastUsedFrame = frame;
                return hit;
            }

            // Кроме числа записей держим и бюджет байт.
            if (_entries.Count >= MaxEntries) EvictOldestLocked(frame);
            // This stops early if every remaining entry is too recent to evict, so the total can
            // go over budget by the incoming size.
            EvictToBudgetLocked(frame, bytes);

            Entry fresh;
            try
            {
                fresh = CreateEntry(contentStamp, instances, count, bytes, frame);
            }
            catch (Exception ex)
            {
                // After a failure, creation is blocked for 3000 frames so the upload is not
                // retried every frame.
                _retryAfterFrame = frame + 3000;
                Logger.Warn(ex, "VkLightInstanceBufferCache: allocation failed ({Bytes} B), staying on host-visible path", bytes);
                return null;
            }

            if (fresh == null)
            {
                _retryAfterFrame = frame + 3000;
                return null;
            }

            _entries[contentStamp] = fresh;
            Interlocked.Add(ref _totalBytes, (long)bytes);
            return fresh;
        }
    }

    /// <summary>
    /// Только уже готовая запись, без создания.
    /// </summary>
    public bool TryGet(long contentStamp, out Entry entry)
    {
        if (_entries.TryGetValue(contentStamp, out entry))
        {
            entry.LastUsedFrame = _ctx.FrameCounter;
            return true;
        }

        entry = null;
        return false;
    }

    /// <summary>
    /// Storage-буфер; адрес устройства — только с живым rayQuery.
    /// </summary>
    private Silk.NET.Vulkan.BufferUsageFlags EntryUsage
        => _ctx.RayQuerySupported
            ? Silk.NET.Vulkan.BufferUsageFlags.StorageBufferBit
              | Silk.NET.Vulkan.BufferUsageFlags.ShaderDeviceAddressBit
            : Silk.NET.Vulkan.BufferUsageFlags.StorageBufferBit;

    private Entry CreateEntry(long contentStamp, nint instances, int count, ulong bytes, long frame)
    {
        if (!_ctx.TryCreateDeviceLocalBuffer(bytes, EntryUsage, out var buffer, out var memory)) return null;

        if (!_ctx.TryUploadViaStaging(buffer, instances, bytes, StagingChunkBytes, "LightInstanceUpload"))
        {
            // A failed upload leaves the buffer unused, but it still goes through the deferred
            // queue like every other release.
            _ctx.DeferDestroyBuffer(buffer, memory);
            return null;
        }

        Logger.Info("VkLightInstanceBufferCache: stamp={Stamp} {Count} instances uploaded to VRAM ({Bytes} KB)",
            contentStamp, count, bytes / 1024);

        return new Entry
        {
            Buffer = buffer,
            Memory = memory,
            Bytes = bytes,
            Count = count,
            LastUsedFrame = frame,
            DeviceAddress = _ctx.RayQuerySupported ? _ctx.GetBufferDeviceAddress(buffer) : 0UL,
        };
    }

    private bool EvictOldestLocked(long currentFrame)
    {
        long oldestKey = 0;
        long oldestFrame = long.MaxValue;
        bool found = false;
        foreach (KeyValuePair<long, Entry> pair in _entries)
        {
            if (currentFrame - pair.Value.LastUsedFrame >= MinIdleFramesToEvict && pair.Value.LastUsedFrame < oldestFrame)
            {
                oldestFrame = pair.Value.LastUsedFrame;
                oldestKey = pair.Key;
                found = true;
            }
        }

        if (found && _entries.TryRemove(oldestKey, out Entry removed))
        {
            Interlocked.Add(ref _totalBytes, -(long)removed.Bytes);
            _ctx.DeferDestroyBuffer(removed.Buffer, removed.Memory);
            return true;
        }

        return false;
    }

    private void EvictToBudgetLocked(long currentFrame, ulong incoming)
    {
        ulong budget = BudgetBytes;
        // TotalBytes is clamped at zero so the unsigned conversion cannot wrap.
        while ((ulong)(Math.Max(0L, TotalBytes) + (long)incoming) > budget)
        {
            if (!EvictOldestLocked(currentFrame)) break;
        }
    }

    /// <summary>
    /// Раз в несколько кадров вытесняет давно не использованные записи.
    /// </summary>
    public void OnFrame(long frame)
    {
        // Example: with an interval of 128, frames 0, 128, 256 and so on sweep. An entry is
        // removed once it has been idle for more than 600 frames.
        if (frame % SweepInterval != 0) return;

        foreach (KeyValuePair<long, Entry> pair in _entries)
        {
            // TryRemove makes sure only one thread subtracts bytes and releases a given entry.
            if (frame - pair.Value.LastUsedFrame > IdleEvictFrames && _entries.TryRemove(pair.Key, out Entry removed))
            {
                Interlocked.Add(ref _totalBytes, -(long)removed.Bytes);
                _ctx.DeferDestroyBuffer(removed.Buffer, removed.Memory);
            }
        }
    }

    /// <summary>
    /// Немедленно удаляет все буферы кэша.
    /// </summary>
    public unsafe void DestroyAll()
    {
        var api = _ctx.Api;
        var device = _ctx.Device;
        foreach (KeyValuePair<long, Entry> pair in _entries)
        {
            api.DestroyBuffer(device, pair.Value.Buffer, null);
            api.FreeMemory(device, pair.Value.Memory, null);
        }

        _entries.Clear();
        Interlocked.Exchange(ref _totalBytes, 0L);
    }
}
