/*
 * Records draw calls into the frame that is currently active and moves rendering between the
 * swapchain and offscreen render targets. Draw entry points check that a frame, command buffer and
 * render pass are active. They then resolve a texture when they need one, create the shared
 * VkSceneRenderer on first use and hand it the active command buffer, render pass and viewport.
 * Inline capture ends the swapchain pass inside the same command buffer, renders into a target,
 * then resumes with the load render pass using the saved extent and viewport. Full scene capture
 * pushes the frame state, records into a dedicated command buffer and pops the state again. Begin
 * and End calls must alternate, and most failures are logged rather than thrown.
 */
using System;
using TorveRia.Common.Interfaces.Graphics;
using ValdeZa.Vulkan;
using NLog;
using OpenTK.Mathematics;
using Silk.NET.Vulkan;

namespace ValdeZa.Vulkan.VkBackend;

public sealed unsafe partial class VkRenderStateManager : IRenderStateManager
{
    /// <summary>
    /// Drops cached native meshes by their content stamps. An empty span returns before the cache
    /// is touched, and any exception from the cache is logged and swallowed, so callers never see a
    /// failure.
    /// </summary>
    public void ReleaseNativeMeshes(ReadOnlySpan<long> contentStamps)
    {
        if (contentStamps.Length == 0)
            return;
        try
        {
            _ctx.SceneMeshCache.Release(contentStamps);
        }
        catch (Exception ex) { Logger.Error(ex, "VkRSM.ReleaseNativeMeshes failed"); }
    }

    /// <summary>
    /// Asks the scene mesh cache to release everything, passing the reason through unchanged;
    /// errors are logged only.
    /// </summary>
    public void ReleaseSceneGeometry(string reason)
    {
        try
        {
            _ctx.SceneMeshCache.RequestReleaseAll(reason);
        }
        catch (Exception ex) { Logger.Error(ex, "VkRSM.ReleaseSceneGeometry failed"); }
    }

    /// <summary>
    /// Clears the color attachments of the given render target in the given command buffer.
    /// Each attachment is transitioned → cleared → transitioned to ColorAttachmentOptimal.
    /// </summary>
    private void ApplyPendingClear(CommandBuffer cmd, VkRenderTarget rt)
    {
        // The clear color comes from the stored _clearR/G/B/A fields. The subresource range covers
        // only mip 0 and layer 0, so any other mips or layers of the attachment keep their
        // contents.
        var clearColor = new ClearColorValue(_clearR, _clearG, _clearB, _clearA);
        var range = new ImageSubresourceRange
        {
            AspectMask = ImageAspectFlags.ColorBit,
            BaseMipLevel = 0,
            LevelCount = 1,
            BaseArrayLayer = 0,
            LayerCount = 1
        };

        // Transition color attachment to TransferDst → clear → ColorAttachmentOptimal
        var colorTex = rt.GetColorTexture(0);
        // Attachment 0 may be absent, in which case nothing is recorded for it. The first
        // transition uses the texture's tracked CurrentLayout as its source, so that field must
        // match the real image layout.
        if (colorTex != null)
        {
            _ctx.TransitionImageLayoutInCmd(cmd, colorTex.VkImage, colorTex.CurrentLayout, ImageLayout.TransferDstOptimal);
            _ctx.Api.CmdClearColorImage(cmd, colorTex.VkImage, ImageLayout.TransferDstOptimal, &clearColor, 1, &range);
            _ctx.TransitionImageLayoutInCmd(cmd, colorTex.VkImage, ImageLayout.TransferDstOptimal, ImageLayout.ColorAttachmentOptimal);
            // Records the new layout on the texture so the next transition on this image starts
            // from ColorAttachmentOptimal instead of a stale value.
            colorTex.CurrentLayout = ImageLayout.ColorAttachmentOptimal;
        }

        // Second color attachment is cleared to transparent black with full alpha.
        var alphaTex = rt.GetColorTexture(1);
        if (alphaTex != null)
        {
            var alphaClear = new ClearColorValue(0f, 0f, 0f, 1f);
            _ctx.TransitionImageLayoutInCmd(cmd, alphaTex.VkImage, alphaTex.CurrentLayout, ImageLayout.TransferDstOptimal);
            _ctx.Api.CmdClearColorImage(cmd, alphaTex.VkImage, ImageLayout.TransferDstOptimal, &alphaClear, 1, &range);
            _ctx.TransitionImageLayoutInCmd(cmd, alphaTex.VkImage, ImageLayout.TransferDstOptimal, ImageLayout.ColorAttachmentOptimal);
            alphaTex.CurrentLayout = ImageLayout.ColorAttachmentOptimal;
        }

        // Depth is intentionally NOT cleared here.
    }

    /// <summary>
    /// Closes the active offscreen render pass and ends its deferred command buffer.
    /// </summary>
    private void FlushOffscreenRenderPass()
    {
        // Returns at once when no offscreen pass is open, so a second call records nothing.
        if (!_offscreenRenderPassActive)
            return;
        // A null _currentOffscreenRT skips EndRenderPass, but the deferred command buffer is still
        // ended.
        _currentOffscreenRT?.EndRenderPass(_offscreenCmd);
        _ctx.EndDedicatedCommands(_offscreenCmd, "FlushOffscreenRenderPass");
        // Resetting the handle and the flag together makes the next flush return early instead of
        // ending the same command buffer twice.
        _offscreenCmd = default;
        _offscreenRenderPassActive = false;
    }
    public void RenderNativeTexturedMesh(IntPtr vertices, int vertexCount, IntPtr indices, int indexCount, ref Matrix4 mvp, ref Matrix4 model,
        Vector3 lightPos, Vector3 kd, Vector3 lightMultiply, bool illumination, int textureId, bool emitBloom = false,
        float opacity = 1f, bool doubleSided = false, long contentStamp = 0, float uvOffsetX = 0f, float uvOffsetY = 0f,
        float illumStrength = 1f, float uvTileX = 1f, float uvTileY = 1f, MeshGlassParams glass = default, MeshIndexRange range = default)
    {
        // This guard recurs on every draw entry point: without an active frame, a live command
        // buffer and a render pass, the draw is silently dropped and nothing is logged.
        if (!_hasActiveFrame || _activeCmd.Handle == 0 || _activeRenderPass.Handle == 0)
            return;

        try
        {
            // A null graphics device or an unknown texture id both yield null, and the mesh is
            // then drawn untextured. The UV offset and tiling arguments are not forwarded on that
            // path.
            var tex = _graphicsDevice?.ResolveTexture(textureId);
            if (tex == null)
            {
                // Fallback to untextured
                RenderNativeMesh(vertices, vertexCount, indices, indexCount, ref mvp, ref model,
                    lightPos, kd, lightMultiply, illumination, emitBloom, doubleSided, contentStamp, illumStrength, opacity, glass, range);
                return;
            }

            // The scene renderer is created lazily by whichever draw first needs it and is shared
            // by all later draws.
            _sceneRenderer ??= new VkSceneRenderer(_ctx);
            // glass is passed by ref, so the value handed to RenderTexturedMesh is whatever it
            // holds after ResolveMaterialMaps returns.
            var materialMaps = ResolveMaterialMaps(ref glass);
            // Motion is noted only after the draw has been recorded, so a throwing draw skips it.
            // The opacity cutoff is 0.999, so 0.9995 counts as opaque while 0.99 does not, and
            // NotesObjectMotion(range) must also agree.
            _sceneRenderer.RenderTexturedMesh(_activeCmd, _activeRenderPass, _viewport,
                vertices, vertexCount, indices, indexCount, ref mvp, ref model,
                lightPos, kd, lightMultiply, illumination, tex.DebugId, tex.VkImageView, tex.VkSampler, emitBloom, _wireframe, opacity, doubleSided, contentStamp,
                uvOffsetX, uvOffsetY, illumStrength, uvTileX, uvTileY, glass, materialMaps, range);

            // Only opaque meshes feed object motion tracking.
            if (opacity >= 0.999f && NotesObjectMotion(range))
                NoteObjectMotion(vertices, vertexCount, indices, indexCount, ref mvp, ref model, contentStamp);
        }
        catch (Exception ex) { Logger.Error(ex, "VkRSM.RenderNativeTexturedMesh failed"); }
    }

    /// <summary>
    /// Unlike the textured mesh path, a missing texture here has no fallback and the draw is simply
    /// skipped. The brightness threshold always comes from LightMeshBrightnessThreshold.
    /// </summary>
    public void RenderNativeLightMesh(int textureId, IntPtr vertices, int vertexCount, IntPtr indices, int indexCount, ref Matrix4 mvp, Vector3 addColor = default, bool flatColor = false)
    {
        if (!_hasActiveFrame || _activeCmd.Handle == 0 || _activeRenderPass.Handle == 0)
            return;

        try
        {
            var tex = _graphicsDevice?.ResolveTexture(textureId);
            if (tex == null) return;

            _sceneRenderer ??= new VkSceneRenderer(_ctx);
            _sceneRenderer.RenderLightMesh(_activeCmd, _activeRenderPass, _viewport,
                vertices, vertexCount, indices, indexCount, ref mvp,
                tex.DebugId, tex.VkImageView, tex.VkSampler, addColor, LightMeshBrightnessThreshold, flatColor);
        }
        catch (Exception ex) { Logger.Error(ex, "VkRSM.RenderNativeLightMesh failed"); }
    }

    public void RenderNativeLightMeshInstanced(int textureId, IntPtr instances, int instanceCount,
        long contentHash, ref Matrix4 mvp, Vector3 addColor = default, int slot = 0, bool flatColor = false,
        int pointCount = 0)
    {
        if (!_hasActiveFrame || _activeCmd.Handle == 0 || _activeRenderPass.Handle == 0)
            return;

        try
        {
            var tex = _graphicsDevice?.ResolveTexture(textureId);
            if (tex == null) return;

            // Order matters below: pointCount is zeroed first for non-zero slots and flat colors,
            // and the tracer check then sees that adjusted value.
            _sceneRenderer ??= new VkSceneRenderer(_ctx);
            // Only the plain camera-facing fixture body (slot 0, not flat) pixelises and
            // strip-merges.
            if (slot != 0 || flatColor) pointCount = 0;

            // Only the plain, non-pixelised fixture body feeds the scene ray tracer.
            if (slot == 0 && !flatColor && !FixtureRayTracingFeedSuspended && pointCount <= 0)
            {
                // Example: slot 0, not flat, pointCount 8 is drawn pixelised and is not fed to the
                // tracer, while slot 1 with pointCount 8 has its count forced to 0 and is still
                // not fed. A tracer failure is logged on its own so the draw below still happens.
                try { _ctx.SceneRayTracing?.SetFixtureInstances(instances, instanceCount, contentHash, tex); }
                catch (Exception exRt) { Logger.Error(exRt, "VkRSM.RenderNativeLightMeshInstanced: SetFixtureInstances failed"); }
            }

            // The strip merge factor is only non-zero for the plain slot-0, non-flat body, which
            // matches the pixelisation rule above.
            _sceneRenderer.RenderLightMeshInstanced(_activeCmd, _activeRenderPass, _viewport,
                instances, instanceCount, contentHash, ref mvp,
                tex.DebugId, tex.VkImageView, tex.VkSampler, addColor, LightMeshBrightnessThreshold, slot, flatColor,
                MinLightPixelScreenSize, MinLightPixelBrightness, DistantFixtureFadeGrow,
                FixtureBaseColor, DistantPixelGrowthExponent,
                pixelStripMergeFactor: (slot == 0 && !flatColor) ? PixelStripMergeFactor : 0f,
                pointCount: pointCount, ignoreFocalLength: PixelsIgnoreFocalLength,
                pointsTransparent: PixelPointsTransparent);
        }
        catch (Exception ex) { Logger.Error(ex, "VkRSM.RenderNativeLightMeshInstanced failed"); }
    }

    /// <summary>
    /// Does not create the renderer: if no earlier light mesh draw created it, this returns without
    /// drawing.
    /// </summary>
    public void RenderNativeLightMeshCached(ref Matrix4 mvp, Vector3 addColor = default)
    {
        if (!_hasActiveFrame || _activeCmd.Handle == 0 || _activeRenderPass.Handle == 0)
            return;

        try
        {
            if (_sceneRenderer == null) return;
            _sceneRenderer.RenderLightMeshCached(_activeCmd, _activeRenderPass, _viewport,
                ref mvp, addColor, LightMeshBrightnessThreshold);
        }
        catch (Exception ex) { Logger.Error(ex, "VkRSM.RenderNativeLightMeshCached failed"); }
    }

    /// <summary>
    /// textureId defaults to 0 and is resolved like any other id; if it does not resolve, the beam
    /// is skipped.
    /// </summary>
    public void RenderNativeBeam(IntPtr vertices, int vertexCount, IntPtr indices, int indexCount,
        ref Matrix4 mvp, int textureId = 0, Vector2 beamUV = default, Vector3 addColor = default, bool flatMask = false, float placeholderAlpha = 0f,
        float fogGain = 1f, Vector3 tintMinusOne = default)
    {
        if (!_hasActiveFrame || _activeCmd.Handle == 0 || _activeRenderPass.Handle == 0)
            return;

        try
        {
            var tex = _graphicsDevice?.ResolveTexture(textureId);
            if (tex == null) return;
            _sceneRenderer ??= new VkSceneRenderer(_ctx);
            _sceneRenderer.RenderBeam(_activeCmd, _activeRenderPass, _viewport,
                vertices, vertexCount, indices, indexCount, ref mvp,
                tex.DebugId, tex.VkImageView, tex.VkSampler, beamUV, addColor, flatMask, placeholderAlpha,
                fogGain, tintMinusOne);
        }
        catch (Exception ex) { Logger.Error(ex, "VkRSM.RenderNativeBeam failed"); }
    }

    /// <summary>
    /// Has no active-frame guard and no try block, so it does nothing before the renderer exists
    /// and otherwise lets exceptions propagate.
    /// </summary>
    public void BeginBeamFrame()
    {
        _sceneRenderer?.BeginBeamFrame();
    }

    /// <summary>
    /// A non-positive instance count returns before any texture lookup or renderer creation.
    /// </summary>
    public void RenderNativeBeamInstanced(IntPtr instances, int instanceCount, int textureId, bool flatMask = false)
    {
        if (!_hasActiveFrame || _activeCmd.Handle == 0 || _activeRenderPass.Handle == 0)
            return;
        if (instanceCount <= 0) return;

        try
        {
            var tex = _graphicsDevice?.ResolveTexture(textureId);
            if (tex == null) return;
            _sceneRenderer ??= new VkSceneRenderer(_ctx);
            _sceneRenderer.RenderBeamInstanced(_activeCmd, _activeRenderPass, _viewport,
                instances, instanceCount,
                tex.VkImageView, tex.VkSampler, flatMask);
        }
        catch (Exception ex) { Logger.Error(ex, "VkRSM.RenderNativeBeamInstanced failed"); }
    }

    /// <summary>
    /// Needs no texture; the billboards are drawn with the given view-projection matrix, half size,
    /// arm thickness and color.
    /// </summary>
    public void RenderParticleBillboards(IntPtr instances, int instanceCount,
        Matrix4 viewProj, float pixelHalfSize, float armThin, Vector4 color)
    {
        if (!_hasActiveFrame || _activeCmd.Handle == 0 || _activeRenderPass.Handle == 0)
            return;
        if (instanceCount <= 0) return;
        try
        {
            _sceneRenderer ??= new VkSceneRenderer(_ctx);
            _sceneRenderer.RenderParticleBillboards(_activeCmd, _activeRenderPass, _viewport,
                instances, instanceCount, viewProj, pixelHalfSize, armThin, color);
        }
        catch (Exception ex) { Logger.Error(ex, "VkRSM.RenderParticleBillboards failed"); }
    }

    /// <summary>
    /// Opens a beam batch bound to the resolved texture. An unresolved texture skips the batch, and
    /// draws recorded before EndBeamBatch are then not inside one.
    /// </summary>
    public void BeginBeamBatch(int textureId = 0)
    {
        if (!_hasActiveFrame || _activeCmd.Handle == 0 || _activeRenderPass.Handle == 0)
            return;
        try
        {
            var tex = _graphicsDevice?.ResolveTexture(textureId);
            if (tex == null) return;
            _sceneRenderer ??= new VkSceneRenderer(_ctx);
            _sceneRenderer.BeginBeamBatch(_activeCmd, _activeRenderPass, _viewport, tex.DebugId, tex.VkImageView, tex.VkSampler);
        }
        catch (Exception ex) { Logger.Error(ex, "VkRSM.BeginBeamBatch failed"); }
    }

    /// <summary>
    /// Has no frame guard, so it still reaches the renderer after the frame has ended, and does
    /// nothing while the renderer is null.
    /// </summary>
    public void EndBeamBatch()
    {
        try { _sceneRenderer?.EndBeamBatch(); }
        catch (Exception ex) { Logger.Error(ex, "VkRSM.EndBeamBatch failed"); }
    }

    /// <summary>
    /// Like BeginBeamFrame, it does nothing until some draw has created the renderer.
    /// </summary>
    public void BeginLightMeshFrame()
    {
        _sceneRenderer?.BeginLightMeshFrame();
    }

    /// <summary>
    /// No texture is involved: default image view and sampler handles are passed. Motion noting
    /// runs only when both flatMask is false and trackMotion is true.
    /// </summary>
    public void RenderNativeMeshInstanced(IntPtr vertices, int vertexCount, IntPtr indices, int indexCount,
        IntPtr instances, int instanceCount,
        Vector3 lightPos, Vector3 kd, Vector3 lightMultiply, bool illumination,
        bool emitBloom = false, bool flatMask = false, bool trackMotion = true, bool objectGlow = false)
    {
        if (!_hasActiveFrame || _activeCmd.Handle == 0 || _activeRenderPass.Handle == 0)
            return;
        if (instanceCount <= 0) return;

        try
        {
            _sceneRenderer ??= new VkSceneRenderer(_ctx);
            _sceneRenderer.RenderMeshInstanced(_activeCmd, _activeRenderPass, _viewport,
                vertices, vertexCount, indices, indexCount,
                instances, instanceCount,
                lightPos, kd, lightMultiply, illumination, emitBloom, default(Silk.NET.Vulkan.ImageView),
                default(Silk.NET.Vulkan.Sampler), flatMask: flatMask, objectGlow: objectGlow);

            // The bloom-mask pass (flatMask) re-draws already-noted geometry and is not tracked.
            if (!flatMask && trackMotion)
                NoteObjectMotionInstanced(vertices, vertexCount, 44,
                    indices, indexCount, instances, instanceCount);
        }
        catch (Exception ex) { Logger.Error(ex, "VkRSM.RenderNativeMeshInstanced failed"); }
    }

    /// <summary>
    /// Pairs with EndSceneMeshBatch; the begin needs an active frame, while the end below does not.
    /// </summary>
    public void BeginSceneMeshBatch()
    {
        if (!_hasActiveFrame || _activeCmd.Handle == 0 || _activeRenderPass.Handle == 0)
            return;
        try
        {
            _sceneRenderer ??= new VkSceneRenderer(_ctx);
            _sceneRenderer.BeginSceneMeshBatch(_activeCmd, _activeRenderPass, _viewport);
        }
        catch (Exception ex) { Logger.Error(ex, "VkRSM.BeginSceneMeshBatch failed"); }
    }

    public void EndSceneMeshBatch()
    {
        try { _sceneRenderer?.EndSceneMeshBatch(); }
        catch (Exception ex) { Logger.Error(ex, "VkRSM.EndSceneMeshBatch failed"); }
    }

    /// <summary>
    /// Does nothing until the renderer exists; it has no frame guard and no try block.
    /// </summary>
    public void BeginSceneMeshFrame()
    {
        _sceneRenderer?.BeginSceneMeshFrame();
    }

    /// <summary>
    /// A fresh inline capture: depth is never continued, and the color attachment is optionally
    /// cleared.
    /// </summary>
    public bool BeginInlineOffscreenCapture(IRenderTarget target, System.Drawing.Size viewportSize,
        bool clearToTransparentBlack = false)
        => BeginInlineOffscreenCaptureCore(target, viewportSize, clearToTransparentBlack, continueDepth: false);

    /// <summary>
    /// Fails without touching any state unless the target is a VkRenderTarget with a depth
    /// attachment.
    /// </summary>
    public bool BeginInlineOffscreenCaptureContinue(IRenderTarget target, System.Drawing.Size viewportSize)
        => target is VkRenderTarget vrt && vrt.HasDepthAttachment
           && BeginInlineOffscreenCaptureCore(target, viewportSize, clearToTransparentBlack: false, continueDepth: true);

    /// <summary>
    /// All checks come before any state change. The load render pass and framebuffer must exist
    /// because EndInlineOffscreenCaptureCore resumes the swapchain pass with them.
    /// </summary>
    private bool BeginInlineOffscreenCaptureCore(IRenderTarget target, System.Drawing.Size viewportSize,
        bool clearToTransparentBlack, bool continueDepth)
    {
        if (target is not VkRenderTarget rt) return false;
        if (!_hasActiveFrame || _activeCmd.Handle == 0) return false;
        if (_activeLoadRenderPass.Handle == 0 || _activeFramebuffer.Handle == 0) return false;

        // Only one level of saved state exists, so Begin and End must alternate: a second Begin
        // would save the offscreen values over the swapchain ones.
        _inlineOffscreenTarget = rt;
        _inlineSavedViewport = _viewport;
        _inlineSavedExtent = _activeExtent;
        _inlineSavedRenderPass = _activeRenderPass;

        // Ends the swapchain pass inside the same command buffer, so the capture is recorded in
        // order with the scene draws around it.
        _ctx.Api.CmdEndRenderPass(_activeCmd);
        _ctx.NotifyRenderPassEnd(_activeCmd);
        _ctx.InsertDiagRenderPassBarrier(_activeCmd, "Scene.SwapToOffscreen");
        // The target is prepared before either begin call. If BeginRenderPassContinue returns
        // false, the regular BeginRenderPass is used instead.
        rt.PrepareForRenderingInCmd(_activeCmd);
        // Fall back to a regular render pass when depth is not continued or cannot be.
        if (!continueDepth || !rt.BeginRenderPassContinue(_activeCmd))
            rt.BeginRenderPass(_activeCmd);
        // The clear runs inside the pass and covers the full render target size, not the viewport,
        // for color attachment 0 only, to all zeros.
        if (clearToTransparentBlack)
        {
            var clearAttachment = new ClearAttachment
            {
                AspectMask = ImageAspectFlags.ColorBit,
                ColorAttachment = 0,
                ClearValue = new ClearValue { Color = new ClearColorValue(0f, 0f, 0f, 0f) }
            };
            var clearRect = new ClearRect
            {
                Rect = new Rect2D
                {
                    Offset = new Offset2D(0, 0),
                    Extent = new Extent2D((uint)rt.Width, (uint)rt.Height)
                },
                BaseArrayLayer = 0,
                LayerCount = 1
            };
            _ctx.Api.CmdClearAttachments(_activeCmd, 1, &clearAttachment, 1, &clearRect);
        }

        // The active extent and viewport now follow viewportSize, which can differ from the
        // target's own size. _activeFramebuffer and _activeLoadRenderPass stay untouched so the
        // resume targets the swapchain.
        _activeExtent = new Extent2D((uint)viewportSize.Width, (uint)viewportSize.Height);
        _activeRenderPass = rt.VkRenderPass;
        _viewport = new[] { 0, 0, viewportSize.Width, viewportSize.Height };
        // Pipelines are switched for the target here and switched back by SwapOutHdrPipelines in
        // the end call.
        SwapInHdrPipelines(rt);
        return true;
    }

    public void EndInlineOffscreenCapture()
        => EndInlineOffscreenCaptureCore(snapshotTemporalDepth: false);

    public bool EndInlineOffscreenCaptureWithTemporalDepth()
        => EndInlineOffscreenCaptureCore(snapshotTemporalDepth: true);

    /// <summary>
    /// Returns false when no inline capture is open. Otherwise it returns whether a temporal depth
    /// snapshot was recorded. Each snapshot is recorded after the offscreen pass ends and before
    /// the swapchain pass resumes.
    /// </summary>
    private bool EndInlineOffscreenCaptureCore(bool snapshotTemporalDepth)
    {
        if (_inlineOffscreenTarget == null) return false;

        // Close the mask render pass; the scene then resumes with LoadOp.Load.
        _inlineOffscreenTarget.EndRenderPass(_activeCmd);
        // The && short-circuits, so RecordTemporalDepthSnapshot is called only when the caller
        // asked for it.
        bool temporalDepthSnapshot = snapshotTemporalDepth
            && RecordTemporalDepthSnapshot(_inlineOffscreenTarget);
        // These snapshots always run, regardless of snapshotTemporalDepth, and are recorded
        // outside any render pass.
        RecordScreenAoSnapshot(_inlineOffscreenTarget);
        RecordScreenColorRetake(_inlineOffscreenTarget);
        RecordSceneHiZ(_inlineOffscreenTarget);
        RecordSceneLuminanceMeasure(_inlineOffscreenTarget);

        // Make the mask's color writes visible to the scene draws that sample it afterwards.
        var maskToSceneSample = new MemoryBarrier
        {
            SType = StructureType.MemoryBarrier,
            SrcAccessMask = AccessFlags.ColorAttachmentWriteBit,
            DstAccessMask = AccessFlags.ShaderReadBit,
        };
        // The barrier is global (no image barrier), from color attachment output to fragment
        // shader reads.
        _ctx.Api.CmdPipelineBarrier(_activeCmd,
            PipelineStageFlags.ColorAttachmentOutputBit,
            PipelineStageFlags.FragmentShaderBit,
            0, 1, &maskToSceneSample, 0, null, 0, null);

        // ResumeSwapchainRenderPass restores _activeExtent and _viewport itself; only the render
        // pass handle needs restoring after it.
        ResumeSwapchainRenderPass(_inlineSavedExtent, _inlineSavedViewport);
        SwapOutHdrPipelines();
        _activeRenderPass = _inlineSavedRenderPass;
        // Clearing the target makes a repeated end return false and lets FlushSceneBloom run
        // again.
        _inlineOffscreenTarget = null;
        return temporalDepthSnapshot;
    }

    /// <summary>
    /// viewport holds x, y, width, height; for {0, 0, 1920, 1080} both viewport and scissor become
    /// 1920x1080 at the origin. The load render pass is begun with no clear values so existing
    /// contents are kept.
    /// </summary>
    private void ResumeSwapchainRenderPass(Extent2D extent, int[] viewport)
    {
        var rpInfoLoad = new RenderPassBeginInfo
        {
            SType = StructureType.RenderPassBeginInfo,
            RenderPass = _activeLoadRenderPass,
            Framebuffer = _activeFramebuffer,
            RenderArea = new Rect2D { Offset = new Offset2D(0, 0), Extent = extent },
            ClearValueCount = 0,
            PClearValues = null
        };

        _ctx.NotifyRenderPassBegin(_activeCmd);
        _ctx.Api.CmdBeginRenderPass(_activeCmd, &rpInfoLoad, SubpassContents.Inline);

        var resumeViewport = new Silk.NET.Vulkan.Viewport
        {
            X = viewport[0], Y = viewport[1],
            Width = viewport[2], Height = viewport[3],
            MinDepth = 0f, MaxDepth = 1f
        };
        _ctx.Api.CmdSetViewport(_activeCmd, 0, 1, &resumeViewport);

        var resumeScissor = new Rect2D
        {
            Offset = new Offset2D(viewport[0], viewport[1]),
            Extent = new Extent2D((uint)viewport[2], (uint)viewport[3])
        };
        _ctx.Api.CmdSetScissor(_activeCmd, 0, 1, &resumeScissor);

        _activeExtent = extent;
        _viewport = viewport;
    }

    /// <summary>
    /// Returns false without recording anything when there is no frame, no load pass or
    /// framebuffer, an open inline capture, no frame key, or no pending bloom. Once it passes these
    /// checks, the pass is always resumed, whether or not bloom was applied.
    /// </summary>
    public bool FlushSceneBloom()
    {
        if (!_hasActiveFrame || _activeCmd.Handle == 0) return false;
        if (_activeLoadRenderPass.Handle == 0 || _activeFramebuffer.Handle == 0) return false;
        // While an inline mask capture runs, the active render target is the offscreen one.
        if (_inlineOffscreenTarget != null) return false;

        var swapchainManager = _ctx.SwapchainManager;
        var frameKey = swapchainManager?.ActiveFrameKey;
        if (frameKey == null) return false;
        if (!swapchainManager!.BloomPendingForActiveFrame) return false;

        // Resume writes these values back, so they must be read before anything changes them.
        var scExtent = _activeExtent;   // capture before closing pass
        var scVp = _viewport;
        _ctx.Api.CmdEndRenderPass(_activeCmd);
        _ctx.NotifyRenderPassEnd(_activeCmd);
        _ctx.InsertDiagRenderPassBarrier(_activeCmd, "Scene.BloomFlush");

        // The post-bloom barrier is recorded only when bloom was actually applied; the return
        // value reports the same thing.
        var applied = swapchainManager.RecordBloomForActiveFrame();
        if (applied)
        {
            // Make the bloom composite's color writes visible to the color-attachment
            // reads and writes recorded after the flush.
            var postBloomScene = new MemoryBarrier
            {
                SType = StructureType.MemoryBarrier,
                SrcAccessMask = AccessFlags.ColorAttachmentWriteBit,
                DstAccessMask = AccessFlags.ColorAttachmentReadBit | AccessFlags.ColorAttachmentWriteBit
            };
            _ctx.Api.CmdPipelineBarrier(
                _activeCmd,
                PipelineStageFlags.ColorAttachmentOutputBit,
                PipelineStageFlags.ColorAttachmentOutputBit,
                0,
                1, &postBloomScene,
                0, null,
                0, null);
        }

        ResumeSwapchainRenderPass(scExtent, scVp);
        return applied;
    }

    /// <summary>
    /// Settings are stored against the active frame key; with no active key they are dropped.
    /// </summary>
    public void SetBloomSettings(in BloomSettings settings)
    {
        var swapchainManager = _ctx.SwapchainManager;
        var frameKey = swapchainManager.ActiveFrameKey;
        if (frameKey != null)
            swapchainManager.SetBloomForKey(frameKey, in settings);
    }

    /// <summary>
    /// Runs in its own dedicated command buffer, separate from the frame's. An inactive setting, a
    /// non-Vulkan target or texture, or a zero size returns before anything is recorded.
    /// </summary>
    public void ApplyOffscreenBloom(IRenderTarget target, System.Drawing.Size viewportSize, in BloomSettings settings)
    {
        if (!settings.IsActive)
            return;
        if (target is not VkRenderTarget offRT)
            return;
        if (offRT.ColorTexture is not VkTexture colorTex)
            return;
        if (offRT.Width <= 0 || offRT.Height <= 0)
            return;

        try
        {
            // The bloom pipeline is created once and reused for all later offscreen bloom calls.
            if (_offscreenBloomPipeline == null)
                _offscreenBloomPipeline = new VkBloomPipeline(_ctx) { StatsSmoothing = false };

            // Example: a 1920x1080 viewport on a 1280x720 target gives a 1280x720 extent.
            var colorFormat = VkEnumMapping.ToVkFormat(colorTex.Format);
            // Clamp to RT size (RT may be smaller than the emit-time viewport
            // dims captured in the BloomSettings snapshot).
            var extent = new Extent2D(
                (uint)Math.Min(viewportSize.Width, offRT.Width),
                (uint)Math.Min(viewportSize.Height, offRT.Height));

            _offscreenBloomPipeline.EnsureResources(colorFormat, extent.Width, extent.Height,
                settings.SafeResolutionDivider);
            // If resources could not be made valid, nothing is recorded and the texture layout is
            // left unchanged.
            if (!_offscreenBloomPipeline.IsValid)
                return;

            // A zero handle means no command buffer was obtained, so the method returns before
            // recording.
            var cmd = _ctx.BeginDedicatedCommands("ApplyOffscreenBloom");
            if (cmd.Handle == 0) return;

            // The texture's tracked layout is the source layout for the bloom pass; afterwards the
            // layout is recorded as ShaderReadOnlyOptimal.
            var tempFb = _offscreenBloomPipeline.RecordBloomOffscreen(cmd,
                colorTex.VkImage, colorTex.VkImageView,
                extent, in settings, colorTex.CurrentLayout);

            _ctx.EndDedicatedCommands(cmd, "ApplyOffscreenBloom");
            colorTex.CurrentLayout = ImageLayout.ShaderReadOnlyOptimal;

            // Destroy the temp FB only after the bloom commands have been ended.
            if (tempFb.Handle != 0)
                _ctx.Api.DestroyFramebuffer(_ctx.Device, tempFb, null);
        }
        catch (Exception ex) { Logger.Error(ex, "VkRSM.ApplyOffscreenBloom failed"); }
    }

    /// <summary>
    /// The default overload waits for heavy pipelines, that is, a blocking capture.
    /// </summary>
    public bool BeginOffscreenSceneCapture(IRenderTarget target, System.Drawing.Size viewportSize)
        => BeginOffscreenSceneCapture(target, viewportSize, waitForHeavyPipelines: true);

    /// <summary>
    /// Full capture replaces the active frame state until EndOffscreenSceneCapture. If no command
    /// buffer is obtained, the pushed state is popped and false is returned.
    /// </summary>
    public bool BeginOffscreenSceneCapture(IRenderTarget target, System.Drawing.Size viewportSize,
        bool waitForHeavyPipelines)
    {
        if (target is not VkRenderTarget rt) return false;

        // Enter full capture mode
        PushActiveFrame();

        var cmd = _ctx.BeginDedicatedCommands("BeginOffscreenSceneCapture");
        if (cmd.Handle == 0) { PopActiveFrame(); return false; }
        _sceneCaptureCmd = cmd;
        _sceneCaptureRT = rt;
        // BeginRetiredCapture is paired with EndRetiredCapture in the end call.
        _sceneRenderer?.BeginRetiredCapture();
        // The flag is kept so that the end call only ends blocking mode if this call started it.
        _sceneCaptureBlocking = waitForHeavyPipelines;
        if (_sceneCaptureBlocking)
            _ctx.BeginBlockingSceneCapture();

        // Transition RT color + depth to ColorAttachment + DepthStencilAttachment
        rt.PrepareForRenderingInCmd(cmd);

        // Begin render pass (with depth clear on the standalone RT)
        rt.BeginRenderPass(cmd);

        // Override active state to render into the standalone RT instead of swapchain
        _activeCmd = cmd;
        _activeExtent = new Extent2D((uint)viewportSize.Width, (uint)viewportSize.Height);
        _activeRenderPass = rt.VkRenderPass;
        // With the framebuffer and load pass cleared, inline capture and FlushSceneBloom both
        // refuse to run during a full capture, because they require non-zero handles.
        _activeFramebuffer = default;
        _activeLoadRenderPass = default;

        _frameOwnership.Begin();
        ActiveInstance = this;
        _viewport = new[] { 0, 0, viewportSize.Width, viewportSize.Height };

        try
        {
            // The fixture pipeline is built against the target's render pass. If creation throws,
            // it is logged, the capture still succeeds, and _fixtureQuadPipeline keeps its
            // previous value.
            _sceneCaptureFixturePipeline = new VkFixtureQuadPipeline(_ctx);
            _sceneCaptureFixturePipeline.Create(rt.VkRenderPass);
            _fixtureQuadPipeline = _sceneCaptureFixturePipeline;
        }
        catch (Exception ex)
        {
            Logger.Error(ex, "BeginOffscreenSceneCapture: fixture quad pipeline failed");
            _sceneCaptureFixturePipeline?.Dispose();
            _sceneCaptureFixturePipeline = null;
        }

        SwapInHdrPipelines(rt);

        return true;
    }

    /// <summary>
    /// Does nothing without an open capture. The order is: end the pass, snapshot, barrier, end the
    /// command buffer, then restore state.
    /// </summary>
    public void EndOffscreenSceneCapture()
    {
        if (_sceneCaptureRT == null) return;

        // End render pass → color + depth become ShaderReadOnly
        _sceneCaptureRT.EndRenderPass(_sceneCaptureCmd);

        // The snapshot is recorded into the capture command buffer after the pass ends but before
        // the visibility barrier.
        RecordCaptureScreenSnapshot(_sceneCaptureRT, _sceneCaptureCmd);

        var captureToRead = new MemoryBarrier
        {
            SType = StructureType.MemoryBarrier,
            SrcAccessMask = AccessFlags.ColorAttachmentWriteBit,
            DstAccessMask = AccessFlags.ShaderReadBit
                          | AccessFlags.TransferReadBit
        };
        // Makes the capture's color writes visible both to later fragment shader reads and to
        // transfer reads.
        _ctx.Api.CmdPipelineBarrier(_sceneCaptureCmd,
            PipelineStageFlags.ColorAttachmentOutputBit,
            PipelineStageFlags.FragmentShaderBit | PipelineStageFlags.TransferBit,
            0, 1, &captureToRead, 0, null, 0, null);

        _ctx.EndDedicatedCommands(_sceneCaptureCmd, "EndOffscreenSceneCapture");

        _sceneRenderer?.EndRetiredCapture();
        _sceneCaptureCmd = default;
        _sceneCaptureRT = null;
        if (_sceneCaptureBlocking)
            _ctx.EndBlockingSceneCapture();
        _sceneCaptureBlocking = false;

        // Swap the mesh pipelines back to the swapchain ones.
        SwapOutHdrPipelines();

        // Popped after the pipelines are swapped out, restoring the frame state saved by
        // PushActiveFrame.
        PopActiveFrame();

        // Destroy the capture-owned fixture pipeline.
        _sceneCaptureFixturePipeline?.Dispose();
        // The capture's own fixture pipeline is disposed only after the frame state has been
        // restored.
        _sceneCaptureFixturePipeline = null;
    }

    /// <summary>
    /// Forwards to DrawFixtureQuads with the glyph not solid and no ambient lift.
    /// </summary>
    public void RenderFixtureQuads(Matrix4 mvp, Vector2 textureSize,
        float pointHalfSize, Vector4 color, Vector4 activeColor, Vector4[] points)
        => DrawFixtureQuads(mvp, textureSize, pointHalfSize,
            color, activeColor, points, solidGlyph: false, ambientLift: 0f);
}
