using System.Drawing;
using System.Globalization;
using System.Text;
using System.Text.Json;
using TorveRia.Common;
using TorveRia.Mcp.Permissions;
using NorraNia.Effects;

namespace TorveRia.Mcp.Rules;

/// <summary>
/// Rules of the Content tools: how an effect is addressed by 'effect_id', how
/// it is searched, and how a colour ramp is written and read back. Headless,
/// so unit-testable.
///
/// A ramp is accepted in several shapes: a named preset, an explicit
/// "RRGGBB,RRGGBB@0.3,RRGGBB" string, a list of colours or a list of stops.
/// All of them are read into stops (0..1) with a colour each.
/// </summary>
public static class EffectCatalogRules
{
    /// <summary>
    /// Prefix of the 'effect_id' of a loaded ISF shader, followed by its GUID.
    /// </summary>
    public const string IsfPrefix = "isf:";

    /// <summary>A ramp has between this many and <see cref="MaxStops"/> stops.</summary>
    public const int MinStops = 2;
    /// <summary>
    /// A ramp with more stops than this is refused by ParseGradient, whatever shape it came in.
    /// </summary>
    public const int MaxStops = 32;

    /// <summary>Shape of a <c>gradient</c> parameter, for the validation message.</summary>
    private const string Shape = "Pass a preset name (see 'presets' of the parameter), a string "
        + "\"RRGGBB,RRGGBB@0.3,RRGGBB\", an array of colors [\"#RRGGBB\", …] or an array of "
        + "stops [{\"pos\": 0..1, \"color\": \"#RRGGBB\"}, …].";

    // --- addressing ---

    /// <summary>'isf:&lt;Guid&gt;' of a loaded ISF shader.</summary>
    public static string IsfKey(Guid guid) => IsfPrefix + guid.ToString("D");

    /// <summary>
    /// The GUID of an ISF id, or false when the id is none or its GUID is malformed.
    /// </summary>
    public static bool TryParseIsfKey(string? key, out Guid guid)
    {
        // Set first so every false return leaves Guid.Empty behind, not a half-parsed value.
        guid = Guid.Empty;
        if (string.IsNullOrWhiteSpace(key))
            return false;
        string k = key.Trim();

        // The prefix is matched case-insensitively and blanks after it are trimmed, so "ISF:
        // <guid>" parses like "isf:<guid>".
        return k.StartsWith(IsfPrefix, StringComparison.OrdinalIgnoreCase)
            && Guid.TryParse(k[IsfPrefix.Length..].Trim(), out guid);
    }

    /// <summary>
    /// Whether a search word matches any of the names or categories: every word
    /// of the search must meet at least one of them, case-insensitive.
    /// </summary>
    public static bool Matches(string? search, IEnumerable<string?> names, IEnumerable<string?> categories)
    {
        // No search means no filter: every effect matches.
        if (string.IsNullOrWhiteSpace(search)) return true;

        // Names and categories are pooled, so one word may hit a name and another a category.
        var hay = names.Concat(categories)
            .Where(s => !string.IsNullOrWhiteSpace(s))
            .Select(s => s!)
            .ToList();

        // Words split on blanks, commas and semicolons; "warm, fire" needs both words to match
        // somewhere.
        foreach (string word in search.Split(new[] { ' ', ',', ';' }, StringSplitOptions.RemoveEmptyEntries))
        {
            // Substring match: "fir" matches "Fire".
            if (!hay.Any(h => h.Contains(word, StringComparison.OrdinalIgnoreCase)))
                return false;
        }
        return true;
    }

    // --- the colour of a stop ---

    /// <summary>'#RRGGBB', alpha dropped - what the colour is shown as.</summary>
    public static string ToHex(LSColor c)
        => "#" + ToByte(c.R).ToString("X2") + ToByte(c.G).ToString("X2") + ToByte(c.B).ToString("X2");

    /// <summary>
    /// Clamped to 0..1 before scaling, so an out-of-range channel shows as 00 or FF; 0.5 gives 128
    /// (127.5 rounded away from even is not used, banker's rounding gives 128).
    /// </summary>
    private static int ToByte(float v) => (int)Math.Round(Math.Max(0f, Math.Min(1f, v)) * 255f);


    /// <summary>
    /// Stops shown as {pos, color}, sorted by position: rounded so the output is
    /// stable and readable, and a model can hand back what it was shown as a
    /// 'stops' array without the values drifting.
    /// </summary>
    public static List<object> FormatStops(IEnumerable<(double Pos, LSColor Color)> stops)
        => stops.OrderBy(s => s.Pos)
                .Select(s => (object)new { pos = Math.Round(s.Pos, 4), color = ToHex(s.Color) })
                .ToList();

    // --- reading a ramp out of every shape it comes in ---

    /// <summary>
    /// A ramp as a model writes it - a preset name, an explicit string, a List
    /// of colours, a List of stops - read into stops, positions 0..1, colours.
    /// </summary>
    /// <exception cref="McpToolException">The value is none of these shapes.</exception>
    public static IReadOnlyList<(double Pos, LSColor Color)> ParseGradient(object? value)
    {
        // Null is refused here so the switch below never sees it.
        if (value is null)
            throw new McpToolException("A gradient value is required: " + Shape);

        // Only strings and JSON strings or arrays are read; a JSON object, number or bool falls to
        // the error.
        var stops = value switch
        {
            string s => FromText(s),
            JsonElement je when je.ValueKind == JsonValueKind.String => FromText(je.GetString() ?? string.Empty),
            JsonElement je when je.ValueKind == JsonValueKind.Array => FromArray(je),
            _ => throw new McpToolException("Cannot read the gradient. " + Shape),
        };

        // The count is checked after reading, so a preset or string form outside 2..32 stops is
        // refused the same as an array.
        if (stops.Count < MinStops || stops.Count > MaxStops)
            throw new McpToolException($"A gradient takes {MinStops}..{MaxStops} stops, got {stops.Count}.");
        return stops;
    }

    /// <summary>A preset name as a model writes it: snake_case, without the engine's prefix.</summary>
    internal static string PresetName(string nameKey)
    {
        // Ordinal, so only the exact engine prefix is cut.
        string raw = nameKey.StartsWith("GradientPreset_", StringComparison.Ordinal)
            ? nameKey["GradientPreset_".Length..]
            : nameKey;

        var sb = new StringBuilder(raw.Length + 4);
        for (int i = 0; i < raw.Length; i++)
        {
            // Every upper-case letter but the first starts a new word: "WarmFire" gives
            // "warm_fire"; runs like "RGB" give "r_g_b".
            if (i > 0 && char.IsUpper(raw[i])) sb.Append('_');
            sb.Append(char.ToLowerInvariant(raw[i]));
        }
        return sb.ToString();
    }

    /// <summary>A preset name or the '@'-encoded multi-stop form.</summary>
    private static IReadOnlyList<(double Pos, LSColor Color)> FromText(string text)
    {
        string t = text.Trim();
        // Blanks and hyphens count as underscores, so "warm fire" and "warm-fire" name the preset
        // "warm_fire".
        string asPreset = t.Replace(" ", "_").Replace("-", "_");
        for (int i = 0; i < PresetNames.Count; i++)
        {
            // The second test ignores underscores entirely, so "warmfire" also finds "warm_fire".
            // Presets are tried before the colour string form.
            if (string.Equals(PresetNames[i], asPreset, StringComparison.OrdinalIgnoreCase)
                || string.Equals(PresetNames[i].Replace("_", ""), asPreset.Replace("_", ""), StringComparison.OrdinalIgnoreCase))
                return EffectLibraryHeadless.GradientPresetStops(i);
        }

        if (EffectLibraryHeadless.TryParseGradientString(t, out var stops))
            return stops;

        throw new McpToolException($"'{text}' is neither a gradient preset nor a list of colors. "
            + $"Presets: {string.Join(", ", PresetNames)}. {Shape}");
    }

    /// <summary>
    /// A List of colours (spread evenly) or a List of stops {pos, color}.
    /// </summary>
    private static IReadOnlyList<(double Pos, LSColor Color)> FromArray(JsonElement array)
    {
        // Materialized once so the checks below do not enumerate the JSON twice.
        var items = array.EnumerateArray().ToList();
        if (items.Count == 0)
            throw new McpToolException("The gradient is empty. " + Shape);

        // Colours alone.
        if (items.All(i => i.ValueKind == JsonValueKind.String))
        {
            // A list of colours is joined into the string form, so its stops are spread as that
            // parser spreads them.
            string joined = string.Join(",", items.Select(i => (i.GetString() ?? string.Empty).Trim()));
            if (EffectLibraryHeadless.TryParseGradientString(joined, out var stops))
                return stops;
            throw new McpToolException("A color of the gradient is not '#RRGGBB'. " + Shape);
        }

        var list = new List<(double Pos, LSColor Color)>(items.Count);
        foreach (var item in items)
        {
            if (item.ValueKind != JsonValueKind.Object)
                throw new McpToolException("Every stop must be an object {pos, color}. " + Shape);

            // pos, position and offset are tried in that order; the first finite number wins.
            if (!TryNumber(item, "pos", out double pos)
                && !TryNumber(item, "position", out pos)
                && !TryNumber(item, "offset", out pos))
                throw new McpToolException("A stop has no 'pos' (0..1). " + Shape);
            // Written as a negated range so NaN would also be refused.
            if (!(pos >= 0d && pos <= 1d))
                throw new McpToolException("Stop position " + pos.ToString(CultureInfo.InvariantCulture) + " is outside 0..1.");

            if (!item.TryGetProperty("color", out var c) || c.ValueKind != JsonValueKind.String
                || !TryHex(c.GetString(), out var color))
                throw new McpToolException("A stop has no 'color' as '#RRGGBB'. " + Shape);

            list.Add((pos, color));
        }
        // Stops may arrive in any order; they leave sorted by position. Equal positions keep their
        // input order.
        return list.OrderBy(s => s.Pos).ToList();
    }

    private static bool TryNumber(JsonElement obj, string name, out double value)
    {
        // Non-finite numbers are refused, so a stop can never get an infinite position.
        value = 0d;
        return obj.TryGetProperty(name, out var v)
            && v.ValueKind == JsonValueKind.Number
            && v.TryGetDouble(out value)
            && double.IsFinite(value);
    }

    /// <summary>'#RRGGBB' or 'RRGGBB' into a colour; false for everything else.</summary>
    public static bool TryHex(string? text, out LSColor color)
    {
        color = default;
        // Only one leading '#' is expected, but TrimStart drops any number of them.
        string t = (text ?? string.Empty).Trim().TrimStart('#');
        // Exactly six hex digits; a three-digit short form or an alpha channel is refused.
        if (t.Length != 6 || !int.TryParse(t, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out int rgb))
            return false;
        // The byte casts keep the low eight bits of each shift, picking out R, G and B.
        color = LSColor.FromBytes((byte)(rgb >> 16), (byte)(rgb >> 8), (byte)rgb, 0, 0, 0);
        return true;
    }

    /// <summary>The gradient presets, by the name a model writes (snake_case).</summary>
    public static IReadOnlyList<string> PresetNames { get; } = EffectLibraryHeadless.GradientPresetKeys
        .Select(PresetName)
        .ToList();
}
