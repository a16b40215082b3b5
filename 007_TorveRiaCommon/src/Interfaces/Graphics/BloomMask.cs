namespace TorveRia.Common.Interfaces.Graphics;

/// <summary>
/// Раскладка альфа-канала кадра сцены: слои фона, объектов и приборов,
/// которые рисуют шейдеры сцены и разделяет пост-процесс bloom.
/// Строковые константы <c>*Glsl</c> — те же величины для исходников шейдеров.
/// </summary>
public static class BloomMask
{
    /// <summary>Альфа прибора.</summary>
    public const float FixtureAlpha = 1f;

    /// <summary>Вспомогательная альфа вне пикселей сцены.</summary>
    public const float HelperAlpha = -4f;

    /// <summary>Та же величина в исходнике шейдера (сверяется с <see cref="HelperAlpha"/>).</summary>
    public const string HelperAlphaGlsl = "-4.0";

    /// <summary>Альфа свечения без отражений.</summary>
    public const float NoReflectGlowAlpha = 0.002f;

    /// <summary>
    /// Must stay equal to NoReflectGlowAlpha, since shaders and C# classify the same alpha values.
    /// </summary>
    public const string NoReflectGlowAlphaGlsl = "0.002";

    /// <summary>Альфа объекта без света: нулевая яркость даёт её ровно.</summary>
    public const float ObjectAlpha = 0.6f;

    /// <summary>Та же величина в шейдерах.</summary>
    public const string ObjectAlphaGlsl = "0.6";

    /// <summary>Полуширина полосы объекта: на неё альфа растёт с яркостью.</summary>
    public const float ObjectBandHalfWidth = 0.06f;

    /// <summary>Нижняя граница валидного диапазона объекта.</summary>
    public const float ObjectBandMin = 0.54f;

    /// <summary>Верхняя граница валидного диапазона объекта.</summary>
    public const float ObjectBandMax = 0.66f;

    /// <summary>
    /// These two strings must match ObjectBandMin and ObjectBandMax, or shader and C# disagree on
    /// which pixels are objects.
    /// </summary>
    public const string ObjectBandMinGlsl = "0.54";

    public const string ObjectBandMaxGlsl = "0.66";

    /// <summary>
    /// Three stops means the top of the object band decodes to a gain of 2^3 = 8.
    /// </summary>
    public const float HighlightMaxStops = 3f;

    public const string HighlightMaxStopsGlsl = "3.0";

    /// <summary>Та же величина в шейдерах.</summary>
    public const string ObjectBandHalfWidthGlsl = "0.06";

    /// <summary>Верхняя граница слоя выцветшего прибора под полосой объектов.</summary>
    public const float FadedFixtureMaxCover = 0.53f;

    /// <summary>
    /// Matches FadedFixtureMaxCover; lsFixtureMark hardcodes 0.53 and 0.67 too, so change them
    /// together.
    /// </summary>
    public const string FadedFixtureMaxCoverGlsl = "0.53";

    /// <summary>Альфа корпуса прибора над полосой объектов.</summary>
    public const float FixtureCoverAboveObjects = 0.67f;

    public const string FixtureCoverAboveObjectsGlsl = "0.67";

    /// <summary>
    /// Исходник GLSL-функции, повторяющей <see cref="FixtureMark"/>.
    /// </summary>
    public const string FixtureMarkGlsl = @"
// Альфа прибора не попадает в полосу объектов (задача №3162, BloomMask.FixtureMark).
float lsFixtureMark(float a)
{
    if (a <= 0.53 || a >= 0.67) return a;
    return a < 0.6 ? 0.53 : 0.67;
}
";

    /// <summary>Метка отражённого в стекле прибора.</summary>
    public const float ReflectedFixtureAlpha = 230f / 255f;

    /// <summary>
    /// Eight-digit decimal of 230/255 so the shader compares against the same value the C# float
    /// holds.
    /// </summary>
    public const string ReflectedFixtureAlphaGlsl = "0.90196078";

    /// <summary>Верхняя граница (не включительно) метки отражённого прибора.</summary>
    public const float ReflectedFixtureMax = 0.90392154f;

    /// <summary>
    /// Slightly above 231/255, so only the single 230 step counts as a reflected fixture, with no
    /// neighbouring byte value.
    /// </summary>
    public const string ReflectedFixtureMaxGlsl = "0.90392157";

    /// <summary>
    /// Исходник GLSL-функции, повторяющей <see cref="IsReflectedFixture"/>.
    /// </summary>
    public const string ReflectedFixtureGlsl = @"
// Метка ОТРАЖЁННОГО в стекле прибора (задача №3673, BloomMask.ReflectedFixtureAlpha).
bool lsReflectedFixture(float a)
{
    return a >= 0.9 && a < 0.90392157;
}
";

    /// <summary>Нижняя граница слоя прибора.</summary>
    public const float FixtureBandMin = 0.9f;

    /// <summary>
    /// Ширина полосы, на которой доля яркости без выгорания растёт от 0 до 1. Та же величина в шейдерах прибора.
    /// </summary>
    public const float FixtureBaseShareSpan = 0.09f;

    /// <summary>
    /// With span 0.09, alpha 0.91 gives a base share of (1 - 0.91) / 0.09 = 1, and alpha 0.955
    /// gives 0.5.
    /// </summary>
    public const string FixtureBaseShareSpanGlsl = "0.09";

    /// <summary>Доля яркости без выгорания: 0 при альфе от 1, иначе растёт по мере удаления альфы от 1.</summary>
    public static float BaseShareOf(float alpha)
    {
        // Alpha at or above 1 returns 0 directly; below the fixture band the clamp holds the share
        // at 1.
        return alpha >= 1f ? 0f : Math.Clamp((1f - alpha) / FixtureBaseShareSpan, 0f, 1f);
    }

    public const float BandMaxOpen = 2f;

    /// <summary>Альфа объекта для яркости: без света 0.6, чем ярче — тем выше, до края полосы.</summary>
    public static float HighlightAlpha(float overbright)
    {
        // The negated comparison also sends NaN and values up to 1 to the plain object alpha.
        if (!(overbright > 1f))
        {
            return ObjectAlpha;
        }

        // Overbright 2 gives log2 = 1, a third of the 3 stops, so alpha is 0.6 + 0.06 / 3 = 0.62;
        // 8 or more saturates at 0.66.
        var stops = Math.Clamp(MathF.Log2(overbright) / HighlightMaxStops, 0f, 1f);
        return ObjectAlpha + (ObjectBandHalfWidth * stops);
    }

    /// <summary>Усиление, восстановленное по альфе объекта; вне полосы объекта — 1.</summary>
    public static float HighlightGain(float alpha)
    {
        // Negated comparison sends NaN to gain 1; alpha at 0.6 or below, or above the band top,
        // never decodes as a highlight.
        if (!(alpha > ObjectAlpha) || alpha > ObjectBandMax)
        {
            return 1f;
        }

        // Inverse of HighlightAlpha: alpha 0.62 gives sat 1/3 and gain 2^1 = 2.
        var sat = Math.Clamp((alpha - ObjectAlpha) / ObjectBandHalfWidth, 0f, 1f);
        return MathF.Pow(2f, sat * HighlightMaxStops);
    }

    /// <summary>Выводит альфу прибора из полосы объектов к ближайшей границе корпуса.</summary>
    public static float FixtureMark(float alpha)
    {
        // Alpha at or below 0.53, at or above 0.67, or NaN passes through unchanged; only values
        // strictly inside the object band move.
        if (!(alpha > FadedFixtureMaxCover) || alpha >= FixtureCoverAboveObjects)
        {
            return alpha;
        }

        // Values below 0.6 snap down to 0.53, others up to 0.67, so a fixture never decodes as an
        // object, including at exactly 0.6.
        return alpha < ObjectAlpha ? FadedFixtureMaxCover : FixtureCoverAboveObjects;
    }

    /// <summary>Метка отражённого прибора.</summary>
    public static bool IsReflectedFixture(float alpha)
    {
        // Reflected fixtures lie inside the fixture band, so IsFixture is also true for them.
        return alpha >= FixtureBandMin && alpha < ReflectedFixtureMax;
    }

    /// <summary>Альфа лежит в полосе объектов.</summary>
    public static bool IsObject(float alpha)
    {
        // Both ends are inclusive, while FixtureMark keeps fixtures at 0.53 and 0.67, just outside
        // this range.
        return alpha >= ObjectBandMin && alpha <= ObjectBandMax;
    }

    /// <summary>Альфа лежит в слое прибора.</summary>
    public static bool IsFixture(float alpha)
    {
        // HelperAlpha (-4) and glow alpha 0.002 fall in neither the object nor the fixture test.
        return alpha >= FixtureBandMin;
    }
}
