using System;
using System.Collections.Generic;
using System.Linq;

namespace ISFLibrary;

/// <summary>
/// Flags values: the stored value is the <c>,</c>-joined id list (distinct, option order
/// after normalizing). Ids are the stored value; only labels are presented.
/// </summary>
public static class IsfFlags
{
    /// <summary>Option-id boundary inside the stored value.</summary>
    public const char Separator = ',';

    /// <summary>Most options a flags input may carry.</summary>
    public const int MaxOptions = 32;

    /// <summary>Non-empty ids in order, deduplicated; split on <c>,</c> or <c>;</c>.
    /// Unknown ids are kept.</summary>
    public static IReadOnlyList<string> ParseIds(string? value)
        => string.IsNullOrWhiteSpace(value)
            ? Array.Empty<string>()
            : value.Split([',', ';'], StringSplitOptions.RemoveEmptyEntries)
                   .Select(s => s.Trim())
                   .Where(s => s.Length > 0)
                   .Distinct(StringComparer.Ordinal)
                   .ToList();
    /// <summary>
    /// Blank ids are dropped and the rest trimmed; duplicates and order are kept as given, so
    /// callers wanting the canonical form use Normalize.
    /// </summary>
    public static string Format(IEnumerable<string> ids) => string.Join(Separator, ids.Where(s => !string.IsNullOrWhiteSpace(s)).Select(s => s.Trim()));

    /// <summary>Known ids the value names, in the option list's order:
    /// <c>A,B</c> → <c>B,A</c> when the list orders B first. Unknown stored ids are dropped.</summary>
    public static string Normalize(IReadOnlyList<IsfOption> options, string? value)
    {
        // The output order comes from options, not from the value: "c,a" with options a,b,c gives
        // "a,c".
        var named = new HashSet<string>(ParseIds(value), StringComparer.Ordinal);
        return Format(options.Where(o => named.Contains(o.Id)).Select(o => o.Id));
    }

    /// <summary>
    /// Packed state (bit i = option i named by the value), truncated at
    /// <see cref="MaxOptions"/>. Unknown ids contribute nothing.
    /// </summary>
    public static int ToMask(IReadOnlyList<IsfOption> options, string? value)
    {
        var named = new HashSet<string>(ParseIds(value), StringComparer.Ordinal);
        int mask = 0;
        // Bit i follows option position, so reordering options changes the mask for the same
        // stored value.
        for (int i = 0; i < options.Count && i < MaxOptions; i++)
            if (named.Contains(options[i].Id)) mask |= 1 << i;
        return mask;
    }
}
