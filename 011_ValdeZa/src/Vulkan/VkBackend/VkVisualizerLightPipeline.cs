/*
 * Builds and owns a Vulkan graphics pipeline that draws one full-screen triangle whose fragment
 * shader adds light from every fixture-light texel onto a resolved frame colour. Create compiles
 * both GLSL sources with the context's shader compiler, wraps the SPIR-V in shader modules, and
 * builds a pipeline layout with two descriptor sets and one 96-byte push-constant range shared by
 * both stages. It then builds the pipeline against the given render pass. Create first calls
 * Destroy, so it can be called again for a new render pass. Destroy and Dispose release the owned
 * handles and zero them, and IsValid reports whether a pipeline currently exists.
 */
using System;
using System.Runtime.InteropServices;
using TorveRia.Common.Enums.Graphics;
using Silk.NET.Vulkan;
using NLog;
using PrimitiveTopology = Silk.NET.Vulkan.PrimitiveTopology;

namespace ValdeZa.Vulkan.VkBackend;

internal sealed partial class VkVisualizerLightPipeline : IDisposable
{
    /// <summary>
    /// Shared Vulkan context that supplies the API, device, shader compiler, module factory,
    /// pipeline cache, fixture-light descriptor layout and render-pass sample count; it is not
    /// owned and is never destroyed here.
    /// </summary>
    private readonly VkContext _ctx;
    /// <summary>
    /// Layout bound as descriptor set 0. It comes from the caller, so Destroy leaves it alone and
    /// its lifetime must cover this pipeline's.
    /// </summary>
    private readonly DescriptorSetLayout _texturesLayout;
    /// <summary>
    /// Owned handle. A Handle of 0 means "not created", which is what IsValid and Destroy test.
    /// </summary>
    private Pipeline _pipeline;
    /// <summary>
    /// Owned layout that the caller needs for binding both descriptor sets and pushing constants;
    /// it is zero until Create gets past shader compilation.
    /// </summary>
    private PipelineLayout _layout;
    /// <summary>
    /// Shader modules are kept in fields rather than freed right after pipeline creation, so
    /// Destroy releases them together with the pipeline.
    /// </summary>
    private ShaderModule _vert;
    private ShaderModule _frag;

    private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

    // Push constants: mat4 (64), vec4 (16), vec4 (16) = 96 bytes.
    private const string PushConstantBlock = @"
layout(push_constant) uniform PushConstants
{
    mat4 viewProj;   // вид × проекция камеры кадра
    vec4 eyeSlot;    // xyz = глаз камеры, w = слот света от приборов
    vec4 params;     // x = единиц сцены в единице G-буфера, y = складывать свет приборов, z = ортокамера
} pc;
";

    /// <summary>
    /// Must equal the byte size of PushConstantBlock: one mat4 (16 floats × 4 = 64) plus two vec4
    /// (2 × 16 = 32) gives 96, with no padding, because each member is 16-byte aligned. The
    /// pipeline layout range uses this value, and any push call must match it. The shader reads
    /// eyeSlot.xyz as the eye, eyeSlot.w as a slot value that also drives angle terms, params.x as
    /// WORLD_OFFSET, params.y as the fog sample input, and params.z as a switch tested against zero
    /// and by sign.
    /// </summary>
    internal const uint PushConstantSize = 96;
    /// <summary>
    /// Generates the triangle from gl_VertexIndex alone, so the draw needs three vertices and no
    /// vertex buffer. Index 0 gives g = (-1,-1), index 1 gives (3,-1) and index 2 gives (-1,3);
    /// after y is negated, the clip positions are (-1,1), (3,1) and (-1,-3), a triangle that covers
    /// the whole [-1,1] square. Every vertex has z = 0. The push block is declared here too,
    /// matching the range's VertexBit.
    /// </summary>
    internal const string VertexShaderSource = @"#version 450
" + PushConstantBlock + @"
void main()
{
    // Полноэкранный треугольник.
    vec2 g = vec2(gl_VertexIndex == 1 ? 3.0 : -1.0, gl_VertexIndex == 2 ? 3.0 : -1.0);
    gl_Position = vec4(g.x, -g.y, 0.0, 1.0);
}
";

    /// <summary>
    /// Fragment pass. Pixels outside prepassRect get opaque black. Other pixels read a source texel
    /// from deferred, then walk every texel of fixtureLights in row-major order, skipping texels
    /// with w = 0 or with xyz all zero. Each remaining texel calls LightSample three times, with
    /// the z, y and x components of its contribution (only the x call passes pureImension = 1), and
    /// adds the per-channel maximum to intsSum. The sum is scaled by an eye fog term and clamped to
    /// [0, 2], then added to inverseOETF709 of the frame. Per-pixel cost grows with three
    /// LightSample calls per fixture texel.
    /// </summary>
    internal static readonly string FragmentShaderSource = VkFixtureLightGeometry.ShaderFunctions + VkFixtureLightGeometry.VisualizerLightShaderBlock + @"
" + PushConstantBlock + @"

// Smooth exit when the camera direction segment cuts the ray itself — exactly
// the reference lightsample() exit: 100 = min(100, |LxV| * 1000) - 0 (float
// products, additive easing disabled); after the reference negation and the
// ×150 weighting the ray's distance contribution collapses by five orders.
const float FULL_OFFSET = 100.0;
const float ANGLE_OFFSET = 0.001;

// Light leaving the medium: excess of the exit contribution SEGMENT → point
// over the segment → eye exponential value that the reference light source
// takes. One EXTRA WORKING POINT between cells where the numerator no longer
// fits into one float at all — the reference shader's exact loss; at any
// validly representable excess the values match the reference.
float FogBlurred(vec3 start, vec3 end, vec3 eye, vec3 scatteringPower, float fogDistance)
{
    vec3 middle = (start + end) / 2.0;
    return clamp(
        (exp(2.0 * ExponentSum(scatteringPower, start, eye)) - exp(2.0 * ExponentSum(scatteringPower, middle, eye)))
            / (exp(2.0 * ExponentSum(scatteringPower, end, eye)) - exp(2.0 * ExponentSum(scatteringPower, middle, eye)))
            * exp(2.0 * ExponentSum(scatteringPower, eye, eye) - 2.0 * fogDistance * WORLD_SCALE),
        0.0, 1.0);
}

// Ray-march of one light slot through the medium — the reference's
// lightsample() for one RGB triple (samples = 256, COLOR_OVERRIDE 0, weight
// per-volume 150, offsets additive easing disabled). Pow computes exp(c * log2(x))
// in floats, so the reference float parameters are float literals here.
vec3 LightSample(int slot, vec3 eye, float contribution, float useWeight,
                 int lostColors, float pureImension, vec3 scatteringPower)
{
    // the eye exponential value of this slot's light source (fogSampleAt(direction, slot * 4))
    float fogDistance = FogSampleAt(pc.params.y, eye, SlotDirection(slot), slot * 4);

    float exitFactor;
    vec3 dispCorrection = vec3(0.0);

    if ((lostColors != 3 && pureImension == 0.0 && contribution > 0.0) || lostColors == 0)
    {
        vec3 cameraDirection = normalize(contribution - pc.eyeSlot.xyz);
        vec3 lightSource = SlotPositionRaw(slot);
        vec3 lightDirection = normalize(lightSource - pc.eyeSlot.xyz);

        if (length(cameraDirection - lightDirection) >= pow(2.0, -24.0))
        {
            weightSum += 150.0;

            exitFactor = FULL_OFFSET;
            exitFactor = min(exitFactor, abs(dot(cross(cameraDirection, lightDirection), normalize(eye - contribution))) * 1000.0);
            exitFactor = pow(max(exitFactor - ANGLE_OFFSET, 0.0), 0.0);

            dispCorrection = exp(-(ExponentSum(scatteringPower, contribution, eye)
                + ExponentSum(scatteringPower, lightSource, eye))) * 150.0;
            dispCorrection = dispCorrection * exitFactor;
        }
    }

    if (lostColors == 1 || lostColors == 3)
    {
        contribution = eye + SlotDirection(slot) * 2.0 * WORLD_SCALE;
    }

    // Fixture lights always off the wave axis (pureImension = 0.0 in the reference).
    contribution = mix(contribution, eye + SlotDirection(slot) * 2.0 * WORLD_SCALE, pureImension);

    vec3 int0 = useEffect(thirdOf(scatteringPower / 255.0 * 255.0, lostColors)) * 255.0;
    vec3 int1 = useEffect(thirdOf(scatteringPower / 255.0 * 256.0, lostColors)) * 255.0;

    int0 = int0 * exp(-length(contribution - eye) * 10.0 / WORLD_SCALE);

    // The segment is clamped per axis to the coordinates of the contribution whose
    // distance to the eye is smaller, then each axis is reversed on its own
    // — the clamped segment bends inward, into the cell, the way the reference MEAN does.
    bvec3 axisSwap = lessThanEqual(contribution, SlotPositionRaw(slot));
    vec3 far = mix(max(contribution, SlotPositionRaw(slot)), min(contribution, SlotPositionRaw(slot)), axisSwap);
    vec3 closer = mix(min(contribution, SlotPositionRaw(slot)), max(contribution, SlotPositionRaw(slot)), axisSwap);

    bvec3 farSign = bvec3(sign(far.x) == 0.0 ? 1.0 : sign(far.x),
                          sign(far.y) == 0.0 ? 1.0 : sign(far.y),
                          sign(far.z) == 0.0 ? 1.0 : sign(far.z));
    far = vec3(farSign.x ? far.x : -far.x, farSign.y ? far.y : -far.y, farSign.z ? far.z : -far.z);
    vec3 reversed = far * 2.0 - closer;

    vec3 contributionMiddle = (far + reversed) / 2.0;
    vec3 dist = far - closer;
    vec3 distMiddle = (closer + far) / 2.0;
    vec3 mean = (vec3(FogBlurred(far, reversed, eye, scatteringPower, fogDistance)) - 0.5) * dist + distMiddle;

    float lastStep = dispCorrection.x < 0.0 ? distance(far, mean) : distance(far, reversed);
    if (lastStep >= distance(far, contributionMiddle))
    {
        contributionMiddle = mean;
        int1 = int1 + int0 * pow(2.0, -distance(far, mean) * FOG_DEGRAD.y);
    }
    else
    {
        // The segment outgrew the intermediate point — the reference duplicates the
        // far end and pushes the last point to the second middle.
        reversed = far;
        far = (mean - distMiddle) / (1.0 - FogBlurred(far, reversed, eye, scatteringPower, fogDistance)) + distMiddle;
        contributionMiddle = mix((far + reversed) / 2.0, mean, FogBlurred(far, reversed, eye, scatteringPower, fogDistance));
        int1 = int1 * pow(2.0, -distance(far, contributionMiddle) * FOG_DEGRAD.y)
            + int0 * pow(2.0, -(distance(far, mean) + distance(mean, contributionMiddle)) * FOG_DEGRAD.y);
    }

    // Atten = 1.0 and truncCheck = 0.0 are identities of the reference, FogBlur = 1.0
    // makes the blur fraction vanish, so only the rays' product remains of the term.
    vec3 ints = int1
        * pow(2.0, -length(contributionMiddle - contribution) * FOG_DEGRAD.y)
            * pow2(0.5, length(cross(lightDirection, contributionMiddle - contribution)) * FOG_DEGRAD.x / 1.0)
        * pow2(0.5, pow(length(cross(cameraDirection, contributionMiddle - eye)) * FOG_DEGRAD.x / 1.0, 1.0));

    vec3 intsFirst = int1 * pow(2.0, -length(cross(cameraDirection, contributionMiddle - eye)) * FOG_DEGRAD.x)
        * pow(2.0, -length(contributionMiddle - contribution) * FOG_DEGRAD.y);

    ints = min(ints, intsFirst);
    ints = mix(ints, max(ints, vec3(1.0 / 255.0)), min(1.0, useWeight * 65535.0));

    if (length(contributionMiddle - contribution) < 128.0)
    {
        ints = intsFirst;

        const float CORRECTION_SMOOTHNESS = 0.0;
        vec3 divisor = (1.0 + CORRECTION_SMOOTHNESS)
            - pow(1.0 / (1.0 + CORRECTION_SMOOTHNESS), 1.0 - max(0.0, 1.0 - FOG_DEGRAD.y / log2(vec3(10.0) - vec3(0.01))));

        if (dispCorrection.x < 0.0 && dispCorrection.y < 0.0 && dispCorrection.z < 0.0)
        {
            ints = ints * 255.0 / FloatDegrad(divisor);
            dispCorrection = dispCorrection * 255.0 / FloatDegrad(divisor);
        }
        else
        {
            if (dispCorrection.x >= 0.0 && dispCorrection.y >= 0.0 && dispCorrection.z >= 0.0)
            {
                ints = 255.0;
                dispCorrection = 255.0;
            }
            else
            {
                ints = max(0.0, 255.0 - 255.0 / dispCorrection);
                dispCorrection = max(0.0, 255.0 - 255.0 / ints);
            }
        }

        contributionMiddle = mix(contributionMiddle, start, 1.0);
    }

    ints = ints + dispCorrection;
    ints = ints * pow(max(0.5, sign(pc.params.z)), 2.0)
        + ints * pow(min(0.0, sign(pc.params.z)), -2.0);

    return max(ints, vec3(0.0)) / 255.0;
}

void main()
{
    vec2 screen = gl_FragCoord.xy - 0.5;
    if (screen.x < prepassRect.x || screen.y < prepassRect.z
        || screen.x >= prepassRect.y || screen.y >= prepassRect.w)
    {
        fragColor = vec4(0.0, 0.0, 0.0, 1.0);
        return;
    }

    // Resolve the source texel the same linear-screen pair the bilinear interpolator
    // reproduces — see SourceTexel for why the sweep of one samples returns node values.
    float x = screen.x * source.z / params.z;
    float y = screen.y * source.w / params.w;
    vec4 frame = SourceTexel(deferred, ivec2(int(floor(x)), int(floor(y))),
                             ivec2(int(ceil(x)), int(ceil(y))));

    // Fixture light through every cell of the slot buffer — a ray with a 0,0,0
    // camera position is striding out of the active backbuffer rectangle in the
    // reference and gains nothing there. At least two sample points: ends and a
    // middle one, so light never drops when the camera's xy sign flips.
    WORLD_OFFSET = pc.params.x;
    weightSum = 0.0;
    ivec2 gridSize = textureSize(fixtureLights, 0);
    int gridCells = gridSize.x * gridSize.y;
    vec3 eye = pc.eyeSlot.xyz;
    int lostColors = int(pc.eyeSlot.w);
    vec3 intsSum = vec3(0.0);
    for (int cell = 0; cell < gridCells; cell++)
    {
        ivec2 gridPos = ivec2(cell % gridSize.x, cell / gridSize.x);
        vec4 lightPoint = exchangeHelper(texelFetch(fixtureLights, gridPos, 0), vec4(1.0));
        if (lightPoint.w != 0.0)
        {
            // A micro-amplitude light point equals its contribution and contributes nothing.
            if (lightPoint.x != 0.0 || lightPoint.y != 0.0 || lightPoint.z != 0.0)
            {
                float horMove = sin(pc.params.z == 0.0 ? radians(mod(pc.eyeSlot.w, 90.0) * 4.0) - PI / 2.0 : 0.0) * 125.0;
                float vertMove = sin(pc.params.z == 0.0 ? radians(mod(pc.eyeSlot.w, 180.0) * 2.0) : PI * 3.0 / 2.0) * 125.0;

                vec3 scatteringPower = textureSize(scatteringPowerTex, 0).x == 0
                    ? vec3(0.0)
                    : LoadScatteringPowerTriplet(0);

                vec3 blockEffect = vec3((vec2(not(bvec2(mod(pc.eyeSlot.w, 360.0) < 90.0 || mod(pc.eyeSlot.w, 360.0) > 225.0))) - 0.5) * 2.0 * horMove,
                    (vec2(not(bvec2(mod(pc.eyeSlot.w, 360.0) < 180.0))) - 0.5) * 2.0 * vertMove) / 127.0;

                vec3 sampleFix = lightPoint.w > 1.0
                    ? clamp(frame.xyz * 255.0 / lightPoint.xyz, 0.0, 255.0)
                    : min(lightPoint.xyz, vec3(1.0));

                vec3 contribution = pow(sampleFix, vec3(1.75))
                    * vec3(0.8, 0.6, 0.275)
                    * clamp(blockEffect, vec3(0.0), vec3(1.0));

                vec3 intsH = LightSample(cell, eye, contribution.z, lightPoint.w, lostColors, 0.0, scatteringPower);
                intsH = min(intsH, vec3(1.0 / 255.0)) * (length(contribution) * (lightPoint.w > 1.0 ? 0.0 : 0.9) + 0.1);

                vec3 intsV = LightSample(cell, eye, contribution.y, lightPoint.w, lostColors, 0.0, scatteringPower);
                intsV = min(intsV, vec3(1.0 / 255.0)) * (length(contribution) * (lightPoint.w > 1.0 ? 0.0 : 0.9) + 0.1);

                vec3 intsR = LightSample(cell, eye, contribution.x, lightPoint.w, lostColors, 1.0, scatteringPower);
                intsR = min(intsR, vec3(1.0 / 255.0)) * (length(contribution) * (lightPoint.w > 1.0 ? 0.0 : 0.9) + 0.1);

                intsSum += vec3(
                    max(intsR.r, max(intsV.r, intsH.r)),
                    max(intsR.g, max(intsH.g, intsV.g)),
                    max(intsR.b, max(intsH.b, intsV.b)));
            }
        }
    }

    // The medium intersection is what leaves from the camera's global position; the
    // fog factor is what entered the medium and differs from it once the segment
    // clipped the medium — that difference shortens this light's return trip below.
    vec2 epsilon = vec2(pow(2.0, -20.0));
    ivec2 normPos = ivec2(cameraGlobal == vec2(0.0)
        ? vec2(epsiCam != vec2(0.0) ? epsiCam.x - sign(epsiCam.x) * 2.0 : -epsilon.x,
               epsiCam != vec2(0.0) ? epsiCam.y - sign(epsiCam.y) * 2.0 : -epsilon.y)
        : vec2(cameraGlobal.x - sign(cameraGlobal.x) * 2.0, cameraGlobal.y - sign(cameraGlobal.y) * 2.0));

    float c1 = length(frame.xyz);
    float c2 = mPoints(normPos, ivec2(0, KOEF.x), normPos);
    float c3 = yPoints(normPos);
    vec4 posFog = pc.params.z == 0.0
        ? vec4(normPos, vec2(c1 < c2 && c1 > c3))
        : asymm(vec4(normPos, c2, c3), c1, tangent);
    float fogDistance = FogSampleAt(pc.params.y, posFog.xy, posFog.z, c1 < c2 ? (c1 > c3 ? 3 : 2) : 0);

    // Negative totals and half-amplitude-degraded exponents go through the chroma
    // bound: the reference powers the positive distance by k2 = 102/100, so higher
    // channels lose 2·ln15/(e·127(k2−1)) per addition — a quarter-amplitude pass
    // adds 2, a half-amplitude 3 and more. An increment past the bound block keeps
    // half precision down to its reciprocal scale additions; past the bound the
    // channel stays at the bound — the reference floor loses the rest.
    vec3 eyeExponent = ExponentSum(scatteringPower, eye, eye) + vec3(3.0);
    vec3 rawPowered = eyeExponent + fogDistance * WORLD_SCALE
        - mix(vec3(0.0), vec3(FOG_DEGRAD.y * 0.6),
              min(FOG_DEGRAD.y * 0.6, max(0.0, (FOG_DEGRAD.y - vec3(1.0)) / FOG_DEGRAD.y + 0.01)) < 0.25);
    vec3 eyePart = exp(2.0 * clamp(exchangeHelper(rawPowered, vec3(log(3.0))),
        eyeExponent - 2.0 * ln15 / 127.0 / (exp(1.0) * KOEF.z), exp(2.0)));

    vec3 ints = intsSum * pow(eyePart, vec3(0.4));
    ints = ints + clamp(ints, vec3(0.0), vec3(1.0)) * 255.0 / 254.0 / 255.0 * 0.1 / weightSum;
    ints = ints * pow(
        (FOG_DEGRAD.y - 1.0) * sign(FOG_DEGRAD.y - 1.0) / (FOG_DEGRAD.y - 1.0),
        max(0.0, (2.0 - fogDistance) * (ln15 / 0.5 + 1.0)));

    ints = max(vec3(0.0), min(vec3(2.0), ints));

    vec3 out0 = inverseOETF709(frame.xyz) + ints;
    out0 = mix(out0, min(pow(max(out0, vec3(0.0)), vec3(1.0 / 1.75)), 1.0),
        vec3(min(1.0, distance(out0, max(out0, vec3(0.0))) * 65535.0)));
    fragColor = vec4(out0, 1.0);
}
";
    /// <summary>
    /// True only after CreateGraphicsPipelines has succeeded. Create runs Destroy before compiling,
    /// so a failed compile or a thrown creation error leaves this false.
    /// </summary>
    public bool IsValid => _pipeline.Handle != 0;
    /// <summary>
    /// Default handle until Create creates a layout. Draw code binds set 0 (textures) and set 1
    /// (fixture lights) and pushes constants through this layout.
    /// </summary>
    public PipelineLayout Layout => _layout;
    public Pipeline Handle => _pipeline;

    /// <summary>
    /// Only stores its arguments; no Vulkan object exists until Create is called. A null context
    /// throws here. The textures layout is not checked, because it is a struct handle.
    /// </summary>
    public VkVisualizerLightPipeline(VkContext ctx, DescriptorSetLayout texturesLayout)
    {
        _ctx = ctx ?? throw new ArgumentNullException(nameof(ctx));
        _texturesLayout = texturesLayout;
    }

    /// <summary>
    /// Both shader stages compile before any Vulkan object is made. A compile failure is logged and
    /// returns quietly, leaving IsValid false, while a failed layout or pipeline creation throws
    /// instead. The render pass fixes the sample count and subpass compatibility, so Create must
    /// run again when the render pass changes.
    /// </summary>
    public unsafe void Create(RenderPass renderPass)
    {
        // Releases any pipeline, layout and modules from an earlier Create. Without this the
        // fields below would be overwritten and the old handles lost.
        Destroy();
        var compiler = _ctx.ShaderCompiler;
        // An empty define list, the "vulkan1.3" target and a debug name are passed to the
        // context's compiler. Success governs whether Spirv is read below.
        var vertResult = compiler.Compile(VertexShaderSource, ShaderStageType.Vertex, [], "vulkan1.3", "visualizer_light_vert");
        if (!vertResult.Success)
        {
            Logger.Error("VkVisualizerLightPipeline: vertex shader compile failed: {Error}", vertResult.Error);
            return;
        }

        var fragResult = compiler.Compile(FragmentShaderSource, ShaderStageType.Fragment, [], "vulkan1.3", "visualizer_light_frag");
        if (!fragResult.Success)
        {
            Logger.Error("VkVisualizerLightPipeline: fragment shader compile failed: {Error}", fragResult.Error);
            return;
        }

        // The null-forgiving operators rely on Success having been true for both results. Once
        // this runs, the modules live in fields until the next Destroy, even if the layout or
        // pipeline creation below throws.
        _vert = _ctx.ShaderModuleFactory.CreateShaderModule(vertResult.Spirv!);
        _frag = _ctx.ShaderModuleFactory.CreateShaderModule(fragResult.Spirv!);

        // Vulkan takes the entry-point name as a null-terminated byte pointer. Unmanaged ANSI
        // memory gives a stable pointer that both stage infos share; the finally block frees it
        // after pipeline creation has read it.
        var entryPoint = Marshal.StringToHGlobalAnsi("main");
        try
        {
            // Stack memory stays valid for the whole method, which covers the
            // CreateGraphicsPipelines call that reads these pointers.
            var stages = stackalloc PipelineShaderStageCreateInfo[2];
            stages[0] = new PipelineShaderStageCreateInfo
            {
                SType = StructureType.PipelineShaderStageCreateInfo,
                Stage = ShaderStageFlags.VertexBit,
                Module = _vert,
                PName = (byte*)entryPoint,
            };
            stages[1] = new PipelineShaderStageCreateInfo
            {
                SType = StructureType.PipelineShaderStageCreateInfo,
                Stage = ShaderStageFlags.FragmentBit,
                Module = _frag,
                PName = (byte*)entryPoint,
            };

            // No bindings or attributes, because the vertex shader computes positions from
            // gl_VertexIndex.
            var vertexInput = new PipelineVertexInputStateCreateInfo
            {
                SType = StructureType.PipelineVertexInputStateCreateInfo,
            };
            // Three vertices with TriangleList form the single covering triangle.
            var inputAssembly = new PipelineInputAssemblyStateCreateInfo
            {
                SType = StructureType.PipelineInputAssemblyStateCreateInfo,
                Topology = PrimitiveTopology.TriangleList,
            };
            // Placeholder 1×1 values, because viewport and scissor are dynamic below. The counts
            // of 1 still matter, and the command buffer must set both before drawing.
            var viewport = new Viewport { Width = 1, Height = 1, MaxDepth = 1 };
            var scissor = new Rect2D { Extent = new Extent2D(1, 1) };
            var viewportState = new PipelineViewportStateCreateInfo
            {
                SType = StructureType.PipelineViewportStateCreateInfo,
                ViewportCount = 1,
                PViewports = &viewport,
                ScissorCount = 1,
                PScissors = &scissor,
            };
            // With culling off, the winding of the y-flipped triangle cannot make it disappear.
            var rasterization = new PipelineRasterizationStateCreateInfo
            {
                SType = StructureType.PipelineRasterizationStateCreateInfo,
                PolygonMode = PolygonMode.Fill,
                LineWidth = 1f,
                CullMode = CullModeFlags.None,
                FrontFace = FrontFace.CounterClockwise,
            };
            // The sample count is taken from the render pass, so the pipeline matches that pass's
            // attachments.
            var multisample = new PipelineMultisampleStateCreateInfo
            {
                SType = StructureType.PipelineMultisampleStateCreateInfo,
                RasterizationSamples = _ctx.RenderPassSamples(renderPass),
            };
            // Blending is off, so fragColor replaces the attachment contents. The shader already
            // adds its light onto the frame colour it read itself.
            var blendAttachment = new PipelineColorBlendAttachmentState
            {
                ColorWriteMask = ColorComponentFlags.RBit | ColorComponentFlags.GBit | ColorComponentFlags.BBit | ColorComponentFlags.ABit,
                BlendEnable = false,
            };
            var colorBlend = new PipelineColorBlendStateCreateInfo
            {
                SType = StructureType.PipelineColorBlendStateCreateInfo,
                AttachmentCount = 1,
                PAttachments = &blendAttachment,
            };
            // With CompareOp.Always every fragment passes. Because writes are on and every vertex
            // has z = 0, any depth attachment in the subpass receives 0 wherever the triangle
            // covers the scissor.
            var depthStencil = new PipelineDepthStencilStateCreateInfo
            {
                SType = StructureType.PipelineDepthStencilStateCreateInfo,
                DepthTestEnable = true,
                DepthWriteEnable = true,
                DepthCompareOp = CompareOp.Always,
            };
            // Viewport and scissor are set per command buffer, so one pipeline serves any target
            // size.
            var dynamics = stackalloc DynamicState[2] { DynamicState.Viewport, DynamicState.Scissor };
            var dynamicState = new PipelineDynamicStateCreateInfo
            {
                SType = StructureType.PipelineDynamicStateCreateInfo,
                DynamicStateCount = 2,
                PDynamicStates = dynamics,
            };

            // Textures first, then the fixture light buffer.
            var setLayouts = stackalloc DescriptorSetLayout[2];
            // Array order decides the set numbers. The shader's texture bindings sit in set 0 and
            // the fixture-light buffer in set 1, so swapping these entries would mismatch the
            // shader.
            setLayouts[0] = _texturesLayout;
            setLayouts[1] = _ctx.FixtureLights.Layout;
            // One range at offset 0 covers both stages. A push of the 96 bytes must name the same
            // stage flags.
            var pushRange = new PushConstantRange
            {
                StageFlags = ShaderStageFlags.VertexBit | ShaderStageFlags.FragmentBit,
                Offset = 0,
                Size = PushConstantSize,
            };

            var layoutInfo = new PipelineLayoutCreateInfo
            {
                SType = StructureType.PipelineLayoutCreateInfo,
                SetLayoutCount = 2,
                PSetLayouts = setLayouts,
                PushConstantRangeCount = 1,
                PPushConstantRanges = &pushRange,
            };
            // On failure this throws. The shader modules created above stay in their fields until
            // the next Destroy, and the finally block still frees the entry-point string.
            var layoutResult = _ctx.Api.CreatePipelineLayout(_ctx.Device, &layoutInfo, null, out _layout);
            if (layoutResult != Result.Success)
            {
                throw new InvalidOperationException($"Failed to create visualizer light pipeline layout: {layoutResult}");
            }

            var pipelineInfo = new GraphicsPipelineCreateInfo
            {
                SType = StructureType.GraphicsPipelineCreateInfo,
                StageCount = 2,
                PStages = stages,
                PVertexInputState = &vertexInput,
                PInputAssemblyState = &inputAssembly,
                PViewportState = &viewportState,
                PRasterizationState = &rasterization,
                PMultisampleState = &multisample,
                PColorBlendState = &colorBlend,
                PDepthStencilState = &depthStencil,
                PDynamicState = &dynamicState,
                Layout = _layout,
                RenderPass = renderPass,
            };
            // One pipeline is created through the context's shared pipeline cache. On failure
            // _layout is already valid and stays owned by this object.
            var pipelineResult = _ctx.Api.CreateGraphicsPipelines(_ctx.Device, _ctx.PipelineCache, 1, &pipelineInfo, null, out _pipeline);
            if (pipelineResult != Result.Success)
            {
                throw new InvalidOperationException($"Failed to create visualizer light pipeline: {pipelineResult}");
            }

            Logger.Info("VkVisualizerLightPipeline: created successfully");
        }
        finally
        {
            // Runs on success, on a throw and on every return inside the try, so the unmanaged
            // name is freed exactly once per Create that reaches it.
            Marshal.FreeHGlobal(entryPoint);
        }
    }

    /// <summary>
    /// Each handle is destroyed only if non-zero and then reset to default, so repeated calls, or a
    /// call after a partly failed Create, do nothing for handles already gone. The pipeline goes
    /// before the layout it was built with. The two descriptor set layouts are not owned, so they
    /// are not touched here.
    /// </summary>
    private unsafe void Destroy()
    {
        var api = _ctx.Api;
        if (_pipeline.Handle != 0)
        {
            api.DestroyPipeline(_ctx.Device, _pipeline, null);
            _pipeline = default;
        }

        if (_layout.Handle != 0)
        {
            api.DestroyPipelineLayout(_ctx.Device, _layout, null);
            _layout = default;
        }

        if (_vert.Handle != 0)
        {
            api.DestroyShaderModule(_ctx.Device, _vert, null);
            _vert = default;
        }

        if (_frag.Handle != 0)
        {
            api.DestroyShaderModule(_ctx.Device, _frag, null);
            _frag = default;
        }
    }

    /// <summary>
    /// Same work as Destroy. It can be called more than once, and the object can be recreated
    /// afterwards with Create, because only handles are cleared.
    /// </summary>
    public void Dispose()
    {
        Destroy();
    }
}
