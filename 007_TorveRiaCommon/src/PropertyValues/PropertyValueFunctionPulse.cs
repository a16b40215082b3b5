/*
 * Produces a rectangular wave. F folds the input into one Interval-long period, and Rect returns 0
 * for the first Impulse fraction of that period and 1 for the rest. Clone copies Impulse and
 * Interval, and XML stores them as invariant-culture attributes beside the base function's own.
 */
using System;
using System.Globalization;
using System.Xml;
using TorveRia.Common;

namespace TorveRia.Common.PropertyValues;

/// <summary>
/// Pulse function: rectangular pulse with duty cycle.
/// </summary>
public class PropertyValueFunctionPulse : PropertyValueFunction
{
    #region Type

    public override PropertyFunctionType Type => PropertyFunctionType.Pulse;

    #endregion

    #region Properties

    public double Impulse { get; set; }

    public double Interval { get; set; }

    #endregion

    #region Constructor

    public PropertyValueFunctionPulse()
    {
        Interval = 1;
        Impulse = 0.5;
    }

    #endregion

    #region Calculation

    /// <summary>
    /// The threshold Interval / (1 / Impulse) equals Interval * Impulse. With the defaults Interval
    /// 1 and Impulse 0.5, t = 0.3 gives 0 and t = 0.7 gives 1. An Impulse within 0.001 of zero
    /// gives a constant 1.
    /// </summary>
    private double Rect(double t)
    {
        if (Math.Abs(Impulse) < 0.001) return 1f;
        if (t >= Interval / (1d / Impulse)) return 1f;
        return 0f;
    }

    internal override double F(double x)
    {
        // Time plays no part here; the period comes from Interval alone. For example, x = 1.7 with
        // TimeOffset 0 and Interval 1 gives t = 0.7, so the result is 1.
        return Rect((x + TimeOffset) % Interval);
    }

    #endregion

    #region Clone & Serialization

    internal override object Clone()
    {
        return new PropertyValueFunctionPulse
        {
            Time = Time,
            Minimum = Minimum,
            Maximum = Maximum,
            OffsetY = OffsetY,
            TimeOffset = TimeOffset,
            Impulse = Impulse,
            Interval = Interval
        };
    }

    public override void SaveToXml(XmlDocument document, XmlNode node, SaveOptions? options = null)
    {
        base.SaveToXml(document, node, options);
        var attr = document.CreateAttribute("impulse");
        attr.Value = Impulse.ToString(CultureInfo.InvariantCulture);
        node.Attributes!.Append(attr);

        attr = document.CreateAttribute("interval");
        attr.Value = Interval.ToString(CultureInfo.InvariantCulture);
        node.Attributes!.Append(attr);
    }

    public override void LoadFromXml(XmlDocument document, XmlNode node)
    {
        base.LoadFromXml(document, node);
        // A missing attribute leaves the current value, so a freshly built instance keeps its
        // constructor defaults.
        if (node.Attributes!["impulse"] != null)
            Impulse = double.Parse(node.Attributes["impulse"]!.Value!, CultureInfo.InvariantCulture);
        if (node.Attributes["interval"] != null)
            Interval = double.Parse(node.Attributes["interval"]!.Value!, CultureInfo.InvariantCulture);
    }

    #endregion
}
