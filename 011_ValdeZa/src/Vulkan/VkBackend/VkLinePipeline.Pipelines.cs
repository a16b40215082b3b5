/*
 * Builds the Vulkan graphics pipelines the line renderer draws with: 2D lines, 3D lines that can
 * be depth-tested, and the anti-aliased shape triangles. Each variant fills in its vertex
 * attributes and passes them to CreateGraphicsPipeline, which holds the fixed-function state they
 * share and uses the class's `_pipelineLayout`. A null render pass, a null shader module or a
 * failed Vulkan call gives a default pipeline handle instead of an exception, so callers check the
 * handle. The AA builder compiles its own shaders at runtime and keeps the modules in fields next
 * to its two pipelines.
 */
using System.Runtime.InteropServices;
using Silk.NET.Vulkan;
using TorveRia.Common.Enums.Graphics;
using PrimitiveTopology = Silk.NET.Vulkan.PrimitiveTopology;
using BlendFactor = Silk.NET.Vulkan.BlendFactor;

namespace ValdeZa.Vulkan.VkBackend;

internal sealed partial class VkLinePipeline
{
    /// <summary>
    /// Each 2D vertex is only a two-float position at location 0. It is never depth-tested and
    /// never writes the bloom mask.
    /// </summary>
    private unsafe Pipeline CreatePipelineForTopology(RenderPass renderPass, PrimitiveTopology topology) =>
        CreateLinePipeline(renderPass, topology, _vertModule, _fragModule, Format.R32G32Sfloat, VertexStride,
            depthTest: false, clearsBloomMask: false);

    /// <summary>
    /// Each 3D vertex is a three-float position. The caller picks depth testing, and bloom-mask
    /// clearing is off unless asked for.
    /// </summary>
    private unsafe Pipeline CreatePipelineForTopology3D(RenderPass renderPass, PrimitiveTopology topology, bool depthTest,
        bool clearsBloomMask = false) =>
        CreateLinePipeline(renderPass, topology, _vertModule3D, _fragModule, Format.R32G32B32Sfloat, VertexStride3D,
            depthTest, clearsBloomMask);

    /// <summary>The anti-aliased shape pipelines: triangle lists of (x, y, alpha), plain and bloom-clearing.</summary>
    private unsafe void CreateAaShapePipeline(RenderPass renderPass)
    {
        var sc = _ctx.ShaderCompiler;
        // The shaders are compiled from source with no defines, for the vulkan1.3 target. The last
        // argument names each compile.
        var vert = sc.Compile(AaVertexShaderSource, ShaderStageType.VertexShader, Array.Empty<string>(), "vulkan1.3", "line_aa_vert");
        var frag = sc.Compile(AaFragmentShaderSource, ShaderStageType.FragmentShader, Array.Empty<string>(), "vulkan1.3", "line_aa_frag");
        // If either compile fails, the error logged is the vertex one when that compile failed,
        // else the fragment one. The AA modules and both AA pipelines are then left unset.
        if (!vert.Success || !frag.Success)
        {
            Logger.Error("VkLinePipeline: AA shape shader compile failed: {Error}", vert.Success ? frag.Error : vert.Error);
            return;
        }
        _vertModuleAa = _ctx.ShaderModuleFactory.CreateShaderModule(vert.Spirv);
        _fragModuleAa = _ctx.ShaderModuleFactory.CreateShaderModule(frag.Spirv);
        // The AA vertex layout is x and y as two floats at offset 0, then one alpha float at
        // offset 8. That is 12 bytes of attribute data per vertex within VertexStrideAa.
        var attributes = stackalloc VertexInputAttributeDescription[2];
        attributes[0] = new VertexInputAttributeDescription { Location = 0, Binding = 0, Format = Format.R32G32Sfloat, Offset = 0 };
        attributes[1] = new VertexInputAttributeDescription { Location = 1, Binding = 0, Format = Format.R32Sfloat, Offset = 8 };
        // Both pipelines use the same modules and attributes. They differ only in whether the
        // alpha channel is written as zero.
        _pipelineAaShape = CreateGraphicsPipeline(renderPass, PrimitiveTopology.TriangleList, _vertModuleAa, _fragModuleAa,
            VertexStrideAa, attributes, 2, depthTest: false, clearsBloomMask: false);
        _pipelineAaShapeClearBloom = CreateGraphicsPipeline(renderPass, PrimitiveTopology.TriangleList, _vertModuleAa, _fragModuleAa,
            VertexStrideAa, attributes, 2, depthTest: false, clearsBloomMask: true);
    }

    private unsafe Pipeline CreateLinePipeline(RenderPass renderPass, PrimitiveTopology topology, ShaderModule vert, ShaderModule frag,
        Format positionFormat, int stride, bool depthTest, bool clearsBloomMask)
    {
        // The attribute sits on the stack. Its address only has to stay valid for the synchronous
        // CreateGraphicsPipeline call below.
        var attribute = new VertexInputAttributeDescription { Location = 0, Binding = 0, Format = positionFormat, Offset = 0 };
        return CreateGraphicsPipeline(renderPass, topology, vert, frag, stride, &attribute, 1, depthTest, clearsBloomMask);
    }

    /// <summary>
    /// One pipeline of the family: alpha blending into colour only (the alpha channel carries the
    /// bloom mask and is kept), or with <paramref name="clearsBloomMask"/> the mask is set to 0 where
    /// drawn. Depth is tested (not written) only when asked. Viewport, scissor and line width are
    /// dynamic.
    /// </summary>
    private unsafe Pipeline CreateGraphicsPipeline(RenderPass renderPass, PrimitiveTopology topology, ShaderModule vert, ShaderModule frag,
        int stride, VertexInputAttributeDescription* attributes, int attributeCount, bool depthTest, bool clearsBloomMask)
    {
        // Any null handle returns a default pipeline before any Vulkan call is made.
        if (vert.Handle == 0 || frag.Handle == 0 || renderPass.Handle == 0) return default;
        // PName needs a null-terminated byte string. Both stages point at this one unmanaged copy,
        // and the finally block frees it whether creation succeeds, fails or throws.
        nint entryMain = Marshal.StringToHGlobalAnsi("main");
        try
        {
            var stages = stackalloc PipelineShaderStageCreateInfo[2];
            stages[0] = new PipelineShaderStageCreateInfo
            {
                SType = StructureType.PipelineShaderStageCreateInfo, Stage = ShaderStageFlags.VertexBit, Module = vert, PName = (byte*)entryMain
            };
            stages[1] = new PipelineShaderStageCreateInfo
            {
                SType = StructureType.PipelineShaderStageCreateInfo, Stage = ShaderStageFlags.FragmentBit, Module = frag, PName = (byte*)entryMain
            };
            // There is one binding (0) read per vertex, and stride is the byte distance between
            // vertices.
            var binding = new VertexInputBindingDescription { Binding = 0, Stride = (uint)stride, InputRate = VertexInputRate.Vertex };
            var vertexInput = new PipelineVertexInputStateCreateInfo
            {
                SType = StructureType.PipelineVertexInputStateCreateInfo,
                VertexBindingDescriptionCount = 1,
                PVertexBindingDescriptions = &binding,
                VertexAttributeDescriptionCount = (uint)attributeCount,
                PVertexAttributeDescriptions = attributes
            };
            var inputAssembly = new PipelineInputAssemblyStateCreateInfo
            {
                SType = StructureType.PipelineInputAssemblyStateCreateInfo,
                Topology = topology
            };
            // The 1x1 viewport and scissor only meet the count of one. Their values are replaced
            // at draw time because both are dynamic states.
            var viewport = new Viewport { Width = 1, Height = 1, MaxDepth = 1 };
            var scissor = new Rect2D { Extent = new Extent2D(1, 1) };
            var viewportState = new PipelineViewportStateCreateInfo
            {
                SType = StructureType.PipelineViewportStateCreateInfo,
                ViewportCount = 1, PViewports = &viewport, ScissorCount = 1, PScissors = &scissor
            };
            // The line width of 1 is likewise replaced by the dynamic line width. With no culling,
            // triangles of either winding are drawn.
            var rasterizer = new PipelineRasterizationStateCreateInfo
            {
                SType = StructureType.PipelineRasterizationStateCreateInfo,
                PolygonMode = PolygonMode.Fill,
                LineWidth = 1f,
                CullMode = CullModeFlags.None,
                FrontFace = FrontFace.CounterClockwise
            };
            // The sample count must match the render pass, so it is asked of the context for this
            // pass.
            var multisampling = new PipelineMultisampleStateCreateInfo
            {
                SType = StructureType.PipelineMultisampleStateCreateInfo,
                RasterizationSamples = _ctx.RenderPassSamples(renderPass)
            };
            // Colour uses source-over blending: at alpha 0.25 the result is 0.25·src + 0.75·dst.
            // Alpha is written only when clearsBloomMask is set, and then both factors are Zero,
            // so it becomes 0·src + 0·dst = 0. Without that flag the ABit is masked off, so the
            // alpha factors have no effect.
            var blend = new PipelineColorBlendAttachmentState
            {
                ColorWriteMask = ColorComponentFlags.RBit | ColorComponentFlags.GBit | ColorComponentFlags.BBit
                                 | (clearsBloomMask ? ColorComponentFlags.ABit : 0),
                BlendEnable = true,
                SrcColorBlendFactor = BlendFactor.SrcAlpha,
                DstColorBlendFactor = BlendFactor.OneMinusSrcAlpha,
                ColorBlendOp = BlendOp.Add,
                SrcAlphaBlendFactor = clearsBloomMask ? BlendFactor.Zero : BlendFactor.SrcAlpha,
                DstAlphaBlendFactor = clearsBloomMask ? BlendFactor.Zero : BlendFactor.OneMinusSrcAlpha,
                AlphaBlendOp = BlendOp.Add
            };
            var colorBlending = new PipelineColorBlendStateCreateInfo
            {
                SType = StructureType.PipelineColorBlendStateCreateInfo,
                AttachmentCount = 1,
                PAttachments = &blend
            };
            // When enabled, LessOrEqual lets fragments at the same depth as the stored value pass.
            // With no depth writes, lines never hide one another.
            var depthStencil = new PipelineDepthStencilStateCreateInfo
            {
                SType = StructureType.PipelineDepthStencilStateCreateInfo,
                DepthTestEnable = depthTest,
                DepthWriteEnable = false,
                DepthCompareOp = CompareOp.LessOrEqual
            };
            // A command buffer using these pipelines must set the viewport, scissor and line width
            // before it draws.
            var dynamicStates = stackalloc DynamicState[3];
            dynamicStates[0] = DynamicState.Viewport;
            dynamicStates[1] = DynamicState.Scissor;
            dynamicStates[2] = DynamicState.LineWidth;
            var dynamicState = new PipelineDynamicStateCreateInfo
            {
                SType = StructureType.PipelineDynamicStateCreateInfo,
                DynamicStateCount = 3,
                PDynamicStates = dynamicStates
            };
            // The pipeline targets subpass 0 of the given pass and shares the class's
            // `_pipelineLayout`.
            var createInfo = new GraphicsPipelineCreateInfo
            {
                SType = StructureType.GraphicsPipelineCreateInfo,
                StageCount = 2,
                PStages = stages,
                PVertexInputState = &vertexInput,
                PInputAssemblyState = &inputAssembly,
                PViewportState = &viewportState,
                PRasterizationState = &rasterizer,
                PMultisampleState = &multisampling,
                PColorBlendState = &colorBlending,
                PDepthStencilState = &depthStencil,
                PDynamicState = &dynamicState,
                Layout = _pipelineLayout,
                RenderPass = renderPass,
                Subpass = 0
            };
            Pipeline pipeline;
            // One pipeline is created through the context's pipeline cache.
            var result = _ctx.Api.CreateGraphicsPipelines(_ctx.Device, _ctx.PipelineCache, 1, &createInfo, null, &pipeline);
            // On failure the topology and result are logged, and a default handle is returned.
            if (result != Result.Success)
            {
                Logger.Error("VkLinePipeline: pipeline ({Topology}) creation failed: {Result}", topology, result);
                return default;
            }
            return pipeline;
        }
        finally
        {
            Marshal.FreeHGlobal(entryMain);
        }
    }
}
