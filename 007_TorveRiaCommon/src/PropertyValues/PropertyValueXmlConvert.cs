using System;
using System.ComponentModel;
using System.Globalization;
using NLog;

namespace TorveRia.Common.PropertyValues;

/// <summary>
/// Type-aware reading of a textual XML value into a property's value type.
/// The conversion is generic over every PropertyValue&lt;T&gt;; a value that
/// cannot be read yields false instead of throwing.
/// </summary>
public static class PropertyValueXmlConvert
{
    /// <summary>Reads a textual XML value into TVal. Strings pass through unchanged.</summary>
    public static bool TryConvertFromString<TVal>(string s, out TVal value)
    {
        // Failure always leaves value at default.
        value = default!;
        if (s is null) return false;

        var type = typeof(TVal);

        if (type == typeof(string))
        {
            value = (TVal)(object)s;
            return true;
        }

        try
        {
            var converter = TypeDescriptor.GetConverter(type);
            if (converter is not null && converter.CanConvertFrom(typeof(string)))
            {
                // ConvertFromInvariantString parses with invariant culture, for example "1.5"
                // instead of a local "1,5".
                value = (TVal)converter.ConvertFromInvariantString(s)!;
                return true;
            }

            if (typeof(IConvertible).IsAssignableFrom(type))
            {
                value = (TVal)Convert.ChangeType(s, type, CultureInfo.InvariantCulture)!;
                return true;
            }
        }
        catch
        {
            // Unparseable against the declared type — try the bool↔number bridge.
        }

        return TryBridgeBoolAndNumber(s, out value);
    }

    // Bool-typed values may be stored as numbers ("1"/"0") and numeric values
    // as bool lexemes — read both directions.
    private static bool TryBridgeBoolAndNumber<TVal>(string s, out TVal value)
    {
        value = default!;
        // Nullable types are unwrapped so bool? and int? also get the bridge.
        var type = Nullable.GetUnderlyingType(typeof(TVal)) ?? typeof(TVal);
        var trimmed = s.Trim();

        if (type == typeof(bool))
        {
            if (!double.TryParse(trimmed, NumberStyles.Float, CultureInfo.InvariantCulture, out var numeric))
                return false;
            // Any nonzero number reads as true, including negatives and fractions such as "0.3".
            value = (TVal)(object)(Math.Abs(numeric) > double.Epsilon);
            return true;
        }

        if (IsNumeric(type) && bool.TryParse(trimmed, out var flag))
        {
            try
            {
                // True and false map to 1 and 0 in the target numeric type.
                value = (TVal)Convert.ChangeType(flag ? 1 : 0, type, CultureInfo.InvariantCulture)!;
                return true;
            }
            catch
            {
                return false;
            }
        }

        return false;
    }

    private static bool IsNumeric(Type t)
        => t == typeof(int) || t == typeof(long) || t == typeof(short) || t == typeof(byte)
           || t == typeof(uint) || t == typeof(ulong) || t == typeof(ushort) || t == typeof(sbyte)
           || t == typeof(float) || t == typeof(double) || t == typeof(decimal);

    public static void ReportUnreadableValue(string key, string header, Type valueType, string raw)
    {
        try
        {
            // Failures are only logged. The caller keeps its default value.
            Logger.Warn("Свойство '{Key}' ({Header}): значение '{Raw}' не разбирается как {Type} — оставлено значение по умолчанию",
                key, header, raw, valueType?.Name);
        }
        catch
        {
            // Diagnostics must never change the reading outcome.
        }
    }

    private static readonly Logger Logger = LogManager.GetCurrentClassLogger();
}
