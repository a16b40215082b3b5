using System;
using System.Globalization;
using System.Linq;
using System.Text.Json;

namespace TorveRia.Triggers.Conditions;

/// <summary>
/// True when the event's numeric value lies in <see cref="RangeCondition.Min"/>…<see cref="RangeCondition.Max"/>, inclusive.
/// With <see cref="RangeCondition.Mode"/> "above" only the lower bound is checked, with "below" only the upper bound.
///
/// The event must come from <see cref="RangeCondition.SourceId"/> and carry <see cref="RangeCondition.Address"/>.
/// </summary>
///
///<param name="SourceId">The source id the event must carry.</param>
///<param name="Address">The address the event must carry.</param>
///<param name="Min">The minimum numeric value to match, inclusive.</param>
///<param name="Max">The maximum numeric value to match, inclusive.</param>
public sealed record RangeCondition(string SourceId, string Address, double Min, double Max) : IAddressableCondition
{
    /// <summary>
    /// Mode constants for the range condition. If mode is "range", the value must be within Min…Max to match. If mode is "above", the value must be at least Min to match. If mode is "below", the value must be at most Max to match.
    /// </summary>
    public const string ModeRange="range";
    public const string ModeAbove="above";
    public const string ModeBelow="below";

    /// <summary>
    /// The source id the event must carry.
    /// </summary>
    public string SourceId { get; set; } = SourceId;

    /// <summary>
    /// The address the event must carry.
    /// </summary>
    public string Address { get; set; } = Address;

    /// <summary>
    /// The minimum numeric value to match, inclusive.
    /// </summary>
    public double Min { get; set; } = Min;

    /// <summary>
    /// The maximum numeric value to match, inclusive.
    /// </summary>
    public double Max { get; set; } = Max;

    /// <summary>
    /// The mode of the range condition. If mode is "above", only Min is checked; if mode is "below", only Max is checked; otherwise both bounds are checked.
    /// </summary>
    public string Mode { get; set; }

    /// <summary>
    /// Determines whether the specified trigger event matches the source ID, address, and value range.
    /// </summary>
    /// <param name="ev">The trigger event to evaluate against the conditions.</param>
    /// <returns>True if the event matches, otherwise false.</returns>
    public bool Match(ITriggerEvent ev)
    {
        // Ids and addresses are compared with ordinal string equality, case-sensitive. An event
        // that fails either check, or whose value does not parse, never matches.
        if (ev.SourceId != SourceId || ev.Address != Address ||
            !TryParseDouble(ev.Value, out var d))
            return false;
        // Mode is compared case-sensitively and is null unless set, so any value other than
        // exactly "above" or "below" checks both bounds. In range mode with Min > Max, nothing
        // matches. A NaN value fails every comparison, so it never matches in any mode.
        return (Mode==ModeBelow || d >= Min) && (Mode==ModeAbove || d <= Max);
    }
    /// <summary>
    /// Writes all public properties, Mode included, so a condition with Mode unset serializes it as
    /// null.
    /// </summary>
    public string Serialize() => JsonSerializer.Serialize(this);
    /// <summary>
    /// The with-expression makes a shallow member-wise copy with the same ids, bounds and mode.
    /// </summary>
    object ICloneable.Clone() => this with { };

    /// <summary>
    /// Parses the provided object into a double value, handling different input types and invariant culture.
    /// </summary>
    /// <param name="input">The object to parse, which may be a double, string, or convertible type.</param>
    /// <param name="value">The parsed double value, or the default if parsing fails.</param>
    /// <returns>True if the parsing was successful, otherwise false.</returns>
    private static bool TryParseDouble(object input, out double value)
    {
        // Set before any early return so the out value is 0 on every failure path.
        value = 0;
        if (input == null)
            return false;

        // A boxed double is used directly, with no round trip through text.
        if (input is double d)
        {
            value = d;
            return true;
        }

        // Integers, decimals, booleans and strings all take this path. "True" is not numeric text,
        // so a boolean never parses.
        if (input is IConvertible c)
        {
            var s = c.ToString(CultureInfo.InvariantCulture);
            if (string.IsNullOrWhiteSpace(s))
                return false;
            // The comma retry accepts a decimal comma: "1,5" fails invariant parsing (Float style
            // allows no group separators), then "1.5" gives 1.5. Text that has both separators,
            // like "1,000.5", becomes "1.000.5" and fails both attempts.
            return double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out value)
                   || double.TryParse(s.Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out value);
        }

        //generic fallback for other object types via their string representation
        var s2 = Convert.ToString(input, CultureInfo.InvariantCulture);
        // Blank or whitespace text counts as no value rather than 0.
        if (string.IsNullOrWhiteSpace(s2))
            return false;
        return double.TryParse(s2, NumberStyles.Float, CultureInfo.InvariantCulture, out value)
            || double.TryParse(s2.Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out value);
    }
}
