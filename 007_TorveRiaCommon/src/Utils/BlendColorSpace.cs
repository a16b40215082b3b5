using System;

namespace TorveRia.Common.Utils;

/// <summary>
/// sRGB encoding math (IEC 61966-2-1) for color blending.
/// </summary>
public static class BlendColorSpace
{
    /// <summary>
    /// Decides whether linear-light blending is in effect, installed by the
    /// host. Null (unconfigured) falls back to sRGB.
    /// </summary>
    public static Func<bool> LinearResolver { get; set; }

    /// <summary>
    /// True = blend in linear light; false (also when the resolver is missing
    /// or throws) = blend as sRGB.
    /// </summary>
    public static bool IsLinear
    {
        get
        {
            // A resolver that throws is treated as unconfigured rather than letting the exception
            // reach blending code.
            try { return LinearResolver?.Invoke() ?? false; }
            catch { return false; }
        }
    }

    /// <summary>IEC 61966-2-1 sRGB EOTF.</summary>
    public static float SrgbToLinear(float c)
    {
        c = Math.Clamp(c, 0f, 1f);
        // Example: 0.5 gives about 0.214; inputs at or below 0.04045 use the linear segment.
        return c > 0.04045f ? MathF.Pow((c + 0.055f) / 1.055f, 2.4f) : c / 12.92f;
    }

    /// <summary>IEC 61966-2-1 sRGB inverse EOTF.</summary>
    public static float LinearToSrgb(float c)
    {
        c = Math.Clamp(c, 0f, 1f);
        // This is the inverse of SrgbToLinear; inputs outside 0..1 are clamped first, so the
        // result always stays in 0..1.
        return c > 0.0031308f ? 1.055f * MathF.Pow(c, 1f / 2.4f) - 0.055f : c * 12.92f;
    }
}
