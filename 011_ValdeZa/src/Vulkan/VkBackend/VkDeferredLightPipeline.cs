/*
 * Builds the Vulkan graphics pipeline for a full-screen pass that reads a three-texture G-buffer
 * and writes per-pixel light, specular and AO, or, in the haze variant, only in-scattered haze
 * light. The constructor records which fragment source to use: plain or packed, with or without
 * ray query, or haze. FragmentSourceFor picks that string, and Create compiles both stages and
 * builds the pipeline layout and the pipeline for a given render pass. The GLSL is assembled once
 * into static strings from shared template pieces plus the blocks in this class. Create can be
 * called again, since it first frees earlier objects through Destroy, which Dispose also calls.
 */
using System;
using System.Diagnostics;
using System.Runtime.InteropServices;
using TorveRia.Common.Enums.Graphics;
using NLog;
using Silk.NET.Vulkan;
using PrimitiveTopology = Silk.NET.Vulkan.PrimitiveTopology;

namespace ValdeZa.Vulkan.VkBackend
{
    /// <summary>
    /// Доосвещение G-буфера. Полноэкранный проход «G-буфер → цель света кадра». Он идёт между проходом
    /// G-буфера и проходом мешей.
    /// Пишет свет приборов, блик и AO точки G-буфера. Вариант дымки вместо этого пишет свет в дымке.
    /// При цели света в половину разрешения каждый тексель цели берёт пиксель G-буфера ×2.
    /// </summary>
    internal sealed partial class VkDeferredLightPipeline : IDisposable
    {
        /// <summary>
        /// Размер push-константы: блок PushConstants фрагментного шейдера (64 байта).
        /// </summary>
        internal const uint PushConstantSize = 64;

        /// <summary>
        /// Формат упакованной цели света: четыре 32-битных слова, в каждом по две половинки
        /// (свет + доля старого света, блик + AO).
        /// </summary>
        internal const Format PackedFormat = Format.R32G32B32A32Uint;

        /// <summary>
        /// Shared context: supplies the API, device, shader compiler, module factory, pipeline
        /// cache and the set layouts for fixture lights and scene reflection.
        /// </summary>
        private readonly VkContext _ctx;
        /// <summary>
        /// Layout of descriptor set 0, the three G-buffer samplers; it is only referenced here and
        /// Destroy does not destroy it.
        /// </summary>
        private readonly Silk.NET.Vulkan.DescriptorSetLayout _gbufferLayout;
        /// <summary>
        /// Effective ray-query flag, true only when both requested and supported; it selects the
        /// shader source and adds set 2 to the layout.
        /// </summary>
        private readonly bool _rayQuery;

        /// <summary>Вариант пути кадра: цель пишется упакованной (uvec4), а не RGBA16F.</summary>
        private readonly bool _packed;

        /// <summary>
        /// Проход дымки: выводит только свет в дымке в упакованную цель. Поэтому он всегда
        /// упакованный.
        /// </summary>
        private readonly bool _hazeOnly;

        /// <summary>
        /// Objects made by Create; each is default (handle 0) until created and is reset to default
        /// by Destroy, which is how IsValid and Destroy tell created from absent objects.
        /// </summary>
        private Silk.NET.Vulkan.Pipeline _pipeline;
        private PipelineLayout _layout;
        private ShaderModule _vert;
        private ShaderModule _frag;

        // Push-константа фрагментного шейдера (PushConstantSize байт).
        private const string PushConstantBlock = @"
layout(push_constant) uniform PushConstants
{
    vec3 lightPos;       // лампа камеры
    float outputMode;    // 0 — освещённость, 1 — блик и AO, 2 — служебный вид «Освещённость»
    vec3 lightMultiply;  // множитель старого света
    float unitsPerStored; // единиц сцены в единице G-буфера
    vec4 extra;          // x — цель света в ½ разрешения, y — правая половина: свет в дымке, z — её
                         // начало в текселях, w — слот света от приборов
    vec4 eye;            // xyz — глаз (у ортокамеры — направление на зрителя), w — ортокамера
} pc;
int lsLightSlot() { return int(floor(pc.extra.w + 0.01)); }
float lsSpecRoughness() { return -1.0; }
";

        // Входы G-буфера (набор 0) и выход: RGBA16F на обычном пути, uvec4 на упакованном.
        private const string GBufferDeclarations = @"
layout(set = 0, binding = 0) uniform sampler2D uPosHigh;  // положение: старшая часть + 2 + oct(N).x
layout(set = 0, binding = 1) uniform sampler2D uPosLow;   // положение: остаток + oct(N).y
layout(set = 0, binding = 2) uniform sampler2D uMaterial; // альбедо + 2 + шероховатость (−1 — без блика)
#ifdef LS_DEFERRED_PACKED
layout(location = 0) out uvec4 FragPacked;
vec4 FragColor;
#else
layout(location = 0) out vec4 FragColor;
#endif
";

        // Путь кадра: запись в упакованную цель (PackedFormat).
        private const string PackedDefine = "#define LS_DEFERRED_PACKED\n";

        // Шумодав «четвёрки» 2×2 — в вариантах с рент-трейсингом.
        private const string QuadDenoiseDefine = "#define LS_QUAD_DENOISE\n";

        // Пиксель G-буфера: целевой тексель ×2, если цель света в половину разрешения.
        internal const string HalfResGlsl = @"
ivec2 lsDeferredSourcePixel()
{
    ivec2 px = ivec2(gl_FragCoord.xy);
    return pc.extra.x > 0.5 ? px * 2 : px;
}
";

        // Проход дымки: правая половина цели света — inscatter точки G-буфера пикселя-представителя.
        internal const string HazeGlsl = @"
#ifdef LS_DEFERRED_PACKED
// Правая половина цели света: свет в дымке точки G-буфера пикселя-представителя.
// Не поверхность — нули (меши такой тексель не берут: годность — по альфе G-буфера представителя).
void lsDeferredHazeMain()
{
    ivec2 px = ivec2(gl_FragCoord.xy) - ivec2(int(pc.extra.z + 0.5), 0);
    if (pc.extra.x > 0.5)
        px *= 2;
    vec4 high = texelFetch(uPosHigh, px, 0);
    if (high.a < 0.9)
    {
        FragPacked = uvec4(0u);
        return;
    }
    vec4 low = texelFetch(uPosLow, px, 0);
    vec3 P = (high.xyz + low.xyz) * pc.unitsPerStored;
    int slot = lsLightSlot();
    vec3 haze = lsHazeInscatter(P, false, slot) + lsCityGlowInscatter(P, false, slot);
    // Половинки держат до 65504 (как свет точки); NaN не пускаем в смесь мешей.
    haze = clamp(haze, vec3(0.0), vec3(65000.0));
    if (any(isnan(haze)))
        haze = vec3(0.0);
    FragPacked = uvec4(packHalf2x16(haze.rg), packHalf2x16(vec2(haze.b, 1.0)), 0u, 0u);
}
#endif
";

        /// <summary>
        /// Main lighting body. Each fragment fetches its G-buffer pixel and treats a high-position
        /// alpha of 0.9 or more as a surface, since that alpha stores 2 plus the normal's first
        /// octahedral component. It rebuilds position as (high + low) × units per stored unit and
        /// the normal from both alphas, then evaluates fixture lighting. With quad denoising,
        /// non-surface pixels continue past the early return, because the neighbour exchange needs
        /// every invocation of the 2×2 quad; they add zero weight and return afterwards. Packed
        /// output holds light.rg, light.b with old-light share, specular.rg, and specular.b with AO
        /// as four half pairs.
        /// </summary>
        private static string MainSource => @"
#ifdef LS_QUAD_DENOISE
// Шумодав «четвёрки» 2×2: свет, блик и AO точки усредняются с соседями по четвёрке, лежащими на ТОЙ ЖЕ
// поверхности (нормали почти совпадают, сосед — в плоскости точки, а не за кромкой). Мягкие тени и AO при этом идут
// одним лучом (lsQuadDenoise → lsFastRays): четвёрка складывает четыре разные точки диска. Свет в G-буфере — без
// альбедо, поэтому текстура не размывается; размывается только освещённость на 2×2 пикселя.
float lsQuadSameSurface(vec4 nP, vec4 nN, vec3 P, vec3 N)
{
    if (any(isnan(nP)) || any(isnan(nN)) || any(isinf(nP)) || any(isinf(nN)))
        return 0.0;
    if (dot(nN.xyz, N) < 0.9)
        return 0.0;
    vec3 d = nP.xyz - P;
    // Единицы сцены — миллиметры: миллиметр допуска плюс четверть расстояния до соседа (наклонная к камере грань).
    return abs(dot(d, N)) <= 1.0 + 0.25 * length(d) ? 1.0 : 0.0;
}

void lsQuadDenoiseLight(vec3 P, vec3 N, bool surface, inout vec3 light, inout vec3 specular, inout float legacyMix,
    inout float ao)
{
    float valid = surface && !gl_HelperInvocation ? 1.0 : 0.0;
    vec4 a = vec4(light * valid, valid);
    vec4 b = vec4(specular * valid, ao * valid);
    vec4 c = vec4(P, legacyMix * valid);
    vec4 n = vec4(N, 0.0);
    vec4 ah, au, ad, bh, bu, bd, ch, cu, cd, nh, nu, nd;
    lsQuadNeighbors(a, ah, au, ad);
    lsQuadNeighbors(b, bh, bu, bd);
    lsQuadNeighbors(c, ch, cu, cd);
    lsQuadNeighbors(n, nh, nu, nd);
    if (valid < 0.5)
        return;
    float wh = lsQuadValid(ah) * lsQuadSameSurface(ch, nh, P, N);
    float wu = lsQuadValid(au) * lsQuadSameSurface(cu, nu, P, N);
    float wd = lsQuadValid(ad) * lsQuadSameSurface(cd, nd, P, N);
    if (any(isnan(bh)) || any(isinf(bh))) wh = 0.0;
    if (any(isnan(bu)) || any(isinf(bu))) wu = 0.0;
    if (any(isnan(bd)) || any(isinf(bd))) wd = 0.0;
    float k = 1.0 + wh + wu + wd;
    if (k < 1.5)
        return;
    light = (a.rgb + ah.rgb * wh + au.rgb * wu + ad.rgb * wd) / k;
    specular = (b.rgb + bh.rgb * wh + bu.rgb * wu + bd.rgb * wd) / k;
    ao = (b.a + bh.a * wh + bu.a * wu + bd.a * wd) / k;
    legacyMix = (c.w + ch.w * wh + cu.w * wu + cd.w * wd) / k;
}
#endif

void main()
{
    ivec2 px = lsDeferredSourcePixel();
    vec4 high = texelFetch(uPosHigh, px, 0);
    // Не поверхность (фон, небо, светящийся меш) — света нет.
    bool surface = high.a >= 0.9;
    int mode = int(pc.outputMode + 0.5);
#ifdef LS_QUAD_DENOISE
    // Условие — блок кадра и push-константа: одно на всю четвёрку. Служебный вид «Освещённость» не усредняется.
    bool quad = glassFrame.envParams.z > 0.5 && mode != 2;
    lsQuadDenoise = quad;
#else
    bool quad = false;
#endif
    if (!surface && !quad)
    {
#ifdef LS_DEFERRED_PACKED
        FragPacked = uvec4(0u);
#else
        FragColor = vec4(0.0, 0.0, 0.0, 1.0);
#endif
        return;
    }
    vec3 P = vec3(0.0);
    vec3 N = vec3(0.0, 0.0, 1.0);
    vec3 light = vec3(0.0);
    vec3 specular = vec3(0.0);
    float legacyMix = 1.0;
    lsSpecF0 = 0.04;
    lsMaterialAo = 1.0;
    lsPointAo = 1.0;
    if (surface)
    {
        vec4 low = texelFetch(uPosLow, px, 0);
        P = (high.xyz + low.xyz) * pc.unitsPerStored;
        N = lsOctDecode(vec2(high.a - 2.0, low.a));
        vec4 material = texelFetch(uMaterial, px, 0);
        float rough = material.a > 0.9 ? clamp(material.a - 2.0, -1.0, 1.0) : -1.0;
        int slot = lsLightSlot();
#ifndef LS_DEFERRED_PACKED
        if (mode == 2)
        {
            // Служебный вид «Освещённость» — та же формула, что lsDebugView режима 1 у мешей (V — к лампе камеры).
            vec3 toLamp = normalize(pc.lightPos - P);
            vec3 debugLight = lsFixtureLightingCore(P, N, slot, toLamp, -1.0, true, legacyMix, specular);
            bool lin = lsLinearLight(slot);
            vec3 grey = lsAlbedo(vec3(0.8), lin);
            vec3 dc = grey * ((vec3(0.15) + vec3(max(dot(N, toLamp), 0.0))) * legacyMix + debugLight);
            FragColor = vec4(lin ? lsToDisplay(dc, slot) : dc, 1.0);
            return;
        }
#endif
        vec3 V = pc.eye.w > 0.5 ? normalize(pc.eye.xyz) : normalize(pc.eye.xyz - P);
        light = lsFixtureLightingCoreEx(P, N, slot, V, rough, true, true, legacyMix, specular);
    }
    float ao = lsPointAo;
#ifdef LS_QUAD_DENOISE
    // Вне ветвлений по пикселю: обмен производными законен только на общем потоке управления.
    if (quad)
        lsQuadDenoiseLight(P, N, surface, light, specular, legacyMix, ao);
#endif
    if (!surface)
    {
#ifdef LS_DEFERRED_PACKED
        FragPacked = uvec4(0u);
#else
        FragColor = vec4(0.0, 0.0, 0.0, 1.0);
#endif
        return;
    }
#ifdef LS_DEFERRED_PACKED
    // Половинки держат до 65504: больше свет в кадре не бывает, а бесконечность испортила бы смесь в мешах.
    const float LS_HALF_MAX = 65000.0;
    light = clamp(light, vec3(0.0), vec3(LS_HALF_MAX));
    specular = clamp(specular, vec3(0.0), vec3(LS_HALF_MAX));
    FragPacked = uvec4(packHalf2x16(light.rg), packHalf2x16(vec2(light.b, legacyMix)),
        packHalf2x16(specular.rg), packHalf2x16(vec2(specular.b, ao)));
#else
    FragColor = mode == 1 ? vec4(specular, ao) : vec4(light, legacyMix);
#endif
}
";

        /// <summary>
        /// Entry point of both haze variants; lsDeferredHazeMain is defined only under
        /// LS_DEFERRED_PACKED, so this compiles only together with PackedDefine, which both haze
        /// sources pass.
        /// </summary>
        private static string HazeMainSource => @"
void main()
{
    lsDeferredHazeMain();
}
";

        /// <summary>
        /// Class-wide logger for compile failures and creation timing.
        /// </summary>
        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Plain variant: scene uniforms with the spot-term placeholder filled in, the shared
        /// template with no extra define, then the push block, G-buffer declarations,
        /// half-resolution helper and main body; like the plain ray-query variant it writes RGBA16F
        /// and keeps the mode 2 debug branch.
        /// </summary>
        internal static readonly string FragmentShaderSource =
            VkFragmentTemplate.SceneUniforms.Replace("@LS_SPOT_TERMS@", VkFragmentTemplate.SpotTermsGlsl) +
            VkFragmentTemplate.Shared("", PushConstantBlock, GBufferDeclarations, HalfResGlsl) +
            MainSource;

        /// <summary>
        /// Ray-query plain variant: adds RayQueryDefine and QuadDenoiseDefine, so
        /// lsQuadDenoiseLight runs. A quad neighbour counts only if valid, free of NaN and
        /// infinity, with normals at dot 0.9 or more and within 1 + 0.25 × distance of the pixel's
        /// plane; a neighbour 8 units away may sit up to 3 units off it. k is 1 plus accepted
        /// weights: with two accepted neighbours k = 3 and each value becomes the mean of three;
        /// with none, k = 1 and nothing changes.
        /// </summary>
        internal static readonly string FragmentShaderSourceRayQuery =
            VkFragmentTemplate.SceneUniforms.Replace("@LS_SPOT_TERMS@", VkFragmentTemplate.SpotTermsGlsl) +
            VkFragmentTemplate.Shared(VkFragmentTemplate.RayQueryDefine, PushConstantBlock, GBufferDeclarations,
                HalfResGlsl + QuadDenoiseDefine) + MainSource;

        // Путь кадра: те же входы, запись — в упакованную цель.
        internal static readonly string FragmentShaderSourcePacked =
            VkFragmentTemplate.SceneUniforms.Replace("@LS_SPOT_TERMS@", VkFragmentTemplate.SpotTermsGlsl) +
            VkFragmentTemplate.Shared(PackedDefine, PushConstantBlock, GBufferDeclarations, HalfResGlsl) + MainSource;

        /// <summary>
        /// Ray-query packed variant: the same quad denoising, with output packed into PackedFormat.
        /// </summary>
        internal static readonly string FragmentShaderSourceRayQueryPacked =
            VkFragmentTemplate.SceneUniforms.Replace("@LS_SPOT_TERMS@", VkFragmentTemplate.SpotTermsGlsl) +
            VkFragmentTemplate.Shared(PackedDefine + VkFragmentTemplate.RayQueryDefine, PushConstantBlock,
                GBufferDeclarations, HalfResGlsl + QuadDenoiseDefine) + MainSource;

        /// <summary>
        /// Haze variant without ray query; it omits HalfResGlsl because the haze code maps
        /// coordinates itself. It shifts the fragment left by extra.z, the start of the right half,
        /// then doubles it at half resolution: with extra.z = 640 and x = 700 the G-buffer column
        /// is 60, or 120 at half resolution. Non-surface texels get zero; otherwise haze is clamped
        /// to 0..65000, NaN becomes zero, and the first two words hold haze.rg and haze.b with 1.0.
        /// </summary>
        internal static readonly string FragmentShaderSourceHaze =
            VkFragmentTemplate.SceneUniforms.Replace("@LS_SPOT_TERMS@", VkFragmentTemplate.SpotTermsGlsl) +
            VkFragmentTemplate.Shared(PackedDefine, PushConstantBlock, GBufferDeclarations, HazeGlsl) + HazeMainSource;

        /// <summary>
        /// Ray-query haze variant: adds only RayQueryDefine, so no quad denoising.
        /// </summary>
        internal static readonly string FragmentShaderSourceRayQueryHaze =
            VkFragmentTemplate.SceneUniforms.Replace("@LS_SPOT_TERMS@", VkFragmentTemplate.SpotTermsGlsl) +
            VkFragmentTemplate.Shared(PackedDefine + VkFragmentTemplate.RayQueryDefine, PushConstantBlock,
                GBufferDeclarations, HazeGlsl) + HazeMainSource;

        /// <summary>Конвейер создан.</summary>
        public bool IsValid => _pipeline.Handle != 0;

        /// <summary>Вариант с рент-трейсингом: в раскладку добавлен набор отражений сцены.</summary>
        public bool WithRayQuery => _rayQuery;

        /// <summary>Вариант пути кадра: упакованная цель (PackedFormat) вместо RGBA16F.</summary>
        public bool Packed => _packed;

        /// <summary>Вариант прохода дымки: фрагментный шейдер выводит inscatter в упакованную цель света.</summary>
        public bool HazeOnly => _hazeOnly;
        /// <summary>
        /// Handles used to bind the pipeline and push constants; both are default before Create and
        /// after Dispose.
        /// </summary>
        public PipelineLayout Layout => _layout;
        public Silk.NET.Vulkan.Pipeline Handle => _pipeline;

        /// <summary>
        /// Only records options; no Vulkan object exists until Create.
        /// </summary>
        public VkDeferredLightPipeline(VkContext ctx, Silk.NET.Vulkan.DescriptorSetLayout gbufferLayout, bool withRayQuery,
            bool packed = false, bool hazeOnly = false)
        {
            // A null context throws at once; gbufferLayout is stored as given.
            _ctx = ctx ?? throw new ArgumentNullException(nameof(ctx));
            _gbufferLayout = gbufferLayout;
            // Asking for ray query on a context without support falls back to the variant without
            // it; WithRayQuery reports the outcome.
            _rayQuery = withRayQuery && ctx.RayQuerySupported;

            // Проход дымки пишет упакованную цель.
            _hazeOnly = hazeOnly;
            // Haze forces packed, so Packed is true for every haze pipeline.
            _packed = packed | hazeOnly;
        }

        /// <summary>
        /// Источник фрагментного шейдера по варианту: дымка, упакованный или обычный путь, с рент-трейсингом или без.
        /// </summary>
        internal static string FragmentSourceFor(bool rayQuery, bool packed, bool hazeOnly = false)
        {
            // Haze is checked first, so the packed argument has no effect when hazeOnly is set.
            if (hazeOnly)
                return rayQuery ? FragmentShaderSourceRayQueryHaze : FragmentShaderSourceHaze;

            // For example, rayQuery true and packed false returns FragmentShaderSourceRayQuery.
            if (!packed)
                return rayQuery ? FragmentShaderSourceRayQuery : FragmentShaderSource;

            return rayQuery ? FragmentShaderSourceRayQueryPacked : FragmentShaderSourcePacked;
        }

        /// <summary>
        /// Pass the render pass the draw will run in, since the pipeline and its sample count are
        /// tied to it. A compile failure is logged and returns with IsValid false; a failed layout
        /// or pipeline creation throws InvalidOperationException, leaving already created objects
        /// for Destroy.
        /// </summary>
        public void Create(RenderPass renderPass)
        {
            // Frees objects from an earlier Create before new ones replace the handles.
            Destroy();

            // Times the whole build for the closing log entry.
            var sw = Stopwatch.StartNew();
            var compiler = _ctx.ShaderCompiler;

            // Vertex stage: a full-screen triangle from gl_VertexIndex with no vertex buffers.
            // Indices 0, 1, 2 give (-1,-1), (3,-1), (-1,3); negating y yields (-1,1), (3,1),
            // (-1,-3), which still covers the whole [-1,1] square, so a three-vertex draw fills
            // the target.
            var vertexResult = compiler.Compile(@"#version 450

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
", ShaderStageType.VertexShader, Array.Empty<string>(), "vulkan1.3", "deferred_light_vert");
            // Returns before any module is made, so nothing is left to destroy.
            if (!vertexResult.Success)
            {
                Logger.Error("VkDeferredLightPipeline: vertex shader compile failed: {Error}", vertexResult.Error);
                return;
            }

            // The debug name follows the variant, e.g. ray query with packed gives
            // deferred_light_frag_rq_packed, and haze takes precedence over packed.
            var fragmentResult = compiler.Compile(FragmentSourceFor(_rayQuery, _packed, _hazeOnly), ShaderStageType.FragmentShader,
                Array.Empty<string>(), "vulkan1.3", (_rayQuery ? "deferred_light_frag_rq" : "deferred_light_frag") +
                    (_hazeOnly ? "_haze" : _packed ? "_packed" : ""));
            // Also returns before any module is made; the compiled vertex SPIR-V is dropped.
            if (!fragmentResult.Success)
            {
                Logger.Error("VkDeferredLightPipeline: fragment shader compile failed: {Error}", fragmentResult.Error);
                return;
            }

            // Modules stay in fields after pipeline creation; Destroy frees them.
            _vert = _ctx.ShaderModuleFactory.CreateShaderModule(vertexResult.Spirv);
            _frag = _ctx.ShaderModuleFactory.CreateShaderModule(fragmentResult.Spirv);

            // Both stages share one unmanaged "main" entry name, which must live until
            // CreateGraphicsPipelines has read it; the finally block frees it on success and on
            // exceptions alike.
            IntPtr pNameMem = Marshal.StringToHGlobalAnsi("main");
            try
            {
                unsafe
                {
                    // Stage and dynamic-state arrays sit on the stack; they are only read by the
                    // create calls inside this block.
                    var stages = stackalloc PipelineShaderStageCreateInfo[2];
                    stages[0] = new PipelineShaderStageCreateInfo
                    {
                        SType = StructureType.PipelineShaderStageCreateInfo,
                        Stage = ShaderStageFlags.VertexBit,
                        Module = _vert,
                        PName = (byte*)pNameMem
                    };
                    stages[1] = new PipelineShaderStageCreateInfo
                    {
                        SType = StructureType.PipelineShaderStageCreateInfo,
                        Stage = ShaderStageFlags.FragmentBit,
                        Module = _frag,
                        PName = (byte*)pNameMem
                    };

                    // No vertex bindings or attributes: positions come from gl_VertexIndex.
                    var vertexInput = new PipelineVertexInputStateCreateInfo
                    {
                        SType = StructureType.PipelineVertexInputStateCreateInfo
                    };
                    var inputAssembly = new PipelineInputAssemblyStateCreateInfo
                    {
                        SType = StructureType.PipelineInputAssemblyStateCreateInfo,
                        Topology = PrimitiveTopology.TriangleList
                    };
                    // Placeholder viewport and scissor; both are dynamic state, so the command
                    // buffer must set them to the target size before drawing.
                    var viewport = new Viewport { Width = 1, Height = 1, MaxDepth = 1 };
                    var scissor = new Rect2D { Extent = new Extent2D(1, 1) };
                    var viewportState = new PipelineViewportStateCreateInfo
                    {
                        SType = StructureType.PipelineViewportStateCreateInfo,
                        ViewportCount = 1,
                        PViewports = &viewport,
                        ScissorCount = 1,
                        PScissors = &scissor
                    };
                    // Culling is off, so the winding reversed by the vertex shader's y flip does
                    // not matter.
                    var rasterization = new PipelineRasterizationStateCreateInfo
                    {
                        SType = StructureType.PipelineRasterizationStateCreateInfo,
                        PolygonMode = PolygonMode.Fill,
                        LineWidth = 1.0f,
                        CullMode = CullModeFlags.None,
                        FrontFace = FrontFace.CounterClockwise
                    };
                    // Sample count is read from the render pass so it matches its attachments.
                    var multisample = new PipelineMultisampleStateCreateInfo
                    {
                        SType = StructureType.PipelineMultisampleStateCreateInfo,
                        RasterizationSamples = _ctx.RenderPassSamples(renderPass)
                    };
                    // Запись без смешивания: пиксели без поверхности шейдер пишет сам.
                    var blendAttachment = new PipelineColorBlendAttachmentState
                    {
                        ColorWriteMask = ColorComponentFlags.RBit | ColorComponentFlags.GBit | ColorComponentFlags.BBit | ColorComponentFlags.ABit,
                        BlendEnable = false
                    };
                    var colorBlend = new PipelineColorBlendStateCreateInfo
                    {
                        SType = StructureType.PipelineColorBlendStateCreateInfo,
                        AttachmentCount = 1,
                        PAttachments = &blendAttachment
                    };
                    // Глубина не участвует.
                    var depthStencil = new PipelineDepthStencilStateCreateInfo
                    {
                        SType = StructureType.PipelineDepthStencilStateCreateInfo,
                        DepthTestEnable = false,
                        DepthWriteEnable = false,
                        DepthCompareOp = CompareOp.Always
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

                    // Set 0 is the G-buffer and set 1 the fixture lights; set 2, scene reflection,
                    // exists only with ray query, and shader set numbers must follow this order.
                    var setLayouts = stackalloc Silk.NET.Vulkan.DescriptorSetLayout[3];
                    setLayouts[0] = _gbufferLayout;
                    setLayouts[1] = _ctx.FixtureLights.Layout;
                    uint setLayoutCount = 2;
                    if (_rayQuery)
                    {
                        setLayouts[2] = _ctx.SceneReflection.Layout;
                        setLayoutCount = 3;
                    }
                    // One 64-byte range at offset 0 for both stages, matching the fragment block
                    // of two vec3+float pairs and two vec4; pushes must name both stages and stay
                    // within 64 bytes.
                    var pushConstants = new PushConstantRange
                    {
                        StageFlags = ShaderStageFlags.VertexBit | ShaderStageFlags.FragmentBit,
                        Offset = 0,
                        Size = PushConstantSize
                    };
                    var pipelineLayoutInfo = new PipelineLayoutCreateInfo
                    {
                        SType = StructureType.PipelineLayoutCreateInfo,
                        SetLayoutCount = setLayoutCount,
                        PSetLayouts = setLayouts,
                        PushConstantRangeCount = 1,
                        PPushConstantRanges = &pushConstants
                    };

                    // Writes the new handle straight into the field.
                    fixed (Silk.NET.Vulkan.PipelineLayout* pLayout = &_layout)
                    {
                        var result = _ctx.Api.CreatePipelineLayout(_ctx.Device, &pipelineLayoutInfo, null, pLayout);
                        if (result != Result.Success)
                            throw new InvalidOperationException($"Failed to create deferred light pipeline layout: {result}");
                    }

                    // Every pointer here refers to locals of this unsafe block, valid for the
                    // duration of the call.
                    var info = new GraphicsPipelineCreateInfo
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
                        RenderPass = renderPass
                    };

                    fixed (Silk.NET.Vulkan.Pipeline* pPipeline = &_pipeline)
                    {
                        // Goes through the context's pipeline cache, shared with other pipeline
                        // builds.
                        var result = _ctx.Api.CreateGraphicsPipelines(_ctx.Device, _ctx.PipelineCache, 1, &info, null, pPipeline);
                        if (result != Result.Success)
                            throw new InvalidOperationException($"Failed to create deferred light pipeline: {result}");
                    }
                }

                // Reached only when both creation calls succeeded.
                Logger.Info("VkDeferredLightPipeline: created in {Ms} ms (ray query: {Rq}, packed: {Packed}, haze: {Haze})",
                    sw.ElapsedMilliseconds, _rayQuery, _packed, _hazeOnly);
            }
            finally
            {
                // Freed only after pipeline creation has read the name.
                Marshal.FreeHGlobal(pNameMem);
            }
        }

        /// <summary>
        /// Destroys the pipeline before its layout, then both modules; each handle is reset to
        /// default, so a repeated call finds nothing to free.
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

        /// <summary>
        /// Only frees the Vulkan objects; the context and the G-buffer layout are left untouched.
        /// </summary>
        public void Dispose() => Destroy();
    }
}
