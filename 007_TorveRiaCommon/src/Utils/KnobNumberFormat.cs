using SmartAssembly.Attributes;

namespace TorveRia.Common.Utils;

/// <summary>
/// Подпись и разбор чисел для подписи и ввода ручек. Подпись держит заданное число знаков, обороты — целыми
/// оборотами плюс остаток. Разбор — каждый разумный вид записи: минус и запятая, проценты, пара «2 x 45°».
/// </summary>
public static class KnobNumberFormat
{
    /// <summary>Типографский минус подписи.</summary>
    public const char Minus = '−';

    /// <summary>Наибольшее число знаков подписи.</summary>
    public const int MaxDecimals = 4;

    /// <summary>Наибольший диапазон, который протаскивание делит на пиксели; шире — шаг в единицу.</summary>
    public const double MaxDragRange = 1_000_000.0;

    /// <summary>Число знаков подписи: по шагу — сколько знаков нужно шагу; без шага — целые при пределах от 1000, десятые для процентов и градусов, иначе сотые.</summary>
    public static int Decimals(double? step, string? unitKey, double? min, double? max)
    {
        double Finite(double? v) { var d = v ?? 0.0; return double.IsFinite(d) ? Math.Abs(d) : 0.0; }

        if (step is double step0 && step0 > 0.0 && double.IsFinite(step0))
        {
            for (var d = 0; d < MaxDecimals; d++)
            {
                // Accepts d once step·10^d is within a tolerance of a whole number scaled by 10^d,
                // e.g. step 0.25 gives d=2 since 25 is whole.
                if (Math.Abs(step0 * Math.Pow(10, d) - Math.Round(step0 * Math.Pow(10, d))) < 1e-9 * Math.Pow(10, d))
                    return d;
            }

            // A step needing more than four digits, such as 1/3, is capped at MaxDecimals.
            return MaxDecimals;
        }

        // Non-finite or missing limits count as 0 here, so only a finite limit of magnitude 1000
        // or more switches to whole numbers.
        if (Math.Max(Finite(min), Finite(max)) >= 1000.0)
            return 0;

        var key = unitKey?.Trim().ToLowerInvariant();
        return key is "%" or "deg" ? 1 : 2;
    }

    /// <summary>Подпись числа — ровно <paramref name="decimals"/> знаков, минус «−», нуль без минуса.</summary>
    public static string Format(double value, int decimals)
    {
        if (!double.IsFinite(value))
            return "0";

        // Out-of-range decimals are clamped to 0..MaxDecimals, so Format(x, 9) prints four digits.
        decimals = Math.Max(0, Math.Min(MaxDecimals, decimals));
        var rounded = Math.Round(value, decimals, MidpointRounding.AwayFromZero);
        var abs = Math.Abs(rounded).ToString("F" + decimals.ToString(System.Globalization.CultureInfo.InvariantCulture), System.Globalization.CultureInfo.InvariantCulture);
        // A value that rounds to zero, e.g. −0.004 with 2 decimals giving "0.00", is printed
        // without a minus sign.
        return rounded < 0 && !IsZero(abs) ? Minus + abs : abs;
    }

    private static bool IsZero(string text)
    {
        foreach (var c in text)
        {
            if (c is not ('0' or '.'))
                return false;
        }

        return true;
    }

    /// <summary>Подпись оборотной ручки — NxM: целые обороты и остаток до десятых градуса со знаком («−3x−45.0», «0x+90.0»).</summary>
    public static string FormatTurns(double degrees)
    {
        if (!double.IsFinite(degrees))
            degrees = 0.0;

        // Rounding to tenths first keeps 359.96 from printing as "0x+360.0"; it becomes 360.0 and
        // then "1x+0.0".
        degrees = Math.Round(degrees, 1, MidpointRounding.AwayFromZero);
        // Truncation keeps the remainder's sign equal to the total's: −405 gives −1 turn and −45,
        // not −2 turns and +315.
        var turns = Math.Truncate(degrees / 360.0);
        // Turns out −0.0 into +0.0, so −45 prints "0x−45.0" and not "−0x…".
        if (turns == 0)
            turns = 0.0;

        var rest = Math.Round(degrees - turns * 360.0, 1, MidpointRounding.AwayFromZero);
        var minus = rest < 0 ? Minus.ToString() : "+";
        var turnText = turns < 0 ? Minus + Math.Abs(turns).ToString("0", System.Globalization.CultureInfo.InvariantCulture)
                                 : turns.ToString("0", System.Globalization.CultureInfo.InvariantCulture);
        return turnText + "x" + minus + Math.Abs(rest).ToString("F1", System.Globalization.CultureInfo.InvariantCulture);
    }

    private static readonly System.Text.RegularExpressions.Regex TurnsRx = new(
        @"^\s*([+-]?\d+)\s*[xх×]\s*([+-]?\s*\d+(?:\.\d+)?)?\s*°?\s*$",
        System.Text.RegularExpressions.RegexOptions.IgnoreCase | System.Text.RegularExpressions.RegexOptions.CultureInvariant);

    /// <summary>
    /// Разбор введённого — всё разумное: «5%», «1,5», точка и запятая, минус телетайпный и типографский,
    /// экспонента. Хвост с цифрами после числа отменяет ввод («2 -3»), прочий хвост отбрасывается.
    /// Оборотные ручки (<paramref name="dial"/>) знают ещё форму N x M° — её разбирают до числа.
    /// </summary>
    public static bool TryParse(string? text, bool dial, out double value)
    {
        value = 0.0;
        if (string.IsNullOrWhiteSpace(text))
            return false;

        // En dash and typographic minus become '-', and comma becomes the decimal point, before
        // either regex runs.
        var normalized = text.Replace('−', '-').Replace('–', '-').Replace(',', '.').Trim();
        if (dial)
        {
            var turns = TurnsRx.Match(normalized);
            if (turns.Success)
            {
                var n = double.Parse(turns.Groups[1].Value, System.Globalization.CultureInfo.InvariantCulture);
                var m = 0.0;
                // Group 2 is optional; "3x" with no remainder means exactly three turns.
                if (turns.Groups[2].Success && turns.Groups[2].Value.Length > 0)
                    m = double.Parse(turns.Groups[2].Value.Replace(" ", ""), System.Globalization.CultureInfo.InvariantCulture);

                var mText = turns.Groups[2].Value.Replace(" ", "");
                // With negative turns an unsigned remainder takes the turns' sign: "−2x45" is
                // −765, while "−2x+45" is −675.
                if (n < 0 && mText.Length > 0 && mText[0] is not ('+' or '-'))
                    m = -m;

                value = n * 360.0 + m;
                return double.IsFinite(value);
            }
        }

        // Only a leading number is matched; whatever follows, such as "%" or "deg", is handled by
        // the tail check.
        var match = System.Text.RegularExpressions.Regex.Match(normalized, @"^\s*[+-]?(\d+(\.\d*)?|\.\d+)([eE][+-]?\d+)?");
        if (!match.Success)
            return false;

        var tail = normalized[match.Length..].Trim();
        // A tail containing digits means the input is ambiguous, as in "2 -3", so the whole entry
        // is rejected.
        if (tail.Length > 0 && System.Text.RegularExpressions.Regex.IsMatch(tail, @"\d"))
            return false;

        return double.TryParse(match.Value.Trim(), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out value) && double.IsFinite(value);
    }

    /// <summary>Единиц протаскивания на пиксель: шаг; без шага — трёхсотая часть диапазона, при неразумном диапазоне — единица. Shift — крупнее в 10 раз, Ctrl — мельче в 10 раз.</summary>
    public static double DragPerPixel(double? step, double softMin, double softMax, bool shift, bool ctrl)
    {
        var range = softMax - softMin;
        // An invalid step falls back to 1/300 of the range, e.g. 0..300 gives 1 per pixel; a range
        // that is too wide or non-finite uses 1.
        var perPixel = step is { } s && s > 0.0 && double.IsFinite(s)
            ? s
            : double.IsFinite(softMin) && double.IsFinite(softMax) && range > 0.0 && range <= MaxDragRange
                ? range / 300.0
                : 1.0;

        if (shift)
            perPixel *= 10.0;
        if (ctrl)
            perPixel /= 10.0;

        return perPixel;
    }

    /// <summary>Шаг клавишных стрелок: мельче (0.1×) и грубее (10×).</summary>
    public static double ArrowStep(double? step, bool shift, bool ctrl)
    {
        // Unlike DragPerPixel, this does not reject a non-finite step.
        var arrow = step is { } s && s > 0.0 ? s : 1.0;
        if (ctrl)
            arrow *= 0.1;
        if (shift)
            arrow *= 10.0;

        return arrow;
    }

    /// <summary>Точное прилипание к делениям шага — без разбега двоичной плавающей (0.30000000000000004 → 0.3).</summary>
    public static double Snap(double value, double? step) => step is { } s && s > 0.0 && double.IsFinite(value)
        ? Math.Round(Math.Round(value / s, MidpointRounding.AwayFromZero) * s, 10)
        : value;

    [DoNotObfuscateType]
    public enum ClampResult { Inside, AboveMax, BelowMin }

    /// <summary>Значение в пределах; бесконечный предел не ограничивает.</summary>
    public static double Clamp(double value, double min, double max, out ClampResult result)
    {
        result = ClampResult.Inside;
        // The max check runs first, so when min > max a value above max returns max.
        if (double.IsFinite(max) && value > max) { result = ClampResult.AboveMax; return max; }
        if (double.IsFinite(min) && value < min) { result = ClampResult.BelowMin; return min; }
        return value;
    }

    private static readonly System.Text.RegularExpressions.Regex UnitTailRx = new(
        @"\s*[\(\[]\s*(%|percent|sec|secs|s|с|сек|seconds|°[^\)\]]*|deg[^\)\]]*|градус[^\)\]]*|x|×|px)\s*[\)\]]\s*",
        System.Text.RegularExpressions.RegexOptions.IgnoreCase | System.Text.RegularExpressions.RegexOptions.CultureInvariant);

    /// <summary>Заголовок панели без единицы измерения в скобках — единица рисуется в подписи. Без единицы у ручки заголовок не трогается; если от заголовка ничего не осталось — он как есть.</summary>
    public static string StripUnitFromLabel(string label, string unitKey)
    {
        if (string.IsNullOrEmpty(label) || string.IsNullOrWhiteSpace(unitKey))
            return label ?? string.Empty;

        // Every bracketed unit is replaced with a space, and runs of spaces are then collapsed to
        // one.
        var stripped = UnitTailRx.Replace(label, " ").Trim();
        while (stripped.Contains("  "))
            stripped = stripped.Replace("  ", " ");

        // A label made only of a unit, e.g. "(%)", is kept as it is so the header is never empty.
        return stripped.Length != 0 ? stripped : label;
    }
}
