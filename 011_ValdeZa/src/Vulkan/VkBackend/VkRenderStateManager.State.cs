/*
 * Records a screen-space depth (and optionally color) snapshot for ambient occlusion and
 * reflections. Keeps blend, depth, cull, scissor, viewport and clear state in fields. Also runs
 * one-shot GPU helpers that transition, copy or compose render targets in dedicated command
 * buffers. SetScreenSpaceAo runs first for a view: it publishes to FixtureLights the last snapshot
 * owned by the current frame key and latches a pending request. RecordScreenAoSnapshot or
 * RecordCaptureScreenSnapshot later consumes that request for the same target, records depth and
 * color, and hands ownership to the key. Viewport, scissor and clears reach the active command
 * buffer only while a frame is active; the sky, light and compose helpers log and swallow
 * exceptions.
 */
using System.Drawing;
using System.Runtime.InteropServices;
using TorveRia.Common.Environment;
using TorveRia.Common.Graphics;
using TorveRia.Common.Graphics.Legacy;
using TorveRia.Common.Instances;
using TorveRia.Common.Interfaces.Graphics;
using ValdeZa.OpenGL.Text;
using ValdeZa.Vulkan.TextRenderers;
using ValdeZa.Vulkan.UnifiedMesh;
using OpenTK.Mathematics;
using Silk.NET.Vulkan;

namespace ValdeZa.Vulkan.VkBackend;

public sealed partial class VkRenderStateManager : IRenderStateManager
{
    /// <summary>
    /// Records depth into the active command buffer, passing the view's reflection flag. On success
    /// it labels the active frame: the depth-snapshot label when AO is off, "AO ½ RTX" when the
    /// half-res pass last recorded rays (more than zero), otherwise "AO ½". With no swapchain
    /// manager, recording still happens but no marks are made.
    /// </summary>
    private bool RecordDepthSnapshot(VkRenderTarget target, in ScreenAoView view)
    {
        VkSwapchainManager swap = _ctx.SwapchainManager;
        // The boundary mark is placed before recording, so it is set even when recording then
        // fails.
        swap?.MarkActiveFrameBoundary(_activeCmd);
        bool recorded = _ctx.ScreenAoDepth.Record(_activeCmd, target, view, view.Reflections);
        if (recorded)
            swap?.MarkActiveFrame(_activeCmd,
                !view.AoActive
                    ? "снимок глубины"
                    : _ctx.ScreenAoHalfIfCreated?.LastRecordRays > 0 ? "AO ½ RTX" : "AO ½");
        return recorded;
    }

    /// <summary>
    /// Passes the three command-buffer handles as ulong; a missing swapchain manager contributes 0
    /// for its handle.
    /// </summary>
    private bool InLiveFrameBuffer() =>
        ScreenSpaceAoRules.IsLiveFrameBuffer(
            (ulong)_activeCmd.Handle, (ulong)_ctx.CurrentFrameCommandBuffer.Handle,
            (ulong)(_ctx.SwapchainManager?.ActiveFrameCommandBuffer.Handle ?? 0));

    /// <summary>
    /// Clears the pending request and the published AO before any check, so every early return
    /// leaves FixtureLights with no AO from this call.
    /// </summary>
    public void SetScreenSpaceAo(in ScreenAoView view)
    {
        _screenAoPending = false;
        _screenAoPendingTarget = null;
        _ctx.FixtureLights.ScreenAo = default;
        try
        {
            // An environment switch, an invalid view or no active frame ends here with AO cleared.
            if (_screenAoDisabledByEnv || !view.IsValid || !_hasActiveFrame)
                return;

            VkRenderTarget target = _inlineOffscreenTarget;
            // The capture route applies only when there is no inline offscreen target, the active
            // buffer is the scene-capture buffer, and the view wants reflections without AO.
            bool captureRoute = target == null && InSceneCapture() && view.Reflections && !view.AoActive;
            if (captureRoute)
                target = _sceneCaptureRT;
            // Without a depth attachment there is nothing to snapshot, so leave the live frame unchanged.
            if (target == null || !target.HasDepthAttachment)
                return;

            // The depth snapshot must come from the live command buffer of its owner (or from the
            // scene capture); anything else would be stale or belong to another view.
            bool liveCapture = captureRoute || InLiveFrameBuffer();
            if (!liveCapture)
                return;

            // Non-capture snapshots are keyed by the swapchain's active frame key, falling back to
            // "offscreen" when the manager or its key is null.
            string key = captureRoute ? CaptureSnapshotOwner : _ctx.SwapchainManager?.ActiveFrameKey ?? "offscreen";
            long frame = _ctx.FrameCounter;
            // The wanted frame is stamped before ownership is checked, so it advances even when
            // MayTake refuses.
            _screenAoLastWantedFrame = frame;

            // Ownership is strict: each frame key must match its OWN snapshot, so a frame without a
            // fresh capture keeps the last snapshot under its own key.
            if (!ScreenSpaceAoRules.MayTake(_screenAoOwner, _screenAoOwnerFrame, key, frame))
                return;
            // Color is only marked as wanted when the view asks for reflections.
            if (view.Reflections)
                _screenColorLastWantedFrame = frame;

            VkScreenAoDepth ao = _ctx.ScreenAoDepthIfCreated;
            // Publishes only when this key already owns the snapshot, the depth store has data and
            // the stored view is valid. For example, key A owns the frame-N snapshot; at frame N+1
            // A publishes the frame-N data here, then latches a new request below.
            if (_screenAoOwner == key && ao is { HasAny: true } && _screenAoSnapshotView.IsValid)
            {
                VkScreenColorSnapshot screenColor = _ctx.ScreenColorIfCreated;
                // Reflections stay on only if the current view and the snapshot both had them and
                // the color snapshot holds data.
                bool coloring = view.Reflections && _screenAoSnapshotView.Reflections
                                                 && screenColor is { HasData: true };
                // Use the snapshot's projection so consumers reproject with the matrix the depth was
                // captured with.
                ScreenAoView applied = view.WithProjectionOf(in _screenAoSnapshotView);
                // Replaces the reflection flag with the color result, so consumers never sample
                // color that is not there.
                ScreenAoView stored = applied.WithReflections(coloring);
                if (stored.IsValid)
                    _ctx.FixtureLights.ScreenAo = stored;
            }

            // The request is latched whether or not anything was published; a later Record* call
            // for the same target consumes it.
            _screenAoPending = true;
            _screenAoPendingTarget = target;
            _screenAoPendingKey = key;
            _screenAoPendingView = view;
        }
        catch (Exception ex)
        {
            // On failure the published AO is cleared and the request dropped, so no half-set state
            // is drawn.
            Logger.Error(ex, "VkRSM.SetScreenSpaceAo failed");
            _ctx.FixtureLights.ScreenAo = default;
            _screenAoPending = false;
        }
    }

    /// <summary>
    /// Drops only a snapshot owned by the scene capture; snapshots owned by frame keys are left as
    /// they are.
    /// </summary>
    public void ForgetCaptureScreenSnapshot()
    {
        if (_screenAoOwner != CaptureSnapshotOwner)
            return;
        _screenAoOwner = null;
        _screenAoSnapshotView = default;
    }

    /// <summary>
    /// True only while a scene-capture target exists, its command buffer has a handle and that
    /// buffer is the active one.
    /// </summary>
    private bool InSceneCapture() =>
        _sceneCaptureRT != null && _sceneCaptureCmd.Handle != 0 && _activeCmd.Handle == _sceneCaptureCmd.Handle;

    /// <summary>
    /// Consumes the pending request only if it names this exact target and was made on the capture
    /// route. Unlike RecordScreenAoSnapshot, a mismatch leaves the request pending.
    /// </summary>
    private void RecordCaptureScreenSnapshot(VkRenderTarget target, Silk.NET.Vulkan.CommandBuffer cmd)
    {
        if (!_screenAoPending)
            return;
        bool sameScene = ReferenceEquals(_screenAoPendingTarget, target)
                         && _screenAoPendingKey == CaptureSnapshotOwner;
        if (!sameScene || cmd.Handle == 0)
            return;

        _screenAoPending = false;
        _screenAoPendingTarget = null;
        try
        {
            // Capture passes never re-bake a color snapshot; drop whatever a stale deferral latched.
            _screenColorFullSizeExpected = false;
            _screenAoDeferredTarget = null;
            _ctx.ScreenReflectionHalfIfCreated?.Invalidate();
            // Depth is recorded into the given capture buffer with reflections forced on. On
            // failure the snapshot view is reset and the owner is left unchanged.
            if (!_ctx.ScreenAoDepth.Record(cmd, target, _screenAoPendingView, true))
            {
                _screenAoSnapshotView = default;
                return;
            }
            // Ownership moves to the capture key only after depth was recorded.
            _screenAoOwner = CaptureSnapshotOwner;
            _screenAoOwnerFrame = _ctx.FrameCounter;
            // Color is taken from the capture target's own color texture at its full width and
            // height; the snapshot's reflection flag records whether that worked.
            bool haveColor = target is { ColorTexture: VkTexture captureColor }
                             && _ctx.ScreenColor.Record(cmd, captureColor, target.Width, target.Height);
            _screenAoSnapshotView = _screenAoPendingView.WithReflections(haveColor);
        }
        catch (Exception ex)
        {
            Logger.Error(ex, "VkRSM.RecordCaptureScreenSnapshot failed");
        }
    }

    /// <summary>
    /// Consumes the request before checking the target, so a request that does not match the first
    /// target offered is dropped, not retried.
    /// </summary>
    private void RecordScreenAoSnapshot(VkRenderTarget target)
    {
        if (!_screenAoPending)
            return;
        bool sameTarget = ReferenceEquals(_screenAoPendingTarget, target);
        _screenAoPending = false;
        _screenAoPendingTarget = null;
        if (!sameTarget || _activeCmd.Handle == 0)
            return;

        try
        {
            // The full-size-color flag is one-shot and is reset here whatever happens next.
            bool haveBakedColor = _screenColorFullSizeExpected
                                  && _ctx.ScreenColorIfCreated is { HasData: true };
            _screenColorFullSizeExpected = false;
            // When full-size color is already baked and the view wants reflections on a Vulkan
            // color texture, nothing is recorded now. Target, key, view and frame are stored as a
            // deferral together with a color-retake request for the key. The snapshot's ownership
            // is not changed.
            if (haveBakedColor && _screenAoPendingView.Reflections && target.ColorTexture is VkTexture)
            {
                // Defer the snapshot to a later frame and request a color retake for this key.
                _screenAoDeferredTarget = target;
                _screenAoDeferredKey = _screenAoPendingKey;
                _screenAoDeferredView = _screenAoPendingView;
                _screenAoDeferredFrame = _ctx.FrameCounter;
                _screenColorRetakeFrame = _ctx.FrameCounter;
                _screenColorRetakeKey = _screenAoPendingKey;
                return;
            }
            // Ownership, half-res reflections and color follow only a successful depth record;
            // after a failure the previous snapshot and owner remain.
            if (RecordDepthSnapshot(target, _screenAoPendingView))
            {
                _screenAoOwner = _screenAoPendingKey;
                _screenAoOwnerFrame = _ctx.FrameCounter;
                RecordHalfResReflections(target, _screenAoPendingView);
                // Color is recorded into the active buffer only when reflections are wanted and
                // the target has a Vulkan color texture.
                bool haveColor = _screenAoPendingView.Reflections && target.ColorTexture is VkTexture vkColor
                                 && _ctx.ScreenColor.Record(_activeCmd, vkColor, target.Width, target.Height);
                _screenAoSnapshotView = _screenAoPendingView.WithReflections(haveColor);
                // A color retake is requested for this key only when color was actually recorded.
                if (haveColor)
                {
                    _screenColorRetakeFrame = _ctx.FrameCounter;
                    _screenColorRetakeKey = _screenAoPendingKey;
                }
            }
        }
        catch (Exception ex)
        {
            Logger.Error(ex, "VkRSM.RecordScreenAoSnapshot failed");
        }
    }

    /// <summary>
    /// Draws only inside a live render pass of an active frame. The renderer is built on first use,
    /// kept for later calls, and drawn with the current stored viewport.
    /// </summary>
    public void RenderSkyFog(Vector3 dirCenter, Vector3 dirPerNdcX, Vector3 dirPerNdcY)
    {
        if (!_hasActiveFrame || _activeCmd.Handle == 0 || _activeRenderPass.Handle == 0UL)
            return;
        try
        {
            _skyFog ??= new VkSkyFogRenderer(_ctx);
            _skyFog.Draw(_activeCmd, _activeRenderPass, _viewport, dirCenter, dirPerNdcX, dirPerNdcY);
        }
        catch (Exception ex)
        {
            Logger.Error(ex, "VkRSM.RenderSkyFog failed");
        }
    }

    /// <summary>
    /// Same guards and lazy creation as the fog pass; all star and moon arguments go to the
    /// renderer unchanged.
    /// </summary>
    public void RenderSkyStars(nint starData, int starCount, int dataVersion, int drawCount, Matrix4 viewProj,
        float gain, float sizeMul, Vector4 moon)
    {
        if (!_hasActiveFrame || _activeCmd.Handle == 0 || _activeRenderPass.Handle == 0UL)
            return;
        try
        {
            _skyStars ??= new VkSkyStarsRenderer(_ctx);
            _skyStars.Draw(_activeCmd, _activeRenderPass, _viewport, starData, starCount, dataVersion,
                drawCount, viewProj, gain, sizeMul, moon);
        }
        catch (Exception ex)
        {
            Logger.Error(ex, "VkRSM.RenderSkyStars failed");
        }
    }

    // ---- обязательные состояния ----
    public void EnableBlend() { _blendEnabled = true; }

    /// <summary>
    /// Sets RGB and alpha to the same source-alpha / one-minus-source-alpha factors; the blend
    /// equation is left as it was.
    /// </summary>
    public void EnableAlphaBlend()
    {
        _blendEnabled = true;
        _blendSrcRgb = _blendSrcAlpha = Silk.NET.Vulkan.BlendFactor.SrcAlpha;
        _blendDstRgb = _blendDstAlpha = Silk.NET.Vulkan.BlendFactor.OneMinusSrcAlpha;
    }

    public void DisableBlend() { _blendEnabled = false; }
    public void EnableDepthTest() { _depthTestEnabled = true; }
    public void DisableDepthTest() { _depthTestEnabled = false; }
    public void EnableCullFace() { _cullFaceEnabled = true; }
    public void DisableCullFace() { _cullFaceEnabled = false; }
    public void EnableScissorTest() { _scissorTestEnabled = true; }
    public void DisableScissorTest() { _scissorTestEnabled = false; }
    /// <summary>
    /// Multisample and alpha-to-coverage calls are accepted but store nothing.
    /// </summary>
    public void EnableMultisample() { }
    public void DisableMultisample() { }
    public void DisableSampleAlphaToCoverage() { }

    /// <summary>
    /// The getters report the stored flags, not state queried from the device.
    /// </summary>
    public bool IsBlendEnabled() => _blendEnabled;
    public bool IsDepthTestEnabled() => _depthTestEnabled;
    public bool IsCullFaceEnabled() => _cullFaceEnabled;
    public bool IsScissorTestEnabled() => _scissorTestEnabled;
    /// <summary>
    /// Vulkan clip space has Y pointing down, unlike OpenGL.
    /// </summary>
    public bool IsNdcYDown => true;

    /// <summary>Native Vulkan scene passes are supported.</summary>
    public bool SupportsNativeSceneRender => true;

    /// <summary>
    /// One mapped factor is used for both the RGB and alpha channels.
    /// </summary>
    public void SetBlendFunc(TorveRia.Common.Enums.Graphics.BlendFactor src,
        TorveRia.Common.Enums.Graphics.BlendFactor dst)
    { _blendSrcRgb = _blendSrcAlpha = VkEnumMapping.ToVkBlendFactor(src);
      _blendDstRgb = _blendDstAlpha = VkEnumMapping.ToVkBlendFactor(dst); }

    /// <summary>
    /// One mapped operation is used for both the RGB and alpha channels.
    /// </summary>
    public void SetBlendEquation(TorveRia.Common.Enums.Graphics.BlendEquation eq)
    { _blendEqRgb = _blendEqAlpha = VkEnumMapping.ToVkBlendOp(eq); }

    /// <summary>
    /// The blend constant is only stored here.
    /// </summary>
    public void SetBlendColor(float r, float g, float b, float a)
    { _blendColorR = r; _blendColorG = g; _blendColorB = b; _blendColorA = a; }

    public void SetBlendFuncSeparate(TorveRia.Common.Enums.Graphics.BlendFactor srcColor,
        TorveRia.Common.Enums.Graphics.BlendFactor dstColor,
        TorveRia.Common.Enums.Graphics.BlendFactor srcAlpha,
        TorveRia.Common.Enums.Graphics.BlendFactor dstAlpha)
    {
        _blendSrcRgb = VkEnumMapping.ToVkBlendFactor(srcColor);
        _blendDstRgb = VkEnumMapping.ToVkBlendFactor(dstColor);
        _blendSrcAlpha = VkEnumMapping.ToVkBlendFactor(srcAlpha);
        _blendDstAlpha = VkEnumMapping.ToVkBlendFactor(dstAlpha);
    }

    /// <summary>
    /// The ints are cast straight to Vulkan BlendOp with no mapping, so callers must pass Vulkan
    /// numbers, not the common enum's values.
    /// </summary>
    public void SetBlendEquationSeparate(int modeRgb, int modeAlpha)
    { _blendEqRgb = (Silk.NET.Vulkan.BlendOp)modeRgb; _blendEqAlpha = (Silk.NET.Vulkan.BlendOp)modeAlpha; }

    /// <summary>
    /// As with the raw equation setter, the ints are taken as Vulkan BlendFactor numbers.
    /// </summary>
    public void SetBlendFuncSeparateRaw(int srcRgb, int dstRgb, int srcAlpha, int dstAlpha)
    {
        _blendSrcRgb = (Silk.NET.Vulkan.BlendFactor)srcRgb;
        _blendDstRgb = (Silk.NET.Vulkan.BlendFactor)dstRgb;
        _blendSrcAlpha = (Silk.NET.Vulkan.BlendFactor)srcAlpha;
        _blendDstAlpha = (Silk.NET.Vulkan.BlendFactor)dstAlpha;
    }

    /// <summary>
    /// The getters return Vulkan enum numbers, so their values round-trip through the Raw setters.
    /// </summary>
    public int GetBlendSrcRgb() => (int)_blendSrcRgb;
    public int GetBlendDstRgb() => (int)_blendDstRgb;
    public int GetBlendSrcAlpha() => (int)_blendSrcAlpha;
    public int GetBlendDstAlpha() => (int)_blendDstAlpha;
    public int GetBlendEquationRgb() => (int)_blendEqRgb;
    public int GetBlendEquationAlpha() => (int)_blendEqAlpha;

    /// <summary>
    /// Color masks are ignored and store nothing.
    /// </summary>
    public void SetColorMask(bool r, bool g, bool b, bool a) { }
    public void SetDepthMask(bool writeEnabled) { _depthMask = writeEnabled; }

    public void SetWireframe(bool enable) { _wireframe = enable; }

    /// <summary>
    /// Returns a copy, so callers cannot change the stored viewport.
    /// </summary>
    public int[] GetCurrentViewport() => (int[])_viewport.Clone();
    /// <summary>
    /// The Size overload places the viewport at origin 0,0.
    /// </summary>
    public void SetViewport(Size size) { _viewport = [0, 0, size.Width, size.Height]; RecordViewportScissor(0, 0, size.Width, size.Height); }
    public void SetViewport(int x, int y, int width, int height) { _viewport = [x, y, width, height]; RecordViewportScissor(x, y, width, height); }

    /// <summary>
    /// Viewport и scissor пишутся в текущий cmd-буфер активного кадра (динамическое состояние
    /// пайплайна); без активного кадра или при пустом размере ничего не записывается.
    /// </summary>
    private unsafe void RecordViewportScissor(int x, int y, int width, int height)
    {
        // The fields are already updated by the caller; a zero or negative size, or no active
        // frame, records nothing, which also keeps the uint casts below from wrapping.
        if (!_hasActiveFrame || width <= 0 || height <= 0)
            return;
        Silk.NET.Vulkan.Vk api = _ctx.Api;
        // Depth range is fixed to 0..1 and the scissor is set to the viewport rectangle, so the
        // stored scissor flag does not narrow it here.
        Silk.NET.Vulkan.Viewport vp = new()
        {
            X = x, Y = y, Width = width, Height = height, MinDepth = 0.0f, MaxDepth = 1.0f
        };
        api.CmdSetViewport(_activeCmd, 0, 1, &vp);
        Rect2D scissor = new()
        {
            Offset = new Offset2D(x, y), Extent = new Extent2D((uint)width, (uint)height)
        };
        api.CmdSetScissor(_activeCmd, 0, 1, &scissor);
    }

    /// <summary>
    /// The clear color is always stored, but attachments are cleared only during an active frame.
    /// Color attachment 0 and depth (to 1.0, stencil 0) are cleared over the whole active extent,
    /// not the viewport.
    /// </summary>
    public unsafe void ClearColorDepth(float r, float g, float b, float a)
    {
        _clearR = r; _clearG = g; _clearB = b; _clearA = a;
        if (!_hasActiveFrame)
            return;

        // Цвет и глубина – attachment'ы активного прохода, очищаются внутри него (vkCmdClearAttachments).
        ClearAttachment* atts = stackalloc ClearAttachment[2];
        atts[0] = new ClearAttachment
        {
            AspectMask = ImageAspectFlags.ColorBit, ColorAttachment = 0,
            ClearValue = new ClearValue { Color = new ClearColorValue(r, g, b, a) }
        };
        atts[1] = new ClearAttachment
        {
            AspectMask = ImageAspectFlags.DepthBit,
            ClearValue = new ClearValue { DepthStencil = new ClearDepthStencilValue(1.0f, 0) }
        };
        ClearRect rect = new()
        {
            Rect = new Rect2D { Offset = new Offset2D(0, 0), Extent = _activeExtent },
            BaseArrayLayer = 0, LayerCount = 1
        };
        _ctx.Api.CmdClearAttachments(_activeCmd, 2, atts, 1, &rect);
    }

    /// <summary>
    /// Same as ClearColorDepth, but the depth attachment keeps its contents.
    /// </summary>
    public unsafe void ClearColorOnly(float r, float g, float b, float a)
    {
        _clearR = r; _clearG = g; _clearB = b; _clearA = a;
        if (!_hasActiveFrame)
            return;
        ClearAttachment att = new()
        {
            AspectMask = ImageAspectFlags.ColorBit, ColorAttachment = 0,
            ClearValue = new ClearValue { Color = new ClearColorValue(r, g, b, a) }
        };
        ClearRect rect = new()
        {
            Rect = new Rect2D { Offset = new Offset2D(0, 0), Extent = _activeExtent },
            BaseArrayLayer = 0, LayerCount = 1
        };
        _ctx.Api.CmdClearAttachments(_activeCmd, 1, &att, 1, &rect);
    }

    /// <summary>
    /// Only stores the color; nothing is recorded.
    /// </summary>
    public void SetClearColor(float r, float g, float b, float a) { _clearR = r; _clearG = g; _clearB = b; _clearA = a; }

    /// <summary>
    /// Nothing is recorded here; the request waits until ConsumeClearRequest is called.
    /// </summary>
    public void Clear(bool color, bool depth)
    {
        // Запрос очистки запоминается; его забирает ConsumeClearRequest.
        _clearRequested = true; _clearColor = color; _clearDepth = depth;
    }

    /// <summary>Запрошена ли очистка attachment'ов; сбрасывает запрос.</summary>
    internal bool ConsumeClearRequest(out bool color, out bool depth)
    {
        // The out flags are assigned even with no request pending. For example, Clear(true, false)
        // followed by two consume calls returns true and then false, both times with color=true
        // and depth=false.
        color = _clearColor;
        depth = _clearDepth;
        if (!_clearRequested)
            return false;
        _clearRequested = false;
        return true;
    }

    // ---- прочее состояние ----
    public void ClearColor(float r, float g, float b, float a)
    {
        // Same effect as SetClearColor; nothing is recorded.
        _clearR = r; _clearG = g; _clearB = b; _clearA = a;
    }

    /// <summary>
    /// Текстовый pipeline для текущего прохода: во встроенном offscreen-проходе – offscreen-вариант,
    /// при активной offscreen-цели – вариант для неё, иначе базовый.
    /// </summary>
    private VkTextPipeline ResolveTextPipeline()
    {
        // In an inline offscreen pass use the offscreen variant.
        if (IsOffscreenRenderPassActive)
            return EnsureOffscreenTextPipeline() ?? _textPipeline;

        // With no base pipeline there is nothing to return, even when an offscreen target is
        // active.
        VkTextPipeline textPipeline = _textPipeline;
        if (textPipeline == null)
            return null;

        VkRenderTarget target = OffscreenTarget;
        if (target == null)
            return textPipeline;

        // Falls back to the base pipeline when the target has no variant.
        return textPipeline.VariantFor(target) ?? textPipeline;
    }

    /// <summary>
    /// A null or empty list returns true and does nothing. The first loop returns false before
    /// recording anything if any target lacks a Vulkan color texture. If every target is already
    /// shader-readable, no commands are recorded; otherwise one dedicated buffer handles all the
    /// transitions.
    /// </summary>
    public unsafe bool PrepareRenderTargetsForSampling(params IRenderTarget[] targets)
    {
        if (targets == null || targets.Length == 0)
            return true;

        try
        {
            bool needsTransition = false;
            foreach (IRenderTarget target in targets)
            {
                if (target?.ColorTexture is not VkTexture texture)
                    return false;
                if (texture.CurrentLayout != ImageLayout.ShaderReadOnlyOptimal)
                    needsTransition = true;
            }

            if (!needsTransition)
                return true;

            Silk.NET.Vulkan.CommandBuffer cmd = _ctx.BeginDedicatedCommands("PrepareRenderTargetsForSampling");
            // A zero handle means no buffer could be started; false is returned with the tracked
            // layouts unchanged.
            if (cmd.Handle == 0)
                return false;

            foreach (IRenderTarget target in targets)
            {
                // The first loop already returned false for any non-Vulkan texture, so this cast
                // holds.
                var texture = (VkTexture)target.ColorTexture;
                if (texture.CurrentLayout == ImageLayout.ShaderReadOnlyOptimal)
                    continue;
                _ctx.TransitionImageLayoutInCmd(cmd, texture.VkImage, texture.CurrentLayout,
                    ImageLayout.ShaderReadOnlyOptimal);
                // The tracked layout is updated while recording, before the buffer is ended.
                texture.CurrentLayout = ImageLayout.ShaderReadOnlyOptimal;
            }

            // One global barrier makes the color-attachment writes visible to fragment-shader
            // reads for every target transitioned above.
            MemoryBarrier memoryBarrier = new()
            {
                SType = StructureType.MemoryBarrier,
                SrcAccessMask = AccessFlags.ColorAttachmentWriteBit,
                DstAccessMask = AccessFlags.ShaderReadBit
            };
            _ctx.Api.CmdPipelineBarrier(cmd, PipelineStageFlags.ColorAttachmentOutputBit,
                PipelineStageFlags.FragmentShaderBit, 0, 1, &memoryBarrier, 0, null, 0, null);
            _ctx.EndDedicatedCommands(cmd, "PrepareRenderTargetsForSampling");
            return true;
        }
        catch (Exception ex)
        {
            Logger.Error(ex, "VkRSM.PrepareRenderTargetsForSampling failed");
            return false;
        }
    }

    /// <summary>
    /// Returns false outside a live render pass of an active frame. Otherwise it returns the
    /// renderer's own result, with the renderer created on first use.
    /// </summary>
    public bool RenderCachedSceneLight(IRenderTarget baseHdr, IRenderTarget positionHigh,
        IRenderTarget positionLow, IRenderTarget material, Matrix4 viewProjection, Vector3 eye,
        float sceneUnitsPerStored, bool addFixtureLight, bool ortho)
    {
        if (!_hasActiveFrame || _activeCmd.Handle == 0 || _activeRenderPass.Handle == 0UL)
            return false;

        try
        {
            _visualizerLight ??= new VkVisualizerLightRenderer(_ctx);
            // SourceOf gives an empty source for any target not already shader-readable, so these
            // inputs are normally prepared with PrepareRenderTargetsForSampling first.
            return _visualizerLight.Draw(_activeCmd, _activeRenderPass, _viewport,
                SourceOf(baseHdr), SourceOf(positionHigh), SourceOf(positionLow), SourceOf(material),
                viewProjection, eye, sceneUnitsPerStored, addFixtureLight, ortho);
        }
        catch (Exception ex)
        {
            Logger.Error(ex, "VkRSM.RenderCachedSceneLight failed");
            return false;
        }
    }

    /// <summary>
    /// Both sides need Vulkan color textures of equal width and height; any other pair returns
    /// false before recording.
    /// </summary>
    public unsafe bool CopyRenderTargetColor(IRenderTarget source, IRenderTarget destination)
    {
        if (source?.ColorTexture is not VkTexture src || destination?.ColorTexture is not VkTexture dst)
            return false;
        if (src.Width != dst.Width || src.Height != dst.Height)
            return false;

        try
        {
            Silk.NET.Vulkan.CommandBuffer cmd = _ctx.BeginDedicatedCommands("CopyRenderTargetColor");
            if (cmd.Handle == 0)
                return false;

            // Transitions start from each texture's tracked layout, so that tracking must match
            // the real image state.
            _ctx.TransitionImageLayoutInCmd(cmd, src.VkImage, src.CurrentLayout, ImageLayout.TransferSrcOptimal);
            _ctx.TransitionImageLayoutInCmd(cmd, dst.VkImage, dst.CurrentLayout, ImageLayout.TransferDstOptimal);

            // Copies only mip level 0, array layer 0, of the color aspect.
            ImageCopy copy = new()
            {
                SrcSubresource = new ImageSubresourceLayers
                {
                    AspectMask = ImageAspectFlags.ColorBit, MipLevel = 0, BaseArrayLayer = 0, LayerCount = 1
                },
                DstSubresource = new ImageSubresourceLayers
                {
                    AspectMask = ImageAspectFlags.ColorBit, MipLevel = 0, BaseArrayLayer = 0, LayerCount = 1
                },
                Extent = new Extent3D((uint)src.Width, (uint)src.Height, 1)
            };
            _ctx.Api.CmdCopyImage(cmd, src.VkImage, ImageLayout.TransferSrcOptimal,
                dst.VkImage, ImageLayout.TransferDstOptimal, 1, &copy);

            // Both images end shader-readable and the tracked layouts are updated to match.
            _ctx.TransitionImageLayoutInCmd(cmd, src.VkImage, ImageLayout.TransferSrcOptimal, ImageLayout.ShaderReadOnlyOptimal);
            _ctx.TransitionImageLayoutInCmd(cmd, dst.VkImage, ImageLayout.TransferDstOptimal, ImageLayout.ShaderReadOnlyOptimal);
            src.CurrentLayout = ImageLayout.ShaderReadOnlyOptimal;
            dst.CurrentLayout = ImageLayout.ShaderReadOnlyOptimal;

            _ctx.EndDedicatedCommands(cmd, "CopyRenderTargetColor");
            return true;
        }
        catch (Exception ex)
        {
            Logger.Error(ex, "VkRSM.CopyRenderTargetColor failed");
            return false;
        }
    }

    public unsafe bool ComposeVisualizerLayer(IRenderTarget aPost, IRenderTarget aPre,
        IRenderTarget bPost, ITexture background, bool backgroundIsBgra, ITexture mask,
        IRenderTarget destination)
    {
        // A null texture becomes an empty default source, which is how the optional inputs are
        // passed.
        VkVisualizerComposePipeline.Source Src(VkTexture t) => t != null
            ? new VkVisualizerComposePipeline.Source(t.DebugId, t.VkImageView, t.VkSampler)
            : default;

        // The destination must be a Vulkan target with a render pass, and aPost and aPre are
        // required; bPost, background and mask are optional.
        if (destination is not VkRenderTarget target || target.VkRenderPass.Handle == 0UL)
            return false;
        if (aPost?.ColorTexture is not VkTexture post || aPre?.ColorTexture is not VkTexture pre)
            return false;
        VkTexture postB = bPost?.ColorTexture as VkTexture;
        VkTexture bg = background as VkTexture;
        VkTexture msk = mask as VkTexture;

        try
        {
            // The pipeline is cached per (color format, depth present) pair. When the pair
            // changes, the old pipeline's disposal is deferred through the context, not done at
            // once.
            var key = (target.ColorFormat, target.HasDepthAttachment);
            if (_visualizerCompose == null || _visualizerComposeKey != key)
            {
                VkVisualizerComposePipeline stalePipeline = _visualizerCompose;
                if (stalePipeline != null)
                    _ctx.DeferAction(stalePipeline.Dispose);
                _visualizerCompose = new VkVisualizerComposePipeline(_ctx);
                // The pipeline is built against this target's render pass.
                _visualizerCompose.Create(target.VkRenderPass);
                _visualizerComposeKey = key;
            }
            // An invalid pipeline returns false before any command buffer is started.
            if (!_visualizerCompose.IsValid)
                return false;

            Silk.NET.Vulkan.CommandBuffer cmd = _ctx.BeginDedicatedCommands("ComposeVisualizerLayer");
            if (cmd.Handle == 0)
                return false;

            // Every source is read by the shader, so move each into the shader-read layout.
            foreach (VkTexture source in new[] { post, pre, postB, bg, msk })
            {
                if (source != null && source.CurrentLayout != ImageLayout.ShaderReadOnlyOptimal)
                {
                    _ctx.TransitionImageLayoutInCmd(cmd, source.VkImage, source.CurrentLayout,
                        ImageLayout.ShaderReadOnlyOptimal);
                    source.CurrentLayout = ImageLayout.ShaderReadOnlyOptimal;
                }
            }

            // The target is prepared, then its pass is begun, drawn and ended inside the same
            // dedicated buffer.
            target.PrepareForRenderingInCmd(cmd);
            target.BeginRenderPass(cmd);
            bool drawn = _visualizerCompose.Draw(cmd, target.Width, target.Height,
                Src(post), Src(pre), Src(postB), Src(bg), Src(msk), backgroundIsBgra);
            target.EndRenderPass(cmd);

            // Makes the composed color visible both to fragment-shader sampling and to transfer
            // reads such as CopyRenderTargetColor.
            var toSample = new MemoryBarrier
            {
                SType = StructureType.MemoryBarrier,
                SrcAccessMask = AccessFlags.ColorAttachmentWriteBit,
                DstAccessMask = AccessFlags.ShaderReadBit | AccessFlags.TransferReadBit
            };
            _ctx.Api.CmdPipelineBarrier(cmd,
                PipelineStageFlags.ColorAttachmentOutputBit,
                PipelineStageFlags.FragmentShaderBit | PipelineStageFlags.TransferBit, 0,
                1, &toSample, 0, null, 0, null);

            _ctx.EndDedicatedCommands(cmd, "ComposeVisualizerLayer");
            // The buffer is ended even when the draw reports failure; the draw's result is what is
            // returned.
            return drawn;
        }
        catch (Exception ex)
        {
            Logger.Error(ex, "VkRSM.ComposeVisualizerLayer failed");
            return false;
        }
    }

    /// <summary>
    /// Gives an empty source unless the texture is a Vulkan texture already in the shader-read
    /// layout.
    /// </summary>
    private static VkVisualizerLightRenderer.Source SourceOf(IRenderTarget target)
    {
        if (target?.ColorTexture is not VkTexture texture || texture.CurrentLayout != ImageLayout.ShaderReadOnlyOptimal)
            return default;
        return new VkVisualizerLightRenderer.Source(texture.DebugId, texture.VkImageView, texture.VkSampler);
    }

    /// <summary>
    /// Оконные проекторы (до 4): их текстуры занимают слоты 0..3, текстуры комнат – слоты 4..7.
    /// </summary>
    public void SetWindowProjectors(WindowProjector[] items, int count)
    {
        // With no fixture-light buffer the call is ignored.
        VkFixtureLightBuffer light = _ctx.FixtureLights;
        if (light == null)
            return;
        // A null array or non-positive count clears all projectors.
        if (items == null || count <= 0)
        {
            light.SetWindowProjectors(null, null, 0);
            return;
        }
        // Items beyond the fourth are ignored.
        if (count > 4)
            count = 4;
        // All four slots are written every call, so slots at or above count are nulled instead of
        // keeping textures from an earlier call.
        for (int i = 0; i < 4; i++)
        {
            // A zero handle or a Picture-source projector leaves its texture slot null.
            int cookie = i < count ? items[i].TextureHandle : 0;
            _windowProjectorTextures[i] = cookie != 0 && items[i].Source != WindowProjectorSource.Picture
                ? _graphicsDevice?.ResolveTexture(cookie) : null;
            // The room texture is resolved only when the projector has packed room tiles.
            int tilesCookie = i < count && items[i].PackedRoomTiles(true) > 0 ? items[i].RoomsTextureHandle : 0;
            // Room textures go in slots 4 + i, beside projector i.
            _windowProjectorTextures[4 + i] = tilesCookie != 0 ? _graphicsDevice?.ResolveTexture(tilesCookie) : null;
        }
        light.SetWindowProjectors(items, _windowProjectorTextures, count);
    }
}
