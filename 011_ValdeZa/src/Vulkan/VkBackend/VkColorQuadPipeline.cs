/*
 * Builds a Vulkan graphics pipeline that fills a rectangle with a left-to-right two-colour
 * gradient, and records draws with it. It uses no vertex buffer: the embedded vertex shader takes
 * six unit-quad corners from gl_VertexIndex, scales them by a size and applies an MVP matrix.
 * Create compiles both GLSL sources to SPIR-V, then creates the shader modules, a layout with one
 * 112-byte push-constant range, and the pipeline for a given render pass. Draw binds that
 * pipeline, packs the matrix, size and two colours into push constants and draws six vertices.
 * Draw does nothing until Create has succeeded, and Destroy and Dispose may be called repeatedly.
 */
using System.Drawing;

using TorveRia.Common.Enums.Graphics;
using TorveRia.Common.Interfaces.Graphics;

using NLog;

using OpenTK.Mathematics;

using Silk.NET.Vulkan;
using PrimitiveTopology = Silk.NET.Vulkan.PrimitiveTopology;
using BlendFactor = Silk.NET.Vulkan.BlendFactor;

namespace ValdeZa.Vulkan.VkBackend;

internal sealed class VkColorQuadPipeline : IDisposable
{
    private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

    /// <summary>
    /// Byte layout matching the shaders' PushConstants block: mvp 0–63, size 64–71, _pad 72–79,
    /// colorLeft 80–95, colorRight 96–111. The explicit _pad keeps colorLeft at offset 80, which is
    /// 16-byte aligned for a vec4.
    /// </summary>
    private const uint PushConstantSize = 112; // Matrix4 (64) + Vector2f (8 + padding 8) + vec4 color_left (16) + vec4 color_right (16) = 112 bytes

    private readonly VkContext _ctx;

    /// <summary>
    /// Each handle is default (Handle 0) when not created, and Destroy and Draw test for that.
    /// </summary>
    private PipelineLayout _pipelineLayout;
    private Pipeline _pipeline;
    private ShaderModule _vertModule;
    private ShaderModule _fragModule;
    private bool _disposed;

    /// <summary>
    /// Only the pipeline is checked, so this stays false if layout creation threw after the shader
    /// modules were made.
    /// </summary>
    public bool IsValid => _pipeline.Handle != 0;

    public VkColorQuadPipeline(VkContext ctx)
    {
        _ctx = ctx ?? throw new ArgumentNullException(nameof(ctx));
    }

    /// <summary>
    /// Destroy runs first, so calling this again, for example for a new render pass, frees the old
    /// handles. A failed shader compile is logged and returns with IsValid false, while a Vulkan
    /// creation failure throws InvalidOperationException and leaves any handles already made for
    /// Destroy to free.
    /// </summary>
    public unsafe void Create(RenderPass renderPass)
    {
        Destroy();

        var compiler = _ctx.ShaderCompiler;

        // The vertex stage is compiled first, and a failure returns before any Vulkan object
        // exists; the fragment stage follows the same path.
        VkShaderCompileResult vertResult = compiler.Compile(
            VertexShaderSource,
            ShaderStageType.VertexShader,
            [],
            "vulkan1.3",
            "color_quad_vert");

        if (!vertResult.Success)
        {
            Logger.Error("VkColorQuadPipeline: vertex shader compile failed: {Error}", vertResult.Error);
            return;
        }

        VkShaderCompileResult fragResult = compiler.Compile(
            FragmentShaderSource,
            ShaderStageType.FragmentShader,
            [],
            "vulkan1.3",
            "color_quad_frag");

        if (!fragResult.Success)
        {
            Logger.Error("VkColorQuadPipeline: fragment shader compile failed: {Error}", fragResult.Error);
            return;
        }

        // The modules are kept in fields until Destroy, not released once the pipeline exists.
        _vertModule = _ctx.ShaderModuleFactory.CreateShaderModule(vertResult.Spirv);
        _fragModule = _ctx.ShaderModuleFactory.CreateShaderModule(fragResult.Spirv);

        // Vulkan needs the entry-point name as a null-terminated ANSI string in native memory.
        // Both stages share this one pointer, and the finally block frees it only after
        // CreateGraphicsPipelines has read it.
        nint entryMain = System.Runtime.InteropServices.Marshal.StringToHGlobalAnsi("main");
        try
        {
            // Pointers to these stack and local structs only live until Create returns, which is
            // enough because Vulkan reads create-info structures during the call.
            var stageInfos = stackalloc PipelineShaderStageCreateInfo[2];
            stageInfos[0] = new PipelineShaderStageCreateInfo
            {
                SType = StructureType.PipelineShaderStageCreateInfo,
                Stage = ShaderStageFlags.VertexBit,
                Module = _vertModule,
                PName = (byte*)entryMain
            };
            stageInfos[1] = new PipelineShaderStageCreateInfo
            {
                SType = StructureType.PipelineShaderStageCreateInfo,
                Stage = ShaderStageFlags.FragmentBit,
                Module = _fragModule,
                PName = (byte*)entryMain
            };

            // Empty vertex input, with no bindings or attributes, because positions come from
            // gl_VertexIndex.
            var vertexInputInfo = new PipelineVertexInputStateCreateInfo
            {
                SType = StructureType.PipelineVertexInputStateCreateInfo
            };

            var inputAssembly = new PipelineInputAssemblyStateCreateInfo
            {
                SType = StructureType.PipelineInputAssemblyStateCreateInfo,
                Topology = PrimitiveTopology.TriangleList,
                PrimitiveRestartEnable = false
            };

            // These 1×1 values are ignored because viewport and scissor are dynamic below. The
            // counts of 1 still mean the caller must set one viewport and one scissor on the
            // command buffer before Draw.
            var viewport = new Silk.NET.Vulkan.Viewport { Width = 1, Height = 1, MaxDepth = 1 };
            var scissor = new Rect2D { Extent = new Extent2D(1, 1) };

            var viewportState = new PipelineViewportStateCreateInfo
            {
                SType = StructureType.PipelineViewportStateCreateInfo,
                ViewportCount = 1,
                PViewports = &viewport,
                ScissorCount = 1,
                PScissors = &scissor
            };

            // Culling is off, so the quad is drawn whichever winding the MVP gives it, for example
            // after a Y flip.
            var rasterizer = new PipelineRasterizationStateCreateInfo
            {
                SType = StructureType.PipelineRasterizationStateCreateInfo,
                PolygonMode = PolygonMode.Fill,
                LineWidth = 1.0f,
                CullMode = CullModeFlags.None,
                FrontFace = FrontFace.CounterClockwise
            };

            // The sample count is read from the render pass so the pipeline matches its
            // attachments.
            var multisampling = new PipelineMultisampleStateCreateInfo
            {
                SType = StructureType.PipelineMultisampleStateCreateInfo,
                RasterizationSamples = _ctx.RenderPassSamples(renderPass)
            };

            // Standard alpha blending: red at alpha 0.25 over blue gives 0.25·red + 0.75·blue.
            // Alpha is not in the write mask, so destination alpha is left unchanged.
            var colorBlendAttachment = new PipelineColorBlendAttachmentState
            {
                ColorWriteMask = ColorComponentFlags.RBit | ColorComponentFlags.GBit | ColorComponentFlags.BBit,
                BlendEnable = true,
                SrcColorBlendFactor = BlendFactor.SrcAlpha,
                DstColorBlendFactor = BlendFactor.OneMinusSrcAlpha,
                ColorBlendOp = BlendOp.Add,
                SrcAlphaBlendFactor = BlendFactor.SrcAlpha,
                DstAlphaBlendFactor = BlendFactor.OneMinusSrcAlpha,
                AlphaBlendOp = BlendOp.Add
            };

            var colorBlending = new PipelineColorBlendStateCreateInfo
            {
                SType = StructureType.PipelineColorBlendStateCreateInfo,
                AttachmentCount = 1,
                PAttachments = &colorBlendAttachment
            };

            var dynamicStates = stackalloc DynamicState[2];
            dynamicStates[0] = DynamicState.Viewport;
            dynamicStates[1] = DynamicState.Scissor;

            var dynamicState = new PipelineDynamicStateCreateInfo
            {
                SType = StructureType.PipelineDynamicStateCreateInfo,
                DynamicStateCount = 2,
                PDynamicStates = dynamicStates
            };

            // A single range is visible to both stages because both shaders declare the same
            // block. Draw pushes with the same stage flags and size, as Vulkan requires them to
            // match the layout.
            var pushRange = new PushConstantRange
            {
                StageFlags = ShaderStageFlags.VertexBit | ShaderStageFlags.FragmentBit,
                Offset = 0,
                Size = PushConstantSize
            };

            var pipelineLayoutInfo = new PipelineLayoutCreateInfo
            {
                SType = StructureType.PipelineLayoutCreateInfo,
                PushConstantRangeCount = 1,
                PPushConstantRanges = &pushRange
            };

            // The class field is pinned so Vulkan can write the new handle straight into it.
            fixed (PipelineLayout* layoutPtr = &_pipelineLayout)
            {
                Result layoutResult = _ctx.Api.CreatePipelineLayout(_ctx.Device, &pipelineLayoutInfo, null, layoutPtr);
                if (layoutResult != Result.Success)
                {
                    throw new InvalidOperationException($"Failed to create color quad pipeline layout: {layoutResult}");
                }
            }

            // With no depth test or write, overlapping quads simply cover each other in submission
            // order.
            var depthStencil = new PipelineDepthStencilStateCreateInfo
            {
                SType = StructureType.PipelineDepthStencilStateCreateInfo,
                DepthTestEnable = false,
                DepthWriteEnable = false
            };

            var createInfo = new GraphicsPipelineCreateInfo
            {
                SType = StructureType.GraphicsPipelineCreateInfo,
                StageCount = 2,
                PStages = stageInfos,
                PVertexInputState = &vertexInputInfo,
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

            fixed (Pipeline* pipelinePtr = &_pipeline)
            {
                Result result = _ctx.Api.CreateGraphicsPipelines(
                    _ctx.Device,
                    _ctx.PipelineCache,
                    1, &createInfo, null, pipelinePtr);
                if (result != Result.Success)
                {
                    throw new InvalidOperationException($"Failed to create color quad pipeline: {result}");
                }
            }
        }
        finally
        {
            System.Runtime.InteropServices.Marshal.FreeHGlobal(entryMain);
        }
    }

    public void Draw(CommandBuffer cmd, Matrix4 mvp, Vector2 size, float r, float g, float b, float a)
    {
        // Passing the same colour for both ends turns the gradient into a solid fill.
        Draw(cmd, mvp, size, r, g, b, a, r, g, b, a);
    }

    /// <summary>
    /// r1..a1 is the left-edge colour (unit x = 0) and r2..a2 the right-edge colour (unit x = 1).
    /// For example, size (200, 50) puts the corners at (0,0), (200,0), (200,50) and (0,50) before
    /// the MVP, and the local point x = 100 gets a 50/50 mix.
    /// </summary>
    public unsafe void Draw(CommandBuffer cmd, Matrix4 mvp, Vector2 size,
        float r1, float g1, float b1, float a1,
        float r2, float g2, float b2, float a2)
    {
        // A pipeline that was never created, or was destroyed, turns the call into a silent no-op.
        if (_pipeline.Handle == 0)
        {
            return;
        }

        Silk.NET.Vulkan.Vk vk = _ctx.Api;

        vk.CmdBindPipeline(cmd, PipelineBindPoint.Graphics, _pipeline);

        // Push constants: Matrix4 (64 bytes) + Vector2f (8 bytes) + 8 bytes padding + 2 * vec4 colors (32 bytes) = 112 bytes
        byte* pushData = stackalloc byte[(int)PushConstantSize];
        // Zeroing gives the 8 padding bytes at offset 72 a defined value.
        System.Runtime.CompilerServices.Unsafe.InitBlock(pushData, 0, PushConstantSize);

        // MVP matrix at offset 0 (column-major as OpenTK stores it)
        System.Runtime.CompilerServices.Unsafe.CopyBlock(pushData, &mvp, 64);

        // Size at offset 64
        float* sizePtr = (float*)(pushData + 64);
        // The shader multiplies the unit corners by this size, so it is in the same units the MVP
        // expects.
        sizePtr[0] = size.X;
        sizePtr[1] = size.Y;

        // colorLeft at offset 80
        float* colorPtr = (float*)(pushData + 80);
        // colorPtr points at byte 80, so indices 0–3 are colorLeft and indices 4–7 land at bytes
        // 96–111 as colorRight.
        colorPtr[0] = r1;
        colorPtr[1] = g1;
        colorPtr[2] = b1;
        colorPtr[3] = a1;

        // colorRight at offset 96
        colorPtr[4] = r2;
        colorPtr[5] = g2;
        colorPtr[6] = b2;
        colorPtr[7] = a2;

        vk.CmdPushConstants(cmd, _pipelineLayout,
            ShaderStageFlags.VertexBit | ShaderStageFlags.FragmentBit,
            0, PushConstantSize, pushData);

        // Six vertices and one instance form two triangles, (0,0),(1,0),(1,1) and
        // (1,1),(0,1),(0,0).
        vk.CmdDraw(cmd, 6, 1, 0, 0);
    }

    /// <summary>
    /// Resetting each handle to default after destroying it makes repeat calls and a later Create
    /// work. Vulkan requires that no submitted command buffer using these objects is still
    /// executing.
    /// </summary>
    public unsafe void Destroy()
    {
        if (_pipeline.Handle != 0)
        {
            _ctx.Api.DestroyPipeline(_ctx.Device, _pipeline, null);
            _pipeline = default;
        }

        if (_pipelineLayout.Handle != 0)
        {
            _ctx.Api.DestroyPipelineLayout(_ctx.Device, _pipelineLayout, null);
            _pipelineLayout = default;
        }

        if (_vertModule.Handle != 0)
        {
            _ctx.Api.DestroyShaderModule(_ctx.Device, _vertModule, null);
            _vertModule = default;
        }

        if (_fragModule.Handle != 0)
        {
            _ctx.Api.DestroyShaderModule(_ctx.Device, _fragModule, null);
            _fragModule = default;
        }
    }

    /// <summary>
    /// The flag stops a second call, though Destroy alone would also tolerate one.
    /// </summary>
    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        _disposed = true;
        Destroy();
    }

    /// <summary>
    /// vGradientT carries unit.x, which is 0 on the left edge and 1 on the right, and the fragment
    /// stage interpolates it.
    /// </summary>
    private const string VertexShaderSource = """
        #version 450

        layout(push_constant) uniform PushConstants
        {
            mat4 mvp;
            vec2 size;
            vec2 _pad;
            vec4 colorLeft;
            vec4 colorRight;
        } pc;

        layout(location = 0) out float vGradientT;

        void main()
        {
            // Unit quad vertices: (0,0), (1,0), (1,1), (1,1), (0,1), (0,0)
            // Two triangles forming a quad in [0,1]x[0,1]
            vec2 positions[6] = vec2[](
                vec2(0.0, 0.0),
                vec2(1.0, 0.0),
                vec2(1.0, 1.0),
                vec2(1.0, 1.0),
                vec2(0.0, 1.0),
                vec2(0.0, 0.0)
            );
            vec2 unit = positions[gl_VertexIndex];
            vGradientT = unit.x;
            gl_Position = pc.mvp * vec4(unit * pc.size, 0.0, 1.0);
        }

        """;

    /// <summary>
    /// Example: vGradientT 0.25 with left (1,0,0,1) and right (0,0,1,1) gives (0.75,0,0.25,1). The
    /// clamp holds t in [0,1] against interpolation overshoot.
    /// </summary>
    private const string FragmentShaderSource = """
        #version 450

        layout(push_constant) uniform PushConstants
        {
            mat4 mvp;
            vec2 size;
            vec2 _pad;
            vec4 colorLeft;
            vec4 colorRight;
        } pc;

        layout(location = 0) in float vGradientT;

        layout(location = 0) out vec4 outColor;

        void main()
        {
            outColor = mix(pc.colorLeft, pc.colorRight, clamp(vGradientT, 0.0, 1.0));
        }

        """;
}
