using System.Drawing;
using Silk.NET.Vulkan;

namespace ValdeZa.Vulkan.VkBackend;

/// <summary>
/// One blend pass into a colour target: sources to SHADER_READ_ONLY, the target to COLOR_ATTACHMENT,
/// a Load render pass over the whole target with the blend quad(s), then the target back to
/// SHADER_READ_ONLY; submitted and waited for as one-time commands.
/// </summary>
internal static class VkBlendPass
{
    /// <summary>The normalised rectangle as left, top, right, bottom; an empty one is the whole frame.</summary>
    public static (float Left, float Top, float Right, float Bottom) Edges(RectangleF rect) =>
        rect.Width <= 0f || rect.Height <= 0f ? (0f, 0f, 1f, 1f) : (rect.Left, rect.Top, rect.Right, rect.Bottom);

    public static unsafe void Run(VkContext ctx, RenderPass renderPass, Framebuffer fb, int width, int height,
        VkTexture target, VkTexture[] sources, string tag, Action<CommandBuffer> draw)
    {
        if (fb.Handle == 0 || width <= 0 || height <= 0) return;
        var cmd = ctx.BeginSingleTimeCommands(tag);
        if (cmd.Handle == 0) return;
        foreach (var source in sources)
        {
            if (ReferenceEquals(source, target) || source.CurrentLayout == ImageLayout.ShaderReadOnlyOptimal) continue;
            ctx.TransitionImageLayoutInCmd(cmd, source.VkImage, source.CurrentLayout, ImageLayout.ShaderReadOnlyOptimal);
            source.CurrentLayout = ImageLayout.ShaderReadOnlyOptimal;
        }
        BeginPass(ctx, cmd, renderPass, fb, target, width, height, 1);
        draw(cmd);
        EndPass(ctx, cmd, tag);
        ctx.TransitionImageLayoutInCmd(cmd, target.VkImage, ImageLayout.ColorAttachmentOptimal, ImageLayout.ShaderReadOnlyOptimal);
        target.CurrentLayout = ImageLayout.ShaderReadOnlyOptimal;
        ctx.EndSingleTimeCommands(cmd, tag, hasSelfBarrier: true);
    }

    /// <summary>
    /// Moves the target to COLOR_ATTACHMENT and begins the pass over width × height, viewport and
    /// scissor included, with one transparent clear value for each of the <paramref name="attachments"/>.
    /// </summary>
    public static unsafe void BeginPass(VkContext ctx, CommandBuffer cmd, RenderPass renderPass, Framebuffer fb,
        VkTexture target, int width, int height, int attachments)
    {
        if (target.CurrentLayout != ImageLayout.ColorAttachmentOptimal)
        {
            ctx.TransitionImageLayoutInCmd(cmd, target.VkImage, target.CurrentLayout, ImageLayout.ColorAttachmentOptimal);
            target.CurrentLayout = ImageLayout.ColorAttachmentOptimal;
        }
        var clears = stackalloc ClearValue[attachments];
        for (int i = 0; i < attachments; i++)
            clears[i] = new ClearValue { Color = new ClearColorValue(0f, 0f, 0f, 0f) };
        var extent = new Extent2D((uint)width, (uint)height);
        var begin = new RenderPassBeginInfo
        {
            SType = StructureType.RenderPassBeginInfo,
            RenderPass = renderPass,
            Framebuffer = fb,
            RenderArea = new Rect2D { Offset = new Offset2D(0, 0), Extent = extent },
            ClearValueCount = (uint)attachments,
            PClearValues = clears
        };
        ctx.NotifyRenderPassBegin(cmd);
        ctx.Api.CmdBeginRenderPass(cmd, &begin, SubpassContents.Inline);
        var viewport = new Viewport { X = 0, Y = 0, Width = width, Height = height, MinDepth = 0f, MaxDepth = 1f };
        ctx.Api.CmdSetViewport(cmd, 0, 1, &viewport);
        var scissor = new Rect2D { Offset = new Offset2D(0, 0), Extent = extent };
        ctx.Api.CmdSetScissor(cmd, 0, 1, &scissor);
    }

    /// <summary>Ends the pass that <see cref="BeginPass"/> began.</summary>
    public static void EndPass(VkContext ctx, CommandBuffer cmd, string tag)
    {
        ctx.Api.CmdEndRenderPass(cmd);
        ctx.NotifyRenderPassEnd(cmd);
        ctx.InsertDiagRenderPassBarrier(cmd, tag);
    }
}

public sealed partial class VkQuadBlendRenderer
{
    /// <summary>Blends <paramref name="top"/> over <paramref name="bottom"/> into the target inside the normalised rectangle.</summary>
    private void BlendPassWithTransitions(Framebuffer fb, int width, int height, int blendMode, float opacity,
        VkTexture top, VkTexture bottom, VkTexture target, RectangleF normalizedRect)
    {
        var pipe = _blendPipeline;
        if (pipe == null || !pipe.IsValid) return;
        var (l, t, r, b) = VkBlendPass.Edges(normalizedRect);
        VkBlendPass.Run(_ctx, _blendRenderPass, fb, width, height, target, new[] { top, bottom }, "BlendPassWithTransitions",
            cmd => pipe.Draw(cmd, blendMode, opacity, top.DebugId, top.VkImageView, top.VkSampler,
                bottom.DebugId, bottom.VkImageView, bottom.VkSampler, l, t, r, b));
    }
}

public sealed partial class VkTextureCombiner
{
    /// <summary>
    /// Blends <paramref name="source"/> over <paramref name="baseTex"/> into the target inside the
    /// rectangle. With <paramref name="carryBase"/> the base is first copied over the whole target,
    /// so the ping-pong target also holds the layers below outside the rectangle.
    /// </summary>
    private void BlendPassWithTransitions(Framebuffer fb, int width, int height, int blendMode, float opacity,
        VkTexture source, VkTexture baseTex, VkTexture target, RectangleF rect, bool carryBase)
    {
        var pipe = _blendPipeline;
        if (pipe == null || !pipe.IsValid) return;
        var (l, t, r, b) = VkBlendPass.Edges(rect);
        bool copyFirst = carryBase && !ReferenceEquals(baseTex, target) && (l > 0f || t > 0f || r < 1f || b < 1f);
        VkBlendPass.Run(_ctx, _blendRenderPass, fb, width, height, target, new[] { source, baseTex }, "TextureCombinerBlend", cmd =>
        {
            if (copyFirst)
                pipe.Draw(cmd, -1, 1f, baseTex.DebugId, baseTex.VkImageView, baseTex.VkSampler,
                    baseTex.DebugId, baseTex.VkImageView, baseTex.VkSampler);
            pipe.Draw(cmd, blendMode, opacity, source.DebugId, source.VkImageView, source.VkSampler,
                baseTex.DebugId, baseTex.VkImageView, baseTex.VkSampler, l, t, r, b);
        });
    }
}
