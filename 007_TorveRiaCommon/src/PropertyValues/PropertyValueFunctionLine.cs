/*
 * Produces a ramp from 0 to 1. In one-way mode it climbs over Time and then restarts. In two-way
 * mode it climbs over the first half of Time and falls back over the second half. Clone and the
 * XML overrides carry TwoWay along with the base properties.
 */
using System;
using System.Xml;
namespace TorveRia.Common.PropertyValues;

public class PropertyValueFunctionLine : PropertyValueFunction
{
    /// <summary>
    /// True if the line function is two-way (limited) (true - через 2 периода, false - линия растет и через N периоден обрывается)
    /// </summary>
    public bool TwoWay { get; set; }

    public override PropertyFunctionType Type => PropertyFunctionType.Line;

    internal override double F(double x)
    {
        if (TwoWay)
        {
            var time2 = Time/2;
            // The wrap period is Time+TimeOffset, not Time alone. Example: Time 4, x = 3 gives
            // time2 = 2, and since 3 ≥ 2 the result is 1-(1.5-1) = 0.5.
            x %= Time+TimeOffset;
            // A near-zero Time returns 0 before any division by Time or time2 takes place.
            if (Math.Abs(Time) < 0.001)
                return 0;
            double loadedValue2 = 0;
            if (x < time2)
                loadedValue2 = x/time2;
            else
            {
                loadedValue2 = 1 - ((x/time2) - 1);
            }
            if (loadedValue2 > 1) loadedValue2 = 1;
            if (loadedValue2 < 0) loadedValue2 = 0;
            return loadedValue2;
        }
        
        // One-way example: Time 4, TimeOffset 1. For x = 6, 6 % 5 = 1 gives 0.25. For x = 4.5 the
        // ratio is 1.125, which is clamped to 1, so the ramp holds at 1 for the extra second. A
        // negative x keeps its sign under % and clamps to 0.
        x %= Time+TimeOffset;
        if (Math.Abs(Time) < 0.001)
            return 0;
        var loadedValue = x/Time;
        if (loadedValue > 1) loadedValue = 1;
        if (loadedValue < 0) loadedValue = 0;
        return loadedValue;
    }

    /// <summary>
    /// Creates a copy of the line function, including TwoWay.
    /// </summary>
    internal override object Clone()
    {
        var clone = new PropertyValueFunctionLine();
        clone.Time = Time;
        clone.Minimum = Minimum;
        clone.Maximum = Maximum;
        clone.OffsetY = OffsetY;
        clone.TimeOffset = TimeOffset;
        clone.TwoWay = TwoWay;
        return clone;
    }

    public override void SaveToXml(XmlDocument document, XmlNode node, SaveOptions options = null)
    {
        base.SaveToXml(document, node, options);
        var lAttribute = document.CreateAttribute("twoway");
        // bool.ToString writes "True" or "False", which bool.Parse in LoadFromXml reads back.
        lAttribute.Value = TwoWay.ToString();
        node.Attributes.Append(lAttribute);
    }

    public override void LoadFromXml(XmlDocument document, XmlNode node)
    {
        base.LoadFromXml(document, node);
        // A malformed "twoway" value is swallowed and TwoWay keeps its current value.
        try
        {
            if (node.Attributes["twoway"] != null)
                TwoWay = bool.Parse(node.Attributes["twoway"].Value);

        }
        catch
        {
        }
    }
}
