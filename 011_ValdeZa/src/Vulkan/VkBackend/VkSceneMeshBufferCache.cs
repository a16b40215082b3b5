/*
 * Keeps one Vulkan buffer per mesh, keyed by a content stamp, and reuses it across frames instead
 * of uploading vertex and index data every frame. Each buffer holds the vertices at offset 0,
 * followed at once by the 32-bit indices. GetOrCreate builds single meshes on demand and
 * PrewarmBatch uploads many in one pass; both run under _createLock and share the byte counter,
 * the entry-count cap and the VRAM budget. The per-frame OnFrame call handles close-project
 * release, idle expiry, memory-pressure eviction and the re-upload of host-visible meshes, and
 * every removal raises Evicted with the stamp. Lookups through TryGet and Touch take no lock, so
 * they run alongside these passes.
 */
using TorveRia.Common.Interfaces.Graphics;
using NLog;
using Silk.NET.Vulkan;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using Buffer = Silk.NET.Vulkan.Buffer;

namespace ValdeZa.Vulkan.VkBackend
{
    /// <summary>
    /// Кэш превью-мешей полигонального объекта сцены.
    /// </summary>
    internal sealed class VkSceneMeshBufferCache
    {
        /// <summary>
        /// Cap on the number of cached meshes. When it is reached, creation and prewarm each make
        /// one eviction attempt, which may find nothing evictable, before they allocate.
        /// </summary>
        public const int MaxEntries = 512;

        /// <summary>Через сколько кадров простоя кэшированный буфер выбрасывается.</summary>
        public const int IdleEvictFrames = 3600;

        /// <summary>
        /// OnFrame runs its full sweep only on frames that are multiples of this value, for example
        /// 1280 or 1408.
        /// </summary>
        public const int SweepInterval = 128;

        /// <summary>
        /// Меши меньше этого размера в пакетную загрузку не берутся.
        /// </summary>
        public const ulong MinBytes = 4096ul;

        /// <summary>
        /// Доля device-local кучи, отводимая под меш-кэш.
        /// </summary>
        private const double VramBudgetFraction = 0.5;

        /// <summary>
        /// Бюджет меш-кэша, если размер VRAM-кучи неизвестен; он же нижняя граница бюджета.
        /// </summary>
        private const ulong FallbackBudgetBytes = 512ul * 1024 * 1024;

        /// <summary>
        /// Меш, использованный меньше этого числа кадров назад, не выселяется.
        /// </summary>
        private const int MinIdleFramesToEvict = 60;

        /// <summary>
        /// Потолок размера одного staging-буфера.
        /// </summary>
        private const ulong StagingChunkBytes = 64ul * 1024 * 1024;

        /// <summary>
        /// Сколько host-visible мешей за один проход отправляется на повторную загрузку в VRAM.
        /// </summary>
        private const int MaxUpgradesPerSweep = 64;

        /// <summary>
        /// Second limit for the re-upload pass: it stops before the bytes it has freed in one sweep
        /// would go past 256 MiB.
        /// </summary>
        private const ulong MaxUpgradeBytesPerSweep = 256ul * 1024 * 1024;
        /// <summary>
        /// Supplies the device, the API, the frame counter, the buffer helpers and deferred
        /// destruction. The null check in the constructor makes it always present.
        /// </summary>
        private readonly VkContext _ctx;
        /// <summary>
        /// After a failed allocation this holds the frame 3000 frames ahead. Until then,
        /// GetOrCreate returns null for misses and PrewarmBatch does nothing.
        /// </summary>
        private long _retryAfterFrame;

        /// <summary>
        /// Сумма <c>TotalBytes</c> всех записей. Поддерживается Interlocked на
        /// каждой вставке/удалении, чтобы <see cref="GetOrCreate"/> не обходил
        /// кэш под локом.
        /// </summary>
        private long _totalBytes;

        /// <summary>
        /// Лениво посчитанный бюджет: доля VRAM-кучи, но не меньше <see cref="FallbackBudgetBytes"/>.
        /// </summary>
        private ulong _budgetBytes;

        // ----- закрытие проекта ----------------------------------------------

        /// <summary>
        /// Кадр, на котором проект запросил отпускание. 0 — запроса нет.
        /// </summary>
        private long _closeRequestFrame;

        /// <summary>
        /// Причина отпускания — только для лога.
        /// </summary>
        private string _closeRequestReason;

        /// <summary>
        /// Вызывается со stamp'ом выселенного или отпущенного меша.
        /// </summary>
        public event Action<long> Evicted;
        /// <summary>
        /// Usage flags for device-local mesh buffers. With ray query support it adds
        /// acceleration-structure build input and device-address bits, so that the same buffer can
        /// feed BLAS builds.
        /// </summary>
        private BufferUsageFlags StaticUsage
        {
            get
            {
                return BufferUsageFlags.VertexBufferBit
                    | BufferUsageFlags.IndexBufferBit
                    | (_ctx.RayQuerySupported
                        ? BufferUsageFlags.AccelerationStructureBuildInputReadOnlyBitKhr
                        | BufferUsageFlags.ShaderDeviceAddressBit
                        : 0);
            }
        }

        /// <summary>
        /// Returns 0 when ray query is not supported, and such an entry never counts as TraceReady.
        /// </summary>
        private ulong AddressOf(Buffer buffer)
        {
            if (!_ctx.RayQuerySupported)
            {
                return 0;
            }
            return _ctx.GetBufferDeviceAddress(buffer);
        }
        /// <summary>
        /// Maps content stamp to entry. It is concurrent because TryGet, Touch and the GetOrCreate
        /// fast path read it without taking _createLock.
        /// </summary>
        private readonly ConcurrentDictionary<long, Entry> _entries = new ConcurrentDictionary<long, Entry>();
        /// <summary>
        /// Serialises every path that creates, evicts or releases entries under a lock. This lets
        /// the check-then-insert in GetOrCreate and the budget arithmetic see a stable entry set.
        /// </summary>
        private readonly object _createLock = new object();

        // stamp'ы, для которых уже была попытка повышения этой сессией
        private readonly HashSet<long> _upgradeTried = new HashSet<long>();
        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Mutable record of one cached mesh. LastUsedFrame is written by readers without a lock
        /// and read by the eviction passes to find the least recently used entry.
        /// </summary>
        internal sealed class Entry
        {
            /// <summary>
            /// Holds vertices, then indices, in a single buffer.
            /// </summary>
            public Buffer Buffer;
            public DeviceMemory Memory;
            /// <summary>
            /// Equals the vertex byte size, because indices are written directly after the
            /// vertices.
            /// </summary>
            public ulong IndexByteOffset;
            /// <summary>
            /// The amount added to and subtracted from _totalBytes for this entry.
            /// </summary>
            public ulong TotalBytes;
            /// <summary>
            /// False for entries built by the host-visible fallback. Those are candidates for
            /// RetryHostVisibleEntries.
            /// </summary>
            public bool DeviceLocal;
            public long LastUsedFrame;
            public ulong DeviceAddress;
            /// <summary>
            /// Derived as vertex bytes divided by 32, the fixed vertex stride used throughout this
            /// cache.
            /// </summary>
            public int VertexCount;
            /// <summary>
            /// Derived as index bytes divided by 4, since indices are 32-bit. At least 3 indices,
            /// one triangle, are needed for TraceReady.
            /// </summary>
            public int IndexCount;

            /// <summary>
            /// Меш годится для построения acceleration structure.
            /// </summary>
            public bool TraceReady => DeviceLocal && DeviceAddress != 0 && IndexCount >= 3;
        }

        /// <summary>
        /// Меш пакетной загрузки: device-local буфер уже создан, данные ещё предстоит скопировать через staging.
        /// </summary>
        private readonly struct PendingUpload
        {
            /// <summary>
            /// Source mesh: supplies the stamp and the vertex and index pointers that are read
            /// during the staging copy.
            /// </summary>
            public readonly NativeMeshUpload Mesh;
            public readonly ulong VertSize;
            public readonly ulong IdxSize;
            /// <summary>
            /// Device-local buffer already allocated in the first prewarm phase. If the copy fails,
            /// it is destroyed with deferral instead of being cached.
            /// </summary>
            public readonly Buffer Buffer;
            public readonly DeviceMemory Memory;
            public PendingUpload(NativeMeshUpload mesh, ulong vertSize, ulong idxSize,
                Buffer buffer, DeviceMemory memory)
            {
                Mesh = mesh; VertSize = vertSize; IdxSize = idxSize;
                Buffer = buffer; Memory = memory;
            }
        }
        /// <summary>
        /// Throws ArgumentNullException when no context is given.
        /// </summary>
        public VkSceneMeshBufferCache(VkContext ctx)
        {
            _ctx = ctx ?? throw new ArgumentNullException(nameof(ctx));
        }

        /// <summary>
        /// Сумма размеров буферов кэша.
        /// </summary>
        public long TotalBytes => System.Threading.Interlocked.Read(ref _totalBytes);

        /// <summary>
        /// Бюджет VRAM для кэша.
        /// </summary>
        private ulong BudgetBytes
        {
            // Computed on the first read and then cached. A nonzero value means the budget is
            // already known.
            get
            {
                if (_budgetBytes != 0)
                {
                    return _budgetBytes;
                }
                ulong heap = _ctx.DeviceLocalHeapBytes;
                // Example: an 8 GiB heap gives 4 GiB. A 512 MiB heap gives 256 MiB, which is
                // raised to the 512 MiB floor. An unknown heap of 0 gives 512 MiB.
                _budgetBytes = heap == 0
                    ? FallbackBudgetBytes
                    : Math.Max(FallbackBudgetBytes,
                               (ulong)(heap * VramBudgetFraction));
                Logger.Info("VkSceneMeshBufferCache: VRAM heap={Heap}MB, budget={Budget}MB",
                            heap / (1024 * 1024), _budgetBytes / (1024 * 1024));
                return _budgetBytes;
            }
        }
        /// <summary>
        /// Returns the cached entry for the stamp, or builds one from vertSize bytes of vertices
        /// and idxSize bytes of indices. Returns null when the retry delay is active or creation
        /// fails; the caller then uploads per frame.
        /// </summary>
        public Entry GetOrCreate(long contentStamp, IntPtr vertices, ulong vertSize,
            IntPtr indices, ulong idxSize)
        {
            long frame = _ctx.FrameCounter;
            // Lock-free hit path. Refreshing LastUsedFrame protects the mesh from idle and LRU
            // eviction.
            if (_entries.TryGetValue(contentStamp, out Entry entry))
            {
                entry.LastUsedFrame = frame;
                return entry;
            }
            // Only misses are throttled by the retry delay; hits above were already served.
            if (frame < _retryAfterFrame)
            {
                return null;
            }
            lock (_createLock)
            {
                // Checked a second time under the lock, so two threads missing the same stamp
                // build only one buffer.
                if (_entries.TryGetValue(contentStamp, out entry))
                {
                    entry.LastUsedFrame = frame;
                    return entry; // другой поток создал, пока мы ждали лок
                }
                ulong total = vertSize + idxSize;
                if (_entries.Count >= MaxEntries)
                {
                    // Frees one slot when possible. If every entry was used within the last 60
                    // frames, the count can go past MaxEntries.
                    EvictOldestLocked(frame);
                }
                // Makes room for the new bytes inside the budget. Eviction stops early when
                // nothing is idle enough, so creation can still push the total over budget.
                EvictToBudgetLocked(frame, total);
                try
                {
                    entry = CreateEntry(contentStamp, vertices, vertSize, indices, idxSize, total, frame);
                }
                catch (Exception ex)
                {
                    // An exception during allocation or upload blocks new creation for 3000
                    // frames. This keeps every frame from repeating an allocation that keeps
                    // failing.
                    _retryAfterFrame = frame + 3000;
                    Logger.Warn(ex, "VkSceneMeshBufferCache: allocation failed ({Bytes} B), falling back to per-frame upload", total);
                    return null;
                }
                if (entry == null)
                {
                    _retryAfterFrame = frame + 3000;
                    return null;
                }
                // Inserted and counted only after the buffer is fully written, so that no reader
                // sees a half-uploaded entry.
                _entries[contentStamp] = entry;
                System.Threading.Interlocked.Add(ref _totalBytes, (long)total);
                return entry;
            }
        }

        /// <summary>
        /// Грузит все отсутствующие в кэше меши пачкой.
        /// </summary>
        public void PrewarmBatch(ReadOnlySpan<NativeMeshUpload> meshes)
        {
            // Skips the whole batch while the retry delay from a failed GetOrCreate is active.
            long frame = _ctx.FrameCounter;
            if (frame < _retryAfterFrame)
                return;
            var sw = Stopwatch.StartNew();

            // ----- staging-копии в маппинг, без GPU -----------------------------
            var pending = new List<PendingUpload>();
            // Stamps already seen in this batch. A stamp that appears twice is allocated only
            // once.
            var claimed = new HashSet<long>();
            ulong pendingBytes = 0;

            // The lock is held through allocation, the GPU copies and insertion. Concurrent
            // GetOrCreate calls therefore cannot create the same stamps or evict buffers while the
            // batch is in flight.
            lock (_createLock)
            {
                foreach (NativeMeshUpload m in meshes)
                {
                    if (m.ContentStamp == 0 || !claimed.Add(m.ContentStamp))
                        continue; // без stamp'а заливать впрок нечего — буфер нельзя найти повторно
                    if (_entries.ContainsKey(m.ContentStamp))
                        continue;

                    // Sizes come from counts with a 32-byte vertex stride and 4-byte indices.
                    // Example: 1000 vertices and 3000 indices give 32000 plus 12000, which is
                    // 44000 bytes. 100 vertices and 150 indices give 3800 bytes, below MinBytes,
                    // so that mesh is skipped.
                    ulong vertSize = (ulong)m.VertexCount * 32;
                    ulong idxSize = (ulong)m.IndexCount * sizeof(uint);
                    ulong total = vertSize + idxSize;
                    if (total < MinBytes || m.Vertices == IntPtr.Zero || m.Indices == IntPtr.Zero)
                        continue;

                    // Pending buffers count toward the cap even though they are not in _entries
                    // yet.
                    if (_entries.Count + pending.Count >= MaxEntries)
                    {
                        EvictOldestLocked(frame);
                    }
                    // Бюджет считаем от уже лежащих + докладываем pendingBytes:
                    // иначе один батч мог бы превысить бюджет
                    EvictToBudgetLocked(frame, total + pendingBytes);

                    // A failed device-local allocation skips only this mesh. Prewarm has no
                    // host-visible fallback; such a mesh is left for GetOrCreate.
                    if (!_ctx.TryCreateDeviceLocalBuffer(total, StaticUsage,
                                             out Buffer buffer, out DeviceMemory memory))
                    {
                        continue;
                    }
                    pending.Add(new PendingUpload(m, vertSize, idxSize, buffer, memory));
                    pendingBytes += total;
                }
                // Returning here inside the lock still releases it, because lock compiles to
                // try/finally.
                if (pending.Count == 0)
                {
                    return;
                }

                // В промежуточный буфер — staging — копируются все меши батча.
                bool[] ok = UploadBatchViaStaging(pending);

                int uploaded = 0;
                for (int i = 0; i < pending.Count; i++)
                {
                    // ok[i] is true only for meshes whose copy commands were ended through submit.
                    PendingUpload p = pending[i];
                    if (!ok[i])
                    {
                        // Буфер в кэш не попал, счётчик не трогаем.
                        _ctx.DeferDestroyBuffer(p.Buffer, p.Memory);
                        continue;
                    }
                    // Same layout as CreateEntry: indices start at VertSize, and the counts are
                    // recovered from the byte sizes.
                    _entries[p.Mesh.ContentStamp] = new Entry
                    {
                        Buffer = p.Buffer,
                        Memory = p.Memory,
                        IndexByteOffset = p.VertSize,
                        TotalBytes = p.VertSize + p.IdxSize,
                        DeviceLocal = true,
                        LastUsedFrame = frame,
                        DeviceAddress = AddressOf(p.Buffer),
                        VertexCount = (int)(p.VertSize / 32),
                        IndexCount = (int)(p.IdxSize / sizeof(uint))
                    };
                    // Adds only the bytes of meshes that were actually cached, so the counter
                    // matches the contents of _entries.
                    System.Threading.Interlocked.Add(ref _totalBytes, (long)(p.VertSize + p.IdxSize));
                    uploaded++;
                }
                Logger.Info("VkSceneMeshBufferCache: prewarmed {Ok}/{Total} meshes ({Bytes} MB) in {Ms:F0}ms",
                    uploaded, pending.Count, pendingBytes / (1024 * 1024), sw.Elapsed.TotalMilliseconds);
            }
        }


        /// <summary>
        /// Packs many meshes back to back into one shared staging buffer and copies them into their
        /// device-local buffers. Returns one flag per pending mesh, set only after that mesh's
        /// commands were ended. Any exception leaves the remaining flags false.
        /// </summary>
        private unsafe bool[] UploadBatchViaStaging(List<PendingUpload> pending)
        {
            var result = new bool[pending.Count];

            ulong needed = 0;
            foreach (PendingUpload p in pending)
            {
                needed += p.VertSize + p.IdxSize;
            }

            // The staging buffer is as large as the whole batch, up to 64 MiB. Example: a 70 MiB
            // batch gets a 64 MiB staging buffer and is split over two command buffers.
            ulong stagingSize = Math.Min(needed, StagingChunkBytes);
            // An empty batch allocates nothing and reports every mesh as not uploaded.
            if (stagingSize == 0)
            {
                return result;
            }

            Buffer staging = default;
            DeviceMemory stagingMem = default;
            global::Silk.NET.Vulkan.Vk api = _ctx.Api;
            global::Silk.NET.Vulkan.Device device = _ctx.Device;

            try
            {
                (staging, stagingMem) = _ctx.CreateBuffer(stagingSize,
                        BufferUsageFlags.TransferSrcBit,
                        MemoryPropertyFlags.HostVisibleBit |
                        MemoryPropertyFlags.HostCoherentBit);

                void* mapped;
                // If mapping fails, all flags stay false, and the finally block still destroys the
                // staging buffer.
                if (api.MapMemory(device, stagingMem, 0, stagingSize, 0, &mapped) != Result.Success)
                    return result;

                try
                {
                    // Indices of meshes whose copies are fully recorded but not yet ended. Submit
                    // marks them as done.
                    var inFlight = new List<int>();
                    ulong offset = 0;
                    CommandBuffer cmd = default;

                    // Ends the current command buffer and resets the staging write position to 0,
                    // so that later copies can reuse the buffer from the start. A call with no
                    // open command buffer does nothing.
                    bool submit()
                    {
                        if (cmd.Handle == 0)
                        {
                            return true;
                        }
                        _ctx.EndDedicatedCommands(cmd, "SceneMeshPrewarm");
                        cmd = default;
                        offset = 0;
                        foreach (int i in inFlight)
                        {
                            result[i] = true;
                        }
                        inFlight.Clear();
                        return true;
                    }

                    for (int i = 0; i < pending.Count; i++)
                    {
                        PendingUpload p = pending[i];
                        bool copied = true;
                        // Vertices go to destination offset 0, and indices go to VertSize in the
                        // same buffer.
                        copied &= CopyPacked(ref cmd, ref offset, staging, (byte*)mapped, stagingSize,
                                p.Buffer, p.Mesh.Vertices, 0, p.VertSize, submit);
                        copied &= CopyPacked(ref cmd, ref offset, staging, (byte*)mapped, stagingSize,
                                p.Buffer, p.Mesh.Indices, p.VertSize, p.IdxSize, submit);
                        // Breaks off only when a command buffer could not be begun. Meshes marked
                        // by earlier submits keep their true flags; the rest stay false.
                        if (!copied)
                        {
                            // Командный буфер не начат — оставшиеся меши батча не загружены.
                            return result;
                        }
                        // Recorded only after both copies are in place. A mesh split across a
                        // submit is marked when the later submit ends its last chunk.
                        inFlight.Add(i);
                    }
                    // Ends the last partial command buffer so that the final meshes get marked.
                    submit();
                }
                finally
                {
                    // Unmapped in finally, even when an exception leaves the copy loop early.
                    api.UnmapMemory(device, stagingMem);
                }
                return result;
            }
            catch (Exception ex)
            {
                Logger.Warn(ex, "VkSceneMeshBufferCache: batch staging upload failed ({Bytes} B)",
                    needed);
                return result;
            }
            finally
            {
                // Staging is released through deferred destruction. The copy commands that read it
                // may still be pending on the GPU.
                if (staging.Handle != 0)
                {
                    _ctx.DeferDestroyBuffer(staging, stagingMem);
                }
            }
        }
        /// <summary>
        /// Appends byteCount bytes from src at the shared staging position, in chunks, recording
        /// one copy region per chunk into dst at dstOffset. When the staging buffer fills, it calls
        /// submit and starts a new command buffer at offset 0. Example: with 64 MiB of staging and
        /// meshes of 40 and 30 MiB, the first fills 0 to 40, the second fills 40 to 64, then after
        /// a submit the remaining 6 MiB go to 0 to 6.
        /// </summary>
        private unsafe bool CopyPacked(ref CommandBuffer cmd, ref ulong offset,
                               Buffer staging, byte* mapped, ulong stagingSize,
                               Buffer dst, IntPtr src, ulong dstOffset, ulong byteCount,
                               Func<bool> submit)
        {
            global::Silk.NET.Vulkan.Vk api = _ctx.Api;
            ulong copied = 0;
            while (copied < byteCount)
            {
                // A full staging buffer is ended before any of it is overwritten.
                if (offset >= stagingSize)
                {
                    // staging заполнен — отправляем накопленные копии
                    submit();
                }

                // Opens a command buffer lazily, either for the first copy or after a submit.
                // Returning false stops the whole batch.
                if (cmd.Handle == 0)
                {
                    cmd = _ctx.BeginDedicatedCommands("SceneMeshPrewarm");
                    if (cmd.Handle == 0)
                    {
                        return false;
                    }
                    offset = 0;
                }

                // Limited by the space left in staging and by the bytes left in this range.
                ulong chunk = Math.Min(stagingSize - offset, byteCount - copied);

                System.Buffer.MemoryCopy((void*)(src + (nint)copied), mapped + (nint)offset,
                                  stagingSize - offset, chunk);

                var region = new BufferCopy
                {
                    SrcOffset = offset,
                    DstOffset = dstOffset + copied,
                    Size = chunk
                };
                api.CmdCopyBuffer(cmd, staging, dst, 1, &region);

                offset += chunk;
                copied += chunk;
            }
            return true;
        }
        /// <summary>
        /// Tries a device-local buffer filled through staging first. Otherwise it falls back to a
        /// buffer from CreateBufferPreferDeviceLocal that is written directly through a mapping.
        /// Returns null only when that mapping fails, and an exception from allocation reaches
        /// GetOrCreate.
        /// </summary>
        private unsafe Entry CreateEntry(long contentStamp, IntPtr vertices, ulong vertSize,
            IntPtr indices, ulong idxSize, ulong total, long frame)
        {
            // Сначала пробуем device-local буфер с загрузкой через staging
            if (_ctx.TryCreateDeviceLocalBuffer(total, StaticUsage, out Buffer buffer, out DeviceMemory memory))
            {
                if (UploadViaStaging(buffer, vertices, vertSize, indices, idxSize))
                {
                    Logger.Debug("VkSceneMeshBufferCache: mesh stamp={Stamp} uploaded to VRAM ({Bytes} KB)",
                        contentStamp, total / 1024);
                    return new Entry
                    {
                        Buffer = buffer,
                        Memory = memory,
                        IndexByteOffset = vertSize,
                        TotalBytes = total,
                        DeviceLocal = true,
                        LastUsedFrame = frame,
                        DeviceAddress = AddressOf(buffer),
                        VertexCount = (int)(vertSize / 32),
                        IndexCount = (int)(idxSize / sizeof(uint))
                    };
                }
                // A failed upload frees the device-local buffer before the fallback allocates a
                // second one.
                _ctx.DeferDestroyBuffer(buffer, memory);
            }

            (Buffer b, DeviceMemory m, bool deviceLocal) =
                _ctx.CreateBufferPreferDeviceLocal(total,
                    BufferUsageFlags.VertexBufferBit | BufferUsageFlags.IndexBufferBit);
            void* mapped;
            if (_ctx.Api.MapMemory(_ctx.Device, m, 0, total, 0, &mapped) != Result.Success)
            {
                _ctx.DeferDestroyBuffer(b, m);
                return null;
            }
            // Vertices fill the start of the mapping, and the indices follow at vertSize. The
            // destination-size arguments leave room for exactly the remaining bytes.
            System.Buffer.MemoryCopy((void*)vertices, mapped, total, vertSize);
            System.Buffer.MemoryCopy((void*)indices, (byte*)mapped + vertSize,
                total - vertSize, idxSize);
            _ctx.Api.UnmapMemory(_ctx.Device, m);

            Logger.Warn("VkSceneMeshBufferCache: mesh stamp={Stamp} ({Bytes} KB) " +
                "fell back to host-visible memory (deviceLocal={Local}) — GPU will " +
                "fetch vertices over PCIe every frame", contentStamp, total / 1024, deviceLocal);

            // Marked not device-local whatever value CreateBufferPreferDeviceLocal returned, so
            // RetryHostVisibleEntries will later drop it and let a device-local upload be tried
            // again.
            return new Entry
            {
                Buffer = b,
                Memory = m,
                IndexByteOffset = vertSize,
                TotalBytes = total,
                DeviceLocal = false,
                LastUsedFrame = frame
            };
        }
        /// <summary>
        /// Uploads one mesh through a staging buffer of at most 64 MiB, copying vertices and then
        /// indices. Returns false on an empty mesh, a mapping failure, a failed command buffer or
        /// an exception.
        /// </summary>
        private unsafe bool UploadViaStaging(Buffer dst, IntPtr vertices, ulong vertSize,
            IntPtr indices, ulong idxSize)
        {
            ulong total = vertSize + idxSize;

            // Example: a 150 MiB mesh gets a 64 MiB staging buffer and is copied in chunks of 64,
            // 64 and 22 MiB.
            ulong stagingSize = Math.Min(total, StagingChunkBytes);
            if (stagingSize == 0)
            {
                return false;
            }

            Buffer staging = default;
            DeviceMemory stagingMem = default;
            global::Silk.NET.Vulkan.Vk api = _ctx.Api;
            global::Silk.NET.Vulkan.Device device = _ctx.Device;

            try
            {
                (staging, stagingMem) = _ctx.CreateBuffer(stagingSize,
                        BufferUsageFlags.TransferSrcBit,
                        MemoryPropertyFlags.HostVisibleBit |
                        MemoryPropertyFlags.HostCoherentBit);

                void* mapped;
                if (api.MapMemory(device, stagingMem, 0, stagingSize, 0, &mapped) != Result.Success)
                {
                    return false;
                }
                try
                {
                    if (!CopyRange(dst, staging, (byte*)mapped, stagingSize,
                                   vertices, 0, vertSize))
                    {
                        return false;
                    }
                    if (!CopyRange(dst, staging, (byte*)mapped, stagingSize,
                                   indices, vertSize, idxSize))
                    {
                        return false;
                    }
                }
                finally
                {
                    // The unmap in finally runs on both early returns as well.
                    api.UnmapMemory(device, stagingMem);
                }
                return true;
            }
            catch (Exception ex)
            {
                Logger.Warn(ex, "VkSceneMeshBufferCache: staging upload failed ({Bytes} B)",
                    total);
                return false;
            }
            finally
            {
                // Deferred destruction here as well, since the last copy may still be using the
                // staging buffer.
                if (staging.Handle != 0)
                {
                    _ctx.DeferDestroyBuffer(staging, stagingMem);
                }
            }
        }

        /// <summary>
        /// Копирует участок меша в целевой буфер чанками stagingSize.
        /// </summary>
        private unsafe bool CopyRange(Buffer dst, Buffer staging, byte* mapped, ulong stagingSize,
            IntPtr src, ulong dstOffset, ulong byteCount)
        {
            // Unlike CopyPacked, each chunk is written at staging offset 0 and gets its own
            // command buffer. Each chunk's commands are therefore ended before the next chunk is
            // written over the same bytes.
            global::Silk.NET.Vulkan.Vk api = _ctx.Api;
            ulong copied = 0;
            while (copied < byteCount)
            {
                ulong chunk = Math.Min(stagingSize, byteCount - copied);

                System.Buffer.MemoryCopy((void*)(src + (nint)copied), mapped, stagingSize, chunk);

                // Returning false leaves the earlier chunks in place, but UploadViaStaging reports
                // failure and the destination buffer is destroyed.
                CommandBuffer cmd = _ctx.BeginDedicatedCommands("SceneMeshUpload");
                if (cmd.Handle == 0)
                {
                    return false;
                }

                var region = new BufferCopy
                {
                    SrcOffset = 0, // staging на чанк начинается с нуля
                    DstOffset = dstOffset + copied,
                    Size = chunk
                };
                api.CmdCopyBuffer(cmd, staging, dst, 1, &region);

                _ctx.EndDedicatedCommands(cmd, "SceneMeshUpload");
                copied += chunk;
            }
            return true;
        }
        /// <summary>
        /// Removes the single least recently used entry among those idle for at least 60 frames.
        /// Returns false when every entry is more recent. Example: at frame 1000, an entry last
        /// used at 950 is skipped, and of entries used at 400 and 700, the one at 400 is removed.
        /// </summary>
        private bool EvictOldestLocked(long currentFrame)
        {
            long oldestKey = 0;
            long oldestFrame = long.MaxValue;
            bool found = false;
            foreach (KeyValuePair<long, Entry> kv in _entries)
            {
                if (currentFrame - kv.Value.LastUsedFrame < MinIdleFramesToEvict)
                {
                    continue;
                }
                if (kv.Value.LastUsedFrame < oldestFrame)
                {
                    oldestFrame = kv.Value.LastUsedFrame;
                    oldestKey = kv.Key;
                    found = true;
                }
            }
            // TryRemove can fail only if another remover took the key first. In that case nothing
            // is counted twice.
            if (found && _entries.TryRemove(oldestKey, out Entry entry))
            {
                System.Threading.Interlocked.Add(ref _totalBytes, -(long)entry.TotalBytes);
                _ctx.DeferDestroyBuffer(entry.Buffer, entry.Memory);
                NotifyEvicted(oldestKey);
                return true;
            }
            return false;
        }
        /// <summary>
        /// Evicts until the counter plus incoming bytes fit the budget, or until no entry is idle
        /// enough. Max with 0 keeps a transiently negative counter from wrapping when cast to
        /// ulong.
        /// </summary>
        private void EvictToBudgetLocked(long currentFrame, ulong incoming)
        {
            ulong budget = BudgetBytes;
            while ((ulong)Math.Max(0L, TotalBytes) + incoming > budget)
            {
                if (!EvictOldestLocked(currentFrame))
                {
                    return;
                }
            }
        }

        /// <summary>
        /// Read-only lookup into the prewarm cache. Does NOT create — the caller falls back to the
        /// per-frame upload when this returns false.
        /// </summary>
        public bool TryGet(long contentStamp, out Entry entry)
        {
            // Has no lock and does not update LastUsedFrame; refreshing that value is left to
            // Touch.
            return _entries.TryGetValue(contentStamp, out entry);
        }

        /// <summary>
        /// Marks a cached mesh as used in the given frame so the LRU sweep doesn't evict a
        /// mesh that's being actively drawn.
        /// </summary>
        public void Touch(long contentStamp, long frame)
        {
            // A stamp that is not cached is ignored.
            if (_entries.TryGetValue(contentStamp, out Entry entry))
            {
                entry.LastUsedFrame = frame;
            }
        }

        /// <summary>
        /// Точечное отпускание меша по stamp: подменили содержимое узла или удалили его, и GPU-копия стала мусором.
        /// </summary>
        public void Release(ReadOnlySpan<long> contentStamps)
        {
            if (contentStamps.Length == 0)
                return;
            int released = 0;
            long releasedBytes = 0;
            lock (_createLock)
            {
                foreach (long stamp in contentStamps)
                {
                    if (stamp == 0)
                        continue;
                    if (_entries.TryRemove(stamp, out Entry entry))
                    {
                        System.Threading.Interlocked.Add(ref _totalBytes, -(long)entry.TotalBytes);
                        _ctx.DeferDestroyBuffer(entry.Buffer, entry.Memory);
                        NotifyEvicted(stamp);
                        released++;
                        releasedBytes += (long)entry.TotalBytes;
                    }
                }
            }
            if (released > 0)
                Logger.Info("VkSceneMeshBufferCache: released {Count} replaced meshes ({Bytes} MB)",
                    released, releasedBytes / (1024 * 1024));
        }

        // ----- закрытие проекта: отпустить VRAM, не дожидаясь простоя 3600 кадров -

        /// <summary>
        /// Просит отпустить на ближайшем кадре все меши, не использованные после
        /// текущего кадра.
        /// </summary>
        public void RequestReleaseAll(string reason)
        {
            // Repeated requests overwrite each other, so the last reason and frame win.
            _closeRequestReason = reason;
            // Clamped to at least 1, because 0 means there is no request.
            System.Threading.Interlocked.Exchange(ref _closeRequestFrame, Math.Max(1L, _ctx.FrameCounter));
        }

        /// <summary>
        /// Отпускает все меши, не использованные после кадра запроса. Вызывается из
        /// <see cref="OnFrame"/> раз за кадр.
        /// </summary>
        private void ReleaseStaleAfterProjectClose(long frame)
        {
            // Exchange takes the request exactly once, so a request is handled on a single frame.
            long boundary = System.Threading.Interlocked.Exchange(ref _closeRequestFrame, 0);
            if (boundary == 0)
            {
                return;
            }

            int released = 0;
            long releasedBytes = 0;
            lock (_createLock)
            {
                foreach (KeyValuePair<long, Entry> kv in _entries)
                {
                    // Entries used after the request frame are kept. Example: for a request at
                    // frame 500, an entry touched at 501 stays and one last used at 480 is
                    // released.
                    if (kv.Value.LastUsedFrame > boundary)
                    {
                        continue;
                    }
                    if (_entries.TryRemove(kv.Key, out Entry entry))
                    {
                        System.Threading.Interlocked.Add(ref _totalBytes, -(long)entry.TotalBytes);
                        _ctx.DeferDestroyBuffer(entry.Buffer, entry.Memory);
                        NotifyEvicted(kv.Key);
                        released++;
                        releasedBytes += (long)entry.TotalBytes;
                    }
                }
            }
            if (released > 0)
                Logger.Info("VkSceneMeshBufferCache: {Reason} — отпущено {Count} мешей ({MB} MB)",
                    _closeRequestReason ?? "проект закрыт", released, releasedBytes / (1024 * 1024));
        }
        /// <summary>
        /// Сообщает подписчикам о выселении меша; исключение подписчика только логируется.
        /// </summary>
        private void NotifyEvicted(long contentStamp)
        {
            try
            {
                // Runs while the caller still holds _createLock on every path except the idle
                // sweep in OnFrame, so subscribers should not call back into locked methods.
                Evicted?.Invoke(contentStamp);
            }
            catch (Exception ex)
            {
                Logger.Warn(ex, "VkSceneMeshBufferCache: подписчик выселения упал");
            }
        }

        /// <summary>
        /// Периодическая санитария: раз в <see cref="SweepInterval"/> кадров
        /// выбрасывает меши, простоявшие дольше <see cref="IdleEvictFrames"/>.
        /// </summary>
        public void OnFrame(long frame)
        {
            // The close-project release runs on every frame, before the interval check.
            ReleaseStaleAfterProjectClose(frame);
            if (frame % SweepInterval != 0)
            {
                return;
            }

            // Idle expiry runs without _createLock and relies on the concurrent dictionary
            // allowing removal during enumeration. Example: at frame 3712, an entry last used at
            // 100 has been idle 3612 frames, more than 3600, and is removed.
            foreach (KeyValuePair<long, Entry> kv in _entries)
            {
                if (frame - kv.Value.LastUsedFrame > IdleEvictFrames
                    && _entries.TryRemove(kv.Key, out Entry entry))
                {
                    System.Threading.Interlocked.Add(ref _totalBytes, -(long)entry.TotalBytes);
                    _ctx.DeferDestroyBuffer(entry.Buffer, entry.Memory);
                    NotifyEvicted(kv.Key);
                }
            }

            // Pressure eviction runs before the re-upload pass, so a device already short on
            // memory frees space first.
            EvictUnderPressure(frame);
            RetryHostVisibleEntries();
        }
        /// <summary>
        /// Consults the device-wide memory figures, not the cache's own budget. It evicts LRU
        /// entries one at a time until the amount named by VideoMemoryBudgetRule has been freed or
        /// nothing evictable remains.
        /// </summary>
        private void EvictUnderPressure(long frame)
        {
            if (_entries.IsEmpty)
            {
                return;
            }
            // Without device memory figures this pass does nothing.
            if (!_ctx.TryGetDeviceLocalMemory(out long used, out long budget))
            {
                return;
            }
            if (!VideoMemoryBudgetRule.IsUnderPressure(used, budget))
            {
                return;
            }

            long needToFree = VideoMemoryBudgetRule.BytesToFree(used, budget);
            long before = TotalBytes;
            int evicted = 0;
            lock (_createLock)
            {
                // Progress is measured as the drop in TotalBytes since the start, so bytes freed
                // by other paths count too.
                while (before - TotalBytes < needToFree)
                {
                    if (!EvictOldestLocked(frame))
                    {
                        break;
                    }
                    evicted++;
                }
            }
            if (evicted > 0)
            {
                Logger.Info("VkSceneMeshBufferCache: не хватает видеопамяти ({Used} MB из бюджета {Budget} MB) — выселено {Count} мешей ({MB} MB)",
                    used / (1024 * 1024), budget / (1024 * 1024),
                    evicted, (before - TotalBytes) / (1024 * 1024));
            }
        }
        /// <summary>
        /// Drops host-visible entries so that the next GetOrCreate for each stamp attempts a
        /// device-local upload again. Each stamp is tried once through _upgradeTried. A pass
        /// handles at most 64 entries and 256 MiB, and it stops as soon as the cache is over its
        /// budget.
        /// </summary>
        private void RetryHostVisibleEntries()
        {
            int retried = 0;
            ulong freedBytes = 0;
            ulong budget = BudgetBytes;
            lock (_createLock)
            {
                foreach (KeyValuePair<long, Entry> kv in _entries)
                {
                    Entry entry = kv.Value;
                    if (entry.DeviceLocal || _upgradeTried.Contains(kv.Key))
                    {
                        continue;
                    }
                    // The budget is checked again on each step, using the counter as it falls
                    // after each removal.
                    if ((ulong)Math.Max(0L, TotalBytes) > budget)
                    {
                        break; // кэш и так над VRAM-бюджетом
                    }
                    if (retried >= MaxUpgradesPerSweep)
                    {
                        break; // остальные — на следующих проходах
                    }
                    if (freedBytes + entry.TotalBytes > MaxUpgradeBytesPerSweep)
                    {
                        break;
                    }
                    if (_entries.TryRemove(kv.Key, out Entry removed))
                    {
                        // Recorded before the next creation, so a mesh that falls back to
                        // host-visible again is not dropped over and over.
                        _upgradeTried.Add(kv.Key);
                        System.Threading.Interlocked.Add(ref _totalBytes, -(long)removed.TotalBytes);
                        _ctx.DeferDestroyBuffer(removed.Buffer, removed.Memory);
                        NotifyEvicted(kv.Key);
                        retried++;
                        freedBytes += removed.TotalBytes;
                    }
                }
                // Clearing the set when it grows past 100000 stamps lets those stamps be tried
                // again later and bounds its memory.
                if (_upgradeTried.Count > 100_000)
                {
                    _upgradeTried.Clear();
                }
            }
            if (retried > 0)
            {
                Logger.Info("VkSceneMeshBufferCache: {Count} host-visible meshes ({Bytes} MB) will be re-uploaded to VRAM",
                    retried, freedBytes / (1024 * 1024));
            }
        }
        /// <summary>
        /// Destroys every buffer and frees its memory at once through the API, not with deferral,
        /// and raises no Evicted events. Callers need the GPU to have finished with these buffers
        /// before calling.
        /// </summary>
        public unsafe void DestroyAll()
        {
            global::Silk.NET.Vulkan.Vk api = _ctx.Api;
            global::Silk.NET.Vulkan.Device device = _ctx.Device;
            foreach (KeyValuePair<long, Entry> kv in _entries)
            {
                api.DestroyBuffer(device, kv.Value.Buffer, null);
                api.FreeMemory(device, kv.Value.Memory, null);
            }
            _entries.Clear();
            // The counter is reset directly, because the entries were not removed one at a time.
            System.Threading.Interlocked.Exchange(ref _totalBytes, 0);
        }
    }
}
