/*
 * Runs a compute pass, with an RGB texture and a W texture bound, that turns one UV Vector4 per
 * point into one color Vector4 and one white Vector4 per point in device-local storage buffers,
 * then copies those results to host-cached staging buffers. The async path only records and
 * submits, and leaves the copy into the caller's arrays to ReadPendingComputeResults.
 * TryGetComputeColorBuffers hands the device-local buffers to GPU consumers and sets a flag that
 * lets the next async dispatch skip the staging copies unless a CPU copy was requested. The sync
 * path submits, waits and copies at once, and FreeStagingBuffers releases every buffer involved.
 * The rest forwards reflection, ray-tracing, GPU-timing and mesh or grid drawing calls to context
 * objects, logging exceptions instead of rethrowing them.
 */
using System;
using System.Diagnostics;
using Silk.NET.Vulkan;
using TorveRia.Common.Interfaces;
using TorveRia.Common.Interfaces.Graphics;
using NLog;
using OpenTK.Mathematics;
using Buffer = Silk.NET.Vulkan.Buffer;

namespace ValdeZa.Vulkan.VkBackend
{
    public sealed partial class VkRenderStateManager : IRenderStateManager
    {
        /// <summary>
        /// Records dispatch, projection combine and readback copies into a single-time command
        /// buffer and returns without copying anything into colorBuffer or whiteBuffer. It returns
        /// false only when no command buffer could be begun; the pending readback state is then
        /// left as it was.
        /// </summary>
        private unsafe bool ComputeColorBufferAsync(
            VkTexture vkTexRgb, VkTexture vkTexW,
            Vector4[] uvData, int pointCount,
            Vector4[] colorBuffer, Vector4[] whiteBuffer)
        {
            // Each point takes one Vector4 of 16 bytes in every buffer, so 1000 points need 16000
            // bytes for the UV, color, white and staging buffers alike.
            ulong bufferSize = (ulong)(pointCount * 16);

            // Measures only CPU-side recording and submission time for the periodic diagnostics
            // log.
            var sw = Stopwatch.StartNew();

            // Resize all persistent compute buffers when the mapping grows:
            // UVs upload via the host pointer below; colors/www stay device-local.
            EnsureComputeBuffer(ref _computeUvsBuffer, ref _computeUvsMem,
                ref _computeUvsSize, ref _computeUvsPtr, bufferSize);
            // Color and white results live in device-local memory; the GPU reads them there and
            // only the staging copies are host-visible.
            EnsureDeviceLocalSsbo(ref _computeColorsBuffer, ref _computeColorsMem,
                ref _computeColorsSize, bufferSize);
            EnsureDeviceLocalSsbo(ref _computeWwwBuffer, ref _computeWwwMem,
                ref _computeWwwSize, bufferSize);
            // Host-mapped staging buffers receive the device-to-staging copies, and
            // ReadPendingComputeResults reads them through their mapped pointers.
            EnsureComputeStagingBuffer(ref _computeColorsStaging, ref _computeColorsStagingMem,
                ref _computeColorsStagingSize, ref _computeColorsStagingPtr,
                bufferSize);
            EnsureComputeStagingBuffer(ref _computeWwwStaging, ref _computeWwwStagingMem,
                ref _computeWwwStagingSize, ref _computeWwwStagingPtr,
                bufferSize);

            // Stage UVs on the CPU (HOST_CACHED writes, no GPU upload needed).
            if (UploadComputeUvs(uvData, pointCount, bufferSize))
                _csAsyncUvUploads++;

            // The label is passed to both Begin and End for the same command buffer.
            var cmd = _ctx.BeginSingleTimeCommands("ComputeColorBufferAsync");
            // Returning here skips all pending-state updates, so a readback still pending from the
            // previous dispatch keeps its targets.
            if (cmd.Handle == 0) return false;

            // Transition images once for compute.
            // Skip transition if image is already in SHADER_READ_ONLY_OPTIMAL layout.
            var rgbLayout = vkTexRgb.CurrentLayout;
            var wLayout = vkTexW.CurrentLayout;
            if (rgbLayout != ImageLayout.ShaderReadOnlyOptimal)
                _ctx.TransitionImageLayoutInCmd(cmd, vkTexRgb.VkImage, rgbLayout, ImageLayout.ShaderReadOnlyOptimal);
            if (wLayout != ImageLayout.ShaderReadOnlyOptimal)
                _ctx.TransitionImageLayoutInCmd(cmd, vkTexW.VkImage, wLayout, ImageLayout.ShaderReadOnlyOptimal);

            // Execution barrier before the compute dispatch
            var hostBarrierAsync = new MemoryBarrier
            {
                SType = StructureType.MemoryBarrier,
            };
            // No access masks are set, so this barrier only orders vertex-shader work recorded
            // before it ahead of the compute stage.
            _ctx.Api.CmdPipelineBarrier(cmd,
                PipelineStageFlags.VertexShaderBit,
                PipelineStageFlags.ComputeShaderBit,
                0, 1, &hostBarrierAsync, 0, null, 0, null);

            // Dispatch compute shader — writes to device-local SSBOs
            _computePipeline.RecordDispatch(
                cmd,
                vkTexRgb.VkImageView, vkTexRgb.VkSampler,
                vkTexW.VkImageView, vkTexW.VkSampler,
                _computeUvsBuffer, bufferSize,
                _computeColorsBuffer, bufferSize,
                _computeWwwBuffer, bufferSize,
                pointCount,
                recordBarrier: true);
            // Remembers how many points the device-local results currently hold.
            _computeLastPointCount = pointCount;

            // GPU projection combine: record it into the same cmd, reading the
            // colors/www SSBOs written by the compute above.
            _projectionCombineOnGpu = RecordProjectionCombine(cmd, bufferSize, pointCount);

            // When a GPU consumer took the color/www SSBOs last frame, the CPU
            // readback copies are skipped unless a CPU copy was requested.
            bool skipWww = _computeGpuConsumerLastFrame && !_cpuWhiteCopyRequested;
            bool skipColors = _computeGpuConsumerLastFrame && !_cpuColorCopyRequested;
            // All three flags are reset for every dispatch, so each request or consumer handoff
            // affects just the next one.
            _computeGpuConsumerLastFrame = false;
            _cpuColorCopyRequested = false;
            _cpuWhiteCopyRequested = false;
            _computeWhitePendingSkipped = skipWww;   // ReadPendingComputeResults copied the
            _computeColorsPendingSkipped = skipColors; // cached staging — now stale per region

            // Copy device-local → staging
            var copyRegion = new BufferCopy { SrcOffset = 0, DstOffset = 0, Size = bufferSize };
            // A skipped copy leaves the staging buffer holding older results, which the
            // PendingSkipped flags set above record for the readback.
            if (!skipColors)
                _ctx.Api.CmdCopyBuffer(cmd, _computeColorsBuffer, _computeColorsStaging, 1, &copyRegion);
            if (!skipWww)
                _ctx.Api.CmdCopyBuffer(cmd, _computeWwwBuffer, _computeWwwStaging, 1, &copyRegion);

            // Barrier: transfer write → host read
            var transferBarrierAsync = new MemoryBarrier
            {
                SType = StructureType.MemoryBarrier,
                SrcAccessMask = AccessFlags.TransferWriteBit,
                DstAccessMask = AccessFlags.HostReadBit,
            };
            // Makes transfer writes to the staging buffers visible to host reads once the
            // submission has finished.
            _ctx.Api.CmdPipelineBarrier(cmd,
                PipelineStageFlags.TransferBit,
                PipelineStageFlags.HostBit,
                0, 1, &transferBarrierAsync, 0, null, 0, null);

            // Restore image layouts
            if (rgbLayout != ImageLayout.ShaderReadOnlyOptimal)
                _ctx.TransitionImageLayoutInCmd(cmd, vkTexRgb.VkImage, ImageLayout.ShaderReadOnlyOptimal, rgbLayout);
            if (wLayout != ImageLayout.ShaderReadOnlyOptimal)
                _ctx.TransitionImageLayoutInCmd(cmd, vkTexW.VkImage, ImageLayout.ShaderReadOnlyOptimal, wLayout);

            // hasSelfBarrier reports that this buffer already carries its own barriers.
            _ctx.EndSingleTimeCommands(cmd, "ComputeColorBufferAsync", hasSelfBarrier: true);

            double recordMs = sw.Elapsed.TotalMilliseconds;

            // Mark pending — the readback into the caller's buffers happens
            // in ReadPendingComputeResults.
            _computeReadbackPending = true;
            // The arrays are stored by reference; ReadPendingComputeResults later writes into the
            // very arrays passed here and clamps to their lengths at that time.
            _computeReadbackPointCount = pointCount;
            _computeReadbackColorTarget = colorBuffer;
            _computeReadbackWhiteTarget = whiteBuffer;

            _csAsyncRecordMs += recordMs;
            _csAsyncDiagCount++;
            // Averages are logged once at least ten seconds have passed, after which the totals
            // and timer start over.
            if (_csAsyncDiagLogTimer.Elapsed.TotalSeconds >= 10)
            {
                ReadbackLogger.Info(
                    "ComputeColorBuffer ASYNC (avg {Count} frames, points={Points}): Record={R:F2}ms (no QWI), uvUploads={UvUploads}",
                    _csAsyncDiagCount, pointCount,
                    _csAsyncRecordMs / _csAsyncDiagCount,
                    _csAsyncUvUploads);
                // Counters reset after each log so every average covers only the last window.
                _csAsyncRecordMs = 0;
                _csAsyncDiagCount = 0;
                _csAsyncUvUploads = 0;
                _csAsyncDiagLogTimer.Restart();
            }

            return true;
        }

        /// <summary>
        /// SYNC fallback: uses a dedicated command buffer, then copies the
        /// staged results into the caller's buffers after submission.
        /// </summary>
        private unsafe bool ComputeColorBufferSync(
            VkTexture vkTexRgb, VkTexture vkTexW,
            Vector4[] uvData, int pointCount,
            Vector4[] colorBuffer, Vector4[] whiteBuffer)
        {
            // Same 16 bytes per point as the async path.
            ulong bufferSize = (ulong)(pointCount * 16);

            var sw = Stopwatch.StartNew();

            EnsureComputeBuffer(ref _computeUvsBuffer, ref _computeUvsMem,
                ref _computeUvsSize, ref _computeUvsPtr, bufferSize);
            EnsureDeviceLocalSsbo(ref _computeColorsBuffer, ref _computeColorsMem,
                ref _computeColorsSize, bufferSize);
            EnsureDeviceLocalSsbo(ref _computeWwwBuffer, ref _computeWwwMem,
                ref _computeWwwSize, bufferSize);
            EnsureComputeStagingBuffer(ref _computeColorsStaging, ref _computeColorsStagingMem,
                ref _computeColorsStagingSize, ref _computeColorsStagingPtr, bufferSize);
            EnsureComputeStagingBuffer(ref _computeWwwStaging, ref _computeWwwStagingMem,
                ref _computeWwwStagingSize, ref _computeWwwStagingPtr, bufferSize);

            // The return value is ignored here; the sync path keeps no upload count.
            UploadComputeUvs(uvData, pointCount, bufferSize);

            // Use dedicated command buffer for proper GPU-side memory barriers.
            var oldColorLayout = vkTexRgb.CurrentLayout;
            var oldWhiteLayout = vkTexW.CurrentLayout;
            // Unlike the async path, this one owns its command buffer and waits on it, so results
            // can be copied right after End.
            var cmd = _ctx.BeginDedicatedCommands("ComputeColorBufferSync");
            if (cmd.Handle == 0) return false;

            // Transition images to SHADER_READ_ONLY_OPTIMAL for the compute dispatch
            if (oldColorLayout != ImageLayout.ShaderReadOnlyOptimal)
                _ctx.TransitionImageLayoutInCmd(cmd, vkTexRgb.VkImage, oldColorLayout, ImageLayout.ShaderReadOnlyOptimal);
            if (oldWhiteLayout != ImageLayout.ShaderReadOnlyOptimal)
                _ctx.TransitionImageLayoutInCmd(cmd, vkTexW.VkImage, oldWhiteLayout, ImageLayout.ShaderReadOnlyOptimal);

            _computePipeline.RecordDispatch(
                cmd,
                vkTexRgb.VkImageView, vkTexRgb.VkSampler,
                vkTexW.VkImageView, vkTexW.VkSampler,
                _computeUvsBuffer, bufferSize,
                _computeColorsBuffer, bufferSize,
                _computeWwwBuffer, bufferSize,
                pointCount,
                recordBarrier: true);

            // GPU projection combine (see ComputeColorBufferAsync).
            _projectionCombineOnGpu = RecordProjectionCombine(cmd, bufferSize, pointCount);

            var copyRegion = new BufferCopy { SrcOffset = 0, DstOffset = 0, Size = bufferSize };
            // Both copies are always recorded here; the skip flags used by the async path are
            // neither read nor changed.
            _ctx.Api.CmdCopyBuffer(cmd, _computeColorsBuffer, _computeColorsStaging, 1, &copyRegion);
            _ctx.Api.CmdCopyBuffer(cmd, _computeWwwBuffer, _computeWwwStaging, 1, &copyRegion);

            // Barrier to make copies visible to host
            var hostBarrier = new MemoryBarrier
            {
                SType = StructureType.MemoryBarrier,
                SrcAccessMask = AccessFlags.TransferWriteBit,
                DstAccessMask = AccessFlags.HostReadBit,
            };
            _ctx.Api.CmdPipelineBarrier(cmd,
                PipelineStageFlags.TransferBit,
                PipelineStageFlags.HostBit,
                0, 1, &hostBarrier, 0, null, 0, null);

            // Restore layouts
            if (oldColorLayout != ImageLayout.ShaderReadOnlyOptimal)
                _ctx.TransitionImageLayoutInCmd(cmd, vkTexRgb.VkImage, ImageLayout.ShaderReadOnlyOptimal, oldColorLayout);
            if (oldWhiteLayout != ImageLayout.ShaderReadOnlyOptimal)
                _ctx.TransitionImageLayoutInCmd(cmd, vkTexW.VkImage, ImageLayout.ShaderReadOnlyOptimal, oldWhiteLayout);

            // Submit and wait with proper GPU barrier.
            _ctx.EndDedicatedCommands(cmd, "ComputeColorBufferSync");

            // Covers buffer setup, UV upload, recording, submission and the wait in
            // EndDedicatedCommands.
            double dispatchMs = sw.Elapsed.TotalMilliseconds;
            sw.Restart();

            // MemCopy from staging (host_cached, now cache-coherent).
            long copyBytes = Math.Min(pointCount, Math.Min(colorBuffer.Length, whiteBuffer.Length)) * 16L;
            // Pinning keeps each array from moving while MemoryCopy writes through the raw
            // pointer.
            fixed (Vector4* dstC = colorBuffer)
                System.Buffer.MemoryCopy(
                    _computeColorsStagingPtr,
                    dstC, copyBytes, copyBytes);
            fixed (Vector4* dstW = whiteBuffer)
                System.Buffer.MemoryCopy(
                    _computeWwwStagingPtr,
                    dstW, copyBytes, copyBytes);

            double copyMs = sw.Elapsed.TotalMilliseconds;

            _csDispatchMs += dispatchMs;
            _csCopyMs += copyMs;
            _csDiagCount++;
            // Averages are logged once the frame count reaches GBufferOwnerIdleFrames rather than
            // on a timer.
            if (_csDiagCount >= GBufferOwnerIdleFrames)
            {
                ReadbackLogger.Info(
                    "ComputeColorBuffer SYNC (avg {Count} frames, points={Points}): Dispatch+QWI={D:F2}ms, MemCopy={C:F2}ms, Total={T:F2}ms",
                    _csDiagCount, pointCount,
                    _csDispatchMs / _csDiagCount, _csCopyMs / _csDiagCount,
                    (_csDispatchMs + _csCopyMs) / _csDiagCount);
                _csDispatchMs = _csCopyMs = 0;
                _csDiagCount = 0;
            }
            return true;
        }

        /// <summary>
        /// Copy the most-recent compute dispatch's color/white results from their
        /// HOST_CACHED staging buffers into the caller's <c>colorBuffer</c> /
        /// <c>whiteBuffer</c> (supplied to <see cref="ComputeColorBufferAsync"/>).
        /// </summary>
        public unsafe void ReadPendingComputeResults()
        {
            // Does nothing unless an async dispatch has marked a readback since the last call.
            if (!_computeReadbackPending)
                return;

            // Pending is cleared before the null check, so a dispatch with a missing target array
            // is dropped and not retried.
            _computeReadbackPending = false;

            var colorTarget = _computeReadbackColorTarget;
            var whiteTarget = _computeReadbackWhiteTarget;
            if (colorTarget == null || whiteTarget == null)
                return;

            // Uses the point count and arrays stored by the async dispatch, clamped as in the sync
            // path.
            long copyBytes = Math.Min(_computeReadbackPointCount,
                Math.Min(colorTarget.Length, whiteTarget.Length)) * 16L;

            // Regions whose per-dispatch CmdCopyBuffer was skipped carry the previous
            // frame's staging; copying them would overwrite the targets with stale data.
            if (_computeColorsStagingPtr != null && !_computeColorsPendingSkipped)
                fixed (Vector4* dstC = colorTarget)
                    System.Buffer.MemoryCopy(_computeColorsStagingPtr, dstC, copyBytes, copyBytes);
            // A skipped region leaves the target array as it was rather than filling it with
            // staging from an earlier dispatch.
            if (_computeWwwStagingPtr != null && !_computeWhitePendingSkipped)
                fixed (Vector4* dstW = whiteTarget)
                    System.Buffer.MemoryCopy(_computeWwwStagingPtr, dstW, copyBytes, copyBytes);
        }

        /// <summary>Request a CPU mirror copy of the compute color results on the
        /// next dispatch.</summary>
        public void RequestComputeColorCpuCopy() => _cpuColorCopyRequested = true;

        /// <summary>Request a CPU mirror copy of the compute white results on the
        /// next dispatch.</summary>
        public void RequestComputeWhiteCpuCopy() => _cpuWhiteCopyRequested = true;

        /// <summary>
        /// Provide views over the device-local color/white result SSBOs of the
        /// pending compute dispatch.
        /// </summary>
        public bool TryGetComputeColorBuffers(
            out IStorageBuffer<Vector4> colors,
            out IStorageBuffer<Vector4> www)
        {
            // Both outputs are null whenever the method returns false.
            colors = null;
            www = null;
            // Only valid between an async dispatch and ReadPendingComputeResults, because that
            // readback clears the pending flag; call this one first within a frame.
            if (!_computeReadbackPending)
                return false;
            if (_computeColorsBuffer.Handle == 0 || _computeWwwBuffer.Handle == 0)
                return false;

            // Lazy-create the SSBO view shells on first request.
            if (_computeColorsView == null)
                _computeColorsView = new VkExternalStorageBuffer<Vector4>(bindingIndex: 0);
            if (_computeWwwView == null)
                _computeWwwView = new VkExternalStorageBuffer<Vector4>(bindingIndex: 1);
            // Views are refreshed on every call because the Ensure helpers can replace the buffer
            // handles and sizes between dispatches.
            _computeColorsView.Refresh(_computeColorsBuffer, _computeColorsSize);
            _computeWwwView.Refresh(_computeWwwBuffer, _computeWwwSize);

            colors = _computeColorsView;
            www = _computeWwwView;
            // Set only after the handles are actually given out, so the next
            // dispatch may skip its CPU readback copies.
            _computeGpuConsumerLastFrame = true;
            return true;
        }

        /// <summary>Release all staging buffers + descriptors. Called on device dispose.</summary>
        internal unsafe void FreeStagingBuffers()
        {
            // GPU projection combine resources first.
            _computePipeline?.Dispose();
            _computePipeline = null;
            FreeProjectionCombineResources();

            // Persistent compute buffers
            FreeComputeBuffer(ref _computeUvsBuffer, ref _computeUvsMem,
                ref _computeUvsSize, ref _computeUvsPtr);
            // This UV upload tracking describes the buffer's contents, so it is cleared together
            // with the buffer.
            _computeUvsUploaded = null;
            _computeUvsUploadedCount = 0;
            _computeUvsUploadedPtr = null;
            _computeUvsUploadedBufferSize = 0;
            FreeDeviceLocalSsbo(ref _computeColorsBuffer, ref _computeColorsMem,
                ref _computeColorsSize);
            FreeDeviceLocalSsbo(ref _computeWwwBuffer, ref _computeWwwMem,
                ref _computeWwwSize);
            FreeComputeBuffer(ref _computeColorsStaging, ref _computeColorsStagingMem,
                ref _computeColorsStagingSize, ref _computeColorsStagingPtr);
            FreeComputeBuffer(ref _computeWwwStaging, ref _computeWwwStagingMem,
                ref _computeWwwStagingSize, ref _computeWwwStagingPtr);

            // Legacy cached buffers
            if (_cachedStagingRgb.Handle != 0)
            {
                // Memory is unmapped only when a mapping exists, then the buffer is destroyed
                // before its memory is freed.
                if (_cachedMappedRgb != null) _ctx.Api.UnmapMemory(_ctx.Device, _cachedMemRgb);
                _ctx.Api.DestroyBuffer(_ctx.Device, _cachedStagingRgb, null);
                _ctx.Api.FreeMemory(_ctx.Device, _cachedMemRgb, null);
                // Fields are reset to defaults so the Handle check above skips them if the method
                // runs again.
                _cachedStagingRgb = default; _cachedMemRgb = default;
                _cachedMappedRgb = null; _cachedSizeRgb = 0;
            }
            if (_cachedStagingW.Handle != 0)
            {
                if (_cachedMappedW != null) _ctx.Api.UnmapMemory(_ctx.Device, _cachedMemW);
                _ctx.Api.DestroyBuffer(_ctx.Device, _cachedStagingW, null);
                _ctx.Api.FreeMemory(_ctx.Device, _cachedMemW, null);
                _cachedStagingW = default; _cachedMemW = default;
                _cachedMappedW = null; _cachedSizeW = 0;
            }
            _cachedRgbPixels = null;
            _cachedWPixels = null;
        }

        /// <summary>
        /// Calling this on an already freed buffer does nothing, because the handle is zero after
        /// the reset at the end.
        /// </summary>
        private unsafe void FreeComputeBuffer(
            ref Buffer buffer, ref DeviceMemory memory,
            ref ulong size, ref void* mappedPtr)
        {
            if (buffer.Handle == 0) return;
            // Unmaps only when a mapped pointer is held; the device-local SSBOs use the helper
            // below, which never unmaps.
            if (mappedPtr != null) _ctx.Api.UnmapMemory(_ctx.Device, memory);
            _ctx.Api.DestroyBuffer(_ctx.Device, buffer, null);
            _ctx.Api.FreeMemory(_ctx.Device, memory, null);
            buffer = default; memory = default;
            // Zero size and null pointer make the Ensure helpers allocate again on the next
            // dispatch.
            mappedPtr = null; size = 0;
        }

        /// <summary>Free a device-local (non-mapped) compute SSBO — the
        /// GPU-resident color/WWW result buffers.</summary>
        private unsafe void FreeDeviceLocalSsbo(
            ref Buffer buffer, ref DeviceMemory memory, ref ulong size)
        {
            // The same zero-handle early return makes repeated calls do nothing.
            if (buffer.Handle == 0) return;
            _ctx.Api.DestroyBuffer(_ctx.Device, buffer, null);
            _ctx.Api.FreeMemory(_ctx.Device, memory, null);
            buffer = default; memory = default; size = 0;
        }

        /// <summary>
        /// Combines the active frame key, or "offscreen" when there is no swapchain manager, with
        /// "/rt" when an offscreen target exists; for example, no manager plus a scene-capture
        /// target gives "offscreen/rt".
        /// </summary>
        private string ReflectionKey => (_ctx.SwapchainManager?.ActiveFrameKey ?? "offscreen")
                                        + (OffscreenTarget != null ? "/rt" : "");

        /// <summary>
        /// The inline offscreen target takes precedence over the scene-capture target.
        /// </summary>
        private VkRenderTarget OffscreenTarget => _inlineOffscreenTarget ?? _sceneCaptureRT;

        public void SetSceneReflection(in SceneReflectionSettings settings)
        {
            // Settings that arrive outside an active frame are ignored.
            if (!_hasActiveFrame) return;
            try
            {
                // An id of zero means no environment texture, and null is passed on; a missing
                // graphics device also yields null.
                var env = settings.EnvironmentTextureId != 0
                    ? _graphicsDevice?.ResolveTexture(settings.EnvironmentTextureId)
                    : null;
                _ctx.SceneReflection.Update(ReflectionKey, env, in settings);
                // A ray-traced request is noted with the context only after the reflection state
                // was updated without throwing.
                if (settings.RayTraced) _ctx.NoteReflectionTraceRequested();
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "VkRSM.SetSceneReflection failed");
            }
        }

        // === Ray-traced reflections — host side ===

        public bool RayTracedReflectionsAvailable => _ctx.RayQuerySupported;

        public bool FixtureRayTracingFeedSuspended { get; set; }

        public bool RayTracingBlockedByCrashGuard => _ctx.RayQueryBlockedByCrashGuard;

        public void RetryRayTracingAfterCrashGuard() => _ctx.ResetRayQueryCrashGuard();

        public void SetRayTracedScene(ReadOnlySpan<RayTracedInstance> instances)
        {
            // Does nothing when the context has no scene ray-tracing object.
            var rt = _ctx.SceneRayTracing;
            if (rt == null) return;
            try
            {
                // ResolveTexture is passed as a method group so instances can resolve their
                // texture ids; without a graphics device the resolver is null.
                rt.SetInstances(instances, _graphicsDevice != null
                    ? _graphicsDevice.ResolveTexture
                    : null);
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "VkRSM.SetRayTracedScene failed");
            }
        }

        public void SetBakedReflectionProbes(BakedReflectionProbes probes)
        {
            // Failures are logged and swallowed, so callers get no signal that the probes were not
            // applied.
            try { _ctx.SceneReflection.SetProbes(probes); }
            catch (Exception ex)
            {
                Logger.Error(ex, "VkRSM.SetBakedReflectionProbes failed");
            }
        }

        public int BakedReflectionProbeCount => _ctx.SceneReflection.ProbeCount;

        /// <summary>
        /// Runs one step of a reflection probe bake and returns its step result, or Failed when the
        /// job is null or anything throws.
        /// </summary>
        public FixtureLightBakeStep RunReflectionProbeBakeChunk(
            ReflectionProbeBakeJob job, int lightTextureId,
            float falloffReferenceUnits)
        {
            try
            {
                if (job == null) return FixtureLightBakeStep.Failed;
                // An id of zero bakes without a light texture.
                var tex = lightTextureId != 0
                    ? _graphicsDevice?.ResolveTexture(lightTextureId)
                    : null;
                // The baker is created once and reused for later chunks of the same or other jobs.
                _probeBaker ??= new VkReflectionProbeBaker(_ctx);
                // The falloff reference follows the value carried by the job,
                // not the live setting; the live value is restored afterwards.
                float savedRef = _ctx.FixtureLights.FalloffReference;
                try
                {
                    // Only positive finite values are used: 250 stays 250, while -1, NaN or
                    // infinity become 0.
                    _ctx.FixtureLights.FalloffReference =
                        falloffReferenceUnits > 0f && float.IsFinite(falloffReferenceUnits)
                            ? falloffReferenceUnits
                            : 0f;
                    return _probeBaker.Run(job, tex);
                }
                finally
                {
                    // Runs even when Run throws, so the live falloff reference is always put back.
                    _ctx.FixtureLights.FalloffReference = savedRef;
                }
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "VkRSM.RunReflectionProbeBakeChunk failed");
                // The exception message is kept on the job for the caller to inspect after Failed.
                if (job != null) job.LastProblem = ex.Message;
                return FixtureLightBakeStep.Failed;
            }
        }

        public float LightMeshBrightnessThreshold { get; set; }
        public float MinLightPixelScreenSize { get; set; }
        public float MinLightPixelBrightness { get; set; }
        public float DistantFixtureFadeGrow { get; set; }
        public float PixelStripMergeFactor { get; set; }
        public bool PixelsIgnoreFocalLength { get; set; }
        public bool PixelPointsTransparent { get; set; }

        // --- GPU timestamp zones: forward to the swapchain manager that
        //     wraps this frame's recorded command buffer. ---
        public void MarkViewportGpu(string label)
        {
            // Nothing is marked when there is no swapchain manager.
            _ctx.SwapchainManager?.MarkActiveFrame(_activeCmd, label);
        }

        public bool TryGetViewportGpuTimes(string key, string pass, out double frameMs, out double passMs)
        {
            // Outputs are zeroed first so they hold 0 whenever false is returned.
            frameMs = 0;
            passMs = 0;
            var swapchain = _ctx.SwapchainManager;
            return swapchain != null && swapchain.TryGetViewportGpuLatest(key, pass, out frameMs, out passMs);
        }

        public bool TryGetSceneGpuTotals(out long frames, out double totalMs)
        {
            frames = 0;
            totalMs = 0;
            var swapchain = _ctx.SwapchainManager;
            // Totals are reported only while GPU zones are enabled and a swapchain manager exists.
            return _ctx.GpuZonesEnabled && swapchain != null && swapchain.TryGetSceneGpuTotals(out frames, out totalMs);
        }

        public Vector3 FixtureBaseColor { get; set; }

        // === GPU draw ops ===
        private unsafe void DrawSceneGrid(VkShaderProgram shader)
        {
            // Returns without drawing when there is no target, the size is zero or negative, or no
            // render pass exists.
            if (_currentOffscreenRT == null) return;
            var rt = _currentOffscreenRT;
            if (rt.Width <= 0 || rt.Height <= 0) return;
            if (rt.VkRenderPass.Handle == 0) return;

            // Slot is 2 when the target has a second color attachment and 1 otherwise, and it is
            // handed to pipeline creation with the render pass.
            int slot = (rt.SecondColorTexture != null) ? 2 : 1;
            try
            {
                // Grid always uses alpha blending (normal rendering, not premultiplied)
                bool useAlphaBlend = true;
                if (_sceneGridPipeline == null)
                    _sceneGridPipeline = new VkSceneGridPipeline(_ctx);
                // Create runs on every call with the current render pass and slot, while the
                // pipeline object itself is made only once.
                _sceneGridPipeline.Create(rt.VkRenderPass, slot, useAlphaBlend);
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "VkRSM.DrawSceneGrid: pipeline creation failed");
                return;
            }
            if (!_sceneGridPipeline.IsValid) return;

            var cmd = _ctx.BeginDedicatedCommands("DrawSceneGrid");
            if (cmd.Handle == 0) return;

            // A pending clear is recorded before the render pass in this same command buffer and
            // then consumed.
            if (_clearRequested)
            {
                ApplyPendingClear(cmd, rt);
                _clearRequested = false;
            }

            rt.PrepareForRenderingInCmd(cmd);

            // Transition second attachment to COLOR_ATTACHMENT_OPTIMAL
            var secondTex = rt.SecondColorTexture as VkTexture;
            if (secondTex != null && secondTex.CurrentLayout != ImageLayout.ColorAttachmentOptimal)
            {
                _ctx.TransitionImageLayoutInCmd(cmd, secondTex.VkImage, secondTex.CurrentLayout, ImageLayout.ColorAttachmentOptimal);
                // The tracked layout is updated here, unlike the compute paths, because the image
                // stays in the attachment layout.
                secondTex.CurrentLayout = ImageLayout.ColorAttachmentOptimal;
            }

            rt.BeginRenderPass(cmd);

            // _viewport holds x, y, width and height in that order; the scissor covers the same
            // rectangle.
            var viewport = new Silk.NET.Vulkan.Viewport
            {
                X = _viewport[0], Y = _viewport[1],
                Width = _viewport[2], Height = _viewport[3],
                MinDepth = 0f, MaxDepth = 1f,
            };
            _ctx.Api.CmdSetViewport(cmd, 0, 1, &viewport);
            var scissor = new Rect2D
            {
                Offset = new Offset2D(_viewport[0], _viewport[1]),
                Extent = new Extent2D((uint)_viewport[2], (uint)_viewport[3]),
            };
            _ctx.Api.CmdSetScissor(cmd, 0, 1, &scissor);

            _sceneGridPipeline.Draw(cmd, shader.UniformCache);

            rt.EndRenderPass(cmd);
            var barrier = new MemoryBarrier
            {
                SType = StructureType.MemoryBarrier,
                SrcAccessMask = AccessFlags.ColorAttachmentWriteBit,
                DstAccessMask = AccessFlags.ShaderReadBit
            };
            // Makes grid color writes visible to later fragment-shader reads of the target.
            _ctx.Api.CmdPipelineBarrier(cmd, PipelineStageFlags.ColorAttachmentOutputBit, PipelineStageFlags.FragmentShaderBit,
                0, 1, &barrier, 0, null, 0, null);

            _ctx.EndDedicatedCommands(cmd, "DrawSceneGrid");
        }

        /// <summary>
        /// Draw grid layers into the active viewport render pass (inline drawing),
        /// routed through <see cref="_sceneRenderer"/> (VkSceneRenderer).
        /// </summary>
        private void DrawSceneGridInActiveFrame(VkShaderProgram shader)
        {
            try {
                // The scene renderer is created on first use and shared with the mesh draw methods
                // below.
                _sceneRenderer ??= new VkSceneRenderer(_ctx);
                _sceneRenderer.RenderGrid(_activeCmd, _activeRenderPass, _activeExtent,
                    _viewport, shader.UniformCache);
            } catch (Exception ex) { Logger.Error(ex, "VkRSM.DrawSceneGridInActiveFrame failed"); }
        }

        public void RenderNativeMesh(nint vertices, int vertexCount, nint indices, int indexCount,
            ref Matrix4 mvp, ref Matrix4 model, Vector3 lightPos, Vector3 kd, Vector3 lightMultiply,
            bool illumination, bool emitBloom = false, bool doubleSided = false, long contentStamp = 0,
            float illumStrength = 1f, float opacity = 1f, MeshGlassParams glass = default,
            MeshIndexRange range = default)
        {
            // Draws are silently dropped unless a frame is active with a valid command buffer and
            // render pass.
            if (!_hasActiveFrame || _activeCmd.Handle == 0 || _activeRenderPass.Handle == 0) return;

            try
            {
                _sceneRenderer ??= new VkSceneRenderer(_ctx);
                // Runs before RenderMesh because it can zero texture ids in glass, and the
                // renderer then receives that adjusted value.
                var maps = ResolveMaterialMaps(ref glass);
                _sceneRenderer.RenderMesh(_activeCmd, _activeRenderPass, _viewport,
                    vertices, vertexCount, indices, indexCount,
                    ref mvp, ref model, lightPos, kd, lightMultiply, illumination,
                    emitBloom, _wireframe, doubleSided, contentStamp, illumStrength,
                    opacity, glass, maps, range);
                // Only opaque draws whose range qualifies join the object motion table.
                if (opacity >= 0.999f && NotesObjectMotion(range))
                    NoteObjectMotion(vertices, vertexCount, indices, indexCount,
                        ref mvp, ref model, contentStamp);
            }
            catch (Exception ex) { Logger.Error(ex, "VkRSM.RenderNativeMesh failed"); }
        }

        /// <summary>
        /// Both counters read 0 until the scene renderer has been created.
        /// </summary>
        public long SceneMeshDrawsWithoutPipeline => _sceneRenderer?.MeshDrawsWithoutPipeline ?? 0;

        public long SceneMeshDrawsWhileWarming => _sceneRenderer?.MeshDrawsWhileWarming ?? 0;

        public bool RenderNativeMeshDepthOnly(nint vertices, int vertexCount, nint indices,
            int indexCount, ref Matrix4 mvp, ref Matrix4 model, long contentStamp,
            MeshIndexRange range = default, float packedSpecular = 0f)
        {
            // Wireframe mode and a missing frame, command buffer or render pass all return false
            // without drawing.
            if (!_hasActiveFrame || _activeCmd.Handle == 0 || _activeRenderPass.Handle == 0
                || _wireframe) return false;
            try
            {
                // While a G-buffer pass is open, depth goes into that G-buffer.
                if (_gbufferPassOpen)
                    return DrawDepthOnlyIntoGBuffer(vertices, vertexCount, indices,
                        indexCount, ref mvp, ref model, contentStamp, packedSpecular,
                        range);
                _sceneRenderer ??= new VkSceneRenderer(_ctx);
                return _sceneRenderer.RenderMeshDepthOnly(_activeCmd, _activeRenderPass,
                    _viewport, vertices, vertexCount, indices, indexCount,
                    ref mvp, ref model, contentStamp, range);
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "VkRSM.RenderNativeMeshDepthOnly failed");
                return false;
            }
        }

        /// <summary>
        /// A range qualifies when it covers the whole mesh, carries an index list, or starts at
        /// index 0; a partial range starting at 120 with no list does not.
        /// </summary>
        internal static bool NotesObjectMotion(MeshIndexRange range)
            => range.IsWhole || range.List != null || range.First == 0;

        private VkMeshMaterialMaps ResolveMaterialMaps(ref MeshGlassParams glass)
        {
            // Each texture is assigned inside its condition and stays null when its map flag is
            // off.
            VkTexture interior = null, normal = null, orm = null, emission = null;
            // A flagged map whose id does not resolve has its id set to 0 through the ref
            // parameter, so the caller's glass no longer points at a missing texture.
            if (glass.HasInterior &&
                (interior = _graphicsDevice?.ResolveTexture(glass.InteriorTextureId)) == null)
                glass = glass with { InteriorTextureId = 0 };
            if (glass.HasNormalMap &&
                (normal = _graphicsDevice?.ResolveTexture(glass.NormalTextureId)) == null)
                glass = glass with { NormalTextureId = 0 };
            if (glass.HasOrmMap &&
                (orm = _graphicsDevice?.ResolveTexture(glass.OrmTextureId)) == null)
                glass = glass with { OrmTextureId = 0 };
            if (glass.HasEmissionMap &&
                (emission = _graphicsDevice?.ResolveTexture(glass.EmissionTextureId)) == null)
                glass = glass with { EmissionTextureId = 0 };
            // The returned maps and the adjusted glass both reflect the same set of textures that
            // resolved.
            return new VkMeshMaterialMaps(interior, normal, orm, emission);
        }

        public void PrewarmNativeMeshes(ReadOnlySpan<NativeMeshUpload> meshes)
        {
            // Nothing is prewarmed when the mesh cache is disabled or the batch is empty.
            if (VkSceneMeshPipeline.MeshCacheDisabled || meshes.Length == 0) return;
            try { _ctx.SceneMeshCache.PrewarmBatch(meshes); }
            catch (Exception ex) { Logger.Error(ex, "VkRSM.PrewarmNativeMeshes failed"); }
        }
    }
}
