/*
 * Blends texture layers on the GPU with Vulkan, either into one target texture or into a paired
 * RGB and W target pair that are written in a single pass. Each blend entry point first resolves
 * integer texture ids to VkTexture objects through the graphics device, then creates the render
 * pass and pipeline on first use, then fetches or creates a framebuffer for the target. Finally it
 * records the layout transitions and the draw. Framebuffers are cached per target and dropped
 * again when the context reports that a texture was evicted. Dispose unregisters that callback
 * first and then destroys the cached framebuffers, the pipelines and the render passes, in that
 * order.
 */
using TorveRia.Common.Enums.Graphics;
using TorveRia.Common.Interfaces;
using NLog;
using Silk.NET.Vulkan;
using System.Drawing;
using TorveRia.Common.Interfaces.Graphics;
using OpenTK.Mathematics;
using Image = Silk.NET.Vulkan.Image;

namespace ValdeZa.Vulkan.VkBackend
{
    /// <summary>
    /// Vulkan implementation of IQuadBlendRenderer for layer blending.
    /// Uses VkContext for Vulkan ops and VkRenderStateManager for draw.
    /// </summary>
    public sealed partial class VkQuadBlendRenderer : IQuadBlendRenderer, IDisposable
    {
        /// <summary>
        /// Shared by the single-target path. The dual path calls LogManager.GetCurrentClassLogger()
        /// at each use instead.
        /// </summary>
        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

        // Opt-in via env var; off by default.
        private static readonly bool s_forceDeviceWaitIdle =
            Environment.GetEnvironmentVariable("LS_FORCE_DEVICE_WAIT_IDLE") == "1";

        /// <summary>
        /// Only the VkRenderStateManager implementation is usable. Each draw method casts to it and
        /// does nothing when the cast fails.
        /// </summary>
        private readonly IRenderStateManager _rsm;
        private readonly VkContext _ctx;
        /// <summary>
        /// Null when the device passed in is not a VkGraphicsDevice. Every blend entry point then
        /// returns early: nothing is drawn, and the dual methods return false.
        /// </summary>
        private readonly VkGraphicsDevice? _graphicsDevice;

        // Blend pipeline state (lazily initialized)
        private RenderPass _blendRenderPass;
        /// <summary>
        /// Stays null if creation threw before construction. Callers check both null and IsValid,
        /// because Create can also fail after the object exists.
        /// </summary>
        private VkBlendPipeline? _blendPipeline;
        /// <summary>
        /// Set as soon as initialization is attempted, not when it succeeds, so a failed setup is
        /// not retried on later calls.
        /// </summary>
        private bool _blendInitialized;

        // Framebuffer cache: keyed by target texture debugId
        private readonly Dictionary<int, Framebuffer> _fbCache = new();

        // Dispose flag
        private bool _disposed;

        // If a texture is evicted while this renderer still caches a framebuffer for it,
        // drop that framebuffer so no stale VkFramebuffer stays bound to the freed VkImageView.
        private readonly Action<int> _fbEvictionCallback;

        /// <summary>
        /// Registers the eviction callback with the context right away, so cached framebuffers
        /// follow texture lifetimes from the first blend on. Dispose undoes this registration.
        /// </summary>
        public VkQuadBlendRenderer(IRenderStateManager rsm, VkContext ctx, IGraphicsDevice graphicsDevice)
        {
            _rsm = rsm;
            _ctx = ctx;
            _graphicsDevice = graphicsDevice as VkGraphicsDevice;
            // Kept in a field so the exact same delegate instance is passed to
            // RegisterTextureEviction here and to UnregisterTextureEviction in Dispose.
            _fbEvictionCallback = EvictFramebufferByTextureId;
            _ctx?.RegisterTextureEviction(_fbEvictionCallback);
        }

        /// <summary>
        /// Called by the context with the DebugId of an evicted texture. After Dispose it returns
        /// at once, because the caches have already been cleared and destroyed.
        /// </summary>
        private void EvictFramebufferByTextureId(int textureId)
        {
            if (_disposed) return;
            // Framebuffers dropped here go to DeferDestroyFramebuffer rather than being destroyed
            // at once, unlike in Dispose. A zero handle is skipped.
            if (_fbCache.Remove(textureId, out Framebuffer fb) && fb.Handle != 0)
                _ctx.DeferDestroyFramebuffer(fb);

            // Dual-blend framebuffers are keyed by (rgb, w, width, height) — drop any that reference this texture.
            List<(int, int, int, int)>? toRemove = null;
            // Matching keys are collected first and removed afterwards, because removing from a
            // Dictionary while enumerating it throws InvalidOperationException.
            foreach (KeyValuePair<(int rgb, int w, int rw, int rh), Framebuffer> kv in _fbCacheDual)
            {
                // A dual framebuffer is dropped if either of its two attachments is the evicted
                // texture. The size parts of the key play no role in matching.
                if (kv.Key.rgb == textureId || kv.Key.w == textureId)
                {
                    // The list is allocated only when the first match is found, so an eviction
                    // that touches no dual framebuffer allocates nothing.
                    toRemove ??= new List<(int, int, int, int)>();
                    toRemove.Add(kv.Key);
                }
            }
            if (toRemove != null)
            {
                foreach (var key in toRemove)
                {
                    if (_fbCacheDual.Remove(key, out Framebuffer fb2) && fb2.Handle != 0)
                        _ctx.DeferDestroyFramebuffer(fb2);
                }
            }
        }

        /// <summary>
        /// Blend top and bottom RGBA textures using the specified blend equation,
        /// write result to current draw target (FBO or window).
        /// </summary>
        public void DrawQuadBlendShaderRectangle(
            int blendMode,
            int textureTop,
            RectangleF normalizedRect,
            int textureBottom,
            float opacity)
        {
            // A missing context or Vulkan device makes this a silent no-op, since the method has
            // no way to report failure.
            if (_ctx == null || _graphicsDevice == null)
                return;

            VkRenderStateManager? rsm = _rsm as VkRenderStateManager;
            if (rsm == null)
                return;

            // The render pass and pipeline are built lazily on the first blend. After a failed
            // attempt the pipeline check below keeps every later call a no-op.
            EnsureBlendInitialized();

            if (_blendPipeline == null || !_blendPipeline.IsValid)
                return;

            // Resolve textures / identify render target.
            VkTexture? topTex = _graphicsDevice.ResolveTexture(textureTop);
            // Both sources must resolve. An unknown id on either side skips the blend entirely.
            VkTexture? botTex = _graphicsDevice.ResolveTexture(textureBottom);

            if (topTex == null || botTex == null)
                return;

            VkTexture? targetTex = null;
            // The target is the current draw FBO's color texture for the current draw buffer, if
            // that FBO resolves to a render target. Otherwise it is the texture named by
            // CurrentDrawTextureId.
            VkRenderTarget? rt = _graphicsDevice.ResolveRenderTarget(rsm.CurrentDrawFbo);
            if (rt != null)
                targetTex = rt.GetColorTexture(rsm.CurrentDrawBuffer);
            else
            {
                int drawTexId = rsm.CurrentDrawTextureId;
                // An id of 0 resolves nothing, so targetTex stays null and the call returns
                // without drawing.
                if (drawTexId != 0)
                    targetTex = _graphicsDevice.ResolveTexture(drawTexId);
            }

            if (targetTex == null)
                return;

            // Get or create framebuffer for the target
            Framebuffer fb = GetOrCreateFramebuffer(targetTex);

            // The draw covers the full target extent, and normalizedRect is passed along
            // separately to select the region.
            BlendPassWithTransitions(fb, targetTex.Width, targetTex.Height,
                blendMode, opacity, topTex, botTex, targetTex, normalizedRect);
        }

        /// <summary>
        /// Needs no blend pipeline. It forwards the texture, size, matrix and opacity unchanged to
        /// DrawTexturedQuadSized on the state manager.
        /// </summary>
        public void DrawQuadBlendShaderRectangle(int texture, Size textureSize, Matrix4 viewProjection, float opacity)
        {
            if (_rsm is not VkRenderStateManager rsm)
                return;
            rsm.DrawTexturedQuadSized(texture, textureSize, viewProjection, opacity);
        }

        /// <summary>
        /// Identical to the overload above: the same forwarding call with the same arguments.
        /// </summary>
        public void DrawQuadBlendShaderRectangleFinal(int texture, Size textureSize, Matrix4 viewProjection, float opacity)
        {
            if (_rsm is not VkRenderStateManager rsm)
                return;
            rsm.DrawTexturedQuadSized(texture, textureSize, viewProjection, opacity);
        }

        /// <summary>
        /// Also forwards unchanged to DrawTexturedQuadSized, exactly like the two methods before
        /// it.
        /// </summary>
        public void DrawQuadRenderShaderRectangleFinal(int texture, Size textureSize, Matrix4 viewProjection, float opacity)
        {
            if (_rsm is not VkRenderStateManager rsm)
                return;
            rsm.DrawTexturedQuadSized(texture, textureSize, viewProjection, opacity);
        }

        private void EnsureBlendInitialized()
        {
            if (_blendInitialized)
                return;
            _blendInitialized = true;

            // If CreateBlendRenderPass succeeds and the pipeline step then fails, the render pass
            // handle is kept and is destroyed in Dispose.
            try
            {
                CreateBlendRenderPass();
                _blendPipeline = new VkBlendPipeline(_ctx);
                _blendPipeline.Create(_blendRenderPass);
            }
            catch (Exception ex)
            {
                // The exception is logged and swallowed, so a failed setup shows up only as blends
                // that silently draw nothing.
                Logger.Error(ex, "VkQuadBlendRenderer: Failed to initialize blend pipeline");
            }
        }

        /// <summary>
        /// Build a same-queue image memory barrier between src and dst image layouts, with access
        /// masks and stages narrowed for the common transitions (SHADER_READ_ONLY &lt;-&gt; COLOR_ATTACHMENT).
        /// </summary>
        private static void ResolveBarrier(
            Image image,
            ImageLayout oldLayout,
            ImageLayout newLayout,
            ImageSubresourceRange subresRange,
            ref ImageMemoryBarrier barrier,
            out PipelineStageFlags srcStage,
            out PipelineStageFlags dstStage)
        {
            // Both queue family indices are ignored, so the barrier performs no ownership
            // transfer. It only changes the layout and orders memory on one queue.
            barrier.SType = StructureType.ImageMemoryBarrier;
            barrier.OldLayout = oldLayout;
            barrier.NewLayout = newLayout;
            barrier.SrcQueueFamilyIndex = Vk.QueueFamilyIgnored;
            barrier.DstQueueFamilyIndex = Vk.QueueFamilyIgnored;
            barrier.Image = image;
            barrier.SubresourceRange = subresRange;

            // Keep narrow for the common transitions.
            if (oldLayout == ImageLayout.ShaderReadOnlyOptimal
                && newLayout == ImageLayout.ColorAttachmentOptimal)
            {
                // Example: a texture leaving ShaderReadOnlyOptimal to become a render target gets
                // src FragmentShader with ShaderRead and dst ColorAttachmentOutput with
                // ColorAttachmentRead|Write. Earlier sampling therefore finishes before the first
                // attachment access.
                barrier.SrcAccessMask = AccessFlags.ShaderReadBit;
                barrier.DstAccessMask = AccessFlags.ColorAttachmentReadBit
                                      | AccessFlags.ColorAttachmentWriteBit;
                srcStage = PipelineStageFlags.FragmentShaderBit;
                dstStage = PipelineStageFlags.ColorAttachmentOutputBit;
            }
            else if (oldLayout == ImageLayout.ColorAttachmentOptimal
                  && newLayout == ImageLayout.ShaderReadOnlyOptimal)
            {
                // This is the reverse of the case above: pending attachment writes must land
                // before a fragment shader samples the image.
                barrier.SrcAccessMask = AccessFlags.ColorAttachmentWriteBit;
                barrier.DstAccessMask = AccessFlags.ShaderReadBit;
                srcStage = PipelineStageFlags.ColorAttachmentOutputBit;
                dstStage = PipelineStageFlags.FragmentShaderBit;
            }
            else
            {
                // Unusual transitions — fall back to broad memory flushes.
                barrier.SrcAccessMask = AccessFlags.MemoryWriteBit;
                // Any other pair, for example from Undefined, waits on every write across the
                // fragment, attachment and transfer stages. It is correct but coarser.
                barrier.DstAccessMask = AccessFlags.MemoryReadBit | AccessFlags.MemoryWriteBit;
                srcStage = PipelineStageFlags.FragmentShaderBit
                         | PipelineStageFlags.ColorAttachmentOutputBit
                         | PipelineStageFlags.TransferBit;
                dstStage = PipelineStageFlags.FragmentShaderBit
                         | PipelineStageFlags.ColorAttachmentOutputBit
                         | PipelineStageFlags.TransferBit;
            }
        }

        private unsafe void CreateBlendRenderPass()
        {
            // LoadOp Load keeps the target's existing pixels, so the blend is drawn over them.
            // Both layouts are ColorAttachmentOptimal, so the target must already be in that
            // layout when the pass begins, and it is still in it afterwards.
            AttachmentDescription attachment = new()
            {
                Format = Format.R8G8B8A8Unorm,
                Samples = SampleCountFlags.Count1Bit,
                LoadOp = AttachmentLoadOp.Load,
                StoreOp = AttachmentStoreOp.Store,
                StencilLoadOp = AttachmentLoadOp.DontCare,
                StencilStoreOp = AttachmentStoreOp.DontCare,
                InitialLayout = ImageLayout.ColorAttachmentOptimal,
                FinalLayout = ImageLayout.ColorAttachmentOptimal
            };

            // Points at attachment 0, the only attachment described above.
            AttachmentReference colorRef = new()
            {
                Attachment = 0,
                Layout = ImageLayout.ColorAttachmentOptimal
            };

            SubpassDescription subpass = new()
            {
                PipelineBindPoint = PipelineBindPoint.Graphics,
                ColorAttachmentCount = 1,
                PColorAttachments = &colorRef
            };

            // Orders earlier color-attachment and shader writes outside the pass before the
            // subpass reads or writes the attachment.
            SubpassDependency dependency = new()
            {
                SrcSubpass = Vk.SubpassExternal,
                DstSubpass = 0,
                SrcStageMask = PipelineStageFlags.ColorAttachmentOutputBit | PipelineStageFlags.FragmentShaderBit,
                DstStageMask = PipelineStageFlags.ColorAttachmentOutputBit | PipelineStageFlags.FragmentShaderBit,
                SrcAccessMask = AccessFlags.ColorAttachmentWriteBit | AccessFlags.ShaderWriteBit,
                DstAccessMask = AccessFlags.ColorAttachmentReadBit | AccessFlags.ColorAttachmentWriteBit | AccessFlags.ShaderReadBit
            };

            // The pointers to the local structs stay valid only for this method. That is enough,
            // because CreateRenderPass reads them during the call.
            RenderPassCreateInfo rpCreate = new()
            {
                SType = StructureType.RenderPassCreateInfo,
                AttachmentCount = 1,
                PAttachments = &attachment,
                SubpassCount = 1,
                PSubpasses = &subpass,
                DependencyCount = 1,
                PDependencies = &dependency
            };

            // Failure throws, and EnsureBlendInitialized catches and logs it.
            Result result = _ctx.Api.CreateRenderPass(_ctx.Device, &rpCreate, null, out RenderPass renderPass);
            if (result != Result.Success)
                throw new InvalidOperationException($"Failed to create blend render pass: {result}");

            _blendRenderPass = renderPass;
        }

        private unsafe Framebuffer GetOrCreateFramebuffer(VkTexture targetTexture)
        {
            // The key is DebugId alone. A cached framebuffer is reused for that id until an
            // eviction or Dispose removes it.
            int key = targetTexture.DebugId;
            if (_fbCache.TryGetValue(key, out Framebuffer cached))
                return cached;

            // The framebuffer takes its size from the texture at the moment of creation.
            ImageView attachment = targetTexture.VkImageView;
            FramebufferCreateInfo fbCreate = new()
            {
                SType = StructureType.FramebufferCreateInfo,
                RenderPass = _blendRenderPass,
                AttachmentCount = 1,
                PAttachments = &attachment,
                Width = (uint)targetTexture.Width,
                Height = (uint)targetTexture.Height,
                Layers = 1
            };

            // A failure throws out of the draw call, because DrawQuadBlendShaderRectangle does not
            // catch it.
            Result result = _ctx.Api.CreateFramebuffer(_ctx.Device, &fbCreate, null, out Framebuffer fb);
            if (result != Result.Success)
                throw new InvalidOperationException($"Failed to create blend framebuffer: {result}");

            _fbCache[key] = fb;
            return fb;
        }

        /// <summary>
        /// The second and later calls do nothing. Unregistering first keeps an eviction that
        /// arrives during teardown from touching the caches being destroyed.
        /// </summary>
        public unsafe void Dispose()
        {
            if (_disposed) return;
            _disposed = true;

            // Stop the eviction callback from firing against partially-torn-down state.
            _ctx?.UnregisterTextureEviction(_fbEvictionCallback);

            // Destroy cached framebuffers
            foreach (Framebuffer fb in _fbCache.Values)
            {
                // These framebuffers are destroyed immediately, not deferred as in eviction. Zero
                // handles from failed creation are skipped.
                if (fb.Handle != 0)
                    _ctx.Api.DestroyFramebuffer(_ctx.Device, fb, null);
            }
            _fbCache.Clear();

            // Destroy dual framebuffers
            foreach (Framebuffer fb in _fbCacheDual.Values)
            {
                if (fb.Handle != 0)
                    _ctx.Api.DestroyFramebuffer(_ctx.Device, fb, null);
            }
            _fbCacheDual.Clear();

            // Destroy pipelines
            _blendPipeline?.Dispose();
            // The dual pipelines may never have been created, so each is disposed only if it is
            // non-null.
            _blendDualPipeline?.Dispose();
            _blendDualPipeline16F?.Dispose();

            // Destroy render passes
            if (_blendRenderPass.Handle != 0)
                _ctx.Api.DestroyRenderPass(_ctx.Device, _blendRenderPass, null);
            // A zero handle means that dual path was never initialized or failed before the render
            // pass was created.
            if (_blendRenderPassDual.Handle != 0)
                _ctx.Api.DestroyRenderPass(_ctx.Device, _blendRenderPassDual, null);
            if (_blendRenderPassDual16F.Handle != 0)
                _ctx.Api.DestroyRenderPass(_ctx.Device, _blendRenderPassDual16F, null);
        }

        // ==================================================================
        // DUAL-TARGET RGB+W BLEND
        // ==================================================================

        private bool _blendInitializedDual;
        /// <summary>
        /// The 8-bit set, used when the RGB target's format is anything other than RGBA16F.
        /// </summary>
        private RenderPass _blendRenderPassDual;
        private VkBlendDualPipeline? _blendDualPipeline;
        /// <summary>
        /// The key is RGB id, W id, width and height. Both attachments and the size must match for
        /// a framebuffer to be reused.
        /// </summary>
        private readonly Dictionary<(int rgb, int w, int rw, int rh), Framebuffer> _fbCacheDual = new();

        private bool _blendInitializedDual16F;
        /// <summary>
        /// A second, independent set for RGBA16F targets. It is built lazily and separately, so
        /// using one format never builds the other format's pipeline.
        /// </summary>
        private RenderPass _blendRenderPassDual16F;
        private VkBlendDualPipeline? _blendDualPipeline16F;

        private void EnsureBlendDualInitialized()
        {
            if (_blendInitializedDual)
                return;
            // Marked as attempted before the try, like the single path, so a failure is final for
            // this format.
            _blendInitializedDual = true;
            try
            {
                _blendRenderPassDual = CreateBlendRenderPassDual(Format.R8G8B8A8Unorm);
                _blendDualPipeline = new VkBlendDualPipeline(_ctx);
                _blendDualPipeline.Create(_blendRenderPassDual);
            }
            catch (Exception ex)
            {
                LogManager.GetCurrentClassLogger().Error(ex,
                    "VkQuadBlendRenderer: Failed to initialize dual blend pipeline");
            }
        }

        private void EnsureBlendDual16FInitialized()
        {
            if (_blendInitializedDual16F)
                return;
            // The same one-shot rule applies to the 16-bit float variant.
            _blendInitializedDual16F = true;
            try
            {
                _blendRenderPassDual16F = CreateBlendRenderPassDual(Format.R16G16B16A16Sfloat);
                _blendDualPipeline16F = new VkBlendDualPipeline(_ctx);
                _blendDualPipeline16F.Create(_blendRenderPassDual16F);
            }
            catch (Exception ex)
            {
                LogManager.GetCurrentClassLogger().Error(ex,
                    "VkQuadBlendRenderer: Failed to initialize RGBA16F dual blend pipeline");
            }
        }

        /// <summary>
        /// Builds a two-attachment render pass in which both attachments use the one given format.
        /// This is why callers reject RGB and W targets whose formats differ.
        /// </summary>
        private unsafe RenderPass CreateBlendRenderPassDual(Format format)
        {
            // Same attachment setup as CreateBlendRenderPass, for two color attachments.
            var attachmentPair = stackalloc AttachmentDescription[2];
            var attachmentTemplate = new AttachmentDescription
            {
                Format = format,
                Samples = SampleCountFlags.Count1Bit,
                LoadOp = AttachmentLoadOp.Load,
                StoreOp = AttachmentStoreOp.Store,
                StencilLoadOp = AttachmentLoadOp.DontCare,
                StencilStoreOp = AttachmentStoreOp.DontCare,
                InitialLayout = ImageLayout.ColorAttachmentOptimal,
                FinalLayout = ImageLayout.ColorAttachmentOptimal
            };
            // Both attachments get the same Load/Store and ColorAttachmentOptimal settings as the
            // single pass.
            attachmentPair[0] = attachmentTemplate;
            attachmentPair[1] = attachmentTemplate;

            // Reference 0 and reference 1 map to framebuffer attachments 0 (RGB) and 1 (W). The
            // fragment outputs of the dual pipeline are matched by this order.
            var colorRefs = stackalloc AttachmentReference[2];
            colorRefs[0] = new AttachmentReference { Attachment = 0, Layout = ImageLayout.ColorAttachmentOptimal };
            colorRefs[1] = new AttachmentReference { Attachment = 1, Layout = ImageLayout.ColorAttachmentOptimal };

            SubpassDescription subpass = new()
            {
                PipelineBindPoint = PipelineBindPoint.Graphics,
                ColorAttachmentCount = 2,
                PColorAttachments = colorRefs
            };

            SubpassDependency dependency = new()
            {
                SrcSubpass = Vk.SubpassExternal,
                DstSubpass = 0,
                SrcStageMask = PipelineStageFlags.ColorAttachmentOutputBit | PipelineStageFlags.FragmentShaderBit,
                DstStageMask = PipelineStageFlags.ColorAttachmentOutputBit | PipelineStageFlags.FragmentShaderBit,
                SrcAccessMask = AccessFlags.ColorAttachmentWriteBit | AccessFlags.ShaderWriteBit,
                DstAccessMask = AccessFlags.ColorAttachmentReadBit | AccessFlags.ColorAttachmentWriteBit | AccessFlags.ShaderReadBit
            };

            RenderPassCreateInfo rpCreate = new()
            {
                SType = StructureType.RenderPassCreateInfo,
                AttachmentCount = 2,
                PAttachments = attachmentPair,
                SubpassCount = 1,
                PSubpasses = &subpass,
                DependencyCount = 1,
                PDependencies = &dependency
            };

            // Throws on failure. The matching Ensure method catches it and logs it.
            Result result = _ctx.Api.CreateRenderPass(_ctx.Device, &rpCreate, null, out RenderPass renderPass);
            if (result != Result.Success)
                throw new InvalidOperationException($"Failed to create dual blend render pass: {result}");

            LogManager.GetCurrentClassLogger().Info(
                "Dual blend render pass created (2 attachments, {Format})", format);
            return renderPass;
        }

        private unsafe Framebuffer GetOrCreateFramebufferDual(VkTexture targetRgb, VkTexture targetW, RenderPass renderPass)
        {
            // The size in the key is read from the RGB texture. Callers have already required that
            // the W texture has the same size.
            var key = (targetRgb.DebugId, targetW.DebugId, targetRgb.Width, targetRgb.Height);
            if (_fbCacheDual.TryGetValue(key, out Framebuffer cached))
                return cached;

            // The order must match the render pass: RGB first, then W.
            var attachmentPair = stackalloc ImageView[2];
            attachmentPair[0] = targetRgb.VkImageView;
            attachmentPair[1] = targetW.VkImageView;

            FramebufferCreateInfo fbCreate = new()
            {
                SType = StructureType.FramebufferCreateInfo,
                RenderPass = renderPass,
                AttachmentCount = 2,
                PAttachments = attachmentPair,
                Width = (uint)targetRgb.Width,
                Height = (uint)targetRgb.Height,
                Layers = 1
            };

            Result result = _ctx.Api.CreateFramebuffer(_ctx.Device, &fbCreate, null, out Framebuffer fb);
            if (result != Result.Success)
                throw new InvalidOperationException($"Failed to create dual blend framebuffer: {result}");

            _fbCacheDual[key] = fb;
            return fb;
        }

        /// <summary>
        /// The same as the color-space variant with colorFlags set to 0.
        /// </summary>
        public bool TryBlendOneLayerDual(
            int topRgbTextureId, int botRgbTextureId,
            int topWTextureId, int botWTextureId,
            int targetRgbTextureId, int targetWTextureId,
            int blendMode, float opacity)
        {
            return TryBlendOneLayerDualColorSpace(topRgbTextureId, botRgbTextureId,
                topWTextureId, botWTextureId, targetRgbTextureId, targetWTextureId,
                blendMode, opacity, colorFlags: 0);
        }

        /// <summary>
        /// Returns false without drawing whenever a texture is missing or the targets don't match.
        /// Returns true once the pass has been handed to BlendPassDualWithTransitions.
        /// </summary>
        public bool TryBlendOneLayerDualColorSpace(
            int topRgbTextureId, int botRgbTextureId,
            int topWTextureId, int botWTextureId,
            int targetRgbTextureId, int targetWTextureId,
            int blendMode, float opacity, int colorFlags)
        {
            if (_ctx == null || _graphicsDevice == null)
                return false;

            VkTexture? topRgb = _graphicsDevice.ResolveTexture(topRgbTextureId);
            VkTexture? botRgb = _graphicsDevice.ResolveTexture(botRgbTextureId);
            VkTexture? topW = _graphicsDevice.ResolveTexture(topWTextureId);
            VkTexture? botW = _graphicsDevice.ResolveTexture(botWTextureId);
            VkTexture? dstRgb = _graphicsDevice.ResolveTexture(targetRgbTextureId);
            VkTexture? dstW = _graphicsDevice.ResolveTexture(targetWTextureId);

            // All four sources must resolve.
            if (topRgb == null || botRgb == null || topW == null || botW == null)
                return false;
            if (dstRgb == null || dstW == null)
                return false;
            // Both targets share one framebuffer, so their sizes must be equal. For example, a
            // 512x512 RGB target with a 256x256 W target is rejected.
            if (dstRgb.Width != dstW.Width || dstRgb.Height != dstW.Height)
                return false;
            // Both attachments in the dual render pass use one format, so mixed formats cannot be
            // rendered together.
            if (dstRgb.Format != dstW.Format)
                return false;

            // Pick the pipeline matching the target RGB texture's attachment format.
            RenderPass renderPassUse;
            VkBlendDualPipeline? pipelineUse;
            // RGBA16F selects the float pipeline. Every other format falls through to the
            // R8G8B8A8Unorm pipeline.
            if (dstRgb.Format == TextureFormat.RGBA16F)
            {
                EnsureBlendDual16FInitialized();
                renderPassUse = _blendRenderPassDual16F;
                pipelineUse = _blendDualPipeline16F;
            }
            else
            {
                EnsureBlendDualInitialized();
                renderPassUse = _blendRenderPassDual;
                pipelineUse = _blendDualPipeline;
            }

            // Covers a failed lazy initialization of the chosen format. A zero render pass handle
            // means creation threw.
            if (pipelineUse == null || !pipelineUse.IsValid || renderPassUse.Handle == 0)
                return false;

            BlendPassDualWithTransitions(dstRgb, dstW, topRgb, botRgb, topW, botW,
                blendMode, opacity, colorFlags, renderPassUse, pipelineUse);
            return true;
        }

        private unsafe void BlendPassDualWithTransitions(
            VkTexture dstRgb, VkTexture dstW,
            VkTexture topRgb, VkTexture botRgb,
            VkTexture topW, VkTexture botW,
            int blendMode, float opacity, int colorFlags,
            RenderPass renderPass, VkBlendDualPipeline pipeline)
        {
            // Width and height come from the RGB target and size the render area, viewport and
            // scissor.
            int w = dstRgb.Width, h = dstRgb.Height;
            Framebuffer fb = GetOrCreateFramebufferDual(dstRgb, dstW, renderPass);

            // Each layer blend records into its own single-time command buffer.
            CommandBuffer cmd = _ctx.BeginSingleTimeCommands("BlendPassDualWithTransitions");
            // A zero handle means no command buffer was obtained. The method returns without
            // drawing, and the caller still reports true.
            if (cmd.Handle == 0)
                return;

            // Batch all source and destination layout transitions into one pipeline barrier,
            // skipping aliased images so no identical barriers are emitted.
            var barriers = stackalloc ImageMemoryBarrier[6];
            // At most six barriers are needed, one per source and target texture, which is the
            // size of the stackalloc.
            int barrierCount = 0;
            // Stage masks are OR-ed over all queued barriers so that one CmdPipelineBarrier call
            // covers them. Example: a source leaving ColorAttachmentOptimal plus a target leaving
            // ShaderReadOnlyOptimal give src ColorAttachmentOutput|FragmentShader and dst
            // FragmentShader|ColorAttachmentOutput.
            var srcStages = PipelineStageFlags.None;
            var dstStages = PipelineStageFlags.None;
            var subresRange = new ImageSubresourceRange
            {
                AspectMask = ImageAspectFlags.ColorBit,
                BaseMipLevel = 0,
                LevelCount = 1,
                BaseArrayLayer = 0,
                LayerCount = 1
            };

            // Queues a transition of the texture to the target layout unless it is already there
            // or its image already has a queued barrier.
            void queueBarrier(VkTexture tex, ImageLayout targetLayout)
            {
                // A texture that is already in the requested layout gets no barrier.
                if (tex.CurrentLayout == targetLayout)
                    return;

                // An image that already has a barrier queued in this batch is not given a second
                // one, even when a different layout is asked for.
                for (int k = 0; k < barrierCount; k++)
                    if (barriers[k].Image.Handle == tex.VkImage.Handle) return;

                ResolveBarrier(tex.VkImage, tex.CurrentLayout,
                    targetLayout, subresRange,
                    ref barriers[barrierCount],
                    out var s, out var d);
                srcStages |= s;
                dstStages |= d;
                barrierCount++;
                // The tracked layout is updated while recording, before the command buffer is
                // submitted. Later code in this method therefore sees the new layout.
                tex.CurrentLayout = targetLayout;
            }

            // Source textures are sampled.
            queueBarrier(topRgb, ImageLayout.ShaderReadOnlyOptimal);
            // The ReferenceEquals checks skip a texture object that was already handled as an
            // earlier source.
            if (!ReferenceEquals(botRgb, topRgb)) queueBarrier(botRgb, ImageLayout.ShaderReadOnlyOptimal);
            if (!ReferenceEquals(topW, topRgb) && !ReferenceEquals(topW, botRgb)) queueBarrier(topW, ImageLayout.ShaderReadOnlyOptimal);
            if (!ReferenceEquals(botW, topRgb) && !ReferenceEquals(botW, botRgb) && !ReferenceEquals(botW, topW)) queueBarrier(botW, ImageLayout.ShaderReadOnlyOptimal);

            // Destination textures are color attachments; collapse aliased (dstW == dstRgb).
            queueBarrier(dstRgb, ImageLayout.ColorAttachmentOptimal);
            if (!ReferenceEquals(dstW, dstRgb)) queueBarrier(dstW, ImageLayout.ColorAttachmentOptimal);

            // When every texture is already in the right layout, no barrier command is recorded.
            if (barrierCount > 0)
            {
                _ctx.Api.CmdPipelineBarrier(cmd, srcStages, dstStages, DependencyFlags.None,
                    0, null,
                    0, null,
                    (uint)barrierCount, barriers);
            }

            // Clear values for both attachments.
            var clearValues = stackalloc ClearValue[2];
            // Both attachments use LoadOp Load, so these values are not applied. The existing
            // contents are kept and blended over.
            clearValues[0].Color = new ClearColorValue { Float32_0 = 0.0f, Float32_1 = 0.0f, Float32_2 = 0.0f, Float32_3 = 0.0f };
            clearValues[1].Color = new ClearColorValue { Float32_0 = 0.0f, Float32_1 = 0.0f, Float32_2 = 0.0f, Float32_3 = 0.0f };

            RenderPassBeginInfo beginInfo = new()
            {
                SType = StructureType.RenderPassBeginInfo,
                RenderPass = renderPass,
                Framebuffer = fb,
                RenderArea = new Rect2D
                {
                    Offset = new Offset2D(0, 0),
                    Extent = new Extent2D((uint)w, (uint)h)
                },
                ClearValueCount = 2,
                PClearValues = clearValues
            };

            // NotifyRenderPassBegin and NotifyRenderPassEnd bracket the begin and end commands on
            // the same command buffer.
            _ctx.NotifyRenderPassBegin(cmd);
            _ctx.Api.CmdBeginRenderPass(cmd, &beginInfo, SubpassContents.Inline);

            // The viewport and scissor cover the whole target, set from the same w and h as the
            // render area.
            Viewport viewport = new()
            {
                X = 0, Y = 0, Width = w, Height = h,
                MinDepth = 0.0f, MaxDepth = 1.0f
            };
            _ctx.Api.CmdSetViewport(cmd, 0, 1, &viewport);

            Rect2D scissor = new()
            {
                Offset = new Offset2D(0, 0),
                Extent = new Extent2D((uint)w, (uint)h)
            };
            _ctx.Api.CmdSetScissor(cmd, 0, 1, &scissor);

            // Each texture is passed with its DebugId, image view and sampler, in the order top
            // RGB, bottom RGB, top W, bottom W.
            pipeline.Draw(cmd, blendMode, opacity, colorFlags,
                topRgb.DebugId, topRgb.VkImageView, topRgb.VkSampler,
                botRgb.DebugId, botRgb.VkImageView, botRgb.VkSampler,
                topW.DebugId, topW.VkImageView, topW.VkSampler,
                botW.DebugId, botW.VkImageView, botW.VkSampler,
                0f, 0f, 1f, 1f);

            // After the pass ends, both attachments are in ColorAttachmentOptimal, the render
            // pass's final layout.
            _ctx.Api.CmdEndRenderPass(cmd);
            _ctx.NotifyRenderPassEnd(cmd);

            // Strict barrier between per-layer render pass and the next layer's render pass so
            // dst.RGB + dst.W writes are visible as source image reads in the next iteration.
            _ctx.InsertDiagRenderPassBarrier(cmd, "QuadBlendRendererDual");

            // Layout transition of the destination attachments back to SHADER_READ_ONLY_OPTIMAL
            // for downstream consumers.
            _ctx.TransitionImageLayoutInCmd(cmd, dstRgb.VkImage,
                ImageLayout.ColorAttachmentOptimal, ImageLayout.ShaderReadOnlyOptimal);
            // The tracked layout is updated to match the recorded transition. The next layer's
            // queueBarrier then starts from ShaderReadOnlyOptimal.
            dstRgb.CurrentLayout = ImageLayout.ShaderReadOnlyOptimal;
            // An aliased W target is transitioned only once, through dstRgb.
            if (!ReferenceEquals(dstW, dstRgb))
            {
                _ctx.TransitionImageLayoutInCmd(cmd, dstW.VkImage,
                    ImageLayout.ColorAttachmentOptimal, ImageLayout.ShaderReadOnlyOptimal);
                dstW.CurrentLayout = ImageLayout.ShaderReadOnlyOptimal;
            }

            // Submit and wait for completion.
            _ctx.EndSingleTimeCommands(cmd, "BlendPassDualWithTransitions", hasSelfBarrier: true);
        }
    }
}
