/*
 * Checks a scene-environment spec and parses the colour strings it carries. Validate gathers every
 * problem as a message and does not stop at the first one. Its Color and Range helpers skip null
 * fields, so an absent field means "leave unchanged" and is never an error. TryParseColor and
 * ToHex convert between hex text and an RGB byte triple. ToHex writes the same form that
 * TryParseColor reads.
 */
using System.Globalization;
using TorveRia.Mcp.Actions;

namespace TorveRia.Mcp.Rules;

/// <summary>
/// Scene-environment knobs (background, object intensity, fixture lights,
/// bloom, beams). Strings are the AI-visible contract: background "theme" or
/// "rrggbb"; colors "rrggbb" with optional leading '#'.
/// </summary>
public static class SceneEnvironmentRules
{
    /// <summary>Background value that follows the theme instead of a fixed color.</summary>
    public const string ThemeBackground = "theme";

    public const double MaxObjectsIntensity = 10;
    public const double MaxLightingIntensity = 10;
    public const double MaxBloomIntensity = 10;

    /// <summary>Smallest accepted bloom size in percent.</summary>
    public const double MinBloomSizePercent = 0.01;

    public const double MaxBloomSizePercent = 30;

    /// <summary>
    /// Null counts as empty, and the value is trimmed and compared ignoring case, so " Theme " also
    /// selects the theme background.
    /// </summary>
    public static bool IsThemeBackground(string? value)
        => string.Equals((value ?? string.Empty).Trim(), ThemeBackground, StringComparison.OrdinalIgnoreCase);

    /// <summary>Parses "rrggbb" (leading '#' allowed) into an RGB triple.</summary>
    public static bool TryParseColor(string? text, out (byte R, byte G, byte B) color)
    {
        color = default;
        var value = (text ?? string.Empty).Trim().TrimStart('#');
        // After the '#' is stripped, exactly six hex digits must remain; at most 0xFFFFFF, which
        // fits in an int without overflow.
        if (value.Length != 6 || !int.TryParse(value, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var packed))
            return false;

        // Each byte cast keeps the low eight bits, e.g. "#FF8000" gives packed 0xFF8000, then
        // 0xFF, 0xFF80 cast to 0x80, and 0x00.
        color = ((byte)(packed >> 16), (byte)(packed >> 8), (byte)packed);
        return true;
    }

    /// <summary>
    /// Upper-case digits with a leading '#', a form TryParseColor accepts back unchanged.
    /// </summary>
    public static string ToHex(byte r, byte g, byte b) => $"#{r:X2}{g:X2}{b:X2}";

    /// <summary>Validation findings, empty when the spec is applicable unchanged.</summary>
    public static IReadOnlyList<string> Validate(SceneEnvironmentSpec? spec)
    {
        var errors = new List<string>();
        if (spec == null)
        {
            errors.Add("spec is required: pass at least one field to change.");
            return errors;
        }

        // No early return here, but with every field null the checks below add nothing, so this
        // stays the only message.
        if (!HasAnyField(spec))
        {
            errors.Add(
                "spec has no fields: pass at least one of background_color, objects_intensity, " +
                "objects_color, fixture_base_color, show_beams, fixture_lighting, " +
                "fixture_lighting_intensity, base_light, fixture_lighting_softness, bloom, " +
                "bloom_intensity, bloom_size_percent, bloom_threshold.");
        }

        // The background is the one colour field that also accepts the theme keyword; the other
        // colours go through Color below.
        if (spec.BackgroundColor != null && !IsThemeBackground(spec.BackgroundColor)
            && !TryParseColor(spec.BackgroundColor, out _))
        {
            errors.Add($"background_color must be '#RRGGBB' or '{ThemeBackground}', got '{spec.BackgroundColor}'.");
        }

        Color("objects_color", spec.ObjectsColor, errors);
        Color("fixture_base_color", spec.FixtureBaseColor, errors);

        Range("objects_intensity", spec.ObjectsIntensity, 0, MaxObjectsIntensity, errors);
        Range("fixture_lighting_intensity", spec.FixtureLightingIntensity, 0, MaxLightingIntensity, errors);
        Range("base_light", spec.BaseLight, 0, 1, errors);
        Range("fixture_lighting_softness", spec.FixtureLightingSoftness, 0, 1, errors);
        Range("bloom_intensity", spec.BloomIntensity, 0, MaxBloomIntensity, errors);
        // The lower bound is above zero, so a bloom size of exactly 0 is rejected.
        Range("bloom_size_percent", spec.BloomSizePercent, MinBloomSizePercent, MaxBloomSizePercent, errors);
        Range("bloom_threshold", spec.BloomThreshold, 0, 1, errors);

        return errors;
    }

    /// <summary>
    /// ShowBeams, FixtureLighting and Bloom are checked only here, for presence; Validate has no
    /// other rule for them.
    /// </summary>
    public static bool HasAnyField(SceneEnvironmentSpec spec)
        => spec.BackgroundColor != null
           || spec.ObjectsIntensity != null
           || spec.ObjectsColor != null
           || spec.FixtureBaseColor != null
           || spec.ShowBeams != null
           || spec.FixtureLighting != null
           || spec.FixtureLightingIntensity != null
           || spec.BaseLight != null
           || spec.FixtureLightingSoftness != null
           || spec.Bloom != null
           || spec.BloomIntensity != null
           || spec.BloomSizePercent != null
           || spec.BloomThreshold != null;

    private static void Color(string name, string? value, List<string> errors)
    {
        if (value != null && !TryParseColor(value, out _))
            errors.Add($"{name} must be '#RRGGBB', got '{value}'.");
    }

    private static void Range(string name, double? value, double min, double max, List<string> errors)
    {
        if (value is null)
            return;
        // double.IsFinite must come first because NaN fails both comparisons and would otherwise
        // pass; both bounds are inclusive, so 0 and 1 are valid for base_light.
        if (!double.IsFinite(value.Value) || value.Value < min || value.Value > max)
            errors.Add(string.Format(CultureInfo.InvariantCulture, "{0} must be within {1}..{2}, got {3}.", name, min, max, value.Value));
    }
}
