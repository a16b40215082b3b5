using System;
using System.Collections.Generic;
using System.Globalization;
using Newtonsoft.Json.Linq;

namespace ISFLibrary;

/// <summary>
/// Lenient readers for loose ISF JSON values.
/// </summary>
internal static class IsfJson
{
    /// <summary>The value under <paramref name="key"/>; null when absent or JSON null.</summary>
    public static JToken? Get(IDictionary<string, JToken?>? extra, string key)
    {
        if (extra == null) return null;
        // JSON null is treated the same as an absent key, so callers need only one null check.
        if (!extra.TryGetValue(key, out JToken? t) || t == null || t.Type == JTokenType.Null) return null;
        return t;
    }

    /// <summary>Strings as-is; numbers and bools in invariant text; anything else null.</summary>
    public static string? String(JToken? t)
    {
        if (t == null) return null;
        // Numbers and booleans render in invariant culture, so 0.5 stays "0.5" under any UI
        // locale; bool renders as "True"/"False".
        return t.Type switch
        {
            JTokenType.String => (string?)t,
            JTokenType.Integer or JTokenType.Float or JTokenType.Boolean =>
                Convert.ToString(((JValue)t).Value, CultureInfo.InvariantCulture),
            _ => null
        };
    }

    /// <summary>Finite number from a numeric or invariant-numeric string token; else null.</summary>
    public static double? Number(JToken? t)
    {
        if (t == null) return null;
        double d;
        switch (t.Type)
        {
            case JTokenType.Integer:
            case JTokenType.Float:
                d = t.Value<double>();
                break;
            case JTokenType.String:
                // Numeric strings parse with the invariant culture only, so "0,5" is rejected
                // rather than read as 5 or 0.5.
                if (!double.TryParse((string?)t, NumberStyles.Float, CultureInfo.InvariantCulture, out d)) return null;
                break;
            default:
                return null;
        }
        // NaN and infinities are rejected here, so every numeric LS_* reader sees finite values
        // only.
        return double.IsFinite(d) ? d : null;
    }

    /// <summary>Integral number within int range; else null.</summary>
    public static int? Int(JToken? t)
    {
        if (Number(t) is not double v) return null;
        double r = Math.Round(v);
        // The 1e-9 tolerance accepts float noise such as 3.0000000001 as 3 and rejects 3.5; values
        // outside int range give null.
        if (Math.Abs(r - v) > 1e-9 || r < int.MinValue || r > int.MaxValue) return null;
        return (int)r;
    }

    /// <summary>True only for a JSON boolean false.</summary>
    public static bool IsExplicitFalse(JToken? t)
        => t?.Type == JTokenType.Boolean && !t.Value<bool>();
}
