/*
 * Stores one animation key that holds a true/false value at a time point, linked to the animated
 * value that owns it. It also reads and writes that key as "key" and "value" attributes on an XML
 * node. The options-taking save overload passes straight to the two-argument one. Clone makes a
 * new key with the same parent, time, value and selection flag.
 */
using TorveRia.Common.Interfaces;
using System;
using System.Globalization;
using System.Xml;

namespace TorveRia.Common.PropertyValues;

public sealed class KeyFrameBool : IKeyFrame<bool>, ISaveLoadArchive
{
    public TimeSpan Time { get; set; }
    public bool Value { get; set; }
    public bool IsMultiselected { get; set; }
    public IAnimatableValueBase? Parent { get; private set; }

    public void SetParent(IAnimatableValueBase parent) { Parent = parent; }

    public KeyFrameBool(IAnimatableValueBase parent)
    {
        // A null parent throws here, so a key built through either constructor starts with an
        // owner; SetParent can still change it later.
        Parent = parent ?? throw new ArgumentNullException(nameof(parent));
        Time = TimeSpan.Zero;
        Value = false;
    }

    public KeyFrameBool(IAnimatableValueBase parent, TimeSpan time, bool value) : this(parent)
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
        // A missing or unparsable attribute leaves the current field unchanged, so a fresh key
        // keeps time zero and false. The time is read as a whole number of ticks.
        if (node.Attributes?["key"] != null &&
            long.TryParse(node.Attributes["key"]!.Value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var kk))
            Time = TimeSpan.FromTicks(kk);
        if (node.Attributes?["value"] != null &&
            bool.TryParse(node.Attributes["value"]!.Value, out var vv))
            Value = vv;
    }

    public void SaveToXml(XmlDocument doc, XmlNode node)
    {
        void AddAttr(XmlDocument d, XmlNode n, string name, string val)
        {
            var a = d.CreateAttribute(name);
            a.Value = val;
            n.Attributes!.Append(a);
        }

        AddAttr(doc, node, "key", Time.Ticks.ToString(CultureInfo.InvariantCulture));
        // Writes lowercase "true" or "false". bool.TryParse in LoadFromXml reads either spelling
        // back.
        AddAttr(doc, node, "value", Value ? "true" : "false");
    }

    /// <summary>
    /// The clone points at the same parent object, so it belongs to the same animated value as the
    /// original.
    /// </summary>
    public object Clone() => new KeyFrameBool(Parent!, Time, Value) { IsMultiselected = IsMultiselected };
}
