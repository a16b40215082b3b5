/*
 * Builds the Vulkan pipeline that draws stars as instanced quads, six vertices per instance. Each
 * instance reads a 32-byte record with a direction and spot sigma, then a color. The vertex shader
 * projects the direction as a point at infinity and pushes hidden stars out of the clip volume. It
 * sizes each quad in pixels from sigma. The fragment shader applies a Gaussian falloff, drops
 * near-black pixels and gamma-encodes the rest. Blending adds RGB and keeps the destination alpha,
 * and there are no descriptor sets. Create and Destroy follow the same sticky compile-failure and
 * zero-after-free pattern as the fog pipeline.
 */
using OpenTK.Mathematics;
using Silk.NET.Vulkan;
using System;
using System.Runtime.InteropServices;

namespace ValdeZa.Vulkan.VkBackend;

/// <summary>
/// Конвейер звёзд — точки на бесконечности с гауссовым пятном яркости.
/// Каждая звезда — экземпляр из двух треугольников; направление и цвет поступают
/// вершинным буфером на экземпляр (binding 0). Глубина не проверяется и не пишется;
/// смешивание аддитивное, альфа назначения сохраняется.
/// </summary>
internal sealed class VkSkyStarsPipeline : IDisposable
{
    /// <summary>
    /// Laid out as 64 + 16 + 16 = 96 bytes, which must equal PushConstantSize and the GLSL block's
    /// layout.
    /// </summary>
    internal struct PushConstants
    {
        public Matrix4 ViewProj;
        public global::OpenTK.Mathematics.Vector4 Pix;   // x, y = NDC на пиксель; z = множитель яркости; w = множитель размера

        // xyz — направление на Луну; w — косинус радиуса заслонения.
        public global::OpenTK.Mathematics.Vector4 Moon;
    }

    /// <summary>
    /// Equals 96 = mat4 (64) + two vec4 (16 each); the push range and the shader block depend on
    /// this value.
    /// </summary>
    internal const uint PushConstantSize = 96;
    /// <summary>
    /// Two R32G32B32A32 attributes at offsets 0 and 16.
    /// </summary>
    internal const int InstanceStride = 32;   // vec4 направление + vec4 цвет

    private static readonly NLog.Logger Logger = NLog.LogManager.GetCurrentClassLogger();

    private readonly VkContext _ctx;
    private Pipeline _pipeline;
    private PipelineLayout _layout;
    private ShaderModule _vert;
    private ShaderModule _frag;
    private bool _compileFailed;

    /// <summary>
    /// Both stages share one block text so that their push-constant declarations match the single
    /// range.
    /// </summary>
    private const string PushConstantBlock = @"
layout(push_constant) uniform PushConstants
{
    mat4 viewProj;
    vec4 pix;   // x, y = NDC на пиксель; z = множитель яркости; w = множитель размера
    vec4 moon;  // xyz = направление на Луну; w = косинус радиуса заслонения
} pc;
";

    /// <summary>
    /// With w = 0 the direction ignores camera translation. A hidden star (too dim, inside the
    /// moon's occlusion cone, or behind the camera) gets z/w = -1, outside Vulkan's 0..1 depth
    /// range, so it is clipped. Scaling the offset by clip.w keeps it a fixed number of pixels
    /// after the divide. Example: sigma 1 and pix.w 1 give halfPx = max(1.5, 3) = 3, a 6-pixel quad
    /// and vFalloff 0.5; at the corner offset (3, 3) the falloff is exp(-9) ≈ 1.2e-4.
    /// </summary>
    internal const string VertexShaderSource = "#version 450\r\n" + PushConstantBlock + @"
layout(location = 0) in vec4 aDir;    // xyz = мировое направление, w = сигма пятна в пикселях
layout(location = 1) in vec4 aColor;  // rgb = линейный свет в пике

layout(location = 0) out vec2 vOff;
layout(location = 1) out vec3 vColor;
layout(location = 2) out float vFalloff;

const vec2 kCorners[6] = vec2[](vec2(-1.0, -1.0), vec2(1.0, -1.0), vec2(1.0, 1.0),
                                vec2(-1.0, -1.0), vec2(1.0, 1.0), vec2(-1.0, 1.0));

void main()
{
    vec2 c = kCorners[gl_VertexIndex];
    vec3 col = aColor.rgb * pc.pix.z;
    float sigma = max(aDir.w * pc.pix.w, 0.3);
    // Точка на бесконечности: перенос камеры не действует, звёзды стоят на месте.
    vec4 clip = pc.viewProj * vec4(aDir.xyz, 0.0);
    bool hidden = max(col.r, max(col.g, col.b)) < 0.002
               || dot(aDir.xyz, pc.moon.xyz) > pc.moon.w
               || clip.w <= 1e-6;
    if (hidden)
    {
        // Вырожденный треугольник за ближней плоскостью — отсекается целиком.
        gl_Position = vec4(0.0, 0.0, -1.0, 1.0);
        vOff = vec2(0.0);
        vColor = vec3(0.0);
        vFalloff = 1.0;
        return;
    }
    // GL -> Vulkan: Y вниз; глубина — середина диапазона (глубину не проверяем).
    clip.y = -clip.y;
    float halfPx = max(1.5, 3.0 * sigma);
    clip.xy += c * halfPx * pc.pix.xy * clip.w;
    clip.z = 0.5 * clip.w;
    gl_Position = clip;
    vOff = c * halfPx;
    vColor = col;
    vFalloff = 0.5 / (sigma * sigma);
}
";

    /// <summary>
    /// Example: vColor (1, 1, 1) at offset (1, 0) with vFalloff 0.5 gives exp(-0.5) ≈ 0.61, encoded
    /// as 0.61^(1/2.2) ≈ 0.80. Values are clamped to 16 before encoding, and anything below 0.0005
    /// is discarded. The written alpha is 0, but the write mask excludes alpha anyway.
    /// </summary>
    internal const string FragmentShaderSource = "#version 450\r\n" + PushConstantBlock + @"
layout(location = 0) in vec2 vOff;
layout(location = 1) in vec3 vColor;
layout(location = 2) in float vFalloff;
layout(location = 0) out vec4 FragColor;

void main()
{
    vec3 lin = vColor * exp(-dot(vOff, vOff) * vFalloff);
    if (max(lin.r, max(lin.g, lin.b)) < 0.0005)
        discard;
    // Кадр неба записан кодировкой sRGB — и свет звезды кладётся ею же.
    vec3 enc = pow(min(lin, vec3(16.0)), vec3(1.0 / 2.2));
    FragColor = vec4(enc, 0.0);
}
";

    /// <summary>
    /// True only after a fully successful Create.
    /// </summary>
    public bool IsValid => _pipeline.Handle != 0;
    public PipelineLayout Layout => _layout;
    public Pipeline Handle => _pipeline;

    public VkSkyStarsPipeline(VkContext ctx)
    {
        _ctx = ctx ?? throw new ArgumentNullException(nameof(ctx));
    }

    public unsafe void Create(RenderPass renderPass)
    {
        // The flag is sticky: after either shader failed once, later calls return without
        // building, and IsValid stays false.
        if (_compileFailed)
            return;

        Destroy();

        var compiler = _ctx.ShaderCompiler;
        var vertResult = compiler.Compile(VertexShaderSource, TorveRia.Common.Enums.Graphics.ShaderStageType.Vertex,
            Array.Empty<string>(), "vulkan1.3", "sky_stars_vert");
        if (!vertResult.Success)
        {
            _compileFailed = true;
            Logger.Error("VkSkyStarsPipeline: vertex shader compile failed: {Error}", vertResult.Error);
            return;
        }

        var fragResult = compiler.Compile(FragmentShaderSource, TorveRia.Common.Enums.Graphics.ShaderStageType.Fragment,
            Array.Empty<string>(), "vulkan1.3", "sky_stars_frag");
        if (!fragResult.Success)
        {
            _compileFailed = true;
            Logger.Error("VkSkyStarsPipeline: fragment shader compile failed: {Error}", fragResult.Error);
            return;
        }

        _vert = _ctx.ShaderModuleFactory.CreateShaderModule(vertResult.Spirv);
        _frag = _ctx.ShaderModuleFactory.CreateShaderModule(fragResult.Spirv);

        // The entry-point name stays allocated until pipeline creation returns and is freed in
        // finally.
        var entryName = Marshal.StringToHGlobalAnsi("main");
        try
        {
            var stageInfo = stackalloc PipelineShaderStageCreateInfo[2];
            stageInfo[0] = new PipelineShaderStageCreateInfo { SType = StructureType.PipelineShaderStageCreateInfo, Stage = ShaderStageFlags.VertexBit, Module = _vert, PName = (byte*)entryName };
            stageInfo[1] = new PipelineShaderStageCreateInfo { SType = StructureType.PipelineShaderStageCreateInfo, Stage = ShaderStageFlags.FragmentBit, Module = _frag, PName = (byte*)entryName };

            // Instance rate: the record advances once per instance, so all six corner vertices of
            // a star read the same direction and color, and a draw must use 6 vertices per
            // instance.
            var binding = new VertexInputBindingDescription { Binding = 0, Stride = InstanceStride, InputRate = VertexInputRate.Instance };
            var attrs = stackalloc VertexInputAttributeDescription[2];
            attrs[0] = new VertexInputAttributeDescription { Binding = 0, Location = 0, Format = Format.R32G32B32A32Sfloat, Offset = 0 };
            attrs[1] = new VertexInputAttributeDescription { Binding = 0, Location = 1, Format = Format.R32G32B32A32Sfloat, Offset = 16 };
            var vertexInput = new PipelineVertexInputStateCreateInfo { SType = StructureType.PipelineVertexInputStateCreateInfo, VertexBindingDescriptionCount = 1, PVertexBindingDescriptions = &binding, VertexAttributeDescriptionCount = 2, PVertexAttributeDescriptions = attrs };

            var assembly = new PipelineInputAssemblyStateCreateInfo { SType = StructureType.PipelineInputAssemblyStateCreateInfo, Topology = PrimitiveTopology.TriangleList };
            // These values only fill the create info; viewport and scissor are dynamic and set at
            // draw time.
            var viewport = new Viewport { Width = 1, Height = 1, MaxDepth = 1f };
            var scissor = new Rect2D { Extent = new Extent2D(1, 1) };
            var viewportState = new PipelineViewportStateCreateInfo { SType = StructureType.PipelineViewportStateCreateInfo, ViewportCount = 1, PViewports = &viewport, ScissorCount = 1, PScissors = &scissor };
            // Culling is off, so the winding of the quad corners, which flips with the Y negation,
            // does not matter.
            var raster = new PipelineRasterizationStateCreateInfo { SType = StructureType.PipelineRasterizationStateCreateInfo, PolygonMode = PolygonMode.Fill, LineWidth = 1f, CullMode = CullModeFlags.None, FrontFace = FrontFace.CounterClockwise };
            var multisample = new PipelineMultisampleStateCreateInfo { SType = StructureType.PipelineMultisampleStateCreateInfo, RasterizationSamples = _ctx.RenderPassSamples(renderPass) };

            // Аддитивное смешивание, альфа назначения сохраняется.
            var attachment = new PipelineColorBlendAttachmentState
            {
                ColorWriteMask = ColorComponentFlags.RBit | ColorComponentFlags.GBit | ColorComponentFlags.BBit,
                BlendEnable = true,
                SrcColorBlendFactor = BlendFactor.One,
                DstColorBlendFactor = BlendFactor.One,
                ColorBlendOp = BlendOp.Add,
                SrcAlphaBlendFactor = BlendFactor.Zero,
                DstAlphaBlendFactor = BlendFactor.One,
                AlphaBlendOp = BlendOp.Add
            };
            // Example: a destination of (0.3, 0.3, 0.3) plus a star of (0.2, 0.1, 0) becomes (0.5,
            // 0.4, 0.3). Alpha is outside the write mask, and its factors (0, 1) would also keep
            // the destination value.
            var colorBlend = new PipelineColorBlendStateCreateInfo { SType = StructureType.PipelineColorBlendStateCreateInfo, AttachmentCount = 1, PAttachments = &attachment };

            // Глубина не читается и не пишется.
            var depthStencil = new PipelineDepthStencilStateCreateInfo { SType = StructureType.PipelineDepthStencilStateCreateInfo, DepthTestEnable = false, DepthWriteEnable = false, DepthCompareOp = CompareOp.Always };

            var dynStates = stackalloc DynamicState[2] { DynamicState.Viewport, DynamicState.Scissor };
            var dynamic = new PipelineDynamicStateCreateInfo { SType = StructureType.PipelineDynamicStateCreateInfo, DynamicStateCount = 2, PDynamicStates = dynStates };

            // Наборов дескрипторов нет — только константы.
            var pushRange = new PushConstantRange { StageFlags = ShaderStageFlags.VertexBit | ShaderStageFlags.FragmentBit, Offset = 0, Size = PushConstantSize };
            // No set layouts, so the renderer binds no descriptor sets for this pipeline, only
            // push constants.
            var layoutInfo = new PipelineLayoutCreateInfo { SType = StructureType.PipelineLayoutCreateInfo, SetLayoutCount = 0, PushConstantRangeCount = 1, PPushConstantRanges = &pushRange };
            fixed (PipelineLayout* pLayout = &_layout)
            {
                var result = _ctx.Api.CreatePipelineLayout(_ctx.Device, &layoutInfo, null, pLayout);
                if (result != Result.Success)
                    throw new InvalidOperationException($"Failed to create sky stars pipeline layout: {result}");
            }

            var info = new GraphicsPipelineCreateInfo
            {
                SType = StructureType.GraphicsPipelineCreateInfo,
                StageCount = 2,
                PStages = stageInfo,
                PVertexInputState = &vertexInput,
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
                    throw new InvalidOperationException($"Failed to create sky stars pipeline: {result}");
            }

            Logger.Info("VkSkyStarsPipeline: created successfully");
        }
        finally
        {
            Marshal.FreeHGlobal(entryName);
        }
    }

    /// <summary>
    /// Same order and zeroing as the fog pipeline, but there is no empty set layout to free here.
    /// </summary>
    private unsafe void Destroy()
    {
        var api = _ctx.Api;
        var device = _ctx.Device;
        if (_pipeline.Handle != 0) { api.DestroyPipeline(device, _pipeline, null); _pipeline = default; }
        if (_layout.Handle != 0) { api.DestroyPipelineLayout(device, _layout, null); _layout = default; }
        if (_vert.Handle != 0) { api.DestroyShaderModule(device, _vert, null); _vert = default; }
        if (_frag.Handle != 0) { api.DestroyShaderModule(device, _frag, null); _frag = default; }
    }

    public void Dispose()
    {
        Destroy();
    }
}
