/*
 * Produces a sine wave rescaled to the range 0 to 1, with one period per Time units. It then bends
 * the lower half by the EaseIn percentage and the upper half by the EaseOut percentage. Clone
 * copies both easing values, and XML stores them as invariant-culture attributes after the base
 * ones.
 */
using System;
using System.Globalization;
using System.Xml;
using TorveRia.Common;

namespace TorveRia.Common.PropertyValues;

/// <summary>
/// Sine function with Ease In / Ease Out support.
/// </summary>
public sealed class PropertyValueFunctionSin : PropertyValueFunction
{
    #region Type

    public override PropertyFunctionType Type => PropertyFunctionType.Sin;

    #endregion

    #region Ease In / Ease Out

    private const double EPS = 1e-6;

    public double EaseIn { get; set; }

    public double EaseOut { get; set; }

    #endregion

    #region Constructor

    public PropertyValueFunctionSin()
    {
        EaseIn = 0;
        EaseOut = 0;
        // A quarter-period phase makes the wave start at its peak: for x = 0, sin(0.25 * 2π) = 1,
        // so F returns 1.
        TimeOffset = 0.25;
    }

    #endregion

    #region Calculation

    internal override double F(double x)
    {
        // Only the fractional part of the phase matters. The sine of that fraction times 2π is
        // shifted by +1 and halved, so it spans 0 to 1.
        double linear = (Math.Sin((x / Time + TimeOffset) % 1 * 2 * Math.PI) + 1) * 0.5;
        return ApplyEasing(linear);
    }

    private double ApplyEasing(double t)
    {
        // The percentages become exponents: 0 gives 1, which leaves the curve unchanged, and 50
        // gives 2. At 100 or above, the divisor is clamped to EPS, so the exponent is 1e6 instead
        // of a division by zero.
        double a = 1.0 / Math.Max(EPS, 1.0 - EaseIn * 0.01);
        double b = 1.0 / Math.Max(EPS, 1.0 - EaseOut * 0.01);

        // The lower half is rescaled to 0..1, raised to a and scaled back; the upper half is
        // mirrored with b. Both branches give 0.5 at t = 0.5, so the curve stays continuous. For
        // example, EaseIn 50 and t = 0.25 give 0.5 * 0.5² = 0.125.
        if (t < 0.5)
            return 0.5 * Math.Pow(t * 2.0, a);
        else
            return 0.5 + 0.5 * (1.0 - Math.Pow((1.0 - t) * 2.0, b));
    }

    #endregion

    #region Clone & Serialization

    internal override object Clone()
    {
        return new PropertyValueFunctionSin
        {
            Time = Time,
            Minimum = Minimum,
            Maximum = Maximum,
            OffsetY = OffsetY,
            TimeOffset = TimeOffset,
            EaseIn = EaseIn,
            EaseOut = EaseOut
        };
    }

    public override void SaveToXml(XmlDocument doc, XmlNode node, SaveOptions? options = null)
    {
        base.SaveToXml(doc, node, options);

        var attrIn = doc.CreateAttribute("easein");
        attrIn.Value = EaseIn.ToString(CultureInfo.InvariantCulture);
        node.Attributes!.Append(attrIn);

        var attrOut = doc.CreateAttribute("easeout");
        attrOut.Value = EaseOut.ToString(CultureInfo.InvariantCulture);
        node.Attributes!.Append(attrOut);
    }

    public override void LoadFromXml(XmlDocument doc, XmlNode node)
    {
        base.LoadFromXml(doc, node);

        // A missing attribute keeps the current easing value.
        if (node.Attributes!["easein"] != null)
            EaseIn = double.Parse(node.Attributes["easein"]!.Value!, CultureInfo.InvariantCulture);

        if (node.Attributes["easeout"] != null)
            EaseOut = double.Parse(node.Attributes["easeout"]!.Value!, CultureInfo.InvariantCulture);
    }

    #endregion
}
