using System;
using System.Globalization;
using OpenTK.Mathematics;
using TorveRia.Common.Interfaces;

namespace TorveRia.Common.PropertyValues;

/// <summary>
/// Keyframe holding a 3D vector value with key/selection flags and tangent handles.
/// </summary>
public sealed class KeyFrameVector3d : IKeyFrame<Vector3d>, IKeyFrameBase, ICloneable, IKeyFrameSideInterpolation, ISaveLoadArchive
{
    /// <inheritdoc />
    public TimeSpan Time { get; set; }

    /// <summary>
    /// Gets or sets the vector value at this keyframe.
    /// </summary>
    public Vector3d Value { get; set; }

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
    /// Creates a new <see cref="KeyFrameVector3d"/> bound to the provided parent.
    /// </summary>
    /// <param name="parent">The owning animatable value.</param>
    public KeyFrameVector3d(IAnimatableValueBase parent)
    {
        Parent = parent ?? throw new ArgumentNullException(nameof(parent));
        Time = TimeSpan.Zero;
        Value = Vector3d.Zero;
    }

    /// <summary>
    /// Creates a new <see cref="KeyFrameVector3d"/> with specified time and value.
    /// </summary>
    /// <param name="parent">The owning animatable value.</param>
    /// <param name="time">The timestamp of this keyframe.</param>
    /// <param name="value">The vector value at this keyframe.</param>
    public KeyFrameVector3d(IAnimatableValueBase parent, TimeSpan time, Vector3d value)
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
        // Optional attributes. A missing or malformed one keeps the current value.
        if (node.Attributes?["key"] != null && long.TryParse(node.Attributes["key"].Value,
            System.Globalization.NumberStyles.Integer, CultureInfo.InvariantCulture, out long keyticks))
        {
            Time = TimeSpan.FromTicks(keyticks);
        }
        if (node.Attributes?["value"] != null)
        {
            // Expects "x;y;z". Any other number of parts leaves Value unchanged.
            var tmp = node.Attributes["value"].Value.Split(';');

            if (tmp.Length == 3 &&
                double.TryParse(tmp[0], NumberStyles.Float, CultureInfo.InvariantCulture, out double x) &&
                double.TryParse(tmp[1], NumberStyles.Float, CultureInfo.InvariantCulture, out double y) &&
                double.TryParse(tmp[2], NumberStyles.Float, CultureInfo.InvariantCulture, out double z))
            {
                Value = new Vector3d(x, y, z);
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

        // Always overwritten, because Linear is omitted on save and must load back as the default.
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
        AddAttr(doc, node, "value", $"{Value.X.ToString(CultureInfo.InvariantCulture)};{Value.Y.ToString(CultureInfo.InvariantCulture)};{Value.Z.ToString(CultureInfo.InvariantCulture)}");

        // Handles with a magnitude of 1e-5 or less are omitted and load back as zero.
        if (Math.Abs(OutHandle) > 1e-5)
            AddAttr(doc, node, "out", OutHandle.ToString(CultureInfo.InvariantCulture));
        if (Math.Abs(InHandle) > 1e-5)
            AddAttr(doc, node, "in", InHandle.ToString(CultureInfo.InvariantCulture));

        if (OutInterpolation != SideInterpolation.Linear) AddAttr(doc, node, "outI", SideInterpolationVector.ToXml(OutInterpolation));
        if (InInterpolation  != SideInterpolation.Linear) AddAttr(doc, node, "inI", SideInterpolationVector.ToXml(InInterpolation));

        if (IsMultiselected)
            AddAttr(doc, node, "multiselected", "true");
    }

    /// <summary>
    /// Method <c>Clone</c> creates a copy of this keyframe with all properties.
    /// </summary>
    /// <returns>A new <see cref="KeyFrameVector3d"/> instance with same data.</returns>
    public object Clone()
    {
        // The copy shares Parent with the source until it is re-parented.
        return new KeyFrameVector3d(Parent, Time, Value) { OutHandle = this.OutHandle, InHandle = this.InHandle,
                                  OutInterpolation = this.OutInterpolation,
                                  InInterpolation = this.InInterpolation,
                                  IsMultiselected = this.IsMultiselected, };
    }
}
