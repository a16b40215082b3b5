/*
 * Builds the Vulkan graphics pipeline that bakes reflection probe points. A fullscreen triangle
 * covers the render target, and each fragment maps its pixel to one probe point in a batch. It
 * traces a mirror ray from that point and writes the hit colour, with the fixture-light share in
 * alpha. The fragment shader is made by joining shared GLSL pieces with the push-constant block,
 * the points buffer declaration and MainSource. Create compiles both stages and builds a layout
 * over three descriptor sets and a pipeline for the given render pass. Destroy releases those
 * handles; it runs first in Create and again on Dispose.
 */
using System;
using System.Diagnostics;
using System.Runtime.InteropServices;
using TorveRia.Common.Enums.Graphics;
using NLog;
using Silk.NET.Core;
using Silk.NET.Vulkan;
using PrimitiveTopology = Silk.NET.Vulkan.PrimitiveTopology;

namespace ValdeZa.Vulkan.VkBackend;

/// <summary>
/// Графический конвейер запекания точек отражения: фрагмент на свою точку (set 0) пускает зеркальный
/// луч глассмодульным трассом и пишет цвет попадания и долю света приборов в альфе.
/// Пушат: lightPos, outputMode, lightMultiply, unitsPerStored, extra, eye.
/// </summary>
internal sealed partial class VkReflectionProbeBakePipeline : IDisposable
{
    /// <summary>
    /// Each vec3 is followed by a float, so the block packs into four 16-byte rows, 64 bytes in
    /// all, matching PushConstantSize. The counts and the slot arrive as floats, so the shader
    /// rounds them; lsLightSlot floors w plus 0.01, so a pushed 3 stored as 2.9999 still gives slot
    /// 3.
    /// </summary>
    private const string PushConstantBlock = @"
layout(push_constant) uniform PushConstants
{
    vec3 lightPos;       // фонарь камеры точки попадания
    float outputMode;
    vec3 lightMultiply;  // его множитель
    float unitsPerStored;
    vec4 extra;          // x — точек в порции, y — ширина цели, z — первая точка, w — слот света
    vec4 eye;
} pc;
int lsLightSlot() { return int(floor(pc.extra.w + 0.01)); }
float lsSpecRoughness() { return -1.0; }
";

    /// <summary>
    /// Must equal the byte size of PushConstantBlock; the range is declared for both the vertex and
    /// fragment stages.
    /// </summary>
    internal const uint PushConstantSize = 64;
    /// <summary>
    /// Four 32-bit float channels keep colours above 1, since MainSource clamps hit colour only
    /// from below, and the alpha share written by the shader.
    /// </summary>
    internal const Format TargetFormat = Format.R32G32B32A32Sfloat;

    /// <summary>
    /// Each probe point takes two consecutive vec4 entries, the position and then the reflection
    /// direction, which MainSource reads at indices gi*2 and gi*2+1.
    /// </summary>
    private const string BakeDeclarations = @"
layout(std430, set = 0, binding = 0) readonly buffer LsProbePoints { vec4 items[]; } lsProbePoints;
layout(location = 0) out vec4 ProbeOut;
";

    private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

    /// <summary>
    /// GLSL needs declarations before use, so pc and lsProbePoints come before the code that reads
    /// them, and MainSource comes last so everything it calls is declared above it.
    /// </summary>
    internal static readonly string FragmentShaderSource =
        VkGlassBakeShader.Protocol + ShadowOnlyGlass.Source + PushConstantBlock + BakeDeclarations + FixtureLightsTable.Declarations + SceneReflectionTable.Declarations
        + VkGlassLightFeed.BakeFrag + VkReflectionProbeBakeCore.Core + VkReflectionProbeBakeCore.ProbePointsBlock + MainSource;

    private readonly VkContext _ctx;
    /// <summary>
    /// Layout for set 0 (the probe points buffer), supplied by the caller; Destroy never frees it,
    /// so the caller keeps ownership.
    /// </summary>
    private readonly DescriptorSetLayout _pointsLayout;
    private Pipeline _pipeline;
    private PipelineLayout _layout;
    private ShaderModule _vert;
    private ShaderModule _frag;

    public VkReflectionProbeBakePipeline(VkContext ctx, DescriptorSetLayout pointsLayout)
    {
        _ctx = ctx ?? throw new ArgumentNullException(nameof(ctx));
        _pointsLayout = pointsLayout;
    }

    /// <summary>
    /// Stays false before Create and after a shader compile failure, because Create then returns
    /// without building a pipeline.
    /// </summary>
    public bool IsValid => _pipeline.Handle != 0;
    public Pipeline Handle => _pipeline;
    public PipelineLayout Layout => _layout;

    public unsafe void Create(RenderPass renderPass)
    {
        // Recreating for a new render pass first releases the previous pipeline, layout and shader
        // modules, so repeated Create calls do not leak handles.
        Destroy();
        var sw = Stopwatch.StartNew();
        var compiler = _ctx.ShaderCompiler;

        // Полноэкранный треугольник нужен, чтобы фрагменты покрыли ровно порцию точек.
        const string triangleVertShader = @"#version 450

layout(push_constant) uniform PushConstants
{
    mat4 viewProj;   // вид × проекция камеры кадра
    vec4 eyeSlot;    // xyz = глаз камеры, w = слот света от приборов
    vec4 params;     // x = единиц сцены в единице G-буфера, y = складывать свет приборов, z = ортокамера
} pc;

void main()
{
    // Полноэкранный треугольник.
    vec2 g = vec2(gl_VertexIndex == 1 ? 3.0 : -1.0, gl_VertexIndex == 2 ? 3.0 : -1.0);
    gl_Position = vec4(g.x, -g.y, 0.0, 1.0);
}
";
        // Compile failures are logged and return early, leaving no modules or pipeline; a failing
        // fragment compile leaves the vertex SPIR-V unused.
        var vertResult = compiler.Compile(triangleVertShader, ShaderStageType.VertexShader, Array.Empty<string>(), "vulkan1.3", "probe_bake_vert");
        if (!vertResult.Success)
        {
            Logger.Error("VkReflectionProbeBakePipeline: vertex shader compile failed: {Error}", vertResult.Error);
            return;
        }

        var fragResult = compiler.Compile(FragmentShaderSource, ShaderStageType.FragmentShader, Array.Empty<string>(), "vulkan1.3", "probe_bake_frag");
        if (!fragResult.Success)
        {
            Logger.Error("VkReflectionProbeBakePipeline: fragment shader compile failed: {Error}", fragResult.Error);
            return;
        }

        _vert = _ctx.ShaderModuleFactory.CreateShaderModule(vertResult.Spirv);
        _frag = _ctx.ShaderModuleFactory.CreateShaderModule(fragResult.Spirv);

        // PName needs an unmanaged null-terminated string; Vulkan reads it only during pipeline
        // creation, so freeing it in finally after that call is enough.
        var entryMain = Marshal.StringToHGlobalAnsi("main");
        try
        {
            PipelineShaderStageCreateInfo* stages = stackalloc PipelineShaderStageCreateInfo[2];
            stages[0] = new PipelineShaderStageCreateInfo
            {
                SType = StructureType.PipelineShaderStageCreateInfo,
                Stage = ShaderStageFlags.VertexBit,
                Module = _vert,
                PName = (byte*)entryMain
            };
            stages[1] = new PipelineShaderStageCreateInfo
            {
                SType = StructureType.PipelineShaderStageCreateInfo,
                Stage = ShaderStageFlags.FragmentBit,
                Module = _frag,
                PName = (byte*)entryMain
            };

            // No vertex buffers are bound: the vertex shader builds positions from gl_VertexIndex,
            // so a draw of three vertices is all the pass needs.
            var vertexInput = new PipelineVertexInputStateCreateInfo
            {
                SType = StructureType.PipelineVertexInputStateCreateInfo
            };

            var inputAssembly = new PipelineInputAssemblyStateCreateInfo
            {
                SType = StructureType.PipelineInputAssemblyStateCreateInfo,
                Topology = PrimitiveTopology.TriangleList
            };

            // Viewport and scissor are listed as dynamic below, so these 1×1 values are replaced
            // by the ones the command buffer sets, and both must be set before drawing.
            var viewport = new Viewport { Width = 1, Height = 1, MaxDepth = 1.0f };
            var scissor = new Rect2D { Extent = new Extent2D(1, 1) };
            var viewportState = new PipelineViewportStateCreateInfo
            {
                SType = StructureType.PipelineViewportStateCreateInfo,
                ViewportCount = 1,
                PViewports = &viewport,
                ScissorCount = 1,
                PScissors = &scissor
            };

            // Culling is off so the triangle is drawn regardless of its winding after the vertex
            // shader flips y.
            var rasterizer = new PipelineRasterizationStateCreateInfo
            {
                SType = StructureType.PipelineRasterizationStateCreateInfo,
                PolygonMode = PolygonMode.Fill,
                LineWidth = 1.0f,
                CullMode = CullModeFlags.None,
                FrontFace = FrontFace.CounterClockwise
            };

            var multisampling = new PipelineMultisampleStateCreateInfo
            {
                SType = StructureType.PipelineMultisampleStateCreateInfo,
                RasterizationSamples = SampleCountFlags.Count1Bit
            };

            // All four channels are written with blending off, because alpha carries the
            // fixture-light share and each pixel belongs to exactly one probe point.
            var blendAttachment = new PipelineColorBlendAttachmentState
            {
                ColorWriteMask = ColorComponentFlags.RBit | ColorComponentFlags.GBit | ColorComponentFlags.BBit | ColorComponentFlags.ABit,
                BlendEnable = new Bool32(false)
            };
            var colorBlending = new PipelineColorBlendStateCreateInfo
            {
                SType = StructureType.PipelineColorBlendStateCreateInfo,
                AttachmentCount = 1,
                PAttachments = &blendAttachment
            };

            // Depth testing and writing are off; each fragment's output depends only on its pixel
            // index, not on depth.
            var depthStencil = new PipelineDepthStencilStateCreateInfo
            {
                SType = StructureType.PipelineDepthStencilStateCreateInfo,
                DepthTestEnable = new Bool32(false),
                DepthWriteEnable = new Bool32(false),
                DepthCompareOp = CompareOp.Always
            };

            var dynamicStates = stackalloc DynamicState[] { DynamicState.Viewport, DynamicState.Scissor };
            var dynamicState = new PipelineDynamicStateCreateInfo
            {
                SType = StructureType.PipelineDynamicStateCreateInfo,
                DynamicStateCount = 2,
                PDynamicStates = dynamicStates
            };

            // The index of each layout in this array is its set number; the points layout must be
            // first, matching set = 0 in BakeDeclarations.
            var setLayouts = stackalloc DescriptorSetLayout[]
            {
                _pointsLayout,
                _ctx.FixtureLights.Layout,
                _ctx.SceneReflection.Layout
            };
            var pushRange = new PushConstantRange
            {
                StageFlags = ShaderStageFlags.VertexBit | ShaderStageFlags.FragmentBit,
                Offset = 0,
                Size = PushConstantSize
            };
            var layoutInfo = new PipelineLayoutCreateInfo
            {
                SType = StructureType.PipelineLayoutCreateInfo,
                SetLayoutCount = 3,
                PSetLayouts = setLayouts,
                PushConstantRangeCount = 1,
                PPushConstantRanges = &pushRange
            };
            // The field is pinned so Vulkan can write the new handle straight into it.
            fixed (PipelineLayout* layoutOut = &_layout)
            {
                var r = _ctx.Api.CreatePipelineLayout(_ctx.Device, &layoutInfo, null, layoutOut);
                if (r != Result.Success)
                {
                    // Layout or pipeline failures throw rather than log, unlike compile failures;
                    // modules already created stay in their fields and are freed by the next
                    // Destroy.
                    throw new InvalidOperationException($"probe bake pipeline layout: {r}");
                }
            }

            var pipelineInfo = new GraphicsPipelineCreateInfo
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
                Layout = _layout,
                RenderPass = renderPass
            };
            fixed (Pipeline* pipelineOut = &_pipeline)
            {
                // Passing the context's pipeline cache lets repeated Create calls reuse compiled
                // state.
                var r = _ctx.Api.CreateGraphicsPipelines(_ctx.Device, _ctx.PipelineCache, 1, &pipelineInfo, null, pipelineOut);
                if (r != Result.Success)
                {
                    throw new InvalidOperationException($"probe bake pipeline: {r}");
                }
            }

            Logger.Info("VkReflectionProbeBakePipeline: created in {Ms} ms", sw.ElapsedMilliseconds);
        }
        finally
        {
            Marshal.FreeHGlobal(entryMain);
        }
    }

    private unsafe void Destroy()
    {
        var api = _ctx.Api;
        var device = _ctx.Device;

        // Pipeline goes before its layout, and each handle is reset to default, so a second
        // Destroy or Dispose does nothing.
        if (_pipeline.Handle != 0) { api.DestroyPipeline(device, _pipeline, null); _pipeline = default; }
        if (_layout.Handle != 0) { api.DestroyPipelineLayout(device, _layout, null); _layout = default; }
        if (_vert.Handle != 0) { api.DestroyShaderModule(device, _vert, null); _vert = default; }
        if (_frag.Handle != 0) { api.DestroyShaderModule(device, _frag, null); _frag = default; }
    }

    public void Dispose() => Destroy();

    /// <summary>
    /// Pixel index is row times the pushed width plus column; for width 256, pixel (3,2) gives
    /// 2*256+3 = 515, and with first point 1000 it reads items 3030 and 3031. Pixels whose index
    /// reaches the pushed count keep the zero output. A zero-length direction falls back to +Z to
    /// avoid dividing by zero.
    /// </summary>
    private static string MainSource => @"
void main()
{
    ProbeOut = vec4(0.0);
    ivec2 px = ivec2(gl_FragCoord.xy);
    int idx = px.y * int(pc.extra.y + 0.5) + px.x;
    if (idx >= int(pc.extra.x + 0.5))
        return;
    int gi = int(pc.extra.z + 0.5) + idx;
    vec3 P = lsProbePoints.items[gi * 2].xyz;
    vec3 R = lsProbePoints.items[gi * 2 + 1].xyz;
    float rl = length(R);
    R = rl > 1e-6 ? R / rl : vec3(0.0, 0.0, 1.0);
    // Зеркальный луч (матовость 0): матовость стекла размывает грань уровнем цепочки. Небо промаха — яркостью 1,
    // «Яркость приборов» — 1 (её множит стекло по доле приборов в альфе).
    vec4 hit;
    glassTracedColor(P, R, R, 0.0, 0.0, 1.0, 1.0, hit);
    ProbeOut = vec4(max(hit.rgb, vec3(0.0)), clamp(glassFixtureShare, 0.0, 1.0));
}
";
}
