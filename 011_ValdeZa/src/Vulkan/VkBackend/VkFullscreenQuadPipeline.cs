/*
 * Fills the current render target with one solid colour by drawing a single oversized triangle.
 * Create compiles the embedded GLSL vertex and fragment sources, builds shader modules, a pipeline
 * layout with one fragment push-constant range, and a graphics pipeline for the given render pass,
 * keeping every Vulkan handle in fields. Draw records binding, dynamic viewport and scissor, the
 * colour push constant and a three-vertex draw into a command buffer that is already inside a
 * render pass. Destroy releases the handles and zeroes them, so Create can be called again and
 * Draw does nothing while no pipeline exists.
 */
using System.Runtime.InteropServices;
using NLog;
using Silk.NET.Core;
using Silk.NET.Vulkan;

namespace ValdeZa.Vulkan.VkBackend;

/// <summary>
/// Minimal graphics pipeline that fills the viewport with a solid color, drawing a
/// fullscreen triangle with SPIR-V shaders and a push constant for the color.
/// Non-textured.
/// </summary>
internal sealed class VkFullscreenQuadPipeline : IDisposable
{
    // ── Push constant layout ────────────────────────────────────────────

    /// <summary>
    /// 16-byte push constant. The fragment shader reads a single color uniform.
    /// </summary>
    public struct PushConstantData
    {
        /// <summary>
        /// Field order R, G, B, A maps to the shader's vec4 x, y, z, w. Four floats make the 16
        /// bytes that both the push range and Draw take from Marshal.SizeOf.
        /// </summary>
        public float R;
        public float G;
        public float B;
        public float A;
    }

    private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

    /// <summary>
    /// Supplies the API, device, shader compiler, module factory and pipeline cache used by every
    /// Vulkan call in this class.
    /// </summary>
    private readonly VkContext _ctx;
    /// <summary>
    /// Each handle below is zero when not created. Create, Draw, IsValid and Destroy all test that
    /// zero value.
    /// </summary>
    private PipelineLayout _pipelineLayout;
    private Pipeline _pipeline;
    private ShaderModule _vertModule;
    private ShaderModule _fragModule;
    /// <summary>
    /// Only guards Dispose against running twice. Create and Destroy can still be called after
    /// disposal.
    /// </summary>
    private bool _disposed;

    // ── Shader source (embedded) ────────────────────────────────────────

    private const string VertexShaderSource = """
        #version 450

        void main()
        {
            // Generate fullscreen triangle from vertex index:
            // vertex 0: (-1, -1)  vertex 1: (3, -1)  vertex 2: (-1, 3)
            vec2 positions[3] = vec2[](
                vec2(-1.0, -1.0),
                vec2( 3.0, -1.0),
                vec2(-1.0,  3.0)
            );
            gl_Position = vec4(positions[gl_VertexIndex], 0.0, 1.0);
        }
        """;

    /// <summary>
    /// The push_constant block at offset 0 must match PushConstantData in size and order. Any new
    /// field here also has to change the struct and the range size.
    /// </summary>
    private const string FragmentShaderSource = """
        #version 450

        layout(push_constant) uniform PushConstants
        {
            vec4 color;
        } pc;

        layout(location = 0) out vec4 outColor;

        void main()
        {
            outColor = pc.color;
        }
        """;

    /// <summary>
    /// True only after CreateGraphicsPipelines succeeded. It stays false after a failed shader
    /// compile and after Destroy.
    /// </summary>
    public bool IsValid => _pipeline.Handle != 0;

    /// <summary>
    /// Only stores the context. No Vulkan object exists until Create is called.
    /// </summary>
    public VkFullscreenQuadPipeline(VkContext ctx)
    {
        _ctx = ctx ?? throw new ArgumentNullException(nameof(ctx));
    }

    /// <summary>
    /// Create the pipeline for the given render pass and viewport extent.
    /// Compiles shaders (via the context's <see cref="IVkShaderCompiler"/>)
    /// and sets up pipeline state.
    /// </summary>
    public unsafe void Create(RenderPass renderPass, Extent2D extent)
    {
        // Releases any earlier pipeline, layout and modules before the fields are overwritten.
        // This lets Create be called again, for instance with a new render pass, without leaking
        // handles.
        Destroy();

        // ── Compile shaders ─────────────────────────────────────────────

        var compiler = _ctx.ShaderCompiler;
        // The vertex source needs no vertex buffer. Positions (-1,-1), (3,-1) and (-1,3) are
        // picked by gl_VertexIndex, and the long edge lies on x+y=2, which passes through the
        // (1,1) corner. The clip square [-1,1]² is therefore fully covered, and the surplus is
        // clipped.
        var vertResult = compiler.Compile(
            VertexShaderSource,
            TorveRia.Common.Enums.Graphics.ShaderStageType.VertexShader,
            Array.Empty<string>(),
            "vulkan1.3",
            "fullscreen_quad_vert");

        // Compile failure is logged and Create returns without throwing. Since Destroy already
        // ran, all handles are zero, IsValid is false and Draw becomes a no-op.
        if (!vertResult.Success) {
            Logger.Error("VkFullscreenQuadPipeline: vertex shader compile failed: {Error}", vertResult.Error);
            return;
        }

        var fragResult = compiler.Compile(
            FragmentShaderSource,
            TorveRia.Common.Enums.Graphics.ShaderStageType.FragmentShader,
            Array.Empty<string>(),
            "vulkan1.3",
            "fullscreen_quad_frag");

        if (!fragResult.Success) {
            Logger.Error("VkFullscreenQuadPipeline: fragment shader compile failed: {Error}", fragResult.Error);
            return;
        }

        // Modules are made only after both compiles succeed, so a fragment failure never leaves a
        // vertex module behind. Both stay alive until Destroy.
        _vertModule = _ctx.ShaderModuleFactory.CreateShaderModule(vertResult.Spirv);
        _fragModule = _ctx.ShaderModuleFactory.CreateShaderModule(fragResult.Spirv);

        // ── Entry point name ────────────────────────────────────────────

        var mainName = Marshal.StringToHGlobalAnsi("main");
        // mainName is unmanaged ANSI memory shared by both stage entries. It must stay valid
        // through CreateGraphicsPipelines, so the finally block frees it even when creation
        // throws.
        try
        {
            // Stack memory lives until the method returns, which covers the pipeline creation call
            // that reads it.
            var stageInfos = stackalloc PipelineShaderStageCreateInfo[2];

            stageInfos[0] = new PipelineShaderStageCreateInfo
            {
                SType = StructureType.PipelineShaderStageCreateInfo,
                Stage = ShaderStageFlags.VertexBit,
                Module = _vertModule,
                PName = (byte*)mainName,
            };
            stageInfos[1] = new PipelineShaderStageCreateInfo
            {
                SType = StructureType.PipelineShaderStageCreateInfo,
                Stage = ShaderStageFlags.FragmentBit,
                Module = _fragModule,
                PName = (byte*)mainName,
            };

            // ── Vertex input (none — no vertex buffers) ─────────────────

            var vertexInput = new PipelineVertexInputStateCreateInfo
            {
                SType = StructureType.PipelineVertexInputStateCreateInfo,
            };

            // ── Input assembly ──────────────────────────────────────────

            var inputAssembly = new PipelineInputAssemblyStateCreateInfo
            {
                SType = StructureType.PipelineInputAssemblyStateCreateInfo,
                Topology = PrimitiveTopology.TriangleList,
                PrimitiveRestartEnable = new Bool32(false),
            };

            // ── Viewport state ──────────────────────────────────────────

            var viewport = new Silk.NET.Vulkan.Viewport
            {
                X = 0,
                Y = 0,
                Width = extent.Width,
                Height = extent.Height,
                MinDepth = 0f,
                MaxDepth = 1f,
            };
            // Viewport and scissor are also listed as dynamic state, so Vulkan ignores these
            // static values. Only the counts of 1 take effect, and Draw supplies the real
            // rectangles.
            var scissor = new Rect2D
            {
                Offset = new Offset2D(0, 0),
                Extent = extent,
            };

            // Points at locals in this frame. This is valid only because the create call happens
            // later in the same method.
            var viewportState = new PipelineViewportStateCreateInfo
            {
                SType = StructureType.PipelineViewportStateCreateInfo,
                ViewportCount = 1,
                PViewports = &viewport,
                ScissorCount = 1,
                PScissors = &scissor,
            };

            // ── Rasterization ───────────────────────────────────────────

            var rasterizer = new PipelineRasterizationStateCreateInfo
            {
                SType = StructureType.PipelineRasterizationStateCreateInfo,
                DepthClampEnable = new Bool32(false),
                RasterizerDiscardEnable = new Bool32(false),
                PolygonMode = PolygonMode.Fill,
                LineWidth = 1f,
                CullMode = CullModeFlags.None,
                FrontFace = FrontFace.CounterClockwise,
                DepthBiasEnable = new Bool32(false),
            };

            // ── Multisample ─────────────────────────────────────────────

            var multisample = new PipelineMultisampleStateCreateInfo
            {
                SType = StructureType.PipelineMultisampleStateCreateInfo,
                SampleShadingEnable = new Bool32(false),
                RasterizationSamples = _ctx.RenderPassSamples(renderPass),
            };

            // ── Color blend ─────────────────────────────────────────────

            var colorBlendAttachment = new PipelineColorBlendAttachmentState
            {
                ColorWriteMask = ColorComponentFlags.RBit | ColorComponentFlags.GBit | ColorComponentFlags.BBit | ColorComponentFlags.ABit,
                BlendEnable = new Bool32(false),
            };
            // AttachmentCount must equal the colour attachment count of subpass 0 in the given
            // render pass. The write mask takes all four channels, so A in the push constant
            // reaches the attachment as well.
            var colorBlend = new PipelineColorBlendStateCreateInfo
            {
                SType = StructureType.PipelineColorBlendStateCreateInfo,
                LogicOpEnable = new Bool32(false),
                AttachmentCount = 1,
                PAttachments = &colorBlendAttachment,
            };

            // ── Dynamic state (viewport + scissor) ──────────────────────

            var dynamicStates = stackalloc DynamicState[2] { DynamicState.Viewport, DynamicState.Scissor };
            // With viewport and scissor dynamic, the pipeline does not depend on the extent passed
            // to Create. In return, every Draw must set both before drawing.
            var dynamicState = new PipelineDynamicStateCreateInfo
            {
                SType = StructureType.PipelineDynamicStateCreateInfo,
                DynamicStateCount = 2,
                PDynamicStates = dynamicStates,
            };

            // ── Pipeline layout (push constants) ────────────────────────

            var pushRange = new PushConstantRange
            {
                StageFlags = ShaderStageFlags.FragmentBit,
                Offset = 0,
                Size = (uint)Marshal.SizeOf<PushConstantData>(),
            };

            // A single 16-byte range visible only to the fragment stage. Draw pushes with the same
            // stage, offset 0 and size, which the layout requires.
            var layoutInfo = new PipelineLayoutCreateInfo
            {
                SType = StructureType.PipelineLayoutCreateInfo,
                PushConstantRangeCount = 1,
                PPushConstantRanges = &pushRange,
            };

            // Pinning the field lets Vulkan write the new handle straight into it. If creation
            // fails, the exception leaves already created modules in their fields for a later
            // Destroy.
            fixed (PipelineLayout* pl = &_pipelineLayout) {
                var layoutResult = _ctx.Api.CreatePipelineLayout(_ctx.Device, &layoutInfo, null, pl);
                if (layoutResult != Result.Success)
                    throw new InvalidOperationException($"Failed to create pipeline layout: {layoutResult}");
            }

            // ── Create graphics pipeline ────────────────────────────────

            var depthStencil = new PipelineDepthStencilStateCreateInfo
            {
                SType = StructureType.PipelineDepthStencilStateCreateInfo,
                DepthTestEnable = new Bool32(false),
                DepthWriteEnable = new Bool32(false),
            };

            // Depth test and write are off, so the colour is written regardless of any depth
            // attachment. Subpass 0 of renderPass must have one colour attachment to match
            // AttachmentCount.
            var pipelineInfo = new GraphicsPipelineCreateInfo
            {
                SType = StructureType.GraphicsPipelineCreateInfo,
                StageCount = 2,
                PStages = stageInfos,
                PVertexInputState = &vertexInput,
                PInputAssemblyState = &inputAssembly,
                PViewportState = &viewportState,
                PRasterizationState = &rasterizer,
                PMultisampleState = &multisample,
                PColorBlendState = &colorBlend,
                PDepthStencilState = &depthStencil,
                PDynamicState = &dynamicState,
                Layout = _pipelineLayout,
                RenderPass = renderPass,
                Subpass = 0,
            };

            // The context's pipeline cache is passed so repeated Create calls can reuse compiled
            // pipeline state.
            fixed (Pipeline* pipeline = &_pipeline) {
                var pipeResult = _ctx.Api.CreateGraphicsPipelines(
                    _ctx.Device, _ctx.PipelineCache, 1, &pipelineInfo, null, pipeline);
                if (pipeResult != Result.Success)
                    throw new InvalidOperationException($"Failed to create fullscreen quad pipeline: {pipeResult}");
            }
        }
        finally
        {
            Marshal.FreeHGlobal(mainName);
        }
    }

    /// <summary>
    /// Record draw commands: bind pipeline, set push constants, draw fullscreen triangle.
    /// Caller must have already begun a render pass on the command buffer.
    /// </summary>
    public unsafe void Draw(CommandBuffer cmd, Extent2D extent, float r, float g, float b, float a)
    {
        // Skips recording entirely when Create failed or was never called, so a frame can still
        // proceed without the fill.
        if (_pipeline.Handle == 0) return;

        var vk = _ctx.Api;

        // Binding first is needed because the dynamic viewport and scissor calls below apply to
        // the bound pipeline's dynamic state.
        vk.CmdBindPipeline(cmd, PipelineBindPoint.Graphics, _pipeline);

        // Set viewport + scissor dynamically
        var viewport = new Silk.NET.Vulkan.Viewport
        {
            X = 0,
            Y = 0,
            Width = extent.Width,
            Height = extent.Height,
            MinDepth = 0f,
            MaxDepth = 1f,
        };
        // With extent 1920×1080 the viewport spans 0..1920 by 0..1080, and the triangle covers all
        // of it.
        vk.CmdSetViewport(cmd, 0, 1, &viewport);

        var scissor = new Rect2D
        {
            Offset = new Offset2D(0, 0),
            Extent = extent,
        };
        vk.CmdSetScissor(cmd, 0, 1, &scissor);

        // Push color constant
        var pushData = new PushConstantData { R = r, G = g, B = b, A = a };
        // Writes 16 bytes at offset 0 for the fragment stage, matching the layout's range. Colour
        // values go through unchanged, and blending is off, so A is written as given.
        vk.CmdPushConstants(cmd, _pipelineLayout, ShaderStageFlags.FragmentBit,
            0, (uint)Marshal.SizeOf<PushConstantData>(), &pushData);

        // Draw 3 vertices (fullscreen triangle, no vertex buffer)
        vk.CmdDraw(cmd, 3, 1, 0, 0);
    }

    /// <summary>
    /// Frees the pipeline first, then its layout, then both shader modules. Each handle is reset to
    /// default afterwards, so repeated calls are harmless.
    /// </summary>
    public unsafe void Destroy()
    {
        if (_pipeline.Handle != 0) {
            _ctx.Api.DestroyPipeline(_ctx.Device, _pipeline, null);
            _pipeline = default;
        }
        if (_pipelineLayout.Handle != 0) {
            _ctx.Api.DestroyPipelineLayout(_ctx.Device, _pipelineLayout, null);
            _pipelineLayout = default;
        }
        if (_vertModule.Handle != 0) {
            _ctx.Api.DestroyShaderModule(_ctx.Device, _vertModule, null);
            _vertModule = default;
        }
        if (_fragModule.Handle != 0) {
            _ctx.Api.DestroyShaderModule(_ctx.Device, _fragModule, null);
            _fragModule = default;
        }
    }

    public void Dispose()
    {
        // The flag makes a second Dispose return early. The handle checks in Destroy would also
        // make a repeat safe.
        if (_disposed) return;
        _disposed = true;
        Destroy();
    }
}
