/*
 * Stores one animation key for a number: its time, its value and Bezier-style tangent data for
 * each side. The tangent data is handle offsets, handle time fractions, interpolation kinds and a
 * link flag. Save and load map these to short XML attribute names. Optional attributes are written
 * only when they differ from their defaults, so files stay compact. Clone copies every field but
 * shares the parent.
 */
using TorveRia.Common.Interfaces;
using System;
using System.Globalization;
using System.Xml;

namespace TorveRia.Common.PropertyValues;

public class KeyFrameDouble : IKeyFrame<double>, IKeyFrameSideInterpolation
{
    private double _value;
    public TimeSpan Time { get; set; }
    public double OutHandle { get; set; }
    public double InHandle { get; set; }
    /// <summary>
    /// A handle time is a fraction of the span to the neighbouring key. The default of one third is
    /// also what the saver compares against when it decides whether to write the attribute.
    /// </summary>
    public double OutHandleTime { get; set; } = 1.0 / 3.0;
    public double InHandleTime { get; set; } = 1.0 / 3.0;
    public SideInterpolation OutInterpolation { get; set; } = SideInterpolation.Linear;
    public SideInterpolation InInterpolation { get; set; } = SideInterpolation.Linear;
    public bool HandlesLinked { get; set; }

    public double Value { get => _value; set => _value = value; }

    public IAnimatableValueBase? Parent { get; private set; }
    public bool IsMultiselected { get; set; }

    public void SetParent(IAnimatableValueBase parent) { Parent = parent; }

    public KeyFrameDouble(IAnimatableValueBase parentValueBase)
    {
        Parent = parentValueBase;
        _value = 0.0;
    }

    /// <summary>
    /// This overload does not chain to the one-argument constructor. It sets parent, time and value
    /// directly.
    /// </summary>
    public KeyFrameDouble(IAnimatableValueBase parent, TimeSpan time, double value)
    {
        Parent = parent;
        Time = time;
        Value = value;
    }
    /// <summary>
    /// The archive and path arguments are not used. The save always goes through the SaveOptions
    /// overload with a default options value.
    /// </summary>
    public void SaveToXml(XmlDocument document, XmlNode node, bool archive = false, string? path = null)
    {
        SaveToXml(document, node, default(SaveOptions)!);
    }
    /// <summary>
    /// Uses double.Parse and long.Parse, so a present but malformed number throws instead of being
    /// skipped. A missing attribute leaves that field at its current value.
    /// </summary>
    public void LoadFromXml(XmlDocument document, XmlNode keyFrameNode)
    {
        if (keyFrameNode.Attributes["value"] != null)
        {
            double val = double.Parse(keyFrameNode.Attributes["value"]!.Value, CultureInfo.InvariantCulture);
            Value = val;
        }

        if (keyFrameNode.Attributes["key"] != null)
        {
            long kkey = long.Parse(keyFrameNode.Attributes["key"]!.Value, CultureInfo.InvariantCulture);
            Time = TimeSpan.FromTicks(kkey);
        }

        if (keyFrameNode.Attributes["out"] != null)
            OutHandle = double.Parse(keyFrameNode.Attributes["out"]!.Value, CultureInfo.InvariantCulture);

        if (keyFrameNode.Attributes["in"] != null)
            InHandle = double.Parse(keyFrameNode.Attributes["in"]!.Value, CultureInfo.InvariantCulture);

        if (keyFrameNode.Attributes["outT"] != null)
            OutHandleTime = double.Parse(keyFrameNode.Attributes["outT"]!.Value, CultureInfo.InvariantCulture);

        if (keyFrameNode.Attributes["inT"] != null)
            InHandleTime = double.Parse(keyFrameNode.Attributes["inT"]!.Value, CultureInfo.InvariantCulture);

        // Unlike the numeric fields, a missing or unrecognised interpolation name resets that side
        // to Linear. It does not keep its previous value.
        OutInterpolation = keyFrameNode.Attributes["outI"] != null &&
                           Enum.TryParse<SideInterpolation>(keyFrameNode.Attributes["outI"]!.Value, out var oi)
            ? oi
            : SideInterpolation.Linear;
        InInterpolation = keyFrameNode.Attributes["inI"] != null &&
                          Enum.TryParse<SideInterpolation>(keyFrameNode.Attributes["inI"]!.Value, out var ii)
            ? ii
            : SideInterpolation.Linear;

        // Only the exact text "1" counts as linked. Any other value present clears the flag.
        if (keyFrameNode.Attributes["link"] != null)
            HandlesLinked = keyFrameNode.Attributes["link"]!.Value == "1";
    }

    public void SaveToXml(XmlDocument document, XmlNode keyFrameNode, SaveOptions options)
    {
        XmlAttribute valueAttribute = document.CreateAttribute("value");
        valueAttribute.Value = Value.ToString(CultureInfo.InvariantCulture);
        keyFrameNode.Attributes!.Append(valueAttribute);

        XmlAttribute keyAttribute = document.CreateAttribute("key");
        keyAttribute.Value = Time.Ticks.ToString(CultureInfo.InvariantCulture);
        keyFrameNode.Attributes.Append(keyAttribute);

        // A handle within 1e-5 of zero is left out. For example, an OutHandle of 0.000004 is not
        // saved, so loading it into a new key gives 0.
        if (Math.Abs(OutHandle) > 1e-5)
        {
            XmlAttribute outAttribute = document.CreateAttribute("out");
            outAttribute.Value = OutHandle.ToString(CultureInfo.InvariantCulture);
            keyFrameNode.Attributes.Append(outAttribute);
        }

        if (Math.Abs(InHandle) > 1e-5)
        {
            XmlAttribute inAttribute = document.CreateAttribute("in");
            inAttribute.Value = InHandle.ToString(CultureInfo.InvariantCulture);
            keyFrameNode.Attributes.Append(inAttribute);
        }

        // A handle time within 1e-5 of one third is left out. Loading then keeps the one-third
        // default of a new key.
        if (Math.Abs(OutHandleTime - 1.0 / 3.0) > 1e-5)
        {
            XmlAttribute outTimeAttribute = document.CreateAttribute("outT");
            outTimeAttribute.Value = OutHandleTime.ToString(CultureInfo.InvariantCulture);
            keyFrameNode.Attributes.Append(outTimeAttribute);
        }

        if (Math.Abs(InHandleTime - 1.0 / 3.0) > 1e-5)
        {
            XmlAttribute inTimeAttribute = document.CreateAttribute("inT");
            inTimeAttribute.Value = InHandleTime.ToString(CultureInfo.InvariantCulture);
            keyFrameNode.Attributes.Append(inTimeAttribute);
        }

        // Enum names are written with ToString. Enum.TryParse in LoadFromXml turns them back into
        // values.
        if (OutInterpolation != SideInterpolation.Linear)
        {
            XmlAttribute outInterpAttribute = document.CreateAttribute("outI");
            outInterpAttribute.Value = OutInterpolation.ToString();
            keyFrameNode.Attributes.Append(outInterpAttribute);
        }

        if (InInterpolation != SideInterpolation.Linear)
        {
            XmlAttribute inInterpAttribute = document.CreateAttribute("inI");
            inInterpAttribute.Value = InInterpolation.ToString();
            keyFrameNode.Attributes.Append(inInterpAttribute);
        }

        // The link attribute is written only when the handles are linked. A missing attribute on
        // load keeps the current value, which is false on a new key.
        if (HandlesLinked)
        {
            XmlAttribute linkAttribute = document.CreateAttribute("link");
            linkAttribute.Value = "1";
            keyFrameNode.Attributes.Append(linkAttribute);
        }
    }

    public object Clone()
    {
        var kf = new KeyFrameDouble(Parent!, Time, Value)
        {
            OutHandle = OutHandle,
            InHandle = InHandle,
            OutHandleTime = OutHandleTime,
            InHandleTime = InHandleTime,
            OutInterpolation = OutInterpolation,
            InInterpolation = InInterpolation,
            HandlesLinked = HandlesLinked,
            IsMultiselected = IsMultiselected
        };
        return kf;
    }
}
