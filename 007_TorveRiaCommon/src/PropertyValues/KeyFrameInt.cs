/*
 * Stores one animation key that holds a whole number at a time point, linked to its owning
 * animated value. It writes and reads the time as "key" ticks and the number as "value", both in
 * invariant culture. A null parent throws in the constructor. Clone copies the time, value and
 * selection flag and shares the parent.
 */
using TorveRia.Common.Interfaces;
using System;
using System.Globalization;
using System.Xml;

namespace TorveRia.Common.PropertyValues;

public sealed class KeyFrameInt : IKeyFrame<int>
{
    public TimeSpan Time { get; set; }
    public int Value { get; set; }
    public bool IsMultiselected { get; set; }
    public IAnimatableValueBase? Parent { get; private set; }
    public void SetParent(IAnimatableValueBase parent) { Parent = parent; }
    public KeyFrameInt(IAnimatableValueBase parent)
    {
        Parent = parent ?? throw new ArgumentNullException(nameof(parent));
        Time = TimeSpan.Zero;
    }
    public KeyFrameInt(IAnimatableValueBase parent, TimeSpan time, int value) : this(parent)
    {
        Time = time;
        Value = value;
    }

    public void SaveToXml(XmlDocument document, XmlNode node, SaveOptions options)
    {
        SaveToXml(document, node);
    }

    public void LoadFromXml(XmlDocument doc, XmlNode node)
    {
        // A missing or unparsable attribute leaves the field as it was. A value outside the int
        // range, such as "3000000000", fails TryParse and is skipped.
        if (node.Attributes?["key"] != null &&
            long.TryParse(node.Attributes["key"]!.Value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var kk))
            Time = TimeSpan.FromTicks(kk);
        if (node.Attributes?["value"] != null &&
            int.TryParse(node.Attributes["value"]!.Value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var vv))
            Value = vv;
    }

    public void SaveToXml(XmlDocument doc, XmlNode node)
    {
        void AddAttr(XmlDocument d, XmlNode n, string name, string value)
        {
            var a = d.CreateAttribute(name); a.Value = value; n.Attributes!.Append(a);
        }
        AddAttr(doc, node, "key", Time.Ticks.ToString(CultureInfo.InvariantCulture));
        // Writing in invariant culture matches the invariant parse in LoadFromXml, so negative
        // numbers round-trip whatever the machine locale is.
        AddAttr(doc, node, "value", Value.ToString(CultureInfo.InvariantCulture));
    }

    /// <summary>
    /// The clone shares the parent reference. Only the plain fields are copied.
    /// </summary>
    public object Clone() => new KeyFrameInt(Parent!, Time, Value) { IsMultiselected = IsMultiselected };
}
