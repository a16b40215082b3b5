/*
 * Builds one Vulkan graphics pipeline for one depth-of-field pass, chosen by mode. Each pass draws
 * a full-screen triangle from a shared vertex shader and runs the fragment shader picked for its
 * mode. Every pass binds six combined image samplers and 112 bytes of fragment push constants. The
 * passes read each other's results through the generic samplers: gather reads tiles and the
 * quarter frame, the flare source reads the gather result, and combine reads the gather and
 * flare-source results. Create builds or rebuilds every Vulkan object and Dispose releases them.
 * The constructor registers an eviction callback, Create registers it again, and Destroy
 * unregisters it; the callback drops cached descriptor sets that name an evicted texture.
 */
namespace ValdeZa.Vulkan.VkBackend;

using System.Runtime.InteropServices;

using global::TorveRia.Common.Enums.Graphics;
using NLog;
using Silk.NET.Core;
using Silk.NET.Vulkan;

using VkPipeline = Silk.NET.Vulkan.Pipeline;
using PrimitiveTopology = Silk.NET.Vulkan.PrimitiveTopology;

/// <summary>
/// Глубина резкости сцены: один пайплайн — один из режимов фрагментного шейдера (плитки, сбор, сведение,
/// сжатия кадра, карта кружков, источник бликов).
/// </summary>
/// <remarks>
/// Общая часть шейдеров (привязки, параметры, перевод «sRGB ↔ линейный свет», атлас грубых уровней) стоит в
/// <see cref="CommonGlsl"/> и вставлена в начало шейдера каждого режима.
/// </remarks>
internal sealed partial class VkSceneDofPipeline : IDisposable
{
    /// <summary>Режим — плитки максимума кружка (полный кадр ÷ <see cref="TileSize"/> px).</summary>
    internal const int ModeTiles = 0;

    /// <summary>Режим — разброс «через сбор» (половинный кадр).</summary>
    internal const int ModeGather = 1;

    /// <summary>Режим — сведение размытого кадра с резким (полный кадр), перевод в sRGB.</summary>
    internal const int ModeCombine = 2;

    /// <summary>Режим — сжатие кадра в ½ (усреднение блока 2×2 в линейном свете).</summary>
    internal const int ModePrefilterHalf = 3;

    /// <summary>Режим — сжатие кадра в ¼ одним билинейным чтением.</summary>
    internal const int ModePrefilterQuarter = 4;

    /// <summary>Режим — карта кружков ½ по блокам 2×2 и 4×4 глубины кадра.</summary>
    internal const int ModeCocPrefilter = 5;

    /// <summary>Режим — свёртка ¼ в уровни атласа ⅛…1/64 подряд по X.</summary>
    internal const int ModePrefilterCoarse = 6;

    /// <summary>Режим — источник анаморфных бликов.</summary>
    internal const int ModeFlareSource = 7;

    /// <summary>Число привязок дескрипторного набора: цвет, глубина, два вспомогательных, карта кружков ½, атлас грубых уровней.</summary>
    internal const int Bindings = 6;

    /// <summary>Сторона плитки максимума кружка, px полного кадра.</summary>
    internal const int TileSize = 16;

    /// <summary>Размер push-constants, байт (лимит spec — 128): dp + lens + shape + frame + look + af + hl.</summary>
    internal const uint PushConstantSize = 112;

    /// <summary>
    /// Source of the device, the API, the shader compiler, the module factory, the pipeline cache,
    /// render-pass sample counts, the texture-eviction registry and descriptor-set and pool
    /// release; the constructor rejects null.
    /// </summary>
    private readonly VkContext _ctx;
    /// <summary>
    /// Picks the fragment source in FragmentShaderSource, where any value other than 0, 1 and 3–7
    /// gets the combine shader. In gather mode the sample count follows the search radius: 10 px
    /// gives ceil(10²·1.5) = 150, which shape.z (say 64) caps. Ring is then 0.5·10/8 + 0.5 ≈ 1.13,
    /// reach ≈ 11.1 px and step ≈ 11.1·1.7725/8 ≈ 2.5 px, so samples read the half-size frame
    /// (level 0).
    /// </summary>
    private readonly int _mode;
    /// <summary>
    /// Kept in a field so that one delegate instance goes to RegisterTextureEviction in the
    /// constructor and in Create, and to UnregisterTextureEviction in Destroy.
    /// </summary>
    private readonly Action<int> _evictionCallback;

    /// <summary>
    /// Set 0 layout of six fragment-only samplers; the pipeline layout refers to it, so Destroy
    /// releases it after the pipeline layout.
    /// </summary>
    private DescriptorSetLayout _setLayout;
    /// <summary>
    /// Created with the per-set free flag so Evict can return single sets; a zero handle makes
    /// Evict return at once.
    /// </summary>
    private DescriptorPool _pool;
    /// <summary>
    /// Non-zero only after every step of Create has succeeded, and IsValid reads just this handle.
    /// </summary>
    private VkPipeline _pipeline;
    /// <summary>
    /// Holds the single set layout plus the fragment push-constant range of PushConstantSize bytes.
    /// </summary>
    private PipelineLayout _layout;
    /// <summary>
    /// Shader modules live until Destroy, because the pipeline is created from them in Create.
    /// </summary>
    private ShaderModule _vert, _frag;

    /// <summary>«Вводный» glsl — буфера, параметры кольца, перевод цвета и атлас грубых уровней; вставлен дословно в шейдеры всех режимов.</summary>
    private const string CommonGlsl = @"#version 450
layout(set = 0, binding = 0) uniform sampler2D uColor;
layout(set = 0, binding = 1) uniform sampler2D uDepth;
layout(set = 0, binding = 2) uniform sampler2D uAux;
layout(set = 0, binding = 3) uniform sampler2D uAux2;
layout(set = 0, binding = 4) uniform sampler2D uCoc;    // карта кружков ½: x/y — кружок центра блока 2×2 / 4×4, z/w — кружок источника
layout(set = 0, binding = 5) uniform sampler2D uCoarse; // грубые уровни ⅛…1/64 подряд по X
layout(push_constant) uniform Push
{
    vec4 dp;     // M33, M43, M34, M44 проекции
    vec4 lens;   // x — предельный радиус кружка px, y — фокус (единицы сцены), z — потолок радиуса px, w — множитель X формы
    vec4 shape;  // x — лепестки (0 — круг), y — поворот лепестков, z — выборок, w — сторона плитки px
    vec4 frame;  // x, y — размер кадра; z, w — размер половинной цели
    vec4 look;   // x — кошачий глаз, y — цветная кайма, z — анаморфные блики, w — автофокус (1)
    vec4 af;     // x — K автофокуса (радиус = K / (фокус мм − f)), y — мм в единице сцены, z — фокусное мм, w — порог бликов
    vec4 hl;     // x — «Яркость боке»: добавка к свету ламп в диске (множитель − 1); y — «Усиление размытия» 0…1
} pc;
layout(location = 0) out vec4 outColor;

// Расстояние вдоль взгляда по глубине 0…1 — та же формула, что lsScreenAoDistance.
float dofDistance(float d)
{
    if (d >= 1.0) return 1e30;
    float z = d * 2.0 - 1.0;
    float den = z * pc.dp.z - pc.dp.x;
    return abs(den) < 1e-12 ? 1e30 : -(pc.dp.y - z * pc.dp.w) / den;
}

float dofDepthAt(vec2 p)
{
    ivec2 t = clamp(ivec2(floor(p)), ivec2(0), ivec2(pc.frame.xy) - 1);
    return texelFetch(uDepth, t, 0).r;
}

// Фокус и предельный радиус кружка кадра. Автофокус — ближнее из девяти точек середины кадра,
// без процессора: дистанцию берёт сам проход, кадр в кадр.
float gFocus;
float gScale;
void dofSetup()
{
    gFocus = pc.lens.y;
    gScale = pc.lens.x;
    if (pc.look.w < 0.5) return;
    float best = 1e30;
    for (int i = 0; i < 9; ++i)
    {
        vec2 o = vec2(float(i % 3 - 1), float(i / 3 - 1)) * 0.03 * pc.frame.xy;
        float d = dofDepthAt(pc.frame.xy * 0.5 + o);
        if (d < 1.0) best = min(best, dofDistance(d));
    }
    float mmPerUnit = max(pc.af.y, 1e-6);
    if (best > 1e29) best = 1e7 / mmPerUnit; // в середине кадра только небо — фокус на 10 км
    float sMm = max(best * mmPerUnit, pc.af.z + 1.0);
    gFocus = sMm / mmPerUnit;
    gScale = pc.af.x / (sMm - pc.af.z);
    // «Усиление размытия» — тем же правилом, что DepthOfFieldMath.BoostMultiplier: доля пути от
    // оптического кружка фона к потолку (потолок / кружок)^доля. Фокус по небу в 10 км давал кружку доли пикселя.
    if (pc.hl.y > 0.0 && gScale > 0.0)
        gScale *= pow(max(pc.lens.z / max(gScale, 1e-12), 1.0), pc.hl.y);
}

// Радиус кружка рассеяния px со знаком: минус — ближе фокуса. Перед вызовом — dofSetup().
float dofCocOf(float dist)
{
    return clamp(gScale * (1.0 - gFocus / max(dist, 1e-3)), -pc.lens.z, pc.lens.z);
}

vec3 dofToLinear(vec3 c)
{
    c = max(c, vec3(0.0));
    return mix(c / 12.92, pow((c + 0.055) / 1.055, vec3(2.4)), step(vec3(0.04045), c));
}

vec3 dofToSrgb(vec3 c)
{
    c = max(c, vec3(0.0));
    return mix(c * 12.92, 1.055 * pow(c, vec3(1.0 / 2.4)) - 0.055, step(vec3(0.0031308), c));
}

// Атлас грубых уровней: уровень k = 1…4 (тексель 8…64 px кадра) — подряд по X, как SceneDofTargets.CoarseLevelRect.
ivec2 dofQuarterSize() { return (ivec2(pc.frame.xy) + 3) / 4; }

ivec3 dofCoarseRect(int k)
{
    ivec2 q = dofQuarterSize();
    int x = 0;
    for (int j = 1; j < k; ++j) x += (q.x + (1 << j) - 1) >> j;
    return ivec3(x, max(1, (q.x + (1 << k) - 1) >> k), max(1, (q.y + (1 << k) - 1) >> k));
}

float dofLum(vec3 c) { return dot(c, vec3(0.2126, 0.7152, 0.0722)); }

// Маска свечения кадра → (доля прибора, доля светящегося меша) — то же чтение, что lsFixtureShare HDR-композита:
// полоса приборов — прибор целиком, над полосой объектов — покрытие прибора, полоса объектов —
// светящийся меш, ниже неё (больше нуля) — покрытие прозрачного далёкого прибора.
vec2 dofMaskShares(float a)
{
    if (a >= 0.9) return vec2(1.0, 0.0);
    if (a > 0.66) return vec2(a, 0.0);
    if (a >= 0.54) return vec2(0.0, 1.0);
    if (a > 0.0) return vec2(clamp(a / 0.53, 0.0, 1.0), 0.0);
    return vec2(0.0);
}

// Доли СВЕТА пикселя → маска свечения итога. Альфу нельзя усреднять как число: размытая лампа на фоне давала
// альфу «покрытия» 0,2…0,5, композит читал её долей ПРИБОРА и показывал эту долю пикселя (почти весь — свет
// фона) мимо экспозиции — диск ближней лампы выходил ТЕМНЕЕ фона вокруг, а размытое окно
// (полоса объектов 0,6, смешанная с нулём) — тусклым. Итог: светящийся меш преобладает — его полоса (светится
// цепочкой объектов, экспозиция как у стены); почти весь свет — прибор — полоса приборов; иначе доля прибора.
float dofMaskOf(float fix, float obj)
{
    if (obj > 0.35 && obj >= fix) return 0.6;
    if (fix >= 0.97) return 1.0;
    return clamp(fix, 0.0, 1.0) * 0.53;
}

// Альфа уровней кадра ½, ¼ и атласа — ЯРКОСТЬ светящегося: свет прибора − свет меша (линейный, как цвет). Доля,
// а не яркость, смешивалась бы билинейной выборкой отдельно от цвета, и «свет × доля» на кромке лампы выходил
// вдвое-втрое ниже настоящего. Здесь же — код итога сбора (доли −1…1).
vec2 dofCodeShares(float code) { return vec2(max(code, 0.0), max(-code, 0.0)); }

// Доля света прибора в выборке уровня по её альфе-яркости.
float dofFixShareOf(vec4 s) { return clamp(max(s.a, 0.0) / max(dofLum(s.rgb), 1e-6), 0.0, 1.0); }

// Доля света выборки, которую «Яркость боке» усиливает: свет прибора и пересвет сверх белого.
float dofHotShare(vec3 c, float code)
{
    float b = max(max(c.r, c.g), c.b);
    return max(max(code, 0.0), b > 1.0 ? 1.0 - 1.0 / b : 0.0);
}
";

    /// <summary>
    /// Режим 0 — плитки: по плитке <see cref="TileSize"/> px — наибольший ближний кружок и наибольший кружок,
    /// дотягивающиеся до плитки, и пик яркости «горячих» пикселей плитки.
    /// </summary>
    private const string TilesFragmentSource = CommonGlsl + @"
void main()
{
    float T = pc.shape.w;
    vec2 c0 = floor(gl_FragCoord.xy) * T;
    vec2 c1 = min(c0 + T, pc.frame.xy);
    vec2 center = (c0 + c1) * 0.5;
    float reach = pc.lens.z + T * 0.5;
    // Шаг — блок 4×4 карты кружков (её y уже держит ближний кружок блока), не реже 16 шагов на радиус.
    float stride = max(4.0, ceil(reach / 16.0));
    int n = int(ceil(reach / stride));
    ivec2 cmax = ivec2(pc.frame.zw) - 1;
    float nearMax = 0.0;
    float absMax = 0.0;
    for (int y = -n; y <= n; ++y)
    {
        for (int x = -n; x <= n; ++x)
        {
            vec2 p = center + vec2(float(x), float(y)) * stride;
            if (p.x < 0.0 || p.y < 0.0 || p.x >= pc.frame.x || p.y >= pc.frame.y) continue;
            float c = texelFetch(uCoc, clamp(ivec2(p * 0.5), ivec2(0), cmax), 0).y;
            float a = abs(c);
            vec2 dd = max(max(c0 - p, p - c1), vec2(0.0));
            // Кружок не дотягивается до плитки — её пикселей он не касается (запас — полблока и полшага).
            if (a + stride * 0.5 + 2.0 < length(dd)) continue;
            absMax = max(absMax, a);
            if (c < 0.0) nearMax = max(nearMax, a);
        }
    }
    // Самый яркий «горячий» пиксель плитки — свет прибора или пересвет: потолок «Яркости боке».
    // Полный кадр, а не уровни: лампа в 1–2 px в тексели ½ и ¼ уже разбавлена фоном.
    float peak = 0.0;
    if (pc.hl.x > 0.0)
    {
        ivec2 i0 = ivec2(c0);
        ivec2 i1 = ivec2(c1);
        for (int y = i0.y; y < i1.y; ++y)
        {
            for (int x = i0.x; x < i1.x; ++x)
            {
                vec4 t = texelFetch(uColor, ivec2(x, y), 0);
                vec3 c = dofToLinear(t.rgb);
                float hot = dofHotShare(c, dofMaskShares(t.a).x);
                if (hot > 0.25) peak = max(peak, dofLum(c));
            }
        }
    }
    outColor = vec4(nearMax, absMax, peak, 1.0);
}
";

    /// <summary>
    /// Режим 5 — карта кружков ½: по блокам 2×2 и 4×4 глубины кадра — кружок центра (ближний главнее)
    /// и кружок источника.
    /// </summary>
    private const string CocPrefilterFragmentSource = CommonGlsl + @"
float dofBlock(float nearMin, float farMax) { return nearMin < -0.25 ? nearMin : farMax; }

void main()
{
    dofSetup();
    ivec2 h = ivec2(gl_FragCoord.xy);
    ivec2 b2 = h * 2;
    ivec2 b4 = (h / 2) * 4;
    float n2 = 0.0, f2 = 0.0, n4 = 0.0, f4 = 0.0, m2 = 1e30, m4 = 1e30;
    for (int y = 0; y < 4; ++y)
    {
        for (int x = 0; x < 4; ++x)
        {
            ivec2 p = b4 + ivec2(x, y);
            float c = dofCocOf(dofDistance(dofDepthAt(vec2(p) + 0.5)));
            n4 = min(n4, c);
            f4 = max(f4, c);
            m4 = min(m4, max(c, 0.0));
            if (p.x >= b2.x && p.x < b2.x + 2 && p.y >= b2.y && p.y < b2.y + 2)
            {
                n2 = min(n2, c);
                f2 = max(f2, c);
                m2 = min(m2, max(c, 0.0));
            }
        }
    }
    outColor = vec4(dofBlock(n2, f2), dofBlock(n4, f4), dofBlock(n2, m2), dofBlock(n4, m4));
}
";

    /// <summary>
    /// Режим 1 — разброс через сбор в ½: выборки Фибоначчи по кружку пикселя, ближний план — поверх фона
    /// долей коснувшихся выборок; в альфу упакованы покрытие ближним и код свечения.
    /// </summary>
    private const string GatherFragmentSource = CommonGlsl + @"
// Покрытие ближним — вверх (любое касание ≥ 1 ступени: сведение берёт тексель целиком), маска — до ближайшей.
float dofPack(float cover, float mask)
{
    return ceil(clamp(cover, 0.0, 1.0) * 31.0) * 64.0 + floor(clamp(mask, 0.0, 1.0) * 63.0 + 0.5);
}

// Радиус правильного многоугольника (вершины на единичном круге) на луче a; без лепестков — круг.
float dofShape(float a)
{
    float n = pc.shape.x;
    if (n < 3.0) return 1.0;
    float seg = 6.28318530718 / n;
    float t = mod(a - pc.shape.y, seg) - seg * 0.5;
    return cos(seg * 0.5) / cos(t);
}

// Выборка грубого уровня k (1…4) в точке p пикселей кадра — билинейно внутри своего прямоугольника атласа.
vec4 dofCoarseAt(int k, vec2 p)
{
    ivec3 r = dofCoarseRect(k);
    vec2 lp = clamp(p / (4.0 * float(1 << k)), vec2(0.5), vec2(r.yz) - 0.5);
    vec2 sz = vec2(textureSize(uCoarse, 0));
    return textureLod(uCoarse, (vec2(float(r.x), 0.0) + lp) / sz, 0.0);
}

// «Кошачий глаз»: диск — пересечение двух кругов, сдвинутых вдоль радиуса кадра. u — точка в долях
// своего кружка, rp — место пикселя от середины кадра в долях полудиагонали, soft — полуширина края в тех же долях.
float dofCatEye(vec2 u, vec2 rp, float soft)
{
    if (pc.look.x <= 0.0) return 1.0;
    vec2 sh = rp * (0.65 * pc.look.x);
    float e = max(length(u - sh), length(u + sh));
    return 1.0 - smoothstep(1.0 - soft, 1.0 + soft, e);
}

void main()
{
    vec2 full = gl_FragCoord.xy * 2.0;   // центр блока 2×2 в пикселях кадра
    vec2 inv = 1.0 / pc.frame.xy;
    // Кружок пикселя — того же блока 2×2, чей цвет он берёт (карта «ближний главнее»): кружок одного пикселя при
    // цвете блока оставлял бы ближнюю точку в блоке фона резкой («горячий» центр диска).
    float cCoc = texelFetch(uCoc, ivec2(gl_FragCoord.xy), 0).x;
    float cSize = abs(cCoc);
    vec4 tileC = texelFetch(uAux, ivec2(full / pc.shape.w), 0);
    vec2 tile = tileC.xy;
    // Радиус поиска — свой кружок или ближний, что дотягивается до плитки (наползание ближнего).
    float searchR = min(max(cSize, tile.x), pc.lens.z);
    vec4 c0 = textureLod(uColor, full * inv, 0.0);
    vec3 col = c0.rgb;
    // Альфа уровней кадра — яркость светящегося (см. dofCodeShares), а не маска: см. dofMaskOf.
    float l0 = dofLum(col);
    float code0 = l0 > 1e-6 ? clamp(c0.a / l0, -1.0, 1.0) : 0.0;
    if (searchR < 0.5)
    {
        outColor = vec4(col, dofPack(0.0, code0 * 0.5 + 0.5));
        return;
    }
    // Выборок — по площади кружка; крупное размытие (до 50 % кадра) берёт больше (shape.z растёт с пределом).
    int N = int(clamp(ceil(searchR * searchR * 1.5), 12.0, max(pc.shape.z, 12.0)));
    float ring = 0.5 * searchR / sqrt(float(N)) + 0.5;
    // Выборки — до края кружка плюс полкольца: край диска гаснет smoothstep'ом в обе стороны, и без запаса снаружи
    // свет у края терялся (ближняя лампочка — четверть света у края диска).
    float reachR = searchR + ring;
    float stepPx = reachR * 1.7725 / sqrt(float(N));
    // Уровень, чей тексель не мельче шага выборок: ½ (≤ 3 px), ¼ (≤ 6 px), дальше атлас ⅛…1/64 —
    // иначе одиночный яркий пиксель прибора между выборками даёт рябой диск.
    int lvl = stepPx <= 3.0 ? 0 : (stepPx <= 6.0 ? 1 : 1 + clamp(int(ceil(log2(stepPx / 6.0))), 1, 4));
    vec2 rp = (full - 0.5 * pc.frame.xy) / max(0.5 * length(pc.frame.xy), 1.0);
    // Фон и сам пиксель — средним «разброс через сбор»; ближний план — отдельно: его свет ложится ПОВЕРХ
    // того, что за ним, долей выборок, которых коснулись ближние кружки. Рядом с цветом копятся свет прибора и
    // светящегося меша (яркость × доля — для маски итога) и «горячий» свет ламп (для «Яркости боке»).
    vec3 acc = col;
    vec2 accS = dofCodeShares(c0.a);
    vec3 accH = col * dofHotShare(col, code0);
    float tot = 1.0;
    vec3 nearSum = vec3(0.0);
    vec2 nearS = vec2(0.0);
    vec3 nearH = vec3(0.0);
    float nearW = 0.0;
    // Яркость самого источника — самый яркий горячий пиксель ПОЛНОГО кадра в плитках, куда попали горячие выборки
    // (z плиток): у края диска выборки видят лишь кромку текселя лампы, разбавленную фоном.
    ivec2 tmax = textureSize(uAux, 0) - 1;
    float peak = dofHotShare(col, code0) > 0.25 ? tileC.z : 0.0;
    ivec2 cmax = ivec2(pc.frame.zw) - 1;
    for (int i = 0; i < N; ++i)
    {
        float t = (float(i) + 0.5) / float(N);
        float rd = reachR * sqrt(t);
        float a = float(i) * 2.39996323;
        vec2 dir = vec2(cos(a), sin(a));
        vec2 off = dir * (rd * dofShape(a));
        off.x *= pc.lens.w;
        vec2 sp = full + off;
        vec4 s = lvl == 0 ? textureLod(uColor, sp * inv, 0.0)
               : (lvl == 1 ? textureLod(uAux2, sp * inv, 0.0) : dofCoarseAt(lvl - 1, sp));
        // Кружок выборки — как ИСТОЧНИКА, из карты ½ под размер блока цвета: точкой из глубины мелкий ближний
        // прибор терялся бы между выборками, а кружок центра блока разносил бы цвет резкого края по фону.
        vec4 cm = texelFetch(uCoc, clamp(ivec2(sp * 0.5), ivec2(0), cmax), 0);
        float sCoc = lvl == 0 ? cm.z : cm.w;
        float sSize = abs(sCoc);
        // Кружок растёт с расстоянием: больший — дальше, меньший — ближе.
        bool behind = sCoc > cCoc + 0.25;
        bool nearer = sCoc < cCoc - 0.25 && sSize > cSize + 0.5;
        // Фон за пикселем виден сквозь его собственное размытие — не дальше его кружка; за резким не виден вовсе.
        if (behind) sSize = cSize;
        float m = smoothstep(rd - ring, rd + ring, sSize);
        if (m <= 0.0)
        {
            if (!nearer) { acc += acc / tot; accS += accS / tot; accH += accH / tot; tot += 1.0; }
            continue;
        }
        float eye = dofCatEye(dir * (rd / max(sSize, 0.5)), rp, ring / max(sSize, 0.5));
        // Цветная кайма: красный край чуть шире, синий чуть уже — только у размытых выборок.
        float fw = sSize > 1.5 ? pc.look.y * max(1.0, sSize * 0.12) : 0.0;
        vec3 mv = vec3(smoothstep(rd - ring, rd + ring, sSize + fw), m,
                       smoothstep(rd - ring, rd + ring, max(sSize - fw, 0.0))) * eye;
        if (nearer)
        {
            // Цвет ближнего — тексель ТОГО ЖЕ блока, что дал кружок (ближайший, а не билинейный): билинейная выборка
            // у края блока брала долю чёрного соседа, чей кружок «резкий», — и ближний терял до половины света.
            if (lvl == 0) s = texelFetch(uColor, clamp(ivec2(sp * 0.5), ivec2(0), cmax), 0);
            else if (lvl == 1) s = texelFetch(uAux2, clamp(ivec2(sp * 0.25), ivec2(0), textureSize(uAux2, 0) - 1), 0);
        }
        vec2 ss = dofCodeShares(s.a);
        float hot = dofHotShare(s.rgb, dofFixShareOf(s));
        if (nearer)
        {
            // Доля закрытого ближним — по площади ЕГО кружка, а не круга поиска: выборки разбросаны по reachR,
            // а свет ближней точки делится на площадь её собственного диска (ближняя лампочка
            // теряла свет у края диска и рядом с крупным ближним кружком плитки).
            float k = clamp(reachR * reachR / max(sSize * sSize, 0.25), 1.0, 64.0);
            nearSum += s.rgb * mv * k;
            nearS += ss * mv.g * k;
            nearH += s.rgb * hot * mv * k;
            nearW += mv.g * k;
        }
        else
        {
            acc += mix(acc / tot, s.rgb, mv);
            accS += mix(accS / tot, ss, mv.g);
            accH += mix(accH / tot, s.rgb * hot, mv);
            tot += 1.0;
        }
        if (pc.hl.x > 0.0 && hot * mv.g > 0.05)
            peak = max(peak, texelFetch(uAux, clamp(ivec2(sp / pc.shape.w), ivec2(0), tmax), 0).z);
    }
    vec3 rgb = acc / tot;
    vec2 lit = accS / tot;
    vec3 hotRgb = accH / tot;
    float cover = clamp(nearW / float(N), 0.0, 1.0);
    if (nearW > 0.0)
    {
        rgb = mix(rgb, nearSum / nearW, cover);
        lit = mix(lit, nearS / nearW, cover);
        hotRgb = mix(hotRgb, nearH / nearW, cover);
    }
    // «Яркость боке»: настоящая лампа на порядки ярче белого кадра, и её диск на фотографии
    // пересвечен; прибор в кадре не ярче 1, и диск, честно поделивший его свет на свою площадь, выходил тусклее
    // самой лампы. Горячий свет диска умножается, но итог не ярче САМОГО источника (пик плиток): мелкая лампа
    // даёт диск своей яркости, ровное светлое пятно крупнее диска не меняется вовсе.
    if (pc.hl.x > 0.0 && peak > 0.0)
    {
        vec3 add = hotRgb * pc.hl.x;
        float room = max(peak - dofLum(rgb), 0.0);
        float la = dofLum(add);
        if (la > room) add *= room / max(la, 1e-6);
        // Добавленный свет — свет ламп: в маску итога идёт долей прибора (пересвет без метки — тоже как прибор).
        lit.x += dofLum(add);
        rgb += add;
    }
    float total = dofLum(rgb);
    float code = total > 1e-5 ? clamp(lit.x / total, 0.0, 1.0) - clamp(lit.y / total, 0.0, 1.0) : code0;
    outColor = vec4(rgb, dofPack(cover, code * 0.5 + 0.5));
}
";

    /// <summary>Режим 3 — сжатие кадра в ½: блок 2×2 усреднением 4 чтений (линейный свет + яркость светящегося в альфе).</summary>
    private const string PrefilterHalfFragmentSource = CommonGlsl + @"
void main()
{
    ivec2 p = ivec2(gl_FragCoord.xy) * 2;
    ivec2 m = ivec2(pc.frame.xy) - 1;
    vec3 rgb = vec3(0.0);
    vec2 lit = vec2(0.0);
    for (int j = 0; j < 4; ++j)
    {
        vec4 t = texelFetch(uColor, min(p + ivec2(j & 1, j >> 1), m), 0);
        vec3 c = dofToLinear(t.rgb);
        rgb += c;
        lit += dofMaskShares(t.a) * dofLum(c);
    }
    outColor = vec4(rgb * 0.25, (lit.x - lit.y) * 0.25);
}
";

    /// <summary>Режим 4 — тот же кадр в ¼ одним билинейным чтением (усредняет блок 4×4 кадра).</summary>
    private const string PrefilterQuarterFragmentSource = CommonGlsl + @"
void main()
{
    outColor = textureLod(uColor, gl_FragCoord.xy * 4.0 / pc.frame.xy, 0.0);
}
";

    /// <summary>
    /// Режим 6 — свёртка ¼ в уровни атласа ⅛…1/64 (<see cref="SceneDofTargets"/>): тексель уровня
    /// k — среднее блока 2^k×2^k уровня ¼.
    /// </summary>
    private const string PrefilterCoarseFragmentSource = CommonGlsl + @"
void main()
{
    ivec2 fc = ivec2(gl_FragCoord.xy);
    ivec2 q = dofQuarterSize();
    for (int k = 1; k <= 4; ++k)
    {
        ivec3 r = dofCoarseRect(k);
        if (fc.x < r.x || fc.x >= r.x + r.y) continue;
        if (fc.y >= r.z) break;
        int n = 1 << k;
        ivec2 base = ivec2(fc.x - r.x, fc.y) * n;
        vec4 sum = vec4(0.0);
        float cnt = 0.0;
        for (int y = 0; y < n; ++y)
        {
            for (int x = 0; x < n; ++x)
            {
                ivec2 t = base + ivec2(x, y);
                if (t.x >= q.x || t.y >= q.y) continue;
                sum += texelFetch(uColor, t, 0);
                cnt += 1.0;
            }
        }
        outColor = cnt > 0.0 ? sum / cnt : vec4(0.0);
        return;
    }
    outColor = vec4(0.0);
}
";

    /// <summary>
    /// Режим 7 — источник анаморфных бликов: тексель — ярчайшая из ячеек ½ (4 по X, 7 строк по Y с гауссовым весом);
    /// яркость ячейки — сверх порога бликов, резкая часть — из полного кадра, размытая — из итога сбора.
    /// </summary>
    private const string FlareSourceFragmentSource = CommonGlsl + @"
float dofFlareWeight(float b, float luminous)
{
    if (b <= 0.0) return 0.0;
    return mix(max(b - pc.af.w, 0.0) / b, smoothstep(0.04, 0.5, b), clamp(luminous, 0.0, 1.0));
}

vec3 dofFlareCell(ivec2 h)
{
    ivec2 hm = ivec2(pc.frame.zw) - 1;
    h = clamp(h, ivec2(0), hm);
    vec4 g = texelFetch(uAux2, h, 0);
    float cv = floor((g.a + 0.5) / 64.0);
    float code = clamp((g.a - cv * 64.0) / 63.0, 0.0, 1.0) * 2.0 - 1.0;
    float blend = max(smoothstep(0.5, 1.5, abs(texelFetch(uCoc, h, 0).x)), min(cv, 1.0));
    vec3 sharp = vec3(0.0);
    float sharpB = 0.0;
    if (blend < 1.0)
    {
        ivec2 fm = ivec2(pc.frame.xy) - 1;
        for (int j = 0; j < 4; ++j)
        {
            vec4 t = texelFetch(uAux, min(h * 2 + ivec2(j & 1, j >> 1), fm), 0);
            vec3 c = dofToLinear(t.rgb);
            float b = max(max(c.r, c.g), c.b);
            float w = dofFlareWeight(b, t.a >= 0.54 ? 1.0 : 0.0);
            if (b * w > sharpB) { sharpB = b * w; sharp = c * w; }
        }
    }
    float gb = max(max(g.r, g.g), g.b);
    vec3 blurred = g.rgb * dofFlareWeight(gb, abs(code));
    return mix(sharp, blurred, blend);
}

void main()
{
    ivec2 fc = ivec2(gl_FragCoord.xy);
    vec3 best = vec3(0.0);
    float bestB = 0.0;
    for (int r = -3; r <= 3; ++r)
    {
        float g = exp(-float(r * r) / 4.5);
        for (int i = 0; i < 4; ++i)
        {
            vec3 c = dofFlareCell(ivec2(fc.x * 4 + i, fc.y + r)) * g;
            float b = max(max(c.r, c.g), c.b);
            if (b > bestB) { bestB = b; best = c; }
        }
    }
    outColor = vec4(best, 1.0);
}
";

    /// <summary>
    /// Режим 2 — сведение: итог сбора (билинейно из ½) с резким кадром по кружку пикселя и покрытию ближним,
    /// поверх — анаморфный блик; маска свечения итога — по долям света; результат переводится в sRGB.
    /// </summary>
    private const string CombineFragmentSource = CommonGlsl + @"
// Анаморфный блик: горизонтальная полоса от ярких точек, синеватая, с плавным спадом (uAux2 — источник бликов,
// тексель 8×2 px кадра — полоса непрерывна при шаге в тексель и тонка по вертикали).
vec3 dofFlareAt(vec2 p)
{
    if (pc.look.z <= 0.0) return vec3(0.0);
    const int n = 40;
    vec2 sz = vec2(textureSize(uAux2, 0));
    vec2 q0 = p / vec2(8.0, 2.0);
    float stepT = max(1.0, 0.18 * pc.frame.x / 8.0 / float(n));
    vec3 sum = vec3(0.0);
    for (int i = -n; i <= n; ++i)
    {
        float w = exp(-5.0 * abs(float(i)) / float(n));
        sum += textureLod(uAux2, (q0 + vec2(float(i) * stepT, 0.0)) / sz, 0.0).rgb * w;
    }
    float lum = dot(sum, vec3(0.2126, 0.7152, 0.0722));
    vec3 tint = mix(sum, vec3(0.35, 0.6, 1.0) * lum * 1.5, 0.75);
    // Сила: лампа яркостью 1 при 100 % даёт у себя полосу ~0,25 — блик видно на ночном кадре;
    // 0,018 было подобрано под пробную точку яркостью 50 и на настоящих приборах не давало ничего.
    return tint * (0.25 * pc.look.z);
}

void main()
{
    dofSetup();
    vec4 sharp = texelFetch(uColor, ivec2(gl_FragCoord.xy), 0);
    float coc = abs(dofCocOf(dofDistance(dofDepthAt(gl_FragCoord.xy))));
    vec2 hp = gl_FragCoord.xy * 0.5 - 0.5;
    vec2 f = fract(hp);
    ivec2 h0 = ivec2(floor(hp));
    ivec2 hmax = ivec2(pc.frame.zw) - 1;
    vec3 rgb = vec3(0.0);
    float cover = 0.0;
    vec2 lit = vec2(0.0);
    vec2 plain = vec2(0.0);
    for (int j = 0; j < 4; ++j)
    {
        ivec2 o = ivec2(j & 1, j >> 1);
        ivec2 t = clamp(h0 + o, ivec2(0), hmax);
        float w = (o.x == 1 ? f.x : 1.0 - f.x) * (o.y == 1 ? f.y : 1.0 - f.y);
        vec4 h = texelFetch(uAux, t, 0);
        float cv = floor((h.a + 0.5) / 64.0);
        vec2 sh = dofCodeShares(clamp((h.a - cv * 64.0) / 63.0, 0.0, 1.0) * 2.0 - 1.0);
        rgb += h.rgb * w;
        cover += min(cv, 1.0) * w;
        lit += sh * dofLum(h.rgb) * w;
        plain += sh * w;
    }
    float blend = max(smoothstep(0.5, 1.5, coc), cover);
    vec3 sharpLin = dofToLinear(sharp.rgb);
    vec3 flare = dofFlareAt(gl_FragCoord.xy);
    vec3 col = mix(sharpLin, rgb, blend) + flare;
    // Маска итога — по долям СВЕТА, а не смесью чисел альфы: см. dofMaskOf. Резкий пиксель без
    // блика — своя альфа как есть (кадр в фокусе байт в байт прежний).
    float outA = sharp.a;
    if (blend > 0.0 || dofLum(flare) > 1e-5)
    {
        vec2 sh = dofMaskShares(sharp.a);
        float ls = dofLum(sharpLin);
        float lb = dofLum(rgb);
        float lf = dofLum(flare);
        vec2 l = mix(sh * ls, lit, blend) + vec2(lf, 0.0);
        float total = mix(ls, lb, blend) + lf;
        vec2 share = total > 1e-5 ? clamp(l / total, 0.0, 1.0) : mix(sh, plain, blend);
        outA = dofMaskOf(share.x, share.y);
    }
    outColor = vec4(dofToSrgb(col), outA);
}
";

    /// <summary>Логгер.</summary>
    private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

    /// <summary>Слот привязки: идентификатор текстуры, представление и сэмплер.</summary>
    internal readonly struct Slot
    {
        /// <summary>Конструирует слот.</summary>
        public Slot(int id, ImageView view, Sampler sampler)
        {
            // Stores the three values unchanged, without checks, so zero view or sampler handles
            // are kept as given.
            Id = id;
            View = view;
            Sampler = sampler;
        }

        /// <summary>Идентификатор текстуры.</summary>
        public int Id { get; }

        /// <summary>Представление изображения.</summary>
        public ImageView View { get; }

        /// <summary>Сэмплер.</summary>
        public Sampler Sampler { get; }
    }

    /// <summary>Блокировка кэша наборов.</summary>
    private readonly object _setsLock = new();

    /// <summary>Кэш наборов дескрипторов по идентификаторам текстур шести привязок и ревизии.</summary>
    private readonly Dictionary<(int A, int B, int C, int D, int E, int F, ulong Rev), DescriptorSet> _sets = new();

    /// <summary>Ёмкость кэша наборов дескрипторов; пул вдвое больше.</summary>
    private const int MaxSets = 24;

    /// <summary>Признак валидности.</summary>
    public bool IsValid => _pipeline.Handle != 0;

    /// <summary>Конструирует пайплайн.</summary>
    public VkSceneDofPipeline(VkContext ctx, int mode)
    {
        // Throws before anything is registered, so a failed construction leaves no callback behind
        // in the context.
        _ctx = ctx ?? throw new ArgumentNullException(nameof(ctx));
        _mode = mode;
        _evictionCallback = Evict;
        // Registered before Create has run, so Evict may be called while no pool exists; its
        // zero-handle check covers that case.
        _ctx.RegisterTextureEviction(_evictionCallback);
    }

    /// <summary>Создаёт шейдеры, layout, пул и пайплайн для прохода рендера.</summary>
    public unsafe void Create(RenderPass renderPass)
    {
        // Releases everything from an earlier Create so a second call rebuilds from scratch;
        // Destroy also empties the set cache, so no cached set outlives its pool.
        Destroy();
        // Destroy снимает обратный вызов выселения — регистрируем его заново.
        _ctx.RegisterTextureEviction(_evictionCallback);
        var compiler = _ctx.ShaderCompiler;

        // A full-screen triangle without vertex data. Indices 0, 1 and 2 give g = (−1,−1), (3,−1)
        // and (−1,3), and with Y negated the clip positions are (−1,1), (3,1) and (−1,−3). That
        // one triangle covers the whole [−1,1] square, so gl_FragCoord walks every pixel of the
        // target.
        const string vs = @"#version 450
void main()
{
    vec2 g = vec2(gl_VertexIndex == 1 ? 3.0 : -1.0, gl_VertexIndex == 2 ? 3.0 : -1.0);
    gl_Position = vec4(g.x, -g.y, 0.0, 1.0);
}
";
        // Both stages use the vulkan1.3 target string. The fragment debug name ends with the mode
        // number, for example scene_dof_frag_1 for gather, so the shaders can be told apart.
        var v = compiler.Compile(vs, TorveRia.Common.Enums.Graphics.ShaderStageType.Vertex, Array.Empty<string>(),
            "vulkan1.3", "scene_dof_vert");
        // Every fragment source starts with the shared prelude: the bindings, the push block, the
        // distance and circle-of-confusion math, the sRGB conversions and the coarse-atlas
        // helpers. Editing a binding or push field there changes all eight shaders and must stay
        // in step with Bindings and PushConstantSize.
        var f = compiler.Compile(FragmentShaderSource(_mode), TorveRia.Common.Enums.Graphics.ShaderStageType.Fragment,
            Array.Empty<string>(), "vulkan1.3", "scene_dof_frag_" + _mode);
        // A compile failure is logged rather than thrown. After the Destroy above, every handle is
        // still zero, so IsValid stays false, while the eviction callback stays registered.
        if (!v.Success || !f.Success)
        {
            // Only one message is logged: the vertex error if it is non-null, otherwise the
            // fragment error.
            Logger.Error("VkSceneDofPipeline({Mode}): shader compile failed: {Error}", _mode,
                v.Error ?? f.Error);
            return;
        }

        // Modules are made before the descriptor and pipeline objects; if a later step throws,
        // they stay in the fields and the next Destroy or Dispose frees them.
        _vert = _ctx.ShaderModuleFactory.CreateShaderModule(v.Spirv);
        _frag = _ctx.ShaderModuleFactory.CreateShaderModule(f.Spirv);

        // Binding i is sampler i of the prelude: 0 uColor, 1 uDepth, 2 uAux, 3 uAux2, 4 uCoc, 5
        // uCoarse. Slots 2 and 3 change meaning per mode. Gather reads tiles from 2 and the
        // quarter frame from 3, the flare source reads the full frame from 2 and the gather result
        // from 3, and combine reads the gather result from 2 and the flare source from 3.
        var bindings = stackalloc DescriptorSetLayoutBinding[Bindings];
        // All bindings are fragment-only because the vertex shader samples nothing. The tiles
        // shader reads binding 4 (.y, the near-dominant 4×4 value): with a 40 px cap and 16 px
        // tiles, reach is 48 px, stride is max(4, ceil(48/16)) = 4 and n = 12, so it probes 25×25
        // points per tile.
        for (uint i = 0; i < Bindings; i++)
        {
            // Binding 5 is the coarse atlas laid out by dofCoarseRect. For a 1920×1080 frame the
            // quarter size is 480×270, and levels 1–4 sit side by side at x = 0, 240, 360 and 420,
            // with sizes 240×135, 120×68, 60×34 and 30×17.
            bindings[i] = new DescriptorSetLayoutBinding
            {
                Binding = i,
                DescriptorType = DescriptorType.CombinedImageSampler,
                DescriptorCount = 1,
                StageFlags = ShaderStageFlags.FragmentBit
            };
        }

        // BindingCount uses the same constant as the array, so the layout always declares exactly
        // the entries filled above.
        var layoutInfo = new DescriptorSetLayoutCreateInfo
        {
            SType = StructureType.DescriptorSetLayoutCreateInfo,
            BindingCount = Bindings,
            PBindings = bindings
        };
        // Pinning the field lets the API write the handle straight into _setLayout; if this
        // throws, the shader modules remain for Destroy to release.
        fixed (DescriptorSetLayout* pLayout = &_setLayout)
        {
            if (_ctx.Api.CreateDescriptorSetLayout(_ctx.Device, &layoutInfo, null, pLayout) != Result.Success)
                throw new InvalidOperationException("scene dof: descriptor set layout");
        }

        // The pool holds 2 × MaxSets × Bindings = 2 × 24 × 6 = 288 combined image sampler
        // descriptors, enough for 48 full sets: a full cache handed to deferred free leaves room.
        var poolSize = new DescriptorPoolSize
        {
            Type = DescriptorType.CombinedImageSampler,
            DescriptorCount = 2 * MaxSets * Bindings
        };
        // FreeDescriptorSetBit is what allows a single set to be returned to the pool, as Evict
        // does through DeferFreeDescriptorSet; without it Vulkan only allows resetting or
        // destroying the whole pool.
        var poolInfo = new DescriptorPoolCreateInfo
        {
            SType = StructureType.DescriptorPoolCreateInfo,
            Flags = DescriptorPoolCreateFlags.FreeDescriptorSetBit,
            MaxSets = 2 * MaxSets,
            PoolSizeCount = 1,
            PPoolSizes = &poolSize
        };
        fixed (DescriptorPool* pPool = &_pool)
        {
            if (_ctx.Api.CreateDescriptorPool(_ctx.Device, &poolInfo, null, pPool) != Result.Success)
                throw new InvalidOperationException("scene dof: descriptor pool");
        }

        // PName needs a null-terminated byte string. One unmanaged copy serves both stages and is
        // freed in finally once pipeline creation is over, whether creation succeeded or threw.
        var entryPtr = Marshal.StringToHGlobalAnsi("main");
        try
        {
            var stages = stackalloc PipelineShaderStageCreateInfo[2];
            stages[0] = new PipelineShaderStageCreateInfo
            {
                SType = StructureType.PipelineShaderStageCreateInfo,
                Stage = ShaderStageFlags.VertexBit,
                Module = _vert,
                PName = (byte*)entryPtr
            };
            stages[1] = new PipelineShaderStageCreateInfo
            {
                SType = StructureType.PipelineShaderStageCreateInfo,
                Stage = ShaderStageFlags.FragmentBit,
                Module = _frag,
                PName = (byte*)entryPtr
            };

            // No vertex buffers or attributes: positions come only from gl_VertexIndex.
            var vertexInput = new PipelineVertexInputStateCreateInfo
                { SType = StructureType.PipelineVertexInputStateCreateInfo };
            // Vertices 0, 1 and 2 form the single triangle that the vertex shader builds.
            var ia = new PipelineInputAssemblyStateCreateInfo
            {
                SType = StructureType.PipelineInputAssemblyStateCreateInfo,
                Topology = PrimitiveTopology.TriangleList
            };
            // Viewport and scissor are listed as dynamic states below, so these values are ignored
            // at draw time and the command buffer must set both before drawing.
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
            // Culling is off, so the winding, which the negated Y reverses, cannot drop the
            // triangle.
            var rasterizer = new PipelineRasterizationStateCreateInfo
            {
                SType = StructureType.PipelineRasterizationStateCreateInfo,
                PolygonMode = PolygonMode.Fill,
                LineWidth = 1,
                CullMode = CullModeFlags.None,
                FrontFace = FrontFace.CounterClockwise
            };
            // The sample count comes from the render pass so that the pipeline's multisample state
            // matches that pass's attachments.
            var multisample = new PipelineMultisampleStateCreateInfo
            {
                SType = StructureType.PipelineMultisampleStateCreateInfo,
                RasterizationSamples = _ctx.RenderPassSamples(renderPass)
            };
            // Fixed-function blending is off and the shader does its own mixing. Combine uses
            // blend = max(smoothstep(0.5, 1.5, |CoC|), near cover), so a pixel with a 1 px circle
            // and no near cover takes half the blurred colour.
            var blendAttachment = new PipelineColorBlendAttachmentState
            {
                ColorWriteMask = ColorComponentFlags.RBit | ColorComponentFlags.GBit |
                                 ColorComponentFlags.BBit | ColorComponentFlags.ABit,
                BlendEnable = false
            };
            // All four channels are written because alpha carries data. In gather it packs
            // ceil(cover·31)·64 + round(mask·63): cover 0.5 and mask 0.5 give 16·64 + 32 = 1056.
            // Combine and the flare source decode this by dividing by 64.
            var colorBlend = new PipelineColorBlendStateCreateInfo
            {
                SType = StructureType.PipelineColorBlendStateCreateInfo,
                AttachmentCount = 1,
                PAttachments = &blendAttachment
            };
            // Full-screen passes neither test nor write depth; the scene depth is read as a
            // texture through binding 1 instead.
            var depthStencil = new PipelineDepthStencilStateCreateInfo
            {
                SType = StructureType.PipelineDepthStencilStateCreateInfo,
                DepthTestEnable = false,
                DepthWriteEnable = false,
                DepthCompareOp = CompareOp.Always
            };
            // Dynamic viewport and scissor let one pipeline draw into targets of any size: the
            // full frame, the half frame, the tile grid or the atlas. The shaders index texels
            // from gl_FragCoord at that size.
            var dynStates = stackalloc DynamicState[2];
            dynStates[0] = DynamicState.Viewport;
            dynStates[1] = DynamicState.Scissor;
            var dynState = new PipelineDynamicStateCreateInfo
            {
                SType = StructureType.PipelineDynamicStateCreateInfo,
                DynamicStateCount = 2,
                PDynamicStates = dynStates
            };

            // A local copy gives PSetLayouts a stable address without pinning the field.
            var setLayoutHandle = _setLayout;
            // 112 bytes is seven vec4s of 16 bytes in declaration order: dp, lens, shape, frame,
            // look, af and hl. It fits within the 128-byte minimum that Vulkan guarantees, and the
            // range is fragment-only because only the fragment shader declares the block.
            var pushRange = new PushConstantRange
            {
                StageFlags = ShaderStageFlags.FragmentBit,
                Offset = 0,
                Size = PushConstantSize
            };
            // Through this layout the shaders get the lens values that dofSetup turns into focus
            // and scale. With autofocus on, a nearest centre depth of 5 units, af.y = 1000 and
            // af.z = 50 give sMm = 5000, focus 5 and scale af.x/4950. dofCocOf then yields
            // +0.5·scale at distance 10 and −scale at 2.5, both clamped to ±lens.z; a centre
            // showing only sky focuses at 10⁷ mm.
            var layoutCreate = new PipelineLayoutCreateInfo
            {
                SType = StructureType.PipelineLayoutCreateInfo,
                SetLayoutCount = 1,
                PSetLayouts = &setLayoutHandle,
                PushConstantRangeCount = 1,
                PPushConstantRanges = &pushRange
            };
            fixed (PipelineLayout* pl = &_layout)
            {
                if (_ctx.Api.CreatePipelineLayout(_ctx.Device, &layoutCreate, null, pl) != Result.Success)
                    throw new InvalidOperationException("scene dof: pipeline layout");
            }

            // The pipeline uses the default subpass 0 of the given render pass. The layouts it
            // uses must outlive it, which is why Destroy releases the pipeline first.
            var create = new GraphicsPipelineCreateInfo
            {
                SType = StructureType.GraphicsPipelineCreateInfo,
                StageCount = 2,
                PStages = stages,
                PVertexInputState = &vertexInput,
                PInputAssemblyState = &ia,
                PViewportState = &viewportState,
                PRasterizationState = &rasterizer,
                PMultisampleState = &multisample,
                PColorBlendState = &colorBlend,
                PDepthStencilState = &depthStencil,
                PDynamicState = &dynState,
                Layout = _layout,
                RenderPass = renderPass
            };
            // Creation goes through the context's pipeline cache, and the handle is written
            // straight into _pipeline, the field that IsValid reads.
            fixed (VkPipeline* pp = &_pipeline)
            {
                if (_ctx.Api.CreateGraphicsPipelines(_ctx.Device, _ctx.PipelineCache, 1, &create, null, pp) !=
                    Result.Success)
                    throw new InvalidOperationException("scene dof: pipeline");
            }

            // Logged only after every object has been created without throwing.
            Logger.Info("VkSceneDofPipeline({Mode}): created", _mode);
        }
        finally
        {
            // The entry-point string is no longer needed once pipeline creation has returned or
            // thrown.
            Marshal.FreeHGlobal(entryPtr);
        }
    }

    /// <summary>Выбрасывает наборы, ссылающиеся на выселенную текстуру.</summary>
    /// <param name="textureId">Идентификатор текстуры.</param>
    private void Evict(int textureId)
    {
        // Destroy clears the same cache under this lock, so eviction never walks the dictionary
        // while it is being emptied.
        lock (_setsLock)
        {
            // Nothing to release before Create has made a pool, after Destroy has zeroed it, or
            // when the cache is empty.
            if (_pool.Handle == 0 || _sets.Count == 0) return;
            // Matches are gathered first and removed in a second loop; the list is allocated
            // lazily, so a texture that no set uses costs no allocation.
            List<(int, int, int, int, int, int, ulong)> stale = null;
            foreach (var kvp in _sets)
            {
                // A set is stale if the texture fills any of the six bindings, whatever the
                // revision. Evicting id 7 drops both (7,3,…,rev 1) and (2,…,7,rev 4).
                if (kvp.Key.A == textureId || kvp.Key.B == textureId || kvp.Key.C == textureId ||
                    kvp.Key.D == textureId || kvp.Key.E == textureId || kvp.Key.F == textureId)
                {
                    (stale ??= new List<(int, int, int, int, int, int, ulong)>()).Add(kvp.Key);
                }
            }
            if (stale == null) return;
            foreach (var key in stale)
            {
                // Only keys really removed are released, and a zero handle is skipped; release
                // goes through the context together with the pool the set came from, rather than
                // freeing it here.
                if (_sets.Remove(key, out var set) && set.Handle != 0)
                    _ctx.DeferFreeDescriptorSet(_pool, set);
            }
        }
    }

    /// <summary>Освобождает ресурсы.</summary>
    private unsafe void Destroy()
    {
        // Unregistered first. Create registers the callback again after its own Destroy call, so
        // only Dispose leaves it unregistered.
        _ctx.UnregisterTextureEviction(_evictionCallback);
        var api = _ctx.Api;
        var dev = _ctx.Device;
        // Cached sets are dropped without freeing each one, since destroying the pool below
        // releases every set allocated from it.
        lock (_setsLock) _sets.Clear();
        // Release order is the pipeline, its layout, the pool, the set layout and then the
        // modules, so no object is destroyed while one built on it still exists.
        if (_pipeline.Handle != 0)
        {
            api.DestroyPipeline(dev, _pipeline, null);
            _pipeline = default;
        }

        if (_layout.Handle != 0)
        {
            api.DestroyPipelineLayout(dev, _layout, null);
            _layout = default;
        }

        if (_pool.Handle != 0)
        {
            // The pool goes through the context for immediate destruction, unlike single sets,
            // which Evict hands to deferred release.
            _ctx.DestroyDescriptorPoolNow(_pool);
            _pool = default;
        }

        if (_setLayout.Handle != 0)
        {
            api.DestroyDescriptorSetLayout(dev, _setLayout, null);
            _setLayout = default;
        }

        // Each handle is checked and reset to default, so repeated calls to Destroy do nothing
        // more.
        if (_vert.Handle != 0)
        {
            api.DestroyShaderModule(dev, _vert, null);
            _vert = default;
        }

        if (_frag.Handle != 0)
        {
            api.DestroyShaderModule(dev, _frag, null);
            _frag = default;
        }
    }

    /// <inheritdoc />
    public void Dispose()
    {
        // Same as Destroy, so it may follow a failed or repeated Create and may itself be called
        // more than once.
        Destroy();
    }

    /// <summary>Фрагментный glsl режима.</summary>
    internal static string FragmentShaderSource(int mode) => mode switch
    {
        ModeTiles => TilesFragmentSource,
        ModeGather => GatherFragmentSource,
        ModePrefilterHalf => PrefilterHalfFragmentSource,
        ModePrefilterQuarter => PrefilterQuarterFragmentSource,
        ModeCocPrefilter => CocPrefilterFragmentSource,
        ModePrefilterCoarse => PrefilterCoarseFragmentSource,
        ModeFlareSource => FlareSourceFragmentSource,
        _ => CombineFragmentSource
    };
}
