using TorveRia.Common.Enums.Graphics;
using TorveRia.Common.Graphics;
using TorveRia.Common.Interfaces.Graphics;
using Silk.NET.Vulkan;
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Threading;
using System.Text;
using NLog;


namespace ValdeZa.Vulkan.VkBackend;

/// <summary>
/// A Vulkan render target that supports two color attachments for ping-pong rendering.
/// Swap() toggles which color texture is "current" (will be written to) and which is "previous" (can be sampled).
///
/// MSAA: When Samples > 1, renders into multi-sampled images, then resolves to single-sample color textures.
/// </summary>
public sealed partial class VkRenderTarget : IRenderTarget
{
    // LS_DEBUG_RT_TRACE=1: log every RT create/dispose with a caller stack.
    private static readonly bool _rtTraceEnabled =
        Environment.GetEnvironmentVariable("LS_DEBUG_RT_TRACE") == "1";
    private static readonly Logger _rtLogger = LogManager.GetCurrentClassLogger();
    private static readonly ConcurrentDictionary<string, byte> _seenCreateStacks = new();
    private static readonly ConcurrentDictionary<string, byte> _seenDisposeStacks = new();
    private static long _rtCreateCount;
    private static long _rtDisposeCount;
    private static int s_nextDebugId;
    public int DebugId { get; private set; }
    private static string CaptureRtStack()
    {
        // Skip this method and its direct caller (TraceCreate/TraceDispose) so the logged stack
        // starts at the code that created or disposed the target.
        var st = new StackTrace(2, false);
        var sb = new StringBuilder();
        // At most 12 frames with a named declaring type are kept; frames without a method or type
        // are skipped and do not count toward the 12.
        for (int i = 0, captured = 0; i < st.FrameCount && captured < 12; i++)
        {
            var f = st.GetFrame(i);
            var m = f?.GetMethod();
            if (m == null) continue;
            var typeName = m.DeclaringType?.Name;
            if (string.IsNullOrEmpty(typeName)) continue;
            if (sb.Length > 0) sb.Append("\n   -> ");
            sb.Append(typeName).Append('.').Append(m.Name);
            captured++;
        }
        return sb.ToString();
    }

    private static void TraceCreate(int w, int h, TextureFormat fmt, bool pingPong, bool msaa)
    {
        if (!_rtTraceEnabled) return;
        long n = Interlocked.Increment(ref _rtCreateCount);
        string stack = CaptureRtStack();
        // Each distinct creation stack is logged once in full; repeats only log every 50th
        // creation (e.g. #50, #100) to keep the log readable when targets churn per frame.
        if (_seenCreateStacks.TryAdd(stack, 1))
            _rtLogger.Info("[RT_CREATE #{Count}] {W}x{H} fmt={Fmt} pingPong={PP} msaa={MSAA} stack=\n   -> {Stack}",
                n, w, h, fmt, pingPong, msaa, stack);
        else if ((n % 50) == 0)
            _rtLogger.Info("[RT_CREATE #{Count}] (repeat stack) {W}x{H} fmt={Fmt}", n, w, h, fmt);
    }
    private static void TraceDispose(int w, int h, TextureFormat fmt)
    {
        if (!_rtTraceEnabled) return;
        long n = Interlocked.Increment(ref _rtDisposeCount);
        string stack = CaptureRtStack();
        // Same once-per-stack rule as creation: a new dispose stack is logged in full, repeats
        // only on every 50th disposal.
        if (_seenDisposeStacks.TryAdd(stack, 1))
            _rtLogger.Info("[RT_DISPOSE #{Count}] {W}x{H} fmt={Fmt} stack=\n   -> {Stack}",
                n, w, h, fmt, stack);
        else if ((n % 50) == 0)
            _rtLogger.Info("[RT_DISPOSE #{Count}] (repeat stack) {W}x{H} fmt={Fmt}", n, w, h, fmt);
    }

    private readonly VkContext _ctx;
    private readonly bool _pingPong;
    private readonly bool _isMsaa;
    private readonly int _samples;
    private readonly Format _colorFormat;

    private readonly VkTexture _colorA;
    private readonly VkTexture _colorB;

    // MSAA intermediate images (only created when Samples > 1). One per color attachment.
    private Image _msColorImageA;
    private DeviceMemory _msColorMemoryA;
    private ImageView _msColorViewA;
    private Image _msColorImageB;
    private DeviceMemory _msColorMemoryB;
    private ImageView _msColorViewB;

    // Depth/stencil attachment — per-RT, independent of MSAA.
    private Image _depthImage;
    private DeviceMemory _depthMemory;
    private ImageView _depthView;          // framebuffer depth attachment (+ stencil when present)
    private ImageView _depthSampleView;    // VK_IMAGE_ASPECT_DEPTH_BIT only — for sampling depth in shaders
    private readonly bool _hasDepth;

    private RenderPass _renderPass;
    private RenderPass _continueRenderPass;

    private Framebuffer _framebuffer;
    private Framebuffer _fbForA;
    private Framebuffer _fbForB;
    private bool _swapped;
    private bool _disposed;

    internal bool IsDisposed => _disposed;

    /// <summary>True once actual rendering content has been written.</summary>
    internal bool HasContent { get; set; }

    public int Width { get; }
    public int Samples => _samples;
    public int Height { get; }
    internal string Origin { get; }

    internal TextureFormat ColorFormat { get; }

    /// <summary>True if this RT has a depth/stencil attachment allocated.</summary>
    internal bool HasDepthAttachment => _hasDepth;

    /// <summary>
    /// Depth image underlying this RT's depth views.
    /// </summary>
    internal Image DepthImage => _depthImage;
    internal ImageView DepthSampleView => _depthSampleView;
    internal bool IsMultisampled => _isMsaa;
    internal bool IsPingPong => _pingPong;

    /// <summary>
    /// Depth/stencil image view bound in this RT's framebuffer.
    /// </summary>
    internal ImageView DepthAttachmentView => _depthView;

    /// <summary>
    /// When not ping-pong, _swapped never changes the result, so _colorA is always the current
    /// color texture.
    /// </summary>
    public ITexture ColorTexture => _swapped && _pingPong ? _colorB : _colorA;

    /// <summary>The second MRT color texture; null for ping-pong targets.</summary>
    public ITexture SecondColorTexture => !_pingPong ? _colorB : null;

    /// <summary>
    /// For ping-pong targets, returns the texture from the previous frame state.
    /// Null if not ping-pong.
    /// </summary>
    public ITexture PreviousTexture => _pingPong ? (_swapped ? _colorA : _colorB) : null;

    public nint NativeHandle => (nint)_framebuffer.Handle;

    internal RenderPass VkRenderPass => _renderPass;

    internal Framebuffer VkFramebuffer => _framebuffer;

    // ------------------------------------------------------------------ constructor

    /// <summary>Resolve the VkTexture for a given color attachment index (0=primary, 1=second).</summary>
    internal VkTexture GetColorTexture(int attachmentIndex)
    {
        // Index 1 is only meaningful for a second MRT color target; ping-pong targets reuse
        // _colorB as the alternate buffer and so return null here.
        return attachmentIndex switch
        {
            0 => _swapped && _pingPong ? _colorB : _colorA,
            1 => !_pingPong && _colorB != null ? _colorB : null,
            _ => null
        };
    }

    internal VkRenderTarget(VkContext ctx, RenderTargetDesc desc)
    {
        _ctx      = ctx;
        Origin    = VkGraphicsDevice.CaptureOrigin();
        Width     = desc.Width;
        Height    = desc.Height;
        ColorFormat = desc.ColorFormat;
        _pingPong = desc.PingPong;
        _hasDepth = desc.HasDepth;

        // Determine effective sample count.
        int requestedSamples = Math.Max(1, desc.Samples);
        // The requested count is clamped to at least 1 and then lowered to what the device
        // supports, so _samples may be smaller than desc.Samples.
        _samples = ctx.SupportedSampleCount(requestedSamples);
        _isMsaa = _samples > 1;

        _colorFormat = VkEnumMapping.ToVkFormat(desc.ColorFormat);

        TraceCreate(desc.Width, desc.Height, desc.ColorFormat, desc.PingPong, _isMsaa);

        // Create color attachment textures (single-sample — these are resolve targets or ping-pong storage).
        TextureDesc textureDesc = new TextureDesc(desc.Width, desc.Height,
            desc.ColorFormat, desc.Filter, desc.Filter,
            TextureWrap.ClampToEdge, TextureWrap.ClampToEdge, 1);

        // Color textures are always single-sample; with MSAA they receive the resolve, otherwise
        // they are drawn into directly.
        _colorA = new VkTexture(ctx, textureDesc, "VkRenderTarget._colorA");

        // Need color B for ping-pong or second MRT color
        if (desc.PingPong || desc.HasSecondColor)
        {
            // _colorB stays null unless ping-pong or a second color is requested; later code
            // checks it for null before use.
            _colorB = new VkTexture(ctx, textureDesc, "VkRenderTarget._colorB");
        }

        // Create MSAA intermediate images if needed
        if (_isMsaa)
        {
            var sampleFlags = VkEnumMapping.ToVkSampleCount(_samples);

            // MSAA color image A
            CreateMsaaColorImage(out _msColorImageA, out _msColorMemoryA, out _msColorViewA, sampleFlags);

            // MSAA color image B (for multi-attachment RTs: second color)
            if (desc.HasSecondColor)
            {
                // With MSAA and ping-pong but no second color, only image A is created; B stays at
                // a zero handle, which Clear checks before touching it.
                CreateMsaaColorImage(out _msColorImageB, out _msColorMemoryB, out _msColorViewB, sampleFlags);
            }

        }

        // Depth/stencil — independent of MSAA.
        if (_hasDepth)
        {
            CreateDepthImage();
        }

        // The render pass must exist before any framebuffer, because both framebuffers reference
        // _renderPass.
        CreateRenderPass(desc);

        CreateFramebuffer(desc);

        // Create swap framebuffer for ping-pong targets
        if (_pingPong && _colorB != null)
        {
            _fbForA = _framebuffer;  // _colorA is always attachment 0 when not swapped
            // The swap framebuffer has one color view (plus the MSAA view when multisampled) and
            // depth; it matches _renderPass only when that pass has a single color attachment,
            // which holds here because ping-pong excludes a second color.
            _fbForB = CreateSwapFramebuffer(_colorB);
        }

        DebugId = Interlocked.Increment(ref s_nextDebugId);
        _rtLogger.Log(VkHandleLog.Level, "[VKRT #{Id}] CREATE {W}x{H} {Fmt} pingPong={PP} msaa={MSAA}x depth={D} fb=0x{Fb:X} rp=0x{Rp:X} colorA=VkTexture#{CA}{ColorB} thread={Tid}",
            DebugId, Width, Height, ColorFormat, _pingPong, _samples,
            _hasDepth, _framebuffer.Handle, _renderPass.Handle, _colorA.DebugId,
            _colorB != null ? $" colorB=VkTexture#{_colorB.DebugId}" : "",
            Environment.CurrentManagedThreadId);
        ctx?.RecordGpuOp($"CREATE VkRenderTarget#{DebugId} {Width}x{Height} {ColorFormat}");
    }

    private unsafe void CreateMsaaColorImage(out Image image, out DeviceMemory memory, out ImageView view, SampleCountFlags sampleCount)
    {
        // Only used as a render attachment and resolved into the single-sample texture, so it
        // never needs sampled or transfer-source usage.
        var usage = ImageUsageFlags.ColorAttachmentBit | ImageUsageFlags.TransferDstBit; // Transient MSAA — no sampling needed

        var (img, mem) = _ctx.CreateImage(
            (uint)Width, (uint)Height,
            _colorFormat, ImageTiling.Optimal,
            usage,
            MemoryPropertyFlags.DeviceLocalBit,
            samples: sampleCount);
        image = img;
        memory = mem;

        view = _ctx.CreateImageView(image, _colorFormat, ImageAspectFlags.ColorBit);

        // Transition to ColorAttachmentOptimal
        _ctx.TransitionImageLayout(image, _colorFormat,
            ImageLayout.Undefined, ImageLayout.ColorAttachmentOptimal);
    }

    private void CreateDepthImage()
    {
        var depthFormat = _ctx.DepthFormat;

        // MSAA depth must match the color sample count so it can be attached alongside MSAA color.
        // For single-sample RTs depth stays at 1x.
        SampleCountFlags depthSamples = _isMsaa
            ? VkEnumMapping.ToVkSampleCount(_samples)
            : SampleCountFlags.Count1Bit;

        var usage = ImageUsageFlags.DepthStencilAttachmentBit | ImageUsageFlags.TransferSrcBit;

        // Attach depth as a sampled texture only when the depth format is
        // sampled-image capable on this device. When not sampleable, the
        // sampling view stays null.
        bool sampleable = _ctx.DepthFormatSampleable;
        if (sampleable)
            usage |= ImageUsageFlags.SampledBit;

        var (img, mem) = _ctx.CreateImage(
            (uint)Width, (uint)Height,
            depthFormat,
            ImageTiling.Optimal,
            usage,
            MemoryPropertyFlags.DeviceLocalBit,
            samples: depthSamples);
        _depthImage  = img;
        _depthMemory = mem;

        // The attachment view uses the context's aspect flags (depth plus stencil when the format
        // has stencil); the sample view is depth-only, because a shader can read only one aspect
        // through a view.
        _depthView = _ctx.CreateImageView(_depthImage, depthFormat, _ctx.DepthAspectFlags);
        if (sampleable)
            _depthSampleView = _ctx.CreateImageView(_depthImage, depthFormat, ImageAspectFlags.DepthBit);
    }

    private unsafe void CreateFramebuffer(RenderTargetDesc desc)
    {
        // Build attachments array
        // Without MSAA: [colorA, colorB?, depthStencil?]
        // With MSAA: [msColorA, msColorB?, resolveColorA, resolveColorB?, depthStencil?]
        int colorCount = 1 + (desc.HasSecondColor ? 1 : 0);
        // With MSAA every color attachment gets a multisampled image plus a single-sample resolve
        // image. Example: second color plus depth gives 2 + 2 + 1 = 5 attachments.
        int msCount = _isMsaa ? colorCount : 0;  // MSAA resolve doubled color attachments
        int depthCount = _hasDepth ? 1 : 0;
        int totalAttachments = colorCount + msCount + depthCount;

        ImageView* attachments = stackalloc ImageView[totalAttachments];

        int idx = 0;
        // This order must match the attachment indices used by the render pass; reordering here
        // breaks framebuffer compatibility.
        if (_isMsaa)
        {
            // MSAA attachments first
            attachments[idx++] = _msColorViewA;
            if (desc.HasSecondColor) attachments[idx++] = _msColorViewB;

            // Resolve attachments
            attachments[idx++] = _colorA.VkImageView;
            if (desc.HasSecondColor && _colorB != null) attachments[idx++] = _colorB.VkImageView;
        }
        else
        {
            attachments[idx++] = _colorA.VkImageView;
            if (desc.HasSecondColor && _colorB != null)
                attachments[idx++] = _colorB.VkImageView;
        }

        // Depth/stencil — always last.
        if (_hasDepth) attachments[idx++] = _depthView;

        var fbInfo = new FramebufferCreateInfo
        {
            SType = StructureType.FramebufferCreateInfo,
            RenderPass = _renderPass,
            AttachmentCount = (uint)totalAttachments,
            PAttachments = attachments,
            Width = (uint)Width,
            Height = (uint)Height,
            Layers = 1,
        };

        // _framebuffer is a field, so it is pinned for the duration of the native call that writes
        // the handle into it.
        fixed (Framebuffer* framebufferPtr = &_framebuffer)
        {
            Result result = _ctx.Api.CreateFramebuffer(_ctx.Device, &fbInfo, null, framebufferPtr);
            if (result != Result.Success)
                throw new InvalidOperationException($"Failed to create framebuffer: {result}");
        }
    }

    private unsafe Framebuffer CreateSwapFramebuffer(VkTexture frontTexture)
    {
        // Simple ping-pong: optional MSAA color + single color + optional depth/stencil, with depth last
        // to mirror the main-framebuffer attachment ordering.
        int count = 1 + (_isMsaa ? 1 : 0) + (_hasDepth ? 1 : 0);
        ImageView* attachments = stackalloc ImageView[count];
        int idx = 0;
        if (_isMsaa) attachments[idx++] = _msColorViewA;
        attachments[idx++] = frontTexture.VkImageView;
        // Depth stays last so attachment indices match the main framebuffer built against the same
        // render pass.
        if (_hasDepth) attachments[idx++] = _depthView;

        var fbInfo = new FramebufferCreateInfo
        {
            SType = StructureType.FramebufferCreateInfo,
            RenderPass = _renderPass,
            AttachmentCount = (uint)count,
            PAttachments = attachments,
            Width = (uint)Width,
            Height = (uint)Height,
            Layers = 1,
        };

        Result result = _ctx.Api.CreateFramebuffer(_ctx.Device, &fbInfo, null, out Framebuffer fb);
        if (result != Result.Success)
            throw new InvalidOperationException($"Failed to create swap framebuffer: {result}");
        return fb;
    }

    // ------------------------------------------------------------------ public API

    public void Swap()
    {
        // Non-ping-pong targets and targets without _colorB ignore Swap, leaving _framebuffer
        // unchanged.
        if (!_pingPong || _colorB == null) return;
        _swapped = !_swapped;

        // Ensure the new target texture is writable (COLOR_ATTACHMENT_OPTIMAL).
        VkTexture target = _swapped ? _colorB : _colorA;
        // The new write target may still be in ShaderReadOnlyOptimal after the previous frame's
        // sampling, so it is moved back before drawing.
        if (target.CurrentLayout != ImageLayout.ColorAttachmentOptimal)
        {
            _ctx.TransitionImageLayout(target.VkImage, _colorFormat, target.CurrentLayout, ImageLayout.ColorAttachmentOptimal);
            target.CurrentLayout = ImageLayout.ColorAttachmentOptimal;
        }

        // _fbForA and _fbForB are set only for ping-pong targets, which the early return
        // guarantees here.
        _framebuffer = _swapped ? _fbForB : _fbForA;
    }

    public unsafe void Clear(float r, float g, float b, float a)
    {
        VkTexture target = _swapped && _pingPong ? _colorB : _colorA;

        CommandBuffer ordered = VkRenderStateManager.CurrentFrameOrderedCommands;
        // Inside a frame the clear is recorded into the frame's ordered command buffer so it keeps
        // its place relative to other work; otherwise a one-off buffer is opened and submitted
        // below.
        CommandBuffer cmd = ordered.Handle != 0 ? ordered : _ctx.BeginSingleTimeCommands("Clear");

        // No command buffer available: nothing is cleared and HasContent stays unchanged.
        if (cmd.Handle == 0) return;

        var clearColor = new ClearColorValue { Float32_0 = r, Float32_1 = g, Float32_2 = b, Float32_3 = a };
        var range = new ImageSubresourceRange
        {
            AspectMask = ImageAspectFlags.ColorBit,
            BaseMipLevel = 0,
            LevelCount = 1,
            BaseArrayLayer = 0,
            LayerCount = 1,
        };

        // Clear the resolve target(s)
        _ctx.TransitionImageLayoutInCmd(cmd, target.VkImage, target.CurrentLayout, ImageLayout.TransferDstOptimal);
        _ctx.Api.CmdClearColorImage(cmd, target.VkImage, ImageLayout.TransferDstOptimal,
            &clearColor, 1, &range);
        // After clearing, the target is left readable by shaders, so a later draw must call
        // PrepareForRendering first.
        _ctx.TransitionImageLayoutInCmd(cmd, target.VkImage, ImageLayout.TransferDstOptimal, ImageLayout.ShaderReadOnlyOptimal);
        target.CurrentLayout = ImageLayout.ShaderReadOnlyOptimal;

        // Also clear second texture if present (non-ping-pong only)
        if (_colorB != null && !_pingPong)
        {
            // Both color targets of an MRT target are cleared to the same color.
            _ctx.TransitionImageLayoutInCmd(cmd, _colorB.VkImage, _colorB.CurrentLayout, ImageLayout.TransferDstOptimal);
            _ctx.Api.CmdClearColorImage(cmd, _colorB.VkImage, ImageLayout.TransferDstOptimal,
                &clearColor, 1, &range);
            _ctx.TransitionImageLayoutInCmd(cmd, _colorB.VkImage, ImageLayout.TransferDstOptimal, ImageLayout.ShaderReadOnlyOptimal);
            _colorB.CurrentLayout = ImageLayout.ShaderReadOnlyOptimal;
        }

        // Also clear MSAA intermediate images to prevent stale data bleeding through
        if (_isMsaa)
        {
            ClearMsaaImageInCmd(cmd, _msColorImageA, &clearColor, &range);
            if (_msColorImageB.Handle != 0)
                ClearMsaaImageInCmd(cmd, _msColorImageB, &clearColor, &range);
        }

        // Only the one-off buffer is ended and submitted here; the frame's ordered buffer is
        // submitted by its owner.
        if (ordered.Handle == 0)
            _ctx.EndSingleTimeCommands(cmd, "Clear", true);

        HasContent = true;
    }

    private unsafe void ClearMsaaImageInCmd(CommandBuffer cmd, Image image, ClearColorValue* clearColor, ImageSubresourceRange* range)
    {
        // Assumes the MSAA image is in ColorAttachmentOptimal, the layout it is created in and
        // returned to after each clear.
        _ctx.TransitionImageLayoutInCmd(cmd, image, ImageLayout.ColorAttachmentOptimal, ImageLayout.TransferDstOptimal);
        _ctx.Api.CmdClearColorImage(cmd, image, ImageLayout.TransferDstOptimal, clearColor, 1, range);
        _ctx.TransitionImageLayoutInCmd(cmd, image, ImageLayout.TransferDstOptimal, ImageLayout.ColorAttachmentOptimal);
    }

    // ------------------------------------------------------------------ VkRenderState integration

    /// <summary>
    /// Prepare the color texture(s) for rendering (transition to color attachment layout).
    /// </summary>
    internal void PrepareForRendering()
    {
        VkTexture target = _swapped && _pingPong ? _colorB : _colorA;
        if (target.CurrentLayout != ImageLayout.ColorAttachmentOptimal)
        {
            // Records into and submits a separate transition; use PrepareForRenderingInCmd when
            // recording into an existing command buffer.
            _ctx.TransitionImageLayout(target.VkImage, _colorFormat, target.CurrentLayout, ImageLayout.ColorAttachmentOptimal);
            target.CurrentLayout = ImageLayout.ColorAttachmentOptimal;
        }
    }

    /// <summary>
    /// Prepare using an explicit command buffer (for command-buffer-based rendering).
    /// </summary>
    internal void PrepareForRenderingInCmd(CommandBuffer cmd)
    {
        VkTexture target = _swapped && _pingPong ? _colorB : _colorA;
        if (target.CurrentLayout != ImageLayout.ColorAttachmentOptimal)
        {
            _ctx.TransitionImageLayoutInCmd(cmd, target.VkImage, target.CurrentLayout, ImageLayout.ColorAttachmentOptimal);
            target.CurrentLayout = ImageLayout.ColorAttachmentOptimal;
        }
    }

    /// <summary>
    /// Begin a continuation render pass for mid-frame command buffer flush.
    /// Returns false when no continuation render pass exists.
    /// </summary>
    internal bool BeginRenderPassContinue(CommandBuffer cmd)
    {
        // _continueRenderPass is only set in CreateRenderPass; a zero handle means no continuation
        // pass was built for this target.
        if (_continueRenderPass.Handle == 0)
            return false;

        BeginRenderPassCore(cmd, _continueRenderPass);
        return true;
    }

    /// <summary>
    /// Begin this render target's render pass inside the given command buffer.
    /// </summary>
    internal void BeginRenderPass(CommandBuffer cmd)
    {
        BeginRenderPassCore(cmd, _renderPass);
    }

    /// <summary>
    /// End the render pass and reset layout tracking.
    /// </summary>
    internal void EndRenderPass(CommandBuffer cmd)
    {
        _ctx.Api.CmdEndRenderPass(cmd);
        _ctx.NotifyRenderPassEnd(cmd);
        _ctx.InsertDiagRenderPassBarrier(cmd, "RenderTarget");

        VkTexture target = _swapped && _pingPong ? _colorB : _colorA;
        // Only the tracked layout is updated here; the render pass itself is expected to leave the
        // attachment in ShaderReadOnlyOptimal.
        target.CurrentLayout = ImageLayout.ShaderReadOnlyOptimal;

        // Mark secondary non-ping-pong color texture as readable too
        if (_isMsaa && !_pingPong && _colorB != null)
        {
            _colorB.CurrentLayout = ImageLayout.ShaderReadOnlyOptimal;
        }

        // Mark this target as having rendered content
        HasContent = true;
    }

    public void Dispose()
    {
        // Disposal is idempotent; repeated calls return before any resource is released twice.
        if (_disposed) return;
        _disposed = true;
        TraceDispose(Width, Height, ColorFormat);
        _rtLogger.Log(VkHandleLog.Level, "[VKRT #{Id}] DISPOSE {W}x{H} {Fmt} thread={Tid}",
            DebugId, Width, Height, ColorFormat,
            Environment.CurrentManagedThreadId);
        _ctx?.RecordGpuOp($"DISPOSE VkRenderTarget#{DebugId} {Width}x{Height} {ColorFormat}");

        // For ping-pong, _framebuffer aliases one of _fbForA/_fbForB, so only those two are
        // destroyed, which avoids freeing the same handle twice.
        if (_fbForB.Handle != 0)
        {
            // Ping-pong: defer both framebuffers
            _ctx.DeferDestroyFramebuffer(_fbForA);
            _ctx.DeferDestroyFramebuffer(_fbForB);
        }
        else
        {
            _ctx.DeferDestroyFramebuffer(_framebuffer);
        }

        // Unregister the render passes from the context's sample and recipe
        // caches before their deferred destruction.
        _ctx.UnregisterRenderPassSamples(_continueRenderPass);
        _ctx.UnregisterRenderPassSamples(_renderPass);
        _ctx.UnregisterRenderPassRecipe(_continueRenderPass);
        _ctx.UnregisterRenderPassRecipe(_renderPass);

        if (_continueRenderPass.Handle != 0)
        {
            _ctx.DeferDestroyRenderPass(_continueRenderPass);
            _continueRenderPass = default;
        }

        if (_renderPass.Handle != 0)
            _ctx.DeferDestroyRenderPass(_renderPass);

        // Defer MSAA and depth resource destruction.
        _ctx.DeferDestroyImageView(_msColorViewA);
        _ctx.DeferDestroyImage(_msColorImageA);
        _ctx.DeferFreeMemory(_msColorMemoryA);

        _ctx.DeferDestroyImageView(_msColorViewB);
        _ctx.DeferDestroyImage(_msColorImageB);
        _ctx.DeferFreeMemory(_msColorMemoryB);

        _ctx.DeferDestroyImageView(_depthView);
        _ctx.DeferDestroyImageView(_depthSampleView);
        _ctx.DeferDestroyImage(_depthImage);
        _ctx.DeferFreeMemory(_depthMemory);

        // The color textures own their own images and are released through their own Dispose.
        _colorA.Dispose();
        _colorB?.Dispose();
    }
}
