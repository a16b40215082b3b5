using TorveRia.Common.Utils;
using System.ComponentModel.DataAnnotations;
using System.Globalization;
using System.Xml;

namespace TorveRia.Common.PropertyValues;

/// <summary>Сегмент взвешивания midpoint'а (<see cref="GradientKeyValue.ColorStop.Midpoint"/>): набор констант +
/// нормализация. LerpColor вынесен в <see cref="GradientKeyValue"/>, здесь только сугубо midpoint-математика.</summary>
public static class GradientMidpoint
{
    /// <summary>Линейный сегмент — дефолт.</summary>
    public const double Default = 0.5;
    /// <summary>Нижняя граница эффективного значения: меньше — кривизна уходит в бесконечность.</summary>
    public const double Min = 0.01;
    /// <summary>Верхняя граница эффективного значения: больше — сегмент сливается в ступень.</summary>
    public const double Max = 0.99;

    /// <summary>Любое входное значение → эффективное [Min; Max]. 0/1 и мусор → <see cref="Default"/>.</summary>
    public static double Normalize(double m) => double.IsNaN(m) || m <= 0 || m >= 1 ? Default : Math.Clamp(m, Min, Max);

    /// <summary>Сегмент линейный (дефолт) → <see cref="Blend"/> не нужен.</summary>
    public static bool IsDefault(double m) => Math.Abs(Normalize(m) - Default) < 1e-9;

    /// <summary>Отображённый параметр: положение x в сегменте после перемещения точки в m. m=0.5 → x (линейно);
    /// m&gt;0.5 → подтянуто к началу; m&lt;0.5 → к концу.</summary>
    public static double Blend(double u, double m)
    {
        // Blend maps u through a rational curve; it yields 0 at u=0 and 1 at u=1 for any m. With
        // m=0.75, k=1 and u=0.5 gives 0.5/1.5≈0.333.
        u = Math.Clamp(u, 0, 1);
        m = Normalize(m);
        if (Math.Abs(m - Default) < 1e-9) return u;
        // k grows without bound as m approaches 1, which is why Normalize caps m at Max=0.99
        // (k=98).
        var exponent = 2 * m - 1;
        var k = exponent / (1 - m);
        return u / (k * (1 - u) + 1);
    }

    /// <summary>То же, что <see cref="Blend"/>, но от интерполированного результата w обратно к исходному параметру u.</summary>
    public static double InverseBlend(double w, double m)
    {
        w = Math.Clamp(w, 0, 1);
        m = Normalize(m);
        if (Math.Abs(m - Default) < 1e-9) return w;
        // This k is the reciprocal form of the k in Blend for the same m, so the curve runs the
        // other way; with m=0.75, k=-2/3 and w=0.333 gives 0.5.
        var k = (1 - 2 * m) / m;
        return w / (k * (1 - w) + 1);
    }
}

/// <summary>
/// Stops are sorted by offset on construction; ColorAt, OpacityAt and Equals all rely on that
/// order.
/// </summary>
public sealed class GradientKeyValue : IEquatable<GradientKeyValue>
{
    /// <summary>Цветовая точка градиента: цвет + параметр в [0;1] + расположение midpoint'а между ней и следующей.</summary>
    public readonly record struct ColorStop(double Offset, LSColor Color, double Midpoint = GradientMidpoint.Default);

    /// <summary>Точка прозрачности градиента, симметрично с <see cref="ColorStop"/>. Держит midpoint
    /// opacity-ступеней независимо от цвета.</summary>
    public readonly record struct OpacityStop(double Offset, double Opacity, double Midpoint = GradientMidpoint.Default);

    public static readonly GradientKeyValue Empty = new([], []);

    /// <summary>Цветовые точки по offset (0..1).</summary>
    public IReadOnlyList<ColorStop> Colors { get; }

    /// <summary>Точки прозрачности по offset (0..1).</summary>
    public IReadOnlyList<OpacityStop> Opacity { get; }

    public GradientKeyValue(IEnumerable<ColorStop> colors, IEnumerable<OpacityStop> opacity)
    {
        // A null sequence is taken as empty. OrderBy is a stable sort, so stops with equal offsets
        // keep their input order.
        Colors = (colors ?? []).OrderBy(c => c.Offset).ToArray();
        Opacity = (opacity ?? []).OrderBy(o => o.Offset).ToArray();
    }

    /// <summary>Цвет градиента в точке x (0..1) — общий GradientKeyValue-семантик для дизайнера и рендеринга.
    /// До первой точки — её цвет, после последней — её. В сегменте t взвешивается midpoint'ом точки-источника.</summary>
    public static LSColor ColorAt(IReadOnlyList<ColorStop> stops, double x)
    {
        // No stops gives a fully transparent black color (all six channels zero), while OpacityAt
        // gives 1 for no stops.
        if (stops.Count == 0) return new LSColor(0, 0, 0, 0, 0, 0);
        if (x <= stops[0].Offset) return stops[0].Color;
        if (x >= stops[^1].Offset) return stops[^1].Color;
        for (var i = 1; i < stops.Count; i++)
        {
            // Finds the first stop at or after x. The segment weight comes from the midpoint of
            // the left stop a, not b.
            if (stops[i].Offset < x) continue;
            var a = stops[i - 1];
            var b = stops[i];
            var width = b.Offset - a.Offset;
            // Stops that share an offset would make width zero, so t is set to 0 to avoid dividing
            // by zero, and the left stop's color wins.
            var t = width <= 1e-9 ? 0 : (float)GradientMidpoint.Blend((x - a.Offset) / width, a.Midpoint);
            return LerpColor(a.Color, b.Color, t);
        }
        return stops[^1].Color;
    }

    /// <summary>Opacity в точке x с тем же semantics.</summary>
    public static double OpacityAt(IReadOnlyList<OpacityStop> stops, double x)
    {
        if (stops.Count == 0) return 1;
        if (x <= stops[0].Offset) return stops[0].Opacity;
        if (x >= stops[^1].Offset) return stops[^1].Opacity;
        for (var i = 1; i < stops.Count; i++)
        {
            if (stops[i].Offset < x) continue;
            var a = stops[i - 1];
            var b = stops[i];
            var width = b.Offset - a.Offset;
            var t = width <= 1e-9 ? 0 : GradientMidpoint.Blend((x - a.Offset) / width, a.Midpoint);
            return a.Opacity + (b.Opacity - a.Opacity) * t;
        }
        return stops[^1].Opacity;
    }

    /// <summary>Покомпонентная интерполяция LSColor (все 6 каналов): RGB+W+W1+W2, три белых канала — независимы.</summary>
    public static LSColor LerpColor(LSColor a, LSColor b, float t) => new(
        a.R + (b.R - a.R) * t, a.G + (b.G - a.G) * t, a.B + (b.B - a.B) * t,
        a.W + (b.W - a.W) * t, a.W1 + (b.W1 - a.W1) * t, a.W2 + (b.W2 - a.W2) * t);

    /// <summary>Линейно смешивает два градиента: цветовые точки и точки прозрачности независимо. t=0 → <paramref name="a"/>,
    /// t=1 → <paramref name="b"/>.</summary>
    public static GradientKeyValue Lerp(GradientKeyValue a, GradientKeyValue b, double t)
    {
        // At the ends the input instance is returned as is, with no copy made.
        if (t <= 0) return a;
        if (t >= 1) return b;

        return new GradientKeyValue(LerpColors(a.Colors, b.Colors, t), LerpOpacity(a.Opacity, b.Opacity, t));
    }

    /// <summary>Два набора точек одинаковой длины: поэлементный lerp. Иначе — ресемплинг обеих кривых
    /// по объединению их offset'ов и lerp в каждой объединённой точке.</summary>
    private static IEnumerable<ColorStop> LerpColors(IReadOnlyList<ColorStop> a, IReadOnlyList<ColorStop> b, double t)
    {
        // When one side has no stops, the other side is returned unchanged for every t; the blend
        // does not fade toward an empty gradient.
        if (a.Count == 0) return b;
        if (b.Count == 0) return a;
        var ft = (float)t;
        // Equal counts pair stops by index, offsets included. Unequal counts resample both sides,
        // and the resampled stops reset their midpoints to Default.
        if (a.Count == b.Count)
            return a.Select((s, i) => new ColorStop(s.Offset + (b[i].Offset - s.Offset) * t,
                                                    LerpColor(s.Color, b[i].Color, ft),
                                                    LerpMid(s.Midpoint, b[i].Midpoint, t))).ToArray();

        return UnionOffsets(a.Select(s => s.Offset), b.Select(s => s.Offset))
            .Select(x => new ColorStop(x, LerpColor(ColorAt(a, x), ColorAt(b, x), ft), GradientMidpoint.Default)).ToArray();
    }

    private static IEnumerable<OpacityStop> LerpOpacity(IReadOnlyList<OpacityStop> a, IReadOnlyList<OpacityStop> b, double t)
    {
        if (a.Count == 0) return b;
        if (b.Count == 0) return a;
        if (a.Count == b.Count)
            return a.Select((s, i) => new OpacityStop(s.Offset + (b[i].Offset - s.Offset) * t,
                                                      s.Opacity + (b[i].Opacity - s.Opacity) * t,
                                                      LerpMid(s.Midpoint, b[i].Midpoint, t))).ToArray();

        return UnionOffsets(a.Select(s => s.Offset), b.Select(s => s.Offset))
            .Select(x =>
            {
                var oa = OpacityAt(a, x);
                return new OpacityStop(x, oa + (OpacityAt(b, x) - oa) * t, GradientMidpoint.Default);
            }).ToArray();
    }

    /// <summary>Интерполирует нормализованные midpoint'ы по t.</summary>
    private static double LerpMid(double a, double b, double t)
    {
        a = GradientMidpoint.Normalize(a);
        return a + (GradientMidpoint.Normalize(b) - a) * t;
    }

    /// <summary>
    /// Rounding to 6 places merges offsets that differ only by float noise, so Distinct does not
    /// emit near-duplicate stops.
    /// </summary>
    private static IEnumerable<double> UnionOffsets(IEnumerable<double> a, IEnumerable<double> b) =>
        a.Concat(b).Select(o => Math.Round(o, 6)).Distinct().OrderBy(o => o);

    /// <inheritdoc cref="Equals(object?)"/>
    public bool Equals(GradientKeyValue? other)
    {
        if (ReferenceEquals(this, other)) return true;
        // Equality is by stop sequence within 1e-9. Midpoints are compared after normalising, so 0
        // and 0.5 count as equal, which matches how they are saved.
        if (other is null || other.Colors.Count != Colors.Count || other.Opacity.Count != Opacity.Count) return false;
        for (var i = 0; i < Colors.Count; i++)
            if (Math.Abs(Colors[i].Offset - other.Colors[i].Offset) > 1e-9
                || !Colors[i].Color.Equals(other.Colors[i].Color)
                || Math.Abs(GradientMidpoint.Normalize(Colors[i].Midpoint) - GradientMidpoint.Normalize(other.Colors[i].Midpoint)) > 1e-9)
                return false;
        for (var i = 0; i < Opacity.Count; i++)
            if (Math.Abs(Opacity[i].Offset - other.Opacity[i].Offset) > 1e-9
                || Math.Abs(Opacity[i].Opacity - other.Opacity[i].Opacity) > 1e-9
                || Math.Abs(GradientMidpoint.Normalize(Opacity[i].Midpoint) - GradientMidpoint.Normalize(other.Opacity[i].Midpoint)) > 1e-9)
                return false;
        return true;
    }

    /// <inheritdoc cref="object.Equals(object?)"/>
    public override bool Equals(object? obj) => obj is GradientKeyValue other && Equals(other);

    /// <inheritdoc cref="object.GetHashCode()"/>
    public override int GetHashCode() => HashCode.Combine(Colors.Count, Opacity.Count, Colors.Count > 0 ? Colors[0].Color.GetHashCode() : 0);

    /// <summary>
    /// Color stops are written first as "c" elements, then opacity stops as "o", all as children of
    /// node; LoadFromXml tells them apart by element name.
    /// </summary>
    public void SaveToXml(XmlDocument doc, XmlNode node)
    {
        foreach (var s in Colors)
        {
            var c = doc.CreateElement("c");
            var attrOffset = doc.CreateAttribute("pos");
            attrOffset.Value = s.Offset.ToString(CultureInfo.InvariantCulture);
            c.Attributes.Append(attrOffset);
            LSColorXmlSerializer.WriteColorAttribute(doc, c, "color", s.Color);
            WriteMid(doc, c, s.Midpoint);
            node.AppendChild(c);
        }
        foreach (var s in Opacity)
        {
            var o = doc.CreateElement("o");
            var attrOffset = doc.CreateAttribute("pos");
            attrOffset.Value = s.Offset.ToString(CultureInfo.InvariantCulture);
            o.Attributes.Append(attrOffset);
            var attrOpacity = doc.CreateAttribute("opacity");
            attrOpacity.Value = s.Opacity.ToString(CultureInfo.InvariantCulture);
            o.Attributes.Append(attrOpacity);
            WriteMid(doc, o, s.Midpoint);
            node.AppendChild(o);
        }
    }

    /// <summary>default-значение опускается, чтобы одиночный сегмент не рос до пустых атрибутов.</summary>
    public static void WriteMid(XmlDocument doc, XmlElement el, double mid)
    {
        if (GradientMidpoint.IsDefault(mid)) return;
        var attr = doc.CreateAttribute("mid");
        attr.Value = GradientMidpoint.Normalize(mid).ToString(CultureInfo.InvariantCulture);
        el.Attributes.Append(attr);
    }

    /// <summary>Отсутствующий/битый атрибут = линейный сегмент (обратная совместимость со всеми существующими файлами).
    /// Значение не только читается, но и прижимается к [Min;Max].</summary>
    public static double ReadMid(XmlNode node)
        => double.TryParse(node.Attributes?["mid"]?.Value, NumberStyles.Float, CultureInfo.InvariantCulture, out var v)
            ? GradientMidpoint.Normalize(v)
            : GradientMidpoint.Default;

    public static GradientKeyValue LoadFromXml(XmlNode node)
    {
        var colors = new List<ColorStop>();
        var opacity = new List<OpacityStop>();
        foreach (XmlNode child in node.ChildNodes)
        {
            // A child with a missing or unparsable "pos" is skipped entirely, whatever element it
            // is; the offset is then clamped to [0;1].
            if (!double.TryParse(child.Attributes?["pos"]?.Value, NumberStyles.Float, CultureInfo.InvariantCulture, out var offset)) continue;
            offset = Math.Clamp(offset, 0, 1);
            if (child.Name == "c")
                colors.Add(new ColorStop(offset,  LSColorXmlSerializer.ReadColorAttribute(child, "color"), ReadMid(child)));
            else if (child.Name == "o")
            {
                // A missing opacity value reads as fully opaque (1), and any value read is clamped
                // to [0;1].
                if (!double.TryParse(child.Attributes?["opacity"]?.Value, NumberStyles.Float, CultureInfo.InvariantCulture, out var op)) op = 1;
                opacity.Add(new OpacityStop(offset, Math.Clamp(op, 0, 1), ReadMid(child)));
            }
        }
        // The constructor re-sorts the stops, so the order of elements in the file does not
        // matter.
        return new GradientKeyValue(colors, opacity);
    }
}
