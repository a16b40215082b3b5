/*
 * GLSL display stage for an HDR frame. Stored sRGB-encoded values are linearised, scaled by
 * exposure and optionally graded, then mapped by AgX when mode is 2, or by ACES with sRGB
 * re-encoding for any other mode. The frame's alpha mask decides how much of each pixel skips all
 * of that: lsFixtureShare turns alpha into a share, and both display functions mix the mapped
 * colour with the raw clamped rgb by that share. lsHighlightMark works only on alpha, giving a
 * glow mark to pixels that exceed the threshold after exposure.
 */
namespace ValdeZa.Vulkan.VkBackend
{
    /// <summary>
    /// lsFixtureShare returns 0 whenever emissiveBandMin is at least 1.5. Otherwise alpha at or
    /// above the band gives 1, and alpha above 0.66 gives alpha itself. Alpha in 0..0.54 gives
    /// a/0.53, so 0.265 gives 0.5. Alpha from 0.54 to 0.66, or alpha at or below 0, gives 0.
    /// lsHighlightMark only acts on alpha at or below 0. With threshold 1, a brightest channel of 4
    /// gives s = 2/3 and a mark of 0.64, and 8 or more gives 0.66. lsGrade's vignette uses r2 =
    /// |d|²/2, which is 0 at the centre and 1 in the corners; vignette 0.5 halves the corners.
    /// </summary>
    internal static class VkSceneHdrDisplayGlsl
    {
        /// <summary>
        /// GLSL-функции HDR-экранной кривой: sRGB→линейный, ACES и AgX
        /// + экранизация фрагмента (масштаб экспозиции и кривая).
        /// </summary>
        internal const string Functions = @"
// ── Экранное преобразование HDR-кадра ──
vec3 lsHdrSrgbToLinear(vec3 c)
{
    c = max(c, vec3(0.0));
    return mix(c / 12.92, pow((c + 0.055) / 1.055, vec3(2.4)), step(vec3(0.04045), c));
}

vec3 lsHdrLinearToSrgb(vec3 c)
{
    c = clamp(c, vec3(0.0), vec3(1.0));
    return mix(c * 12.92, 1.055 * pow(c, vec3(1.0 / 2.4)) - 0.055, step(vec3(0.0031308), c));
}

vec3 lsHdrAces(vec3 x)
{
    return clamp((x * (2.51 * x + 0.03)) / (x * (2.43 * x + 0.59) + 0.14), 0.0, 1.0);
}

vec3 lsHdrAgx(vec3 c)
{
    const mat3 agxIn = mat3(0.842479062253094, 0.0423282422610123, 0.0423756549057051,
                            0.0784335999999992, 0.878468636469772, 0.0784336,
                            0.0792237451477643, 0.0791661274605434, 0.879142973793104);
    const mat3 agxOut = mat3(1.19687900512017, -0.0528968517574562, -0.0529716355144438,
                             -0.0980208811401368, 1.15190312990417, -0.0980434501171241,
                             -0.0990297440797205, -0.0989611768448433, 1.15107367264116);
    const float minEv = -12.47393;
    const float maxEv = 4.026069;
    vec3 v = agxIn * max(c, vec3(1e-10));
    v = clamp(log2(v), minEv, maxEv);
    v = (v - minEv) / (maxEv - minEv);
    vec3 v2 = v * v;
    vec3 v4 = v2 * v2;
    v = 15.5 * v4 * v2 - 40.14 * v4 * v + 31.96 * v4 - 6.868 * v2 * v + 0.4298 * v2 + 0.1191 * v - 0.00232;
    return clamp(agxOut * v, 0.0, 1.0);
}

// Ореол ярких мест: пиксель без своей метки свечения, который
// после экспозиции ярче белого (самый яркий канал выше порога), получает метку свечения
// ОБЪЕКТОВ — и цепочка «Свечения объектов» даёт ему ореол. Приборы и светящиеся меши
// несут свою метку и не трогаются. threshold <= 0 — ореола нет, альфа как есть.
// Метка несёт и ПЕРЕСВЕТ: ровно на пороге — 0,6, в 2^STOPS раз
// ярче и больше — верх полосы объектов; префильтр свечения умножает тексель обратно на
// пересвет (BloomMask.HighlightAlpha / HighlightGain), и ореол растёт вместе с ним.
float lsHighlightMark(vec3 rgb, float a, float exposure, float threshold)
{
    // a > 0 ниже полосы объектов — прозрачный далёкий прибор: он не светится
    // и метку яркого места не получает, сколько бы его ни подняла экспозиция.
    if (threshold <= 0.0 || a > 0.0) return a;
    vec3 lin = lsHdrSrgbToLinear(rgb) * exposure;
    float m = max(lin.r, max(lin.g, lin.b));
    if (m <= threshold) return a;
    float s = clamp(log2(m / threshold) / 3.0, 0.0, 1.0);
    return 0.6 + 0.06 * s;
}

// Доля прибора в пикселе по маске свечения. Полоса приборов — прибор целиком. Альфа ниже полосы
// объектов, но больше нуля, — ПРОЗРАЧНЫЙ далёкий прибор под «Исчезающими приборами»:
// его альфа — покрытие (не выше BloomMask.FadedFixtureMaxCover), и прибор в пикселе
// идёт мимо экспозиции и кривой, как и непрозрачный. Пока такой пиксель считался стеной,
// авто-экспозиция ночной сцены поднимала тусклые приборы в разы, и они горели ярче, чем с
// выключенной галочкой. emissiveBandMin >= 1,5 — приборы не отделяются вовсе.
// Вся полоса приборов — прибор ЦЕЛИКОМ, без плавного порога: корпус с основным
// цветом пишет 1 − 0,09·доля основы (0,91…1), и прежний smoothstep 0,86…0,94 отдавал такому
// прибору треть цветокоррекции и кривой. Альфа над полосой объектов и ниже полосы приборов
// (BloomMask.FixtureCoverAboveObjects…FixtureBandMin) — покрытие прибора или луча
// (BloomMask.FixtureMark), и это его доля в пикселе, как у прозрачного далёкого прибора снизу.
float lsFixtureShare(float a, float emissiveBandMin)
{
    if (emissiveBandMin >= 1.5) return 0.0;
    if (a >= emissiveBandMin) return 1.0;
    if (a > 0.66) return clamp(a, 0.0, 1.0);
    return (a > 0.0 && a < 0.54)
        ? clamp(a / 0.53, 0.0, 1.0)
        : 0.0;
}

// rgb — значение HDR-цели (sRGB без обрезки), a — маска свечения кадра.
// Приборы (полоса приборов в маске) идут МИМО кривой и экспозиции: цвет
// пикселя прибора — это значение DMX, и ACES/AgX обесцвечивали бы насыщенный синий или
// фиолетовый до белого, а авто-экспозиция гасила бы его вместе со стенами. Прибор
// показывается ровно тем цветом, что записан, — как в стандартном режиме; кривая ложится
// только на освещённое (стены, небо, пятна света от приборов). emissiveGain здесь больше
// не участвует — его берёт только замер авто-экспозиции.
vec3 lsDisplay(vec3 rgb, float a, int mode, float exposure, float emissiveGain, float emissiveBandMin)
{
    float fixture = lsFixtureShare(a, emissiveBandMin);
    vec3 lin = lsHdrSrgbToLinear(rgb) * exposure;
    vec3 mapped = mode == 2 ? lsHdrAgx(lin) : lsHdrLinearToSrgb(lsHdrAces(lin));
    return mix(mapped, clamp(rgb, vec3(0.0), vec3(1.0)), fixture);
}

// Цветокоррекция HDR-кадра: в линейном свете после
// экспозиции и ДО кривой — баланс белого (множители каналов), насыщенность (смешивание с
// яркостью), контраст (степень вокруг среднего серого 0,18 — как в Unreal) и виньетка
// (затемнение к углам кадра, screenUv 0…1). Приборы, как и с кривой, идут мимо.
// Нейтральные значения (1, 1, 1, 0) дают ровно lsDisplay.
vec3 lsGrade(vec3 lin, vec3 wb, float saturation, float contrast, float vignette, vec2 screenUv)
{
    lin *= wb;
    float y = dot(lin, vec3(0.2126, 0.7152, 0.0722));
    lin = max(mix(vec3(y), lin, saturation), vec3(0.0));
    if (contrast != 1.0)
        lin = 0.18 * pow(lin / 0.18, vec3(contrast));
    if (vignette > 0.0)
    {
        vec2 d = screenUv * 2.0 - 1.0;
        float r2 = clamp(dot(d, d) * 0.5, 0.0, 1.0);
        lin *= 1.0 - vignette * r2 * r2 * (3.0 - 2.0 * r2);
    }
    return lin;
}

vec3 lsDisplayGraded(vec3 rgb, float a, int mode, float exposure, float emissiveBandMin,
    vec3 wb, float saturation, float contrast, float vignette, vec2 screenUv)
{
    float fixture = lsFixtureShare(a, emissiveBandMin);
    vec3 lin = lsGrade(lsHdrSrgbToLinear(rgb) * exposure, wb, saturation, contrast, vignette, screenUv);
    vec3 mapped = mode == 2 ? lsHdrAgx(lin) : lsHdrLinearToSrgb(lsHdrAces(lin));
    return mix(mapped, clamp(rgb, vec3(0.0), vec3(1.0)), fixture);
}
";
    }
}
