namespace TorveRia.Common.Graphics;

/// <summary>Streaks drawn from brightness peaks. LS_DISABLE_STREAK_PEAKS=1 switches them off.</summary>
public static class StreakPeaks
{
    public static bool DisabledByEnvironment { get; } = Environment.GetEnvironmentVariable("LS_DISABLE_STREAK_PEAKS") == "1";

    /// <summary>The share of line stars, 0 to 1; anything not a number reads as 0.</summary>
    public static float ClampLineStars(float share) => float.IsFinite(share) ? Math.Clamp(share, 0f, 1f) : 0f;
}

/// <summary>Streaks scattered as points from a cell grid. LS_DISABLE_STREAK_SCATTER=1 switches them off.</summary>
public static class StreakScatter
{
    public const int BaseCellTexels = 16;

    public static bool DisabledByEnvironment { get; } = Environment.GetEnvironmentVariable("LS_DISABLE_STREAK_SCATTER") == "1";

    /// <summary>The cell edge in streak-seed texels: 16 frame pixels scaled by <paramref name="scaleK"/>, over the seed's divider.</summary>
    public static int CellTexels(float scaleK, int divider) =>
        Math.Max(1, (int)MathF.Round(BaseCellTexels * MathF.Max(1f, scaleK) / Math.Max(1, divider)));
}

/// <summary>Streak length that grows with brightness. LS_DISABLE_STREAK_LENGTH=1 switches it off.</summary>
public static class StreakLength
{
    public static bool DisabledByEnvironment { get; } = Environment.GetEnvironmentVariable("LS_DISABLE_STREAK_LENGTH") == "1";
}

/// <summary>Star-shaped streaks on glowing bodies. LS_DISABLE_STREAK_BODY_STAR=1 switches them off.</summary>
public static class StreakBodyStar
{
    public static bool DisabledByEnvironment { get; } = Environment.GetEnvironmentVariable("LS_DISABLE_STREAK_BODY_STAR") == "1";
}
