/*
 * Builds the GLSL for descriptor set 2 of the mesh fragment shader, which computes reflections on
 * glass slots, and exposes the binding numbers, the 144-byte std140 frame block (one mat4 plus
 * five vec4), specialization constant 0 and the ray-query extensions the host must match. Each
 * public string joins the shared head, one of two trace bodies and the shared tail, so the
 * no-ray-query variant and the ray-query variant expose the same glassTrace signature and globals.
 * In the GLSL, glassReflectionEx sets glassNoReflectGlow and glassNoReflectPixels, lifts the
 * reflected ray above the face, and calls glassSceneColor. glassSceneColor blends the screen-space
 * result, baked probes, glassTracedColor and the environment. glassTracedColor resets the
 * per-pixel candidate budget before calling glassTrace once per cone sample, and afterwards reads
 * glassSoftWeight and glassSoftColor, which glassTrace leaves behind.
 */
namespace ValdeZa.Vulkan.VkBackend;

/// <summary>
/// Отражения стекла: набор дескрипторов №2 фрагментного шейдера мешей. Всю оптику решает шейдер самого
/// слота-«стекла», а здесь — только общий GLSL: сфера окружения, матовость отражений, запечённые пробы,
/// отражение по кадру и трассировка отражений (заглушка или ray query).
/// </summary>
internal static class VkGlassReflectionGlsl
{
    /// <summary>Номер набора дескриптора.</summary>
    public const uint DescriptorSetIndex = 2;

    /// <summary>Размер блока кадра (std140, 9 × vec4: матрица + 5 векторов).</summary>
    public const int FrameBlockSize = 144;

    /// <summary>Номер константы специализации LS_SC_REFLECTION_TRACE.</summary>
    internal const uint ReflectionTraceConstantId = 0;

    /// <summary>Расширения GLSL, без которых не собирается вариант с ray query.</summary>
    public const string RayQueryExtensions =
        "#extension GL_EXT_ray_query : require\r\n" +
        "#extension GL_EXT_buffer_reference : require\r\n" +
        "#extension GL_EXT_buffer_reference_uvec2 : require\r\n" +
        "#extension GL_EXT_scalar_block_layout : require\r\n" +
        "#extension GL_EXT_nonuniform_qualifier : require\r\n";

    /// <summary>Привязка TLAS сцены.</summary>
    public const uint TlasBinding = 7;

    /// <summary>Привязка записей экземпляров TLAS.</summary>
    public const uint RecordsBinding = 8;

    /// <summary>Привязка bindless-таблицы диффузных карт слотов.</summary>
    public const uint TexturesBinding = 9;

    /// <summary>Привязка DMX-текстуры приборов.</summary>
    public const uint FixtureTextureBinding = 10;

    /// <summary>Начало объявлений GLSL, общее для обоих вариантов.</summary>
    private const string DeclarationsHead = @"
// ── Отражения стекла (набор 2, см. VkGlassReflectionGlsl) ──
layout(std140, set = 2, binding = 0) uniform GlassReflectionFrame
{
    mat4 envRotationInv;    // мировое направление -> локаль сферы окружения
    vec4 envParams;         // x = карта окружения есть, y = её яркость, z = шумодав «четвёрки»
                            //     2×2 живого кадра, w — резерв
    vec4 fallback;          // rgb = плоский цвет фона сцены, когда сферы нет
    vec4 camera;            // xyz = положение камеры ТЕКУЩЕГО кадра, w = радиус ореола
                            //       отражённых приборов, единицы сцены;
                            //       0 — прибор отражается резким кубиком
    vec4 blurParams;        // x = ширина мип-цепочки окружения в текселях,
                            // y = её последний уровень, z = цепочка собрана
                            //     (0 — матовость окружения нечем считать, берём резкую
                            //     выборку), w = кадры копятся: конус
                            //     матовости предметов — не больше GLASS_TRACE_ACCUM_SAMPLES
                            //     лучей с узором по кадру; 2 — живой кадр без
                            //     накопления: тот же потолок, узор
                            //     неподвижный
    vec4 rayTrace;         // x = точку отражения искать аппаратной трассировкой (TLAS
                            //     кадра собран и трассировка включена), y = угловой размер
                            //     пикселя кадра (мировая величина пикселя на единичном
                            //     расстоянии — под уровень детализации карты в точке
                            //     отражения), z = выборок конуса матовости предметов при
                            //     полной матовости (настройка машины, 0 — умолчание),
                            //     w = отражать свечение приборов: стекло, в
                            //     отражении которого прибор, пишет в альфу кадра метку
                            //     свечения приборов
} glassFrame;

layout(set = 2, binding = 1) uniform sampler2D glassEnvMap;

// Мип-цепочка карты окружения: та же равнопромежуточная развёртка, только помельче и с
// уровнями. Матовость читает из неё один тексель нужного уровня.
layout(set = 2, binding = 2) uniform sampler2D glassEnvBlur;

const float GLASS_PI = 3.14159265359;

// Угловой радиус конуса размытия при матовости 1 (радианы). Число то же, каким задавался
// радиус кольца выборок до мипов, — иначе одна и та же матовость до и после правки
// означала бы разное.
const float GLASS_ROUGHNESS_CONE = 0.55;

// Равнопромежуточная (equirect) развёртка сферы окружения — ТА ЖЕ, по которой
// натянута текстура на саму сферу фона (Environment_Sphere.obj): u берётся от
// atan2(y, x) со сдвигом на четверть оборота, строка — от asin(z). Разъедься она с
// раскладкой сферы, и отражение показывало бы не тот кусок неба, что виден на фоне.
vec2 glassEnvUv(vec3 d)
{
    float u = atan(d.y, d.x) * (0.5 / GLASS_PI) - 0.25;
    float v = 0.5 - asin(clamp(d.z, -1.0, 1.0)) / GLASS_PI;
    return vec2(u, v);
}

// Уровень мип-цепочки под конус размытия. Тексель равнопромежуточной карты шириной W на
// уровне L накрывает по экватору 2*PI*2^L/W радиан — отсюда и уровень, на котором тексель
// ровно с конус.
float glassEnvLod(float roughness)
{
    float w = max(glassFrame.blurParams.x, 1.0);
    float cone = max(roughness, 0.0) * GLASS_ROUGHNESS_CONE;
    return log2(max(1.0, cone * w / (2.0 * GLASS_PI)));
}

// Одна выборка резкой карты плюс одна — её мип-цепочки; матовость решает, какой из них
// больше. Нулевая матовость обязана давать РОВНО прежнюю картинку, поэтому при lod = 0
// берётся резкая карта во всё её разрешение: цепочка мельче (см. VkSceneReflection).
vec3 glassEnvColor(vec3 R, float roughness)
{
    if (glassFrame.envParams.x < 0.5)
        return glassFrame.fallback.rgb;

    vec3 dir = normalize(mat3(glassFrame.envRotationInv) * R);
    vec2 uv = glassEnvUv(dir);
    vec3 sharp = textureLod(glassEnvMap, uv, 0.0).rgb;

    if (roughness > 0.001 && glassFrame.blurParams.z > 0.5)
    {
        float lod = glassEnvLod(roughness);
        vec3 blurred = textureLod(glassEnvBlur, uv, min(lod, glassFrame.blurParams.y)).rgb;
        sharp = mix(sharp, blurred, clamp(lod, 0.0, 1.0));
    }

    return sharp * glassFrame.envParams.y;
}

// ── Запечённые пробы отражений (ReflectionProbeRules — правят ПАРОЙ) ──
// Привязка 3 — грани всех проб массивом слоёв (слой = проба * 6 + грань, мип-цепочка), привязка 4 — записи:
// заголовок (число, сторона грани, последний уровень, доля края) и по 4 vec4 на пробу (центр + форма 0/1,
// ось X + полуразмер, ось Y + …, ось Z + …). Проб нет — заглушка с нулём в заголовке, выборок нет вовсе.
layout(set = 2, binding = 3) uniform sampler2DArray glassBakedFaces;
layout(std430, set = 2, binding = 4) readonly buffer GlassBakedRecords { vec4 header; vec4 items[]; } glassBaked;

const float GLASS_BAKED_FADE = 0.1;

// Вес пробы в точке (ReflectionProbeRules.Weight): 1 внутри, к стенке гаснет на доле GLASS_BAKED_FADE.
float glassBakedWeight(int i, vec3 P, out vec3 o, out vec3 h)
{
    vec4 a = glassBaked.items[i * 4];
    vec4 bx = glassBaked.items[i * 4 + 1];
    vec4 by = glassBaked.items[i * 4 + 2];
    vec4 bz = glassBaked.items[i * 4 + 3];
    vec3 d = P - a.xyz;
    o = vec3(dot(d, bx.xyz), dot(d, by.xyz), dot(d, bz.xyz));
    h = max(vec3(bx.w, by.w, bz.w), vec3(1.0e-3));
    vec3 q = o / h;
    float m = a.w > 0.5 ? length(q) : max(max(abs(q.x), abs(q.y)), abs(q.z));
    return 1.0 - smoothstep(1.0 - GLASS_BAKED_FADE, 1.0, m);
}

float glassBakedExit(float o, float r, float h)
{
    if (abs(r) < 1.0e-20) return 3.0e38;
    return ((r > 0.0 ? h : -h) - o) / r;
}

// Параллакс (ReflectionProbeRules.ParallaxDirection): луч доводится до стенки объёма, проба читается направлением
// от своего центра на эту точку.
vec3 glassBakedDir(int i, vec3 o, vec3 h, vec3 R)
{
    vec4 a = glassBaked.items[i * 4];
    vec3 ax = glassBaked.items[i * 4 + 1].xyz;
    vec3 ay = glassBaked.items[i * 4 + 2].xyz;
    vec3 az = glassBaked.items[i * 4 + 3].xyz;
    vec3 rl = vec3(dot(R, ax), dot(R, ay), dot(R, az));
    float t;
    if (a.w > 0.5)
    {
        vec3 on = o / h;
        vec3 rn = rl / h;
        float qa = dot(rn, rn);
        float qb = dot(on, rn);
        float qc = dot(on, on) - 1.0;
        float disc = qb * qb - qa * qc;
        if (!(qa > 1.0e-30) || disc < 0.0 || qc > 0.0) return R;
        t = (-qb + sqrt(disc)) / qa;
    }
    else
    {
        t = min(glassBakedExit(o.x, rl.x, h.x), min(glassBakedExit(o.y, rl.y, h.y), glassBakedExit(o.z, rl.z, h.z)));
        if (!(t < 1.0e38)) return R;
    }
    vec3 hit = o + rl * t;
    vec3 w = hit.x * ax + hit.y * ay + hit.z * az;
    return dot(w, w) > 1.0e-20 ? normalize(w) : R;
}

// Грань и координаты текстуры направления (ReflectionProbeRules.FaceOf): таблицы Forward / Right / Up.
vec3 glassBakedFaceUv(vec3 d)
{
    vec3 a = abs(d);
    float face;
    vec2 uv;
    if (a.x >= a.y && a.x >= a.z)
    {
        float m = max(a.x, 1.0e-20);
        face = d.x >= 0.0 ? 0.0 : 1.0;
        uv = d.x >= 0.0 ? vec2(d.y, d.z) : vec2(-d.y, d.z);
        uv /= m;
    }
    else if (a.y >= a.z)
    {
        float m = max(a.y, 1.0e-20);
        face = d.y >= 0.0 ? 2.0 : 3.0;
        uv = d.y >= 0.0 ? vec2(-d.x, d.z) : vec2(d.x, d.z);
        uv /= m;
    }
    else
    {
        float m = max(a.z, 1.0e-20);
        face = d.z >= 0.0 ? 4.0 : 5.0;
        uv = d.z >= 0.0 ? vec2(d.x, d.y) : vec2(d.x, -d.y);
        uv /= m;
    }
    return vec3(uv * 0.5 + 0.5, face);
}

// Отражение из запечённой пробы: лучшая проба, в чей объём попала точка стекла (наибольший вес, при
// равном — меньший объём), её грань по направлению с параллаксом, матовость предметов — уровнем цепочки.
// color.rgb — с «Яркостью приборов» по доле приборов, color.a — доля приборов. Возвращает вес пробы 0…1.
float glassBakedProbe(vec3 P, vec3 R, float roughness, float fixtureBoost, out vec4 color)
{
    color = vec4(0.0);
    int count = int(glassBaked.header.x + 0.5);
    if (count <= 0) return 0.0;
    float bestW = 0.0;
    float bestVol = 3.0e38;
    int best = -1;
    vec3 bestO = vec3(0.0);
    vec3 bestH = vec3(1.0);
    for (int i = 0; i < count; i++)
    {
        vec3 o;
        vec3 h;
        float w = glassBakedWeight(i, P, o, h);
        if (w <= 0.0) continue;
        float vol = h.x * h.y * h.z;
        if (w > bestW + 1.0e-4 || (abs(w - bestW) <= 1.0e-4 && vol < bestVol))
        {
            bestW = w;
            bestVol = vol;
            best = i;
            bestO = o;
            bestH = h;
        }
    }
    if (best < 0) return 0.0;
    vec3 dir = glassBakedDir(best, bestO, bestH, R);
    vec3 fuv = glassBakedFaceUv(dir);
    float side = max(glassBaked.header.y, 1.0);
    float lod = log2(max(tan(clamp(roughness, 0.0, 1.0) * GLASS_ROUGHNESS_CONE) * side, 1.0));
    lod = min(lod, glassBaked.header.z);
    vec4 c = textureLod(glassBakedFaces, vec3(fuv.xy, float(best) * 6.0 + fuv.z), lod);
    float share = clamp(c.a, 0.0, 1.0);
    color = vec4(c.rgb * mix(1.0, fixtureBoost, share), share);
    return bestW;
}

// Ореол прибора, найденный лучом последнего glassTrace: вес 0…1 и цвет
// прибора. Ставит glassTrace (у заглушки он всегда нулевой), только когда ореол лежит
// ПЕРЕД тем, во что луч попал, или луч ушёл в небо; смешивает glassTracedColor.
float glassSoftWeight = 0.0;
vec3 glassSoftColor = vec3(0.0);

// Доля бюджета кандидатов на ОДИН луч конуса: общий бюджет пикселя делится
// между выборками поровну. Пока первые выборки забирали по GLASS_RT_RAY_CANDIDATES, а
// последним не доставалось ничего, на плотном фасаде с раздутыми под ореол коробками одни
// лучи пикселя видели приборы, другие — пустое небо, и размытие рассыпалось в зерно.
int glassRtRayShare = 1 << 30;

// Слот не отражает кубики пикселей (бит 19 флагов стекла — галочка «Отражать пиксели» снята):
// луч отражения идёт маской без экземпляра коробок пикселей (VkSceneRayTracing.MaskFixturePixels). Ставит
// glassReflectionEx вместе с glassNoReflectGlow.
bool glassNoReflectPixels = false;

// Геометрическая нормаль ГРАНИ под пикселем — cross(dFdx(P), dFdy(P)), без нормировки и знака.
// Ставит шейдер мешей на общем потоке управления (производные законны только там); ноль — не задана, и луч
// держится одной вершинной нормалью, как раньше.
vec3 glassGeomN = vec3(0.0);

// Нормаль ГЛАДИ под картой нормалей — вершинная, без рельефа карты; ноль — карты нет. Рябь воды
// наклоняет нормаль к камере, и Френель по ней проваливался: под скользящим взглядом половина ряби переставала
// отражать и читалась матовыми пятнами. Доля отражения берётся по более скользящему из двух углов — карта
// поворачивает отражение, но не делает гладь матовее, чем она есть без карты.
vec3 glassFresnelN = vec3(0.0);

// Наименьший подъём луча отражения над плоскостью ГРАНИ (косинус, ~1,1°).
const float GLASS_GEOM_MIN_ABOVE = 0.02;

// Вершинная нормаль сглажена, и у узлов сетки (угол фасада, излом листа, вывернутая заплата «Замкнуть модель»)
// она отходит от плоскости своего треугольника. Отражение по ней уходило ПОД грань — внутрь фасада, сквозь
// щели стыков, к приборам за стеклом и на другой стороне здания; попадание метилось «Отражать свечение», и в
// узлах швов вспыхивали звёздочки-блики. Направление, легшее ниже грани, приподнимается над
// ней; над гранью — не меняется (прежняя картинка байт в байт). V — к камере: грань ориентируется по ней.
vec3 glassLiftAboveFace(vec3 dir, vec3 V)
{
    float gl = length(glassGeomN);
    if (gl < 1.0e-20) return dir;
    vec3 Ng = glassGeomN / gl;
    if (dot(Ng, V) < 0.0) Ng = -Ng;
    float above = dot(dir, Ng);
    if (above >= GLASS_GEOM_MIN_ABOVE) return dir;
    return normalize(dir + Ng * (GLASS_GEOM_MIN_ABOVE - above));
}

// Отступ начала луча — вдоль нормали ГРАНИ, когда она задана: вершинная у узла смотрит вбок, и
// отступ по ней прижимал начало к соседней грани. V — к камере.
vec3 glassTraceOffsetN(vec3 Nf, vec3 V)
{
    float gl = length(glassGeomN);
    if (gl < 1.0e-20) return Nf;
    vec3 Ng = glassGeomN / gl;
    return dot(Ng, V) < 0.0 ? -Ng : Ng;
}
";

    /// <summary>Объявления для конвейера без ray query: трассировка отражений там всегда промахивается.</summary>
    public static readonly string FragmentDeclarations = DeclarationsHead + TraceStub + DeclarationsTail;

    /// <summary>
    /// Трассировка: ray query — нужен <c>VK_KHR_ray_query</c>.
    /// </summary>
    public static readonly string FragmentDeclarationsRayQuery = DeclarationsHead + TraceRayQuery + DeclarationsTail;

    /// <summary>
    /// glassTrace body for the no-ray-query variant, spliced between the head and the tail. It
    /// always returns false with hit zeroed and never writes glassSoftWeight, so that value stays
    /// at its initial 0 and the tail's halo blend never runs. glassTracedColor still returns true,
    /// with every sample falling back to the environment colour along the mirror direction. This
    /// variant still declares GLASS_RT_PIXEL_CANDIDATES and glassRtBudget, because the tail assigns
    /// both. It declares nothing for bindings 7 to 10 and needs none of RayQueryExtensions.
    /// </summary>
    private const string TraceStub = @"
// ── Трассировка: заглушка ──
// На этом устройстве ray query нет (или конвейер собран без него): луч ничего не находит,
// и стекло отражает по кадру. Сигнатура та же, что у настоящей — см.
// VkGlassReflectionGlsl.FragmentDeclarationsRayQuery. Бюджет кандидатов тоже тот же (его
// ставит общий glassTracedColor), только тратить его здесь нечем.
const int GLASS_RT_PIXEL_CANDIDATES = 192;
int glassRtBudget = GLASS_RT_PIXEL_CANDIDATES;
bool glassTrace(vec3 P, vec3 Nf, vec3 R, float tMax, float pixelAngle, float roughness, out vec4 hit)
{
    hit = vec4(0.0);
    return false;
}

";

    /// <summary>
    /// glassTrace body for the ray-query variant. The ray starts 0.5 units off the face, and
    /// candidate fixture AABBs are tested in the shader. Each ray's budget is min(glassRtBudget,
    /// 48, glassRtRayShare); with 16 samples the share is max(192/16, 8) = 12, so 12 candidates per
    /// ray. Boxes not on the pixel instance are offset by the pixel count. The nearest cube hit is
    /// committed and returns DMX colour with alpha 1. Halos that miss a cube accumulate coverage as
    /// 1-(1-c)(1-w), so two halos of 0.5 give 0.75. A triangle hit is shaded, returning alpha 0.6
    /// when emissive and 0 when lit.
    /// </summary>
    private const string TraceRayQuery = @"
// ── Трассировка: ray query ──
// TLAS всей статичной геометрии сцены и записи её экземпляров — см. VkSceneRayTracing.
// Луч из точки стекла вдоль отражения находит ТОЧНУЮ точку отражения, и её цвет считается
// ЗДЕСЬ ЖЕ, по лучу: материал слота с его картой по UV треугольника, вершинная нормаль и то
// же освещение, что у меша в кадре (фон 0,15, лампа камеры, свет от приборов).
layout(set = 2, binding = 7) uniform accelerationStructureEXT glassTlas;

struct GlassRtRecord
{
    vec4 kdEmissive;        // rgb = цвет слота (с яркостью текстуры), w = сила свечения
    uvec2 vertexAddr;       // адрес вершин (раскладка ObjVertex: uv, нормаль, позиция — 8 float)
    uvec2 indexAddr;        // адрес индексов (uint32, по три на треугольник)
    uvec4 flags;            // x: бит 0 — самосветящийся, бит 1 — нарисован текстурой; y — ячейка карты; z — зерно окон
    vec4 uvXform;           // xy = прокрутка текстуры, zw = множитель координат (обратный масштабу)
};
// Запись 0 — заголовок кубиков приборов: vertexAddr — адрес их инстансов, flags.x — число.
layout(std430, set = 2, binding = 8) readonly buffer GlassRtRecords { GlassRtRecord items[]; } glassRt;

// Bindless-таблица диффузных карт слотов (частично заполненный массив, номер — из записи).
layout(set = 2, binding = 9) uniform sampler2D glassRtTextures[];

// DMX-текстура: цвет кубика прибора — тот же тексель, что у кубика в кадре.
layout(set = 2, binding = 10) uniform sampler2D glassRtFixtureTex;

layout(buffer_reference, scalar, buffer_reference_align = 4) readonly buffer GlassRtVerts { float v[]; };
layout(buffer_reference, scalar, buffer_reference_align = 4) readonly buffer GlassRtIndices { uint i[]; };
// Инстанс кубика прибора — шесть vec4: позиция, размер, uv, три столбца поворота
// (раскладка VkLightMeshInstancedPipeline.LightInstance, 96 байт).
layout(buffer_reference, std430, buffer_reference_align = 16) readonly buffer GlassRtFixtures { vec4 f[]; };

// Пользовательский индекс экземпляра TLAS с коробками приборов (VkSceneRayTracing.FixtureCustomIndex).
const uint GLASS_RT_FIXTURES = 0xFFFFFFu;
// Экземпляр коробок пикселей (VkSceneRayTracing.FixturePixelCustomIndex): пиксели лежат в начале
// инстансов, их коробки — свой BLAS и своя маска. Номер инстанса коробки ПРОЧИХ приборов — примитив плюс число
// пикселей (flags.y заголовка), у пикселей — сам примитив.
const uint GLASS_RT_FIXTURE_PIXELS = 0xFFFFFEu;
const uint GLASS_RT_MASK_FIXTURE_PIXELS = 0x10u;

// Отступ начала луча от стекла вдоль его нормали (единицы сцены, 1 = миллиметр): без него
// луч первым делом упирается в тот же треугольник, из которого вышел.
const float GLASS_TRACE_BIAS = 0.5;

// Бюджет кандидатов-коробок приборов. Кубики лежат в TLAS коробками, и
// каждую, которую задел луч, разбирает шейдер. На фасаде в полтора миллиона приборов
// кубики сидят вплотную к стеклу и налезают друг на друга: луч, отражённый вскользь, идёт
// сквозь тысячи коробок, а выборок на пиксель до шестидесяти четырёх — кадр стоил минуты,
// GPU переставал отвечать, и вместе с ним вставал рабочий стол Windows (даже после
// закрытия программы: очередь дорабатывала поставленные кадры). Бюджет общий на ПИКСЕЛЬ
// (glassRtBudget, ставит glassTracedColor), и у одного луча — не больше
// GLASS_RT_RAY_CANDIDATES. Кончился — обход луча обрывается с ближним из найденного:
// неточное отражение у кромки лучше зависшего GPU.
const int GLASS_RT_RAY_CANDIDATES = 48;
const int GLASS_RT_PIXEL_CANDIDATES = 192;
int glassRtBudget = GLASS_RT_PIXEL_CANDIDATES;

// Пересечение луча с ОРИЕНТИРОВАННЫМ кубиком прибора номер i: луч переводится в локаль
// кубика (обратный поворот инстанса), дальше обычный тест по трём парам плоскостей.
// Плоский пиксель (нулевая толщина) получает толщину в полмиллиметра — тем же числом
// раздуты и его AABB на стороне ЦП.
bool glassFixtureHit(GlassRtFixtures fx, uint i, vec3 o, vec3 d, out float tHit)
{
    tHit = 0.0;
    vec3 c = fx.f[i * 6u + 0u].xyz;
    vec3 h = max(abs(fx.f[i * 6u + 1u].xyz) * 0.5, vec3(0.05));
    mat3 rot = mat3(fx.f[i * 6u + 3u].xyz, fx.f[i * 6u + 4u].xyz, fx.f[i * 6u + 5u].xyz);
    mat3 inv = inverse(rot);
    vec3 ol = inv * (o - c);
    vec3 dl = inv * d;
    // Нулевую составляющую уводим на ничтожную величину: деление на ноль и 0·inf дали бы NaN.
    dl = vec3(
        abs(dl.x) < 1e-6 ? (dl.x < 0.0 ? -1e-6 : 1e-6) : dl.x,
        abs(dl.y) < 1e-6 ? (dl.y < 0.0 ? -1e-6 : 1e-6) : dl.y,
        abs(dl.z) < 1e-6 ? (dl.z < 0.0 ? -1e-6 : 1e-6) : dl.z);
    vec3 t0 = (-h - ol) / dl;
    vec3 t1 = ( h - ol) / dl;
    vec3 tn = min(t0, t1);
    vec3 tf = max(t0, t1);
    float tNear = max(max(tn.x, tn.y), tn.z);
    float tFar  = min(min(tf.x, tf.y), tf.z);
    if (tFar < max(tNear, 0.0)) return false;
    tHit = tNear > 0.0 ? tNear : tFar;
    return true;
}

// Ореол прибора в отражении. Кубик пикселя мельче пикселя кадра, и луч
// отражения то попадает в него, то нет — отражение рассыпается в редкие точки. Луч,
// прошедший РЯДОМ с кубиком, получает от него вес по Гауссу от расстояния до кубика:
// exp(-3·(d/r)²), у края радиуса — 5 %. Расстояние меряется от точки луча, ближайшей к
// центру кубика (кубики мелкие, этого довольно), до самого кубика в его локали. Коробки в
// TLAS раздуты на тот же радиус (VkSceneRayTracing.FixtureBlurMargin): точка не дальше r
// от кубика лежит внутри раздутой коробки, и кандидат луч получит. Нового прохода нет —
// работа та же проверка кандидата, только с весом вместо «да/нет».
bool glassFixtureSoft(GlassRtFixtures fx, uint i, vec3 o, vec3 d, float radius, out float tHit, out float weight)
{
    tHit = 0.0;
    weight = 0.0;
    vec3 c = fx.f[i * 6u + 0u].xyz;
    vec3 h = max(abs(fx.f[i * 6u + 1u].xyz) * 0.5, vec3(0.05));
    float tc = dot(c - o, d);
    if (tc <= 0.0) return false;
    mat3 rot = mat3(fx.f[i * 6u + 3u].xyz, fx.f[i * 6u + 4u].xyz, fx.f[i * 6u + 5u].xyz);
    vec3 q = inverse(rot) * (o + d * tc - c);
    float dist = length(max(abs(q) - h, vec3(0.0)));
    if (dist >= radius) return false;
    float x = dist / radius;
    weight = exp(-3.0 * x * x);
    tHit = tc;
    return true;
}

// Цвет кубика прибора: DMX-текстура по UV инстанса, тем же texelFetch, что во фрагментном
// шейдере светомеша. Альфа 1 — «это прибор»: его множит «Яркость приборов».
vec4 glassFixtureColor(GlassRtFixtures fx, uint i)
{
    vec2 uv = fx.f[i * 6u + 2u].xy;
    ivec2 sz = textureSize(glassRtFixtureTex, 0);
    // За краем поля прибор тёмный, а не цвета края.
    ivec2 px = ivec2(floor(uv * vec2(sz) - 0.49609375));
    bool onField = px.x >= 0 && px.y >= 0 && px.x < sz.x && px.y < sz.y;
    return vec4(onField ? texelFetch(glassRtFixtureTex, px, 0).rgb : vec3(0.0), 1.0);
}

// Точка отражения и её цвет — одним лучом. P, Nf, R — точка стекла, её нормаль к камере и
// луч отражения; tMax — дальность; pixelAngle — угловой размер пикселя кадра (под уровень
// детализации карты); roughness — матовость предметов (доразмывает карту).
// hit.rgb — цвет, hit.a — «это прибор или светящийся слот» (маска свечения, как у кадра).
// Читает push-константы конвейера мешей (pc.lightPos, pc.lightMultiply, pc.extra.w) и
// fixtureLighting из набора 1 — этот GLSL живёт ТОЛЬКО во фрагментном шейдере мешей.
//
// Константа специализации 0: вариант конвейера мешей БЕЗ трассировки отражений —
// кадру, где ни стекло «Сцена», ни добор отражений слота луча не просят. Драйвер выбрасывает обе
// копии луча со светом в точке попадания, и вариант собирается вдвое быстрее. Тени, AO и отскок
// лучами — как в полном. Без специализации (проход отложенного света) — true, как раньше.
layout(constant_id = 0) const bool LS_SC_REFLECTION_TRACE = true;
bool glassTrace(vec3 P, vec3 Nf, vec3 R, float tMax, float pixelAngle, float roughness, out vec4 hit)
{
    hit = vec4(0.0);
    glassSoftWeight = 0.0;
    if (!LS_SC_REFLECTION_TRACE) return false;
    // Вспомогательный пиксель «четвёрки» луч не пускает — его цвет выбрасывается.
    if (gl_HelperInvocation) return false;

    vec3 origin = P + glassTraceOffsetN(Nf, glassFrame.camera.xyz - P) * GLASS_TRACE_BIAS;
    float softRadius = glassFrame.camera.w;
    float softW = 0.0;
    float softT = 0.0;
    float softCover = 0.0;
    vec3 softSum = vec3(0.0);
    float softSumW = 0.0;
    GlassRtRecord fxRec = glassRt.items[0];
    GlassRtFixtures fx = GlassRtFixtures(fxRec.vertexAddr);
    bool haveFixtures = fxRec.flags.x > 0u;

    rayQueryEXT q;
    uint rayMask = glassNoReflectPixels ? (0xFFu & ~GLASS_RT_MASK_FIXTURE_PIXELS) : 0xFFu;
    uint pixelCount = fxRec.flags.y;
    rayQueryInitializeEXT(q, glassTlas, gl_RayFlagsOpaqueEXT, rayMask, origin, 0.0, R, tMax);
    float best = tMax;
    int rayBudget = min(glassRtBudget, GLASS_RT_RAY_CANDIDATES);
    rayBudget = min(rayBudget, glassRtRayShare);
    while (rayQueryProceedEXT(q))
    {
        // Треугольники сцены объявлены непрозрачными и подтверждаются сами; коробки приборов
        // — кандидаты, пересечение с кубиком считаем мы и подтверждаем ближайшее.
        if (rayQueryGetIntersectionTypeEXT(q, false) == gl_RayQueryCandidateIntersectionAABBEXT)
        {
            if (!haveFixtures) continue;
            if (rayBudget <= 0)
            {
                rayQueryTerminateEXT(q);
                break;
            }
            rayBudget--;
            glassRtBudget--;
            uint i = uint(rayQueryGetIntersectionPrimitiveIndexEXT(q, false));
            if (uint(rayQueryGetIntersectionInstanceCustomIndexEXT(q, false)) != GLASS_RT_FIXTURE_PIXELS) i += pixelCount;
            float t;
            if (glassFixtureHit(fx, i, origin, R, t) && t > 0.0 && t < best)
            {
                best = t;
                rayQueryGenerateIntersectionEXT(q, t);
            }
            else if (softRadius > 0.0)
            {
                // Мимо кубика — может быть, в его ореоле. Сильнейший ореол побеждает, при
                // равном — ближний; закрыт ли он геометрией, решается после обхода.
                // Ореолы соседних приборов СКЛАДЫВАЮТСЯ: луч среди плотного
                // ряда получает вклад от всех, а не от одного сильнейшего — иначе ореол
                // перескакивал с прибора на прибор от луча к лучу и шёл зерном.
                float w;
                if (glassFixtureSoft(fx, i, origin, R, softRadius, t, w) && t < best)
                {
                    softCover = 1.0 - (1.0 - softCover) * (1.0 - w);
                    softSum += glassFixtureColor(fx, i).rgb * w;
                    softSumW += w;
                    if (softW == 0.0 || t < softT) softT = t;
                    softW = max(softW, w);
                }
            }
        }
    }

    uint type = rayQueryGetIntersectionTypeEXT(q, true);
    if (type == gl_RayQueryCommittedIntersectionGeneratedEXT)
    {
        uint i = uint(rayQueryGetIntersectionPrimitiveIndexEXT(q, true));
        if (uint(rayQueryGetIntersectionInstanceCustomIndexEXT(q, true)) != GLASS_RT_FIXTURE_PIXELS) i += pixelCount;
        hit = glassFixtureColor(fx, i);
        return true;
    }
    float tCommitted = type == gl_RayQueryCommittedIntersectionTriangleEXT
        ? rayQueryGetIntersectionTEXT(q, true) : tMax;
    if (softW > 0.0 && softT < tCommitted)
    {
        glassSoftWeight = softCover;
        glassSoftColor = softSum / max(softSumW, 1e-6);
    }
    if (type != gl_RayQueryCommittedIntersectionTriangleEXT)
        return false;

    float t = tCommitted;
    int rec = rayQueryGetIntersectionInstanceCustomIndexEXT(q, true);
    int prim = rayQueryGetIntersectionPrimitiveIndexEXT(q, true);
    vec2 bary = rayQueryGetIntersectionBarycentricsEXT(q, true);
    mat4x3 o2w = rayQueryGetIntersectionObjectToWorldEXT(q, true);
    mat4x3 w2o = rayQueryGetIntersectionWorldToObjectEXT(q, true);
    vec3 hitPos = origin + R * t;

    GlassRtRecord r = glassRt.items[rec];
    GlassRtIndices idx = GlassRtIndices(r.indexAddr);
    GlassRtVerts verts = GlassRtVerts(r.vertexAddr);
    uint i0 = idx.i[prim * 3 + 0];
    uint i1 = idx.i[prim * 3 + 1];
    uint i2 = idx.i[prim * 3 + 2];
    vec2 uv0 = vec2(verts.v[i0 * 8u + 0u], verts.v[i0 * 8u + 1u]);
    vec2 uv1 = vec2(verts.v[i1 * 8u + 0u], verts.v[i1 * 8u + 1u]);
    vec2 uv2 = vec2(verts.v[i2 * 8u + 0u], verts.v[i2 * 8u + 1u]);
    vec3 n0 = vec3(verts.v[i0 * 8u + 2u], verts.v[i0 * 8u + 3u], verts.v[i0 * 8u + 4u]);
    vec3 n1 = vec3(verts.v[i1 * 8u + 2u], verts.v[i1 * 8u + 3u], verts.v[i1 * 8u + 4u]);
    vec3 n2 = vec3(verts.v[i2 * 8u + 2u], verts.v[i2 * 8u + 3u], verts.v[i2 * 8u + 4u]);
    vec3 p0 = vec3(verts.v[i0 * 8u + 5u], verts.v[i0 * 8u + 6u], verts.v[i0 * 8u + 7u]);
    vec3 p1 = vec3(verts.v[i1 * 8u + 5u], verts.v[i1 * 8u + 6u], verts.v[i1 * 8u + 7u]);
    vec3 p2 = vec3(verts.v[i2 * 8u + 5u], verts.v[i2 * 8u + 6u], verts.v[i2 * 8u + 7u]);
    vec3 w0 = o2w * vec4(p0, 1.0);
    vec3 w1 = o2w * vec4(p1, 1.0);
    vec3 w2 = o2w * vec4(p2, 1.0);
    float b0 = 1.0 - bary.x - bary.y;

    // Нормаль — ВЕРШИННАЯ, интерполированная по барицентрикам, в мир обратной
    // транспонированной (transpose(mat3(worldToObject)) — как mat3(Model) у меша в кадре,
    // только верно и для растянутого экземпляра). Вырожденная — геометрическая по плоскости.
    vec3 gn = cross(w1 - w0, w2 - w0);
    float gl = length(gn);
    gn = gl > 1e-12 ? gn / gl : -R;
    vec3 n = transpose(mat3(w2o)) * (n0 * b0 + n1 * bary.x + n2 * bary.y);
    float nl = length(n);
    n = nl > 1e-6 ? n / nl : gn;
    // Обе смотрят НАВСТРЕЧУ лучу: у стекла отсечения нет, и луч бьёт грани с любой стороны.
    if (dot(gn, R) > 0.0) gn = -gn;
    if (dot(n, gn) < 0.0) n = -n;

    vec3 kd = r.kdEmissive.rgb;
    uint f = r.flags.x;
    float texAlpha = 1.0;
    vec2 texCoord = vec2(0.0);
    if ((f & 2u) != 0u)
    {
        uint slot = r.flags.y;
        if (slot == 0u)
        {
            // Карта в таблицу не попала — средний серый вместо неё.
            kd *= 0.5;
        }
        else
        {
            vec2 uv = uv0 * b0 + uv1 * bary.x + uv2 * bary.y;
            // Та же арифметика, что у вершинного шейдера меша: Y карты перевёрнут, множитель
            // масштаба, потом прокрутка.
            vec2 tc = vec2(uv.x, -uv.y) * r.uvXform.zw + r.uvXform.xy;

            // Уровень детализации — по следу на треугольнике: пиксель на расстоянии
            // (камера→стекло→точка) плюс след КОНУСА матовости на расстоянии попадания
            // накрывают столько текселей, сколько даёт отношение площадей треугольника в UV
            // и в мире. Производных у луча нет, а без уровня далёкая карта рябила бы.
            float dist = length(glassFrame.camera.xyz - P) + t;
            float px = pixelAngle * dist + 2.0 * t * tan(clamp(roughness, 0.0, 1.0) * GLASS_ROUGHNESS_CONE);
            float worldArea = 0.5 * gl;
            vec2 e1 = (uv1 - uv0) * r.uvXform.zw;
            vec2 e2 = (uv2 - uv0) * r.uvXform.zw;
            float uvArea = 0.5 * abs(e1.x * e2.y - e2.x * e1.y);
            vec2 texSize = vec2(textureSize(glassRtTextures[nonuniformEXT(slot)], 0));
            float texels2 = px * px * (uvArea / max(worldArea, 1e-12)) * texSize.x * texSize.y;
            float lod = 0.5 * log2(max(texels2, 1.0));
            vec4 tx = textureLod(glassRtTextures[nonuniformEXT(slot)], tc, lod);
            kd *= tx.rgb;
            texAlpha = tx.a;
            texCoord = tc;
        }
    }

    // Самосветящийся слот — цвет как есть, с меткой свечения объектов (как у него в кадре).
    if ((f & 1u) != 0u)
    {
        hit = vec4(kd * r.kdEmissive.w, 0.6);
        return true;
    }

    // Горящее окно фасада «Местности» — в отражении тоже горит: бит 3,
    // доля, сила и цвет упакованы в старшие байты флагов (RayTracedWindowGlow).
    if ((f & 8u) != 0u)
    {
        float share = float((f >> 8) & 255u) / 255.0;
        // Та же клетка и то же зерно, что в кадре.
        vec2 cell = lsWindowCell(texCoord);
        float seed = float(r.flags.z);
        if (texAlpha < 0.985 && lsWindowHash(cell, seed) < share)
        {
            float glowPower = float((f >> 16) & 255u) / 63.75;
            float warmth = float((f >> 24) & 255u) / 255.0;
            vec3 light = lsWindowColor(cell, seed, warmth) * lsWindowBrightness(cell, seed) * glowPower;
            hit = vec4(light, 0.6);
            return true;
        }
    }

    // Та же формула, что у освещённого пути мешей: фон 0,15 плюс лампа камеры, плюс пятна
    // света от приборов поверх.
    vec3 L = normalize(pc.lightPos - hitPos);
    float ndl = max(dot(n, L), 0.0);
    // Тональная компрессия: точка отражения освещается так же, как меш в кадре.
    bool linearLight = lsLinearLight(lsLightSlot());
    vec3 kdLit = lsAlbedo(kd, linearLight);
    vec3 color = kdLit * pc.lightMultiply * (vec3(0.15) + vec3(ndl));

    float legacyMix;
    // Тень Солнца от стекла в точке попадания не в счёт: иначе башня отражала свою же тень.
    lsSunMapIgnoresGlass = true;
    vec3 fixtureLight = fixtureLighting(hitPos, n, lsLightSlot(), legacyMix);
    lsSunMapIgnoresGlass = false;
    color = color * legacyMix + kdLit * fixtureLight;
    if (linearLight)
        color = lsToDisplay(color, lsLightSlot());

    // Стекло или полупрозрачный слот в точке попадания: тёмный цвет слота плюс карта окружения
    // по ЕГО отражаемости (kdEmissive.w) — второго луча нет, а соседняя стеклянная стена
    // обязана читаться стеклом с небом, а не небом насквозь.
    if ((f & 4u) != 0u)
    {
        vec3 env = glassEnvColor(reflect(R, n), 0.0);
        color = mix(color, env, clamp(r.kdEmissive.w, 0.0, 1.0));
    }

    hit = vec4(color, 0.0);
    return true;
}

";

    /// <summary>Конец объявлений, общий для обоих вариантов.</summary>
    private const string DeclarationsTail = @"
// Точка отражения найдена АППАРАТНОЙ ТРАССИРОВКОЙ, и цвет у неё СВОЙ:
// материал слота с картой, вершинная нормаль, то же освещение, что у меша в кадре,
// кубики приборов — по DMX-текстуре. Промах (луч ушёл в небо) — false: тогда стекло
// отражает по кадру.
// Матовость предметов — КОНУС ЛУЧЕЙ: у луча нет мип-цепочки, и размыть одну
// точку попадания нечем — размывает набор точек. Выборок от одной (матовость 0) до числа
// из настройки «Качество размытия отражений» (rayTrace.z, не больше GLASS_TRACE_MAX_SAMPLES;
// 0 — GLASS_TRACE_DEFAULT_SAMPLES), направления лежат на золотой спирали в конусе того же угла, что у
// матовости окружения (GLASS_ROUGHNESS_CONE), и спираль повёрнута шумом по пикселю
// (interleaved gradient noise): без поворота получались бы восемь резких копий — то самое
// «расслоение», с поворотом — мелкое зерно.
// Промах выборки — карта окружения по ЗЕРКАЛЬНОМУ направлению, а не по направлению самой
// выборки: иначе разброс конуса размывал бы небо САМ, мимо «матовости окружения», и две
// настройки означали бы одно. Мягкость края предмета на фоне неба от этого не теряется —
// её даёт ДОЛЯ выборок, попавших в предмет, а она по пикселям меняется плавно.
// «Яркость приборов» применяется к каждой выборке отдельно.
const int GLASS_TRACE_DEFAULT_SAMPLES = 16;
const int GLASS_TRACE_MAX_SAMPLES = 64;
// Потолок лучей конуса, когда кадры копятся (GlassConeRules.AccumulatedSamples — правят парой).
const int GLASS_TRACE_ACCUM_SAMPLES = 2;
// Лучей конуса на пиксель под шумодавом «четвёрки» (GlassConeRules.QuadSamples — правят парой):
// четвёрка 2×2 берёт GLASS_TRACE_QUAD_SAMPLES * 4 точки одной спирали и усредняет их.
const int GLASS_TRACE_QUAD_SAMPLES = 1;

// Шумодав «четвёрки» у конуса матовости: живой кадр (envParams.z) и конус, а не зеркало. Условие —
// только блок кадра и матовость слота (push-константа): одно на всю четвёрку, обмен производными законен.
bool glassQuadCone(float roughness)
{
    return glassFrame.envParams.z > 0.5 && clamp(roughness, 0.0, 1.0) > 0.001;
}

float glassPixelNoise(vec2 p)
{
    return fract(52.9829189 * fract(0.06711056 * p.x + 0.00583715 * p.y));
}

// Доля выборок отражения, попавших в прибор, 0…1. Её ставит тот,
// кто находит отражённую точку (трассировка или кадр), а читает glassReflection —
// по ней решается метка свечения стекла.
float glassFixtureShare = 0.0;

// Метка свечения, которую стекло пишет в альфу кадра: BloomMask.ReflectedFixtureAlpha — в отражении прибор, и пиксель
// уходит в свечение приборов; 0 — не уходит. Ставит glassReflection, только при
// включённой галочке «Отражать свечение» (glassFrame.rayTrace.w) и не снятой у слота
// (бит 18 флагов). У слота со снятой галочкой там, где в отражении прибор, —
// BloomMask.NoReflectGlowAlpha: «Ореол ярких мест» такой пиксель не метит.
float glassGlowMask = 0.0;

// Слот снял у себя свечение отражённых приборов (бит 18 флагов): ореол
// «Размытия отражённых приборов» вокруг кубиков в его отражении не рисуется — прибор
// отражается резко. Ставит glassReflection до трассировки.
bool glassNoReflectGlow = false;

bool glassTracedColor(vec3 P, vec3 Nf, vec3 R, float roughness, float envRoughness, float envIntensity,
                      float fixtureBoost, out vec4 hit)
{
    float rough = clamp(roughness, 0.0, 1.0);
    int maxSamples = int(glassFrame.rayTrace.z + 0.5);
    if (maxSamples < 1) maxSamples = GLASS_TRACE_DEFAULT_SAMPLES;
    maxSamples = min(maxSamples, GLASS_TRACE_MAX_SAMPLES);
    int samples = rough <= 0.001 ? 1 : int(mix(2.0, float(maxSamples), rough) + 0.5);
    float coneTan = tan(rough * GLASS_ROUGHNESS_CONE);
    vec3 T = normalize(abs(R.z) < 0.9 ? cross(R, vec3(0.0, 0.0, 1.0)) : cross(R, vec3(1.0, 0.0, 0.0)));
    vec3 B = cross(R, T);
    float rot = glassPixelNoise(gl_FragCoord.xy) * 6.2831853;
    float u0 = 0.5;
    bool cone = samples > 1;
    // Кадры копятся (blurParams.w): лучей не больше GLASS_TRACE_ACCUM_SAMPLES, поворот спирали и
    // сдвиг по радиусу — от номера кадра шума (reserved[14].w): зерно сводит история TAA/FSR 3. На облицовке
    // с матовостью 0,25 конус в 6–18 лучей (в каждой точке попадания — весь свет) стоил «мешам» 45 мс из 49.
    // Живой кадр БЕЗ накопления (blurParams.w = 2: стандартный свет, TAA, накопление и FSR 3 сняты) —
    // тот же потолок лучей, но узор неподвижный: без истории поворот по кадру мерцал бы. Полный конус держал
    // «меши» на 37 мс против 4,6 мс без трассировки.
    if (glassFrame.blurParams.w > 0.5 && samples > 1)
    {
        samples = min(samples, GLASS_TRACE_ACCUM_SAMPLES);
        if (glassFrame.blurParams.w < 1.5)
        {
            int coneSlot = lsLightSlot();
            float coneFrame = coneSlot >= 0 ? mod(lsLightingFrame(coneSlot).reserved[14].w, 64.0) : 0.0;
            rot = glassPixelNoise(gl_FragCoord.xy + coneFrame * vec2(5.588238)) * 6.2831853;
            u0 = glassPixelNoise(gl_FragCoord.yx + vec2(37.0, 11.0) + coneFrame * vec2(5.588238));
        }
    }
    // Шумодав «четвёрки»: пиксель пускает GLASS_TRACE_QUAD_SAMPLES лучей, и это СВОИ точки общей
    // спирали четвёрки — поворот и сдвиг по радиусу одни на четвёрку (шум по её клетке, по кадру — только при
    // накоплении), номер точки — номер пикселя в четвёрке. Среднее по четвёрке (glassSceneColor) — ровно конус в
    // GLASS_TRACE_QUAD_SAMPLES * 4 лучей, а не четыре разных зерна.
    int quadLane = 0;
    int spiral = samples;
    bool quad = cone && glassQuadCone(roughness);
    if (quad)
    {
        samples = GLASS_TRACE_QUAD_SAMPLES;
        spiral = GLASS_TRACE_QUAD_SAMPLES * 4;
        quadLane = lsQuadLane();
        vec2 cell = floor(gl_FragCoord.xy * 0.5);
        float quadFrame = 0.0;
        if (glassFrame.blurParams.w > 0.5 && glassFrame.blurParams.w < 1.5)
        {
            int quadSlot = lsLightSlot();
            quadFrame = quadSlot >= 0 ? mod(lsLightingFrame(quadSlot).reserved[14].w, 64.0) : 0.0;
        }
        rot = glassPixelNoise(cell + quadFrame * vec2(5.588238)) * 6.2831853;
        u0 = glassPixelNoise(cell.yx + vec2(37.0, 11.0) + quadFrame * vec2(5.588238));
    }

    // Небо у всех промахнувшихся выборок ОДНО — по зеркальному направлению и со своей
    // матовостью, — поэтому считается один раз на пиксель, а не на луч. При нулевой
    // матовости выборка одна и направление у неё то же самое: прежняя картинка до знака.
    vec3 envMiss = glassEnvColor(R, envRoughness) * envIntensity;

    vec3 sum = vec3(0.0);
    float fixtureHits = 0.0;
    glassRtBudget = GLASS_RT_PIXEL_CANDIDATES;
    glassRtRayShare = max(GLASS_RT_PIXEL_CANDIDATES / samples, 8);
    for (int i = 0; i < samples; i++)
    {
        vec3 dir = R;
        if (cone)
        {
            // Номер точки спирали: у четвёрки — i-й луч пикселя quadLane (точки чередуются по пикселям).
            int k = quad ? i * 4 + quadLane : i;
            float u = (float(k) + u0) / float(spiral);
            float rad = sqrt(u) * coneTan;
            float ang = float(k) * 2.39996323 + rot;
            dir = normalize(R + T * (cos(ang) * rad) + B * (sin(ang) * rad));
            // Луч не уходит под стекло: направление, легшее ниже плоскости, приподнимается.
            float above = dot(dir, Nf);
            if (above < 0.02) dir = normalize(dir + Nf * (0.02 - above));
            // И не уходит под ГРАНЬ: у узла сетки вершинная нормаль отходит от плоскости треугольника.
            dir = glassLiftAboveFace(dir, glassFrame.camera.xyz - P);
        }

        // 1e7 единиц сцены — сто километров.
        vec4 s;
        vec3 c;
        float fw = 0.0;
        if (glassTrace(P, Nf, dir, 1.0e7, glassFrame.rayTrace.y, rough, s))
        {
            // Прибор — только полоса приборов (единица); светящийся слот и горящее окно «Местности» пишут 0,6:
            // ни «Яркость приборов» (при 0 % светящийся город в зеркале башни был чёрным), ни метка
            // свечения ПРИБОРОВ их отражению не положены — тот же порог 0,75, что у отражения по кадру.
            float isFixture = step(0.75, s.a);
            c = s.rgb * mix(1.0, fixtureBoost, isFixture);
            fw = isFixture;
        }
        else
            c = envMiss;
        // Ореол прибора перед найденной точкой ложится поверх неё по весу.
        // У слота со снятым «Отражать свечение» ореола нет.
        // Ореол — СВЕТ прибора: «Яркость приборов» ниже 1 гасит его долю, а не красит ореол в чёрное
        // поверх отражения. При 0 % ореол закрашивал чёрным всё вокруг приборов фасада (у «Размытия» 2 м — всю башню).
        // Выше 1 — ярче цвет при прежней доле; при 1 — прежняя картинка байт в байт.
        if (glassSoftWeight > 0.0 && !glassNoReflectGlow)
        {
            float softW = glassSoftWeight * clamp(fixtureBoost, 0.0, 1.0);
            c = mix(c, glassSoftColor * max(fixtureBoost, 1.0), softW);
            fw = max(fw, softW);
        }
        sum += c;
        fixtureHits += fw;
    }

    glassFixtureShare = fixtureHits / float(samples);

    // Альфа нулевая: множитель приборов уже применён по выборкам.
    hit = vec4(sum / float(samples), 0.0);
    return true;
}

// Отражение сцены: по кадру — то, что было в прошлом кадре, вместе с приборами; чего в
// кадре нет — на RTX добирает трассировка (сначала кадр, луч только на промахе), без неё —
// небо (карта окружения) по весу. Возвращает false, когда отражать нечем — тогда отражение берёт карту
// окружения: дырка на месте отражения хуже неверного.
//
// На RTX без бита 2 reserved[26].z (галочка «Стекло сначала по кадру» снята) — прежний путь: только
// конус лучей, отражения по кадру нет вовсе.
//
// hit.rgb — цвет отражённого пикселя, hit.a — 0: «Яркость приборов» уже применена по метке.
bool glassSceneColor(vec3 P, vec3 Nf, vec3 R, float roughness, float envRoughness, float envIntensity,
                     float fixtureBoost, out vec4 hit)
{
    hit = vec4(0.0);
    glassFixtureShare = 0.0;

    // Ветвления однородные (по uniform'ам): без трассировки её код не стоит ничего.
    bool traced = glassFrame.rayTrace.x > 0.5;
    int slot = lsLightSlot();
    bool screenFirst = !traced
        || (slot >= 0 && (int(lsLightingFrame(slot).reserved[26].z + 0.5) & 2) != 0);

    vec4 sc = vec4(0.0);
    float w = 0.0;
    if (screenFirst)
    {
        vec3 V = normalize(glassFrame.camera.xyz - P);
        w = lsScreenReflection(P, Nf, R, V, roughness, slot, false, sc);
    }
    float fx = step(0.75, sc.a);
    // «Яркость приборов» — здесь же, по метке; альфа отдаётся нулём, чтобы не умножить дважды.
    vec3 screenColor = sc.rgb * mix(1.0, fixtureBoost, fx);

    // Запечённая проба: внутри её объёма лучи RTX не идут — отражение берётся из граней, снятых тем же
    // лучом при «Просчитать». У края объёма вес пробы гаснет, и остаток добирает прежний путь (луч или небо).
    vec4 probe = vec4(0.0);
    float pw = w < 0.999 ? glassBakedProbe(P, R, roughness, fixtureBoost, probe) : 0.0;

    if (traced)
    {
        // Отражение целиком нашлось в кадре — приборы соседних зданий уже в снимке цвета с меткой,
        // лучи не нужны вовсе (без раздутых «Размытием отражённых приборов» коробок).
        bool got = false;
        float tracedShare = 0.0;
        if (w < 0.999 && pw < 0.999)
        {
            got = glassTracedColor(P, Nf, R, roughness, envRoughness, envIntensity, fixtureBoost, hit);
            tracedShare = glassFixtureShare;
        }
        // Шумодав «четвёрки»: пиксели четвёрки — точки одной спирали конуса, среднее по годным —
        // конус целиком. Обмен идёт ВНЕ ветвления по w (оно у пикселей своё): иначе производные не определены.
        // Пиксель, чьё отражение нашлось в кадре, и вспомогательный пиксель своих лучей не дают.
        if (glassQuadCone(roughness))
        {
            vec3 c = hit.rgb;
            float valid = got && !gl_HelperInvocation ? 1.0 : 0.0;
            float n = lsQuadAverage(c, tracedShare, valid);
            if (got && n > 0.5)
                hit.rgb = c;
        }
        if (w >= 0.999)
        {
            hit = vec4(screenColor, 0.0);
            glassFixtureShare = fx;
            return true;
        }
        if (pw > 0.0)
        {
            vec3 under = got ? hit.rgb : glassEnvColor(R, envRoughness) * envIntensity;
            float underShare = got ? tracedShare : 0.0;
            hit = vec4(mix(under, probe.rgb, pw), 0.0);
            glassFixtureShare = mix(underShare, probe.a, pw);
            if (w > 0.0)
            {
                hit.rgb = mix(hit.rgb, screenColor, w);
                glassFixtureShare = mix(glassFixtureShare, fx, w);
            }
            return true;
        }
        if (got)
        {
            glassFixtureShare = tracedShare;
            // Край кадра и шероховатость гасят вес по кадру плавно — луч добирает остаток долей.
            if (w > 0.0)
            {
                hit.rgb = mix(hit.rgb, screenColor, w);
                glassFixtureShare = mix(glassFixtureShare, fx, w);
            }
            return true;
        }
    }

    if (w <= 0.0 && pw <= 0.0) return false;
    vec3 env = glassEnvColor(R, envRoughness) * envIntensity;
    // Без трассировки проба заменяет небо промаха (снятые на RTX грани читаются и потом, когда RTX снят).
    vec3 behind = mix(env, probe.rgb, pw);
    hit = vec4(mix(behind, screenColor, w), 0.0);
    glassFixtureShare = mix(probe.a * pw, fx, w);
    return true;
}

// ── Отладочный показ (LS_GLASS_DEBUG=3, биты 3-4 флагов) ──
// Нормаль фрагмента цветом (xyz -> rgb, 0.5 = ноль): по ней видно, совпадают ли вершинные
// нормали стекла с его геометрией.
vec3 glassDebug(vec3 N)
{
    return N * 0.5 + 0.5;
}

// Отражение слота-«стекла» поверх его собственного цвета.
//   flagsF      — extra2.z: биты 0-1 вид отражения (0 = стекла нет, 1 = окружение,
//                 2 = сцена), бит 2 — тонировать цветом слота,
//                 биты 3-4 — отладочный показ (см. glassDebug)
//   reflectivity — extra2.w
//   g0          — (Френель, яркость приборов, яркость окружения, матовость окружения)
//   g1          — (матовость предметов, резерв, резерв, резерв)
// amountOut — доля отражения в итоговом цвете; ею же стекло становится непрозрачнее.
// allowScene = false — без отражения СЦЕНЫ (кадр и луч): плоский путь шейдера мешей,
// которому стекла движок не даёт; полный вызов встраивал бы в шейдер вторую копию трассировки.
vec3 glassReflectionEx(vec3 baseColor, vec3 P, vec3 N, vec3 Kd,
                       float flagsF, float reflectivity, vec4 g0, vec4 g1, bool allowScene, out float amountOut)
{
    amountOut = 0.0;
    glassGlowMask = 0.0;

    int flags = int(flagsF + 0.5);
    int mode = flags & 3;
    glassNoReflectGlow = (flags & 262144) != 0;
    glassNoReflectPixels = (flags & 524288) != 0;
    if (mode == 0 || reflectivity <= 0.001)
        return baseColor;

    vec3 V = normalize(glassFrame.camera.xyz - P);
    // Нормаль обязана смотреть НА камеру: у стекла отсечения задних граней нет, и с
    // изнанки отражение уходило бы внутрь стены.
    vec3 Nf = dot(N, V) < 0.0 ? -N : N;
    vec3 R = reflect(-V, Nf);
    // Луч отражения — над ГРАНЬЮ, а не только над сглаженной нормалью: иначе в узлах швов стекло
    // отражало то, что за фасадом, и вспыхивало звёздочками.
    R = glassLiftAboveFace(R, V);

    int dbg = (flags >> 3) & 3;
    if (dbg != 0 && mode >= 2)
    {
        amountOut = 1.0;
        return glassDebug(Nf);
    }

    vec3 env = glassEnvColor(R, g0.w) * g0.z;
    vec3 refl = env;

    if (mode >= 2 && allowScene)
    {
        vec4 hit;
        if (glassSceneColor(P, Nf, R, g1.x, g0.w, g0.z, g0.y, hit))
        {
            // «Яркость приборов» множит ПРИБОРЫ, а не весь кадр: альфа
            // кадра — маска свечения, и по ней прибор отличается от фасада. Пока
            // множитель шёл на всё подряд, отражённый фасад улетал в белое втрое быстрее.
            hit.rgb *= mix(1.0, g0.y, step(0.5, hit.a));
            refl = hit.rgb;
        }
    }

    if ((flags & 4) != 0)
        refl *= Kd;

    // Френель: под скользящим углом отражает сильнее. Сила 0 — ровная отражаемость.
    float cosT = clamp(dot(Nf, V), 0.0, 1.0);
    if (dot(glassFresnelN, glassFresnelN) > 0.5)
        cosT = min(cosT, abs(dot(glassFresnelN, V)));
    float schlick = reflectivity + (1.0 - reflectivity) * pow(1.0 - cosT, 5.0);
    amountOut = clamp(mix(reflectivity, schlick, clamp(g0.x, 0.0, 1.0)), 0.0, 1.0);

    // «Отражать свечение приборов»: пиксель, в отражении которого прибор,
    // метится полосой ПРИБОРОВ — и свечение кадра разжигает отражённый прибор так же, как
    // настоящий. Сколько светиться, решает порог свечения по ЦВЕТУ пикселя: слабое
    // отражение порог не переступает, как и тусклый прибор. Лишнего прохода нет — свечение
    // кадра и так считается, а доля приборов снята той же выборкой, что и цвет.
    // Бит 18 флагов (262144) — слот снял свечение у себя.
    if (glassFrame.rayTrace.w > 0.5 && (flags & 262144) == 0 && mode >= 2 && amountOut > 0.001
        && glassFixtureShare > 0.0)
        // Метка ОТРАЖЁННОГО прибора (BloomMask.ReflectedFixtureAlpha): в полосе
        // приборов, но статистика «Авто» её не берёт — иначе отражённый яркий прожектор
        // поднимал опору порога, и настоящие ленты теряли ореол и лучи.
        glassGlowMask = 0.90196078;
    // Снятая у слота галочка: отражённый прибор, яркостью выше порога
    // «Ореола ярких мест», иначе всё равно светился бы — ореолом ярких мест композита.
    // Малая метка ниже обеих полос ореол ярких мест для этого пикселя запрещает.
    else if (glassNoReflectGlow && mode >= 2 && amountOut > 0.001 && glassFixtureShare > 0.0)
        glassGlowMask = 0.002;

    return mix(baseColor, refl, amountOut);
}

vec3 glassReflection(vec3 baseColor, vec3 P, vec3 N, vec3 Kd,
                     float flagsF, float reflectivity, vec4 g0, vec4 g1, out float amountOut)
{
    return glassReflectionEx(baseColor, P, N, Kd, flagsF, reflectivity, g0, g1, true, amountOut);
}
";
}
