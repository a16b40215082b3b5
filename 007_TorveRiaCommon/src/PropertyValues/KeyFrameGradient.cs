/*
 * Stores one animation key whose value is a gradient. The key's own time is written as a "key"
 * tick attribute, and the gradient writes and reads its own data on the same XML node. A null
 * gradient becomes GradientKeyValue.Empty. A null parent throws in the constructor.
 */
using TorveRia.Common.Interfaces;
using System;
using System.Globalization;
using System.Xml;

namespace TorveRia.Common.PropertyValues;

public sealed class KeyFrameGradient : IKeyFrame<GradientKeyValue>
{
    public TimeSpan Time { get; set; }
    public GradientKeyValue Value { get; set; } = GradientKeyValue.Empty;
    public bool IsMultiselected { get; set; }
    public IAnimatableValueBase? Parent { get; private set; }
    public void SetParent(IAnimatableValueBase parent) { Parent = parent; }

    public KeyFrameGradient(IAnimatableValueBase parent)
    {
        Parent = parent ?? throw new ArgumentNullException(nameof(parent));
    }

    public KeyFrameGradient(IAnimatableValueBase parent, TimeSpan time, GradientKeyValue value)
        : this(parent)
    {
        Time = time;
        // Replacing null with Empty means Value is not null after construction. SaveToXml and the
        // spline evaluator can then call it without a check.
        Value = value ?? GradientKeyValue.Empty;
    }

    public void SaveToXml(XmlDocument document, XmlNode node, SaveOptions options) => SaveToXml(document, node);
    public void SaveToXml(XmlDocument doc, XmlNode node)
    {
        var attr = doc.CreateAttribute("key");
        attr.Value = Time.Ticks.ToString(CultureInfo.InvariantCulture);
        node.Attributes!.Append(attr);
        // The gradient adds its own attributes or children to the same node as the key attribute.
        // Its names must not clash with "key".
        Value.SaveToXml(doc, node);
    }

    public void LoadFromXml(XmlDocument doc, XmlNode node)
    {
        // long.TryParse fails on a null string, so a missing attribute leaves the time unchanged.
        if (long.TryParse(node.Attributes?["key"]?.Value,
                          NumberStyles.Integer, CultureInfo.InvariantCulture, out var k))
            Time = TimeSpan.FromTicks(k);
        // The gradient is always replaced by what GradientKeyValue.LoadFromXml returns from the
        // node.
        Value = GradientKeyValue.LoadFromXml(node);
    }

    public object Clone() => new KeyFrameGradient(Parent!, Time, Value)
    {
        IsMultiselected = IsMultiselected
    };
}
