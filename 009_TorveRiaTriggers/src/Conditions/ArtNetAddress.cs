/*
 * Holds a universe and channel pair and converts it to and from the text form "universe:U/ch:C",
 * with Format writing that form and TryParse reading it back.
 */
using System.Globalization;

namespace TorveRia.Triggers.Conditions;

public readonly record struct ArtNetAddress(int Universe, int Channel)
{
    private const string UniverseTag = "universe:";
    private const string ChannelTag = "ch:";

    public string Format() =>
        string.Format(CultureInfo.InvariantCulture, "{0}{1}/{2}{3}", UniverseTag, Universe, ChannelTag, Channel);

    public static bool TryParse(string? address, out ArtNetAddress result)
    {
        result = default;
        if (string.IsNullOrWhiteSpace(address))
            return false;

        // Example: " Universe: 3 / CH:12 " trims to a left part "Universe: 3" and a right part
        // "CH:12", whose tags match ignoring case, giving (3, 12).
        ReadOnlySpan<char> span = address.AsSpan().Trim();

        int slash = span.IndexOf('/');

        // A result of -1 means there is no slash, and 0 means nothing comes before it.
        if (slash <= 0) 
            return false;

        ReadOnlySpan<char> left = span[..slash].Trim();
        ReadOnlySpan<char> right = span[(slash + 1)..].Trim();
        
        // Expect left: "universe:UU", right: "ch:CC"

        if (!left.StartsWith(UniverseTag, StringComparison.OrdinalIgnoreCase) || 
            !right.StartsWith(ChannelTag, StringComparison.OrdinalIgnoreCase))
            return false;

        var uPart = left[UniverseTag.Length..].Trim();
        var cPart = right[ChannelTag.Length..].Trim();

        // A leading sign is accepted and no range is checked, so values below zero parse.
        if (!int.TryParse(uPart, NumberStyles.Integer, CultureInfo.InvariantCulture, out int u) ||
            !int.TryParse(cPart, NumberStyles.Integer, CultureInfo.InvariantCulture, out int c))
            return false;

        result = new ArtNetAddress(u, c);

        return true;
    }
}
