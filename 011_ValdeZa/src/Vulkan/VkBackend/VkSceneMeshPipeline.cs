/*
 * Holds the state and shader sources for a Vulkan mesh renderer that draws through several
 * pipeline variants sharing one pipeline layout and one 240-byte push-constant block. The
 * constructor registers a texture-eviction callback with the context, and the Create overloads
 * build the pipelines. Each frame, BeginFrame rewinds the write offsets into the host-mapped
 * vertex, index and indirect buffers. BeginBatch binds the main pipeline and default descriptor
 * state once, and Draw and DrawTextured forward every draw to DrawInternal. Descriptor sets are
 * cached in concurrent dictionaries, with locks around pool allocation.
 */
using Silk.NET.Vulkan;
using Silk.NET.Vulkan.Extensions.EXT;
using Silk.NET.Vulkan.Extensions.KHR;
using TorveRia.Common.Interfaces.Graphics;
using OpenTK.Mathematics;

namespace ValdeZa.Vulkan.VkBackend;

using Buffer = Silk.NET.Vulkan.Buffer;

internal sealed partial class VkSceneMeshPipeline : IDisposable
{
    /// <summary>
    /// Matches the push-constant block in every shader: two mat4 (64 + 64 = 128), then lightPos
    /// with hasDiffuseTexture (16) and six more 16-byte vec4 slots (material, lightMultiply with
    /// opacity, extra, extra2, glass0, glass1). That gives 128 + 16 + 96 = 240.
    /// </summary>
    internal const uint PushConstantSize = 240u;
    /// <summary>
    /// 8 floats line up with the vertex inputs aTexCoord (2) + aNormal (3) + aPosition (3), 32
    /// bytes per vertex.
    /// </summary>
    private const int VertexStride = 32; // 8 floats

    private readonly VkContext _ctx;
    /// <summary>
    /// One layout shared by every pipeline variant below, so descriptor sets and push constants
    /// bound once in a batch stay valid across pipeline switches.
    /// </summary>
    private PipelineLayout _pipelineLayout;
    private Pipeline _pipeline;
    private Pipeline _wireframePipeline;
    private Pipeline _transparentPipeline;
    private Pipeline _transparentCulledPipeline;
    private Pipeline _doubleSidedPipeline;
    private ShaderModule _vertModule;
    private ShaderModule _fragModule;
    private DescriptorSetLayout _descriptorSetLayout;
    private DescriptorPool _descriptorPool;
    private const uint DescriptorPoolCapacity = 256u;
    /// <summary>
    /// Bound to EvictDescriptorSet and handed to the context in the constructor; the field holds
    /// that one delegate instance for the life of the pipeline.
    /// </summary>
    private readonly Action<int> _evictionCallback;
    private bool _disposed;
    private bool _shaderCompileFailed;

    /// <summary>
    /// Host-mapped geometry buffers: each has a capacity, a persistent mapped pointer and a
    /// per-frame write offset, and BeginFrame zeroes the offset.
    /// </summary>
    private Buffer _vertexBuffer;
    private DeviceMemory _vertexMemory;
    private ulong _vertexCapacity;
    private nint _vertexMapped;
    private Buffer _indexBuffer;
    private DeviceMemory _indexMemory;
    private ulong _indexCapacity;
    private nint _indexMapped;
    /// <summary>
    /// Write cursors into the mapped vertex and index buffers; BeginFrame resets them at most once
    /// per frame counter value.
    /// </summary>
    private ulong _vertexFrameOffset;
    private ulong _indexFrameOffset;

    /// <summary>
    /// True between BeginBatch and EndBatch; _batchCmd is the command buffer the batch state was
    /// bound on.
    /// </summary>
    private bool _inBatch;
    private CommandBuffer _batchCmd;

    internal static Func<string, string> FragmentSourceHookForTests;
    internal static PipelineCreateFlags PipelineFlagsForTests;

    /// <summary>
    /// Bound to set 0 in BeginBatch, so set 0 holds a valid set before any textured draw.
    /// </summary>
    private DescriptorSet _dummyDescriptorSet;
    private VkTexture _dummyTexture;

    /// <summary>
    /// Set 3 is shared: the fragment head declares the normal, ORM and emission maps at bindings
    /// 1–3 of this set, and binding 0 is the interior behind glass.
    /// </summary>
    internal const int InteriorSetIndex = 3;
    private bool _interiorBoundInBatch;

    /// <summary>
    /// Must stay equal to LS_DEFERRED_HALF_MIN_WEIGHT, LS_DEFERRED_HALF_NORMAL and
    /// LS_DEFERRED_HALF_PLANE_SLOPE in DeferredHalfGatherGlsl, which repeat these values as
    /// literals.
    /// </summary>
    internal const float HalfMinWeight = 0.05f;
    internal const float HalfNormalCos = 0.9f;
    internal const float HalfPlaneSlope = 0.03f;

    /// <summary>
    /// Upsamples half-resolution deferred light by bilinear weighting of four texels, dropping taps
    /// whose full-res representative lies off this fragment's plane or faces another way. Example:
    /// gl_FragCoord (10.5, 7.5) gives u = (5, 3.5), cell (5, 3), f = (0, 0.5). Taps (5,3) and (5,4)
    /// weigh 0.5 each, and the two x+1 taps weigh 0 and are skipped. Each light texel packs eight
    /// halves: light rgb + legacy mix, specular rgb + AO. If the accepted weight is under 0.05, the
    /// function returns false with the defaults.
    /// </summary>
    internal const string DeferredHalfGatherGlsl = """

// Отложенный свет в ½ разрешения — см. VkSceneMeshPipeline.DeferredHalf.cs.
const float LS_DEFERRED_HALF_MIN_WEIGHT = 0.05;
const float LS_DEFERRED_HALF_NORMAL = 0.9;
const float LS_DEFERRED_HALF_PLANE_SLOPE = 0.03;
// Свет в дымке (объёмные лучи и зарево города) точки G-буфера, посчитанный проходом отложенного света во ВТОРОЙ
// половине цели света (VkSceneMeshPipeline.DeferredHaze.cs): lsDeferredHazeOffset — ширина
// цели света без неё (0 — прохода дымки в кадре нет), lsDeferredHazeOk — свет фрагменту собран.
int lsDeferredHazeOffset = 0;
bool lsDeferredHazeOk = false;
vec3 lsDeferredHaze = vec3(0.0);
vec3 lsDeferredHazeTexel(ivec2 t)
{
    uvec2 q = texelFetch(lsDeferredLight, t + ivec2(lsDeferredHazeOffset, 0), 0).xy;
    return vec3(unpackHalf2x16(q.x), unpackHalf2x16(q.y).x);
}
bool lsDeferredHalfGather(vec3 P, vec3 N, out vec3 light, out float legacyMix, out vec3 specular, out float ao)
{
    light = vec3(0.0);
    legacyMix = 1.0;
    specular = vec3(0.0);
    ao = 1.0;
    ivec2 halfSize = textureSize(lsDeferredLight, 0);
    if (lsDeferredHazeOffset > 0)
        halfSize.x = lsDeferredHazeOffset;  // правая половина цели — свет в дымке
    ivec2 fullSize = textureSize(lsDeferredPosHigh, 0);
    vec2 u = (gl_FragCoord.xy - 0.5) * 0.5;
    vec2 cell = floor(u);
    vec2 f = u - cell;
    ivec2 base = ivec2(cell);
    vec3 aP = abs(P);
    float tolBase = 1.0 + 1.0e-4 * max(aP.x, max(aP.y, aP.z));
    vec4 accLight = vec4(0.0);  // свет.rgb, доля старого света
    vec4 accSpec = vec4(0.0);   // блик.rgb, AO
    vec3 accHaze = vec3(0.0);   // свет в дымке
    float wsum = 0.0;
    for (int k = 0; k < 4; k++)
    {
        ivec2 o = ivec2(k & 1, k >> 1);
        float wb = (o.x == 1 ? f.x : 1.0 - f.x) * (o.y == 1 ? f.y : 1.0 - f.y);
        if (wb <= 1.0e-4)
            continue;
        ivec2 t = clamp(base + o, ivec2(0), halfSize - 1);
        ivec2 rep = min(t * 2, fullSize - 1);
        vec4 hi = texelFetch(lsDeferredPosHigh, rep, 0);
        if (hi.a < 0.9)
            continue;  // представитель — не поверхность: проход записал там нули
        vec4 lo = texelFetch(lsDeferredPosLow, rep, 0);
        // 1000 — LightingDebugView.GBufferSceneUnitsPerStored (G-буфер хранит метры, сцена — миллиметры).
        vec3 d = (hi.xyz + lo.xyz) * 1000.0 - P;
        if (abs(dot(d, N)) > tolBase + LS_DEFERRED_HALF_PLANE_SLOPE * length(d))
            continue;  // другая поверхность — край предмета, лист за фасадом
        if (dot(lsOctDecode(vec2(hi.a - 2.0, lo.a)), N) < LS_DEFERRED_HALF_NORMAL)
            continue;  // грань другого направления — угол
        uvec4 q = texelFetch(lsDeferredLight, t, 0);
        vec2 qa = unpackHalf2x16(q.x);
        vec2 qb = unpackHalf2x16(q.y);
        vec2 qc = unpackHalf2x16(q.z);
        vec2 qd = unpackHalf2x16(q.w);
        accLight += wb * vec4(qa, qb.x, qb.y);
        accSpec += wb * vec4(qc, qd.x, qd.y);
        if (lsDeferredHazeOffset > 0)
            accHaze += wb * lsDeferredHazeTexel(t);
        wsum += wb;
    }
    if (wsum < LS_DEFERRED_HALF_MIN_WEIGHT)
        return false;
    accLight /= wsum;
    accSpec /= wsum;
    light = accLight.rgb;
    legacyMix = accLight.a;
    specular = accSpec.rgb;
    ao = accSpec.a;
    if (lsDeferredHazeOffset > 0)
    {
        lsDeferredHaze = accHaze / wsum;
        lsDeferredHazeOk = true;
    }
    return true;
}

""";

    /// <summary>
    /// Drawn with the same vertex shader, whose invariant gl_Position keeps its depth bit-identical
    /// to the main pass.
    /// </summary>
    private Pipeline _depthPrepassPipeline;

    /// <summary>
    /// Three RGBA16F layers; the gather shader reads position high/low parts from two of them and
    /// stores an octahedral normal in their alpha channels.
    /// </summary>
    internal const Format GBufferFormat = Format.R16G16B16A16Sfloat;
    internal const int GBufferLayerCount = 3;
    private Pipeline _gbufferPipeline;
    private RenderPass _gbufferCompatPass;
    private ShaderModule _gbufferFragModule;

    /// <summary>
    /// Same member order and size as the main push block, so the G-buffer fragment shader reads the
    /// same 240 bytes. lsSpecRoughness decodes extra.w: 3.5 → slot 3, fraction 0.5 → roughness (0.5
    /// − 0.25) × 2 = 0.5. A fraction of 0.25 gives 0, 0.75 gives 1, and a whole number gives −1 (no
    /// highlight).
    /// </summary>
    private const string GBufferPushConstantBlock = """
layout(push_constant) uniform PushConstants
{
    mat4 MVP;
    mat4 Model;
    vec3 lightPos;
    float hasDiffuseTexture;
    vec4 material;
    vec3 lightMultiply;
    float opacity;
    vec4 extra;         // z — 1: слот прямого света (G-буфер пишет «не поверхность»); w — дробная часть: блик слота
    vec4 extra2;
    vec4 glass0;
    vec4 glass1;
} pc;

float lsSpecRoughness()
{
    float frac = pc.extra.w - floor(pc.extra.w + 0.01);
    return frac > 0.1 ? clamp((frac - 0.25) * 2.0, 0.0, 1.0) : -1.0;
}

""";

    /// <summary>
    /// Layout of the per-slot material set, with MaterialBindings (4) bindings allocated from pools
    /// of MaterialPoolSets (128) sets each.
    /// </summary>
    private DescriptorSetLayout _materialSetLayout;
    private const uint MaterialPoolSets = 128u;
    private const uint MaterialBindings = 4u;
    private VkTexture _flatNormalTexture;
    private VkTexture _whiteOrmTexture;

    /// <summary>
    /// 20 bytes = five 32-bit fields, the size of VkDrawIndexedIndirectCommand (indexCount,
    /// instanceCount, firstIndex, vertexOffset, firstInstance).
    /// </summary>
    internal const int IndirectCommandStride = 20;
    private Buffer _indirectBuffer;
    private DeviceMemory _indirectMemory;
    private ulong _indirectCapacity;
    private nint _indirectMapped;
    private ulong _indirectFrameOffset;

    /// <summary>
    /// Per-thread and nullable: null means no override. There is no initializer, so every thread
    /// starts at null and a test on one thread cannot affect another.
    /// </summary>
    [ThreadStatic]
    internal static bool? PlainVariantOverrideForTests;

    private Pipeline _plainPipeline;
    private ShaderModule _plainFragModule;
    /// <summary>
    /// Tracks which pipeline is currently bound in the batch; BeginBatch sets it to the main
    /// pipeline.
    /// </summary>
    private Pipeline _batchBoundPipeline;

    /// <summary>
    /// UVs are flipped in V, multiplied by the tile and then offset: aTexCoord (0.25, 0.5), tile
    /// (2, 2), offset (0.1, 0) → (0.6, −1.0). The window seed comes from normal length: |n| = 4 →
    /// floor(4.5) − 1 = 3, and a unit normal gives 0. Depth is remapped as z' = (z + w) / 2, so z =
    /// −w maps to 0 and z = w maps to w. The half-pixel glow push applies only when illumination is
    /// about 1, glass1.y is 0 and glass1.z is positive.
    /// </summary>
    internal const string VertexShaderSource = """
#version 450

layout(push_constant) uniform PushConstants
{
    mat4 MVP;
    mat4 Model;
    vec3 lightPos;
    float hasDiffuseTexture;
    vec4 material;      // xyz=Kd, w=illumination
    vec3 lightMultiply;
    float opacity;      // overall fragment alpha multiplier (1.0 = opaque)
    vec4 extra;         // xy=uvOffset, z=illumStrength, w=reserved
    vec4 extra2;        // xy=uvTile (обратная масштабу текстуры), z=флаги стекла, w=отражаемость
    vec4 glass0;        // Френель, яркость приборов, яркость и матовость окружения
    vec4 glass1;        // матовость планарного отражения предметов, резерв
} pc;

layout(location = 0) in vec2 aTexCoord;
layout(location = 1) in vec3 aNormal;
layout(location = 2) in vec3 aPosition;

layout(location = 0) out vec3 vWorldPos;
layout(location = 1) out vec3 vWorldNormal;
layout(location = 2) out vec2 vTexCoord;
// Зерно горящих окон «из вершин»: общий буфер сводной модели «Местности» несёт зерно своего здания
// в ДЛИНЕ нормали (|n| = 1 + зерно); читает его фрагмент только при glass1.y >= 4096 (lsWindowSeed).
layout(location = 3) flat out float vWindowSeed;

// Предварительный проход глубины рисует тем же вершинным шейдером в другом
// конвейере: глубина обязана совпасть до бита, иначе основной проход с LessOrEqual проиграет
// своей же глубине и даст «рябь».
invariant gl_Position;

void main()
{
    vec4 worldPos = pc.Model * vec4(aPosition, 1.0);
    vWorldPos = worldPos.xyz;
    vWorldNormal = mat3(pc.Model) * aNormal;
    vWindowSeed = max(floor(length(aNormal) + 0.5) - 1.0, 0.0);
    // Масштаб текстуры домножает координаты, прокрутка сдвигает их
    // ПОСЛЕ него: оборот прокрутки остаётся оборотом картинки при любом масштабе.
    vTexCoord = vec2(aTexCoord.x, -aTexCoord.y) * pc.extra2.xy + pc.extra.xy;

    vec4 clip = pc.MVP * vec4(aPosition, 1.0);
    // Светящийся меш не тоньше пикселя: у самосветящегося слота с меткой
    // свечения glass1.zw несут размер пикселя в NDC. Вершина сдвигается на полпикселя
    // по экранной проекции своей нормали — тонкая светящаяся деталь вдали (плафон фонаря)
    // всегда накрывает центр хотя бы одного пикселя и не мигает при движении камеры.
    if (pc.material.w > 0.5 && pc.material.w < 1.5 && pc.glass1.y == 0.0 && pc.glass1.z > 0.0 && clip.w > 0.0)
    {
        vec4 cn = pc.MVP * vec4(aNormal, 0.0);
        vec2 d = cn.xy * clip.w - clip.xy * cn.w;
        float len = length(d);
        if (len > 1e-12)
            clip.xy += (d / len) * pc.glass1.zw * 0.5 * clip.w;
    }
    // OpenGL clip space -> Vulkan: Y flip, Z remap [-w,w] -> [0,w]
    clip.y = -clip.y;
    clip.z = (clip.z + clip.w) * 0.5;
    gl_Position = clip;
}

""";

    /// <summary>
    /// The extension is marked require, so any shader carrying these directives fails to compile
    /// where GL_EXT_control_flow_attributes is unavailable.
    /// </summary>
    internal const string MeshFragmentDirectives =
        "#extension GL_EXT_control_flow_attributes : require\n" +
        "#define LS_CF_ATTRIBUTES\n" +
        "#define LS_DEBUG_REUSE_LIGHT\n";

    /// <summary>
    /// Has no #version line, so it cannot compile on its own and must follow a header. Normal-map
    /// strength comes from flag bits 8–11: code 7 → (7 + 1) × 0.125 = 1.0, code 3 → 0.5.
    /// lsWindowCell maps tc (1.3, 0.6) to floor(5.2, 2.4) = (5, 2). Window brightness spans 0.85 +
    /// 0.3 × hash, i.e. 0.85…1.15.
    /// </summary>
    private const string FragmentHeadSource = """
layout(push_constant) uniform PushConstants
{
    mat4 MVP;
    mat4 Model;
    vec3 lightPos;
    float hasDiffuseTexture;
    vec4 material;      // xyz=Kd, w=illumination
    vec3 lightMultiply;
    float opacity;      // overall fragment alpha multiplier (1.0 = opaque)
    vec4 extra;         // xy=uvOffset, z=illumStrength, w=слот света от приборов
    vec4 extra2;        // xy=uvTile (обратная масштабу текстуры), z=флаги стекла, w=отражаемость
    vec4 glass0;        // Френель, яркость приборов, яркость и матовость окружения
    vec4 glass1;        // x — матовость планарного отражения; yzw — горящие окна (доля, сила, цвет + 2 жилые / + 4 офисные комнаты)
} pc;

// extra.w: целая часть — слот света от приборов, дробная — блик слота:
// 0 — нет, 0,25…0,75 — шероховатость 0…1 (MeshGlassParams.PackedSpecular).
int lsLightSlot() { return int(floor(pc.extra.w + 0.01)); }
float lsSpecRoughness()
{
    float frac = pc.extra.w - floor(pc.extra.w + 0.01);
    return frac > 0.1 ? clamp((frac - 0.25) * 2.0, 0.0, 1.0) : -1.0;
}

layout(set = 0, binding = 0) uniform sampler2D diffuseTexture;
// Карты материала слота: нормали и шероховатость/металличность.
// Набор 3 (привязка 0 — интерьер за стеклом). Без карты — заглушки, признаки в extra2.z.
layout(set = 3, binding = 1) uniform sampler2D normalMap;
layout(set = 3, binding = 2) uniform sampler2D ormMap;
// Карта излучения : привязка 3, бит 13 флагов, сила — биты 14–17.
layout(set = 3, binding = 3) uniform sampler2D emissionMap;

// Карта нормалей в касательном пространстве без касательных в вершинах: базис берётся из
// производных позиции и координат карты (cotangent frame, Schüler). Зелёный — вверх по
// карте (соглашение OpenGL/glTF), бит 7 — вниз (DirectX); биты 8–11 — сила (код + 1)/8.
// В развёртке модели V перевёрнут (vTexCoord.y = −v), поэтому «вверх по карте» — это −B.
// Звать на ОБЩЕМ потоке управления (условие — push-константа): внутри производные.
vec3 lsApplyNormalMap(vec3 N, vec3 p, vec2 uv, int flags)
{
    vec3 dp1 = dFdx(p);
    vec3 dp2 = dFdy(p);
    vec2 duv1 = dFdx(uv);
    vec2 duv2 = dFdy(uv);
    vec3 t = texture(normalMap, uv).xyz * 2.0 - 1.0;
    vec3 dp2perp = cross(dp2, N);
    vec3 dp1perp = cross(N, dp1);
    // Знак определителя системы N·(dp1 × dp2) у Schüler отброшен, а он нужен: у Vulkan ось Y
    // экрана смотрит вниз (определитель отрицательный), у зеркальной развёртки — тоже. Без него
    // базис выходит перевёрнутым — «зелёный вверх» смотрел бы вниз (GPU-проба это ловит).
    float det = dot(cross(dp1, dp2), N) < 0.0 ? -1.0 : 1.0;
    vec3 T = (dp2perp * duv1.x + dp1perp * duv2.x) * det;
    vec3 B = (dp2perp * duv1.y + dp1perp * duv2.y) * det;
    float m = max(dot(T, T), dot(B, B));
    if (!(m > 1e-30))
        return N;
    float inv = inversesqrt(m);
    float strength = float(((flags >> 8) & 15) + 1) * 0.125;
    float ny = (flags & 128) != 0 ? -t.y : t.y;
    vec3 n = T * (inv * t.x * strength) - B * (inv * ny * strength) + N * max(t.z, 1e-3);
    float len2 = dot(n, n);
    return len2 > 1e-12 ? n * inversesqrt(len2) : N;
}


// Клетка окна фасада «Местности»: плитка фасада — 4 окна × 4 этажа,
// координаты карты в плитках, поэтому окно — floor(tc × 4). Общая для кадра и для луча
// отражения: окно обязано гореть в отражении ровно так же, как в кадре.
vec2 lsWindowCell(vec2 tc) { return floor(tc * 4.0 + 1e-4); }

float lsWindowHash(vec2 cell, float seed)
{
    vec3 p = fract(vec3(cell.x, cell.y, seed + 0.5) * vec3(0.1031, 0.1030, 0.0973));
    p += dot(p, p.yzx + 33.33);
    return fract((p.x + p.y) * p.z);
}

// Яркость окна 0.85…1.15 от силы света слота (яркость дома 10…30 %).
float lsWindowBrightness(vec2 cell, float seed)
{
    return 0.85 + 0.3 * lsWindowHash(cell + vec2(57.0, 113.0), seed + 1931.0);
}

// Цвет света окна: основной тон слота (warmth 0 — тёплый, 1 — холодный) с
// небольшим разбросом у каждого окна (±0.08 по шкале тона), и часть окон заметно отходит от
// основного — около 2 из 10 голубее, около 1 из 10 ближе к розовому. Общая для кадра и луча.
vec3 lsWindowColor(vec2 cell, float seed, float warmth)
{
    vec3 warm = vec3(1.0, 0.74, 0.42);
    vec3 cool = vec3(0.86, 0.93, 1.0);
    float jitter = (lsWindowHash(cell + vec2(19.0, 271.0), seed + 97.0) - 0.5) * 0.16;
    vec3 c = mix(warm, cool, clamp(warmth + jitter, 0.0, 1.0));
    float h = lsWindowHash(cell + vec2(211.0, 37.0), seed + 733.0);
    if (h < 0.2) c = mix(c, vec3(0.68, 0.80, 1.0), 0.55);
    else if (h < 0.3) c = mix(c, vec3(1.0, 0.68, 0.76), 0.5);
    return c;
}


""";

    /// <summary>
    /// Lighter fragment variant with no material maps or deferred light. hasDiffuseTexture 1 tints
    /// by the texel, 2 also discards texels with alpha under 0.5, and 3 only discards. Self-lit
    /// slots with illumination about 1 output alpha 0.6, about 2 output 0. In the classic path,
    /// NdotL = 0.5 gives Kd × lightMultiply × 0.65.
    /// </summary>
    internal const string PlainFragmentShaderSource = """
#version 450

layout(push_constant) uniform PushConstants
{
    mat4 MVP;
    mat4 Model;
    vec3 lightPos;
    float hasDiffuseTexture;
    vec4 material;      // xyz=Kd, w=illumination
    vec3 lightMultiply;
    float opacity;
    vec4 extra;         // xy=uvOffset, z=illumStrength, w=слот света от приборов
    vec4 extra2;
    vec4 glass0;
    vec4 glass1;
} pc;

layout(set = 0, binding = 0) uniform sampler2D diffuseTexture;

layout(location = 0) in vec3 vWorldPos;
layout(location = 1) in vec3 vWorldNormal;
layout(location = 2) in vec2 vTexCoord;
// Все выходы вершинного шейдера обязаны быть прочитаны, иначе слой проверки жалуется
// (WARNING-Shader-OutputNotConsumed). vWindowSeed ≥ 0, min даёт ноль — альфа не меняется.
layout(location = 3) flat in float vWindowSeed;

layout(location = 0) out vec4 FragColor;

void main()
{
    vec3 Kd = pc.material.xyz;
    float illum = pc.material.w;
    float unusedSeed = min(vWindowSeed, 0.0);

    // hasDiffuseTexture: 1 — карта, 2 — карта с вырезом по альфе, 3 — только вырез.
    if (pc.hasDiffuseTexture > 0.5)
    {
        vec4 texel = texture(diffuseTexture, vTexCoord);
        if (pc.hasDiffuseTexture > 1.5 && texel.a < 0.5)
            discard;
        if (pc.hasDiffuseTexture <= 2.5)
            Kd *= texel.rgb;
    }

    // Самосветящийся: illum ~1 — метка свечения полосы объектов, ~2 — без метки.
    if (illum > 0.5)
    {
        float bloomAlpha = (illum < 1.5) ? 0.6 : 0.0;
        FragColor = vec4(Kd * pc.extra.z, bloomAlpha + unusedSeed);
        return;
    }

    // Классический свет: фоновая добавка 0,15 и лампа камеры.
    vec3 N = normalize(vWorldNormal);
    vec3 L = normalize(pc.lightPos - vWorldPos);
    float NdotL = max(dot(N, L), 0.0);
    vec3 ambient = vec3(0.15);
    vec3 color = Kd * pc.lightMultiply * (ambient + vec3(NdotL));
    FragColor = vec4(color, unusedSeed);
}

""";

    /// <summary>
    /// Read once at type initialization; only the exact value "1" disables the cache, and changing
    /// the variable later has no effect.
    /// </summary>
    private static readonly bool _meshCacheDisabled =
        Environment.GetEnvironmentVariable("LS_MESH_CACHE_DISABLE") == "1";

    /// <summary>
    /// Read once like the cache switch; "1" makes DilatesGlowMesh always return false.
    /// </summary>
    internal static readonly bool GlowMeshDilateDisabled =
        Environment.GetEnvironmentVariable("LS_GLOW_MESH_DILATE_DISABLE") == "1";

    internal static bool MeshCacheDisabled => _meshCacheDisabled;

    /// <summary>
    /// Checks only the main pipeline; the other variants may still have null handles.
    /// </summary>
    public bool IsValid => _pipeline.Handle != 0;
    internal bool UsesRayQuery { get; private set; }
    internal bool UsesReflectionTrace { get; private set; }

    public int DescriptorCacheCount => _descriptorCache.Count;

    /// <summary>
    /// If this frame counter value already reset the offsets and draws have since advanced them, a
    /// second call in the same frame returns early. Otherwise it would rewind over data written
    /// earlier this frame. Example: at frame 42 the vertex offset grows to 4096, and another
    /// BeginFrame at frame 42 keeps 4096. The -1 initial value makes the first call reset.
    /// </summary>
    public void BeginFrame()
    {
        long resumeFrame = _ctx.FrameCounter;
        if (resumeFrame == _frameOffsetsResetFrame &&
            (_vertexFrameOffset != 0 || _indexFrameOffset != 0 || _indirectFrameOffset != 0))
        {
            return;
        }

        _frameOffsetsResetFrame = resumeFrame;
        _vertexFrameOffset = 0;
        _indexFrameOffset = 0;
        _indirectFrameOffset = 0;
    }

    /// <summary>
    /// No-op when the main pipeline was never created, and on a nested call, which keeps the first
    /// batch's command buffer.
    /// </summary>
    public unsafe void BeginBatch(CommandBuffer cmd)
    {
        if (_pipeline.Handle == 0)
        {
            return;
        }
        if (_inBatch)
        {
            return;
        }

        _batchCmd = cmd;

        var v = _ctx.Api;
        EnsureDummyDescriptorSet();
        // Copied to a local so its address can be passed to CmdBindDescriptorSets; a field of a
        // class instance would need fixed.
        var zeroSet = _dummyDescriptorSet;

        v.CmdBindPipeline(cmd, PipelineBindPoint.Graphics, _pipeline);
        _batchBoundPipeline = _pipeline;
        v.CmdBindDescriptorSets(cmd, PipelineBindPoint.Graphics,
            _pipelineLayout, 0, 1, &zeroSet, 0, null);
        BindFixtureLights(cmd);
        BindMaterialMaps(cmd, VkMeshMaterialMaps.None);

        _inBatch = true;
    }

    /// <summary>
    /// Only clears batch bookkeeping; nothing bound on the command buffer is undone.
    /// </summary>
    public void EndBatch()
    {
        _inBatch = false;
        _batchCmd = default;
    }

    /// <summary>
    /// The int key has the same type as DrawTextured's textureId and the eviction callback's
    /// argument. The concurrent dictionaries make single lookups thread-safe, and
    /// _descriptorAllocLock guards the multi-step pool allocation.
    /// </summary>
    private readonly System.Collections.Concurrent.ConcurrentDictionary<int, DescriptorSet> _descriptorCache = new();
    private readonly List<DescriptorPool> _extraDescriptorPools = new();
    private readonly System.Collections.Concurrent.ConcurrentDictionary<ulong, DescriptorPool> _setPool = new();
    private readonly object _descriptorAllocLock = new();
    private long _frameOffsetsResetFrame = -1;

    /// <summary>
    /// Start at 1, and NoteViewport clamps to at least 1, so neither value is ever zero.
    /// </summary>
    private float _viewportWidth = 1f;
    private float _viewportHeight = 1f;

    private readonly List<Pipeline> _libraryParts = new();

    /// <summary>
    /// The four-int key has as many parts as MaterialBindings; material sets have their own pools,
    /// pool map and lock, separate from set 0.
    /// </summary>
    private readonly System.Collections.Concurrent.ConcurrentDictionary<(int, int, int, int), DescriptorSet> _materialSetCache = new();
    private readonly List<DescriptorPool> _materialPools = new();
    private readonly System.Collections.Concurrent.ConcurrentDictionary<ulong, DescriptorPool> _materialSetPool = new();
    private readonly object _materialAllocLock = new();

    /// <summary>
    /// Throws on a null context before registering, so a failed construction never leaves a
    /// callback registered.
    /// </summary>
    public VkSceneMeshPipeline(VkContext ctx)
    {
        _ctx = ctx ?? throw new ArgumentNullException(nameof(ctx));
        _evictionCallback = EvictDescriptorSet;
        _ctx.RegisterTextureEviction(_evictionCallback);
    }

    /// <summary>
    /// Defaults ray-query use to what the context reports as supported.
    /// </summary>
    public void Create(RenderPass renderPass)
    {
        Create(renderPass, _ctx.RayQuerySupported);
    }

    public void Create(RenderPass renderPass, bool withRayQuery)
    {
        Create(renderPass, withRayQuery, true);
    }

    internal Pipeline MainPipelineForTests => _pipeline;

    /// <summary>
    /// A null render pass handle is ignored, leaving existing pipelines in place; any other handle
    /// runs a full Create.
    /// </summary>
    public void Recreate(RenderPass renderPass)
    {
        if (renderPass.Handle == 0)
        {
            return;
        }
        Create(renderPass);
    }

    /// <summary>
    /// Reads entries 2 and 3 as width and height; a null or short array is ignored. {0, 0, 1920,
    /// 1080} gives 1920 × 1080, and zero or negative sizes clamp to 1.
    /// </summary>
    internal void NoteViewport(int[] viewport)
    {
        if (viewport == null || viewport.Length < 4)
        {
            return;
        }
        _viewportWidth = Math.Max(1, viewport[2]);
        _viewportHeight = Math.Max(1, viewport[3]);
    }

    /// <summary>
    /// Example: a self-lit bloom slot without interior and with window share 0 is dilated; the same
    /// slot with interior glass or the environment switch set is not.
    /// </summary>
    internal static bool DilatesGlowMesh(bool illumination, bool emitBloom, MeshGlassParams glass)
    {
        return !GlowMeshDilateDisabled && illumination && emitBloom
            && !glass.HasInterior && glass.PackedWindowShare == 0f;
    }

    /// <summary>
    /// Untextured path: passes texture id 0, default image view and sampler, UV offset 0 and tile
    /// 1. DrawInternal takes opacity before doubleSided, unlike this signature.
    /// </summary>
    public void Draw(CommandBuffer cmd, nint vertices, int vertexCount, nint indices, int indexCount,
        ref Matrix4 mvp, ref Matrix4 model, Vector3 lightPos, Vector3 kd, Vector3 lightMultiply,
        bool illumination, bool emitBloom = false, bool wireframe = false, bool doubleSided = false,
        long contentStamp = 0L, float illumStrength = 1f, float opacity = 1f,
        MeshGlassParams glass = default, VkMeshMaterialMaps maps = default, MeshIndexRange range = default)
    {
        DrawInternal(cmd, vertices, vertexCount, indices, indexCount, ref mvp, ref model, lightPos, kd,
            lightMultiply, illumination, 0, default(ImageView), default(Sampler), emitBloom, wireframe,
            opacity, doubleSided, contentStamp, 0f, 0f, illumStrength, 1f, 1f, glass, maps, range);
    }

    public void DrawTextured(CommandBuffer cmd, nint vertices, int vertexCount, nint indices, int indexCount,
        ref Matrix4 mvp, ref Matrix4 model, Vector3 lightPos, Vector3 kd, Vector3 lightMultiply,
        bool illumination, int textureId, ImageView textureView, Sampler textureSampler,
        bool emitBloom = false, bool wireframe = false, float opacity = 1f, bool doubleSided = false,
        long contentStamp = 0L, float uvOffsetX = 0f, float uvOffsetY = 0f, float illumStrength = 1f,
        float uvTileX = 1f, float uvTileY = 1f, MeshGlassParams glass = default,
        VkMeshMaterialMaps maps = default, MeshIndexRange range = default)
    {
        DrawInternal(cmd, vertices, vertexCount, indices, indexCount, ref mvp, ref model, lightPos, kd,
            lightMultiply, illumination, textureId, textureView, textureSampler, emitBloom, wireframe,
            opacity, doubleSided, contentStamp, uvOffsetX, uvOffsetY, illumStrength, uvTileX, uvTileY,
            glass, maps, range);
    }

    /// <summary>
    /// Prefers the no-cull variant for double-sided meshes and the culled variant otherwise,
    /// falling back to the other when the preferred handle is null. Both may be null, and then the
    /// null handle is returned.
    /// </summary>
    private Pipeline TransparentPipelineFor(bool doubleSided)
    {
        if (doubleSided)
        {
            return _transparentPipeline.Handle == 0 ? _transparentCulledPipeline : _transparentPipeline;
        }
        return _transparentCulledPipeline.Handle == 0 ? _transparentPipeline : _transparentCulledPipeline;
    }
}
