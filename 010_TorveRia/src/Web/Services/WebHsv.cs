/*
 * Converts colours between hex strings and HSV, with hue in degrees and saturation and value in
 * 0–1; FromRgb reads R, G and B through RgbwHex.Channel, and ToRgb writes "#" plus three uppercase
 * two-digit hex bytes.
 */
namespace TorveRia.Web.Services;

public static class WebHsv
{
    public static Hsv FromRgb(string hex)
    {
        double r = RgbwHex.Channel(hex, 'R') / 255.0, g = RgbwHex.Channel(hex, 'G') / 255.0, b = RgbwHex.Channel(hex, 'B') / 255.0;
        double max = Math.Max(r, Math.Max(g, b)), min = Math.Min(r, Math.Min(g, b)), delta = max - min;
        double h = 0.0;
        if (delta > 0)
        {
            if (max == r) h = 60 * (((g - b) / delta) % 6);
            else if (max == g) h = 60 * (((b - r) / delta) + 2);
            else h = 60 * (((r - g) / delta) + 4);
        }
        // In the red branch, % keeps the sign, so hue can come out negative; for example, r=1,
        // g=0, b=0.5 gives 60*(-0.5) = -30, which is shifted to 330.
        if (h < 0) h += 360;

        return new Hsv(h, max <= 0 ? 0.0 : delta / max, max);
    }

    public static string ToRgb(double h, double s, double v)
    {
        // Wraps any hue, including negative or large values, into [0,360); for example, -30
        // becomes 330 and 720 becomes 0.
        h = ((h % 360) + 360) % 360;

        s = Math.Clamp(s, 0.0, 1.0);
        v = Math.Clamp(v, 0.0, 1.0);
        double c = v * s, x = c * (1 - Math.Abs(((h / 60) % 2) - 1)), m = v - c;
        var (r1, g1, b1) = h < 60 ? (c, x, 0.0) : h < 120 ? (x, c, 0.0) : h < 180 ? (0.0, c, x) : h < 240 ? (0.0, x, c) : h < 300 ? (x, 0.0, c) : (c, 0.0, x);

        return "#" + Byte(r1 + m) + Byte(g1 + m) + Byte(b1 + m);
    }

    private static string Byte(double v) => ((int)Math.Round(Math.Clamp(v, 0.0, 1.0) * 255)).ToString("X2", System.Globalization.CultureInfo.InvariantCulture);
    public static string HueColor(double h) => ToRgb(h, 1, 1);
    public readonly record struct Hsv(double H, double S, double V);
}
