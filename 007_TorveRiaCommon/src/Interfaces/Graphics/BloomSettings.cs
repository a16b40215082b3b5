using TorveRia.Common.Enums.Graphics;

namespace TorveRia.Common.Interfaces.Graphics;

/// <summary>
/// Параметры пост-обработки bloom. Три независимые части:
/// <see cref="FixtureGlowActive"/> — свечение прибора, <see cref="ObjectGlowActive"/> — свечение
/// объекта, <see cref="StreaksActive"/> — лучи.
/// </summary>
public struct BloomSettings
{
    /// <summary>Свечение прибора включено по умолчанию.</summary>
    public const bool DefaultEnabled = true;

    /// <summary>
    /// The Default* constants feed Default below; a struct created with new() instead has zeros and
    /// false everywhere.
    /// </summary>
    public const float DefaultIntensity = 0.7f;

    public const float DefaultThreshold = 0.85f;

    public const float DefaultSizePercent = 30f;

    public const BloomBlendMode DefaultBlend = BloomBlendMode.Screen;

    public const BloomShape DefaultShape = BloomShape.Streaks;

    /// <summary>
    /// StreaksActive needs at least two rays, so a count below 2 turns streaks off.
    /// </summary>
    public const int DefaultStreakCount = 4;

    public const float DefaultStreakAngle = 51f;

    public const float DefaultStreakLength = 1.9f;

    public const float DefaultStreakIntensity = 0.3f;

    public const float DefaultStreakThreshold = 1f;

    public const bool DefaultStreakAuto = true;

    public const float DefaultStreakLineStars = 0f;

    /// <summary>
    /// Kept beside the default 0 as a separate named value; nothing in this struct reads it.
    /// </summary>
    public const float LegacyStreakLineStars = 1f;

    public const bool DefaultLinear = true;

    public const bool DefaultObjectGlowLinear = false;

    /// <summary>
    /// Делитель разрешения исходника bloom по умолчанию.
    /// </summary>
    public const int DefaultResolutionDivider = 1;

    public const bool DefaultObjectGlowEnabled = true;

    public const float DefaultObjectGlowIntensity = 1f;

    public const float DefaultObjectGlowSizePercent = 3f;

    public const BloomBlendMode DefaultObjectGlowBlend = BloomBlendMode.Screen;

    public bool Enabled;
    public float Intensity;
    public float Threshold;
    public float SizePercent;
    public BloomBlendMode Blend;
    public BloomShape Shape;
    public int StreakCount;
    public float StreakAngleDegrees;
    public float StreakLengthPercent;
    public float StreakIntensity;
    public float StreakThreshold;
    public bool StreakAuto;
    public float StreakBrightFloor;
    public float StreakLineStars;
    public bool Linear;
    public bool ObjectGlowLinear;
    public int ResolutionDivider;

    /// <summary>Верхняя граница <see cref="ReferenceBlock"/>.</summary>
    public const int MaxReferenceBlock = 8;

    /// <summary>Тот же потолок в шейдерах.</summary>
    public const string MaxReferenceBlockGlsl = "8";

    /// <summary>
    /// Not set by Default, so these start at 0.
    /// </summary>
    public float FixtureBaseR;
    public float FixtureBaseG;
    public float FixtureBaseB;

    /// <summary>Свечение объекта.</summary>
    public bool ObjectGlowEnabled;

    public float ObjectGlowIntensity;

    public float ObjectGlowSizePercent;

    public BloomBlendMode ObjectGlowBlend;

    /// <summary>
    /// Read through SafeReferenceBlock, which turns 0 from a default struct into 1.
    /// </summary>
    public int ReferenceBlock;

    /// <summary>
    /// Not set by Default, so it starts at 0.
    /// </summary>
    public float PreviewMinFrameHeight;

    /// <summary><see cref="ReferenceBlock"/>, ограниченный диапазоном 1..<see cref="MaxReferenceBlock"/>.</summary>
    public readonly int SafeReferenceBlock => Math.Clamp(ReferenceBlock, 1, MaxReferenceBlock);

    /// <summary>Делитель после <see cref="ClampResolutionDivider"/>.</summary>
    public readonly int SafeResolutionDivider => ClampResolutionDivider(ResolutionDivider);

    /// <summary>Свечение прибора активно.</summary>
    public readonly bool FixtureGlowActive => Enabled && Intensity > 0f;

    /// <summary>Свечение объекта активно.</summary>
    public readonly bool ObjectGlowActive => ObjectGlowEnabled && ObjectGlowIntensity > 0f;

    /// <summary>Есть ли хоть одна активная часть.</summary>
    public readonly bool IsActive => FixtureGlowActive || ObjectGlowActive;

    /// <summary>Лучи активны: форма с лучами, ненулевая яркость и не меньше двух лучей.</summary>
    public readonly bool StreaksActive => Shape == BloomShape.Streaks && StreakIntensity > 0f && StreakCount >= 2;

    /// <summary>Настройки по умолчанию.</summary>
    public static BloomSettings Default => new()
    {
        Enabled = DefaultEnabled,
        Intensity = DefaultIntensity,
        Threshold = DefaultThreshold,
        SizePercent = DefaultSizePercent,
        Blend = DefaultBlend,
        Shape = DefaultShape,
        StreakCount = DefaultStreakCount,
        StreakAngleDegrees = DefaultStreakAngle,
        StreakLengthPercent = DefaultStreakLength,
        StreakIntensity = DefaultStreakIntensity,
        StreakThreshold = DefaultStreakThreshold,
        StreakAuto = DefaultStreakAuto,
        StreakLineStars = DefaultStreakLineStars,
        Linear = DefaultLinear,
        ObjectGlowLinear = DefaultObjectGlowLinear,
        ResolutionDivider = DefaultResolutionDivider,
        ObjectGlowEnabled = DefaultObjectGlowEnabled,
        ObjectGlowIntensity = DefaultObjectGlowIntensity,
        ObjectGlowSizePercent = DefaultObjectGlowSizePercent,
        ObjectGlowBlend = DefaultObjectGlowBlend
    };

    /// <summary>
    /// Допустимые делители разрешения исходника bloom: меньше — дешевле, крупнее пиксель.
    /// </summary>
    public static readonly int[] ResolutionDividers = { 1, 2, 4, 8 };

    /// <summary>Привести делитель к одному из <see cref="ResolutionDividers"/>; иначе 1.</summary>
    public static int ClampResolutionDivider(int divider)
    {
        // Exact match only: 3 does not round to 2 or 4 and falls back to 1.
        foreach (var value in ResolutionDividers)
        {
            if (divider == value)
            {
                return value;
            }
        }

        // Zero, negative and unlisted dividers all become 1.
        return DefaultResolutionDivider;
    }
}
