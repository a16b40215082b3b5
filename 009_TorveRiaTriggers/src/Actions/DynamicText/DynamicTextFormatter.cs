using System.Globalization;
using System.Text.RegularExpressions;

namespace TorveRia.Triggers.Actions.DynamicText;

/// <summary>Styled number/label (plan DP.3). Pure and deterministic: no UI and no OPC here.</summary>
public static class DynamicTextFormatter
{
    /// <summary>Looks up the last evaluated signal value: sourceId and an address from the same kind of source.</summary>
    public delegate bool LastValueLookup(string sourceId, string address, out object? value);

    /// <summary>
    /// The class excludes both braces, so nested or unbalanced braces never form a token and stay
    /// as literal text.
    /// </summary>
    static readonly Regex PlaceholderRegex =
        new(@"\{([^{}]+)\}", RegexOptions.Compiled);

    /// <summary>
    /// The decimal-comma style borrows ru-RU only for its comma decimal mark.
    /// </summary>
    static readonly CultureInfo RuComma = CultureInfo.GetCultureInfo("ru-RU");

    /// <summary>The result of formatting: final text and its parts for UI and diagnostics.</summary>
    public sealed record Result(
        string Text,
        string ValueText,
        string Label,
        bool RuleMatched,
        double? Number);

    /// <summary>The formatted text of the display element. Never throws out on bad input.</summary>
    public static string Format(object? input, DynamicTextSettings settings,
        DateTime time, LastValueLookup? lookup = null)
        => Resolve(input, settings, time, lookup).Text;

    /// <summary>Full result, including the matched label (RuleMatched).</summary>
    public static Result Resolve(object? input, DynamicTextSettings settings,
        DateTime time, LastValueLookup? lookup = null)
    {
        settings ??= DynamicTextSettings.Default;
        CultureInfo culture = settings.DecimalComma ? RuComma : CultureInfo.InvariantCulture;
        string raw = RawText(input);
        // A null input or one whose text is empty shows EmptyText; no rule, template or number
        // formatting runs.
        if (input == null || raw.Length == 0)
        {
            return new Result(settings.EmptyText ?? string.Empty, string.Empty,
                string.Empty, false, null);
        }

        double? number = null;
        // Scale and Offset apply only with NumberEnable; for example, raw 12 with Scale 0.5 and
        // Offset 3 gives 9.
        if (TryParseDouble(input, out double parsed))
            number = settings.NumberEnable ? parsed * settings.Scale + settings.Offset : parsed;

        string valueText = number.HasValue ? FormatNumber(number.Value, settings, null, culture) : raw;
        (bool matched, string label) = MatchRules(settings.Rules, number, number.HasValue ? valueText : raw);
        if (matched && settings.LabelReplacesValue)
            valueText = label;

        string template = string.IsNullOrEmpty(settings.Template) ? "{value}" : settings.Template;
        bool replaced = matched && settings.LabelReplacesValue;
        // The template runs even when a label replaced the value, so the surrounding frame text
        // still shows.
        string text = Expand(template, valueText, label, raw, number, replaced, settings, culture, time, lookup);
        return new Result(text, valueText, label, matched, number);
    }

    /// <summary>A template without tokens is plain text: nothing to take the value from (a source picker is hidden).</summary>
    public static bool TryGetConstantText(string? template, out string text)
    {
        text = template ?? string.Empty;
        // An empty or null template is not constant, because Resolve turns it into "{value}".
        return !string.IsNullOrEmpty(template) && !PlaceholderRegex.IsMatch(template);
    }

    /// <summary>The first matching range (list order). No match gives an empty label.</summary>
    public static (bool Matched, string Label) MatchRules(IReadOnlyList<TextMapRule>? rules,
        double? number, string text)
    {
        if (rules == null) return (false, string.Empty);
        foreach (TextMapRule rule in rules)
        {
            // Null entries in the list are skipped rather than ending the search.
            if (rule == null) continue;
            if (Matches(rule, number, text))
                return (true, rule.Text ?? string.Empty);
        }
        return (false, string.Empty);
    }

    /// <summary>Whether a value falls into a rule. Range boundaries are inclusive.</summary>
    public static bool Matches(TextMapRule rule, double? number, string text)
    {
        switch (rule.Kind)
        {
            case TextMapRuleKind.Below:
                // Below and Above are strict; only Range includes its boundaries.
                return number.HasValue && number.Value < rule.Max;
            case TextMapRuleKind.Above:
                return number.HasValue && number.Value > rule.Min;
            case TextMapRuleKind.Range:
                return number.HasValue && number.Value >= rule.Min && number.Value <= rule.Max;
            case TextMapRuleKind.Equals:
                // When both sides parse as numbers, Equals compares numerically within 1e-9, so
                // "5" matches 5.0; otherwise it compares trimmed text, ignoring case.
                if (number.HasValue && TryParseDouble(rule.Match, out double m))
                    return Math.Abs(number.Value - m) < 1e-9;
                return string.Equals(text?.Trim(), rule.Match?.Trim(),
                    StringComparison.OrdinalIgnoreCase);
            case TextMapRuleKind.Contains:
                // An empty Match never matches, because every string contains the empty string.
                return !string.IsNullOrEmpty(rule.Match)
                    && (text ?? string.Empty).Contains(rule.Match!, StringComparison.OrdinalIgnoreCase);
            // Else always matches, so any rule after it in the list is never reached.
            case TextMapRuleKind.Else:
                return true;
            default:
                return false;
        }
    }

    /// <summary>One number in the element style: format or rounding with the culture's decimal mark, then PlusSign.</summary>
    public static string FormatNumber(double d, DynamicTextSettings settings,
        string? format, CultureInfo culture)
    {
        string s;
        // An explicit format wins over the rounding settings, but PlusSign is still applied
        // afterwards.
        if (!string.IsNullOrEmpty(format))
            s = SafeFormat(d, format!, culture);
        else if (settings.NumberEnable && settings.RoundEnable)
        {
            // Digits are clamped to 0..10; for example, 2.345 with 2 digits gives "2.35", because
            // midpoints round away from zero.
            int digits = Math.Clamp(settings.RoundDigits, 0, 10);
            s = Math.Round(d, digits, MidpointRounding.AwayFromZero).ToString("F" + digits, culture);
        }
        else
            s = d.ToString("0.############", culture);

        // The plus sign goes only on values above zero and never doubles one the format already
        // wrote.
        if (settings.NumberEnable && settings.PlusSign && d > 0 && !s.StartsWith('+'))
            s = "+" + s;
        return s;
    }

    static string SafeFormat(double d, string format, CultureInfo culture)
    {
        // A bad custom format falls back to the default style instead of throwing.
        try { return d.ToString(format, culture); }
        catch (FormatException) { return d.ToString("0.############", culture); }
    }

    static string Expand(string template, string valueText, string label, string raw, double? number,
        bool labelReplaced, DynamicTextSettings settings, CultureInfo culture, DateTime time,
        LastValueLookup? lookup)
    {
        return PlaceholderRegex.Replace(template, m =>
        {
            // Splitting on every colon lets format strings that contain colons be rejoined later
            // with Join.
            string[] parts = m.Groups[1].Value.Split(':');
            string head = parts[0].Trim();
            // Token names are case-insensitive, so {Value} and {VALUE} behave alike.
            switch (head.ToLowerInvariant())
            {
                case "value":
                    // A label output shows the label instead of the number even in {value:F0}: the selected
                    // text is the whole output (ambiguity FA, L4a).
                    if (parts.Length > 1 && number.HasValue && !labelReplaced)
                        return FormatNumber(number.Value, settings, Join(parts, 1), culture);
                    return valueText;
                case "label":
                    return label;
                case "raw":
                    return raw;
                case "time":
                    // Time and date tokens convert to local time and format with the current
                    // culture, not the element's decimal style.
                    return SafeTime(time.ToLocalTime(), parts.Length > 1 ? Join(parts, 1) : "HH:mm");
                case "date":
                    return SafeTime(time.ToLocalTime(), parts.Length > 1 ? Join(parts, 1) : "dd.MM.yyyy");
            }

            // Port look-up: {<system>:<port>[:<format>]}. WEB takes two port parts: {WEB:mux1:1:F2}.
            if (lookup == null || parts.Length < 2) return m.Value;
            string sourceId, address;
            string subFormat;
            // A WEB token with only one part after the head falls through to the generic branch,
            // which uses head "WEB" as the source id.
            if (string.Equals(head, "WEB", StringComparison.OrdinalIgnoreCase) && parts.Length >= 3)
            {
                sourceId = "WEB:" + parts[1].Trim();
                address = parts[2].Trim();
                // Everything after the port is one format, so a scale {WEB:mux1:1:dl} is not cut at a colon.
                subFormat = parts.Length > 3 ? Join(parts, 3) : string.Empty;
            }
            else
            {
                sourceId = head;
                address = parts[1].Trim();
                subFormat = parts.Length > 2 ? Join(parts, 2) : string.Empty;
            }

            // An unknown or null signal leaves the token text as written, so a missing source
            // shows as "{...}".
            if (!lookup(sourceId, address, out object? value) || value == null) return m.Value;
            if (TryParseDouble(value, out double d))
            {
                // The element's +/rounding does not stack on another element's value; only an explicit format does.
                var inner = settings with { NumberEnable = false, PlusSign = false };
                return FormatNumber(d, inner, subFormat, culture);
            }
            // Non-numeric values from the lookup are shown as their invariant-culture text.
            return RawText(value);
        });
    }

    static string Join(string[] parts, int from) => string.Join(':', parts, from, parts.Length - from);

    static string SafeTime(DateTime t, string format)
    {
        // A bad date/time format falls back to "HH:mm".
        try { return t.ToString(format, CultureInfo.CurrentCulture); }
        catch (FormatException) { return t.ToString("HH:mm", CultureInfo.CurrentCulture); }
    }

    /// <summary>The input as text. An empty line when there is no input.</summary>
    public static string RawText(object? input) => input switch
    {
        null => string.Empty,
        string s => s,
        IFormattable f => f.ToString(null, CultureInfo.InvariantCulture) ?? string.Empty,
        _ => input.ToString() ?? string.Empty,
    };

    /// <summary>Parses the value as a number: bool is not a number, and strings are culture-tolerant.</summary>
    public static bool TryParseDouble(object? input, out double value)
    {
        value = 0.0;
        switch (input)
        {
            case null:
                return false;
            case double d:
                value = d;
                // NaN counts as not a number, so it is shown as raw text; infinities still parse.
                return !double.IsNaN(d);
            case float f:
                value = f;
                return true;
            case int i:
                value = i;
                return true;
            case long l:
                value = l;
                return true;
            case byte b:
                value = b;
                return true;
            case bool:
                // A bool must be caught before the IConvertible case, or it would reach string
                // parsing.
                return false;
            case string s:
                return TryParseString(s, out value);
            case IConvertible c:
                // Other convertible types (decimal, short and so on) go through invariant text.
                return TryParseString(c.ToString(CultureInfo.InvariantCulture), out value);
            default:
                return false;
        }
    }

    static bool TryParseString(string? s, out double value)
    {
        value = 0.0;
        if (string.IsNullOrWhiteSpace(s)) return false;
        s = s!.Trim();
        if (double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out value))
            return true;
        // The second try reads a comma as the decimal mark, so "3,5" gives 3.5; a string like
        // "1,234.5" then fails both tries.
        return double.TryParse(s.Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out value);
    }
}
