/*
 * Validates a buffer's width and height against 1..MaxSide and clamps guide opacity to 0..100.
 * Each refusal throws an McpToolException naming the field and, for sizes, the rejected value.
 */
using System;
using TorveRia.Common;
using TorveRia.Mcp.Permissions;

namespace TorveRia.Mcp.Rules;

/// <summary>
/// Pure validation and normalization for mapping/guide writes.
/// </summary>
public static class MappingFieldRules
{
    // Max buffer side per engine rules.
    public const int MaxSide = 16384;

    public static void ValidateSize(int width, int height)
    {
        if (width < 1 || width > MaxSide)
            throw new McpToolException($"width must be 1..{MaxSide}, got {width}");
        if (height < 1 || height > MaxSide)
            throw new McpToolException($"height must be 1..{MaxSide}, got {height}");
    }

    public static double ClampOpacity(double percent)
    {
        // Unlike LayerRules.ClampPercent, this refuses infinities as well as NaN instead of
        // clamping them to an end.
        if (double.IsNaN(percent) || double.IsInfinity(percent))
            throw new McpToolException("guide_layer_opacity must be a number 0..100");
        return System.Math.Clamp(percent, 0.0, 100.0);
    }
}
