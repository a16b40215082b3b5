/*
 * Maps ChannelType values to and from the snake_case names used by the MCP tools. Output always
 * comes from the canonical table through NameOf. Input goes through TryParse, which normalizes the
 * text and then tries the canonical names, then the input-only aliases, then a comparison against
 * the canonical names with underscores removed. Both lookup dictionaries and the Known list are
 * built once, during static initialization, from the canonical table, so an entry added there is
 * both parsed and emitted.
 */
using NorraNia.Enums;

namespace TorveRia.Mcp.Rules;

/// <summary>Canonical snake_case names of <see cref="ChannelType"/> for the MCP tool surface.</summary>
public static class ChannelTypeNames
{
    // (name, value) — order mirrors the ChannelType enum for readability.
    private static readonly (string name, ChannelType type)[] Canonical =
    {
        ("red", ChannelType.Red),
        ("green", ChannelType.Green),
        ("blue", ChannelType.Blue),
        ("white", ChannelType.White),
        ("white_warm", ChannelType.WarmWhite),
        ("white_cool", ChannelType.CoolWhite),
        ("lime", ChannelType.Lime),
        ("amber", ChannelType.Amber),
        ("ultraviolet", ChannelType.Ultraviolet),
        ("pan", ChannelType.Pan),
        ("pan_fine", ChannelType.PanFine),
        ("tilt", ChannelType.Tilt),
        ("tilt_fine", ChannelType.TiltFine),
        ("strobe", ChannelType.Strobe),
        ("gobo", ChannelType.Gobo),
        ("focus", ChannelType.Focus),
        ("frost", ChannelType.Frost),
        ("movement_speed", ChannelType.Speed),
        ("shutter", ChannelType.Shutter),
        ("zoom", ChannelType.Zoom),
        ("cyan", ChannelType.Cyan),
        ("magenta", ChannelType.Magenta),
        ("yellow", ChannelType.Yellow),
        ("indigo", ChannelType.Indigo),
        ("mint", ChannelType.Mint),
        ("dimmer", ChannelType.Intensity),
        ("lamp_on_off", ChannelType.Lamp),
        ("open_closed", ChannelType.OpenClosed),
        ("zoom_fine", ChannelType.ZoomFine),
        ("focus_fine", ChannelType.FocusFine),
        ("iris", ChannelType.Iris),
        ("prism", ChannelType.Prism),
        ("prism_rotation", ChannelType.PrismRot),
        ("gobo_rotation", ChannelType.GoboRot),
        ("gobo2", ChannelType.Gobo2),
        ("color_wheel", ChannelType.ColourWheel),
        ("cct", ChannelType.ColourTemperature),
        ("cto", ChannelType.ColourTemperatureOffset),
        ("hue", ChannelType.Hue),
        ("saturation", ChannelType.Saturation),
        ("preset_color", ChannelType.PresetColour),
        ("led_frequency", ChannelType.LedFrequency),
        ("led_frequency_adjust", ChannelType.LedFrequencyAdjust),
        ("control", ChannelType.Control),
        ("color_mix_control", ChannelType.ColourMixControl),
        ("virtual_color_wheel", ChannelType.VirtualColourWheel),
        ("reset", ChannelType.Reset),
        ("other", ChannelType.Other),
        ("empty", ChannelType.Empty),
    };

    // Accepted on input only (never emitted): engine sources / OFL shorthands.
    private static readonly Dictionary<string, ChannelType> Aliases = new(StringComparer.Ordinal)
    {
        ["r"] = ChannelType.Red,
        ["g"] = ChannelType.Green,
        ["b"] = ChannelType.Blue,
        ["w"] = ChannelType.White,
        ["warm_white"] = ChannelType.WarmWhite,
        ["ww"] = ChannelType.WarmWhite,
        ["cool_white"] = ChannelType.CoolWhite,
        ["cold_white"] = ChannelType.CoolWhite,
        ["cw"] = ChannelType.CoolWhite,
        ["uv"] = ChannelType.Ultraviolet,
        ["strob"] = ChannelType.Strobe,
        ["shuttern"] = ChannelType.Shutter,
        ["panfine"] = ChannelType.PanFine,
        ["tiltfine"] = ChannelType.TiltFine,
        ["intensity"] = ChannelType.Intensity,
        ["master"] = ChannelType.Intensity,
        ["dim"] = ChannelType.Intensity,
        ["lamp"] = ChannelType.Lamp,
        ["speed"] = ChannelType.Speed,
        ["color_temperature"] = ChannelType.ColourTemperature,
        ["colour_temperature"] = ChannelType.ColourTemperature,
        ["colour_wheel"] = ChannelType.ColourWheel,
        ["gobo_rot"] = ChannelType.GoboRot,
        ["prism_rot"] = ChannelType.PrismRot,
        ["none"] = ChannelType.Empty,
        ["unused"] = ChannelType.Empty,
    };

    /// <summary>
    /// Ordinal comparison is enough because Normalize lowercases input first. ToDictionary throws
    /// on a duplicate key, so a name repeated in Canonical fails the static initialization of the
    /// whole type.
    /// </summary>
    private static readonly Dictionary<string, ChannelType> ByName =
        Canonical.ToDictionary(c => c.name, c => c.type, StringComparer.Ordinal);

    /// <summary>
    /// The same rule holds for types: each ChannelType may appear only once in Canonical, or
    /// building this map throws.
    /// </summary>
    private static readonly Dictionary<ChannelType, string> ByType =
        Canonical.ToDictionary(c => c.type, c => c.name);

    /// <summary>All canonical names, for describing the tool schema.</summary>
    public static IReadOnlyList<string> Known { get; } =
        Canonical.Select(c => c.name).ToList();

    /// <summary>Canonical name of a channel type (falls back to the numeric value).</summary>
    public static string NameOf(ChannelType type) =>
        ByType.TryGetValue(type, out var name) ? name : ((int)type).ToString();

    /// <summary>
    /// Parses a human name. Accepts canonical snake_case ("white_warm"), the aliases above,
    /// and tolerates PascalCase / different separators ("WarmWhite", "Pan-Fine", "pan.fine").
    /// </summary>
    public static bool TryParse(string? text, out ChannelType type)
    {
        // The out parameter must be assigned before the early return for empty or whitespace
        // input.
        type = ChannelType.Other;
        if (string.IsNullOrWhiteSpace(text))
            return false;

        var normalized = Normalize(text);
        // Canonical names are tried before aliases; for example, "Pan-Fine" normalizes to
        // "pan_fine" and is found here.
        if (ByName.TryGetValue(normalized, out type))
            return true;
        // "UV" normalizes to "uv" because no underscore goes between two capitals, and it is found
        // only here, giving Ultraviolet.
        if (Aliases.TryGetValue(normalized, out type))
            return true;

        // Last resort: compare with all separators removed ("whitewarm" → white_warm).
        var squashed = normalized.Replace("_", string.Empty);
        // Linear scan in table order, where the first canonical name whose squashed form matches
        // wins. For example, "whitewarm" misses both dictionaries, but "white_warm" without
        // underscores is "whitewarm", so WarmWhite is returned.
        foreach (var c in Canonical)
        {
            if (c.name.Replace("_", string.Empty) == squashed)
            {
                type = c.type;
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Lowercases, splits CamelCase, and collapses anything that is not a letter/digit
    /// into a single underscore. "WarmWhite" → "warm_white", "Pan-Fine" → "pan_fine",
    /// "Prism.Rotation" → "prism_rotation".
    /// </summary>
    private static string Normalize(string text)
    {
        var sb = new System.Text.StringBuilder(text.Length + 4);
        char prev = '\0';
        foreach (var ch in text.Trim())
        {
            // Only space, hyphen, dot and slash count as separators; any other character, an
            // underscore included, is lowercased and kept.
            if (ch is ' ' or '-' or '.' or '/')
            {
                // The length check stops a leading separator from producing an underscore, and the
                // prev check turns a run such as " - " into a single underscore.
                if (prev != '_' && sb.Length > 0)
                    sb.Append('_');
                // Setting prev to '_' also stops the CamelCase rule from adding a second
                // underscore: in "Pan-Fine" the 'F' follows the separator, so the result is
                // "pan_fine" and not "pan__fine".
                prev = '_';
                continue;
            }

            // Split CamelCase: "WarmWhite" / "PanFine" / "UV2"(skip)
            if (char.IsUpper(ch) && sb.Length > 0 && prev != '_' && !char.IsUpper(prev) && !char.IsDigit(prev))
                sb.Append('_');

            // ToLowerInvariant keeps the result independent of the current culture, so names match
            // under any system locale.
            sb.Append(char.ToLowerInvariant(ch));
            // prev keeps the original character, not the lowered one, so the uppercase test above
            // can see capitals: in "WarmWhite" the second 'W' follows lowercase 'm' and gets an
            // underscore, while each letter of "UV" starts the string or follows a capital and
            // gets none.
            prev = ch;
        }
        // Trimming removes a trailing underscore left by a final separator, so "pan-" becomes
        // "pan", and it also drops underscores typed at either end.
        return sb.ToString().Trim('_');
    }
}
