using TorveRia.Mcp.Permissions;

namespace TorveRia.Mcp.Rules;

/// <summary>
/// Headless rules of the import_drawing tool: what a target and a reader are,
/// how a layer filter matches, and at what scale a drawing is imported.
/// </summary>
public static class DrawingImportRules
{
    /// <summary>
    /// Where the drawing is imported: on the 2D mapping canvas, or into the
    /// 3D render scene as an underlay.
    /// </summary>
    public const string TargetMapping = "mapping";
    public const string TargetUnderlay = "underlay";

    /// <summary>
    /// The two readers of a DXF, as a caller names them: fast, or full
    /// (read with netDxf).
    /// </summary>
    public const string ReaderFast = "fast";
    public const string ReaderFull = "full";

    /// <summary>
    /// The range a caller may choose the import scale in: scene units per metre.
    /// </summary>
    public const double MinScale = 0.001d;
    public const double MaxScale = 1000000d;

    /// <summary>
    /// A path that must already be there as a file of one of the given kinds,
    /// surrounding quotes and blanks trimmed, returned as its full path.
    /// </summary>
    public static string RequireFile(string? path, params string[] extensions)
    {
        if (string.IsNullOrWhiteSpace(path))
            throw new McpToolException("path is required");

        string full;
        // Quotes are stripped because a pasted Windows path often comes quoted; relative paths
        // resolve against the current directory.
        try { full = System.IO.Path.GetFullPath(path.Trim().Trim('"')); }
        catch (Exception ex) { throw new McpToolException($"path '{path}' is not a valid file path: {ex.Message}"); }

        string ext = System.IO.Path.GetExtension(full);
        // The extension is checked before existence, so a wrong kind of file is named as
        // unsupported even if it is missing.
        if (!extensions.Any(x => string.Equals(x, ext, StringComparison.OrdinalIgnoreCase)))
            throw new McpToolException($"'{System.IO.Path.GetFileName(full)}' is not supported here. Accepted: " + string.Join(", ", extensions));

        if (!System.IO.File.Exists(full))
            throw new McpToolException("File not found: " + full);
        return full;
    }

    /// <summary>
    /// True when the import puts the drawing into the scene as its underlay,
    /// false when it makes it the mapping. 3D and scene are accepted aliases of
    /// the underlay, 2d of the mapping.
    /// </summary>
    public static bool IsUnderlayTarget(string? target)
    {
        // No target means the mapping.
        switch ((target ?? TargetMapping).Trim().ToLowerInvariant())
        {
            case TargetMapping:
            case "2d":
                return false;
            case TargetUnderlay:
            case "3d":
            case "scene":
                return true;
            default:
                throw new McpToolException($"target must be '{TargetMapping}' or '{TargetUnderlay}', got '{target}'");
        }
    }

    /// <summary>True when the drawing is read with the full reader (netDxf), false with the fast one.</summary>
    public static bool IsFullReader(string? reader)
    {
        // No reader means the fast one.
        switch ((reader ?? ReaderFast).Trim().ToLowerInvariant())
        {
            case ReaderFast:
                return false;
            case ReaderFull:
            case "netdxf":
                return true;
            default:
                throw new McpToolException($"reader must be '{ReaderFast}' or '{ReaderFull}', got '{reader}'");
        }
    }

    /// <summary>
    /// The exact-named layers out of the layers a file has, or null for all of
    /// them. Exact and case-insensitive: an unknown name is a miss that names
    /// the layers there are.
    /// </summary>
    public static HashSet<string>? MatchLayers(IEnumerable<string> known, IReadOnlyCollection<string>? wanted)
    {
        if (wanted is null) return null;

        // Blank names are dropped; if none remain the filter means all layers.
        List<string> names = wanted.Where(n => !string.IsNullOrWhiteSpace(n)).Select(n => n.Trim()).ToList();
        if (names.Count == 0) return null;

        // Blank layer names become "0", so "0" matches an unnamed layer; duplicates differing only
        // in case are kept once.
        List<string> all = known.Select(LayerName).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        var lookup = new HashSet<string>(all, StringComparer.OrdinalIgnoreCase);
        List<string> miss = names.Where(n => !lookup.Contains(n)).ToList();
        if (miss.Count > 0)
            throw new McpToolException("Unknown layer(s): " + string.Join(", ", miss)
                + ". Layers of the file: " + string.Join(", ", all.Take(200)));

        // The caller's spelling is returned, not the file's; the set is case-insensitive so either
        // matches.
        return new HashSet<string>(names, StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>A layer's name as the drawing file calls it - never blank, a blank name is layer '0'.</summary>
    public static string LayerName(string name) => string.IsNullOrEmpty(name) ? "0" : name;

    /// <summary>
    /// The scale the geometry is imported at: scene units per metre, the given
    /// default unless the caller names another.
    /// </summary>
    public static double ResolveScale(double? scale, double unitsPerMeter)
    {
        // No scale means the default is taken unchecked.
        if (scale is null) return unitsPerMeter;

        double v = scale.Value;
        // NaN and infinities are refused explicitly, as a NaN would pass both range comparisons.
        if (double.IsNaN(v) || double.IsInfinity(v) || v < MinScale || v > MaxScale)
            throw new McpToolException($"scale must be {MinScale}..{MaxScale} scene units per metre, got {v}");
        return v;
    }
}
