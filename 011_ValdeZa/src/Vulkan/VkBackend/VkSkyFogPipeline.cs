/*
 * Builds the Vulkan graphics pipeline for the sky fog pass, which has no vertex input and blends
 * over the target without changing destination alpha. Create compiles both GLSL stages to SPIR-V
 * through the context's compiler and wraps them in shader modules. It then makes an empty
 * descriptor set layout for set 0 and a pipeline layout that puts the context's shared
 * fixture-light layout at set 1 with one push-constant range, and builds the pipeline for the
 * given render pass. A shader compile failure sets a sticky flag and returns quietly, while Vulkan
 * creation failures throw. Destroy frees every nonzero handle and zeroes it, so Create can rebuild
 * and Dispose can repeat.
 */
using OpenTK.Mathematics;
using Silk.NET.Vulkan;
using System;
using System.Runtime.InteropServices;

namespace ValdeZa.Vulkan.VkBackend;

/// <summary>
/// Конвейер тумана неба — один полноэкранный треугольник без вершинного ввода.
/// Направление луча задаётся константами: центр и два поперечных вектора.
/// Глубина не проверяется и не пишется. Смешивание: RGB = src + dst·(1 − srcA),
/// альфа назначения сохраняется.
/// </summary>
internal sealed partial class VkSkyFogPipeline : IDisposable
{
    /// <summary>
    /// Four sequential Vector4 fields, 64 bytes, which VkSkyFogRenderer pushes whole at offset 0;
    /// the field order must match the shader's push-constant block.
    /// </summary>
    internal struct PushConstants
    {
        // xyz — направление на центр пятна, w — база слотов света.
        public Vector4 DirCenterSlot;

        /// <summary>
        /// Cross vectors that, together with the center direction, give the ray direction; the
        /// renderer always sets their w to 0.
        /// </summary>
        public Vector4 DirPerX;
        public Vector4 DirPerY;

        /// <summary>
        /// VkSkyFogRenderer never sets this field, so it is pushed as zeros.
        /// </summary>
        public Vector4 Reserved;
    }

    private static readonly NLog.Logger Logger = NLog.LogManager.GetCurrentClassLogger();

    /// <summary>
    /// True only after a fully successful Create; a compile failure, a thrown create error or
    /// Destroy leaves the handle at 0.
    /// </summary>
    public bool IsValid => _pipeline.Handle != 0;
    public PipelineLayout Layout => _layout;
    public Pipeline Handle => _pipeline;

    public VkSkyFogPipeline(VkContext ctx)
    {
        _ctx = ctx ?? throw new ArgumentNullException(nameof(ctx));
    }

    public unsafe void Create(RenderPass renderPass)
    {
        // The flag is sticky: after a shader failed to compile once, every later call returns at
        // once, so the error is logged only once and IsValid stays false.
        if (_compileFailed)
            return;

        // Releases any previous pipeline, layouts and modules so that a repeat Create does not
        // leave them behind.
        Destroy();

        var compiler = _ctx.ShaderCompiler;
        // Compiled for a Vulkan 1.3 target with no defines.
        var vertResult = compiler.Compile(VertexShaderSource, TorveRia.Common.Enums.Graphics.ShaderStageType.Vertex,
            Array.Empty<string>(), "vulkan1.3", "sky_fog_vert");
        if (!vertResult.Success)
        {
            _compileFailed = true;
            Logger.Error("VkSkyFogPipeline: vertex shader compile failed: {Error}", vertResult.Error);
            return;
        }

        var fragResult = compiler.Compile(FragmentShaderSource, TorveRia.Common.Enums.Graphics.ShaderStageType.Fragment,
            Array.Empty<string>(), "vulkan1.3", "sky_fog_frag");
        if (!fragResult.Success)
        {
            _compileFailed = true;
            Logger.Error("VkSkyFogPipeline: fragment shader compile failed: {Error}", fragResult.Error);
            return;
        }

        _vert = _ctx.ShaderModuleFactory.CreateShaderModule(vertResult.Spirv);
        _frag = _ctx.ShaderModuleFactory.CreateShaderModule(fragResult.Spirv);

        // The ANSI entry-point name must stay in unmanaged memory until CreateGraphicsPipelines
        // returns; the finally block frees it even when a create call throws.
        var entryName = Marshal.StringToHGlobalAnsi("main");
        try
        {
            var stageInfo = stackalloc PipelineShaderStageCreateInfo[2];
            stageInfo[0] = new PipelineShaderStageCreateInfo { SType = StructureType.PipelineShaderStageCreateInfo, Stage = ShaderStageFlags.VertexBit, Module = _vert, PName = (byte*)entryName };
            stageInfo[1] = new PipelineShaderStageCreateInfo { SType = StructureType.PipelineShaderStageCreateInfo, Stage = ShaderStageFlags.FragmentBit, Module = _frag, PName = (byte*)entryName };

            // No bindings or attributes, so the vertex shader can only build positions from the
            // vertex index.
            var emptyVertex = new PipelineVertexInputStateCreateInfo { SType = StructureType.PipelineVertexInputStateCreateInfo };
            var assembly = new PipelineInputAssemblyStateCreateInfo { SType = StructureType.PipelineInputAssemblyStateCreateInfo, Topology = PrimitiveTopology.TriangleList };
            // The 1×1 viewport and scissor only fill the create info; both states are dynamic, so
            // the values set by CmdSetViewport and CmdSetScissor at draw time take effect.
            var viewport = new Viewport { Width = 1, Height = 1, MaxDepth = 1f };
            var scissor = new Rect2D { Extent = new Extent2D(1, 1) };
            var viewportState = new PipelineViewportStateCreateInfo { SType = StructureType.PipelineViewportStateCreateInfo, ViewportCount = 1, PViewports = &viewport, ScissorCount = 1, PScissors = &scissor };
            // Culling is off, so the winding of the generated triangle does not matter.
            var raster = new PipelineRasterizationStateCreateInfo { SType = StructureType.PipelineRasterizationStateCreateInfo, PolygonMode = PolygonMode.Fill, LineWidth = 1f, CullMode = CullModeFlags.None, FrontFace = FrontFace.CounterClockwise };
            // The sample count must match the render pass attachments, which is why the renderer
            // keys its cache on the sample count as well.
            var multisample = new PipelineMultisampleStateCreateInfo { SType = StructureType.PipelineMultisampleStateCreateInfo, RasterizationSamples = _ctx.RenderPassSamples(renderPass) };

            // Смешивание: RGB = src + dst·(1 − srcA); альфа назначения сохраняется.
            var attachment = new PipelineColorBlendAttachmentState
            {
                ColorWriteMask = ColorComponentFlags.RBit | ColorComponentFlags.GBit | ColorComponentFlags.BBit | ColorComponentFlags.ABit,
                BlendEnable = true,
                SrcColorBlendFactor = BlendFactor.One,
                DstColorBlendFactor = BlendFactor.OneMinusSrcAlpha,
                ColorBlendOp = BlendOp.Add,
                SrcAlphaBlendFactor = BlendFactor.Zero,
                DstAlphaBlendFactor = BlendFactor.One,
                AlphaBlendOp = BlendOp.Add
            };
            // Example: source (0.2, 0.2, 0.2, a 0.5) over destination (0.6, 0.6, 0.6, a 1) gives
            // RGB 0.2 + 0.6·0.5 = 0.5 and alpha 0·0.5 + 1·1 = 1. The shader color is therefore
            // treated as already multiplied by its alpha.
            var colorBlend = new PipelineColorBlendStateCreateInfo { SType = StructureType.PipelineColorBlendStateCreateInfo, AttachmentCount = 1, PAttachments = &attachment };

            // Глубина не проверяется и не пишется.
            var depthStencil = new PipelineDepthStencilStateCreateInfo { SType = StructureType.PipelineDepthStencilStateCreateInfo, DepthTestEnable = false, DepthWriteEnable = false, DepthCompareOp = CompareOp.Always };

            var dynStates = stackalloc DynamicState[2] { DynamicState.Viewport, DynamicState.Scissor };
            var dynamic = new PipelineDynamicStateCreateInfo { SType = StructureType.PipelineDynamicStateCreateInfo, DynamicStateCount = 2, PDynamicStates = dynStates };

            // Набор 0 — пустой, набор 1 — общая таблица света резкости.
            var emptyLayout = new DescriptorSetLayoutCreateInfo { SType = StructureType.DescriptorSetLayoutCreateInfo, BindingCount = 0 };
            // Set 0 has no bindings, but it must still fill slot 0 so that the light table can sit
            // at set 1.
            fixed (DescriptorSetLayout* pEmpty = &_emptySetLayout)
            {
                _ctx.Api.CreateDescriptorSetLayout(_ctx.Device, &emptyLayout, null, pEmpty);
            }

            var layouts = stackalloc DescriptorSetLayout[2];
            layouts[0] = _emptySetLayout;
            // Borrowed from the context: Destroy frees only _emptySetLayout, never this layout.
            layouts[1] = _ctx.FixtureLights.Layout;
            // One range at offset 0, visible to both stages, because VkSkyFogRenderer pushes with
            // both stage flags.
            var pushRange = new PushConstantRange { StageFlags = ShaderStageFlags.VertexBit | ShaderStageFlags.FragmentBit, Offset = 0, Size = PushConstantSize };
            var layoutInfo = new PipelineLayoutCreateInfo { SType = StructureType.PipelineLayoutCreateInfo, SetLayoutCount = 2, PSetLayouts = layouts, PushConstantRangeCount = 1, PPushConstantRanges = &pushRange };
            fixed (PipelineLayout* pLayout = &_layout)
            {
                // A thrown error here reaches VkSkyFogRenderer.GetPipeline, which logs it and
                // returns null.
                var result = _ctx.Api.CreatePipelineLayout(_ctx.Device, &layoutInfo, null, pLayout);
                if (result != Result.Success)
                    throw new InvalidOperationException($"Failed to create sky fog pipeline layout: {result}");
            }

            var info = new GraphicsPipelineCreateInfo
            {
                SType = StructureType.GraphicsPipelineCreateInfo,
                StageCount = 2,
                PStages = stageInfo,
                PVertexInputState = &emptyVertex,
                PInputAssemblyState = &assembly,
                PViewportState = &viewportState,
                PRasterizationState = &raster,
                PMultisampleState = &multisample,
                PColorBlendState = &colorBlend,
                PDepthStencilState = &depthStencil,
                PDynamicState = &dynamic,
                Layout = _layout,
                RenderPass = renderPass
            };

            fixed (Pipeline* pPipeline = &_pipeline)
            {
                var result = _ctx.Api.CreateGraphicsPipelines(_ctx.Device, _ctx.PipelineCache, 1, &info, null, pPipeline);
                if (result != Result.Success)
                    throw new InvalidOperationException($"Failed to create sky fog pipeline: {result}");
            }

            Logger.Info("VkSkyFogPipeline: created successfully");
        }
        finally
        {
            Marshal.FreeHGlobal(entryName);
        }
    }

    /// <summary>
    /// Frees the pipeline first, then the layouts, then the modules. Each handle is zeroed after it
    /// is freed, so repeated calls from Create and Dispose do nothing extra.
    /// </summary>
    private unsafe void Destroy()
    {
        var api = _ctx.Api;
        var device = _ctx.Device;
        if (_pipeline.Handle != 0) { api.DestroyPipeline(device, _pipeline, null); _pipeline = default; }
        if (_layout.Handle != 0) { api.DestroyPipelineLayout(device, _layout, null); _layout = default; }
        if (_emptySetLayout.Handle != 0) { api.DestroyDescriptorSetLayout(device, _emptySetLayout, null); _emptySetLayout = default; }
        if (_vert.Handle != 0) { api.DestroyShaderModule(device, _vert, null); _vert = default; }
        if (_frag.Handle != 0) { api.DestroyShaderModule(device, _frag, null); _frag = default; }
    }

    public void Dispose()
    {
        Destroy();
    }
}
