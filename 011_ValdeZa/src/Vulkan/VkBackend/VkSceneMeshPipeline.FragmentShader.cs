/*
 * Supplies the GLSL body of the scene-mesh fragment shader as a verbatim C# string returned by a
 * static property. The shader declares the fragment inputs, the colour output, the deferred-light
 * samplers and several helpers. Its main runs in a fixed order: material maps and alpha cutout, a
 * flat path for self-illuminated slots, then lit colour. Fixture light for the lit colour is
 * either reused from the deferred G-buffer targets or computed locally. After that come screen and
 * ray-traced reflection, tone mapping, window projectors, glass, lit windows, fog and the final
 * output. The text declares no version, push-constant block or helpers such as lsLightingFrame and
 * glassReflection, so it compiles only after source that declares them.
 */
using ValdeZa.Vulkan.VkBackend.Offscreen;
using ValdeZa.Vulkan.VkBackend.Shadows;
using Silk.NET.Core.Native;
using Silk.NET.Vulkan;
using Silk.NET.Vulkan.Extensions.KHR;
using BufferUsageFlags = Silk.NET.Vulkan.BufferUsageFlags;
using VertexInputRate = Silk.NET.Vulkan.VertexInputRate;

namespace ValdeZa.Vulkan.VkBackend;

internal sealed partial class VkSceneMeshPipeline : IDisposable
{
    /// <summary>
    /// Every derivative (dFdx, fwidth, normal mapping) is taken before any per-pixel discard, so a
    /// fragment hidden by the G-buffer only sets lsDeferredHidden and is discarded at the end of
    /// main. Deferred reuse needs bit 8 of reserved[13].z and a G-buffer point within 1 mm plus
    /// 1e-4 of the largest coordinate; at 50000 mm the tolerance is 6 mm. With bit 16, light is a
    /// bilinear mix of four half-resolution texels, falling back to local lighting below total
    /// weight 0.05. At gl_FragCoord.x 10.5, u is 5.0, f.x is 0, and only the left column carries
    /// weight.
    /// </summary>
    private static string FragmentMainSource { get => @"
layout(location = 0) in vec3 vWorldPos;
layout(location = 1) in vec3 vWorldNormal;
layout(location = 2) in vec2 vTexCoord;
layout(location = 3) flat in float vWindowSeed;

layout(location = 0) out vec4 FragColor;

// Зерно горящих окон: целая часть glass1.y; 4096 (MeshGlassParams.VertexWindowSeed) — зерно «из
// вершин»: у сводной модели «Местности» оно своё у каждого здания и едет длиной нормали.
float lsWindowSeed()
{
    float s = floor(pc.glass1.y);
    return s >= 4095.5 ? vWindowSeed : s;
}

// Цвет полупрозрачного фрагмента для смешивания One/OneMinusSrcAlpha:
// собственный цвет слота ослаблен непрозрачностью и оставшейся от отражения долей, а
// отражение ложится СЛАГАЕМЫМ — как у настоящего стекла, где блик и свет из-за него
// складываются. glassReflection отдаёт mix(base, refl, amount), отсюда
// refl·amount = glassed − base·(1 − amount). Без стекла (amount = 0) это ровно
// base·opacity, то есть прежние SrcAlpha/OneMinusSrcAlpha байт в байт.
vec3 glassPremultiplied(vec3 glassed, vec3 base, float amount, float opacity)
{
    return glassed - base * (1.0 - amount) * (1.0 - opacity);
}

// ── Блик неба ──
// Доля отражённого окружения для диэлектрика F0 = 0.04 — аналитическое приближение
// интеграла GGX по полусфере (Karis, «Physically Based Shading on Mobile»): у гладкой
// поверхности под скользящим углом — почти всё, по нормали — 4 %, у матовой меньше.
float lsEnvSpecularWeight(float rough, float ndv)
{
    const vec4 c0 = vec4(-1.0, -0.0275, -0.572, 0.022);
    const vec4 c1 = vec4(1.0, 0.0425, 1.04, -0.04);
    vec4 r = rough * c0 + c1;
    float a004 = min(r.x * r.x, exp2(-9.28 * ndv)) * r.x + r.y;
    vec2 ab = vec2(-1.04, 1.04) * a004 + r.zw;
    return lsSpecF0 * ab.x + ab.y;
}

// Небо в отражённом направлении у слота с «Бликом» — только в реалистичном режиме с
// освещением сцены (sunColor.w). Небо из панорамы и живой набор отражений (reserved[9].x) —
// сама карта окружения, размытая по шероховатости её мип-цепочкой (как матовость стекла),
// с силой неба и оттенком (reserved[9].yzw; яркость фона — у карты). Иначе — тот же свет
// неба, что освещает рассеянно: гармоники или полусфера вдоль отражённого луча.
// Шкала та же, что у рассеянного света (Kd·E без деления на π): равномерное небо L
// отражается как L·доля — так блик и свет неба в одной шкале.
vec3 lsSkySpecular(vec3 N, vec3 V, float rough, bool linearLight)
{
    LightingFrame f = lsLightingFrame(lsLightSlot());
    if (f.sunColor.w < 0.5)
        return vec3(0.0);
    float ndv = dot(N, V);
    if (ndv <= 0.0)
        return vec3(0.0);
    vec3 R = reflect(-V, N);
    vec3 sky;
    if (f.reserved[9].x > 0.5 && glassFrame.envParams.x > 0.5)
    {
        // Карта — в кодировке sRGB с яркостью фона; в линейном режиме перевести сам цвет.
        float bg = max(glassFrame.envParams.y, 1e-4);
        sky = lsAlbedo(glassEnvColor(R, rough) / bg, linearLight) * bg * f.reserved[9].yzw;
    }
    else if (f.sky.w > 0.5)
        sky = lsSkyIrradiance(R, f);
    else
        sky = mix(f.ground.rgb, f.sky.rgb, clamp(R.z * 0.5 + 0.5, 0.0, 1.0));
    return max(sky, vec3(0.0)) * lsEnvSpecularWeight(rough, min(ndv, 1.0));
}

// Горящие окна фасада «Местности»: альфа карты < 0.985 — это окно,
// стена — 1. Горит ли окно, решает хэш его КЛЕТКИ (окно и этаж по координатам карты) и
// зерна части: glass1.y — целая часть зерно, дробная доля горящих окон. Так у каждой части
// и у каждого прогона автотекстурирования своя раскладка. Цвет света — тёплый жилой или
// холодный офисный (glass1.w), яркость своя у каждого окна (±15 %).
float windowLit(float a, vec2 tc)
{
    if (pc.glass1.y <= 0.0 || pc.hasDiffuseTexture < 0.5 || a > 0.985) return 0.0;
    float share = fract(pc.glass1.y);
    float seed = lsWindowSeed();
    return lsWindowHash(lsWindowCell(tc), seed) < share ? 1.0 : 0.0;
}

vec3 windowLight(vec2 tc)
{
    vec2 cell = lsWindowCell(tc);
    float seed = lsWindowSeed();
    float k = lsWindowBrightness(cell, seed);
    // glass1.w — цвет света 0..1, у жилых комнат сдвинут на 2, у офисных на 4.
    float warmth = pc.glass1.w >= 3.5 ? pc.glass1.w - 4.0 : (pc.glass1.w >= 1.5 ? pc.glass1.w - 2.0 : pc.glass1.w);
    return lsWindowColor(cell, seed, warmth) * k * pc.glass1.z;
}

// Комнату домножают на свет окна; альбедо с лампой в среднем около 0.55, и множитель
// возвращает окну ту же яркость, что у плоского.
const float LS_ROOM_GAIN = 1.8;

// ── Отложенный свет ──
// Проход отложенного света посчитал свет точки G-буфера один раз на пиксель (VkDeferredLightPipeline, выход Packed) —
// та же lsFixtureLightingCoreEx, что fixtureLighting ниже, и то же V (к лампе камеры). Фрагмент берёт его, если в
// кадровом блоке слота стоит бит 8 reserved[13].z (VkFixtureLightBuffer.DeferredLightFrameBit) и в G-буфере под ним
// ТА ЖЕ поверхность: точка (до миллиметра), нормаль и блик совпали. Иначе (объект, которого в проходе глубины не
// было, — вырез по альфе, анимированное, светящееся; соседняя грань на стыке) свет считается здесь, как раньше.
layout(set = 1, binding = 14) uniform sampler2D lsDeferredPosHigh;
layout(set = 1, binding = 15) uniform sampler2D lsDeferredPosLow;
layout(set = 1, binding = 16) uniform usampler2D lsDeferredLight;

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


// Фрагмент лежит ЗА точкой G-буфера: под этим пикселем проход глубины записал поверхность ближе к
// глазу, значит, этот фрагмент закрыт. Буфер глубины этого может не различить: при камере у земли ближняя плоскость
// — десятки миллиметров, и на 100 м квант глубины D24 вырастает до сантиметра — листы фасада в сантиметре друг от
// друга (импорт DIALux) проходят тест LessOrEqual оба. Задний при этом считал свет заново (его точка с G-буфером
// не сходится) и мог лечь поверх переднего. Такой фрагмент свет не считает и в конце main отбрасывается: точка
// G-буфера хранится до сотых миллиметра — это тест глубины точнее самого буфера глубины.
bool lsDeferredHidden = false;
bool lsDeferredLightAt(vec3 P, vec3 N, float rough, int slot,
    out vec3 light, out float legacyMix, out vec3 specular, out float ao)
{
    light = vec3(0.0);
    legacyMix = 1.0;
    specular = vec3(0.0);
    ao = 1.0;
    if ((int(lsLightingFrame(slot).reserved[13].z + 0.5) & 8) == 0)
        return false;
    // Вспомогательный пиксель «четвёрки» мелкого треугольника: его цвет выбрасывается, а в G-буфере под ним чужая
    // поверхность — сверка не сошлась бы, и он тащил бы всю группу в полный расчёт света. Производные дальше берутся
    // только от входов (vWorldPos, vTexCoord), свет вспомогательного пикселя не нужен никому.
    if (gl_HelperInvocation)
        return true;
    ivec2 px = ivec2(gl_FragCoord.xy);
    vec4 high = texelFetch(lsDeferredPosHigh, px, 0);
    if (high.a < 0.9)
        return false;
    vec4 low = texelFetch(lsDeferredPosLow, px, 0);
    // 1000 — LightingDebugView.GBufferSceneUnitsPerStored (G-буфер хранит метры, сцена — миллиметры).
    vec3 Pg = (high.xyz + low.xyz) * 1000.0;
    vec3 aP = abs(P);
    float tol = 1.0 + 1.0e-4 * max(aP.x, max(aP.y, aP.z));
    if (any(greaterThan(abs(Pg - P), vec3(tol))))
    {
        // Точка G-буфера и фрагмент лежат на одном луче взгляда (тот же центр пикселя): кто дальше от глаза, тот
        // закрыт. Глаз — лампа камеры (у перспективной камеры это её положение); у ортокамеры лампа — не глаз,
        // её узнаём по gl_FragCoord.w = 1 и правило не применяем. Запас — миллиметр плюс погрешность float и
        // половинок G-буфера на этой дальности от центра мира.
        if (abs(gl_FragCoord.w - 1.0) > 1.0e-6)
        {
            vec3 toEye = pc.lightPos - P;
            float behind = dot(Pg - P, toEye) * inversesqrt(max(dot(toEye, toEye), 1.0e-12));
            if (behind > 1.0 + 2.0e-5 * max(aP.x, max(aP.y, aP.z)))
            {
                lsDeferredHidden = true;
                return true;
            }
        }
        return false;
    }
    // Та же точка, а нормаль чужая — фрагмент другой грани на РЕБРЕ (угол откоса, карниза, пилястры; грань, лёгшая в
    // ту же глубину). В G-буфер легла ДРУГАЯ грань этого пикселя — последняя из равных по глубине в том
    // же порядке вызовов, и в основном проходе она же ложится поверх. Свет этого фрагмента — чистая трата: он считал
    // ВЕСЬ свет сам, в полном разрешении и с полным бюджетом лучей, а рёбра — линии через весь кадр, и тяжёлый пиксель
    // держал каждую группу, через которую шла линия (у карниза Project2 0,6 % пикселей — больше половины «мешей»).
    // Такой фрагмент закрыт, как фрагмент за точкой G-буфера: свет не считает и в конце main отбрасывается.
    if (dot(lsOctDecode(vec2(high.a - 2.0, low.a)), N) < 0.99)
    {
        // Бит 32 reserved[13].z — VkFixtureLightBuffer.DeferredEdgeHideFrameBit (выключатель LS_DISABLE_DEFERRED_EDGE_HIDE).
        bool edgeHide = (int(lsLightingFrame(slot).reserved[13].z + 0.5) & 32) != 0;
        lsDeferredHidden = edgeHide;
        return edgeHide;
    }
    // Свет в дымке из прохода (бит 64): правая половина цели света, той же сборкой.
    if ((int(lsLightingFrame(slot).reserved[13].z + 0.5) & 64) != 0)
        lsDeferredHazeOffset = textureSize(lsDeferredLight, 0).x / 2;
    // Цель света в ½ разрешения (бит 16): свет — из 4 текселей той же поверхности; не набралось — сам.
    if ((int(lsLightingFrame(slot).reserved[13].z + 0.5) & 16) != 0)
    {
        if (!lsDeferredHalfGather(P, N, light, legacyMix, specular, ao))
            return false;
        if (rough < 0.0)
            specular = vec3(0.0);
        return true;
    }
    uvec4 q = texelFetch(lsDeferredLight, px, 0);
    vec2 a = unpackHalf2x16(q.x);
    vec2 b = unpackHalf2x16(q.y);
    vec2 c = unpackHalf2x16(q.z);
    vec2 d = unpackHalf2x16(q.w);
    // Блик точки посчитан с шероховатостью G-буфера (без блика — ноль): у слота без блика (подсветка выделения поверх
    // слота с бликом) его не берём. Свет точки от шероховатости не зависит.
    specular = rough >= 0.0 ? vec3(c, d.x) : vec3(0.0);
    light = vec3(a, b.x);
    legacyMix = b.y;
    ao = d.y;
    if (lsDeferredHazeOffset > 0)
    {
        lsDeferredHaze = lsDeferredHazeTexel(px);
        lsDeferredHazeOk = true;
    }
    return true;
}

// Экран 3D-сцены вблизи: тексель картинки — светодиод. Пока тексель мельче
// 4 px экрана, картинка прежняя; к 10 px проступает сетка: цвет клетки целиком (ближайший
// тексель) и тёмные зазоры между диодами. Сила — дробь glass0.x. Производные — до ветвлений.
vec3 lsLedScreenColor(vec3 kdPlain)
{
    float grid = clamp(-pc.glass0.x - 1.0, 0.0, 1.0);
    // «Пиксели вблизи» 0 % — ни размера текстуры, ни производных. Ветка по
    // push-константе — одна на весь вызов, производные ниже не теряются.
    if (grid <= 0.0)
        return kdPlain;
    vec2 ts = vec2(textureSize(diffuseTexture, 0));
    vec2 cell = vTexCoord * ts;
    vec2 fw = fwidth(cell);
    float texelPx = 1.0 / max(max(fw.x, fw.y), 1e-6);
    float near = smoothstep(4.0, 10.0, texelPx) * grid;
    if (near <= 0.0)
        return kdPlain;
    vec3 pix = pc.material.xyz * textureLod(diffuseTexture, (floor(cell) + 0.5) / ts, 0.0).rgb;
    vec2 d = abs(fract(cell) - 0.5) * 2.0;
    float soft = clamp(2.0 / texelPx, 0.02, 0.5);
    float lit = (1.0 - smoothstep(0.72 - soft, 0.72 + soft, d.x)) * (1.0 - smoothstep(0.72 - soft, 0.72 + soft, d.y));
    // Диод чуть ярче, зазор тёмный — средняя яркость клетки почти прежняя.
    vec3 led = pix * mix(0.2, 1.15, lit);
    return mix(kdPlain, led, near);
}

void main()
{
    vec3 Kd = pc.material.xyz;
    float illum = pc.material.w;

    // Карты материала — до выреза по альфе: карта нормалей берёт
    // производные, а после discard они не определены. Без карт — прежняя нормаль.
    int mapFlags = int(pc.extra2.z + 0.5);
    vec3 Nmapped = normalize(vWorldNormal);
    // Нормаль ГРАНИ — тоже до выреза по альфе: по ней луч отражения стекла и добора слота держится
    // над плоскостью треугольника, а не только над сглаженной вершинной нормалью.
    glassGeomN = cross(dFdx(vWorldPos), dFdy(vWorldPos));
    if ((mapFlags & 32) != 0 && illum < 0.5)
    {
        // Френель стекла — не ниже, чем у глади без карты (glassFresnelN).
        glassFresnelN = Nmapped;
        Nmapped = lsApplyNormalMap(Nmapped, vWorldPos, vTexCoord, mapFlags);
    }
    vec4 ormTexel = (mapFlags & 64) != 0 ? texture(ormMap, vTexCoord) : vec4(1.0);
    // Затенение из красного канала ORM (бит 12): гасит рассеянный
    // свет — фон, небо и блик неба; прямой свет закрывает своя тень. Без бита — единица.
    lsMaterialAo = (mapFlags & 4096) != 0 ? clamp(ormTexel.r, 0.0, 1.0) : 1.0;

    // Sample diffuse texture when available
    vec4 texel = vec4(1.0);
    if (pc.hasDiffuseTexture > 0.5)
    {
        texel = texture(diffuseTexture, vTexCoord);
        // Вырез по альфе карты: люди и деревья на прозрачном фоне.
        // 2 — карта с вырезом, 3 — только вырез (подсветка выделения, маска контура).
        if (pc.hasDiffuseTexture > 1.5 && texel.a < 0.5)
            discard;
        if (pc.hasDiffuseTexture > 2.5)
            texel = vec4(1.0);
        else
            Kd *= texel.rgb;
    }

    // Полупрозрачный САМОСВЕТЯЩИЙСЯ путь — плоский цвет мимо освещения. Им рисуются
    // оверлеи: превью-план эффекта проекции и тело заготовки прибора; цвет у них задан,
    // а не вылеплен освещением, и лепить его нельзя.
    //
    // Полупрозрачный слот МАТЕРИАЛА сюда не попадает: у него освещение считается ровно
    // так же, как у сплошного, и с непрозрачностью 99 % он обязан выглядеть как со 100 %.
    // Пока плоским рисовался ЛЮБОЙ полупрозрачный фрагмент, стена от одного процента
    // непрозрачности разом теряла свет и вспыхивала полной силой текстуры.
    if (pc.opacity < 0.999 && illum > 0.5)
    {
        // «Стекло» работает и здесь — а вернее, В ПЕРВУЮ ОЧЕРЕДЬ здесь:
        // окно дома это как раз полупрозрачный слот. Цвет уходит ПРЕМУЛЬТИПЛИЦИРОВАННЫМ
        // (см. glassPremultiplied), а отражение СКЛАДЫВАЕТСЯ со светом из-за стекла.
        vec3 flatBase = Kd * pc.extra.z;
        float glassAmount;
        // Без отражения СЦЕНЫ: самосветящийся слот стекла не несёт (GlassParamsFor →
        // None), а второй вызов полного glassReflection встраивал ещё одну копию трассировки со светом в
        // точке попадания — десятки секунд сборки конвейера. Окружение и вид «Окружение» — как были.
        vec3 glassed = glassReflectionEx(flatBase, vWorldPos, normalize(vWorldNormal), Kd,
            pc.extra2.z, pc.extra2.w, pc.glass0, pc.glass1, false, glassAmount);
        FragColor = vec4(glassPremultiplied(glassed, flatBase, glassAmount, pc.opacity), glassGlowMask);
        return;
    }

    // Self-illuminated: output material diffuse color directly.
    // illum ~1.0: метка свечения в альфе — полоса ОБЪЕКТОВ (BloomMask.ObjectAlpha),
    // своя цепочка свечения со своим размером и яркостью; у приборов
    // полоса своя, единица. illum ~2.0: самосветящийся без засветки (alpha=0).
    if (illum > 0.5)
    {
        float bloomAlpha = (illum < 1.5) ? 0.6 : 0.0;
        // Экран 3D-сцены: вблизи — сетка светодиодов, метка свечения — своя
        // (сила ореола «Свечения» экрана). Признак — glass0.x ≤ −1 (MeshGlassParams.PackedLedScreen).
        // Метку без сетки (нулевая сетка) ставит и текст сцены без текстуры — «Сила свечения»
        // выше 100 % (SceneTextGlow); сетке нужна картинка.
        if (pc.glass0.x < -0.5)
        {
            if (pc.hasDiffuseTexture > 0.5)
                Kd = lsLedScreenColor(Kd);
            if (illum < 1.5)
                bloomAlpha = pc.glass0.y;
        }
        // extra.z — сила свечения (1.0 = как раньше, без изменений).
        FragColor = vec4(Kd * pc.extra.z, bloomAlpha);
        return;
    }

    vec3 N = Nmapped;
    vec3 L = normalize(pc.lightPos - vWorldPos);
    float NdotL = max(dot(N, L), 0.0);

    // Фоновая добавка освещения сцены. Раньше она жила в GLSL стекла:
    // экранный марш вычищал по ней «фонарь камеры» из отражённого пикселя, и разъехаться
    // этим двум числам было нельзя. Марша не стало, а с ним и второго
    // потребителя: планарное зеркало — обычный кадр сцены, освещённый своей же камерой,
    // и вычищать из него нечего.
    vec3 ambient = vec3(0.15);
    // Тональная компрессия: в линейном режиме альбедо переводится
    // из sRGB, а итог — экспозиция и кривая в lsToDisplay. Выключенная — прежняя формула.
    bool linearLight = lsLinearLight(lsLightSlot());
    vec3 KdLit = lsAlbedo(Kd, linearLight);
    vec3 color = KdLit * pc.lightMultiply * (ambient * lsMaterialAo + vec3(NdotL));

    // Металличность слота: только у слота с
    // «Бликом» (extra.z освещённого пути). Металл не рассеивает — рассеянный свет гаснет
    // долей металличности, а блик окрашен цветом слота: F0 поднимается до яркости цвета,
    // оттенок ложится на блик. Металличность 0 — прежняя формула байт в байт. Только в
    // реалистичном режиме (params.z кадрового блока): в стандартном нет ни Солнца, ни пятен,
    // от которых металл бликует, и без этого условия он просто чернел бы.
    // Карта шероховатости/металличности: G множит шероховатость, B — металличность
    // слота (как roughnessFactor и metallicFactor в glTF). Без карты — единица.
    float metal = lsSpecRoughness() >= 0.0 && lsLightingFrame(lsLightSlot()).params.z > 0.5
        ? clamp(pc.extra.z * ormTexel.b, 0.0, 1.0) : 0.0;
    vec3 metalTint = vec3(1.0);
    if (metal > 0.0)
    {
        float kdMax = max(KdLit.r, max(KdLit.g, KdLit.b));
        lsSpecF0 = mix(0.04, clamp(kdMax, 0.04, 1.0), metal);
        metalTint = mix(vec3(1.0), KdLit / max(kdMax, 1e-3), metal);
    }

    // Свет от приборов: пятна лучей поверх старого освещения. Выключенный свет
    // отдаёт ноль и долю 1.0 — прежний цвет байт в байт.
    // Блик — от Солнца/Луны и пятен приборов, только у слота с
    // «Бликом»; складывается ПОВЕРХ цвета, без Kd: блик диэлектрика белый.
    float legacyMix = 1.0;
    vec3 specular = vec3(0.0);
    float specRough = lsSpecRoughness();
    if (specRough >= 0.0)
        specRough = clamp(specRough * ormTexel.g, 0.0, 1.0);
    // Отложенный свет: только у слота, чей свет G-буфер несёт целиком, — без карты нормалей и карты
    // ORM (G-буфер их не знает), не металл (свой F0 блика), сплошной (полупрозрачное в проход глубины не идёт).
    // Отладочный вид берёт свет, посчитанный ЗДЕСЬ (LS_DEBUG_REUSE_LIGHT), — отложенный
    // свет его не несёт, поэтому при отладочном виде точка считается сама.
    vec3 fixtureLight = vec3(0.0);
    vec3 backLight = vec3(0.0);
    float deferredAo;
    if (lsDebugMode(lsLightSlot()) == 0 && metal <= 0.0 && pc.opacity >= 0.999 && (mapFlags & (32 | 64 | 4096)) == 0
        && lsDeferredLightAt(vWorldPos, N, specRough, lsLightSlot(), fixtureLight, legacyMix, specular, deferredAo))
        lsPointAo = deferredAo;
    else
    {
        // Свет лицевой стороны и свет с ОБРАТНОЙ стороны полупрозрачного слоя (бывший
        // lsBackLight) — ОДИН вызов lsFixtureLightingCoreEx в цикле: драйвер встраивает
        // каждый вызов со всеми тенями и лучами, и второй вызов удваивал самую тяжёлую часть шейдера.
        int lightPasses = pc.opacity < 0.999 ? 2 : 1;
        LS_DONT_UNROLL for (int lp = 0; lp < lightPasses; lp++)
        {
            bool backSide = lp == 1;
            float lpMix;
            vec3 lpSpec;
            vec3 lpLight = lsFixtureLightingCoreEx(vWorldPos, backSide ? -N : N, lsLightSlot(),
                backSide ? vec3(0.0, 0.0, 1.0) : normalize(pc.lightPos - vWorldPos), backSide ? -1.0 : specRough,
                true, !backSide, lpMix, lpSpec);
            if (backSide)
                backLight = lpLight;
            else
            {
                fixtureLight = lpLight;
                legacyMix = lpMix;
                specular = lpSpec;
            }
        }
    }
    // «Отражения» слота: отражение по кадру — то, что было в прошлом кадре этого
    // вьюпорта, вместе с приборами и свечением. Только у слота без «Стекла» (у стекла своё отражение
    // в glassReflection). Где отражение найдено, оно ЗАМЕНЯЕТ блик неба (небо там заслонено);
    // складывается после тональной кривой — снимок кадра уже в её шкале.
    vec3 ssrV = normalize(pc.lightPos - vWorldPos);
    vec4 ssrColor = vec4(0.0);
    float ssrWeight = 0.0;
    // Полупрозрачный слот без «Стекла» по кадру не отражает — слои стёкол друг над
    // другом гнали луч на каждый слой (проход «прозрачные» 1 → 12 мс GPU); и луч не идёт, где доля
    // отражения всё равно меньше 1 %.
    float ssrNdotV = dot(N, ssrV);
    if (specRough >= 0.0 && (int(pc.extra2.z + 0.5) & 3) == 0 && pc.extra2.w > 0.001 && pc.opacity >= 0.999
        && ssrNdotV > 0.0
        && lsScreenReflectionShare(lsEnvSpecularWeight(specRough, ssrNdotV), pc.extra2.w, specRough)
           * lsSsrRoughFade(specRough) > 0.01)
    {
        // Над ГРАНЬЮ, а не только над нормалью с картой и сглаживанием: иначе добор лучом уходил под
        // поверхность, сквозь щели стыков к приборам за ней.
        vec3 ssrR = glassLiftAboveFace(reflect(-ssrV, N), ssrV);
        ssrWeight = lsScreenReflection(vWorldPos, N, ssrR, ssrV, specRough, lsLightSlot(), true, ssrColor);
        // Чего в кадре нет (за краем, за предметом), на RTX добирает ЛУЧ — гибрид, как
        // SSR + трассировка у UE: отражение не обрезается краем кадра и не меняется от поворота камеры.
        // Промах — небо, как раньше.
        // reserved[26].z — выключатель LS_DISABLE_SSR_RAY_FALLBACK, glassFrame.rayTrace.x — TLAS готов.
        // Вес по кадру уже несёт гашение шероховатостью (lsSsrRoughFade) — добор
        // сравнивается с ним, а не с 1, и вес не поднимает выше него: иначе у шероховатости > 0,75
        // луч шёл и там, где отражение в кадре найдено, и отменял гашение (шов «размытое ↔ резкое»).
        // Добор размывается ТЕМ ЖЕ конусом шероховатости, что отражение по кадру
        // (lsSsrConeTan): лучи разбросаны по конусу шумом пикселя (по кадру он поворачивается при
        // накоплении TAA/FSR 3 — reserved[26].w). Один луч по зеркальному направлению давал резкое
        // отражение, и там, где кончалось найденное в кадре (верх здания за краем кадра, стекло, прибор),
        // размытое обрывалось резким — «сначала размывает, потом чётко обрезается».
        float ssrFade = lsSsrRoughFade(specRough);
        if (ssrWeight < ssrFade * 0.999 && glassFrame.rayTrace.x > 0.5 && (int(lsLightingFrame(lsLightSlot()).reserved[26].z + 0.5) & 1) != 0)
        {
            LightingFrame rtf = lsLightingFrame(lsLightSlot());
            float rtCone = lsSsrConeTan(specRough);
            bool rtAccum = rtf.reserved[26].w > 0.5;
            // В log-16 добор 2 лучами при FSR 3 стоил 45 мс из 82 прохода «меши» (у каждого луча
            // в точке попадания — весь свет приборов). При накоплении TAA/FSR 3 луч ОДИН — шум конуса
            // сходится по кадрам; без накопления — 2.
            int rtRays = rtCone <= 0.02 || rtAccum ? 1 : 2;
            float rtSeed = rtAccum ? rtf.reserved[14].w : 0.0;
            vec3 rtT = normalize(abs(ssrR.z) < 0.9 ? cross(ssrR, vec3(0.0, 0.0, 1.0)) : cross(ssrR, vec3(1.0, 0.0, 0.0)));
            vec3 rtB = cross(ssrR, rtT);
            float rtU0 = lsShadowIgn(rtSeed, 13.0);
            float rtRot = lsShadowIgn(rtSeed, 17.0) * 6.2831853;
            glassRtBudget = GLASS_RT_PIXEL_CANDIDATES;
            glassRtRayShare = GLASS_RT_PIXEL_CANDIDATES / 4;
            vec4 rtSum = vec4(0.0);
            float rtHits = 0.0;
            for (int i = 0; i < rtRays; i++)
            {
                vec3 dir = ssrR;
                if (rtRays > 1 || rtCone > 0.02)
                {
                    float u = (float(i) + rtU0) / float(rtRays);
                    float ang = float(i) * 2.39996323 + rtRot;
                    dir = normalize(ssrR + (rtT * cos(ang) + rtB * sin(ang)) * (rtCone * sqrt(u)));
                    // Луч не уходит под свою поверхность.
                    float above = dot(dir, N);
                    if (above < 0.02) dir = normalize(dir + N * (0.02 - above));
                    dir = glassLiftAboveFace(dir, ssrV);
                }
                vec4 rt;
                if (glassTrace(vWorldPos, N, dir, 1.0e7, glassFrame.rayTrace.y, specRough, rt))
                {
                    rtSum += vec4(max(rt.rgb, vec3(0.0)), rt.a);
                    rtHits += 1.0;
                }
            }
            if (rtHits > 0.0)
            {
                // Найденное в кадре и добор складываются долями: попавшие лучи добирают свою долю промаха.
                float ssrFound = clamp(ssrWeight / max(ssrFade, 1.0e-4), 0.0, 1.0);
                float rtShare = (1.0 - ssrFound) * rtHits / float(rtRays);
                float total = ssrFound + rtShare;
                vec4 rtAvg = rtSum / rtHits;
                ssrColor = vec4((ssrColor.rgb * ssrFound + rtAvg.rgb * rtShare) / max(total, 1.0e-4),
                                ssrFound >= rtShare ? ssrColor.a : rtAvg.a);
                ssrWeight = ssrFade * total;
            }
        }
    }
    // Блик неба: глянец отражает небо, а не только Солнце и пятна.
    if (specRough >= 0.0)
        specular += lsSkySpecular(N, normalize(pc.lightPos - vWorldPos), specRough, linearLight) * lsPointAo * lsMaterialAo
            * (1.0 - ssrWeight);
    color = (color * legacyMix + KdLit * fixtureLight) * (1.0 - metal) + specular * metalTint;

    // Интерьер за стеклом: то, что ЗА стеклом, — картинка с параллаксом,
    // она подменяет основу цвета; блик и отражение стекла ложатся поверх. Условие —
    // push-константа (одинаковая у всех пикселей), поэтому производные здесь законны.
    // Не светящийся интерьер освещён тем же светом, что белая поверхность стекла.
    float interiorGlow = 0.0;
    if (lsInteriorOn())
    {
        vec3 inside = glassInterior(vTexCoord, vWorldPos, pc.lightPos,
            dFdx(vWorldPos), dFdy(vWorldPos), dFdx(vTexCoord), dFdy(vTexCoord)) * pc.glass1.w;
        vec3 insideLit = lsAlbedo(inside, linearLight);
        if (lsInteriorEmissive())
            interiorGlow = 0.6;
        else
            insideLit *= pc.lightMultiply * (ambient + vec3(NdotL)) * legacyMix + fixtureLight;
        color = insideLit + specular;
    }
    // Полупрозрачный слой пропускает свет ламп с обратной стороны: лампа за
    // стеклом подсвечивает его — окно светится, и пятно вокруг лампы видно сквозь стекло.
    // Свет окрашен ОТТЕНКОМ слота (самый яркий канал — единица): тёмный по умолчанию цвет
    // стекла иначе гасил бы его. В итог он идёт через litBase, то есть с долей
    // непрозрачности: чем «молочнее» стекло, тем больше света оно рассеивает к зрителю.
    // Без ламп и приборов (стандартный режим) — ноль, прежняя картинка байт в байт.
    if (pc.opacity < 0.999)
    {
        vec3 tint = Kd / max(max(Kd.r, max(Kd.g, Kd.b)), 1e-3);
        color += lsAlbedo(tint, linearLight) * backLight;   // lsBackLight — посчитан вместе с лицевым светом
    }
    // Карта излучения : слот светит сам цветом карты поверх
    // освещённого цвета — вывески, экраны, подсветка. В реалистичном режиме — в линейном свете
    // до тональной кривой; яркие места получают метку свечения объектов (ниже).
    float emissionGlow = 0.0;
    if ((mapFlags & 8192) != 0)
    {
        vec3 emission = lsAlbedo(texture(emissionMap, vTexCoord).rgb, linearLight)
            * (float(((mapFlags >> 14) & 15) + 1) * 0.25);
        color += emission;
        if (max(emission.r, max(emission.g, emission.b)) > 0.1)
            emissionGlow = 0.6;
    }
    if (linearLight)
        color = lsToDisplay(color, lsLightSlot());

    // «Отражения» слота: доля — от Френеля (как у блика неба) до ЗЕРКАЛА по
    // «Отражаемости» слота (extra2.w у слота без стекла) и гладкости, lsScreenReflectionShare. Отражение
    // ЗАМЕЩАЕТ свой цвет этой долей: голый Френель диэлектрика — 4 % по нормали от снимка в шкале
    // экрана, и на тёмном полу отражения не было видно вовсе. Отражённый прибор метится свечением
    // приборов по галочке «Отражать свечение» — как у стекла.
    float ssrGlow = 0.0;
    if (ssrWeight > 0.0)
    {
        float ssrAmount = ssrWeight * lsScreenReflectionShare(
            lsEnvSpecularWeight(specRough, clamp(dot(N, ssrV), 0.0, 1.0)), pc.extra2.w, specRough);
        color = mix(color, ssrColor.rgb * metalTint, ssrAmount);
        if (glassFrame.rayTrace.w > 0.5 && ssrColor.a >= 0.75 && ssrAmount > 0.02)
            ssrGlow = 1.0;
    }

    // «Проекторы окон» (эффект «Окна здания»): окна по осям проектора на точках модели внутри его
    // объёма. Условие — кадровый блок и push-константа (одно на весь вызов), поэтому производные здесь законны.
    // Самосветящиеся оверлеи (заготовки приборов, превью эффектов, маска контура) окон не получают.
    // Окна — то, что видно СКВОЗЬ стекло: окно подменяет основу ДО отражения, а долю, которую
    // отражение у основы забрало, возвращает СЛАГАЕМЫМ после него: свет из-за стекла складывается с
    // отражением, а не прячется под ним и не закрывает его. Окна поверх отражения раньше стирали RTX-отражения
    // фасада; окна под ним пропадали у стекла с отражаемостью от 0,5 — у башни под углом это почти зеркало.
    float wpGlow = 0.0;
    float wp = 0.0;
    vec3 wpColor = vec3(0.0);
    if (pc.material.w < 0.5 && lsWinProjActive(lsLightSlot()))
    {
        vec3 wpDpx = dFdx(vWorldPos);
        vec3 wpDpy = dFdy(vWorldPos);
        float wpShare;
        bool wpGlass = (int(pc.extra2.z + 0.5) & 3) != 0;
        wp = lsWinProj(lsLightSlot(), vWorldPos, vWorldNormal, pc.lightPos, wpDpx, wpDpy, wpGlass,
            wpColor, wpShare);
        if (wp > 0.0)
        {
            color = mix(color, wpColor, wp);
            // Метка свечения — род пикселя, а не величина: полутон перехода из полосы объектов не выпадает.
            wpGlow = wp >= 0.5 ? wpShare : 0.0;
        }
    }
    // «Стекло»: отражение поверх посчитанного цвета. Выключенное
    // отдаёт цвет как есть — прежняя картинка байт в байт.
    vec3 litBase = color;
    float glassAmount;
    color = glassReflection(color, vWorldPos, N, Kd,
        pc.extra2.z, pc.extra2.w, pc.glass0, pc.glass1, glassAmount);
    // Свет окна из-за стекла — слагаемым к отражению: итог окна = окно + отражение × долю.
    // Без стекла (доля 0) и вне окна (wp = 0) — прежняя картинка байт в байт.
    if (wp > 0.0)
        color += wpColor * (wp * glassAmount);

    // Комнаты за окнами: производные позиции и координат карты снимаются ЗДЕСЬ,
    // на общем потоке управления (условие — push-константа, одинаковое у всех пикселей):
    // внутри ветвления по пикселю они не определены.
    bool rooms = pc.glass1.w >= 1.5 && pc.glass1.y > 0.0 && pc.hasDiffuseTexture > 0.5;
    vec3 dpx = vec3(0.0);
    vec3 dpy = vec3(0.0);
    vec2 dtx = vec2(0.0);
    vec2 dty = vec2(0.0);
    if (rooms)
    {
        dpx = dFdx(vWorldPos);
        dpy = dFdy(vWorldPos);
        dtx = dFdx(vTexCoord);
        dty = dFdy(vTexCoord);
    }

    // Горящее окно светит само и уходит в свечение полосой ОБЪЕКТОВ.
    float win = windowLit(texel.a, vTexCoord);
    if (win > 0.0)
    {
        vec3 windowColor = windowLight(vTexCoord);
        if (rooms)
        {
            vec3 roomEmit;
            float roomDetail;
            vec3 room = windowRoom(vTexCoord, vWorldPos, pc.lightPos, dpx, dpy, dtx, dty,
                lsWindowSeed(), pc.glass1.w >= 3.5 ? 1.0 : 0.0, roomEmit, roomDetail);
            vec3 inside = windowColor * room * LS_ROOM_GAIN + roomEmit * pc.glass1.z;
            windowColor = mix(windowColor, inside, roomDetail);
        }
        color = mix(color, windowColor, win);
    }
    float glowOut = max(max(max(max(max(glassGlowMask, win * 0.6), interiorGlow), emissionGlow), ssrGlow),
        wpGlow * 0.6);

    // Высотная дымка: поверх ВСЕГО, что видно в этой точке, —
    // отражения, горящих окон, — и у полупрозрачного слота и для основы, и для итога.
    // Выключенная дымка отдаёт цвет как есть.
    // Свет источников в дымке — столбы фонарей и ореолы до этой точки; основе
    // полупрозрачного он не нужен: он лёг бы дважды поверх того, что за стеклом.
    // Свет в дымке у фрагмента, закрытого точкой G-буфера (lsDeferredHidden), не считается вовсе:
    // фрагмент в конце main отбрасывается. Посчитанный проходом отложенного света — берётся оттуда.
    if (lsDeferredHazeOk)
        color = lsAddHazeLight(lsApplyFog(color, vWorldPos, lsLightSlot()), lsDeferredHaze, lsLightSlot());
    else if (!lsDeferredHidden)
        color = lsApplyFogLit(color, vWorldPos, lsLightSlot());
    if (pc.opacity < 0.999)
        litBase = lsApplyFog(litBase, vWorldPos, lsLightSlot());

    // Альфа значит РАЗНОЕ у сплошного и у полупрозрачного фрагмента, и это не небрежность:
    //  • у сплошного она уходит в кадр МАСКОЙ СВЕЧЕНИЯ (0 — этот пиксель в засветку не идёт);
    //  • у полупрозрачного слота — тоже маской, только идёт она в кадр МАКСИМУМОМ с тем, что
    //    там уже лежит; вес «того, что за стеклом» прозрачный вариант конвейера берёт из
    //    константы смешивания — непрозрачности слота.
    // Метка — glassGlowMask: единица, только когда стекло отражает прибор и включено
    // «Отражать свечение приборов»; иначе ноль, то есть прежняя картинка байт в байт.
    // Прозрачность стекла — ровно его непрозрачность, а не «непрозрачность плюс доля
    // отражения»: отражение СКЛАДЫВАЕТСЯ со светом из-за стекла, а не закрывает его.
    // Цвет полупрозрачного фрагмента поэтому премультиплицирован.
    // Фрагмент за точкой G-буфера (lsDeferredLightAt) — закрыт ближней поверхностью. Отбрасывается
    // здесь, после всех производных: discard раньше оставил бы соседей по четвёрке без них.
    if (lsDeferredHidden)
        discard;
    // Отладочный вид освещения: подменяет цвет целиком, без свечения.
    bool debugView;
    // G-буфер снимка визуализатора: альбедо в свете кадра и шероховатость блика.
    lsDebugKd = KdLit * (1.0 - metal);
    lsDebugRough = specRough;
    vec3 debugColor = lsDebugView(color, vWorldPos, N, normalize(pc.lightPos - vWorldPos), lsLightSlot(), debugView);
    if (debugView)
    {
        // Альфа — 0 у обычных отладочных видов, у видов G-буфера — их служебное число.
        FragColor = vec4(debugColor * pc.opacity, lsDebugAlpha);
        return;
    }

    FragColor = (pc.opacity < 0.999)
        ? vec4(glassPremultiplied(color, litBase, glassAmount, pc.opacity), glowOut)
        : vec4(color, glowOut);
}
"; }
}
