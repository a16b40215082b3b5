using System;
using System.Globalization;
using TorveRia.Common.Interfaces;

namespace TorveRia.Common.PropertyValues;

/// <summary>
/// Keyframe holding a simple string value, with key/selection flags.
/// </summary>
public sealed class KeyFrameString : IKeyFrame<string>, IKeyFrameBase, ICloneable, ISaveLoadArchive
{
    /// <inheritdoc />
    public TimeSpan Time { get; set; }

    /// <summary>
    /// Gets or sets the string value at this keyframe.
    /// </summary>
    public string Value { get; set; } = string.Empty;

    /// <inheritdoc />
    public bool IsMultiselected { get; set; }

    /// <inheritdoc />
    public IAnimatableValueBase Parent { get; private set; }

    /// <inheritdoc />
    public void SetParent(IAnimatableValueBase parent) => Parent = parent;

    /// <summary>
    /// Creates a new <see cref="KeyFrameString"/> bound to the provided parent.
    /// </summary>
    /// <param name="parent">The owning animatable value.</param>
    public KeyFrameString(IAnimatableValueBase parent)
    {
        // Every keyframe must have an owner; a null parent throws.
        Parent = parent ?? throw new ArgumentNullException(nameof(parent));
        Time = TimeSpan.Zero;
    }

    /// <summary>
    /// Creates a new <see cref="KeyFrameString"/> with specified time and value.
    /// </summary>
    /// <param name="parent">The owning animatable value.</param>
    /// <param name="time">The timestamp of this keyframe.</param>
    /// <param name="value">The string value at this keyframe.</param>
    public KeyFrameString(IAnimatableValueBase parent, TimeSpan time, string value)
        : this(parent)
    {
        Time = time;
        Value = value;
    }

    /// <summary>
    /// Method <c>SaveToXml</c> serializes this keyframe to XML.
    /// </summary>
    /// <param name="document">Owning XML document.</param>
    /// <param name="node">Target XML node.</param>
    /// <param name="options">Serialization options.</param>
    public void SaveToXml(System.Xml.XmlDocument document, System.Xml.XmlNode node, SaveOptions options)
    {
        // The options are not used; string keyframes always save the same two attributes.
        SaveToXml(document, node);
    }

    /// <summary>
    /// Method <c>LoadFromXml</c> deserializes this keyframe from XML.
    /// </summary>
    /// <param name="doc">Owning XML document.</param>
    /// <param name="node">Source XML node.</param>
    public void LoadFromXml(System.Xml.XmlDocument doc, System.Xml.XmlNode node)
    {
        // A missing or unparsable key leaves Time as it was, which is zero for a new keyframe.
        if (node.Attributes?["key"] != null && long.TryParse(node.Attributes["key"].Value,
            System.Globalization.NumberStyles.Integer, CultureInfo.InvariantCulture, out long keyticks))
        {
            Time = TimeSpan.FromTicks(keyticks);
        }

        if (node.Attributes?["value"] != null)
        {
            // The value is read as raw text with no parsing, so an empty attribute gives an empty
            // string.
            Value = node.Attributes["value"].Value;
        }
    }

    /// <summary>
    /// Method <c>SaveToXml</c> serializes this keyframe to XML without selection flag.
    /// </summary>
    /// <param name="doc">Owning XML document.</param>
    /// <param name="node">Target XML node.</param>
    public void SaveToXml(System.Xml.XmlDocument doc, System.Xml.XmlNode node)
    {
        // Time is stored as invariant-culture ticks so files load the same under any locale.
        var infos = doc.CreateAttribute("key"); infos.Value = Time.Ticks.ToString(CultureInfo.InvariantCulture); node.Attributes.Append(infos);

        var value = doc.CreateAttribute("value"); value.Value = Value; node.Attributes.Append(value);
    }
    
    /// <summary>
    /// Method <c>Clone</c> creates a copy of this keyframe.
    /// </summary>
    /// <returns>A new <see cref="KeyFrameString"/> instance with same data.</returns>
    public object Clone()
    {
        // The clone keeps the same parent; the spline's Clone re-parents it afterwards.
        return new KeyFrameString(Parent, Time, Value) { IsMultiselected = this.IsMultiselected, };
    }
}
