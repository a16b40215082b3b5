/*
 * Sets up a deferred-rendering G-buffer for one scene render target. The scene pass draws into
 * three half-float color layers and the target's own depth view, all bound to one framebuffer. An
 * optional light pass draws into a separate unsigned-integer light image through its own
 * framebuffer. Create checks the target, builds the layers, sampler, render pass and framebuffer,
 * then the light target if a light pass handle is given, and disposes any partial work if a step
 * throws. Callers wrap command recording in Begin/End and BeginLight/EndLight, and the
 * frame-counter properties track writes and compositor use.
 */
using System;
using System.Runtime.CompilerServices;
using System.Threading;
using Vk = Silk.NET.Vulkan;

namespace ValdeZa.Vulkan.VkBackend;

#region Types
internal sealed unsafe partial class VkSceneGBuffer : IDisposable
{
    private readonly VkContext _ctx;
    /// <summary>
    /// Three G-buffer layers whose indices 0–2 are also framebuffer attachments 0–2; the borrowed
    /// depth view goes in slot 3.
    /// </summary>
    private readonly Vk.Image[] _images = new Vk.Image[3];
    private readonly Vk.DeviceMemory[] _memory = new Vk.DeviceMemory[3];
    private readonly Vk.ImageView[] _views = new Vk.ImageView[3];
    /// <summary>
    /// Per-layer ids handed to the visualizer through Source, taken from the shared _nextSourceId
    /// counter.
    /// </summary>
    private readonly int[] _sourceIds = new int[3];
    private Vk.Sampler _sampler;
    private Vk.RenderPass _renderPass;
    private Vk.Framebuffer _framebuffer;

    // The deferred light target.
    private Vk.Image _lightImage;
    private Vk.DeviceMemory _lightMemory;
    private Vk.ImageView _lightView;
    private Vk.Framebuffer _lightFramebuffer;
    private Vk.RenderPass _lightPass;

    private bool _disposed;

    /// <summary>
    /// Shared by all instances and only ever decremented, so each id issued is lower than every
    /// earlier one.
    /// </summary>
    private static int _nextSourceId = -3989000;
}
#endregion

#region Properties
internal sealed unsafe partial class VkSceneGBuffer
{
    // Last frame this G-buffer's scene-pass attachments were rendered into.
    public long WrittenFrame { get; set; } = -1L;

    // Last frame the deferred light pass wrote this G-buffer's light target.
    public long LightWrittenFrame { get; private set; } = -1L;

    // Last frame the compositor sampled this G-buffer's result. -1L ⇒ never sampled.
    public long LastUsedFrame { get; set; } = -1L;

    /// <summary>
    /// Copied from the target's DebugId in Create.
    /// </summary>
    public int TargetId { get; }
    public int Width { get; }
    public int Height { get; }
    public Vk.RenderPass RenderPass => _renderPass;
    public Vk.Framebuffer Framebuffer => _framebuffer;
    public Vk.ImageView LightView => _lightView;
    public Vk.ImageView LayerView(int layer) => _views[layer];
    public Vk.Sampler Sampler => _sampler;

    public bool LightHalfRes { get; private set; }
    /// <summary>
    /// Rounds up when halving, for example Width 1281 with LightHalfRes gives HalfExtent(1281) =
    /// 641.
    /// </summary>
    public int LightWidth => LightHalfRes ? HalfExtent(Width) : Width;
    public int LightHeight => LightHalfRes ? HalfExtent(Height) : Height;
    public bool HazeRegion { get; private set; }
    /// <summary>
    /// The haze option doubles only the width, so 641 becomes 1282; the light image, its
    /// framebuffer and BeginLight's render area all use this width.
    /// </summary>
    public int LightImageWidth => HazeRegion ? LightWidth * 2 : LightWidth;
    /// <summary>
    /// True only once BuildLight has created the light framebuffer, which means Create was given a
    /// non-null light pass.
    /// </summary>
    internal bool HasLightTarget => _lightFramebuffer.Handle != 0;
    internal Vk.Image LightImage => _lightImage;

    /// <summary>
    /// The G-buffer framebuffer reuses the target's depth view, so the target must be live, must
    /// have a depth attachment with a non-null view, and must be neither multisampled nor
    /// ping-pong.
    /// </summary>
    internal static bool Supports(VkRenderTarget target) =>
        target != null
        && !target.IsDisposed
        && target.HasDepthAttachment
        && !target.IsMultisampled
        && !target.IsPingPong
        && target.DepthAttachmentView.Handle != 0;
}
#endregion

#region Public API
internal sealed unsafe partial class VkSceneGBuffer
{
    // The light target is built only when a light pass is given; halfResLight halves
    // its extent, hazeRegion doubles its width.
    internal static VkSceneGBuffer Create(VkContext ctx, VkRenderTarget target,
                                          Vk.RenderPass lightPass = default, bool halfResLight = false,
                                          bool hazeRegion = false)
    {
        // Unsupported targets yield null rather than an exception, so callers must check the
        // result.
        if (!Supports(target))
            return null;

        // LightHalfRes and HazeRegion are set before the build steps run, because BuildLight reads
        // LightImageWidth and LightHeight, which derive from them.
        var buffer = new VkSceneGBuffer(ctx, target.DebugId, target.Width, target.Height);
        buffer.LightHalfRes = halfResLight;
        buffer.HazeRegion = hazeRegion;
        try
        {
            buffer.Build(target);
            if (lightPass.Handle != 0)
                buffer.BuildLight(lightPass);
            return buffer;
        }
        catch
        {
            // Dispose checks each handle for zero, so it can release whatever part of Build or
            // BuildLight finished before the throw.
            buffer.Dispose();
            throw;
        }
    }

    // The light target: a COLOR_ATTACHMENT that is also SAMPLED (the final
    // composite samples it).
    private void BuildLight(Vk.RenderPass lightPass)
    {
        // Must match the attachment format in CreateLightRenderPass, or the framebuffer will not
        // be compatible with the light pass.
        const Vk.Format LightFormat = Vk.Format.R32G32B32A32Uint;
        (_lightImage, _lightMemory) = _ctx.CreateImage(
            (uint)LightImageWidth, (uint)LightHeight, LightFormat,
            Vk.ImageTiling.Optimal,
            Vk.ImageUsageFlags.TransferSrcBit | Vk.ImageUsageFlags.ColorAttachmentBit | Vk.ImageUsageFlags.SampledBit,
            Vk.MemoryPropertyFlags.DeviceLocalBit);
        _lightView = _ctx.CreateImageView(_lightImage, LightFormat, Vk.ImageAspectFlags.ColorBit);
        _lightPass = lightPass;

        // A local copy lets its address serve as PAttachments; it stays valid until
        // CreateFramebuffer returns.
        Vk.ImageView attachment = _lightView;
        var info = new Vk.FramebufferCreateInfo
        {
            SType = Vk.StructureType.FramebufferCreateInfo,
            RenderPass = lightPass,
            AttachmentCount = 1,
            PAttachments = &attachment,
            Width = (uint)LightImageWidth,
            Height = (uint)LightHeight,
            Layers = 1
        };
        Vk.Result result = _ctx.Api.CreateFramebuffer(_ctx.Device, &info, null, out Vk.Framebuffer framebuffer);
        if (result != Vk.Result.Success)
            throw new InvalidOperationException($"deferred light framebuffer: {result}");
        // Stored only after success, so HasLightTarget stays false if creation throws.
        _lightFramebuffer = framebuffer;
    }

    // Its own one-color-attachment pass shape: final layout SHADER_READ_ONLY so the
    // final composite can sample it directly.
    internal static Vk.RenderPass CreateLightRenderPass(VkContext ctx)
    {
        const Vk.Format LightFormat = Vk.Format.R32G32B32A32Uint;
        // LoadOp DontCare discards earlier contents, so no clear values are passed in BeginLight
        // and the light pass must write every texel it relies on; StoreOp Store keeps the result
        // for the composite.
        var attachment = new Vk.AttachmentDescription
        {
            Format = LightFormat,
            Samples = Vk.SampleCountFlags.Count1Bit,
            LoadOp = Vk.AttachmentLoadOp.DontCare,
            StoreOp = Vk.AttachmentStoreOp.Store,
            StencilLoadOp = Vk.AttachmentLoadOp.DontCare,
            StencilStoreOp = Vk.AttachmentStoreOp.DontCare,
            InitialLayout = Vk.ImageLayout.Undefined,
            FinalLayout = Vk.ImageLayout.ShaderReadOnlyOptimal
        };
        var reference = new Vk.AttachmentReference
        {
            Attachment = 0,
            Layout = Vk.ImageLayout.ColorAttachmentOptimal
        };
        var subpass = new Vk.SubpassDescription
        {
            PipelineBindPoint = Vk.PipelineBindPoint.Graphics,
            ColorAttachmentCount = 1,
            PColorAttachments = &reference
        };
        // Stack memory is enough because info points at it only for the duration of this method.
        Vk.SubpassDependency* deps = stackalloc Vk.SubpassDependency[2];
        // Entry: any earlier attachment write → this pass's sample-read and write.
        deps[0] = new Vk.SubpassDependency
        {
            SrcSubpass = uint.MaxValue,
            DstSubpass = 0,
            SrcStageMask = Vk.PipelineStageFlags.FragmentShaderBit | Vk.PipelineStageFlags.ColorAttachmentOutputBit,
            DstStageMask = Vk.PipelineStageFlags.FragmentShaderBit | Vk.PipelineStageFlags.ColorAttachmentOutputBit,
            SrcAccessMask = Vk.AccessFlags.ColorAttachmentWriteBit,
            DstAccessMask = Vk.AccessFlags.ShaderReadBit | Vk.AccessFlags.ColorAttachmentWriteBit
        };
        // Exit: this light write → the compositor's later sample.
        deps[1] = new Vk.SubpassDependency
        {
            SrcSubpass = 0,
            DstSubpass = uint.MaxValue,
            SrcStageMask = Vk.PipelineStageFlags.ColorAttachmentOutputBit,
            DstStageMask = Vk.PipelineStageFlags.FragmentShaderBit,
            SrcAccessMask = Vk.AccessFlags.ColorAttachmentWriteBit,
            DstAccessMask = Vk.AccessFlags.ShaderReadBit
        };
        var info = new Vk.RenderPassCreateInfo
        {
            SType = Vk.StructureType.RenderPassCreateInfo,
            AttachmentCount = 1,
            PAttachments = &attachment,
            SubpassCount = 1,
            PSubpasses = &subpass,
            DependencyCount = 2,
            PDependencies = deps
        };
        Vk.Result result = ctx.Api.CreateRenderPass(ctx.Device, &info, null, out Vk.RenderPass pass);
        if (result != Vk.Result.Success)
            throw new InvalidOperationException($"deferred light render pass: {result}");
        // Called while attachment, subpass and deps are still alive on this stack frame, since
        // info points at them.
        ctx.RegisterRenderPassRecipe(pass, &info);
        return pass;
    }

    internal void BeginLight(Vk.CommandBuffer cmd)
    {
        // No clear values are given because the light attachment's LoadOp is DontCare.
        var begin = new Vk.RenderPassBeginInfo
        {
            SType = Vk.StructureType.RenderPassBeginInfo,
            RenderPass = _lightPass,
            Framebuffer = _lightFramebuffer,
            RenderArea = new Vk.Rect2D(new Vk.Offset2D(0, 0),
                                       new Vk.Extent2D((uint)LightImageWidth, (uint)LightHeight))
        };
        // The context is notified before the pass begins here and after it ends in EndLight, so
        // the notifications bracket the recorded pass.
        _ctx.NotifyRenderPassBegin(cmd);
        _ctx.Api.CmdBeginRenderPass(cmd, &begin, Vk.SubpassContents.Inline);
    }

    internal void EndLight(Vk.CommandBuffer cmd, bool written)
    {
        _ctx.Api.CmdEndRenderPass(cmd);
        _ctx.NotifyRenderPassEnd(cmd);
        _ctx.InsertDiagRenderPassBarrier(cmd, "Scene.DeferredLight");
        // Passing false leaves LightWrittenFrame at its last value, so readers can tell the light
        // target was not refreshed this frame.
        if (written)
            LightWrittenFrame = _ctx.FrameCounter;
    }

    // Sampling handles for the visualizer's light pass (ids are process-unique).
    internal VkVisualizerLightRenderer.Source Source(int layer)
    {
        // All three layers share the one point sampler; only the id and view differ per layer.
        return new VkVisualizerLightRenderer.Source(_sourceIds[layer], _views[layer], _sampler);
    }

    internal Vk.Image LayerImage(int layer) => _images[layer];

    internal void Begin(Vk.CommandBuffer cmd)
    {
        // Four values, one per attachment. ClearValue is a union, so an all-zero color entry read
        // as depth/stencil gives depth 0 and stencil 0 for slot 3, if the G-buffer pass clears
        // depth.
        var clears = stackalloc Vk.ClearValue[4];
        for (int i = 0; i < 4; i++)
            clears[i] = new Vk.ClearValue(new Vk.ClearColorValue(0f, 0f, 0f, 0f));

        var begin = new Vk.RenderPassBeginInfo
        {
            SType = Vk.StructureType.RenderPassBeginInfo,
            RenderPass = _renderPass,
            Framebuffer = _framebuffer,
            RenderArea = new Vk.Rect2D(new Vk.Offset2D(0, 0), new Vk.Extent2D((uint)Width, (uint)Height)),
            ClearValueCount = 4,
            PClearValues = clears
        };
        _ctx.NotifyRenderPassBegin(cmd);
        _ctx.Api.CmdBeginRenderPass(cmd, &begin, Vk.SubpassContents.Inline);
    }

    internal void End(Vk.CommandBuffer cmd)
    {
        _ctx.Api.CmdEndRenderPass(cmd);
        _ctx.NotifyRenderPassEnd(cmd);
        // Unlike EndLight, this does not stamp a frame; callers set WrittenFrame themselves
        // through its public setter.
        _ctx.InsertDiagRenderPassBarrier(cmd, "Scene.GBuffer");
    }
}
#endregion

#region Build
internal sealed unsafe partial class VkSceneGBuffer
{
    private VkSceneGBuffer(VkContext ctx, int targetId, int width, int height)
    {
        _ctx = ctx;
        TargetId = targetId;
        Width = width;
        Height = height;
    }

    private void Build(VkRenderTarget target)
    {
        // Each layer gets an RGBA16F image, its view and a fresh id. A throw partway through
        // leaves earlier layers for Dispose to release.
        for (int i = 0; i < _images.Length; i++)
        {
            (_images[i], _memory[i]) = _ctx.CreateImage(
                (uint)Width, (uint)Height, Vk.Format.R16G16B16A16Sfloat,
                Vk.ImageTiling.Optimal,
                Vk.ImageUsageFlags.TransferSrcBit | Vk.ImageUsageFlags.ColorAttachmentBit | Vk.ImageUsageFlags.SampledBit,
                Vk.MemoryPropertyFlags.DeviceLocalBit);
            _views[i] = _ctx.CreateImageView(_images[i], Vk.Format.R16G16B16A16Sfloat, Vk.ImageAspectFlags.ColorBit);
            // Interlocked makes concurrent Create calls draw distinct ids from the shared counter.
            _sourceIds[i] = Interlocked.Decrement(ref _nextSourceId);
        }

        // Exact point sample, clamped to the edge.
        _sampler = _ctx.CreateSampler(Vk.Filter.Nearest, Vk.Filter.Nearest,
                                      Vk.SamplerAddressMode.ClampToEdge,
                                      Vk.SamplerAddressMode.ClampToEdge);

        // A new render pass is made for each buffer; its attachment order must match the four
        // views set up below.
        _renderPass = VkSceneMeshPipeline.CreateGBufferRenderPass(_ctx);

        Vk.ImageView* attachments = stackalloc Vk.ImageView[4];
        for (int i = 0; i < _views.Length; i++)
            attachments[i] = _views[i];
        // The depth view belongs to the target; Dispose does not destroy it.
        attachments[3] = target.DepthAttachmentView;

        var info = new Vk.FramebufferCreateInfo
        {
            SType = Vk.StructureType.FramebufferCreateInfo,
            RenderPass = _renderPass,
            AttachmentCount = 4,
            PAttachments = attachments,
            Width = (uint)Width,
            Height = (uint)Height,
            Layers = 1
        };
        Vk.Result result = _ctx.Api.CreateFramebuffer(_ctx.Device, &info, null, out Vk.Framebuffer framebuffer);
        if (result != Vk.Result.Success)
            throw new InvalidOperationException($"G-buffer framebuffer: {result}");
        _framebuffer = framebuffer;
    }

    /// <summary>
    /// Rounds up so odd extents are not lost, for example 5 gives 3, 4 gives 2 and 1 gives 1.
    /// </summary>
    internal static int HalfExtent(int n) => (n + 1) / 2;  // ceil(n/2)
}
#endregion

#region Cleanup
internal sealed unsafe partial class VkSceneGBuffer
{
    public void Dispose()
    {
        // Repeated calls, including the one from Create's catch, do nothing after the first.
        if (_disposed)
            return;

        _disposed = true;
        // Destruction is deferred through the context, and framebuffers are queued ahead of the
        // views and images they reference. The light render pass came from the caller, so it is
        // not released here.
        if (_framebuffer.Handle != 0)
            _ctx.DeferDestroyFramebuffer(_framebuffer);
        if (_renderPass.Handle != 0)
            _ctx.DeferDestroyRenderPass(_renderPass);
        if (_sampler.Handle != 0)
            _ctx.DeferDestroySampler(_sampler);
        if (_lightFramebuffer.Handle != 0)
            _ctx.DeferDestroyFramebuffer(_lightFramebuffer);
        if (_lightView.Handle != 0)
            _ctx.DeferDestroyImageView(_lightView);
        if (_lightImage.Handle != 0)
            _ctx.DeferDestroyImage(_lightImage);
        if (_lightMemory.Handle != 0)
            _ctx.DeferFreeMemory(_lightMemory);
        // For each layer the view is queued before its image and the image before its memory, so
        // no object is queued ahead of something built on it.
        for (int i = 0; i < _images.Length; i++)
        {
            if (_views[i].Handle != 0)
                _ctx.DeferDestroyImageView(_views[i]);
            if (_images[i].Handle != 0)
                _ctx.DeferDestroyImage(_images[i]);
            if (_memory[i].Handle != 0)
                _ctx.DeferFreeMemory(_memory[i]);
        }
    }
}
#endregion
