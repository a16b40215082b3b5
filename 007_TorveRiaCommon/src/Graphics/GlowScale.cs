namespace TorveRia.Common.Graphics;

/// <summary>
/// Keeps glow, stars and fixture points the same size on screen at any frame height: sizes that
/// were tuned in pixels at <see cref="ReferenceHeight"/> grow by <see cref="K"/> on taller frames.
/// LS_DISABLE_GLOW_SCALE=1 keeps the old fixed pixel sizes.
/// </summary>
public static class GlowScale
{
    public const float ReferenceHeight = 1080f;

    /// <summary>Gain of the streak light on the rescaled glow.</summary>
    public const float StreakLightGain = 1f;

    public static bool Disabled { get; } = Environment.GetEnvironmentVariable("LS_DISABLE_GLOW_SCALE") == "1";

    /// <summary>The frame height over the reference height; 1 for a height that is not positive.</summary>
    public static float K(float height) => height > 0f && float.IsFinite(height) ? height / ReferenceHeight : 1f;

    /// <summary>The interactive view sizes its glow as if it were at least <paramref name="minHeight"/> tall.</summary>
    public static float SizingHeight(float height, float minHeight) => MathF.Max(height, minHeight > 0f ? minHeight : 0f);

    /// <summary>The threshold block in pixels: K rounded down to a power of two, from 1 to <paramref name="max"/>.</summary>
    public static int ThresholdBlock(float height, int max)
    {
        int block = 1;
        float k = K(height);
        while (block * 2 <= k && block * 2 <= max) block *= 2;
        return Math.Max(1, Math.Min(block, Math.Max(1, max)));
    }

    /// <summary>The halo's resolution divider: the streak divider, or the threshold block when that is larger (at most 8).</summary>
    public static int HaloDivider(int divider, float height) => Math.Max(Math.Max(1, divider), ThresholdBlock(height, 8));

    public static float StarSizeScale(float height) => MathF.Max(1f, K(height));

    public static float FixtureMinScale(float height) => MathF.Max(1f, K(height));
}
