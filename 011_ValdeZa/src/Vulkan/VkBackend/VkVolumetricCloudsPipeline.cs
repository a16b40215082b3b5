/*
 * Draws procedural volumetric clouds as a full-screen pass that blends premultiplied cloud colour
 * over what is already in the colour attachment. Create compiles the GLSL vertex and fragment
 * sources, builds a pipeline layout with two descriptor sets (3D noise, then fixture lights) and
 * one push-constant range, and then builds the graphics pipeline for one render pass. Destroy
 * releases the pipeline, layout and shader modules and zeroes their handles, so Create can rebuild
 * and Dispose can run more than once. The renderer binds Layout and Handle and pushes a
 * PushConstants value whose byte layout must match the shader block.
 */
using System;
using System.Runtime.InteropServices;
using TorveRia.Common.Enums.Graphics;
using NLog;
using Silk.NET.Core;
using Silk.NET.Vulkan;
using Bool32 = Silk.NET.Core.Bool32;
using PrimitiveTopology = Silk.NET.Vulkan.PrimitiveTopology;
using BlendFactor = Silk.NET.Vulkan.BlendFactor;

namespace ValdeZa.Vulkan.VkBackend;

/// <summary>
/// Графический пайплайн процедурных объёмных облаков — полноэкранный трёхвершинный проход.
/// Блендинг «src ONE, dst ONE_MINUS_SRC_ALPHA» кладёт премультиплицированный цвет облаков
/// поверх фона, сохраняя его в просветах. Тест глубины LESS_OR_EQUAL без записи глубины.
/// Push-константы — 8×vec4, 128 байт.
/// </summary>
internal sealed partial class VkVolumetricCloudsPipeline : IDisposable
{
    private static readonly NLog.Logger Logger = LogManager.GetCurrentClassLogger();

    /// <summary>Push-константы — зеркало `pc.dirCenterSlot`..`pc.offset` GLSL-шейдера побайтно.</summary>
    internal struct PushConstants
    {
        /// <summary>
        /// The fields are pushed as raw bytes in declaration order, since a C# struct uses
        /// sequential layout by default. Eight Vector4s of four floats each give 8 × 16 = 128
        /// bytes. Reordering or inserting a field shifts every value the shader reads after it.
        /// </summary>
        public OpenTK.Mathematics.Vector4 DirCenterSlot;
        public OpenTK.Mathematics.Vector4 DirPerX;
        public OpenTK.Mathematics.Vector4 DirPerY;
        public OpenTK.Mathematics.Vector4 EyeMeters;
        public OpenTK.Mathematics.Vector4 Projection;
        public OpenTK.Mathematics.Vector4 Shape;
        public OpenTK.Mathematics.Vector4 Layer;
        public OpenTK.Mathematics.Vector4 Offset;
    }

    /// <summary>
    /// This is false before Create runs, after a shader compile failure, and after Dispose.
    /// </summary>
    public bool IsValid => _pipeline.Handle != 0;
    public PipelineLayout Layout => _layout;
    public Pipeline Handle => _pipeline;

    /// <summary>
    /// The noise set layout is stored without checks. It becomes set 0 of the pipeline layout, so
    /// it must be a created handle by the time Create runs.
    /// </summary>
    public VkVolumetricCloudsPipeline(VkContext ctx, DescriptorSetLayout noiseSetLayout)
    {
        _ctx = ctx ?? throw new ArgumentNullException(nameof(ctx));
        _noiseSetLayout = noiseSetLayout;
    }

    public unsafe void Create(RenderPass renderPass)
    {
        // A compile failure is sticky for this instance. Every later Create returns at once and
        // IsValid stays false.
        if (_compileFailed)
            return;
        // Releasing the old objects first means a repeated Create replaces the handles instead of
        // overwriting live ones.
        Destroy();

        var shaderCompiler = _ctx.ShaderCompiler;
        var vertResult = shaderCompiler.Compile(VertexShaderSource, ShaderStageType.VertexShader, Array.Empty<string>(), "vulkan1.3", "clouds_vert");
        if (!vertResult.Success)
        {
            _compileFailed = true;
            Logger.Error("VkVolumetricCloudsPipeline: vertex shader compile failed: {Error}", vertResult.Error);
            return;
        }
        var fragResult = shaderCompiler.Compile(FragmentShaderSource, ShaderStageType.FragmentShader, Array.Empty<string>(), "vulkan1.3", "clouds_frag");
        if (!fragResult.Success)
        {
            _compileFailed = true;
            Logger.Error("VkVolumetricCloudsPipeline: fragment shader compile failed: {Error}", fragResult.Error);
            return;
        }

        _vert = _ctx.ShaderModuleFactory.CreateShaderModule(vertResult.Spirv);
        _frag = _ctx.ShaderModuleFactory.CreateShaderModule(fragResult.Spirv);

        // Both stages point at this one unmanaged "main" string. It must stay allocated until
        // CreateGraphicsPipelines returns, and the finally block frees it even when creation
        // throws.
        var entry = Marshal.StringToHGlobalAnsi("main");
        try
        {
            var stages = stackalloc PipelineShaderStageCreateInfo[2];
            stages[0] = new PipelineShaderStageCreateInfo
            {
                SType = StructureType.PipelineShaderStageCreateInfo,
                Stage = ShaderStageFlags.VertexBit,
                Module = _vert,
                PName = (byte*)entry,
            };
            stages[1] = new PipelineShaderStageCreateInfo
            {
                SType = StructureType.PipelineShaderStageCreateInfo,
                Stage = ShaderStageFlags.FragmentBit,
                Module = _frag,
                PName = (byte*)entry,
            };

            // No vertex bindings or attributes are declared. The three vertices that Draw issues
            // carry no buffer data, so positions have to come from the vertex shader itself.
            var vertexInput = new PipelineVertexInputStateCreateInfo { SType = StructureType.PipelineVertexInputStateCreateInfo };
            var inputAssembly = new PipelineInputAssemblyStateCreateInfo
            {
                SType = StructureType.PipelineInputAssemblyStateCreateInfo,
                Topology = PrimitiveTopology.TriangleList,
            };
            // These 1×1 values are placeholders. Viewport and scissor are listed as dynamic states
            // below, so the real rectangle is set on every draw.
            var viewport = new Viewport { Width = 1f, Height = 1f, MaxDepth = 1f };
            var scissor = new Rect2D { Extent = new Extent2D(1, 1) };
            var viewportState = new PipelineViewportStateCreateInfo
            {
                SType = StructureType.PipelineViewportStateCreateInfo,
                ViewportCount = 1,
                PViewports = &viewport,
                ScissorCount = 1,
                PScissors = &scissor,
            };
            // Culling is disabled, so the winding of the full-screen triangle has no effect on
            // whether it is drawn.
            var raster = new PipelineRasterizationStateCreateInfo
            {
                SType = StructureType.PipelineRasterizationStateCreateInfo,
                PolygonMode = PolygonMode.Fill,
                LineWidth = 1f,
                CullMode = CullModeFlags.None,
                FrontFace = FrontFace.CounterClockwise,
            };
            // The sample count is taken from the render pass because it must match that pass's
            // attachments. This is also why the renderer keys its pipeline cache by sample count.
            var multisampleCI = new PipelineMultisampleStateCreateInfo
            {
                SType = StructureType.PipelineMultisampleStateCreateInfo,
                RasterizationSamples = _ctx.RenderPassSamples(renderPass),
            };

            // Colour is src + dst·(1 − srcA), and alpha keeps the destination value. Example: a
            // cloud output of (0.4, 0.4, 0.4, 0.5) over a destination of (1, 0, 0, 1) gives (0.9,
            // 0.4, 0.4), and alpha stays 1.
            var blendAttachment = new PipelineColorBlendAttachmentState
            {
                ColorWriteMask = ColorComponentFlags.RBit | ColorComponentFlags.GBit |
                                 ColorComponentFlags.BBit | ColorComponentFlags.ABit,
                BlendEnable = (Bool32)1,
                // gl_FragColor = (color·coverage, coverage): ONE + ONE_MINUS_SRC_ALPHA.
                SrcColorBlendFactor = BlendFactor.One,
                DstColorBlendFactor = BlendFactor.OneMinusSrcAlpha,
                ColorBlendOp = BlendOp.Add,
                SrcAlphaBlendFactor = BlendFactor.Zero,
                DstAlphaBlendFactor = BlendFactor.One,
                AlphaBlendOp = BlendOp.Add,
            };
            var colorBlend = new PipelineColorBlendStateCreateInfo
            {
                SType = StructureType.PipelineColorBlendStateCreateInfo,
                AttachmentCount = 1,
                PAttachments = &blendAttachment,
            };

            // Fragments pass where their depth is less than or equal to the stored depth. Depth is
            // never written, so later passes still see the scene's depth buffer.
            var depthStencil = new PipelineDepthStencilStateCreateInfo
            {
                SType = StructureType.PipelineDepthStencilStateCreateInfo,
                DepthTestEnable = (Bool32)1,
                DepthWriteEnable = (Bool32)0,
                DepthCompareOp = CompareOp.LessOrEqual,
            };

            var dynStates = stackalloc DynamicState[2] { DynamicState.Viewport, DynamicState.Scissor };
            var dynamic = new PipelineDynamicStateCreateInfo
            {
                SType = StructureType.PipelineDynamicStateCreateInfo,
                DynamicStateCount = 2,
                PDynamicStates = dynStates,
            };

            // Set 0 is the noise layout and set 1 is the fixture-lights layout. The renderer binds
            // descriptor sets at exactly these indices.
            var setLayouts = stackalloc DescriptorSetLayout[2];
            setLayouts[0] = _noiseSetLayout;
            setLayouts[1] = _ctx.FixtureLights.Layout;
            // The range covers both stages. The renderer pushes with the same stage flags, offset
            // 0 and PushConstantSize, so the flags here and there must change together.
            var pushRange = new PushConstantRange
            {
                StageFlags = ShaderStageFlags.FragmentBit | ShaderStageFlags.VertexBit,
                Offset = 0,
                Size = PushConstantSize,
            };
            var layoutCI = new PipelineLayoutCreateInfo
            {
                SType = StructureType.PipelineLayoutCreateInfo,
                SetLayoutCount = 2,
                PSetLayouts = setLayouts,
                PushConstantRangeCount = 1,
                PPushConstantRanges = &pushRange,
            };
            // The fixed pointer lets Vulkan write the new handle straight into _layout. On failure
            // this throws, and the shader modules created above stay held until the next Destroy.
            fixed (PipelineLayout* layoutPtr = &_layout)
            {
                var lr = _ctx.Api.CreatePipelineLayout(_ctx.Device, &layoutCI, null, layoutPtr);
                if (lr != Result.Success)
                    throw new InvalidOperationException($"Failed to create clouds pipeline layout: {lr}");
            }

            var pipelineCI = new GraphicsPipelineCreateInfo
            {
                SType = StructureType.GraphicsPipelineCreateInfo,
                StageCount = 2,
                PStages = stages,
                PVertexInputState = &vertexInput,
                PInputAssemblyState = &inputAssembly,
                PViewportState = &viewportState,
                PRasterizationState = &raster,
                PMultisampleState = &multisampleCI,
                PColorBlendState = &colorBlend,
                PDepthStencilState = &depthStencil,
                PDynamicState = &dynamic,
                Layout = _layout,
                RenderPass = renderPass,
            };

            // The pipeline is created through the context's pipeline cache and written directly
            // into _pipeline.
            fixed (Pipeline* pipePtr = &_pipeline)
            {
                var pr = _ctx.Api.CreateGraphicsPipelines(_ctx.Device, _ctx.PipelineCache, 1, &pipelineCI, null, pipePtr);
                if (pr != Result.Success)
                    throw new InvalidOperationException($"Failed to create clouds pipeline: {pr}");
            }

            Logger.Info("VkVolumetricCloudsPipeline: created successfully");
        }
        finally
        {
            Marshal.FreeHGlobal(entry);
        }
    }

    /// <summary>
    /// The pipeline is released before the layout and modules it was built from. Each handle is
    /// zeroed after release, so calling this again, or Dispose after it, skips what is already
    /// gone.
    /// </summary>
    private unsafe void Destroy()
    {
        var api = _ctx.Api;
        var device = _ctx.Device;
        if (_pipeline.Handle != 0)
        {
            api.DestroyPipeline(device, _pipeline, null);
            _pipeline = default;
        }
        if (_layout.Handle != 0)
        {
            api.DestroyPipelineLayout(device, _layout, null);
            _layout = default;
        }
        if (_vert.Handle != 0)
        {
            api.DestroyShaderModule(device, _vert, null);
            _vert = default;
        }
        if (_frag.Handle != 0)
        {
            api.DestroyShaderModule(device, _frag, null);
            _frag = default;
        }
    }

    public void Dispose() => Destroy();
}
