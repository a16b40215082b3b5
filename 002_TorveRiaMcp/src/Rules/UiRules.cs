/*
 * Normalizes and bounds the arguments of UI tools. Selection kinds and layout actions map accepted
 * aliases onto one canonical constant. Id lists are capped, trimmed and deduplicated, and
 * floating-window bounds are range-checked. Rejected input throws McpToolException, whose message
 * lists the allowed values and echoes what was received.
 */
using TorveRia.Mcp.Permissions;

namespace TorveRia.Mcp.Rules;

public static class UiRules
{
    public const string KindFixtures = "fixtures";
    public const string KindSceneObjects = "scene_objects";
    public const string KindLayers = "layers";
    public const string KindNone = "none";

    public const string LayoutApply = "apply";
    public const string LayoutReset = "reset";
    public const string LayoutSave = "save";

    /// <summary>Предел списка id за один вызов: больше - точно ошибка агента.</summary>
    public const int MaxIds = 500;

    /// <summary>Наименьшая допустимая сторона floating-окна.</summary>
    public const double MinFloatingSide = 120;
    public const double MaxFloatingCoordinate = 100000;

    public static string SelectionKind(string? kind)
    {
        // Null and whitespace both become "", which maps to KindNone, so an omitted kind is not an
        // error.
        var value = (kind ?? string.Empty).Trim().ToLowerInvariant();
        return value switch
        {
            KindFixtures or "fixture" or "patch" => KindFixtures,
            KindSceneObjects or "scene" or "objects" or "scene_object" => KindSceneObjects,
            KindLayers or "layer" or "effects" => KindLayers,
            KindNone or "clear" or "" => KindNone,
            _ => throw new McpToolException(
                $"kind must be one of: {KindFixtures}, {KindSceneObjects}, {KindLayers}, {KindNone}; got '{kind}'"),
        };
    }

    public static string LayoutAction(string? action)
    {
        // Unlike kind, an empty action has no default and throws.
        var value = (action ?? string.Empty).Trim().ToLowerInvariant();
        return value switch
        {
            LayoutApply or "load" => LayoutApply,
            LayoutReset => LayoutReset,
            LayoutSave or "save_as" => LayoutSave,
            _ => throw new McpToolException(
                $"action must be one of: {LayoutApply}, {LayoutReset}, {LayoutSave}; got '{action}'"),
        };
    }

    public static List<string> Ids(string[]? ids, string name)
    {
        var result = new List<string>();
        // A null array means no ids and yields an empty list rather than an error.
        if (ids == null) return result;
        // The cap applies to the raw count before blanks and duplicates are dropped, so 501 copies
        // of one id still throw.
        if (ids.Length > MaxIds)
            throw new McpToolException($"at most {MaxIds} {name} per call, got {ids.Length}");

        // The set ignores case: for " A1" and "a1", only the first trimmed spelling, "A1", is
        // kept.
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var id in ids)
        {
            var trimmed = (id ?? string.Empty).Trim();
            if (trimmed.Length > 0 && seen.Add(trimmed))
                result.Add(trimmed);
        }
        return result;
    }

    public static double?[] FloatingBounds(double? left, double? top, double? width, double? height)
    {
        Coordinate(left, nameof(left));
        Coordinate(top, nameof(top));
        Side(width, nameof(width));
        Side(height, nameof(height));
        // Null values pass through unchanged, and the array keeps the left, top, width, height
        // order.
        return [left, top, width, height];
    }

    private static void Coordinate(double? value, string name)
    {
        if (value is not { } x) return;
        if (double.IsNaN(x) || double.IsInfinity(x) || Math.Abs(x) > MaxFloatingCoordinate)
            throw new McpToolException($"{name} must be a number within ±{MaxFloatingCoordinate}, got {x}");
    }

    private static void Side(double? value, string name)
    {
        if (value is not { } x) return;
        // Sides must fall within 120..100000 inclusive; a width of 119.5 throws, while a null
        // width is skipped.
        if (double.IsNaN(x) || double.IsInfinity(x) || x < MinFloatingSide || x > MaxFloatingCoordinate)
            throw new McpToolException($"{name} must be {MinFloatingSide}..{MaxFloatingCoordinate}, got {x}");
    }
}
