using System;
using System.Collections.Generic;
using System.Globalization;

namespace TorveRia.Mcp.Rules;

/// <summary>
/// Allocates unique output-patch names.
/// </summary>
public sealed class PatchNaming
{
    private readonly HashSet<string> _taken;

    /// <summary>
    /// Existing names are compared case-insensitively, and null or empty entries are skipped.
    /// </summary>
    public PatchNaming(IEnumerable<string> existing)
    {
        _taken = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var name in existing)
        {
            if (!string.IsNullOrEmpty(name))
                _taken.Add(name);
        }
    }

    /// <summary>
    /// Explicit names are kept verbatim and reserved as-is;
    /// blanks fall back to the unique name of fallbackBase.
    /// </summary>
    public string Allocate(string? requested, string? fallbackBase)
    {
        // An explicit name is returned even when it is already taken. Add only records it, so
        // duplicates of explicit names can occur.
        if (!string.IsNullOrWhiteSpace(requested))
        {
            _taken.Add(requested);
            return requested;
        }

        // A blank base falls back to "Fixture".
        var baseName = string.IsNullOrWhiteSpace(fallbackBase) ? "Fixture" : fallbackBase;
        if (_taken.Add(baseName))
            return baseName;
        // Suffixes start at 2, so the names run Fixture, Fixture 2, Fixture 3.
        int n = 2;
        while (true)
        {
            // The invariant culture keeps the digits plain whatever the thread culture is.
            var candidate = baseName + " " + n.ToString(CultureInfo.InvariantCulture);
            if (_taken.Add(candidate))
                return candidate;
            n++;
        }
    }
}
