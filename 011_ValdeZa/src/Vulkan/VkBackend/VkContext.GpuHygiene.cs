/*
 * Keeps Vulkan command submission and resource lifetimes in order, and records what happened when
 * the GPU fails. ForceQueueSync and GpuHealthCheck submit work and wait on the shared queue under
 * QueueLock, and set _deviceLost when Vulkan reports device loss. Deferred destruction moves
 * objects through pending, ready and staged buckets. RotateDeferred or RotateAndFlushDeferred
 * advance them under _deferLock, FlushDeferredDestroys detaches the staged bucket under
 * _drainLock, and DestroyBucketResources frees the native handles in dependency order. A ring of
 * recent GPU operations, device details and optional provider hooks feed the device-loss report,
 * and the remaining members expose per-frame and allocation counters for diagnostics.
 */
using Silk.NET.Vulkan;
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using TorveRia.Common.Utils;

namespace ValdeZa.Vulkan.VkBackend
{
    public sealed unsafe partial class VkContext
    {
        /// <summary>
        /// Flushes all recorded GPU work and leaves the context able to keep recording. When a
        /// frame command buffer is open, it is ended, submitted, waited on with DeviceWaitIdle,
        /// freed, and replaced by a freshly begun buffer, so callers still inside a frame can keep
        /// recording into _frameCommandBuffer. Otherwise the method only waits idle and frees the
        /// queued _frameCmdBuffersToFree. If the submit or the wait reports device loss,
        /// _deviceLost is set and no new frame buffer is allocated.
        /// </summary>
        public void ForceQueueSync()
        {
            Logger.Debug("VkContext.ForceQueueSync: frameActive={Frame}, thread={Tid}",
                _frameCmdActive, Environment.CurrentManagedThreadId);

            // A zero handle means there is no frame buffer to end, so the idle-only path is taken
            // even when _frameCmdActive is set.
            if (_frameCmdActive && _frameCommandBuffer.Handle != 0)
            {
                lock (QueueLock)
                {
                    // After device loss no submission is attempted, but the handle is still
                    // cleared below and the previous frame's buffers are still freed.
                    if (!_deviceLost)
                    {
                        _vk.EndCommandBuffer(_frameCommandBuffer);
                        var fenceCb = _frameCommandBuffer;
                        // The array has two slots. CollectFrameSubmit fills them starting from the
                        // frame buffer and returns how many it used, and that count becomes
                        // CommandBufferCount.
                        var fenceCbs = stackalloc CommandBuffer[2];
                        var fenceCbCount = CollectFrameSubmit(fenceCbs, fenceCb);
                        var fenceSubmitInfo = new SubmitInfo
                        {
                            SType = StructureType.SubmitInfo, CommandBufferCount = fenceCbCount, PCommandBuffers = fenceCbs
                        };
                        // A default Fence has a zero handle, so no fence is signalled. Completion
                        // is established instead by the DeviceWaitIdle that follows.
                        var fsr = _vk.QueueSubmit(_graphicsQueue, 1, &fenceSubmitInfo, new Fence());
                        if (fsr == Result.ErrorDeviceLost)
                        {
                            _deviceLost = true;
                        }
                        // The wait must finish before FreeCommandBuffers below, because a command
                        // buffer must not be freed while the GPU may still execute it. The same
                        // wait also covers the previous frame's buffers freed further down.
                        var wr = _vk.DeviceWaitIdle(_device);
                        if (wr == Result.ErrorDeviceLost)
                        {
                            _deviceLost = true;
                        }

                        _vk.FreeCommandBuffers(_device, _commandPool, 1, &fenceCb);
                    }

                    // The handle is cleared on both the healthy and the lost path, so no later
                    // code ends or submits a buffer that was freed or never submitted.
                    _frameCommandBuffer = default;
                    // The previous frame's buffer and its free list are released here once the
                    // queue has been drained by the wait above. Clearing the flag afterwards marks
                    // that nothing from the previous frame is left to release.
                    if (_prevFrameInFlight)
                    {
                        if (_prevFrameCommandBuffer.Handle != 0)
                        {
                            var prevCb = _prevFrameCommandBuffer;
                            _vk.FreeCommandBuffers(_device, _commandPool, 1, &prevCb);
                            _prevFrameCommandBuffer = default;
                        }
                        foreach (var cb in _prevFrameCmdBuffersToFree)
                        {
                            // A local copy is needed because a foreach iteration variable cannot
                            // have its address taken for the pointer argument.
                            var c = cb;
                            _vk.FreeCommandBuffers(_device, _commandPool, 1, &c);
                        }
                        _prevFrameCmdBuffersToFree.Clear();
                        _prevFrameInFlight = false;
                    }

                }

                // A replacement buffer is allocated only while the device is alive. After loss,
                // _frameCommandBuffer stays zero.
                if (!_deviceLost)
                {
                lock (QueueLock)
                {
                    var allocInfo2 = new CommandBufferAllocateInfo
                    {
                        SType = StructureType.CommandBufferAllocateInfo, CommandPool = _commandPool, Level = CommandBufferLevel.Primary, CommandBufferCount = 1
                    };
                    // fixed pins the field, so AllocateCommandBuffers writes the new handle
                    // straight into _frameCommandBuffer.
                    fixed (CommandBuffer* pCb2 = &_frameCommandBuffer)
                    {
                        _vk.AllocateCommandBuffers(_device, &allocInfo2, pCb2);
                    }
                }

                var beginInfo2 = new CommandBufferBeginInfo
                {
                    SType = StructureType.CommandBufferBeginInfo, Flags = CommandBufferUsageFlags.OneTimeSubmitBit
                };
                // OneTimeSubmit fits how these buffers are used here: each is submitted once and
                // then freed, as in the block above.
                _vk.BeginCommandBuffer(_frameCommandBuffer, &beginInfo2);
                }
            }
            else
            {
                lock (QueueLock)
                {
                    if (!_deviceLost)
                    {
                        // With no open frame buffer there is nothing to submit. Waiting idle is
                        // enough to make every earlier submission complete before the deferred
                        // command buffers below are freed.
                        var waitResult = _vk.DeviceWaitIdle(_device);
                        if (waitResult != Result.Success)
                        {
                            Logger.Error("VkContext.ForceQueueSync: DeviceWaitIdle failed: {Result}", waitResult);
                            if (waitResult == Result.ErrorDeviceLost)
                            {
                                _deviceLost = true;
                            }
                        }
                    }

                    // These buffers are freed even when the device is lost, so the list does not
                    // keep stale handles.
                    foreach (var cb in _frameCmdBuffersToFree)
                    {
                        var c = cb;
                        _vk.FreeCommandBuffers(_device, _commandPool, 1, &c);
                    }
                    _frameCmdBuffersToFree.Clear();
                }
            }
        }

        /// <summary>
        /// Direct GPU health probe: allocate an empty command buffer and submit it immediately.
        /// Returns true if the device is not lost afterwards.
        /// </summary>
        public bool GpuHealthCheck()
        {
            // A lost device fails at once without calling Vulkan.
            if (_deviceLost)
            {
                return false;
            }
            try
            {
                CommandBuffer tmpCb;
                lock (QueueLock)
                {
                    // The buffer comes from GetAllocationCommandPool, and NoteAdHocPool records
                    // that pool against the new handle, tying the buffer to the pool it was
                    // allocated from.
                    var pool = GetAllocationCommandPool();
                    var allocInfo = new CommandBufferAllocateInfo
                    {
                        SType = StructureType.CommandBufferAllocateInfo,
                        CommandPool = pool,
                        Level = CommandBufferLevel.Primary,
                        CommandBufferCount = 1
                    };
                    _vk.AllocateCommandBuffers(_device, &allocInfo, &tmpCb);
                    NoteAdHocPool(tmpCb, pool);
                }
                var beginInfo = new CommandBufferBeginInfo
                {
                    SType = StructureType.CommandBufferBeginInfo,
                    Flags = CommandBufferUsageFlags.OneTimeSubmitBit
                };
                // The buffer is begun and ended with no commands recorded. An empty submit is
                // enough to surface device loss through _deviceLost.
                _vk.BeginCommandBuffer(tmpCb, &beginInfo);
                // _frameCmdActive is cleared only around EndSingleTimeCommands and restored
                // straight after, so the probe is submitted on its own rather than joining the
                // open frame.
                bool savedActive = _frameCmdActive;
                _frameCmdActive = false; // force immediate-submit path
                EndSingleTimeCommands(tmpCb, "GpuHealthCheck", false);
                _frameCmdActive = savedActive;
                // The result reflects _deviceLost as updated by the submit. Any exception on the
                // way reports the device as unhealthy.
                return !_deviceLost;
            }
            catch (Exception exc)
            {
                Logger.Error(exc, "VkContext.GpuHealthCheck: exception");
                return false;
            }
        }
        #region Deferred Destruction ─────────────────────────────────

        /// <summary>
        /// Advances the three-stage queue by one step: ready becomes the staged destroy bucket,
        /// pending becomes ready, and a new empty bucket becomes pending. An object in pending is
        /// therefore staged two rotations later and destroyed by the next FlushDeferredDestroys.
        /// The old _destroyBucket reference is overwritten, which is why DrainDeferredDestroys
        /// flushes before each rotation. The return value counts seven kinds. Render passes,
        /// descriptor pools and actions are left out, so it can be below what a flush later
        /// reports.
        /// </summary>
        private int RotateDeferred()
        {
            lock (_deferLock)
            {
                _destroyBucket = _readyBucket;
                _readyBucket = _pendingBucket;
                _pendingBucket = new VkContext.DeferredBucket();
            }
            // Fill count metrics outside the lock.
            var db = _destroyBucket;
            if (db == null || db.IsEmpty)
            {
                _deferredFbCount = _deferredBufCount = _deferredImgCount = 0;
                _deferredViewCount = _deferredSamplerCount = _deferredMemCount = _deferredDsCount = 0;
                return 0;
            }
            _deferredFbCount      = db.Framebuffers.Count;
            _deferredBufCount     = db.Buffers.Count;
            _deferredImgCount     = db.Images.Count;
            _deferredViewCount    = db.ImageViews.Count;
            _deferredSamplerCount = db.Samplers.Count;
            _deferredMemCount     = db.Memories.Count;
            _deferredDsCount      = db.DescriptorSets.Count;
            return _deferredFbCount + _deferredBufCount + _deferredImgCount + _deferredViewCount
                 + _deferredSamplerCount + _deferredMemCount + _deferredDsCount;
        }

        /// <summary>
        /// Destroys the staged deferred bucket. The bucket is detached under the drain lock
        /// and destroyed after releasing it. Returns the number of objects destroyed.
        /// </summary>
        public int FlushDeferredDestroys()
        {
            VkContext.DeferredBucket? bucket;
            // The staged bucket is detached under _drainLock, so two concurrent callers cannot
            // both destroy it; the second one sees null and returns 0. The destruction itself runs
            // after the lock is released.
            lock (_drainLock)
            {
                bucket = _destroyBucket;
                _destroyBucket = null;
            }
            if (bucket == null || bucket.IsEmpty)
            {
                return 0;
            }
            // The count is taken before destruction. Unlike the metrics in RotateDeferred it
            // includes render passes and descriptor pools, but actions are not counted.
            var destroyedCount = bucket.Framebuffers.Count + bucket.RenderPasses.Count
                               + bucket.Buffers.Count + bucket.Images.Count + bucket.ImageViews.Count
                               + bucket.Samplers.Count + bucket.Memories.Count + bucket.DescriptorSets.Count
                               + bucket.DescriptorPools.Count;
            DestroyBucketResources(bucket);
            return destroyedCount;
        }

        /// <summary>True while any deferred-destroy work remains queued or staged
        /// (pending / ready / drained-but-unfreed).</summary>
        public bool HasPendingDeferredDestroys
        {
            get
            {
                // Pending and ready are read under _deferLock, the lock the rotations take. The
                // staged bucket is read once into a local outside that lock, so the answer is a
                // snapshot that can change right after.
                lock (_deferLock)
                {
                    if (!_pendingBucket.IsEmpty || !_readyBucket.IsEmpty)
                    {
                        return true;
                    }
                }
                var staged = _destroyBucket;
                return staged != null && !staged.IsEmpty;
            }
        }

        /// <summary>
        /// Retires all deferred-destroy work immediately and unconditionally.
        /// Bounded wait for the device to drain, then flushes the staged bucket and
        /// rotates four times so objects deferred during this drain also get freed.
        /// Returns objects freed, or 0 if the device did not drain in time.
        /// </summary>
        public int DrainDeferredDestroys(string reason, int waitTimeoutMs = 2000)
        {
            // Nothing is freed once the context is disposed or the device is lost; the method
            // returns 0.
            if (_disposed || _deviceLost)
            {
                return 0;
            }

            if (!HasPendingDeferredDestroys)
            {
                return 0;
            }

            // Objects may only be destroyed after the GPU has stopped using them. A wait that
            // times out therefore leaves every bucket untouched and returns 0.
            if (!WaitIdleWithTimeout(waitTimeoutMs))
            {
                Logger.Warn("[VKMEM] отложенное не разобрано ({Reason}): устройство не освободилось", reason);
                return 0;
            }

            var freed = 0;
            // The lock is held across all passes so no other FlushDeferredDestroys can interleave.
            // The nested FlushDeferredDestroys takes this lock again, which Monitor allows on the
            // same thread, and RotateDeferred takes _deferLock inside it.
            lock (_drainLock)
            {
                // Trace: an object in pending at the start moves to ready on the first rotation,
                // is staged on the second and is destroyed by the third pass's flush. An object
                // added to pending during the third pass is moved to ready by that rotation,
                // staged by the fourth and freed by the final sweep. So four passes plus the sweep
                // empty all three stages, including objects added while the earlier passes run.
                for (var i = 0; i < 4; i++)
                {
                    freed += FlushDeferredDestroys();
                    RotateDeferred();
                }

                // Final sweep for anything the last rotation staged.
                freed += FlushDeferredDestroys();
            }

            if (freed > 0)
            {
                Logger.Info("[VKMEM] отложенное разобрано вне кадра ({Reason}): {Count} объектов", reason, freed);
            }

            return freed;
        }

        /// <summary>
        /// Destroys every resource queued in a deferred bucket.
        /// Descriptor sets are freed before their pools are destroyed.
        /// </summary>
        private void DestroyBucketResources(DeferredBucket bucket)
        {
            // Actions run first, each inside its own try/catch. A throwing action is logged, and
            // the native destroys below still happen.
            foreach (var action in bucket.Actions)
            {
                try { action(); } catch (Exception ex) { Logger.Error(ex, "Deferred action failed"); }
            }

            // Framebuffers go first because they reference image views that are destroyed further
            // down.
            foreach (var fb in bucket.Framebuffers)
            {
                if (fb.Handle != 0) _vk.DestroyFramebuffer(_device, fb, null);
            }

            foreach (var rp in bucket.RenderPasses)
            {
                if (rp.Handle != 0) _vk.DestroyRenderPass(_device, rp, null);
            }

            // Buffer+memory pairs are freed together.
            foreach (var (buf, mem) in bucket.Buffers)
            {
                // Zero handles are skipped separately for each half, so a pair that holds only a
                // buffer or only memory still frees the half that exists.
                if (buf.Handle != 0)
                {
                    Logger.Log(VkHandleLog.Level, "[VKBUF] DESTROY handle=0x{H:X} thread={Tid}",
                        buf.Handle, Environment.CurrentManagedThreadId);
                    RecordGpuOp($"DESTROY buffer 0x{buf.Handle:X}");
                    // Drop the binding record for the native buffer before destroying it.
                    UntrackBinding(buf.Handle);
                    // The buffer is destroyed before its memory is freed, so the memory is no
                    // longer bound to a live buffer when it is released.
                    _vk.DestroyBuffer(_device, buf, null);
                }
                if (mem.Handle != 0)
                {
                    Logger.Log(VkHandleLog.Level, "[VKMEM] FREE handle=0x{H:X} (buffer-paired) thread={Tid}",
                        mem.Handle, Environment.CurrentManagedThreadId);
                    RecordGpuOp($"FREE memory 0x{mem.Handle:X}");
                    // The handle is copied before FreeMemory so that RecordMemoryFreed receives
                    // the value that was just freed.
                    var memHandleDeferred = mem.Handle;
                    _vk.FreeMemory(_device, mem, null);
                    RecordMemoryFreed(memHandleDeferred);
                    // Balances the live-allocation counter.
                    TrackFree(0);
                }
            }

            foreach (var smp in bucket.Samplers)
                if (smp.Handle != 0) _vk.DestroySampler(_device, smp, null);

            // Views are destroyed before the images below, because a view must not outlive the
            // image it was created from.
            foreach (var view in bucket.ImageViews)
            {
                if (view.Handle != 0)
                {
                    Logger.Log(VkHandleLog.Level, "[VKVIEW] DESTROY handle=0x{H:X} thread={Tid}",
                        view.Handle, Environment.CurrentManagedThreadId);
                    RecordGpuOp($"DESTROY view 0x{view.Handle:X}");
                    _vk.DestroyImageView(_device, view, null);
                }
            }

            foreach (var img in bucket.Images)
            {
                if (img.Handle != 0)
                {
                    // Drop the binding record for the native image before destroying it.
                    UntrackBinding(img.Handle);
                    _vk.DestroyImage(_device, img, null);
                }
            }

            // Standalone memory is freed after images, so memory bound to a queued image is
            // released only once that image is gone.
            foreach (var memory in bucket.Memories)
            {
                if (memory.Handle != 0)
                {
                    Logger.Log(VkHandleLog.Level, "[VKMEM] FREE handle=0x{H:X} (standalone) thread={Tid}",
                        memory.Handle, Environment.CurrentManagedThreadId);
                    RecordGpuOp($"FREE memory 0x{memory.Handle:X}");
                    var memHandleStandalone = memory.Handle;
                    _vk.FreeMemory(_device, memory, null);
                    RecordMemoryFreed(memHandleStandalone);
                    TrackFree(0);
                }
            }

            // Each set is returned singly to its own pool. vkFreeDescriptorSets needs a pool
            // created with FreeDescriptorSetBit, which is the flag CreateDescriptorPool sets on
            // the shared pool. Pairs with a zero pool or a zero set are skipped.
            foreach (var (pool, set) in bucket.DescriptorSets)
            {
                if (set.Handle != 0 && pool.Handle != 0)
                {
                    var singleSet = set;
                    _vk.FreeDescriptorSets(_device, pool, 1, &singleSet);
                }
            }

            foreach (var pool in bucket.DescriptorPools)
            {
                if (pool.Handle != 0)
                {
                    // Destroying a pool frees every set allocated from it, so
                    // ForgetDeferredDescriptorSets is handed the pool before DestroyDescriptorPool
                    // runs.
                    ForgetDeferredDescriptorSets(pool);
                    _vk.DestroyDescriptorPool(_device, pool, null);
                }
            }
        }

        /// <summary>
        /// Works like RotateDeferred, except the outgoing ready bucket is destroyed at once instead
        /// of being staged, and _destroyBucket is left unchanged. It returns the number of objects
        /// destroyed, not counting actions. The caller must already know the GPU is done with the
        /// ready bucket's objects.
        /// </summary>
        private int RotateAndFlushDeferred()
        {
            DeferredBucket? bucketToFlush;
            lock (_deferLock)
            {
                // Rotate: ready -> flush, pending -> ready, new pending
                bucketToFlush = _readyBucket;
                _readyBucket = _pendingBucket;
                _pendingBucket = new VkContext.DeferredBucket();
            }

            // _readyBucket is dereferenced without a null check, here and in
            // HasPendingDeferredDestroys, so the ready and pending buckets are expected to be
            // non-null.
            if (bucketToFlush.IsEmpty)
            {
                return 0;
            }

            var total = bucketToFlush.Framebuffers.Count + bucketToFlush.RenderPasses.Count +
                        bucketToFlush.Buffers.Count + bucketToFlush.Images.Count +
                        bucketToFlush.ImageViews.Count + bucketToFlush.Samplers.Count +
                        bucketToFlush.Memories.Count + bucketToFlush.DescriptorSets.Count +
                        bucketToFlush.DescriptorPools.Count;

            DestroyBucketResources(bucketToFlush);
            return total;
        }


        /// <summary>
        /// Immediately drains all pending deferred buckets.
        /// Bypasses the bounded-queue rotation — all Vulkan work must be complete before the call.
        /// </summary>
        private void FlushAllDeferredImmediate()
        {
            // Drain the staged bucket first
            FlushDeferredDestroys();
            // Then rotate the active bucket out and destroy it immediately
            RotateAndFlushDeferred();
            // Also flush any remaining ready bucket
            RotateAndFlushDeferred();
        }

        #endregion

        /// <summary>
        /// Creates the context's shared descriptor pool with room for 1000 sets and 1000
        /// descriptors of each of three types: combined image samplers, uniform buffers and storage
        /// buffers. FreeDescriptorSetBit allows single sets to be returned to the pool. On any
        /// result other than success it throws, and _descriptorPool keeps its previous value.
        /// </summary>
        private void CreateDescriptorPool()
        {
            var poolSizes = stackalloc DescriptorPoolSize[3];
            poolSizes[0] = new DescriptorPoolSize { Type = DescriptorType.CombinedImageSampler, DescriptorCount = 1000 };
            poolSizes[1] = new DescriptorPoolSize { Type = DescriptorType.UniformBuffer, DescriptorCount = 1000 };
            poolSizes[2] = new DescriptorPoolSize { Type = DescriptorType.StorageBuffer, DescriptorCount = 1000 };

            var poolInfo = new DescriptorPoolCreateInfo
            {
                SType = StructureType.DescriptorPoolCreateInfo,
                MaxSets = 1000,
                PoolSizeCount = 3,
                PPoolSizes = poolSizes,
                Flags = DescriptorPoolCreateFlags.FreeDescriptorSetBit
            };

            // fixed pins the field, so CreateDescriptorPool writes the new handle directly into
            // _descriptorPool.
            fixed (DescriptorPool* pPool = &_descriptorPool)
            {
                var result = _vk.CreateDescriptorPool(_device, in poolInfo, null, pPool);
                if (result != Result.Success)
                {
                    throw new InvalidOperationException($"Failed to create descriptor pool: {result}");
                }
            }
        }

        #region Device-loss forensics (VK_EXT_device_fault)

        /// <summary>True when VK_EXT_device_fault is active on the device.</summary>
        public bool DeviceFaultEnabled => _deviceFaultEnabled;

        /// <summary>
        /// Resolves the device-fault entry point (<c>vkGetDeviceFaultInfoEXT</c>) as a raw device proc.
        /// </summary>
        private void InitDeviceFault()
        {
            // The entry point name is marshalled to a native ANSI string because GetDeviceProcAddr
            // takes a byte pointer. The finally block frees it on every path, including the early
            // return.
            var namePtr = Marshal.StringToHGlobalAnsi("vkGetDeviceFaultInfoEXT");
            try
            {
                var proc = (nint)_vk.GetDeviceProcAddr(_device, (byte*)namePtr);
                // A zero address means the driver does not expose the function. In that case
                // _deviceFaultEnabled stays false and no delegate is stored.
                if (proc == nint.Zero)
                {
                    Logger.Warn("VK_EXT_device_fault: failed to resolve vkGetDeviceFaultInfoEXT");
                    return;
                }

                _pfnGetDeviceFaultInfoEXT = Marshal.GetDelegateForFunctionPointer<PfnGetDeviceFaultInfoEXT>(proc);
                _deviceFaultEnabled = true;
                Logger.Info("VK_EXT_device_fault: enabled — faulting GPU virtual address will be dumped on DeviceLost");
            }
            finally
            {
                Marshal.FreeHGlobal(namePtr);
            }
        }

        /// <summary>Last device-fault summary, included in the GPU loss report.</summary>
        internal string? LastDeviceFaultSummary { get; private set; }

        /// <summary>
        /// Reads a NUL-terminated string from a fixed-size byte array, stopping at the first zero
        /// or after max bytes if there is no terminator. Example: bytes 'G','P','U',0 with max 256
        /// give "GPU"; a leading zero gives an empty string. Encoding.ASCII decodes bytes above 127
        /// as '?'.
        /// </summary>
        private static string ReadFixedAnsi(byte* p, int max)
        {
            var len = 0;
            while (len < max && p[len] != 0) len++;
            return len == 0 ? string.Empty : System.Text.Encoding.ASCII.GetString(p, len);
        }

        // ── GPU-loss recovery report ──────────────────────────────────────────
        // Collects device, driver, pipeline-cache and recent-operation details and hands
        // them to GpuLossRecovery. Optional collectors are wrapped in their own try/catch
        // so a failure in one field never aborts the report.
        private void WriteDeviceLossReport(string reason)
        {
            // The fixed fields read only context state or null-coalesced values. A missing
            // invalidation record, GPU mark or fault summary is printed as a placeholder instead
            // of throwing.
            var lines = new List<string>
            {
                $"GPU: {SafeDeviceName()} (vendor=0x{_deviceProperties.VendorID:X}, device=0x{_deviceProperties.DeviceID:X}, {(IsIntegratedGpu ? "встроенная" : "дискретная")})",
                $"Драйвер: {_deviceProperties.DriverVersion} (0x{_deviceProperties.DriverVersion:X})",
                $"Кадр: {_frameCounter}",
                "GPL (VK_EXT_graphics_pipeline_library): " + (_graphicsPipelineLibrarySupported ? "включён" : "выключен"),
                $"Кэш конвейеров на старте: {PipelineCacheLoadMode}, загружено {PipelineCacheLoadedBytes} байт",
                "Сброс кэша конвейеров: " + (LastPipelineCacheInvalidation?.Describe() ?? "не выполнялся"),
                "Код Vulkan: " + VulkanCodeOf(reason),
                "Где обнаружено: " + reason,
                "Последняя завершённая GPU-метка: " + (LastReachedGpuMark ?? "нет данных (метки времени не писались)"),
                "VkDeviceFault: " + (LastDeviceFaultSummary ?? "нет данных")
            };

            // Both providers are optional hooks on GpuLossRecovery. A null provider yields "?" or
            // leaves its line out, and any exception they throw is swallowed so the report is
            // still written.
            string? stage = null;
            try
            {
                stage = GpuLossRecovery.StageProvider?.Invoke();
            }
            catch
            {
            }
            lines.Add("Этап: " + (stage ?? "?"));

            try
            {
                var previews = GpuLossRecovery.RecentPreviewsProvider?.Invoke();
                if (previews != null)
                {
                    lines.Add("Последние превью на видеокарте: " + string.Join(", ", previews));
                }
            }
            catch
            {
            }

            // At most DeviceLossReportOps entries from the trace ring are appended, oldest first,
            // each indented by two spaces.
            lines.Add($"Последние команды рендера (до {DeviceLossReportOps}):");
            foreach (var op in RecentGpuOps(DeviceLossReportOps))
            {
                lines.Add("  " + op);
            }

            // NoteDeviceLost receives the finished lines and returns the outcome. That outcome is
            // logged with the report path and attempt id, and a null path or id is shown as a
            // dash.
            var outcome = GpuLossRecovery.NoteDeviceLost(reason, lines);
            Logger.Error("GPU-восстановление: потеря устройства записана в отчёт {Report} (ID {Id}, исход {Outcome})",
                GpuLossRecovery.ReportPath ?? "—", GpuLossRecovery.AttemptId ?? "—", outcome);
        }

        /// <summary>
        /// The device is marked lost before the trace is dumped, so _deviceLost is already set even
        /// if the dump throws.
        /// </summary>
        public void EnsureDeviceLossReported(string where)
        {
            _deviceLost = true;
            DumpGpuOpTrace(where);
        }

        /// <summary>
        /// Returns up to max of the newest trace entries, oldest first. count is capped by the
        /// number of entries recorded, the ring capacity and max. start steps back count slots from
        /// the head, adding the capacity so the modulo never sees a negative value. Example:
        /// capacity 8, head 3 and count 5 give start (3-5+8)%8 = 6, so slots 6, 7, 0, 1, 2 are
        /// read. Empty (null) slots are skipped.
        /// </summary>
        internal List<string> RecentGpuOps(int max)
        {
            var ops = new List<string>();
            lock (_gpuOpTraceLock)
            {
                var count = (int)Math.Min(Math.Min(_gpuOpTraceCount, GpuOpTraceCapacity), max);
                var start = (_gpuOpTraceHead - count + GpuOpTraceCapacity) % GpuOpTraceCapacity;
                for (var i = 0; i < count; i++)
                {
                    var op = _gpuOpTrace[(start + i) % GpuOpTraceCapacity];
                    if (op != null)
                    {
                        ops.Add(op);
                    }
                }
            }
            return ops;
        }

        /// <summary>
        /// DeviceName is read inside a try, so a failing lookup during loss reporting yields "?"
        /// instead of aborting the report.
        /// </summary>
        private string SafeDeviceName()
        {
            try
            {
                return DeviceName;
            }
            catch
            {
                return "?";
            }
        }

        /// <summary>
        /// Extracts the first whole word that starts with "Error", or equals "Timeout", from a
        /// reason string. Example: "EndFrame QueueSubmit ErrorDeviceLost" gives "ErrorDeviceLost
        /// (VK_ERROR_DEVICE_LOST)", and "upload ErrorOutOfDeviceMemory" gives
        /// "ErrorOutOfDeviceMemory". With no match the result defaults to VK_ERROR_DEVICE_LOST, and
        /// null or empty input gives "?". The word boundaries stop text such as "MyError" from
        /// matching.
        /// </summary>
        internal static string VulkanCodeOf(string reason)
        {
            if (string.IsNullOrEmpty(reason))
            {
                return "?";
            }
            var match = Regex.Match(reason, @"\b(Error[A-Za-z]+|Timeout)\b");
            if (!match.Success)
            {
                return "VK_ERROR_DEVICE_LOST";
            }
            return match.Groups[1].Value + (match.Groups[1].Value == "ErrorDeviceLost" ? " (VK_ERROR_DEVICE_LOST)" : "");
        }

        // Frame spike diagnostics
        public int FrameDrawCalls => _frameDrawCalls;
        public long FrameVertexCount => _frameVertexCount;
        public long FrameInstanceCount => _frameInstanceCount;
        public int FrameComputeDispatches => _frameComputeDispatches;
        public int FramePipelineBinds => _framePipelineBinds;
        /// <summary>
        /// Counts one draw and adds its vertex and instance counts. The totals are long, so summing
        /// many int counts in one frame does not wrap.
        /// </summary>
        internal void TrackDrawCall(int vertexCount, int instanceCount)
        {
            _frameDrawCalls++;
            _frameVertexCount += vertexCount;
            _frameInstanceCount += instanceCount;
        }
        internal void TrackComputeDispatch()
        {
            _frameComputeDispatches++;
        }
        internal void TrackPipelineBind()
        {
            _framePipelineBinds++;
        }

        // Per-frame text-rendering diagnostics
        public int FrameTextPassCount => _frameTextPassCount;
        public int FrameTextGlyphCount => _frameTextGlyphCount;
        public int FrameAtlasRebuildCount => _frameAtlasRebuildCount;
        public long FrameAtlasUploadBytes => _frameAtlasUploadBytes;
        public double FrameAtlasBuildTotalMs => _frameAtlasBuildTotalMs;
        /// <summary>
        /// A text pass counts once and adds its glyphs, while TrackTextGlyphs adds glyphs without
        /// counting a pass. The counters use Interlocked, so these methods can be called from
        /// several threads.
        /// </summary>
        internal void TrackTextPass(int glyphs)
        {
            System.Threading.Interlocked.Increment(ref _frameTextPassCount);
            System.Threading.Interlocked.Add(ref _frameTextGlyphCount, glyphs);
        }
        internal void TrackTextGlyphs(int glyphs)
        {
            System.Threading.Interlocked.Add(ref _frameTextGlyphCount, glyphs);
        }
        internal void TrackAtlasRebuild(long uploadBytes, double buildMs)
        {
            System.Threading.Interlocked.Increment(ref _frameAtlasRebuildCount);
            System.Threading.Interlocked.Add(ref _frameAtlasUploadBytes, uploadBytes);
            // Interlocked has no Add for double, so the build time is summed under _textDiagLock
            // instead.
            lock (_textDiagLock) { _frameAtlasBuildTotalMs += buildMs; }
        }

        // GPU memory allocation and buffer-pool diagnostics
        public long TotalAllocatedGpuBytes => System.Threading.Interlocked.Read(ref _totalAllocatedGpuBytes);
        public int TotalAllocationCount => _totalAllocationCount;
        public int LiveAllocationCount => _liveAllocationCount;

        /// <summary>Allocations made since the previous call (never negative).</summary>
        public int ConsumeAllocationDelta()
        {
            // Example: a total of 120 with a snapshot of 100 returns 20 and moves the snapshot to
            // 120, so an immediate second call returns 0. A negative difference is clamped to 0
            // while the snapshot still advances.
            var total = _totalAllocationCount;
            var delta = total - _allocCountLastReportSnapshot;
            _allocCountLastReportSnapshot = total;
            return delta >= 0 ? delta : 0;
        }

        public int StagingPoolSize
        {
            get
            {
                // Both lists are counted under _poolLock, so available plus in-flight is a
                // consistent sum even while buffers move between them.
                lock (_poolLock)
                {
                    return _stagingAvailable.Count + _stagingInFlight.Count;
                }
            }
        }

        public int DrawPoolSize
        {
            get
            {
                lock (_poolLock)
                {
                    return _drawAvailable.Count + _drawInFlight.Count;
                }
            }
        }

        public int StagingPoolAvailable => _stagingAvailable.Count;
        public int StagingPoolInFlight => _stagingInFlight.Count;
        public int DrawPoolAvailable => _drawAvailable.Count;
        public int DrawPoolInFlight => _drawInFlight.Count;

        public long StagingPoolBytes
        {
            get
            {
                // Sums the Size of every pooled staging buffer, both available and in flight, in
                // one locked pass. Each size is cast to long before it is added.
                long bytes = 0;
                lock (_poolLock)
                {
                    foreach (var buffer in _stagingAvailable)
                        bytes += (long)buffer.Size;
                    foreach (var buffer in _stagingInFlight)
                        bytes += (long)buffer.Size;
                }
                return bytes;
            }
        }

        public long DrawPoolBytes
        {
            get
            {
                long bytes = 0;
                lock (_poolLock)
                {
                    foreach (var buffer in _drawAvailable)
                        bytes += (long)buffer.Size;
                    foreach (var buffer in _drawInFlight)
                        bytes += (long)buffer.Size;
                }
                return bytes;
            }
        }

        /// <summary>
        /// Adds to the cumulative byte total and increments both counters. TrackFree decrements
        /// only the live count and ignores its byte argument, so TotalAllocatedGpuBytes is never
        /// reduced by it and only the live count balances out.
        /// </summary>
        internal void TrackAllocation(long bytes)
        {
            System.Threading.Interlocked.Add(ref _totalAllocatedGpuBytes, bytes);
            System.Threading.Interlocked.Increment(ref _totalAllocationCount);
            System.Threading.Interlocked.Increment(ref _liveAllocationCount);
        }

        internal void TrackFree(long bytes)
        {
            System.Threading.Interlocked.Decrement(ref _liveAllocationCount);
        }

        // Per-frame upload diagnostics
        public long FrameUploadBytes => _frameUploadBytes;
        public int FrameUploadCount => _frameUploadCount;
        /// <summary>
        /// Adds one upload and its byte size to the frame totals.
        /// </summary>
        internal void TrackUpload(long bytes)
        {
            _frameUploadBytes += bytes;
            _frameUploadCount++;
        }

        // Per-frame queue wait-idle diagnostics
        public int FrameQueueWaitIdleCount => _qwiCount;
        public double FrameQueueWaitIdleTotalMs => _qwiTotalMs;
        public IReadOnlyDictionary<string, (int Count, double TotalMs)> FrameQueueWaitIdleCallers => _qwiCallers;

        // Per-frame idle diagnostics
        public double EndFrameSubmitMs => _endFrameSubmitMs;
        public double EndFrameWaitFenceMs => _endFrameWaitFenceMs;
        public double EndFrameCleanupMs => _endFrameCleanupMs;
        public double BeginFrameWaitFenceMs => _beginFrameWaitFenceMs;
        public double BeginFrameFreeCbMs => _beginFrameFreeCbMs;
        public double BeginFrameFlushDeferredMs => _beginFrameFlushDeferredMs;
        public double BeginFrameAllocCbMs => _beginFrameAllocCbMs;
        public int BeginFrameDeferredCount => _beginFrameDeferredCount;

        // Deferred destroy per-frame diagnostics
        public int DeferredFbCount => _deferredFbCount;
        public int DeferredBufCount => _deferredBufCount;
        public int DeferredImgCount => _deferredImgCount;
        public int DeferredViewCount => _deferredViewCount;
        public int DeferredSamplerCount => _deferredSamplerCount;
        public int DeferredMemCount => _deferredMemCount;
        public int DeferredDsCount => _deferredDsCount;
        public double DeferredDestroyMs => _deferredDestroyMs;

        // Vulkan command tracing: record individual vk* calls for root-cause freeze analysis.
        public bool FrameCommandLoggingEnabled
        {
            get => _frameCommandLoggingEnabled;
            set => _frameCommandLoggingEnabled = value;
        }

        /// <summary>
        /// Commands are appended only while logging is enabled. When tracing is off the log is left
        /// unchanged.
        /// </summary>
        internal void TrackCommand(string commandName)
        {
            if (_frameCommandLoggingEnabled)
                _frameCommandLog.Add(commandName);
        }

        public IReadOnlyList<string> FrameCommandLog => _frameCommandLog;

        /// <summary>Dump per-frame command log to a file. Call when a freeze is detected.</summary>
        public void DumpFrameCommands(string filePath)
        {
            try
            {
                // The path is resolved to an absolute one so the log message shows where the file
                // was written. Each command becomes one line, and any I/O error is logged as a
                // warning instead of being thrown.
                var fullPath = System.IO.Path.GetFullPath(filePath);
                System.IO.File.WriteAllLines(fullPath, _frameCommandLog);
                Logger.Info("VkContext: Dumped {Count} frame commands to '{Path}'", _frameCommandLog.Count, fullPath);
            }
            catch (Exception ex)
            {
                Logger.Warn(ex, "VkContext: Failed to dump frame commands to '{Path}'", filePath);
            }
        }

        // ── Device-loss forensics ──────────────────────────────────────────────
        // _gpuOpTrace is a CPU-side ring of the most recent GPU operations (submissions,
        // buffer/image/memory destroys) recorded via RecordGpuOp. On a device loss it is
        // dumped together with the NV diagnostic checkpoints.

        internal void RecordGpuOp(string description)
        {
            // Null descriptions are ignored. Each entry is written at the head slot, overwriting
            // the oldest one once the ring is full. The head wraps modulo the capacity while the
            // count keeps growing, so every line carries its overall sequence number along with
            // the frame and thread.
            if (description == null)
            {
                return;
            }
            lock (_gpuOpTraceLock)
            {
                _gpuOpTrace[_gpuOpTraceHead] = $"#{_gpuOpTraceCount} f{_frameCounter} t{Environment.CurrentManagedThreadId} {description}";
                _gpuOpTraceHead = (_gpuOpTraceHead + 1) % GpuOpTraceCapacity;
                _gpuOpTraceCount++;
            }
        }

        /// <summary>
        /// _deviceLost is set first. The two dumps then run in separate try blocks, so a failure in
        /// the op-trace dump does not prevent the NV checkpoint dump.
        /// </summary>
        internal void NoteDeviceLostOnSubmit(string where)
        {
            _deviceLost = true;
            var desc = $"{where} QueueSubmit ErrorDeviceLost (frame={_frameCounter})";
            try
            {
                DumpGpuOpTrace(desc);
            }
            catch (Exception ex)
            {
                Logger.Warn(ex, "VkContext: DumpGpuOpTrace threw");
            }
            try
            {
                DumpNvCheckpoints(desc);
            }
            catch (Exception ex)
            {
                Logger.Warn(ex, "VkContext: DumpNvCheckpoints threw");
            }
        }
        #endregion
    }
}
