using NorraNia;
using NorraNia.Patch;

namespace TorveRia.Mcp.Rules;

/// <summary>
/// Deterministic checks for the DMX patch and the house layout: two
/// converters sending the same universe, and how much of an object sits
/// inside the physical grid. Pure functions so the tools stay thin and the
/// rules testable without a running program.
/// </summary>
public static class PatchValidationRules
{
    /// <summary>
    /// Port universe ranges that overlap between different converters. Ports
    /// of the same converter sharing a universe are not reported.
    /// </summary>
    public static List<VerifyFinding> UniverseOverlaps(IEnumerable<PortUniverseRange> ranges)
    {
        var byUniverse = new Dictionary<int, List<PortUniverseRange>>();
        foreach (var range in ranges)
        {
            // Empty or negative ranges cover no universe and are skipped instead of being indexed.
            if (range.Count <= 0) continue;
            // Every universe in the range gets the range listed, so ranges 1 (start 3, count 2)
            // and 2 (start 4, count 3) meet only in universe 4.
            for (var u = range.StartUniverse; u < range.StartUniverse + range.Count; u++)
            {
                if (!byUniverse.TryGetValue(u, out var list))
                    byUniverse[u] = list = [];
                list.Add(range);
            }
        }

        var findings = new List<VerifyFinding>();
        var reported = new HashSet<string>(StringComparer.Ordinal);
        // Universes are visited in ascending order, so findings come out sorted by the first
        // universe of each overlap.
        foreach (var (universe, list) in byUniverse.OrderBy(kv => kv.Key))
        {
            var converters = list.Select(r => r.ConverterId).Distinct().ToList();
            if (converters.Count < 2)
                continue;

            // The ordinal-sorted, distinct port ids form the key, so the same set of ports matches
            // whatever order the ranges arrived in.
            var devices = list.Select(r => r.PortId).Distinct().OrderBy(p => p, StringComparer.Ordinal).ToList();
            var key = string.Join("|", devices);
            // A device set already reported for a lower universe is skipped; the span below covers
            // it.
            if (!reported.Add(key))
                continue;

            // One finding per distinct device set, not one per universe the
            // overlap spans: the merged range is the readable unit.
            var spanning = byUniverse
                .Where(kv => string.Join("|", kv.Value.Select(r => r.PortId).Distinct().OrderBy(p => p, StringComparer.Ordinal)) == key)
                .Select(kv => kv.Key)
                .OrderBy(u => u)
                .ToList();
            // The label gives the first and last universe that share the key, e.g. "4..6".
            // Universes between them that have other ports are not excluded from it.
            var label = spanning.Count == 1
                ? spanning[0].ToString()
                : $"{spanning.First()}..{spanning.Last()}";

            findings.Add(new VerifyFinding
            {
                Severity = "error",
                Code = "universe_overlap",
                Message = $"Universe {label} is sent by {devices.Count} ports of different converters: {string.Join(", ", devices)}. Fixtures there receive mixed data.",
                DeviceIds = devices
            });
        }

        return findings;
    }

    /// <summary>
    /// True when an axis-aligned footprint (meters) lies completely outside the
    /// house grid (0..gridWidth, 0..gridHeight).
    /// </summary>
    public static bool IsOutsideGrid(double minX, double minY, double maxX, double maxY, int gridWidth, int gridHeight)
    {
        // A grid with no size never flags anything, in place of flagging every object.
        if (gridWidth <= 0 || gridHeight <= 0)
            return false;

        // Touching an edge counts as outside, so a footprint that ends exactly at x = 0 has no
        // area inside the grid.
        return maxX <= 0 || maxY <= 0 || minX >= gridWidth || minY >= gridHeight;
    }

    /// <summary>True when the footprint reaches beyond any edge of the grid.</summary>
    public static bool IsPartiallyOutsideGrid(double minX, double minY, double maxX, double maxY, int gridWidth, int gridHeight)
    {
        // As in IsOutsideGrid, a grid with no size reports nothing.
        if (gridWidth <= 0 || gridHeight <= 0)
            return false;

        return minX < 0 || minY < 0 || maxX > gridWidth || maxY > gridHeight;
    }

    /// <summary>
    /// Tallies findings by severity. Any severity other than "error" or "warning", null included,
    /// is counted as info.
    /// </summary>
    public static (int Errors, int Warnings, int Infos) Count(IEnumerable<VerifyFinding> findings)
    {
        var errors = 0;
        var warnings = 0;
        var infos = 0;
        foreach (var finding in findings)
        {
            switch (finding.Severity)
            {
                case "error": errors++; break;
                case "warning": warnings++; break;
                default: infos++; break;
            }
        }

        return (errors, warnings, infos);
    }
}
