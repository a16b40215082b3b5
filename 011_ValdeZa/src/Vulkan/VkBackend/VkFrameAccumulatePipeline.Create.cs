/*
 * Builds the graphics pipeline that blends one sampled texture into the open color attachment,
 * with the blend constants as the mix weight. Create first calls Destroy and registers the
 * eviction callback with the context, then compiles both GLSL stages, wraps them in shader modules
 * and builds, in order, a one-binding descriptor set layout, a descriptor pool, a pipeline layout
 * with a fragment push-constant range and the pipeline itself through the context's pipeline
 * cache. A failed step returns at once, so handles for the later steps keep their default values.
 * Viewport, scissor and blend constants are dynamic, so the code that records draws must set all
 * three.
 */
using System.Runtime.InteropServices;
using Silk.NET.Vulkan;
using TorveRia.Common.Enums.Graphics;
using BlendFactor = Silk.NET.Vulkan.BlendFactor;
using PrimitiveTopology = Silk.NET.Vulkan.PrimitiveTopology;

namespace ValdeZa.Vulkan.VkBackend;

internal sealed partial class VkFrameAccumulatePipeline
{
    /// <summary>
    /// Builds the accumulation pipeline for <paramref name="renderPass"/>: a full-screen triangle
    /// sampling one texture (binding 0), blended as source × weight + destination × (1 − weight)
    /// through the blend constants, so each frame adds its share to the running average. A compile
    /// failure leaves it invalid.
    /// </summary>
    public unsafe void Create(RenderPass renderPass)
    {
        Destroy();
        _ctx.RegisterTextureEviction(_evictionCallback);
        var compiler = _ctx.ShaderCompiler;
        // Both stages compile with no defines and the same target; the last argument only names
        // the stage for the compiler.
        var v = compiler.Compile(VertexShaderSource, ShaderStageType.Vertex, Array.Empty<string>(), "vulkan1.3", "frame_accumulate_vert");
        var f = compiler.Compile(FragmentShaderSource, ShaderStageType.Fragment, Array.Empty<string>(), "vulkan1.3", "frame_accumulate_frag");
        if (!v.Success || !f.Success)
        {
            // When both stages fail, only the vertex error is logged, because it is tried first.
            Logger.Error("VkFrameAccumulatePipeline: shader compile failed: {Error}", v.Error ?? f.Error);
            return;
        }
        // The null-forgiving Spirv reads rely on Success having been checked for both results just
        // above.
        _vert = _ctx.ShaderModuleFactory.CreateShaderModule(v.Spirv!);
        _frag = _ctx.ShaderModuleFactory.CreateShaderModule(f.Spirv!);
        var api = _ctx.Api;
        var device = _ctx.Device;

        var binding = new DescriptorSetLayoutBinding
        {
            Binding = 0,
            DescriptorType = DescriptorType.CombinedImageSampler,
            DescriptorCount = 1,
            StageFlags = ShaderStageFlags.FragmentBit
        };
        var setLayoutInfo = new DescriptorSetLayoutCreateInfo { SType = StructureType.DescriptorSetLayoutCreateInfo, BindingCount = 1, PBindings = &binding };
        // A failed call returns with _setLayout still default, and no pool, layout or pipeline is
        // created.
        if (api.CreateDescriptorSetLayout(device, &setLayoutInfo, null, out _setLayout) != Result.Success) return;
        // Each set holds one combined image sampler, so the pool needs as many descriptors as
        // sets: MaxSets * 2 of each.
        var poolSize = new DescriptorPoolSize { Type = DescriptorType.CombinedImageSampler, DescriptorCount = MaxSets * 2 };
        var poolInfo = new DescriptorPoolCreateInfo
        {
            SType = StructureType.DescriptorPoolCreateInfo,
            Flags = DescriptorPoolCreateFlags.FreeDescriptorSetBit,
            MaxSets = MaxSets * 2,
            PoolSizeCount = 1,
            PPoolSizes = &poolSize
        };
        if (api.CreateDescriptorPool(device, &poolInfo, null, out _pool) != Result.Success) return;
        var push = new PushConstantRange { StageFlags = ShaderStageFlags.FragmentBit, Offset = 0, Size = PushConstantSize };
        // Copied into a local because the address of a field of a managed class cannot be taken
        // without pinning it.
        var setLayout = _setLayout;
        var layoutInfo = new PipelineLayoutCreateInfo
        {
            SType = StructureType.PipelineLayoutCreateInfo,
            SetLayoutCount = 1,
            PSetLayouts = &setLayout,
            PushConstantRangeCount = 1,
            PPushConstantRanges = &push
        };
        if (api.CreatePipelineLayout(device, &layoutInfo, null, out _layout) != Result.Success) return;

        // PName needs a null-terminated native string; it is freed in the finally block only after
        // CreateGraphicsPipelines has read it.
        nint entry = Marshal.StringToHGlobalAnsi("main");
        try
        {
            var stages = stackalloc PipelineShaderStageCreateInfo[2];
            stages[0] = new PipelineShaderStageCreateInfo { SType = StructureType.PipelineShaderStageCreateInfo, Stage = ShaderStageFlags.VertexBit, Module = _vert, PName = (byte*)entry };
            stages[1] = new PipelineShaderStageCreateInfo { SType = StructureType.PipelineShaderStageCreateInfo, Stage = ShaderStageFlags.FragmentBit, Module = _frag, PName = (byte*)entry };
            // With no vertex bindings, the vertex shader has to produce the triangle's positions
            // from the vertex index.
            var vertexInput = new PipelineVertexInputStateCreateInfo { SType = StructureType.PipelineVertexInputStateCreateInfo };
            var inputAssembly = new PipelineInputAssemblyStateCreateInfo { SType = StructureType.PipelineInputAssemblyStateCreateInfo, Topology = PrimitiveTopology.TriangleList };
            // The counts are required, but the pointers stay null because viewport and scissor are
            // dynamic.
            var viewportState = new PipelineViewportStateCreateInfo { SType = StructureType.PipelineViewportStateCreateInfo, ViewportCount = 1, ScissorCount = 1 };
            var raster = new PipelineRasterizationStateCreateInfo
            {
                SType = StructureType.PipelineRasterizationStateCreateInfo,
                PolygonMode = PolygonMode.Fill,
                CullMode = CullModeFlags.None,
                FrontFace = FrontFace.CounterClockwise,
                LineWidth = 1f
            };
            // The sample count must match the render pass attachments, or the pipeline does not
            // fit the pass.
            var multisample = new PipelineMultisampleStateCreateInfo
            {
                SType = StructureType.PipelineMultisampleStateCreateInfo,
                RasterizationSamples = _ctx.RenderPassSamples(renderPass)
            };
            // A zeroed depth-stencil state leaves depth test and depth write off.
            var depth = new PipelineDepthStencilStateCreateInfo { SType = StructureType.PipelineDepthStencilStateCreateInfo };
            // Result = src × C + dst × (1 − C). With C = 1/3, a target that holds the mean of two
            // frames becomes the mean of three: 1/3·s + 2/3·m.
            var blend = new PipelineColorBlendAttachmentState
            {
                BlendEnable = true,
                SrcColorBlendFactor = BlendFactor.ConstantColor,
                DstColorBlendFactor = BlendFactor.OneMinusConstantColor,
                ColorBlendOp = BlendOp.Add,
                SrcAlphaBlendFactor = BlendFactor.ConstantAlpha,
                DstAlphaBlendFactor = BlendFactor.OneMinusConstantAlpha,
                AlphaBlendOp = BlendOp.Add,
                ColorWriteMask = ColorComponentFlags.RBit | ColorComponentFlags.GBit | ColorComponentFlags.BBit | ColorComponentFlags.ABit
            };
            var colorBlend = new PipelineColorBlendStateCreateInfo { SType = StructureType.PipelineColorBlendStateCreateInfo, AttachmentCount = 1, PAttachments = &blend };
            var dynamicStates = stackalloc DynamicState[3] { DynamicState.Viewport, DynamicState.Scissor, DynamicState.BlendConstants };
            var dynamic = new PipelineDynamicStateCreateInfo { SType = StructureType.PipelineDynamicStateCreateInfo, DynamicStateCount = 3, PDynamicStates = dynamicStates };
            var info = new GraphicsPipelineCreateInfo
            {
                SType = StructureType.GraphicsPipelineCreateInfo,
                StageCount = 2,
                PStages = stages,
                PVertexInputState = &vertexInput,
                PInputAssemblyState = &inputAssembly,
                PViewportState = &viewportState,
                PRasterizationState = &raster,
                PMultisampleState = &multisample,
                PDepthStencilState = &depth,
                PColorBlendState = &colorBlend,
                PDynamicState = &dynamic,
                Layout = _layout,
                RenderPass = renderPass,
                Subpass = 0
            };
            // On failure the handle is reset to default, so later checks see no pipeline.
            if (api.CreateGraphicsPipelines(device, _ctx.PipelineCache, 1, &info, null, out _pipeline) != Result.Success)
            {
                _pipeline = default;
                Logger.Error("VkFrameAccumulatePipeline: pipeline creation failed");
            }
        }
        finally
        {
            Marshal.FreeHGlobal(entry);
        }
    }
}
