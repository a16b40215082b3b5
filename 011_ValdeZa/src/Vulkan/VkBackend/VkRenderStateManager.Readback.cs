/*
 * Records Vulkan work for the render-state manager: a line-strip border drawn straight into a
 * render target's color attachment, particle and point-cloud draws handed to pipelines built on
 * first use, and GPU-to-CPU texture readbacks. Readbacks record layout transitions and
 * image-to-buffer copies into one command buffer, wait for it, then copy the mapped staging bytes
 * into managed arrays. A projection combine plan registered by SetProjectionCombinePlan is
 * uploaded lazily into plan buffers when RecordProjectionCombine records a dispatch over the
 * colors and weights buffers; returning false sends callers to the readback fallback.
 * ComputeColorBuffer builds its compute pipeline once, resolves both textures, then takes an
 * asynchronous path when a frame command buffer is active and a synchronous one otherwise. The
 * Ensure helpers share one rule: keep a buffer while its cached size covers the request, else
 * defer-destroy it and recreate it at exactly the requested size.
 */
using TorveRia.Common.Debug;
using TorveRia.Common.Interfaces.Graphics;
using ValdeZa.Vulkan.Helpers;
using OpenTK.Mathematics;
using Buffer = Silk.NET.Vulkan.Buffer;
using Silk.NET.Vulkan;
using System;
using System.IO;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace ValdeZa.Vulkan.VkBackend
{
    public sealed partial class VkRenderStateManager : IRenderStateManager
    {
        /// <summary>
        /// 在目标的颜色附件上直接叠加线框（不生成临时整帧 RGBA）。
        /// </summary>
        public unsafe void DrawBorderToTarget(IRenderTarget target, Matrix4 mvp, System.Drawing.Color color, float lineWidth = 1f)
        {
            // Only Vulkan render targets can be drawn into; any other implementation returns
            // silently with nothing recorded.
            var vkRt = target as VkRenderTarget;
            if (vkRt == null) return;

            // Only color attachment 0 receives the border; a missing or disposed texture aborts
            // before any framebuffer or command buffer is created.
            VkTexture colorTex = vkRt.GetColorTexture(0);
            if (colorTex == null || colorTex.IsDisposed) return;

            // NaN/Inf 矩阵直接跳过
            if (HasNaNOrInf(ref mvp)) return;

            // The offscreen line pipeline is created on demand; if that leaves it null or invalid
            // the overlay is skipped for this call.
            EnsureOffscreenLinePipeline();
            if (_offscreenLinePipeline == null || !_offscreenLinePipeline.IsValid) return;

            // ---- 按色附件缓存单附件 framebuffer ----
            var colorView = colorTex.VkImageView;
            // Framebuffers are keyed by texture id plus size, so a texture resized from 640x480 to
            // 1280x720 gets a new entry instead of reusing one with the wrong extent.
            var key = (colorTex.DebugId, colorTex.Width, colorTex.Height);
            if (!_offscreenFbCache.TryGetValue(key, out var fb))
            {
                var fbInfo = new FramebufferCreateInfo
                {
                    SType = StructureType.FramebufferCreateInfo,
                    RenderPass = _offscreenQuadRenderPass,
                    AttachmentCount = 1,
                    PAttachments = &colorView,
                    Width = (uint)colorTex.Width,
                    Height = (uint)colorTex.Height,
                    Layers = 1
                };
                // If framebuffer creation fails nothing is cached and no command buffer is open
                // yet, so returning here leaves no half-recorded work.
                if (_ctx.Api.CreateFramebuffer(_ctx.Device, fbInfo, null, out fb) != Result.Success) return;
                _offscreenFbCache[key] = fb;
            }

            int width = colorTex.Width;
            int height = colorTex.Height;
            // A one-shot command buffer is used; a zero handle means it could not be started, and
            // the method returns before changing the texture's tracked layout.
            var cmd = _ctx.BeginSingleTimeCommands("DrawBorderToTarget");
            if (cmd.Handle == 0) return;

            // 从当前布局转到 color-attachment 布局
            if (colorTex.CurrentLayout != ImageLayout.ColorAttachmentOptimal)
            {
                // The barrier covers only mip 0 and array layer 0, matching the single-layer
                // framebuffer created above.
                var range = new ImageSubresourceRange
                {
                    AspectMask = ImageAspectFlags.ColorBit,
                    BaseMipLevel = 0, LevelCount = 1, BaseArrayLayer = 0, LayerCount = 1
                };
                var barrier = new ImageMemoryBarrier();
                // ResolveOffscreenBarrier fills the barrier's access masks and picks source and
                // destination stages for this old-to-new layout pair; those stages feed the
                // barrier command directly.
                ResolveOffscreenBarrier(colorTex.VkImage, colorTex.CurrentLayout, ImageLayout.ColorAttachmentOptimal, range,
                    ref barrier, out var srcStage, out var dstStage);
                _ctx.Api.CmdPipelineBarrier(cmd, srcStage, dstStage, DependencyFlags.None,
                    0, null, 0, null, 1, &barrier);
                // The tracked layout changes when the barrier is recorded, so it describes the
                // layout the image will have once the recorded commands run.
                colorTex.CurrentLayout = ImageLayout.ColorAttachmentOptimal;
            }

            // A single clear value matches the single attachment; whether it is applied depends on
            // the render pass's load operation.
            var clears = new ClearValue { Color = new ClearColorValue(0f, 0f, 0f, 0f) };

            // 用实际附件尺寸做 render area / viewport / scissor
            var rpInfo = new RenderPassBeginInfo
            {
                SType = StructureType.RenderPassBeginInfo,
                RenderPass = _offscreenQuadRenderPass,
                Framebuffer = fb,
                RenderArea = new Rect2D { Offset = new Offset2D(0, 0), Extent = new Extent2D((uint)width, (uint)height) },
                ClearValueCount = 1,
                PClearValues = &clears
            };

            // NotifyRenderPassBegin and NotifyRenderPassEnd bracket the pass so the context knows
            // a pass is open on this command buffer.
            _ctx.NotifyRenderPassBegin(cmd);
            _ctx.Api.CmdBeginRenderPass(cmd, &rpInfo, SubpassContents.Inline);

            // Viewport and scissor are set dynamically to the full attachment, matching the render
            // area, so clip-space border coordinates cover the whole target.
            var vp = new Viewport { X = 0, Y = 0, Width = width, Height = height, MinDepth = 0, MaxDepth = 1 };
            _ctx.Api.CmdSetViewport(cmd, 0, 1, &vp);
            var scissor = new Rect2D { Offset = new Offset2D(0, 0), Extent = new Extent2D((uint)width, (uint)height) };
            _ctx.Api.CmdSetScissor(cmd, 0, 1, &scissor);

            // Five vertices from OverlayBorderVerts are drawn as one line strip, transformed by
            // mvp, in the given color and line width.
            _offscreenLinePipeline.DrawLineStrip(
                cmd, mvp, color, OverlayBorderVerts,
                5, lineWidth);

            _ctx.Api.CmdEndRenderPass(cmd);

            _ctx.NotifyRenderPassEnd(cmd);
            // A diagnostic barrier is inserted after the pass ends, tagged with this operation's
            // name.
            _ctx.InsertDiagRenderPassBarrier(cmd, "DrawBorderToTarget");

            _ctx.RecordGpuOp($"DrawBorderToTarget target={width}x{height}");

            // After submission the tracked layout is recorded as ShaderReadOnlyOptimal, so the
            // next caller's transition starts from that layout.
            _ctx.EndSingleTimeCommands(cmd, "DrawBorderToTarget", true);
            colorTex.CurrentLayout = ImageLayout.ShaderReadOnlyOptimal;
        }

        // =============================================
        // Particle EQ Dispatch (GPU render pass, bypasses VkCommandDispatchQueue)
        // =============================================

        private void EnsureParticleEqPipeline()
        {
            // Lazy creation: the pipeline is built on first use and kept. With no context it stays
            // null, and the draw method then returns without drawing.
            if (_particleEqPipeline != null) return;
            if (_ctx == null) return;
            _particleEqPipeline = new VkParticleEqPipeline(_ctx);
        }

        public void DrawParticlesEq(
            TorveRia.Common.Interfaces.Graphics.IShaderProgram shader,
            TorveRia.Common.Interfaces.Graphics.IRenderTarget renderTarget,
            nint uboData, int uboSize,
            TorveRia.Common.Interfaces.Graphics.IStorageBuffer<OpenTK.Mathematics.Vector4> posBuf,
            TorveRia.Common.Interfaces.Graphics.IStorageBuffer<OpenTK.Mathematics.Vector4> eqBuf,
            TorveRia.Common.Interfaces.Graphics.IStorageBuffer<OpenTK.Mathematics.Vector4> posPrevBuf,
            TorveRia.Common.Interfaces.Graphics.IIndexBuffer indexBuf,
            int indexCount)
        {
            // Each interface argument is downcast to its Vulkan type; any mismatch logs a warning
            // and skips the draw instead of throwing.
            EnsureParticleEqPipeline();
            if (_particleEqPipeline == null) return;

            var vkProg = shader as VkShaderProgram;
            if (vkProg == null) { Logger.Warn("DrawParticlesEq: shader is not VkShaderProgram — skip"); return; }
            var vkRt = renderTarget as VkRenderTarget;
            if (vkRt == null) { Logger.Warn("DrawParticlesEq: renderTarget is not VkRenderTarget — skip"); return; }
            var vkPos = posBuf as VkStorageBuffer<OpenTK.Mathematics.Vector4>;
            var vkEq = eqBuf as VkStorageBuffer<OpenTK.Mathematics.Vector4>;
            var vkPosPrev = posPrevBuf as VkStorageBuffer<OpenTK.Mathematics.Vector4>;
            if (vkPos == null || vkEq == null || vkPosPrev == null)
            {
                Logger.Warn("DrawParticlesEq: storage buffers are not VkStorageBuffer<Vector4> — skip");
                return;
            }
            var vkIdx = indexBuf as VkIndexBuffer;
            if (vkIdx == null) { Logger.Warn("DrawParticlesEq: indexBuf is not VkIndexBuffer — skip"); return; }

            // The UBO arrives as a raw pointer and byte size and is passed through unread; index
            // count and buffers go to the pipeline unchanged.
            _particleEqPipeline.Draw(vkProg, vkRt, uboData, uboSize, vkPos, vkEq, vkPosPrev, vkIdx, indexCount);
        }

        // =============================================
        // Volumetric Point Cloud Dispatch (GPU render pass, direct point rendering)
        // =============================================

        private void EnsureVolumetricPointPipeline()
        {
            if (_volumetricPointPipeline != null) return;
            if (_ctx == null) return;
            _volumetricPointPipeline = new VkVolumetricPointPipeline(_ctx);
        }

        /// <summary>
        /// Same shape as DrawParticlesEq: build the pipeline if needed, downcast each argument,
        /// warn and skip on any mismatch.
        /// </summary>
        public void DrawVolumetricPoints(
            TorveRia.Common.Interfaces.Graphics.IShaderProgram shader,
            TorveRia.Common.Interfaces.Graphics.IRenderTarget renderTarget,
            TorveRia.Common.Interfaces.Graphics.IStorageBuffer<OpenTK.Mathematics.Vector4> uvBuf,
            TorveRia.Common.Interfaces.Graphics.IStorageBuffer<OpenTK.Mathematics.Vector4> colorBuf,
            int pointCount)
        {
            EnsureVolumetricPointPipeline();
            if (_volumetricPointPipeline == null) return;

            var vkProg = shader as VkShaderProgram;
            if (vkProg == null) { Logger.Warn("DrawVolumetricPoints: shader is not VkShaderProgram — skip"); return; }
            var vkRt = renderTarget as VkRenderTarget;
            if (vkRt == null) { Logger.Warn("DrawVolumetricPoints: renderTarget is not VkRenderTarget — skip"); return; }
            var vkUv = uvBuf as VkStorageBuffer<OpenTK.Mathematics.Vector4>;
            var vkColor = colorBuf as VkStorageBuffer<OpenTK.Mathematics.Vector4>;
            if (vkUv == null || vkColor == null)
            {
                Logger.Warn("DrawVolumetricPoints: storage buffers are not VkStorageBuffer<Vector4> — skip");
                return;
            }

            // pointCount is forwarded as given; it is not checked against the storage buffer sizes
            // here.
            _volumetricPointPipeline.Draw(vkProg, vkRt, vkUv, vkColor, pointCount);
        }

        /// <summary>
        /// True only when the last ComputeColorBuffer call dispatched a real GPU
        /// projection combine; false means the readback fallback ran.
        /// </summary>
        public bool IsProjectionCombineOnGpu => _projectionCombineOnGpu;

        /// <summary>
        /// Registers the projection list a combine dispatch will apply,
        /// as groups plus their shared indices.
        /// groups = groupCount * 3 ints. Null or a non-positive group count
        /// clears the plan and reverts to the readback fallback.
        /// </summary>
        public void SetProjectionCombinePlan(int[] groups, int[] indices, int groupCount)
        {
            // Any invalid input clears the plan and also drops the on-GPU flag, so
            // IsProjectionCombineOnGpu reads false at once, before the next ComputeColorBuffer
            // call.
            if (groups == null || indices == null || groupCount <= 0)
            {
                _projectionGroups = null;
                _projectionIndices = null;
                _projectionGroupCount = 0;
                _projectionPlanDirty = true;
                _projectionCombineOnGpu = false;
                return;
            }

            // The arrays are kept by reference, not copied, so changes a caller makes to them
            // before the next upload are what gets uploaded.
            _projectionGroups = groups;
            _projectionIndices = indices;
            _projectionGroupCount = groupCount;
            // Marking the plan dirty forces EnsureProjectionPlanUploaded to copy again even when
            // the existing plan buffers are already large enough.
            _projectionPlanDirty = true;
        }

        /// <summary>
        /// Records the projection combine dispatch into the given command buffer,
        /// writing into the colors and weights storage buffers. Returns
        /// false when no plan is registered or the dispatch cannot be recorded
        /// this frame, so the caller falls back to the readback path.
        /// </summary>
        private bool RecordProjectionCombine(CommandBuffer cmd, ulong ssboSize, int pointCount)
        {
            // The plan fields are read into locals once, so the checks and the recorded dispatch
            // use the same arrays and count.
            var groups = _projectionGroups;
            var indices = _projectionIndices;
            int groupCount = _projectionGroupCount;
            if (groupCount <= 0 || groups == null || indices == null) return false;
            // groups holds three ints per group; a groupCount of 4 needs at least 12 entries, or
            // the plan is treated as unusable this frame.
            if (groups.Length < groupCount * 3) return false;
            // After one pipeline creation failure this flag keeps every later call on the
            // fallback, with no retry.
            if (_projectionCombineFailed) return false;

            // The combine reads the per-frame generated buffers. If a frame buffer
            // is missing, the readback path keeps the display alive.
            if (_computeColorsBuffer.Handle == 0 || _computeWwwBuffer.Handle == 0) return false;

            // The combine pipeline is created once, on the first call that passes all the checks
            // above.
            if (_projectionCombinePipeline == null)
            {
                try
                {
                    _projectionCombinePipeline = new VkProjectionCombinePipeline(_ctx);
                    _projectionCombinePipeline.Create();
                    if (!_projectionCombinePipeline.IsValid)
                    {
                        _projectionCombineFailed = true;
                        ReadbackLogger.Warn("ProjectionCombine: pipeline creation failed, falling back to the CPU pass");
                        return false;
                    }
                }
                catch (Exception ex)
                {
                    _projectionCombineFailed = true;
                    ReadbackLogger.Error(ex, "ProjectionCombine: pipeline creation exception, falling back to the CPU pass");
                    return false;
                }
            }

            // A false result here means the plan buffers could not be allocated or mapped; nothing
            // has been recorded into cmd yet.
            if (!EnsureProjectionPlanUploaded(groups, indices, groupCount))
            {
                return false;
            }

            // Colors and weights are bound with the same ssboSize; the plan buffers are bound with
            // their allocated sizes, which can exceed the bytes written after a smaller plan.
            _projectionCombinePipeline.RecordCombine(
                cmd,
                _computeColorsBuffer, ssboSize,
                _computeWwwBuffer, ssboSize,
                _projectionGroupsBuffer, _projectionGroupsSize,
                _projectionIndicesBuffer, _projectionIndicesSize,
                groupCount, pointCount);
            // Returning true only means the dispatch was recorded; setting the on-GPU flag is left
            // to the caller.
            return true;
        }

        /// <summary>
        /// Uploads the registered projection plan into its cached host-visible
        /// buffers when it changed or the buffers were reallocated.
        /// Returns false when the buffers or their mappings are unavailable.
        /// </summary>
        private unsafe bool EnsureProjectionPlanUploaded(int[] groups, int[] indices, int groupCount)
        {
            // Byte counts derive from element counts: 4 groups give 4*3*4 = 48 bytes, and an
            // indices array of 10 gives 40 bytes.
            const int IntStride = sizeof(int);
            ulong groupsBytes = (ulong)(groupCount * 3 * IntStride);
            ulong indicesBytes = (ulong)(indices.Length * IntStride);
            // An empty indices array yields zero bytes, and the upload is refused rather than
            // binding an empty buffer.
            if (groupsBytes == 0 || indicesBytes == 0) return false;

            bool reallocated = false;
            // Plan buffers only grow; a later smaller plan reuses the larger buffer and leaves its
            // tail bytes untouched.
            if (_projectionGroupsBuffer.Handle == 0 || _projectionGroupsSize < groupsBytes)
            {
                EnsureComputeBuffer(ref _projectionGroupsBuffer, ref _projectionGroupsMem,
                    ref _projectionGroupsSize, ref _projectionGroupsPtr, groupsBytes);
                // A reallocated buffer holds none of the plan, so it forces a copy even when the
                // plan itself is not dirty.
                reallocated = true;
            }
            if (_projectionIndicesBuffer.Handle == 0 || _projectionIndicesSize < indicesBytes)
            {
                EnsureComputeBuffer(ref _projectionIndicesBuffer, ref _projectionIndicesMem,
                    ref _projectionIndicesSize, ref _projectionIndicesPtr, indicesBytes);
                reallocated = true;
            }
            // Either mapping missing means the plan cannot be written, so the dispatch is not
            // recorded.
            if (_projectionGroupsPtr == null || _projectionIndicesPtr == null) return false;

            // Unchanged plan in unchanged buffers: the mapped copy is still current and nothing is
            // copied.
            if (!_projectionPlanDirty && !reallocated) return true;

            fixed (int* srcGroups = groups)
            {
                // The destination size is the buffer's capacity and the copy is groupsBytes, which
                // the growth step above keeps within that capacity.
                System.Buffer.MemoryCopy(srcGroups, _projectionGroupsPtr, (long)_projectionGroupsSize, (long)groupsBytes);
            }
            fixed (int* srcIndices = indices)
            {
                System.Buffer.MemoryCopy(srcIndices, _projectionIndicesPtr, (long)_projectionIndicesSize, (long)indicesBytes);
            }

            // The dirty flag clears only after both copies, so a failed earlier step leaves the
            // plan marked for upload.
            _projectionPlanDirty = false;
            return true;
        }

        /// <summary>
        /// Releases the dispatch pipeline and the plan buffers.
        /// </summary>
        private unsafe void FreeProjectionCombineResources()
        {
            // Disposing the pipeline and clearing the on-GPU flag means the next combine attempt
            // builds a new pipeline and reports the fallback until it succeeds.
            _projectionCombinePipeline?.Dispose();
            _projectionCombinePipeline = null;
            _projectionCombineOnGpu = false;
            FreeComputeBuffer(ref _projectionGroupsBuffer, ref _projectionGroupsMem, ref _projectionGroupsSize, ref _projectionGroupsPtr);
            FreeComputeBuffer(ref _projectionIndicesBuffer, ref _projectionIndicesMem, ref _projectionIndicesSize, ref _projectionIndicesPtr);
            // The plan stays registered but is marked dirty, so it is re-uploaded into the freshly
            // allocated buffers on the next dispatch.
            _projectionPlanDirty = true;
        }

        // =============================================
        // Readback Helpers (GPU → CPU, used by ObjectMotionGPU color detection)
        // =============================================

        /// <summary>
        /// Synchronously downloads a GPU texture to CPU memory.
        /// Blocks calling thread until transfer completes.
        /// Returns 4 bytes per pixel, or null on failure.
        /// </summary>
        public unsafe byte[] DownloadTextureData(int textureId)
        {
            // A null graphics device, an unknown id or a non-positive size all yield null before
            // any Vulkan object is created.
            var tex = _graphicsDevice?.ResolveTexture(textureId);
            if (tex == null || tex.Width <= 0 || tex.Height <= 0) return null;

            int bytesPerPixel = 4;
            // Four bytes per pixel with tight packing: a 256x128 texture needs 256*128*4 = 131072
            // bytes.
            int dataSize = tex.Width * tex.Height * bytesPerPixel;
            ulong bufferSize = (ulong)dataSize;

            // Create host-visible staging buffer (separate from _cachedStagingRgb/_cachedStagingW).
            var (stagingBuffer, stagingMem) = _ctx.CreateBuffer(
                bufferSize, BufferUsageFlags.TransferDstBit,
                MemoryPropertyFlags.HostVisibleBit | MemoryPropertyFlags.HostCoherentBit);

            // The current layout is saved so the image can be put back into it once the copy is
            // recorded.
            var origLayout = tex.CurrentLayout;

            // A dedicated command buffer is used per call; if it cannot be started, the new
            // staging buffer goes to deferred destruction instead of leaking.
            var cb = _ctx.BeginDedicatedCommands("DownloadTextureData");
            if (cb.Handle == 0)
            {
                _ctx.DeferDestroyBuffer(stagingBuffer, stagingMem);
                return null;
            }

            // Transition to TransferSrc
            _ctx.TransitionImageLayoutInCmd(cb, tex.VkImage, origLayout, ImageLayout.TransferSrcOptimal);

            // Copy image to buffer (tightly packed: bufferRowLength=0, bufferImageHeight=0)
            var region = new BufferImageCopy
            {
                BufferOffset = 0,
                BufferRowLength = 0,
                BufferImageHeight = 0,
                ImageSubresource = new ImageSubresourceLayers
                {
                    AspectMask = ImageAspectFlags.ColorBit,
                    MipLevel = 0,
                    BaseArrayLayer = 0,
                    LayerCount = 1
                },
                ImageOffset = new Offset3D(0, 0, 0),
                ImageExtent = new Extent3D((uint)tex.Width, (uint)tex.Height, 1)
            };
            // Zero row length and image height in the region mean rows are packed back to back, so
            // the buffer bytes map directly onto the width*height*4 array.
            _ctx.Api.CmdCopyImageToBuffer(cb, tex.VkImage, ImageLayout.TransferSrcOptimal, stagingBuffer, 1, &region);

            // Transition back to the original layout
            _ctx.TransitionImageLayoutInCmd(cb, tex.VkImage, ImageLayout.TransferSrcOptimal, origLayout);

            // Wait for GPU to finish
            _ctx.EndDedicatedCommands(cb, "DownloadTextureData");

            // Map and copy to CPU
            var pixels = new byte[dataSize];
            // EndDedicatedCommands has already waited for the copy, so the mapped memory holds the
            // pixels; host-coherent memory needs no explicit invalidate before reading.
            void* mappedPtr;
            _ctx.Api.MapMemory(_ctx.Device, stagingMem, 0, bufferSize, MemoryMapFlags.None, &mappedPtr);
            Marshal.Copy((IntPtr)mappedPtr, pixels, 0, dataSize);
            _ctx.Api.UnmapMemory(_ctx.Device, stagingMem);

            // Destruction is deferred through the context rather than done immediately, after the
            // bytes are copied out.
            _ctx.DeferDestroyBuffer(stagingBuffer, stagingMem);
            return pixels;
        }

        /// <summary>
        /// Ensures the staging buffer can hold requiredSize bytes.
        /// If the existing buffer is insufficient, destroys it and creates a larger one.
        /// Returns the mapped CPU pointer.
        /// </summary>
        private unsafe void* EnsureStagingBuffer(
            ref Buffer buffer,
            ref DeviceMemory memory,
            ref ulong cachedSize,
            ref void* mappedPtr,
            ulong requiredSize)
        {
            // The buffer is kept while large enough, so shrinking textures reuse the larger
            // allocation and the mapped pointer stays valid.
            if (buffer.Handle != 0 && cachedSize >= requiredSize) return mappedPtr;

            // Destroy old buffer (if exists) — deferred destruction
            if (buffer.Handle != 0)
            {
                // Memory is unmapped before it is handed to deferred destruction, and the caller's
                // pointer is cleared so it cannot be reused.
                if (mappedPtr != null)
                {
                    _ctx.Api.UnmapMemory(_ctx.Device, memory);
                    mappedPtr = null;
                }
                // Deferred destruction lets work already submitted against the old buffer finish
                // before it is freed.
                _ctx.DeferDestroyBuffer(buffer, memory);
                buffer = default;
                memory = default;
            }

            // The third result reports whether the chosen memory type is host-cached; it is stored
            // in one shared field, so it reflects whichever staging buffer was recreated last.
            var (newBuf, newMem, cachedType) = _ctx.CreateBufferPreferCached(
                requiredSize, BufferUsageFlags.TransferDstBit);
            buffer = newBuf;
            memory = newMem;
            _stagingIsCached = cachedType;
            // The size is exactly the request: going from 640x480 (1228800 bytes) to 800x600
            // (1920000 bytes) recreates the buffer, while going back keeps the larger one.
            cachedSize = requiredSize;

            // Map once
            void* ptr;
            // The memory is mapped once and left mapped; the returned pointer stays valid until
            // this helper recreates the buffer.
            _ctx.Api.MapMemory(_ctx.Device, memory, 0, requiredSize, MemoryMapFlags.None, &ptr);
            mappedPtr = ptr;

            return mappedPtr;
        }

        /// <summary>
        /// Batched readback: both textures transitioned/copied in one command
        /// buffer, one fence wait, both downloaded. Returns (null, null)
        /// when both textures are null/invalid.
        /// Returns (null, wPixels) when texIdRgb is invalid but texIdW is valid.
        /// Returns (rgbPixels, null) when texIdW is invalid but texIdRgb is valid.
        /// </summary>
        public unsafe (byte[] rgbPixels, byte[] wPixels) DownloadTextureDataPair(int texIdRgb, int texIdW)
        {
            // Both ids are resolved first so an invalid one can route to the single-texture path
            // below.
            var texRgb = _graphicsDevice?.ResolveTexture(texIdRgb);
            var texW = _graphicsDevice?.ResolveTexture(texIdW);

            // Handle mixed case: one valid, one null/invalid
            if (texRgb == null || texRgb.Width <= 0 || texRgb.Height <= 0)
            {
                // With RGB invalid, only W is downloaded; if W is invalid too, that call returns
                // null and the result is (null, null).
                return (null, DownloadTextureData(texIdW));
            }
            if (texW == null || texW.Width <= 0 || texW.Height <= 0)
            {
                // With W invalid, only RGB is downloaded and a fresh array is returned rather than
                // the cached ones.
                return (DownloadTextureData(texIdRgb), null);
            }

            int bytesPerPixel = 4;
            int rgbSize = texRgb.Width * texRgb.Height * bytesPerPixel;
            // Each size uses its own texture's dimensions, so the two textures need not match;
            // 320x240 and 160x120 give 307200 and 76800 bytes.
            int wSize = texW.Width * texW.Height * bytesPerPixel;
            ulong rgbBufSize = (ulong)rgbSize;
            ulong wBufSize = (ulong)wSize;

            // === Diagnostic timing ===
            var swDiag = System.Diagnostics.Stopwatch.StartNew();

            // Ensure cached staging buffers are large enough (recreate if dimensions changed)
            void* rgbMapped = EnsureStagingBuffer(
                ref _cachedStagingRgb, ref _cachedMemRgb, ref _cachedSizeRgb,
                ref _cachedMappedRgb, rgbBufSize);
            // Both staging buffers are cached across calls and stay mapped, unlike the per-call
            // buffer in DownloadTextureData.
            void* wMapped = EnsureStagingBuffer(
                ref _cachedStagingW, ref _cachedMemW, ref _cachedSizeW,
                ref _cachedMappedW, wBufSize);

            // The stopwatch is read and restarted after each stage, so each time field measures
            // one stage only.
            double t0_ensure = swDiag.Elapsed.TotalMilliseconds;
            swDiag.Restart();

            // Record layouts
            var origRgb = texRgb.CurrentLayout;
            var origW = texW.CurrentLayout;

            var cb = _ctx.BeginDedicatedCommands("DownloadTextureDataPair");
            // If no command buffer is available both results are null; the cached staging buffers
            // are kept for the next call.
            if (cb.Handle == 0) return (null, null);

            double t1_begin = swDiag.Elapsed.TotalMilliseconds;
            swDiag.Restart();

            // Transition both to TransferSrc
            _ctx.TransitionImageLayoutInCmd(cb, texRgb.VkImage, origRgb, ImageLayout.TransferSrcOptimal);
            // Each image is transitioned, copied and returned to its original layout before the
            // next image is handled, all inside the same command buffer.
            var regionRgb = new BufferImageCopy
            {
                BufferOffset = 0,
                BufferRowLength = 0,
                BufferImageHeight = 0,
                ImageSubresource = new ImageSubresourceLayers
                {
                    AspectMask = ImageAspectFlags.ColorBit,
                    MipLevel = 0,
                    BaseArrayLayer = 0,
                    LayerCount = 1
                },
                ImageOffset = new Offset3D(0, 0, 0),
                ImageExtent = new Extent3D((uint)texRgb.Width, (uint)texRgb.Height, 1)
            };
            _ctx.Api.CmdCopyImageToBuffer(cb, texRgb.VkImage, ImageLayout.TransferSrcOptimal,
                _cachedStagingRgb, 1, &regionRgb);
            // Restoring the original layout in the same buffer means callers see no layout change
            // after this method returns.
            _ctx.TransitionImageLayoutInCmd(cb, texRgb.VkImage, ImageLayout.TransferSrcOptimal, origRgb);

            _ctx.TransitionImageLayoutInCmd(cb, texW.VkImage, origW, ImageLayout.TransferSrcOptimal);
            var regionW = new BufferImageCopy
            {
                BufferOffset = 0,
                BufferRowLength = 0,
                BufferImageHeight = 0,
                ImageSubresource = new ImageSubresourceLayers
                {
                    AspectMask = ImageAspectFlags.ColorBit,
                    MipLevel = 0,
                    BaseArrayLayer = 0,
                    LayerCount = 1
                },
                ImageOffset = new Offset3D(0, 0, 0),
                ImageExtent = new Extent3D((uint)texW.Width, (uint)texW.Height, 1)
            };
            // Both copies complete behind one submission and one wait, rather than two round
            // trips.
            _ctx.Api.CmdCopyImageToBuffer(cb, texW.VkImage, ImageLayout.TransferSrcOptimal,
                _cachedStagingW, 1, &regionW);
            _ctx.TransitionImageLayoutInCmd(cb, texW.VkImage, ImageLayout.TransferSrcOptimal, origW);

            double t2_record = swDiag.Elapsed.TotalMilliseconds;
            swDiag.Restart();

            // Wait for GPU (single fence for both)
            _ctx.EndDedicatedCommands(cb, "DownloadTextureDataPair");

            // This segment covers submission plus the wait for the GPU, which the log labels
            // EndCmd.
            double t3_submit = swDiag.Elapsed.TotalMilliseconds;
            swDiag.Restart();

            // Reuse or allocate CPU pixel output buffers
            if (_cachedRgbPixels == null || _cachedRgbPixels.Length != rgbSize)
                _cachedRgbPixels = new byte[rgbSize];
            // Output arrays are reused only when the length matches exactly; the returned arrays
            // are the same instances across calls, so each call overwrites what the previous one
            // returned.
            if (_cachedWPixels == null || _cachedWPixels.Length != wSize)
                _cachedWPixels = new byte[wSize];

            // Copy both (staging buffers are still mapped from creation)
            Marshal.Copy((IntPtr)rgbMapped, _cachedRgbPixels, 0, rgbSize);
            // Reading through the persistent mappings is valid here because the wait above has
            // completed.
            Marshal.Copy((IntPtr)wMapped, _cachedWPixels, 0, wSize);

            double t4_copy = swDiag.Elapsed.TotalMilliseconds;

            // === Accumulate and report ===
            _rbEnsureMs += t0_ensure;
            // Times are summed across calls and averaged only when logged.
            _rbBeginCmdMs += t1_begin;
            _rbRecordMs += t2_record;
            _rbEndCmdMs += t3_submit;
            _rbCopyMs += t4_copy;
            _rbDiagCount++;
            // After GBufferOwnerIdleFrames calls the averages are logged; a summed Record of 30 ms
            // over 10 calls prints Record=3.00ms, then every accumulator and the count reset.
            if (_rbDiagCount >= GBufferOwnerIdleFrames)
            {
                ReadbackLogger.Info(
                    "Readback breakdown (avg {Count} frames, tex={W}x{H}, cached={Cached}): EnsureStaging={E:F2}ms, BeginCmd={B:F2}ms, Record={R:F2}ms, EndCmd(submit+QWI)={S:F2}ms, MarshalCopy={C:F2}ms, Total={T:F2}ms",
                    _rbDiagCount, texRgb.Width, texRgb.Height, _stagingIsCached,
                    _rbEnsureMs / _rbDiagCount, _rbBeginCmdMs / _rbDiagCount,
                    _rbRecordMs / _rbDiagCount, _rbEndCmdMs / _rbDiagCount,
                    _rbCopyMs / _rbDiagCount,
                    (_rbEnsureMs + _rbBeginCmdMs + _rbRecordMs + _rbEndCmdMs + _rbCopyMs) / _rbDiagCount);
                _rbEnsureMs = _rbBeginCmdMs = _rbRecordMs = _rbEndCmdMs = _rbCopyMs = 0;
                _rbDiagCount = 0;
            }

            // The tuple returns the cached arrays themselves, not copies.
            return (_cachedRgbPixels, _cachedWPixels);
        }

        // =============================================
        // GPU Compute (ObjectMotion color buffer weighted average)
        // =============================================

        /// <summary>
        /// Ensures a persistent mapped buffer is large enough, recreating if needed.
        /// Returns the CPU pointer.
        /// </summary>
        private unsafe void* EnsureComputeBuffer(
            ref Buffer buffer, ref DeviceMemory memory,
            ref ulong cachedSize, ref void* mappedPtr, ulong requiredSize)
        {
            // Same grow-only rule as EnsureStagingBuffer, but the buffer is created for
            // storage-buffer use so shaders can bind it.
            if (buffer.Handle != 0 && cachedSize >= requiredSize) return mappedPtr;

            if (buffer.Handle != 0)
            {
                if (mappedPtr != null)
                {
                    _ctx.Api.UnmapMemory(_ctx.Device, memory);
                    mappedPtr = null;
                }
                _ctx.DeferDestroyBuffer(buffer, memory);
                buffer = default;
                memory = default;
            }

            // The cached-memory flag is discarded here; only staging buffers record it for the
            // diagnostic log.
            var (newBuf, newMem, _) = _ctx.CreateBufferPreferCached(
                requiredSize, BufferUsageFlags.StorageBufferBit);
            buffer = newBuf;
            memory = newMem;
            cachedSize = requiredSize;

            // Map once
            void* ptr;
            // Mapped once and left mapped, so callers write through the returned pointer without
            // mapping each frame.
            _ctx.Api.MapMemory(_ctx.Device, memory, 0, requiredSize, MemoryMapFlags.None, &ptr);
            mappedPtr = ptr;

            return mappedPtr;
        }

        /// <summary>
        /// Uploads UV data to the persistent UVS buffer, returning true when uploaded.
        /// </summary>
        private unsafe bool UploadComputeUvs(Vector4[] uvData, int pointCount, ulong ssboSize)
        {
            // 数组、点数、映射地址与缓冲尺寸都未变时跳过上传。
            if (_computeUvsPtr != null && ReferenceEquals(uvData, _computeUvsUploaded)
                && pointCount == _computeUvsUploadedCount
                && _computeUvsPtr == _computeUvsUploadedPtr
                && _computeUvsSize == _computeUvsUploadedBufferSize)
            {
                // The skip test compares the array by reference, not by content: edited UVs are
                // uploaded only when a different array, point count, mapping or buffer size is
                // passed.
                return false;
            }

            fixed (Vector4* src = uvData)
            {
                // The copy is the smaller of buffer size and array bytes at 16 per Vector4; a
                // 1000-element array with ssboSize 8000 copies 8000 bytes, the first 500 points.
                long toCopy = Math.Min((long)ssboSize, uvData.Length * 16L);
                System.Buffer.MemoryCopy(src, _computeUvsPtr, (long)ssboSize, toCopy);
            }
            // Recording the array, count, pointer and buffer size together is what lets the next
            // call's skip test match.
            _computeUvsUploaded = uvData;
            _computeUvsUploadedCount = pointCount;
            _computeUvsUploadedPtr = _computeUvsPtr;
            _computeUvsUploadedBufferSize = _computeUvsSize;
            return true;
        }

        /// <summary>
        /// Ensures a device-local storage buffer is large enough (recreating if needed).
        /// </summary>
        private void EnsureDeviceLocalSsbo(ref Buffer buffer, ref DeviceMemory memory,
            ref ulong cachedSize, ulong requiredSize)
        {
            // Device-local buffers are never mapped; TransferSrc usage lets their contents be
            // copied out to a host-visible staging buffer.
            if (buffer.Handle != 0 && cachedSize >= requiredSize) return;

            if (buffer.Handle != 0)
            {
                _ctx.DeferDestroyBuffer(buffer, memory);
                buffer = default;
                memory = default;
            }

            (buffer, memory) = _ctx.CreateBuffer(
                requiredSize, BufferUsageFlags.StorageBufferBit | BufferUsageFlags.TransferSrcBit,
                MemoryPropertyFlags.DeviceLocalBit);
            // Like the mapped helpers, the recorded size is the exact request and the buffer only
            // grows.
            cachedSize = requiredSize;
        }

        /// <summary>
        /// Ensures a host-visible staging buffer for compute readback is large enough.
        /// Returns the mapped CPU pointer.
        /// </summary>
        private unsafe void* EnsureComputeStagingBuffer(
            ref Buffer buffer, ref DeviceMemory memory,
            ref ulong cachedSize, ref void* mappedPtr, ulong requiredSize)
        {
            // Same grow-only pattern for readback destinations, created with transfer-destination
            // usage.
            if (buffer.Handle != 0 && cachedSize >= requiredSize) return mappedPtr;

            if (buffer.Handle != 0)
            {
                if (mappedPtr != null)
                {
                    _ctx.Api.UnmapMemory(_ctx.Device, memory);
                    mappedPtr = null;
                }
                _ctx.DeferDestroyBuffer(buffer, memory);
                buffer = default;
                memory = default;
            }

            // The cached-memory flag is ignored for these staging buffers.
            var (newBuf, newMem, _cachedType) = _ctx.CreateBufferPreferCached(
                requiredSize, BufferUsageFlags.TransferDstBit);
            buffer = newBuf;
            memory = newMem;
            cachedSize = requiredSize;

            void* ptr;
            _ctx.Api.MapMemory(_ctx.Device, memory, 0, requiredSize, MemoryMapFlags.None, &ptr);
            mappedPtr = ptr;

            return mappedPtr;
        }

        /// <inheritdoc />
        public bool ComputeColorBuffer(int texIdRgb, int texIdW,
            Vector4[] uvData, int pointCount,
            Vector4[] colorBuffer, Vector4[] whiteBuffer)
        {
            // The flag is reset first, so every early false return leaves IsProjectionCombineOnGpu
            // false; only the async or sync path below can set it.
            _projectionCombineOnGpu = false;

            // A non-positive point count or any null array rejects the call before a pipeline is
            // created.
            if (pointCount <= 0 || uvData == null || colorBuffer == null || whiteBuffer == null)
                return false;

            // A previous creation failure is sticky, so callers go straight to the readback
            // fallback.
            if (_computePipelineFailed) return false;

            // The compute pipeline is built once; an invalid result or an exception marks it
            // failed and the call returns false.
            if (_computePipeline == null)
            {
                try
                {
                    _computePipeline = new VkColorBufferComputePipeline(_ctx);
                    _computePipeline.Create();
                    if (!_computePipeline.IsValid)
                    {
                        _computePipelineFailed = true;
                        ReadbackLogger.Warn("ComputeColorBuffer: pipeline creation failed, falling back to readback");
                        return false;
                    }
                }
                catch (Exception ex)
                {
                    _computePipelineFailed = true;
                    ReadbackLogger.Error(ex, "ComputeColorBuffer: pipeline creation exception, falling back to readback");
                    return false;
                }
            }

            // Resolve textures by ID.
            var texRgb = _graphicsDevice?.ResolveTexture(texIdRgb);
            var texW = _graphicsDevice?.ResolveTexture(texIdW);
            // Either texture unresolved returns false; otherwise an active frame command buffer
            // selects the async path that records into it, and the sync path runs otherwise.
            if (texRgb == null || texW == null) return false;

            // Async path: record passes into the shared frame command buffer.
            if (_ctx.IsFrameCommandBufferActive)
                return ComputeColorBufferAsync(texRgb, texW, uvData, pointCount, colorBuffer, whiteBuffer);

            return ComputeColorBufferSync(texRgb, texW, uvData, pointCount, colorBuffer, whiteBuffer);
        }
    }
}
