/*
 * Holds the GLSL text for screen-space reflections taken from the previous frame's color snapshot,
 * stored as C# string constants. Declarations splices MarchDeclarations in after the two sampler
 * bindings, so lsSsrMarch is declared before lsScreenReflection calls it. lsScreenReflection
 * projects P through the matrix rows reserved[20..23] and first tries a hit from the
 * half-resolution pass, softening that pass's found/missed border. Failing that, it jitters R
 * inside the roughness cone and marches the depth snapshot itself. It then blurs the hit color by
 * ray length times cone tangent. The text calls LightingFrame, lsLightingFrame,
 * lsScreenAoDistance, lsScreenAoDepth and lsShadowIgn, so the assembled shader must declare them
 * before this text.
 */
namespace ValdeZa.Vulkan.VkBackend;

/// <summary>
/// The class holds only constant strings and no runtime state. The concatenation order matters
/// because GLSL requires a function to be declared before any call to it.
/// </summary>
internal static class VkScreenReflectionGlsl
{
    /// <summary>
    /// Return conventions: lsSsrHalfLookup gives −1 when no texel is usable, and the caller then
    /// marches itself; it gives 0 for a miss. A reserved[1].w above 1.5 turns that −1 into 0, so no
    /// ray of its own runs. Worked numbers: rough 0.5 gives cone tangent 0.5²×1.2 = 0.3, while
    /// rough 1 clamps to 1. A hit 40 px away then blurs with radius 12 px: lod log2 12 ≈ 3.58, four
    /// taps at level 2.58, offset 6 px. Share with fresnel 0.04, reflectivity 1 and rough 0.5 is
    /// mix(0.04, 1, 0.75) = 0.76.
    /// </summary>
    public const string Declarations = @"
// ── Отражения по кадру (VkScreenReflectionGlsl) ──
// Снимок цвета прошлого кадра этого вьюпорта: полный кадр, мип-цепочка, альфа — метка свечения
// (прибор — 1). Пока снимка нет — текстура света; читается только при reserved[26].x.
layout(set = 1, binding = 8) uniform sampler2D lsScreenColor;
// Точки попадания прохода в ½ разрешения (VkScreenReflectionHalf): (uv, вес, дальность точки);
// дальность ≤ 0 — тексель негоден. Пока прохода нет — текстура света; читается только при reserved[1].w.
layout(set = 1, binding = 9) uniform sampler2D lsSsrHalf;
" + VkScreenReflectionGlsl.MarchDeclarations + @"

vec4 lsSsrClip(vec3 S, LightingFrame f)
{
    vec4 p = vec4(S, 1.0);
    return vec4(dot(f.reserved[20], p), dot(f.reserved[21], p), dot(f.reserved[22], p), dot(f.reserved[23], p));
}

// Тангенс полуугла конуса отражения по шероховатости: у GGX ширина лепестка ~ α = r²,
// как у конуса размытия в UE. Шероховатость РАЗМЫВАЕТ отражение этим конусом, а не гасит его.
float lsSsrConeTan(float rough)
{
    float a = clamp(rough, 0.0, 1.0);
    return min(a * a * 1.2, 1.0);
}

// Гашение отражения по кадру к полной шероховатости: до 0,75 — без гашения (там работает размытие).
float lsSsrRoughFade(float rough)
{
    return 1.0 - smoothstep(0.75, 1.0, rough);
}

// Доля отражения по кадру у слота с «Отражениями»: от физической (fresnel — доля
// окружения по Френелю и шероховатости) до зеркала по «Отражаемости» 0…1. Шероховатость здесь гасит
// мягко (1 − r²): у UE шероховатость отражение РАЗМЫВАЕТ, а не убирает — размытие даёт конус в
// lsScreenReflection. Отражаемость 0 — голый Френель (4 % по нормали у диэлектрика).
float lsScreenReflectionShare(float fresnel, float reflectivity, float rough)
{
    float r = clamp(rough, 0.0, 1.0);
    return clamp(mix(fresnel, 1.0, clamp(reflectivity, 0.0, 1.0) * (1.0 - r * r)), 0.0, 1.0);
}

// Пиксель снимка — помощник: линии-помощники, сетка, кривые сплайнов, гизмо пишут в
// HDR-кадр альфу BloomMask.HelperAlpha (−4), и в снимке она остаётся отрицательной. В отражение они
// попадать не должны — у UE помощники редактора в SSR тоже не видны. Порог −0,5: на уровне цепочки
// метка смешана с соседями, и тексель, где помощника меньше восьмой доли, ещё берётся.
bool lsSsrHelper(float a) { return a < -0.5; }

// Цвет снимка в точке uv, размытый кругом радиуса radiusPx пикселей снимка: уровень
// цепочки под радиус и четыре выборки крестом на полрадиуса — без них крупный уровень мипа
// проступал бы квадратами. Альфа (метка свечения) — размытая теми же выборками: из
// резкого уровня метка прибора ложилась на пол резкими точками, и свечение отражённых приборов не
// размывалось вместе с отражением; у резкого отражения (уровень 0) — как была. Помощник в точке — ищется
// соседний пиксель без него (на 2 px крестом); не нашёлся — альфа −1: отражения тут нет (небо).
vec4 lsSsrBlurred(vec2 uv, float radiusPx, float maxLod)
{
    vec2 size = vec2(textureSize(lsScreenColor, 0));
    float lod = clamp(log2(max(radiusPx, 1.0)), 0.0, maxLod);
    float a = textureLod(lsScreenColor, uv, 0.0).a;
    if (lsSsrHelper(a))
    {
        vec2 px = 2.0 / size;
        vec2 alt[4] = vec2[4](vec2(px.x, 0.0), vec2(-px.x, 0.0), vec2(0.0, px.y), vec2(0.0, -px.y));
        bool found = false;
        for (int i = 0; i < 4 && !found; i++)
        {
            float ai = textureLod(lsScreenColor, uv + alt[i], 0.0).a;
            if (!lsSsrHelper(ai))
            {
                uv += alt[i];
                a = ai;
                found = true;
            }
        }
        if (!found)
            return vec4(0.0, 0.0, 0.0, -1.0);
    }
    if (lod < 0.5)
        return vec4(max(textureLod(lsScreenColor, uv, 0.0).rgb, vec3(0.0)), a);
    vec2 o = vec2(radiusPx * 0.5) / size;
    float l = max(lod - 1.0, 0.0);
    vec4 t0 = textureLod(lsScreenColor, uv + vec2(o.x, o.y), l);
    vec4 t1 = textureLod(lsScreenColor, uv + vec2(-o.x, o.y), l);
    vec4 t2 = textureLod(lsScreenColor, uv + vec2(o.x, -o.y), l);
    vec4 t3 = textureLod(lsScreenColor, uv + vec2(-o.x, -o.y), l);
    // Выборка, где на уровне цепочки заметен помощник, в размытие не идёт.
    vec4 w = vec4(lsSsrHelper(t0.a) ? 0.0 : 1.0, lsSsrHelper(t1.a) ? 0.0 : 1.0,
                  lsSsrHelper(t2.a) ? 0.0 : 1.0, lsSsrHelper(t3.a) ? 0.0 : 1.0);
    float sw = w.x + w.y + w.z + w.w;
    if (sw <= 0.0)
        return vec4(max(textureLod(lsScreenColor, uv, 0.0).rgb, vec3(0.0)), a);
    vec3 c = t0.rgb * w.x + t1.rgb * w.y + t2.rgb * w.z + t3.rgb * w.w;
    float ab = max(t0.a, 0.0) * w.x + max(t1.a, 0.0) * w.y + max(t2.a, 0.0) * w.z + max(t3.a, 0.0) * w.w;
    return vec4(max(c / sw, vec3(0.0)), ab / sw);
}

// Точка попадания из прохода в ½ разрешения (VkScreenReflectionHalf, привязка 9): из четырёх
// текселей вокруг uv0 — тот, чья дальность ближе к своей (distP). Годного нет (край предмета, точки не было
// в прошлом кадре, стекло — его нет в глубине) — −1, и вызывающий идёт лучом сам. Промах — 0.
float lsSsrHalfLookup(vec2 uv0, float distP, out vec2 uvHit)
{
    uvHit = vec2(0.0);
    ivec2 hs = textureSize(lsSsrHalf, 0);
    ivec2 b = ivec2(floor(uv0 * vec2(hs) - 0.5));
    vec4 best = vec4(0.0, 0.0, 0.0, -1.0);
    float bestErr = 1e30;
    for (int k = 0; k < 4; k++)
    {
        ivec2 t = clamp(b + ivec2(k & 1, k >> 1), ivec2(0), hs - 1);
        vec4 h = texelFetch(lsSsrHalf, t, 0);
        if (h.w <= 0.0)
            continue;
        float err = abs(h.w - distP);
        if (err < bestErr)
        {
            bestErr = err;
            best = h;
        }
    }
    if (best.w <= 0.0 || bestErr > distP * 0.03)
        return -1.0;
    uvHit = best.xy;
    return best.z;
}

#define LS_SSR_SOFT_TAPS 12
#define LS_SSR_SOFT_MAX_PX 64.0

// Мягкая граница «нашёл / не нашёл» у шероховатого слота. Проход в ½ разрешения идёт
// ЗЕРКАЛЬНЫМ лучом без разброса, и шероховатость размывала только цвет найденного: граница области, где
// отражение нашлось, оставалась резкой линией на полу — «размыто, а потом чётко обрезается». Здесь вес
// усредняется по соседним текселям прохода в пятне конуса: попавший сосед покрывает пиксель, если тот
// внутри его пятна (длина его отражённого отрезка × тангенс), промах — внутри пятна этого пикселя. Сосед
// с другой поверхности (дальность не та, отражение в другую сторону экрана) не берётся. w, uvHit — итог
// центральной выборки; у промаха uvHit и длина отрезка берутся у покрывших соседей. Пятно — в пикселях
// снимка цвета (size); шум поворота — по пикселю, по кадру — только при накоплении (seed).
float lsSsrHalfSoften(float w, vec2 uv0, float distP, vec3 P, vec3 R, float coneTan, vec2 size, float seed,
    LightingFrame f, inout vec2 uvHit, out float rayPx)
{
    rayPx = w > 0.0 ? length((uvHit - uv0) * size) : 0.0;
    // Направление отражения на экране — отсюда соседи с другой поверхности отличаются.
    vec4 cR = lsSsrClip(P + R * (distP * 0.05), f);
    vec2 dirS = vec2(0.0, -1.0);
    if (cR.w > 1e-6)
    {
        vec2 d = (vec2(cR.x / cR.w * 0.5 + 0.5, 0.5 - cR.y / cR.w * 0.5) - uv0) * size;
        float dl = length(d);
        if (dl > 1e-4) dirS = d / dl;
    }
    float ownFoot = w > 0.0 ? rayPx * coneTan : -1.0;
    float searchPx = clamp(ownFoot > 0.0 ? ownFoot : coneTan * 0.35 * size.y, 0.0, LS_SSR_SOFT_MAX_PX);
    if (searchPx < 2.0)
        return w;

    ivec2 hs = textureSize(lsSsrHalf, 0);
    float rot = lsShadowIgn(seed, 19.0) * 6.2831853;
    float sumW = w;
    float sumN = 1.0;
    vec3 acc = vec3(0.0);   // uv попадания и длина отрезка покрывших соседей, с весом
    float accW = 0.0;
    float missFoot = ownFoot;
    float hitFootSum = 0.0;
    float hitFootN = 0.0;
    float missD[LS_SSR_SOFT_TAPS];
    int misses = 0;
    for (int i = 0; i < LS_SSR_SOFT_TAPS; i++)
    {
        float r = searchPx * sqrt((float(i) + 0.5) / float(LS_SSR_SOFT_TAPS));
        float ang = float(i) * 2.39996323 + rot;
        vec2 uvT = uv0 + vec2(cos(ang), sin(ang)) * r / size;
        ivec2 t = clamp(ivec2(floor(uvT * vec2(hs))), ivec2(0), hs - 1);
        vec4 h = texelFetch(lsSsrHalf, t, 0);
        if (h.w <= 0.0 || abs(h.w - distP) > distP * 0.15)
            continue;
        if (h.z > 0.0)
        {
            vec2 hv = (h.xy - uvT) * size;
            float L = length(hv);
            if (L < 1.0 || dot(hv / L, dirS) < 0.5)
                continue;
            float foot = L * coneTan;
            hitFootSum += foot;
            hitFootN += 1.0;
            float cover = 1.0 - smoothstep(0.6 * foot, foot, r);
            if (cover <= 0.0)
                continue;
            sumW += h.z * cover;
            sumN += cover;
            acc += vec3(h.xy, L) * (h.z * cover);
            accW += h.z * cover;
        }
        else if (misses < LS_SSR_SOFT_TAPS)
        {
            missD[misses] = r;
            misses++;
        }
    }
    // Промах покрывает пиксель в ЕГО пятне; у самого пикселя промах — в среднем пятне попавших соседей.
    if (missFoot <= 0.0)
        missFoot = hitFootN > 0.0 ? hitFootSum / hitFootN : searchPx;
    for (int i = 0; i < misses; i++)
        sumN += 1.0 - smoothstep(0.6 * missFoot, missFoot, missD[i]);
    float ws = sumW / max(sumN, 1.0);
    if (w <= 0.0 && accW > 0.0)
    {
        uvHit = acc.xy / accW;
        rayPx = acc.z / accW;
    }
    return ws;
}

// Отражение точки P по направлению R (N — нормаль к камере, V — на камеру), шероховатость 0…1.
// halfRes — можно взять точку попадания из прохода в ½ разрешения (слот с «Отражениями»; стекло — нет).
// Возвращает вес найденного отражения 0…1 (0 — в кадре его нет: RTX добирает лучом, иначе небо);
// color.rgb — цвет, color.a — метка свечения в найденной точке (прибор ≥ 0,75).
float lsScreenReflection(vec3 P, vec3 N, vec3 R, vec3 V, float rough, int slot, bool halfRes, out vec4 color)
{
    color = vec4(0.0);
    if (slot < 0)
        return 0.0;
    LightingFrame f = lsLightingFrame(slot);
    if (f.reserved[26].x < 0.5)
        return 0.0;
    float roughFade = lsSsrRoughFade(rough);
    if (roughFade <= 0.0)
        return 0.0;

    vec4 dp = f.reserved[25];
    vec4 c0 = lsSsrClip(P, f);
    if (c0.w <= 1e-6)
        return 0.0;
    float distP = lsScreenAoDistance(c0.z / c0.w, dp);
    if (!(distP > 0.0) || distP > 1e29)
        return 0.0;
    vec2 uv0 = vec2(c0.x / c0.w * 0.5 + 0.5, 0.5 - c0.y / c0.w * 0.5);
    float coneTan = lsSsrConeTan(rough);

    vec2 uvHit;
    // Проход в ½ разрешения (reserved[1].w — итог годен для этого снимка глубины): луч уже пройден,
    // шероховатость размывает цвет конусом, без случайного разброса направления.
    float w = halfRes && f.reserved[1].w > 0.5 ? lsSsrHalfLookup(uv0, distP, uvHit) : -1.0;
    // reserved[1].w = 2 — только проход, без своего луча (проверка и A/B, VkFixtureLightBuffer.HalfResOnly).
    if (w < 0.0 && halfRes && f.reserved[1].w > 1.5)
        w = 0.0;
    vec2 size = vec2(textureSize(lsScreenColor, 0));
    float rayPx = 0.0;
    bool softened = false;
    if (w >= 0.0 && coneTan > 0.02)
    {
        // Граница «нашёл / не нашёл» прохода в ½ — мягкая, шириной в пятно конуса.
        float seed = f.reserved[26].w > 0.5 ? f.reserved[14].w : 0.0;
        w = lsSsrHalfSoften(w, uv0, distP, P, R, coneTan, size, seed, f, uvHit, rayPx);
        softened = true;
    }
    if (w < 0.0)
    {
        // Шероховатость разбрасывает НАПРАВЛЕНИЕ луча по конусу, как стохастический SSR у UE:
        // у одного луча граница «нашёл / ушёл в небо» резкая при любом размытии цвета, а разброс по
        // пикселю делает её мягкой. Шум — по пикселю; по кадру он поворачивается только когда кадры
        // копятся (TAA, FSR 3 — reserved[26].w), иначе неподвижное зерно, а не мерцание.
        if (coneTan > 0.02)
        {
            float seed = f.reserved[26].w > 0.5 ? f.reserved[14].w : 0.0;
            float u = lsShadowIgn(seed, 3.0);
            float ang = lsShadowIgn(seed, 7.0) * 6.2831853;
            vec3 T = normalize(abs(R.z) < 0.9 ? cross(R, vec3(0.0, 0.0, 1.0)) : cross(R, vec3(1.0, 0.0, 0.0)));
            vec3 B = cross(R, T);
            vec3 Rj = normalize(R + (T * cos(ang) + B * sin(ang)) * (coneTan * sqrt(u)));
            if (dot(Rj, N) > 0.02)
                R = Rj;
        }
        w = lsSsrMarch(lsScreenAoDepth, f.reserved[20], f.reserved[21], f.reserved[22], f.reserved[23], dp,
            P, N, R, V, distP, uvHit);
    }
    if (w <= 0.0)
        return 0.0;

    // Размытие шероховатостью — КОНУС по длине луча на экране: радиус пятна = длина
    // отражённого отрезка в пикселях × тангенс конуса. Ближнее к поверхности отражается резче,
    // дальнее — мягче, как у UE.
    if (!softened)
        rayPx = length((uvHit - uv0) * size);
    color = lsSsrBlurred(uvHit, rayPx * coneTan, max(f.reserved[26].y, 0.0));
    if (color.a < -0.5)
    {
        // В найденной точке только помощник — отражения нет, как промах.
        color = vec4(0.0);
        return 0.0;
    }
    return w * roughFade;
}
";

    /// <summary>
    /// Marches in 32 steps whose length grows ×1.25 from distP×0.004, stopping early when the point
    /// leaves the NDC cube. It then bisects 6 times between the last in-front and the first behind
    /// positions. With distP 10, the first step is 0.04 and the 32nd sample lies about 40 units
    /// out. A hit needs a prior in-front sample and a depth gap below max(1.5 × step, distP ×
    /// 0.01); a larger gap means the ray passed behind an object. A depth of 1.0 reads as empty and
    /// never hits. The weight multiplies three fades: the 12 % frame border, hits after step 24 of
    /// 32, and dot(R, V) from 0.35 to 0.85.
    /// </summary>
    public const string MarchDeclarations = @"
#define LS_SSR_STEPS 32
#define LS_SSR_REFINE 6
#define LS_SSR_GROWTH 1.25

// Луч из точки P (нормаль N к камере, V — на камеру) по направлению R через снимок глубины depthTex,
// снятый матрицей со строками r0..r3 (глубина проекции dp); distP — дальность P в этой проекции.
// Возвращает вес найденного 0…1 (края кадра, конец пути, луч на камеру; 0 — промах) и uv попадания.
float lsSsrMarch(sampler2D depthTex, vec4 r0, vec4 r1, vec4 r2, vec4 r3, vec4 dp,
    vec3 P, vec3 N, vec3 R, vec3 V, float distP, out vec2 uvHit)
{
    uvHit = vec2(0.0);
    // Отступ от своей поверхности и первый шаг — доли расстояния до камеры: глубина снимка вдали грубее.
    vec3 origin = P + N * (distP * 0.002);
    float t = distP * 0.004;
    float prevT = 0.0;
    float hitT = -1.0;
    int hitStep = 0;
    // Хит — только ПЕРЕХОД из «перед поверхностью» в «за»: первые точки луча лежат над своей поверхностью,
    // но пиксель снимка под скользящим взглядом накрывает её отрезок глубиной больше этого подъёма, и без
    // правила луч «попадал» в собственный пол.
    bool wasInFront = false;
    for (int i = 0; i < LS_SSR_STEPS; i++)
    {
        vec4 pp = vec4(origin + R * t, 1.0);
        vec4 c = vec4(dot(r0, pp), dot(r1, pp), dot(r2, pp), dot(r3, pp));
        if (c.w <= 1e-6)
            break;
        vec3 ndc = c.xyz / c.w;
        if (abs(ndc.x) >= 1.0 || abs(ndc.y) >= 1.0 || abs(ndc.z) >= 1.0)
            break;
        vec2 uv = vec2(ndc.x * 0.5 + 0.5, 0.5 - ndc.y * 0.5);
        float d = textureLod(depthTex, uv, 0.0).r;
        float behind = d < 1.0 ? lsScreenAoDistance(ndc.z, dp) - lsScreenAoDistance(d * 2.0 - 1.0, dp) : -1.0;
        // Переход за поверхность не толще шага; глубже — луч прошёл ЗА предметом, это не попадание.
        float thick = max((t - prevT) * 1.5, distP * 0.01);
        if (behind <= 0.0)
            wasInFront = true;
        else if (wasInFront && behind < thick)
        {
            hitT = t;
            hitStep = i;
            break;
        }
        prevT = t;
        t *= LS_SSR_GROWTH;
    }
    if (hitT < 0.0)
        return 0.0;

    float a = prevT;
    float b = hitT;
    for (int k = 0; k < LS_SSR_REFINE; k++)
    {
        float m = 0.5 * (a + b);
        vec4 pp = vec4(origin + R * m, 1.0);
        vec4 c = vec4(dot(r0, pp), dot(r1, pp), dot(r2, pp), dot(r3, pp));
        vec3 ndc = c.xyz / max(c.w, 1e-6);
        vec2 uv = vec2(ndc.x * 0.5 + 0.5, 0.5 - ndc.y * 0.5);
        float d = textureLod(depthTex, uv, 0.0).r;
        bool past = d < 1.0 && lsScreenAoDistance(ndc.z, dp) > lsScreenAoDistance(d * 2.0 - 1.0, dp);
        if (past) b = m; else a = m;
    }
    {
        vec4 pp = vec4(origin + R * b, 1.0);
        vec4 c = vec4(dot(r0, pp), dot(r1, pp), dot(r2, pp), dot(r3, pp));
        vec3 ndc = c.xyz / max(c.w, 1e-6);
        uvHit = vec2(ndc.x * 0.5 + 0.5, 0.5 - ndc.y * 0.5);
    }

    // Вес гаснет ПЛАВНО: у краёв кадра — на 12 % ширины, а не на 6 % (резкий срез у
    // края при повороте камеры), к концу пути луча (найденное на последних шагах — на грани
    // дальности) и у луча, идущего НА камеру (он видит изнанку того, что в кадре заслонено).
    vec2 e = min(uvHit, 1.0 - uvHit);
    float edge = smoothstep(0.0, 0.12, min(e.x, e.y));
    float travel = 1.0 - smoothstep(0.75, 1.0, float(hitStep) / float(LS_SSR_STEPS));
    float facing = 1.0 - smoothstep(0.35, 0.85, dot(R, V));
    return edge * travel * facing;
}
";
}
