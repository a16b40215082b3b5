using System;
using System.Globalization;
using OpenTK.Mathematics;
using TorveRia.Common.Interfaces;

namespace TorveRia.Common.PropertyValues;

/// <summary>
/// Keyframe holding a 2D vector value with key/selection flags and tangent handles.
/// </summary>
public sealed class KeyFrameVector2d : IKeyFrame<Vector2d>, IKeyFrameBase, ICloneable, IKeyFrameSideInterpolation, ISaveLoadArchive
{
    /// <inheritdoc />
    public TimeSpan Time { get; set; }

    /// <summary>
    /// Gets or sets the vector value at this keyframe.
    /// </summary>
    public Vector2d Value { get; set; }

    /// <inheritdoc />
    public IAnimatableValueBase Parent { get; private set; }

    /// <inheritdoc />
    public void SetParent(IAnimatableValueBase parent) => Parent = parent;

    /// <inheritdoc />
    public SideInterpolation OutInterpolation { get; set; } = SideInterpolation.Linear;

    /// <inheritdoc />
    public SideInterpolation InInterpolation { get; set; } = SideInterpolation.Linear;

    /// <inheritdoc />
    public double OutHandle { get; set; }
    /// <inheritdoc />
    public double InHandle { get; set; }

    /// <inheritdoc />
    public bool IsMultiselected { get; set; }

    /// <summary>
    /// Creates a new <see cref="KeyFrameVector2d"/> bound to the provided parent.
    /// </summary>
    /// <param name="parent">The owning animatable value.</param>
    public KeyFrameVector2d(IAnimatableValueBase parent)
    {
        Parent = parent ?? throw new ArgumentNullException(nameof(parent));
        Time = TimeSpan.Zero;
        Value = Vector2d.Zero;
    }

    /// <summary>
    /// Creates a new <see cref="KeyFrameVector2d"/> with specified time and value.
    /// </summary>
    /// <param name="parent">The owning animatable value.</param>
    /// <param name="time">The timestamp of this keyframe.</param>
    /// <param name="value">The vector value at this keyframe.</param>
    public KeyFrameVector2d(IAnimatableValueBase parent, TimeSpan time, Vector2d value)
        : this(parent)
    {
        Time = time;
        Value = value;
    }

    /// <summary>
    /// Method <c>SaveToXml</c> serializes this keyframe to XML with full attributes.
    /// </summary>
    /// <param name="document">Owning XML document.</param>
    /// <param name="node">Target XML node.</param>
    /// <param name="options">Serialization options.</param>
    public void SaveToXml(System.Xml.XmlDocument document, System.Xml.XmlNode node, SaveOptions options)
    {
        SaveToXml(document, node);
    }

    /// <summary>
    /// Method <c>LoadFromXml</c> deserializes this keyframe from XML with full attributes.
    /// </summary>
    /// <param name="doc">Owning XML document.</param>
    /// <param name="node">Source XML node.</param>
    public void LoadFromXml(System.Xml.XmlDocument doc, System.Xml.XmlNode node)
    {
        // Each attribute is optional. One that is missing or malformed leaves the current value
        // unchanged rather than failing the load.
        if (node.Attributes?["key"] != null && long.TryParse(node.Attributes["key"].Value,
            System.Globalization.NumberStyles.Integer, CultureInfo.InvariantCulture, out long keyticks))
        {
            Time = TimeSpan.FromTicks(keyticks);
        }
        if (node.Attributes?["value"] != null)
        {
            // The value is stored as "x;y" in invariant culture. Any other count of parts leaves
            // Value unchanged.
            var tmp = node.Attributes["value"].Value.Split(';');

            if (tmp.Length == 2 &&
                double.TryParse(tmp[0], NumberStyles.Float, CultureInfo.InvariantCulture, out double x) &&
                double.TryParse(tmp[1], NumberStyles.Float, CultureInfo.InvariantCulture, out double y))
            {
                Value = new Vector2d(x, y);
            }
        }

        if (node.Attributes?["out"] != null &&
            double.TryParse(node.Attributes["out"].Value, NumberStyles.Float, CultureInfo.InvariantCulture, out double outh))
        {
            OutHandle = outh;
        }
        if (node.Attributes?["in"] != null &&
            double.TryParse(node.Attributes["in"].Value, NumberStyles.Float, CultureInfo.InvariantCulture, out double inh))
        {
            InHandle = inh;
        }

        // Unlike the other fields, interpolation is always overwritten, because a missing
        // attribute means Linear was saved, as Linear is omitted on save.
        OutInterpolation = SideInterpolationVector.FromXml(node.Attributes?["outI"]?.Value);
        InInterpolation  = SideInterpolationVector.FromXml(node.Attributes?["inI"]?.Value);

        if (node.Attributes?["multiselected"] != null &&
            bool.TryParse(node.Attributes["multiselected"].Value, out bool multiselected))
        {
            IsMultiselected = multiselected;
        }
    }

    /// <summary>
    /// Method <c>SaveToXml</c> serializes this keyframe to XML.
    /// </summary>
    /// <param name="doc">Owning XML document.</param>
    /// <param name="node">Target XML node.</param>
    public void SaveToXml(System.Xml.XmlDocument doc, System.Xml.XmlNode node)
    {
        void AddAttr(System.Xml.XmlDocument m, System.Xml.XmlNode n, string name, string val)
        {
            var a = m.CreateAttribute(name);
            a.Value = val;
            n.Attributes.Append(a);
        }

        AddAttr(doc, node, "key", Time.Ticks.ToString(CultureInfo.InvariantCulture));
        AddAttr(doc, node, "value", $"{Value.X.ToString(CultureInfo.InvariantCulture)};{Value.Y.ToString(CultureInfo.InvariantCulture)}");

        // Handles within 1e-5 of zero are not written and load back as zero.
        if (Math.Abs(OutHandle) > 1e-5)
            AddAttr(doc, node, "out", OutHandle.ToString(CultureInfo.InvariantCulture));
        if (Math.Abs(InHandle) > 1e-5)
            AddAttr(doc, node, "in", InHandle.ToString(CultureInfo.InvariantCulture));

        // Linear is the default and is not written, matching the constructor's default on load.
        if (OutInterpolation != SideInterpolation.Linear) AddAttr(doc, node, "outI", SideInterpolationVector.ToXml(OutInterpolation));
        if (InInterpolation  != SideInterpolation.Linear) AddAttr(doc, node, "inI", SideInterpolationVector.ToXml(InInterpolation));

        if (IsMultiselected)
            AddAttr(doc, node, "multiselected", "true");
    }

    /// <summary>
    /// Method <c>Clone</c> creates a copy of this keyframe with all properties.
    /// </summary>
    /// <returns>A new <see cref="KeyFrameVector2d"/> instance with same data.</returns>
    public object Clone()
    {
        // Parent is shared with the source; the spline's Clone re-parents it.
        return new KeyFrameVector2d(Parent, Time, Value) { OutHandle = this.OutHandle, InHandle = this.InHandle,
                                  OutInterpolation = this.OutInterpolation,
                                  InInterpolation = this.InInterpolation,
                                  IsMultiselected = this.IsMultiselected, };
    }
}
