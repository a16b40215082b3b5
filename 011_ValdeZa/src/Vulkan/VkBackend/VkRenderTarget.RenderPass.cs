/*
 * Builds the render passes a render target draws through and begins them on a command buffer.
 * CreateRenderPass asks CreatePass for a pass that clears depth and, when the target has depth, a
 * second one that loads it. CreatePass lays out the attachments, one graphics subpass and two
 * external dependencies, then registers the new pass and its sample count with the context, which
 * pipelines later read back. BeginRenderPassCore brings the colour images into the layouts those
 * passes expect as their initial layouts before recording the begin.
 */
using Silk.NET.Vulkan;
using TorveRia.Common.Enums.Graphics;

namespace ValdeZa.Vulkan.VkBackend;

public sealed partial class VkRenderTarget
{
    /// <summary>
    /// Builds the target's two render passes: the main one clears depth, the continuing one keeps
    /// it. Colour is always loaded (Clear and earlier passes put it there) and ends readable by
    /// shaders; depth ends as a depth attachment. Attachment order matches CreateFramebuffer:
    /// multisampled colours, their resolve targets, depth last.
    /// </summary>
    private unsafe void CreateRenderPass(RenderTargetDesc desc)
    {
        _renderPass = CreatePass(desc, clearDepth: true);
        // With no depth attachment there is nothing to carry between passes, so the continuing
        // pass stays a null handle and only the clearing pass exists.
        _continueRenderPass = _hasDepth ? CreatePass(desc, clearDepth: false) : default;
    }

    private unsafe RenderPass CreatePass(RenderTargetDesc desc, bool clearDepth)
    {
        int colorCount = 1 + (desc.HasSecondColor ? 1 : 0);
        // Example: two colours, multisampled, with depth gives 2 * 2 + 1 = 5 attachments; one
        // colour, single-sampled and without depth gives 1. Five is the largest count, which is
        // what MaxAttachments in BeginRenderPassCore covers.
        int total = colorCount * (_isMsaa ? 2 : 1) + (_hasDepth ? 1 : 0);
        var attachments = stackalloc AttachmentDescription[total];
        var colorRefs = stackalloc AttachmentReference[colorCount];
        // Allocated even for single-sampled targets, but only handed to the subpass when
        // multisampled.
        var resolveRefs = stackalloc AttachmentReference[colorCount];
        // The same sample count is used for the colour and depth attachments and is the one
        // registered for the pass, so pipelines built against it rasterize at a matching rate.
        var samples = _isMsaa ? VkEnumMapping.ToVkSampleCount(_samples) : SampleCountFlags.Count1Bit;

        // Running attachment index: the loops below fill colours, then resolve targets, then
        // depth, and each reference takes its index from here, so that loop order is the
        // attachment order.
        int idx = 0;
        for (int c = 0; c < colorCount; c++)
        {
            // The first colour is moved to ColorAttachmentOptimal before the pass (PrepareForRendering);
            // a second colour waits readable by shaders, as Clear and earlier passes leave it.
            var before = _isMsaa ? ImageLayout.ColorAttachmentOptimal
                : c == 0 ? ImageLayout.ColorAttachmentOptimal : ImageLayout.ShaderReadOnlyOptimal;
            // Colour is loaded rather than cleared, so whatever the image holds before the pass is
            // kept and drawn over.
            attachments[idx] = new AttachmentDescription
            {
                Format = _colorFormat,
                Samples = samples,
                LoadOp = AttachmentLoadOp.Load,
                StoreOp = AttachmentStoreOp.Store,
                StencilLoadOp = AttachmentLoadOp.DontCare,
                StencilStoreOp = AttachmentStoreOp.DontCare,
                InitialLayout = before,
                // Multisampled images stay attachments; what is sampled is the resolve target.
                FinalLayout = _isMsaa ? ImageLayout.ColorAttachmentOptimal : ImageLayout.ShaderReadOnlyOptimal,
            };
            // During the subpass every colour is used as an attachment, whatever its initial and
            // final layouts are.
            colorRefs[c] = new AttachmentReference { Attachment = (uint)idx, Layout = ImageLayout.ColorAttachmentOptimal };
            idx++;
        }
        if (_isMsaa)
        {
            for (int c = 0; c < colorCount; c++)
            {
                // Resolve targets start Undefined with DontCare load because the resolve at the
                // end of the subpass writes them over the whole render area, which
                // BeginRenderPassCore sets to the full target.
                attachments[idx] = new AttachmentDescription
                {
                    Format = _colorFormat,
                    Samples = SampleCountFlags.Count1Bit,
                    LoadOp = AttachmentLoadOp.DontCare,
                    StoreOp = AttachmentStoreOp.Store,
                    StencilLoadOp = AttachmentLoadOp.DontCare,
                    StencilStoreOp = AttachmentStoreOp.DontCare,
                    InitialLayout = ImageLayout.Undefined,
                    FinalLayout = ImageLayout.ShaderReadOnlyOptimal,
                };
                // resolveRefs[c] pairs with colorRefs[c], so the resolve array has exactly one
                // entry per colour attachment, as Vulkan requires.
                resolveRefs[c] = new AttachmentReference { Attachment = (uint)idx, Layout = ImageLayout.ColorAttachmentOptimal };
                idx++;
            }
        }
        var depthRef = new AttachmentReference();
        if (_hasDepth)
        {
            // The clearing pass discards old depth (Undefined initial layout, Clear load). The
            // continuing pass loads it and expects the image already in
            // DepthStencilAttachmentOptimal, which is the final layout both passes leave it in.
            var depthLoad = clearDepth ? AttachmentLoadOp.Clear : AttachmentLoadOp.Load;
            // Stencil load and store follow depth, so stencil is cleared and kept exactly as depth
            // is.
            attachments[idx] = new AttachmentDescription
            {
                Format = _ctx.DepthFormat,
                Samples = samples,
                LoadOp = depthLoad,
                StoreOp = AttachmentStoreOp.Store,
                StencilLoadOp = depthLoad,
                StencilStoreOp = AttachmentStoreOp.Store,
                InitialLayout = clearDepth ? ImageLayout.Undefined : ImageLayout.DepthStencilAttachmentOptimal,
                FinalLayout = ImageLayout.DepthStencilAttachmentOptimal,
            };
            depthRef = new AttachmentReference { Attachment = (uint)idx, Layout = ImageLayout.DepthStencilAttachmentOptimal };
            idx++;
        }

        var subpass = new SubpassDescription
        {
            PipelineBindPoint = PipelineBindPoint.Graphics,
            ColorAttachmentCount = (uint)colorCount,
            PColorAttachments = colorRefs,
            PResolveAttachments = _isMsaa ? resolveRefs : null,
            PDepthStencilAttachment = _hasDepth ? &depthRef : null,
        };
        // Every stage that earlier or later work may use to touch these images: attachment output,
        // depth tests, fragment and compute shaders and transfers.
        const PipelineStageFlags work = PipelineStageFlags.ColorAttachmentOutputBit | PipelineStageFlags.EarlyFragmentTestsBit
            | PipelineStageFlags.LateFragmentTestsBit | PipelineStageFlags.FragmentShaderBit | PipelineStageFlags.TransferBit
            | PipelineStageFlags.ComputeShaderBit;
        var dependencies = stackalloc SubpassDependency[2];
        // Before the subpass, waits for writes from those stages (attachments, transfers, shader
        // writes), so the pass's attachment reads, writes and fragment-shader reads see them.
        dependencies[0] = new SubpassDependency
        {
            SrcSubpass = Vk.SubpassExternal,
            DstSubpass = 0,
            SrcStageMask = work,
            DstStageMask = PipelineStageFlags.ColorAttachmentOutputBit | PipelineStageFlags.EarlyFragmentTestsBit
                | PipelineStageFlags.LateFragmentTestsBit | PipelineStageFlags.FragmentShaderBit,
            SrcAccessMask = AccessFlags.ColorAttachmentWriteBit | AccessFlags.DepthStencilAttachmentWriteBit
                | AccessFlags.TransferWriteBit | AccessFlags.ShaderWriteBit,
            DstAccessMask = AccessFlags.ColorAttachmentReadBit | AccessFlags.ColorAttachmentWriteBit
                | AccessFlags.DepthStencilAttachmentReadBit | AccessFlags.DepthStencilAttachmentWriteBit | AccessFlags.ShaderReadBit,
        };
        // After the subpass, makes its colour and depth writes visible to later shader, transfer
        // and attachment reads in any of the work stages.
        dependencies[1] = new SubpassDependency
        {
            SrcSubpass = 0,
            DstSubpass = Vk.SubpassExternal,
            SrcStageMask = PipelineStageFlags.ColorAttachmentOutputBit | PipelineStageFlags.LateFragmentTestsBit,
            DstStageMask = work,
            SrcAccessMask = AccessFlags.ColorAttachmentWriteBit | AccessFlags.DepthStencilAttachmentWriteBit,
            DstAccessMask = AccessFlags.ShaderReadBit | AccessFlags.TransferReadBit | AccessFlags.ColorAttachmentReadBit
                | AccessFlags.DepthStencilAttachmentReadBit,
        };
        var info = new RenderPassCreateInfo
        {
            SType = StructureType.RenderPassCreateInfo,
            AttachmentCount = (uint)total,
            PAttachments = attachments,
            SubpassCount = 1,
            PSubpasses = &subpass,
            DependencyCount = 2,
            PDependencies = dependencies,
        };
        RenderPass pass;
        // Creation failure throws, so a target never holds a half-built pass.
        var result = _ctx.Api.CreateRenderPass(_ctx.Device, &info, null, &pass);
        if (result != Result.Success)
            throw new InvalidOperationException($"Failed to create render pass: {result}");
        // Registered only after creation succeeds. The grid pipelines look the sample count up by
        // pass handle when choosing their rasterization samples.
        _ctx.RegisterRenderPassRecipe(pass, &info);
        _ctx.RegisterRenderPassSamples(pass, samples);
        return pass;
    }

    /// <summary>
    /// Puts the attachments into the layouts the pass expects, then begins it over the whole
    /// target, clearing depth to 1 and stencil to 0 where the pass clears.
    /// </summary>
    private unsafe void BeginRenderPassCore(CommandBuffer cmd, RenderPass renderPass)
    {
        PrepareForRenderingInCmd(cmd);
        // For a single-sampled target, the pass describes the second colour as starting in
        // ShaderReadOnlyOptimal. Here it is moved there when its tracked layout differs, and the
        // tracked layout is updated so later begins skip the transition.
        if (!_isMsaa && !_pingPong && _colorB != null && _colorB.CurrentLayout != ImageLayout.ShaderReadOnlyOptimal)
        {
            _ctx.TransitionImageLayoutInCmd(cmd, _colorB.VkImage, _colorB.CurrentLayout, ImageLayout.ShaderReadOnlyOptimal);
            _colorB.CurrentLayout = ImageLayout.ShaderReadOnlyOptimal;
        }
        // Five covers the largest attachment count. Every entry holds the depth 1 / stencil 0
        // clear, and since colours load rather than clear, only the depth entry is ever used.
        const int MaxAttachments = 5;
        var clears = stackalloc ClearValue[MaxAttachments];
        for (int i = 0; i < MaxAttachments; i++)
            clears[i] = new ClearValue { DepthStencil = new ClearDepthStencilValue { Depth = 1f, Stencil = 0 } };
        var begin = new RenderPassBeginInfo
        {
            SType = StructureType.RenderPassBeginInfo,
            RenderPass = renderPass,
            Framebuffer = _framebuffer,
            RenderArea = new Rect2D { Offset = new Offset2D(0, 0), Extent = new Extent2D((uint)Width, (uint)Height) },
            ClearValueCount = MaxAttachments,
            PClearValues = clears,
        };
        _ctx.Api.CmdBeginRenderPass(cmd, &begin, SubpassContents.Inline);
        _ctx.NotifyRenderPassBegin(cmd);
    }
}
