/*
 * Reads and rewrites the two-digit hex channels of an RGBW color string. Reads go through HexPair,
 * and each setter rebuilds the full string with Compose, so results always have six uppercase
 * pairs.
 */
namespace TorveRia.Web.Services;

/// <summary>
/// Helpers for #RRGGBBWWW1W2 color strings: R/G/B live at hex offsets 1/3/5, W at 7, and W1/W2 at 9/11.
/// </summary>
public static class RgbwHex
{
    private static int Offset(char channel) => channel switch
    {
        'R' => 1,
        'G' => 3,
        'B' => 5,
        'W' => 7,
        '1' => 9,
        '2' => 11,
        _ => -1
    };

    /// <summary>
    /// Gives 0 when the offset is -1, the string is null or too short, or the pair is not hex.
    /// </summary>
    private static int HexPair(string? color, int from) =>
        from >= 0 && !string.IsNullOrEmpty(color) && color.Length >= from + 2 && int.TryParse(color.AsSpan(from, 2), System.Globalization.NumberStyles.HexNumber, System.Globalization.CultureInfo.InvariantCulture, out var v) ? v : 0;

    public static int Channel(string? color, char channel) => HexPair(color, Offset(channel));

    /// <summary>The #RRGGBB part of an RGBW color.</summary>
    public static string Rgb(string? color) => string.IsNullOrEmpty(color) ? "#000000" : color.Length >= 7 ? color[..7] : color;

    public static string Compose(int r, int g, int b, int w, int w1, int w2) => $"#{r:X2}{g:X2}{b:X2}{w:X2}{w1:X2}{w2:X2}";

    public static string SetChannel(string? color, char channel, int value)
    {
        // Clamping keeps each pair at two digits: SetChannel("#FF0000", 'W', 300) returns
        // "#FF0000FF0000", with the absent pairs read as 0.
        value = Math.Clamp(value, 0, 255);
        var r = Channel(color, 'R');
        var g = Channel(color, 'G');
        var b = Channel(color, 'B');
        var w = Channel(color, 'W');
        var w1 = Channel(color, '1');
        var w2 = Channel(color, '2');
        // An unknown channel changes nothing but still normalizes the string to six pairs.
        switch (channel)
        {
            case 'R': r = value; break;
            case 'G': g = value; break;
            case 'B': b = value; break;
            case 'W': w = value; break;
            case '1': w1 = value; break;
            case '2': w2 = value; break;
        }

        return Compose(r, g, b, w, w1, w2);
    }

    public static string SetRgb(string? color, string rgb)
    {
        // Accepts "FFAA00" without a hash so offsets 1/3/5 line up.
        if (!rgb.StartsWith('#')) rgb = "#" + rgb.TrimStart('#');
        // Only the RGB pairs come from rgb; W, W1 and W2 are kept from the existing color.
        return Compose(HexPair(rgb, 1), HexPair(rgb, 3), HexPair(rgb, 5),
            Channel(color, 'W'), Channel(color, '1'), Channel(color, '2'));
    }
}
