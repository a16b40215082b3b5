using System.Drawing;
using System.Drawing.Imaging;
using TorveRia.Common.Interfaces.Graphics;
using NLog;
using Silk.NET.Vulkan;
using Image = Silk.NET.Vulkan.Image;

namespace ValdeZa.Vulkan.VkBackend;

/// <summary>
/// Vulkan texture blend combiner.
/// </summary>
public sealed partial class VkTextureCombiner : ITextureCombiner
{
    private static readonly NLog.Logger Logger = NLog.LogManager.GetCurrentClassLogger();
    
    private readonly VkContext _ctx;
    private readonly VkGraphicsDevice? _graphicsDevice;
    
    // Cached pipeline and render pass for blending
    private VkBlendPipeline? _blendPipeline;
    private RenderPass _blendRenderPass;
    private bool _initialized;
    
    // Framebuffer cache per target texture (keyed by texture handle/ID)
    private readonly Dictionary<int, Framebuffer> _framebufferCache = new();
    
    // Cached delegate for texture-eviction registration, so the same instance
    // can be unregistered on dispose.
    private readonly System.Action<int> _fbEvictionCallback;
    
    // Disposal guard
    private bool _disposed;

    public VkTextureCombiner(VkContext ctx, IGraphicsDevice graphicsDevice)
    {
        _ctx = ctx;
        // This is null when the device is not a VkGraphicsDevice. Combine then calls
        // ResolveTexture through it without a check.
        _graphicsDevice = graphicsDevice as VkGraphicsDevice;

        _fbEvictionCallback = EvictFramebufferByTextureId;
        // The delegate is stored in a field so that the same instance can be passed to
        // UnregisterTextureEviction.
        _ctx?.RegisterTextureEviction(_fbEvictionCallback);
    }
    
    /// <summary>
    /// Evicts a cached framebuffer when its source texture is destroyed.
    /// Prevents the cache from accumulating invalid image-view handles across
    /// long scratch-mode sessions where textures are created/destroyed each frame.
    /// </summary>
    private unsafe void EvictFramebufferByTextureId(int textureId)
    {
        // After Dispose the cache has already been destroyed and cleared, so late callbacks are
        // ignored.
        if (_disposed) return;

        // Destruction is deferred because the framebuffer may still be referenced by a submitted
        // pass.
        if (_framebufferCache.Remove(textureId, out var fb))
        {
            if (fb.Handle != 0)
                _ctx.DeferDestroyFramebuffer(fb);
        }
    }
    
    /// <summary>
    /// Combines multiple texture rectangles onto a double buffered texture.
    /// Uses GPU blend pipeline for VkTexture sources.
    /// </summary>
    public int Combine(List<ITextureRectangles> textures, IDoubleBufferedTexture textureDouble, float opacity)
    {
        // Null / empty guards
        if (textureDouble == null || textures == null || textures.Count == 0)
        {
            // With no layers to blend, the current output is returned unchanged, or 0 when there
            // is no double buffer.
            return textureDouble?.TextureOut ?? 0;
        }

        var vkDoubleBuffered = textureDouble as VkDoubleBufferedTexture;
        if (vkDoubleBuffered == null)
        {
            return textureDouble.TextureOut;
        }

        EnsureInitialized();
        if (_blendPipeline == null || !_blendPipeline.IsValid)
        {
            return textureDouble.TextureOut;
        }

        // Get target dimensions
        var size = vkDoubleBuffered.Size;
        if (size.Width <= 0 || size.Height <= 0)
        {
            return textureDouble.TextureOut;
        }

        // Clear the double buffer textures.
        vkDoubleBuffered.ClearTextures();

        // The two textures we read from and write to; they swap after every pass
        var inTex  = vkDoubleBuffered.CurrentInTexture;
        var outTex = vkDoubleBuffered.CurrentOutTexture;

        // The initial in/out textures, fixed for the whole frame
        VkTexture readTex  = inTex;
        VkTexture writeTex = outTex;

        // These are looked up once because inTex and outTex only ever alternate between these two
        // textures.
        Framebuffer initialFb = GetOrCreateFramebuffer(readTex);
        Framebuffer finalFb   = GetOrCreateFramebuffer(writeTex);

        // Blend each texture onto the accumulating result
        for (int i = 0; i < textures.Count; i++)
        {
            var texRect = textures[i];
            // Handles that do not resolve are skipped without swapping, so the ping-pong parity
            // holds only for drawn layers.
            var srcTexture = _graphicsDevice.ResolveTexture(texRect.TextureHandle);
            if (srcTexture == null) 
            {
                continue;
            }

            // The target framebuffer always belongs to outTex. The third branch is reached only if
            // outTex is neither of the two buffers.
            var targetBuffer = (outTex == readTex) ? initialFb
                : (outTex == writeTex) ? finalFb 
                    : GetOrCreateFramebuffer(outTex);
            var rect = texRect.Rectangle;

            BlendPassWithTransitions(targetBuffer, size.Width, size.Height, (int)texRect.BlendMode, texRect.Opacity, srcTexture, inTex, outTex, 
                rect, true);

            // clean symmetric swap — next pass reads what we just wrote
            var tempTex = outTex;
            // After the swap, inTex holds the accumulated result and becomes the next pass's
            // source.
            outTex = inTex;
            inTex = tempTex;
        }

        // Final pass: composite the accumulated result with the requested opacity.
        var finalTargetFb = (outTex == readTex) ? initialFb
            : (outTex == writeTex) ? finalFb
                : GetOrCreateFramebuffer(outTex);
        // Blend mode -1 with inTex as both source and base draws the full accumulation at the
        // requested opacity into outTex. A default rectangle marks the full-frame pass.
        BlendPassWithTransitions(finalTargetFb, size.Width, size.Height, -1, opacity, inTex, inTex, outTex,
            default(RectangleF), false);

        // Copy into the output texture when the result ended up in the other buffer.
        if (outTex != writeTex)
        {
            BlendPassWithTransitions(finalFb, size.Width, size.Height, -1, 1f, outTex, outTex, writeTex,
                default(RectangleF), false);
        }

        return (int)writeTex.NativeHandle;
    }

    /// <summary>
    /// Fills the barrier and picks stages for the two layout changes used by the blend passes. Any
    /// other pair gets a broad memory dependency across the transfer, attachment and fragment
    /// stages.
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
        barrier.SType = StructureType.ImageMemoryBarrier;
        barrier.OldLayout = oldLayout;
        barrier.NewLayout = newLayout;
        barrier.SrcQueueFamilyIndex = Vk.QueueFamilyIgnored;
        barrier.DstQueueFamilyIndex = Vk.QueueFamilyIgnored;
        barrier.Image = image;
        barrier.SubresourceRange = subresRange;

        if (oldLayout == ImageLayout.ShaderReadOnlyOptimal && newLayout == ImageLayout.ColorAttachmentOptimal)
        {
            barrier.SrcAccessMask = AccessFlags.ShaderReadBit;
            barrier.DstAccessMask = AccessFlags.ColorAttachmentReadBit | AccessFlags.ColorAttachmentWriteBit;
            srcStage = PipelineStageFlags.FragmentShaderBit;
            dstStage = PipelineStageFlags.ColorAttachmentOutputBit;
            return;
        }

        if (oldLayout == ImageLayout.ColorAttachmentOptimal && newLayout == ImageLayout.ShaderReadOnlyOptimal)
        {
            barrier.SrcAccessMask = AccessFlags.ColorAttachmentWriteBit;
            barrier.DstAccessMask = AccessFlags.ShaderReadBit;
            srcStage = PipelineStageFlags.ColorAttachmentOutputBit;
            dstStage = PipelineStageFlags.FragmentShaderBit;
            return;
        }

        // Generic fallback: full memory dependency across the stages used here
        barrier.SrcAccessMask = AccessFlags.MemoryWriteBit;
        barrier.DstAccessMask = AccessFlags.MemoryReadBit | AccessFlags.MemoryWriteBit;
        srcStage = PipelineStageFlags.TransferBit | PipelineStageFlags.ColorAttachmentOutputBit | PipelineStageFlags.FragmentShaderBit;
        dstStage = PipelineStageFlags.TransferBit | PipelineStageFlags.ColorAttachmentOutputBit | PipelineStageFlags.FragmentShaderBit;
    }
    
    /// <summary>
    /// The flag is set before any creation attempt, so a failed initialization is not retried.
    /// Combine then returns early because _blendPipeline stays null or invalid.
    /// </summary>
    private void EnsureInitialized()
    {
        if (_initialized) return;
        _initialized = true;
        
        try
        {
            CreateBlendRenderPass();
            _blendPipeline = new VkBlendPipeline(_ctx);
            _blendPipeline.Create(_blendRenderPass);
        }
        catch (Exception ex)
        {
            Logger.Error(ex, "VkTextureCombiner: Failed to initialize");
        }
    }

    /// <summary>
    /// LoadOp.Load keeps earlier layers so each pass blends onto them. Both the initial and final
    /// layout are ColorAttachmentOptimal, so targets must be transitioned into that layout before
    /// the pass. The format must match the target textures for framebuffer compatibility.
    /// </summary>
    private unsafe void CreateBlendRenderPass()
    {
        var colorAttachment = new AttachmentDescription
        {
            Format = Format.R8G8B8A8Unorm,
            Samples = SampleCountFlags.Count1Bit,
            LoadOp = AttachmentLoadOp.Load,  // Keep existing contents for blending
            StoreOp = AttachmentStoreOp.Store,
            StencilLoadOp = AttachmentLoadOp.DontCare,
            StencilStoreOp = AttachmentStoreOp.DontCare,
            InitialLayout = ImageLayout.ColorAttachmentOptimal,
            FinalLayout = ImageLayout.ColorAttachmentOptimal  // Stay in this layout for output
        };
        
        var colorRef = new AttachmentReference
        {
            Attachment = 0,
            Layout = ImageLayout.ColorAttachmentOptimal
        };
        
        var subpass = new SubpassDescription
        {
            PipelineBindPoint = PipelineBindPoint.Graphics,
            ColorAttachmentCount = 1,
            PColorAttachments = &colorRef
        };
        
        // The external dependency orders this pass after earlier attachment writes and shader
        // reads from previous blend passes.
        var dependency = new SubpassDependency
        {
            SrcSubpass = Vk.SubpassExternal,
            DstSubpass = 0,
            SrcStageMask = PipelineStageFlags.ColorAttachmentOutputBit | PipelineStageFlags.FragmentShaderBit,
            DstStageMask = PipelineStageFlags.ColorAttachmentOutputBit | PipelineStageFlags.FragmentShaderBit,
            SrcAccessMask = AccessFlags.ColorAttachmentWriteBit | AccessFlags.ShaderWriteBit,
            DstAccessMask = AccessFlags.ColorAttachmentReadBit | AccessFlags.ColorAttachmentWriteBit | AccessFlags.ShaderReadBit
        };
        
        var renderPassInfo = new RenderPassCreateInfo
        {
            SType = StructureType.RenderPassCreateInfo,
            AttachmentCount = 1,
            PAttachments = &colorAttachment,
            SubpassCount = 1,
            PSubpasses = &subpass,
            DependencyCount = 1,
            PDependencies = &dependency
        };
        
        RenderPass pass;
        var result = _ctx.Api.CreateRenderPass(_ctx.Device, &renderPassInfo, null, &pass);
        if (result != Result.Success)
            throw new InvalidOperationException($"Failed to create blend render pass: {result}");
        
        _blendRenderPass = pass;
    }
    
    /// <summary>
    /// Gets or creates a framebuffer for the target texture.
    /// Framebuffers are cached by texture handle for reuse.
    /// </summary>
    private unsafe Framebuffer GetOrCreateFramebuffer(VkTexture targetTexture)
    {
        var imageView = targetTexture.VkImageView;
        // The cache is keyed by DebugId, the same id passed to EvictFramebufferByTextureId. A
        // texture recreated under a reused id gets a stale framebuffer unless eviction ran first.
        int cacheKey = targetTexture.DebugId;
        
        // Check cache first
        if (_framebufferCache.TryGetValue(cacheKey, out var existingFb))
            return existingFb;
        
        // Create new framebuffer

        var framebufferInfo = new FramebufferCreateInfo
        {
            SType = StructureType.FramebufferCreateInfo,
            RenderPass = _blendRenderPass,
            AttachmentCount = 1,
            PAttachments = &imageView,
            Width = (uint)targetTexture.Width,
            Height = (uint)targetTexture.Height,
            Layers = 1
        };
        
        Framebuffer framebuffer;
        var result = _ctx.Api.CreateFramebuffer(_ctx.Device, &framebufferInfo, null, &framebuffer);
        if (result != Result.Success)
            throw new InvalidOperationException($"Failed to create blend framebuffer: {result}");
        
        _framebufferCache[cacheKey] = framebuffer;
        return framebuffer;
    }
    
    /// <summary>
    /// Destroys all cached framebuffers, the blend pipeline and the render pass.
    /// </summary>
    public unsafe void Dispose()
    {
        if (_disposed) return;
        _disposed = true;

        _ctx?.UnregisterTextureEviction(_fbEvictionCallback);
        
        // These are destroyed immediately, unlike eviction, so no blend pass may still be
        // executing when Dispose runs.
        foreach (var fb in _framebufferCache.Values)
        {
            if (fb.Handle != 0)
                _ctx.Api.DestroyFramebuffer(_ctx.Device, fb, null);
        }
        _framebufferCache.Clear();

        _blendPipeline?.Dispose();

        if (_blendRenderPass.Handle != 0)
            _ctx.Api.DestroyRenderPass(_ctx.Device, _blendRenderPass, null);
    }
}
