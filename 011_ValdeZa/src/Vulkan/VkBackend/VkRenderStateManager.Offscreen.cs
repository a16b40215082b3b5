/*
 * Builds and caches the Vulkan objects for drawing into offscreen textures, and records three
 * kinds of offscreen draws: a single textured quad, a quad written to an RGB and a W target at
 * once, and a full-screen HDR/antialias composite between two render targets. The render passes,
 * framebuffers and pipelines are created lazily on first use and kept in fields or dictionaries
 * shared across this partial class. The single-target and dual-target quad passes load existing
 * target content, while the text pass clears it. Those three passes expect their attachments in
 * ColorAttachmentOptimal and leave them in ShaderReadOnlyOptimal, so a target can be sampled right
 * after drawing. Dual-target framebuffers are dropped through a texture-eviction callback that is
 * registered with the context.
 */
using TorveRia.Common.Constants.Graphics;
using TorveRia.Common.Enums.Graphics;
using TorveRia.Common.Interfaces.Graphics;
using ValdeZa.Core.Graphics;
using ValdeZa.Core.Support;
using NLog;
using OpenTK.Mathematics;
using Silk.NET.Vulkan;
using System;
using System.Collections.Generic;
using System.Drawing;

namespace ValdeZa.Vulkan.VkBackend
{
    public sealed partial class VkRenderStateManager : IRenderStateManager
    {
        /// <summary>
        /// Returns the cached text render pass, creating it on the first call; a failed creation is
        /// logged and returns a handle of 0 without being cached, so the next call tries again.
        /// </summary>
        internal unsafe Silk.NET.Vulkan.RenderPass GetOrCreateOffscreenTextRenderPass()
        {
            if (_offscreenTextRenderPass.Handle != 0)
                return _offscreenTextRenderPass;

            // LoadOp Clear wipes the target each time the pass begins. InitialLayout
            // ColorAttachmentOptimal means the caller must move the image into that layout before
            // the pass begins, and FinalLayout ShaderReadOnlyOptimal leaves it ready for sampling
            // afterwards.
            var colorAttachment = new Silk.NET.Vulkan.AttachmentDescription
            {
                Format = Silk.NET.Vulkan.Format.R8G8B8A8Unorm,
                Samples = Silk.NET.Vulkan.SampleCountFlags.Count1Bit,
                LoadOp = Silk.NET.Vulkan.AttachmentLoadOp.Clear,
                StoreOp = Silk.NET.Vulkan.AttachmentStoreOp.Store,
                StencilLoadOp = Silk.NET.Vulkan.AttachmentLoadOp.DontCare,
                StencilStoreOp = Silk.NET.Vulkan.AttachmentStoreOp.DontCare,
                InitialLayout = Silk.NET.Vulkan.ImageLayout.ColorAttachmentOptimal,
                FinalLayout = Silk.NET.Vulkan.ImageLayout.ShaderReadOnlyOptimal
            };

            var colorAttachmentRef = new Silk.NET.Vulkan.AttachmentReference
            {
                Attachment = 0,
                Layout = Silk.NET.Vulkan.ImageLayout.ColorAttachmentOptimal
            };

            var subpass = new Silk.NET.Vulkan.SubpassDescription
            {
                PipelineBindPoint = Silk.NET.Vulkan.PipelineBindPoint.Graphics,
                ColorAttachmentCount = 1,
                PColorAttachments = &colorAttachmentRef
            };

            // The first dependency makes color writes in the subpass wait for earlier color output
            // outside the pass. The second makes this pass's color writes visible to fragment
            // shader reads that come after it.
            var dependencies = stackalloc Silk.NET.Vulkan.SubpassDependency[2];
            dependencies[0] = new Silk.NET.Vulkan.SubpassDependency
            {
                SrcSubpass = unchecked((uint)(-1)),
                DstSubpass = 0,
                SrcStageMask = Silk.NET.Vulkan.PipelineStageFlags.ColorAttachmentOutputBit,
                DstStageMask = Silk.NET.Vulkan.PipelineStageFlags.ColorAttachmentOutputBit,
                SrcAccessMask = 0,
                DstAccessMask = Silk.NET.Vulkan.AccessFlags.ColorAttachmentWriteBit
            };
            dependencies[1] = new Silk.NET.Vulkan.SubpassDependency
            {
                SrcSubpass = 0,
                DstSubpass = unchecked((uint)-1),
                SrcStageMask = Silk.NET.Vulkan.PipelineStageFlags.ColorAttachmentOutputBit,
                DstStageMask = Silk.NET.Vulkan.PipelineStageFlags.FragmentShaderBit,
                SrcAccessMask = Silk.NET.Vulkan.AccessFlags.ColorAttachmentWriteBit,
                DstAccessMask = Silk.NET.Vulkan.AccessFlags.ShaderReadBit
            };

            var createInfo = new Silk.NET.Vulkan.RenderPassCreateInfo
            {
                SType = Silk.NET.Vulkan.StructureType.RenderPassCreateInfo,
                AttachmentCount = 1,
                PAttachments = &colorAttachment,
                SubpassCount = 1,
                PSubpasses = &subpass,
                DependencyCount = 2,
                PDependencies = dependencies
            };

            Silk.NET.Vulkan.RenderPass renderPass;
            // The render pass handle is written to a local variable and copied into the field only
            // on success, so the field never holds a failed result.
            Silk.NET.Vulkan.Result result = _ctx.Api.CreateRenderPass(_ctx.Device, &createInfo, null, &renderPass);
            if (result != Silk.NET.Vulkan.Result.Success)
            {
                Logger.Error("Failed to create offscreen text render pass: {Result}", result);
                return default;
            }

            _offscreenTextRenderPass = renderPass;
            Logger.Info("Offscreen text render pass created (LoadOp=Clear)");
            return _offscreenTextRenderPass;
        }

        /// <summary>
        /// Framebuffers are cached by the texture's DebugId, width and height, so a texture with
        /// the same id but a new size gets a new framebuffer. The renderPass argument is used only
        /// when an entry is created. A failed creation returns a handle of 0 and is not cached.
        /// </summary>
        internal unsafe Silk.NET.Vulkan.Framebuffer GetOrCreateOffscreenFramebuffer(VkTexture targetTex, Silk.NET.Vulkan.RenderPass renderPass)
        {
            // The view is copied to a local so its address can be passed as the single attachment
            // pointer.
            var view = targetTex.VkImageView;
            var key = (targetTex.DebugId, targetTex.Width, targetTex.Height);
            if (_offscreenFbCache.TryGetValue(key, out var cachedFb))
                return cachedFb;

            var createInfo = new Silk.NET.Vulkan.FramebufferCreateInfo
            {
                SType = Silk.NET.Vulkan.StructureType.FramebufferCreateInfo,
                RenderPass = renderPass,
                AttachmentCount = 1,
                PAttachments = &view,
                Width = (uint)targetTex.Width,
                Height = (uint)targetTex.Height,
                Layers = 1
            };

            Silk.NET.Vulkan.Framebuffer fb;
            Silk.NET.Vulkan.Result result = _ctx.Api.CreateFramebuffer(_ctx.Device, &createInfo, null, &fb);
            if (result != Silk.NET.Vulkan.Result.Success)
            {
                Logger.Error("GetOrCreateOffscreenFramebuffer: CreateFramebuffer failed: {Result}", result);
                return default;
            }

            _offscreenFbCache[key] = fb;
            return fb;
        }

        /// <summary>
        /// Has the same attachment, subpass and dependencies as the text pass, except that LoadOp
        /// Load keeps the target's existing pixels so quads are drawn over them. Unlike the text
        /// pass it throws on failure, and it stores the handle without checking for an existing
        /// one.
        /// </summary>
        private unsafe void CreateOffscreenQuadRenderPass()
        {
            var colorAttachment = new Silk.NET.Vulkan.AttachmentDescription
            {
                Format = Silk.NET.Vulkan.Format.R8G8B8A8Unorm,
                Samples = Silk.NET.Vulkan.SampleCountFlags.Count1Bit,
                LoadOp = Silk.NET.Vulkan.AttachmentLoadOp.Load,
                StoreOp = Silk.NET.Vulkan.AttachmentStoreOp.Store,
                StencilLoadOp = Silk.NET.Vulkan.AttachmentLoadOp.DontCare,
                StencilStoreOp = Silk.NET.Vulkan.AttachmentStoreOp.DontCare,
                InitialLayout = Silk.NET.Vulkan.ImageLayout.ColorAttachmentOptimal,
                FinalLayout = Silk.NET.Vulkan.ImageLayout.ShaderReadOnlyOptimal
            };

            var colorAttachmentRef = new Silk.NET.Vulkan.AttachmentReference
            {
                Attachment = 0,
                Layout = Silk.NET.Vulkan.ImageLayout.ColorAttachmentOptimal
            };

            var subpass = new Silk.NET.Vulkan.SubpassDescription
            {
                PipelineBindPoint = Silk.NET.Vulkan.PipelineBindPoint.Graphics,
                ColorAttachmentCount = 1,
                PColorAttachments = &colorAttachmentRef
            };

            var dependencies = stackalloc Silk.NET.Vulkan.SubpassDependency[2];
            dependencies[0] = new Silk.NET.Vulkan.SubpassDependency
            {
                SrcSubpass = unchecked((uint)(-1)),
                DstSubpass = 0,
                SrcStageMask = Silk.NET.Vulkan.PipelineStageFlags.ColorAttachmentOutputBit,
                DstStageMask = Silk.NET.Vulkan.PipelineStageFlags.ColorAttachmentOutputBit,
                SrcAccessMask = 0,
                DstAccessMask = Silk.NET.Vulkan.AccessFlags.ColorAttachmentWriteBit
            };
            dependencies[1] = new Silk.NET.Vulkan.SubpassDependency
            {
                SrcSubpass = 0,
                DstSubpass = unchecked((uint)-1),
                SrcStageMask = Silk.NET.Vulkan.PipelineStageFlags.ColorAttachmentOutputBit,
                DstStageMask = Silk.NET.Vulkan.PipelineStageFlags.FragmentShaderBit,
                SrcAccessMask = Silk.NET.Vulkan.AccessFlags.ColorAttachmentWriteBit,
                DstAccessMask = Silk.NET.Vulkan.AccessFlags.ShaderReadBit
            };

            var createInfo = new Silk.NET.Vulkan.RenderPassCreateInfo
            {
                SType = Silk.NET.Vulkan.StructureType.RenderPassCreateInfo,
                AttachmentCount = 1,
                PAttachments = &colorAttachment,
                SubpassCount = 1,
                PSubpasses = &subpass,
                DependencyCount = 2,
                PDependencies = dependencies
            };

            Silk.NET.Vulkan.RenderPass renderPass;
            Silk.NET.Vulkan.Result result = _ctx.Api.CreateRenderPass(_ctx.Device, &createInfo, null, &renderPass);
            if (result != Silk.NET.Vulkan.Result.Success)
                throw new InvalidOperationException($"Failed to create offscreen quad render pass: {result}");

            _offscreenQuadRenderPass = renderPass;
        }

        /// <summary>
        /// Fills an image barrier for a layout transition and picks the pipeline stages to wait on.
        /// Both queue family indices are VK_QUEUE_FAMILY_IGNORED, so no ownership transfer takes
        /// place.
        /// </summary>
        private static void ResolveOffscreenBarrier(
            Silk.NET.Vulkan.Image image,
            Silk.NET.Vulkan.ImageLayout oldLayout,
            Silk.NET.Vulkan.ImageLayout newLayout,
            ImageSubresourceRange subresRange,
            ref ImageMemoryBarrier barrier,
            out PipelineStageFlags srcStage,
            out PipelineStageFlags dstStage)
        {
            barrier.SType = StructureType.ImageMemoryBarrier;
            barrier.OldLayout = oldLayout;
            barrier.NewLayout = newLayout;
            barrier.SrcQueueFamilyIndex = unchecked((uint)-1);
            barrier.DstQueueFamilyIndex = unchecked((uint)-1);
            barrier.Image = image;
            barrier.SubresourceRange = subresRange;

            // Sampled to attachment: fragment shader reads must finish before color attachment
            // reads or writes begin.
            if (oldLayout == ImageLayout.ShaderReadOnlyOptimal && newLayout == ImageLayout.ColorAttachmentOptimal)
            {
                barrier.SrcAccessMask = AccessFlags.ShaderReadBit;
                barrier.DstAccessMask = AccessFlags.ColorAttachmentWriteBit | AccessFlags.ColorAttachmentReadBit;
                srcStage = PipelineStageFlags.FragmentShaderBit;
                dstStage = PipelineStageFlags.ColorAttachmentOutputBit;
            }
            else if (oldLayout == ImageLayout.ColorAttachmentOptimal && newLayout == ImageLayout.ShaderReadOnlyOptimal)
            {
                barrier.SrcAccessMask = AccessFlags.ColorAttachmentWriteBit;
                barrier.DstAccessMask = AccessFlags.ShaderReadBit;
                srcStage = PipelineStageFlags.ColorAttachmentOutputBit;
                dstStage = PipelineStageFlags.FragmentShaderBit;
            }
            else
            {
                // Fallback: memory barrier for undefined or intermediate layouts
                barrier.SrcAccessMask = AccessFlags.MemoryWriteBit;
                barrier.DstAccessMask = AccessFlags.MemoryReadBit | AccessFlags.MemoryWriteBit;
                // Any other pair of layouts uses broad memory access masks over transfer, color
                // output and fragment stages on both sides, which covers more than it needs to but
                // orders all three kinds of work.
                srcStage = PipelineStageFlags.TransferBit | PipelineStageFlags.ColorAttachmentOutputBit | PipelineStageFlags.FragmentShaderBit;
                dstStage = PipelineStageFlags.TransferBit | PipelineStageFlags.ColorAttachmentOutputBit | PipelineStageFlags.FragmentShaderBit;
            }
        }

        /// <summary>
        /// Draws the texture bound to unit 0 onto the current draw target as an offscreen quad. It
        /// returns silently if any input, texture, target or pipeline is missing.
        /// </summary>
        public void UpdateAndDrawQuad(OpenTK.Mathematics.Vector4[] vertices, OpenTK.Mathematics.Vector4[] uvs)
        {
            // At least four corners are required, although only the first three are read below.
            if (vertices == null || vertices.Length < 4)
                return;

            int boundTexId;
            if (!_textureBindings.TryGetValue(0, out boundTexId) || boundTexId == 0)
                return;

            if (_graphicsDevice == null || _ctx == null)
                return;

            VkTexture srcTex = _graphicsDevice.ResolveTexture(boundTexId);
            if (srcTex == null)
                return;

            VkTexture targetTex = null;
            // A bound draw FBO takes priority, and its color texture is chosen by
            // _currentDrawBuffer. With no render target, a directly bound draw texture id is used
            // instead.
            VkRenderTarget rt = _graphicsDevice.ResolveRenderTarget(_currentDrawFbo);
            if (rt != null)
                targetTex = rt.GetColorTexture(_currentDrawBuffer);
            else if (_currentDrawTextureId != 0)
                targetTex = _graphicsDevice.ResolveTexture(_currentDrawTextureId);
            if (targetTex == null)
                return;

            Matrix4 mvp = Matrix4.Identity;
            VkShaderProgram active = VkShaderProgram.CurrentActive;
            // The active program is asked for "mvp", then for "MVP". If neither is found, or no
            // program is active, identity is used.
            if (active != null && !active.TryGetUniform<Matrix4>("mvp", out mvp)
                && !active.TryGetUniform<Matrix4>("MVP", out mvp))
                mvp = Matrix4.Identity;

            // The origin is X from corner 1 and Y from corner 0, and the size comes from the
            // corner deltas. With corners (10,20), (10,60), (50,60) the position is (10,20) and
            // the size is 40x40.
            float posX = vertices[1].X;
            float posY = vertices[0].Y;
            float quadW = vertices[2].X - vertices[1].X;
            float quadH = vertices[1].Y - vertices[0].Y;

            // The UV rectangle defaults to the whole source. Given uvs[0]=(0.25,0.5),
            // uvs[1].Y=0.75 and uvs[2].X=0.5, the rectangle becomes offset (0.25,0.5) with size
            // 0.25x0.25.
            float srcUvX = 0f, srcUvY = 0f, srcUvW = 1f, srcUvH = 1f;
            if (uvs != null && uvs.Length >= 3)
            {
                srcUvX = uvs[0].X;
                srcUvY = uvs[0].Y;
                srcUvW = uvs[2].X - uvs[0].X;
                srcUvH = uvs[1].Y - uvs[0].Y;
            }

            // OpenTK multiplies row vectors, so the translation is applied before mvp.
            Matrix4 transform = Matrix4.CreateTranslation(posX, posY, 0f) * mvp;

            // Pipeline setup is called on every draw and returns early once done. The draw is
            // skipped if that setup left no valid pipeline.
            EnsureOffscreenQuadInitialized();
            if (_offscreenQuadPipeline == null || !_offscreenQuadPipeline.IsValid)
                return;

            DrawUpdateQuadOffscreen(srcTex, targetTex, transform, new Vector2(quadW, quadH), srcUvW, srcUvH, srcUvX, srcUvY);
        }


        // ------------------------------------------------------------------
        // Dual-texture offscreen quad path
        // ------------------------------------------------------------------

        private void EnsureOffscreenQuadDualInitialized()
        {
            if (_offscreenQuadDualInitialized)
                return;

            // The flag is set before any work, so setup is attempted only once. If it throws, the
            // pipeline stays null or invalid and later dual draws return false.
            _offscreenQuadDualInitialized = true;

            try
            {
                CreateOffscreenQuadRenderPassDual();
                _offscreenQuadPipelineDual = new VkTexturedQuadDualPipeline(_ctx);
                _offscreenQuadPipelineDual.Create(_offscreenQuadRenderPassDual, true);

                // The eviction callback is stored in a field and registered only while that field
                // is null, so the context receives it once.
                if (_fbEvictionCallbackDual == null)
                {
                    _fbEvictionCallbackDual = EvictOffscreenFramebufferDual;
                    _ctx.RegisterTextureEviction(_fbEvictionCallbackDual);
                }
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "VkRenderStateManager: Failed to initialize dual offscreen quad pipeline");
            }
        }

        private unsafe void CreateOffscreenQuadRenderPassDual()
        {
            // Both color attachments share one description: load existing content, start in
            // ColorAttachmentOptimal and end in ShaderReadOnlyOptimal.
            var attachments = stackalloc Silk.NET.Vulkan.AttachmentDescription[2];
            var colorAttachment = new Silk.NET.Vulkan.AttachmentDescription
            {
                Format = Silk.NET.Vulkan.Format.R8G8B8A8Unorm,
                Samples = Silk.NET.Vulkan.SampleCountFlags.Count1Bit,
                LoadOp = Silk.NET.Vulkan.AttachmentLoadOp.Load,
                StoreOp = Silk.NET.Vulkan.AttachmentStoreOp.Store,
                StencilLoadOp = Silk.NET.Vulkan.AttachmentLoadOp.DontCare,
                StencilStoreOp = Silk.NET.Vulkan.AttachmentStoreOp.DontCare,
                InitialLayout = Silk.NET.Vulkan.ImageLayout.ColorAttachmentOptimal,
                FinalLayout = Silk.NET.Vulkan.ImageLayout.ShaderReadOnlyOptimal
            };
            attachments[0] = colorAttachment;
            attachments[1] = colorAttachment;

            var attachmentRefs = stackalloc Silk.NET.Vulkan.AttachmentReference[2];
            attachmentRefs[0] = new Silk.NET.Vulkan.AttachmentReference
            {
                Attachment = 0,
                Layout = Silk.NET.Vulkan.ImageLayout.ColorAttachmentOptimal
            };
            attachmentRefs[1] = new Silk.NET.Vulkan.AttachmentReference
            {
                Attachment = 1,
                Layout = Silk.NET.Vulkan.ImageLayout.ColorAttachmentOptimal
            };

            // Two color attachments in one subpass let a single fragment shader write to location
            // 0 (RGB) and location 1 (W) together.
            var subpass = new Silk.NET.Vulkan.SubpassDescription
            {
                PipelineBindPoint = Silk.NET.Vulkan.PipelineBindPoint.Graphics,
                ColorAttachmentCount = 2,
                PColorAttachments = attachmentRefs
            };

            var dependencies = stackalloc Silk.NET.Vulkan.SubpassDependency[2];
            // Compared with the single-target pass, this also waits for earlier fragment shader
            // reads, so a target that was just sampled is not overwritten before those reads
            // finish.
            dependencies[0] = new Silk.NET.Vulkan.SubpassDependency
            {
                SrcSubpass = unchecked((uint)(-1)),
                DstSubpass = 0,
                SrcStageMask = Silk.NET.Vulkan.PipelineStageFlags.ColorAttachmentOutputBit | Silk.NET.Vulkan.PipelineStageFlags.FragmentShaderBit,
                DstStageMask = Silk.NET.Vulkan.PipelineStageFlags.ColorAttachmentOutputBit,
                SrcAccessMask = Silk.NET.Vulkan.AccessFlags.ShaderReadBit | Silk.NET.Vulkan.AccessFlags.ColorAttachmentWriteBit,
                DstAccessMask = Silk.NET.Vulkan.AccessFlags.ColorAttachmentWriteBit | Silk.NET.Vulkan.AccessFlags.ColorAttachmentReadBit
            };
            dependencies[1] = new Silk.NET.Vulkan.SubpassDependency
            {
                SrcSubpass = 0,
                DstSubpass = unchecked((uint)-1),
                SrcStageMask = Silk.NET.Vulkan.PipelineStageFlags.ColorAttachmentOutputBit,
                DstStageMask = Silk.NET.Vulkan.PipelineStageFlags.FragmentShaderBit,
                SrcAccessMask = Silk.NET.Vulkan.AccessFlags.ColorAttachmentWriteBit,
                DstAccessMask = Silk.NET.Vulkan.AccessFlags.ShaderReadBit
            };

            var createInfo = new Silk.NET.Vulkan.RenderPassCreateInfo
            {
                SType = Silk.NET.Vulkan.StructureType.RenderPassCreateInfo,
                AttachmentCount = 2,
                PAttachments = attachments,
                SubpassCount = 1,
                PSubpasses = &subpass,
                DependencyCount = 2,
                PDependencies = dependencies
            };

            Silk.NET.Vulkan.RenderPass renderPass;
            Silk.NET.Vulkan.Result result = _ctx.Api.CreateRenderPass(_ctx.Device, &createInfo, null, &renderPass);
            if (result != Silk.NET.Vulkan.Result.Success)
                throw new InvalidOperationException($"Failed to create dual offscreen render pass: {result}");

            _offscreenQuadRenderPassDual = renderPass;
            Logger.Info("Dual offscreen render pass created (2 attachments, LoadOp=Load)");
        }

        /// <summary>
        /// The cache key holds both texture ids and the RGB size. Both views must match that size,
        /// and TryDrawDualQuadOffscreen checks this before calling. A failed creation is logged as
        /// a warning and returns a handle of 0 without caching.
        /// </summary>
        private unsafe Silk.NET.Vulkan.Framebuffer GetOrCreateOffscreenFramebufferDual(VkTexture rgbTex, VkTexture wTex)
        {
            var key = (rgbTex.DebugId, wTex.DebugId, rgbTex.Width, rgbTex.Height);
            if (_offscreenFbCacheDual.TryGetValue(key, out var cachedFb))
                return cachedFb;

            var attachments = stackalloc Silk.NET.Vulkan.ImageView[2];
            attachments[0] = rgbTex.VkImageView;
            attachments[1] = wTex.VkImageView;

            var createInfo = new Silk.NET.Vulkan.FramebufferCreateInfo
            {
                SType = Silk.NET.Vulkan.StructureType.FramebufferCreateInfo,
                RenderPass = _offscreenQuadRenderPassDual,
                AttachmentCount = 2,
                PAttachments = attachments,
                Width = (uint)rgbTex.Width,
                Height = (uint)rgbTex.Height,
                Layers = 1
            };

            Silk.NET.Vulkan.Framebuffer fb;
            Silk.NET.Vulkan.Result result = _ctx.Api.CreateFramebuffer(_ctx.Device, &createInfo, null, &fb);
            if (result != Silk.NET.Vulkan.Result.Success)
            {
                Logger.Warn("GetOrCreateOffscreenFramebufferDual: CreateFramebuffer failed: {Result}", result);
                return default;
            }

            _offscreenFbCacheDual[key] = fb;
            return fb;
        }

        /// <summary>
        /// Called by the context when a texture is evicted, and drops every dual framebuffer that
        /// uses that texture as either attachment.
        /// </summary>
        private void EvictOffscreenFramebufferDual(int textureId)
        {
            // Remove any cache entries where the evicted texture is part of the key
            var keysToRemove = new List<(int rgbTexId, int wTexId, int w, int h)>();
            foreach (var kvp in _offscreenFbCacheDual)
            {
                if (kvp.Key.Item1 == textureId || kvp.Key.Item2 == textureId)
                    keysToRemove.Add(kvp.Key);
            }

            // Keys are collected first and removed in a second loop, so the dictionary is not
            // changed while it is being enumerated. Framebuffers are handed to the context for
            // deferred destruction rather than destroyed right away.
            foreach (var key in keysToRemove)
            {
                if (_offscreenFbCacheDual.Remove(key, out var fb) && fb.Handle != 0)
                    _ctx.DeferDestroyFramebuffer(fb);
            }
        }

        /// <summary>
        /// Render a dual-target offscreen quad (RGB + W-channel textures).
        /// Returns false if prerequisites are not met, allowing the caller to fall back.
        /// </summary>
        public bool TryDrawDualQuadOffscreen(int srcRgbTextureId, int srcWTextureId,
            int targetRgbTextureId, int targetWTextureId,
            Matrix4 mvp, Vector2 uvScale, Vector2 uvOffset)
        {
            // A return of false means nothing was recorded and the caller should use another path.
            // A return of true means the request was handled, including a skipped draw.
            if (_graphicsDevice == null || _ctx == null)
                return false;

            // Texture id 0 means no texture, so any of the four being 0 refuses the draw.
            if (srcRgbTextureId == 0 || srcWTextureId == 0)
                return false;

            if (targetRgbTextureId == 0 || targetWTextureId == 0)
                return false;

            VkTexture srcRgbTex = _graphicsDevice.ResolveTexture(srcRgbTextureId);
            VkTexture srcWTex = _graphicsDevice.ResolveTexture(srcWTextureId);
            VkTexture targetRgbTex = _graphicsDevice.ResolveTexture(targetRgbTextureId);
            VkTexture targetWTex = _graphicsDevice.ResolveTexture(targetWTextureId);

            if (srcRgbTex == null || srcWTex == null || targetRgbTex == null || targetWTex == null)
                return false;

            if (srcRgbTex.IsDisposed || srcWTex.IsDisposed || targetRgbTex.IsDisposed || targetWTex.IsDisposed)
                return false;

            // Only the two targets must match in size, because they share one framebuffer. The
            // sources are sampled and can be any size.
            if (targetRgbTex.Width != targetWTex.Width || targetRgbTex.Height != targetWTex.Height)
            {
                Logger.Warn("TryDrawDualQuadOffscreen: target size mismatch rgb={Rgb}x{Rgbh} w={W}x{Wh}",
                    targetRgbTex.Width, targetRgbTex.Height, targetWTex.Width, targetWTex.Height);
                return false;
            }

            // A matrix containing NaN or infinity is recorded as skipped and reports true, so the
            // caller does not fall back and draw the same bad transform.
            if (HasNaNOrInf(ref mvp))
            {
                _ctx.RecordGpuOp($"DrawQuadPosUvOffscreenDual SKIPPED_NAN rgb={targetRgbTex.Width}x{targetRgbTex.Height}");
                return true;
            }

            // Dual pipeline setup happens lazily here, after all cheaper checks have passed.
            EnsureOffscreenQuadDualInitialized();
            if (_offscreenQuadPipelineDual == null || !_offscreenQuadPipelineDual.IsValid)
                return false;

            DrawQuadPosUvOffscreenDual(srcRgbTex, srcWTex, targetRgbTex, targetWTex, mvp, uvScale, uvOffset);
            return true;
        }

        /// <summary>
        /// Resetting the key as well as the pipeline makes the next composite rebuild the pipeline
        /// for whichever destination it gets.
        /// </summary>
        internal void DisposeOffscreenHdrComposite()
        {
            _offscreenHdrCompositePipeline?.Dispose();
            _offscreenHdrCompositePipeline = null;
            _offscreenHdrCompositeKey = default;
        }

        // =====================================================================
        // HDR/tone-mapped composite for the basic (non-MRT) path.
        // Samples the source render target's color texture, applies tone
        // mapping or an antialias-only resampling pass, and writes the result
        // into the destination render target.
        // =====================================================================
        public unsafe bool ApplyOffscreenHdrComposite(
            IRenderTarget source, IRenderTarget destination, Size size,
            int toneMode,
            float exposure,
            float emissiveGain,
            float highlightThreshold = 0.0f,
            bool antialias = false)
        {
            // Two passes can be requested: HDR tone mapping / exposure
            // conversion (toneMode 1/2) and antialias-only resampling
            // (toneMode 0 with antialias=true).
            bool hdrPass = toneMode == 1 || toneMode == 2;
            // Any toneMode other than 1 or 2 is a no-op unless antialias is requested. With
            // antialias, the mode is forced to 0, so a toneMode of 3 with antialias runs as an
            // antialias-only pass.
            if (!hdrPass)
            {
                if (!antialias) return false;
                toneMode = 0; // antialias-only pass
            }

            // Both ends must be Vulkan render targets, the source must have a Vulkan color
            // texture, the size must be positive and the destination must already own a render
            // pass; otherwise false is returned with nothing recorded.
            var src = source as VkRenderTarget;
            var dst = destination as VkRenderTarget;
            if (src == null || dst == null)
                return false;

            var srcTex = src.ColorTexture as VkTexture;
            if (srcTex == null)
                return false;

            if (size.Width <= 0 || size.Height <= 0)
                return false;

            if (dst.VkRenderPass.Handle == 0)
                return false;

            try
            {
                // Lazily build the composite pipeline for this destination's RT
                // shape (color format / depth attachment presence).
                var key = (dst.ColorFormat, dst.HasDepthAttachment);
                // The pipeline is bound to the destination's render pass shape, so it is rebuilt
                // only when the color format or depth presence changes. Switching between two
                // targets with different shapes rebuilds it on each switch.
                if (_offscreenHdrCompositePipeline == null ||
                    _offscreenHdrCompositeKey.Item1 != key.ColorFormat ||
                    _offscreenHdrCompositeKey.Item2 != key.HasDepthAttachment)
                {
                    // The replaced pipeline is passed to the context's deferred actions instead of
                    // being disposed here, so work recorded earlier can still use it.
                    var stalePipeline = _offscreenHdrCompositePipeline;
                    if (stalePipeline != null)
                        _ctx.DeferAction(stalePipeline.Dispose);
                    _offscreenHdrCompositePipeline = new VkFxaaPipeline(_ctx);
                    _offscreenHdrCompositePipeline.Create(dst.VkRenderPass);
                    _offscreenHdrCompositeKey = key;
                }
                if (!_offscreenHdrCompositePipeline.IsValid)
                    return false;

                // Commands are recorded into a dedicated buffer that EndDedicatedCommands
                // finishes. A handle of 0 means none could be started, and false is returned.
                Silk.NET.Vulkan.CommandBuffer cmd = _ctx.BeginDedicatedCommands("ApplyOffscreenHdrComposite");
                if (cmd.Handle == 0)
                    return false;

                // Source must be sampled by our fullscreen pass.
                if (srcTex.CurrentLayout != ImageLayout.ShaderReadOnlyOptimal)
                {
                    // The transition is recorded into this buffer, and the texture's tracked
                    // layout is updated at once so later code sees ShaderReadOnlyOptimal.
                    _ctx.TransitionImageLayoutInCmd(cmd, srcTex.VkImage, srcTex.CurrentLayout, ImageLayout.ShaderReadOnlyOptimal);
                    srcTex.CurrentLayout = ImageLayout.ShaderReadOnlyOptimal;
                }

                // Begin destination render pass.
                dst.PrepareForRenderingInCmd(cmd);
                dst.BeginRenderPass(cmd);

                // The viewport and scissor are clipped to the smaller of the requested size and
                // the destination size. A 1920x1080 request into a 1280x720 target writes
                // 1280x720.
                int writeW = Math.Min(size.Width, dst.Width);
                int writeH = Math.Min(size.Height, dst.Height);

                var viewport = new Viewport
                {
                    X = 0,
                    Y = 0,
                    Width = writeW,
                    Height = writeH,
                    MinDepth = 0.0f,
                    MaxDepth = 1.0f
                };
                _ctx.Api.CmdSetViewport(cmd, 0, 1, &viewport);

                var scissor = new Rect2D
                {
                    Offset = new Offset2D { X = 0, Y = 0 },
                    Extent = new Extent2D { Width = (uint)writeW, Height = (uint)writeH }
                };
                _ctx.Api.CmdSetScissor(cmd, 0, 1, &scissor);

                // Local contrast thresholds; effectively disabled without antialiasing.
                float fxaaLocalThresholdRelative = 0.166f;
                float fxaaLocalThresholdAbsolute = 0.0833f;
                // When antialias is off, both thresholds become 1e9 instead of the fixed values
                // above.
                float applyFxaaLocalThresholdRelative = antialias ? fxaaLocalThresholdRelative : 1.0e9f;
                float applyFxaaLocalThresholdAbsolute = antialias ? fxaaLocalThresholdAbsolute : 1.0e9f;

                // The used fraction of the source: a size of 800 on a 1024-wide source gives
                // 800/1024 = 0.78125. A size larger than the source is capped at 1, and a source
                // width of 0 falls back to 1.
                float sw = src.Width > 0 ? System.Math.Min(size.Width, (float)src.Width) / src.Width : 1f;
                float sh = src.Height > 0 ? System.Math.Min(size.Height, (float)src.Height) / src.Height : 1f;
                // The first two arguments are the source texel size, with Max(1, …) preventing
                // division by zero. The 0.75 value is sent only with antialias on, and the
                // pixel-skip flag applies only when antialias is also set.
                _offscreenHdrCompositePipeline.Draw(
                    cmd,
                    1.0f / System.Math.Max(1, src.Width),
                    1.0f / System.Math.Max(1, src.Height),
                    sw, sh, antialias ? 0.75f : 0f,
                    applyFxaaLocalThresholdRelative, applyFxaaLocalThresholdAbsolute,
                    srcTex.DebugId, srcTex.VkImageView, srcTex.VkSampler,
                    toneMode,
                    exposure,
                    emissiveGain,
                    0.9f,
                    highlightThreshold,
                    _colorGrading,
                    antialias && TorveRia.Common.Graphics.PixelFixtureFxaa.SkipPixels);

                // The render pass ends before the barrier, because pipeline barriers recorded here
                // are outside any render pass.
                dst.EndRenderPass(cmd);

                // Make the offscreen color target visible to subsequent reads.
                var barrier = new Silk.NET.Vulkan.MemoryBarrier
                {
                    SType = Silk.NET.Vulkan.StructureType.MemoryBarrier,
                    SrcAccessMask = Silk.NET.Vulkan.AccessFlags.ColorAttachmentWriteBit,
                    DstAccessMask = Silk.NET.Vulkan.AccessFlags.ShaderReadBit | Silk.NET.Vulkan.AccessFlags.TransferReadBit
                };
                // A global memory barrier rather than an image barrier: the destination's layout
                // is left to its render pass, and only the ordering of access is set here.
                _ctx.Api.CmdPipelineBarrier(
                    cmd,
                    Silk.NET.Vulkan.PipelineStageFlags.ColorAttachmentOutputBit,
                    Silk.NET.Vulkan.PipelineStageFlags.FragmentShaderBit |
                    Silk.NET.Vulkan.PipelineStageFlags.TransferBit,
                    0,
                    1, &barrier,
                    0, null,
                    0, null);

                // True is returned once recording is handed off; an exception at any step is
                // logged and reported as false.
                _ctx.EndDedicatedCommands(cmd, "ApplyOffscreenHdrComposite");
                return true;
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "VkRSM.ApplyOffscreenHdrComposite failed");
                return false;
            }
        }

        /// <summary>
        /// The line pipeline is built against the single-target quad render pass, so lines are
        /// drawn over existing target content like quads. It is created once, on the first call.
        /// </summary>
        private void EnsureOffscreenLinePipeline()
        {
            EnsureOffscreenQuadInitialized();
            if (_offscreenLinePipeline == null)
            {
                _offscreenLinePipeline = new VkLinePipeline(_ctx);
                _offscreenLinePipeline.Create(_offscreenQuadRenderPass, false);
            }
        }
    }
}
