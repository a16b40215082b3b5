using System.Globalization;
using TorveRia.Mcp.Permissions;
using NorraNia.Patch;

namespace TorveRia.Mcp.Rules;

/// <summary>
/// Guardrails for spline settings, so the program never stores values out of
/// range. Pure, so the limits are testable without the WPF settings state.
/// </summary>
public static class SplineSettingsRules
{
    /// <summary>Largest pixel count of one spline.</summary>
    public const int MaxPixels = 10000;

    /// <summary>Distribution names accepted by scene_update_spline ("uniform" or "fixed_pixels").</summary>
    public const string Uniform = "uniform";

    public const string FixedPixels = "fixed_pixels";

    /// <summary>A spline needs at least two control points.</summary>
    public const int MinControlPoints = 2;

    /// <summary>Sanity ceiling for one spline's control points.</summary>
    public const int MaxControlPoints = 10000;

    /// <summary>
    /// Displayed name of a distribution, used by every response and for "same
    /// as now" checks. Any other value gets its number instead of an empty
    /// string.
    /// </summary>
    public static string DistributionName(DistributionType type) => type switch
    {
        DistributionType.Uniform => Uniform,
        DistributionType.FixedPixels => FixedPixels,
        _ => ((int)type).ToString(CultureInfo.InvariantCulture)
    };

    /// <summary>
    /// Parses a tool value into the engine enum. Accepts the canonical names
    /// ("uniform", "fixed_pixels") and the obvious spellings of the same two,
    /// so a caller never has to know the engine's enum ids.
    /// </summary>
    public static DistributionType ParseDistribution(string? name)
    {
        // Normalized the same way as kind filters. A null or empty name reaches the throw.
        var value = (name ?? string.Empty).Trim().ToLowerInvariant().Replace('-', '_').Replace(' ', '_');
        return value switch
        {
            Uniform => DistributionType.Uniform,
            FixedPixels or "fixed" or "fixedpixels" => DistributionType.FixedPixels,
            _ => throw new McpToolException(
                $"Unknown distribution '{name}'. Use '{Uniform}' (pixels spread evenly along the curve) " +
                $"or '{FixedPixels}' (one pixel on every control point).")
        };
    }

    public static void ValidateControlPointCount(int count)
    {
        if (count < MinControlPoints || count > MaxControlPoints)
            throw new McpToolException($"A spline needs {MinControlPoints}..{MaxControlPoints} control points, got {count}");
    }

    public static void ValidatePixelCount(int count)
    {
        // Zero pixels is rejected. The lower bound is 1, while control points start at 2.
        if (count < 1 || count > MaxPixels)
            throw new McpToolException($"pixel_count must be 1..{MaxPixels}, got {count}");
    }
}
