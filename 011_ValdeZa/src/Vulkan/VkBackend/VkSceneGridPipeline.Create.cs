/*
 * Compiles the grid and axis shaders and builds two graphics pipelines that share one layout and
 * target a given render pass. Create starts over, picks single- or dual-output fragment shaders
 * from the attachment count, and builds the grid pipeline and then the axis pipeline. If the grid
 * shaders or the layout fail, it stops with nothing further built; if only the axis shaders fail,
 * the grid pipeline is kept. CreatePipeline fills the fixed state, leaves viewport, scissor and
 * line width dynamic, and takes the sample count that was registered for the render pass when it
 * was created.
 */
using System.Runtime.InteropServices;
using Silk.NET.Vulkan;
using TorveRia.Common.Enums.Graphics;
using BlendFactor = Silk.NET.Vulkan.BlendFactor;
using PrimitiveTopology = Silk.NET.Vulkan.PrimitiveTopology;

namespace ValdeZa.Vulkan.VkBackend
{
    internal sealed partial class VkSceneGridPipeline
    {
        /// <summary>
        /// Builds the grid (a quad of two triangles) and axis (three lines) pipelines for a pass with
        /// <paramref name="colorAttachments"/> colour outputs (1, or 2 with the bloom output), tested
        /// against depth without writing it, alpha-blended when asked.
        /// </summary>
        public unsafe void Create(RenderPass renderPass, int colorAttachments, bool alphaBlend)
        {
            Destroy();
            // Any count of two or more counts as dual; three attachments, for example, still get
            // dual shaders and two blend states.
            bool dual = colorAttachments >= 2;
            var compiler = _ctx.ShaderCompiler;
            var vert = compiler.Compile(VertexShaderSource, ShaderStageType.Vertex, Array.Empty<string>(), "vulkan1.3", "scene_grid_vert");
            var frag = compiler.Compile(dual ? FragmentShaderSourceDualOutput : FragmentShaderSourceSingleOutput, ShaderStageType.Fragment,
                Array.Empty<string>(), "vulkan1.3", dual ? "scene_grid_frag_dual" : "scene_grid_frag");
            if (!vert.Success || !frag.Success)
            {
                // Returns with no modules, layout or pipelines made by this call. The vertex error
                // is reported when both stages failed.
                Logger.Error("VkSceneGridPipeline: shader compile failed: {Error}", vert.Error ?? frag.Error);
                return;
            }
            _vertModule = _ctx.ShaderModuleFactory.CreateShaderModule(vert.Spirv!);
            _fragModule = _ctx.ShaderModuleFactory.CreateShaderModule(frag.Spirv!);

            // The only resource the layout declares is one push block, read by both stages.
            var push = new PushConstantRange { StageFlags = ShaderStageFlags.VertexBit | ShaderStageFlags.FragmentBit, Offset = 0, Size = PushConstantSize };
            var layoutInfo = new PipelineLayoutCreateInfo { SType = StructureType.PipelineLayoutCreateInfo, PushConstantRangeCount = 1, PPushConstantRanges = &push };
            // A failed layout returns silently, with the two grid modules already created.
            if (_ctx.Api.CreatePipelineLayout(_ctx.Device, &layoutInfo, null, out _pipelineLayout) != Result.Success) return;

            // If creation fails, CreatePipeline logs it and this field holds a null handle.
            _pipeline = CreatePipeline(renderPass, _vertModule, _fragModule, PrimitiveTopology.TriangleList, dual ? 2 : 1, alphaBlend);

            var axisVert = compiler.Compile(AxisVertexShaderSource, ShaderStageType.Vertex, Array.Empty<string>(), "vulkan1.3", "scene_grid_axis_vert");
            var axisFrag = compiler.Compile(dual ? AxisFragmentShaderSourceDualOutput : AxisFragmentShaderSourceSingleOutput, ShaderStageType.Fragment,
                Array.Empty<string>(), "vulkan1.3", dual ? "scene_grid_axis_frag_dual" : "scene_grid_axis_frag");
            if (!axisVert.Success || !axisFrag.Success)
            {
                // The grid draws without axes.
                Logger.Warn("VkSceneGridPipeline: axis shader compile failed: {Error}", axisVert.Error ?? axisFrag.Error);
                return;
            }
            _axisVertModule = _ctx.ShaderModuleFactory.CreateShaderModule(axisVert.Spirv!);
            _axisFragModule = _ctx.ShaderModuleFactory.CreateShaderModule(axisFrag.Spirv!);
            // Uses the same layout, render pass and attachment count as the grid pipeline; only
            // the shaders and the LineList topology differ.
            _axisPipeline = CreatePipeline(renderPass, _axisVertModule, _axisFragModule, PrimitiveTopology.LineList, dual ? 2 : 1, alphaBlend);
        }

        private unsafe Pipeline CreatePipeline(RenderPass renderPass, ShaderModule vert, ShaderModule frag, PrimitiveTopology topology,
            int attachments, bool alphaBlend)
        {
            // Both stages take their entry-point name from this unmanaged copy of "main". It is
            // freed in the finally block once pipeline creation has returned, whether or not
            // creation succeeded.
            nint entry = Marshal.StringToHGlobalAnsi("main");
            try
            {
                var stages = stackalloc PipelineShaderStageCreateInfo[2];
                stages[0] = new PipelineShaderStageCreateInfo { SType = StructureType.PipelineShaderStageCreateInfo, Stage = ShaderStageFlags.VertexBit, Module = vert, PName = (byte*)entry };
                stages[1] = new PipelineShaderStageCreateInfo { SType = StructureType.PipelineShaderStageCreateInfo, Stage = ShaderStageFlags.FragmentBit, Module = frag, PName = (byte*)entry };
                // No vertex bindings or attributes, so nothing is read from vertex buffers.
                var vertexInput = new PipelineVertexInputStateCreateInfo { SType = StructureType.PipelineVertexInputStateCreateInfo };
                var inputAssembly = new PipelineInputAssemblyStateCreateInfo { SType = StructureType.PipelineInputAssemblyStateCreateInfo, Topology = topology };
                // Counts only and no viewport or scissor data; both are set on the command buffer
                // because they are dynamic state.
                var viewportState = new PipelineViewportStateCreateInfo { SType = StructureType.PipelineViewportStateCreateInfo, ViewportCount = 1, ScissorCount = 1 };
                var raster = new PipelineRasterizationStateCreateInfo
                {
                    SType = StructureType.PipelineRasterizationStateCreateInfo,
                    PolygonMode = PolygonMode.Fill,
                    CullMode = CullModeFlags.None,
                    FrontFace = FrontFace.CounterClockwise,
                    LineWidth = 1f
                };
                var multisample = new PipelineMultisampleStateCreateInfo
                {
                    SType = StructureType.PipelineMultisampleStateCreateInfo,
                    RasterizationSamples = _ctx.RenderPassSamples(renderPass)
                };
                var depth = new PipelineDepthStencilStateCreateInfo
                {
                    SType = StructureType.PipelineDepthStencilStateCreateInfo,
                    DepthTestEnable = true,
                    DepthWriteEnable = false,
                    DepthCompareOp = CompareOp.LessOrEqual
                };
                // Both states are always filled, but the blend state reads only the first
                // `attachments` of them.
                var blends = stackalloc PipelineColorBlendAttachmentState[2];
                for (int i = 0; i < 2; i++)
                {
                    // When enabled, colour is src * a + dst * (1 - a) and alpha is src + dst * (1
                    // - a). Example: source colour 0 with alpha 0.25 over destination 1 gives 0 *
                    // 0.25 + 1 * 0.75 = 0.75. When disabled, the factors are ignored and output is
                    // written as is.
                    blends[i] = new PipelineColorBlendAttachmentState
                    {
                        BlendEnable = alphaBlend,
                        SrcColorBlendFactor = BlendFactor.SrcAlpha,
                        DstColorBlendFactor = BlendFactor.OneMinusSrcAlpha,
                        ColorBlendOp = BlendOp.Add,
                        SrcAlphaBlendFactor = BlendFactor.One,
                        DstAlphaBlendFactor = BlendFactor.OneMinusSrcAlpha,
                        AlphaBlendOp = BlendOp.Add,
                        ColorWriteMask = ColorComponentFlags.RBit | ColorComponentFlags.GBit | ColorComponentFlags.BBit | ColorComponentFlags.ABit
                    };
                }
                var colorBlend = new PipelineColorBlendStateCreateInfo
                {
                    SType = StructureType.PipelineColorBlendStateCreateInfo,
                    AttachmentCount = (uint)attachments,
                    PAttachments = blends
                };
                // Callers must set viewport, scissor and line width on the command buffer before
                // drawing with either pipeline.
                var dynamicStates = stackalloc DynamicState[3] { DynamicState.Viewport, DynamicState.Scissor, DynamicState.LineWidth };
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
                    Layout = _pipelineLayout,
                    RenderPass = renderPass,
                    Subpass = 0
                };
                Pipeline pipeline;
                if (_ctx.Api.CreateGraphicsPipelines(_ctx.Device, _ctx.PipelineCache, 1, &info, null, &pipeline) != Result.Success)
                {
                    Logger.Error("VkSceneGridPipeline: {Topology} pipeline creation failed", topology);
                    // Failure is logged with the topology, and a null handle is returned in place
                    // of the pipeline.
                    return default;
                }
                return pipeline;
            }
            finally
            {
                Marshal.FreeHGlobal(entry);
            }
        }
    }
}
