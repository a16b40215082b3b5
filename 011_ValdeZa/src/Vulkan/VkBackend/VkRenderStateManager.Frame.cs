using OpenTK.Mathematics;
using Silk.NET.Vulkan;
using TorveRia.Common.Graphics;
using TorveRia.Common.Interfaces.Graphics;

namespace ValdeZa.Vulkan.VkBackend;

/// <summary>
/// The active frame (the command buffer, pass and pipelines that draws go to), its save/restore
/// stack, the offscreen quad helpers and the scene setters.
/// </summary>
public sealed partial class VkRenderStateManager
{
    /// <summary>Bytes of one luminance read-back: 64x64 texels of four half floats.</summary>
    private const int LuminanceBytes = 64 * 64 * 8;

    /// <summary>
    /// Makes the given frame the target of all draws on the calling thread: its command buffer,
    /// extent, render pass (and the load pass and framebuffer that resume it) and the pipelines
    /// built for that pass. The viewport becomes the whole extent.
    /// </summary>
    internal void SetActiveFrame(CommandBuffer cmd, Extent2D extent, RenderPass renderPass,
        VkColorQuadPipeline colorQuad, VkTexturedQuadPipeline texturedQuad, VkMappingChannelsPipeline mappingChannels,
        VkLinePipeline line, VkTextPipeline text, VkFixtureQuadPipeline fixtureQuad, VkFixtureTextPipeline fixtureText,
        Framebuffer framebuffer, RenderPass loadRenderPass, VkTexturedQuadPipeline texturedQuadKeepAlpha)
    {
        _activeCmd = cmd;
        _activeExtent = extent;
        _activeRenderPass = renderPass;
        _activeFramebuffer = framebuffer;
        _activeLoadRenderPass = loadRenderPass;
        _colorQuadPipeline = colorQuad;
        _texturedQuadPipeline = texturedQuad;
        _texturedQuadPipelineKeepAlpha = texturedQuadKeepAlpha;
        _mappingChannelsPipeline = mappingChannels;
        _linePipeline = line;
        _textPipeline = text;
        _fixtureQuadPipeline = fixtureQuad;
        _fixtureTextPipeline = fixtureText;
        _viewport = new[] { 0, 0, (int)extent.Width, (int)extent.Height };
        _frameOwnership.Begin();
        ActiveInstance = this;
    }

    /// <summary>Ends the active frame: draws are dropped until the next SetActiveFrame.</summary>
    internal void ClearActiveFrame()
    {
        _frameOwnership.End();
        _activeCmd = default;
        _activeRenderPass = default;
        _activeFramebuffer = default;
        _activeLoadRenderPass = default;
        if (ActiveInstance == this) ActiveInstance = null;
    }

    /// <summary>Saves the active frame, pipelines, viewport and blend and depth state.</summary>
    internal void PushActiveFrame()
    {
        _savedFrames.Push(new SavedFrame
        {
            Cmd = _activeCmd,
            Extent = _activeExtent,
            RenderPass = _activeRenderPass,
            Framebuffer = _activeFramebuffer,
            LoadRenderPass = _activeLoadRenderPass,
            ColorQuad = _colorQuadPipeline,
            TexturedQuad = _texturedQuadPipeline,
            TexturedQuadKeepAlpha = _texturedQuadPipelineKeepAlpha,
            MappingChannels = _mappingChannelsPipeline,
            Line = _linePipeline,
            Text = _textPipeline,
            FixtureQuad = _fixtureQuadPipeline,
            FixtureText = _fixtureTextPipeline,
            HasFrame = _frameOwnership.Live,
            FrameOwnerThreadId = _frameOwnership.OwnerThreadId,
            Viewport = _viewport,
            BlendEnabled = _blendEnabled,
            BlendSrcRgb = _blendSrcRgb,
            BlendDstRgb = _blendDstRgb,
            BlendSrcAlpha = _blendSrcAlpha,
            BlendDstAlpha = _blendDstAlpha,
            BlendEqRgb = _blendEqRgb,
            BlendEqAlpha = _blendEqAlpha,
            DepthTestEnabled = _depthTestEnabled,
        });
    }

    /// <summary>Restores what the matching PushActiveFrame saved; with nothing saved the frame is cleared.</summary>
    internal void PopActiveFrame()
    {
        if (!_savedFrames.TryPop(out var s))
        {
            ClearActiveFrame();
            return;
        }
        _activeCmd = s.Cmd;
        _activeExtent = s.Extent;
        _activeRenderPass = s.RenderPass;
        _activeFramebuffer = s.Framebuffer;
        _activeLoadRenderPass = s.LoadRenderPass;
        _colorQuadPipeline = s.ColorQuad;
        _texturedQuadPipeline = s.TexturedQuad;
        _texturedQuadPipelineKeepAlpha = s.TexturedQuadKeepAlpha;
        _mappingChannelsPipeline = s.MappingChannels;
        _linePipeline = s.Line;
        _textPipeline = s.Text;
        _fixtureQuadPipeline = s.FixtureQuad;
        _fixtureTextPipeline = s.FixtureText;
        _viewport = s.Viewport ?? new[] { 0, 0, 1, 1 };
        _blendEnabled = s.BlendEnabled;
        _blendSrcRgb = s.BlendSrcRgb;
        _blendDstRgb = s.BlendDstRgb;
        _blendSrcAlpha = s.BlendSrcAlpha;
        _blendDstAlpha = s.BlendDstAlpha;
        _blendEqRgb = s.BlendEqRgb;
        _blendEqAlpha = s.BlendEqAlpha;
        _depthTestEnabled = s.DepthTestEnabled;
        _frameOwnership.Restore(s.HasFrame, s.FrameOwnerThreadId);
        if (s.HasFrame) ActiveInstance = this;
        else if (ActiveInstance == this) ActiveInstance = null;
    }

    /// <summary>
    /// The command buffer of a frame-ordered offscreen section open on the calling thread, so work
    /// recorded outside the frame keeps its place in it; a null handle otherwise.
    /// </summary>
    internal static CommandBuffer CurrentFrameOrderedCommands
    {
        get
        {
            var rsm = ActiveInstance;
            if (rsm == null || rsm._frameOrderedCmd.Handle == 0 || rsm._frameOrderedThread != Environment.CurrentManagedThreadId)
                return default;
            return rsm._frameOrderedCmd;
        }
    }

    /// <summary>Closes the frame-ordered offscreen section.</summary>
    internal void EndFrameOrderedOffscreen()
    {
        _frameOrderedCmd = default;
        _frameOrderedThread = 0;
    }

    /// <summary>
    /// A target gets its own copies of the shared 2D pipelines: those are built for the swapchain's
    /// render pass, which a render target's pass is not compatible with.
    /// </summary>
    private static bool NeedsOwnSharedPipelines(VkRenderTarget target) => target != null && !target.IsDisposed;

    // ---- scene state, handed on to the fixture-light buffer that the scene shaders read ----

    private void SetVolumetricBeamFrame(in VolumetricBeamFrame frame) => _ctx.FixtureLights.VolumetricFrame = frame;

    private void SetGroundGlow(GroundGlowMap map, in GroundGlowFrame frame)
    {
        _ctx.FixtureLights.GroundGlow = map;
        _ctx.FixtureLights.GroundGlowParams = frame;
    }

    private void SetSceneLight(in SceneLightSettings light) => _ctx.FixtureLights.SceneLight = light.ToRecord();

    private void SetFog(in SceneFogSettings fog) => _ctx.FixtureLights.Fog = fog;

    /// <summary>
    /// Renders (or reuses) the sun's shadow map for <paramref name="view"/> in the frame's pre-pass
    /// command buffer and hands it to the scene shaders; false when there is no map.
    /// </summary>
    private bool SetSunShadowMap(bool wanted, in SunShadowMapView view, ReadOnlySpan<RayTracedInstance> casters, long castersVersion)
    {
        if (!wanted || !view.IsValid)
        {
            _ctx.FixtureLights.SunShadowMap = default;
            return false;
        }
        var cmd = _ctx.BeginFramePreCommands();
        var map = _ctx.SunShadowMap.Request(cmd, casters, in view, castersVersion);
        _ctx.FixtureLights.SunShadowMap = map;
        return map.IsValid;
    }

    /// <summary>
    /// Stand-in: the FSR3 dispatch needs AMD's FidelityFX library, whose binding is lost in this
    /// checkout (and which exists on Windows only), so the scene is never upscaled here.
    /// </summary>
    private bool DispatchSceneFsr3(IRenderTarget sceneTarget, in SceneFsr3Request request) => false;

    /// <summary>
    /// Stand-ins: the scene Hi-Z pyramid and the luminance measurement feed readers that are not in
    /// this checkout, so nothing is recorded for them.
    /// </summary>
    private void RecordSceneHiZ(VkRenderTarget target) { }

    private void RecordSceneLuminanceMeasure(VkRenderTarget target) { }

    private void DisposeSceneHiZ() { }

    private void DrawFixtureQuads(Matrix4 mvp, Vector2 textureSize, float pointHalfSize, Vector4 color, Vector4 activeColor,
        Vector4[] points, bool solidGlyph, float ambientLift)
    {
        var pipe = _fixtureQuadPipeline;
        if (!_hasActiveFrame || pipe == null || !pipe.IsValid || points == null || points.Length == 0) return;
        if (solidGlyph)
            pipe.DrawSolidStatic(_activeCmd, mvp, textureSize, pointHalfSize, color, activeColor, points);
        else
            pipe.Draw(_activeCmd, mvp, textureSize, pointHalfSize, color, activeColor, points);
    }

    // ---- offscreen quads: one-off command buffers that draw a texture into another texture ----

    private void DrawQuadPosUvOffscreen(VkTexture source, VkTexture dest, Matrix4 mvp) =>
        DrawQuadOffscreen(source, dest, mvp, Vector2.One, 1f, 1f, 0f, 0f, "DrawQuadPosUvOffscreen");

    private void DrawUpdateQuadOffscreen(VkTexture source, VkTexture dest, Matrix4 transform, Vector2 size,
        float uvW, float uvH, float uvX, float uvY) =>
        DrawQuadOffscreen(source, dest, transform, size, uvW, uvH, uvX, uvY, "DrawUpdateQuadOffscreen");

    private unsafe void DrawQuadOffscreen(VkTexture source, VkTexture dest, Matrix4 mvp, Vector2 size,
        float uvW, float uvH, float uvX, float uvY, string tag)
    {
        if (source == null || dest == null || source.IsDisposed || dest.IsDisposed) return;
        var pipe = _offscreenQuadPipeline;
        if (pipe == null || !pipe.IsValid) return;
        var fb = GetOrCreateOffscreenFramebuffer(dest, _offscreenQuadRenderPass);
        if (fb.Handle == 0) return;
        var cmd = _ctx.BeginSingleTimeCommands(tag);
        if (cmd.Handle == 0) return;
        if (source.CurrentLayout != ImageLayout.ShaderReadOnlyOptimal)
        {
            _ctx.TransitionImageLayoutInCmd(cmd, source.VkImage, source.CurrentLayout, ImageLayout.ShaderReadOnlyOptimal);
            source.CurrentLayout = ImageLayout.ShaderReadOnlyOptimal;
        }
        VkBlendPass.BeginPass(_ctx, cmd, _offscreenQuadRenderPass, fb, dest, dest.Width, dest.Height, 1);
        pipe.Draw(cmd, mvp, size, 1f, source.DebugId, source.VkImageView, source.VkSampler, uvW, uvH, uvX, uvY, tag: tag);
        EndOffscreenQuadPass(cmd, tag);
        _ctx.EndSingleTimeCommands(cmd, tag, true);
        dest.CurrentLayout = ImageLayout.ShaderReadOnlyOptimal;
    }

    private unsafe void DrawQuadPosUvOffscreenDual(VkTexture srcRgb, VkTexture srcW, VkTexture targetRgb, VkTexture targetW,
        Matrix4 mvp, Vector2 uvScale, Vector2 uvOffset)
    {
        const string tag = "DrawQuadPosUvOffscreenDual";
        var pipe = _offscreenQuadPipelineDual;
        if (pipe == null || !pipe.IsValid) return;
        var fb = GetOrCreateOffscreenFramebufferDual(targetRgb, targetW);
        if (fb.Handle == 0) return;
        var cmd = _ctx.BeginSingleTimeCommands(tag);
        if (cmd.Handle == 0) return;
        foreach (var src in new[] { srcRgb, srcW })
        {
            if (src.CurrentLayout == ImageLayout.ShaderReadOnlyOptimal) continue;
            _ctx.TransitionImageLayoutInCmd(cmd, src.VkImage, src.CurrentLayout, ImageLayout.ShaderReadOnlyOptimal);
            src.CurrentLayout = ImageLayout.ShaderReadOnlyOptimal;
        }
        if (targetW.CurrentLayout != ImageLayout.ColorAttachmentOptimal)
        {
            _ctx.TransitionImageLayoutInCmd(cmd, targetW.VkImage, targetW.CurrentLayout, ImageLayout.ColorAttachmentOptimal);
            targetW.CurrentLayout = ImageLayout.ColorAttachmentOptimal;
        }
        VkBlendPass.BeginPass(_ctx, cmd, _offscreenQuadRenderPassDual, fb, targetRgb, targetRgb.Width, targetRgb.Height, 2);
        pipe.Draw(cmd, mvp, Vector2.One, 1f, srcRgb.DebugId, srcRgb.VkImageView, srcRgb.VkSampler,
            srcW.DebugId, srcW.VkImageView, srcW.VkSampler, uvScale.X, uvScale.Y, uvOffset.X, uvOffset.Y, tag: tag);
        EndOffscreenQuadPass(cmd, tag);
        _ctx.EndSingleTimeCommands(cmd, tag, true);
        targetRgb.CurrentLayout = ImageLayout.ShaderReadOnlyOptimal;
        targetW.CurrentLayout = ImageLayout.ShaderReadOnlyOptimal;
    }

    private void EndOffscreenQuadPass(CommandBuffer cmd, string tag)
    {
        VkBlendPass.EndPass(_ctx, cmd, tag);
        _ctx.RecordGpuOp(tag);
    }
}
