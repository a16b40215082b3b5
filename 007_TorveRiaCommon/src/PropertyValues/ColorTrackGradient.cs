namespace TorveRia.Common.PropertyValues;

/// <summary>Полоса градиента цветовой дорожки между двумя позициями.</summary>
public readonly struct ColorTrackGradientBand
{
    public ColorTrackGradientBand(double x0, double x1, LSColor left, LSColor right)
    {
        X0 = x0;
        X1 = x1;
        Left = left;
        Right = right;
    }

    public double X0 { get; }
    public double X1 { get; }
    public LSColor Left { get; }
    public LSColor Right { get; }
    public double Width => X1 - X0;
}

/// <summary>
/// Полосы градиента цветовой дорожки: между соседними ключами цвет переходит
/// от одного к другому, до первого и после последнего ключа не меняется.
/// </summary>
public static class ColorTrackGradient
{
    public static List<ColorTrackGradientBand> Build(
        IReadOnlyList<KeyFrameVector4>? keys,
        long totalTicks,
        double width,
        LSColor staticValue)
    {
        var bands = new List<ColorTrackGradientBand>();
        // Zero or negative width gives an empty list.
        if (width <= 0)
            return bands;

        // With no keys or no duration there is one flat band over the full width in the static
        // colour.
        if (keys == null || keys.Count == 0 || totalTicks <= 0)
        {
            bands.Add(new ColorTrackGradientBand(0, width, staticValue, staticValue));
            return bands;
        }

        // Time maps linearly to x: with totalTicks 1000 and width 200, 250 ticks gives x 50; later
        // times clamp to the right edge.
        double Left(TimeSpan t) => Math.Clamp(t.Ticks / (double)totalTicks * width, 0, width);
        void Add(double x0, double x1, LSColor left, LSColor right)
        {
            // Zero-width bands are skipped, so keys at the same time or at the edges add no empty
            // bands.
            if (x1 > x0)
                bands.Add(new ColorTrackGradientBand(x0, x1, left, right));
        }

        // До первой клавиши держится её цвет.
        Add(0, Left(keys[0].Time), keys[0].Color, keys[0].Color);
        // Keys are assumed to be in time order; a key earlier than the one before it gives a
        // negative span, which Add skips.
        for (int i = 0; i < keys.Count - 1; i++)
            Add(Left(keys[i].Time), Left(keys[i + 1].Time), keys[i].Color, keys[i + 1].Color);
        // После последней клавиши цвет не меняется.
        Add(Left(keys[^1].Time), width, keys[^1].Color, keys[^1].Color);
        return bands;
    }
}
