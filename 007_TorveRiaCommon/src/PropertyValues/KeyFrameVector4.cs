/*
 * Holds one animation key: a time, a four-component vector, two extra floats W1 and W2, a
 * multiselection flag and a parent. The Color property packs and unpacks all six floats through
 * LSColor. SaveToXml writes "key" as ticks and "value" as four semicolon-separated floats, and
 * writes "extra" only when either W is nonzero and "multiselected" only when true. LoadFromXml
 * reads the same attributes back. Clone copies every field and passes the same Parent reference to
 * the new key.
 */
using System;
using System.Globalization;
using System.Xml;
using TorveRia.Common.Interfaces;
using OpenTK.Mathematics;

namespace TorveRia.Common.PropertyValues;

/// <summary>
/// Key Frame supporting Vector4 and RGBA + Extra(2 Values) 
/// </summary>
public class KeyFrameVector4 : IKeyFrame<Vector4>
{
    #region Atributos privados
    /// <summary>
    /// Name of the attribute holding "W1;W2". Both LoadFromXml and SaveToXml use this constant, so
    /// the two always agree on it.
    /// </summary>
    const string ExtraAttribute = "extra";
    #endregion

    #region Propriedades Públicas
    public TimeSpan Time { get; set; }

    /// <summary>
    /// X, Y, Z, W
    /// </summary>
    public Vector4 Value { get; set; }

    public float W1
    {
        get;
        set;
    } = 0;

    public float W2
    {
        get;
        set;
    } = 0;

    /// <summary>
    /// Keyframe color helper: X=R, Y=G, Z=B, W=A ; W1=多1, W2=多2
    /// </summary>
    public LSColor Color
    {
        // Builds a new LSColor on every read, so editing the returned object does not change this
        // key frame; assign Color back to store the edits.
        get => new LSColor(Value)
        {
            W1 = W1,
            W2 = W2
        };
        set
        {
            Value = value.Vector;
            W1 = value.W1;
            W2 = value.W2;
        }
    }

    public bool IsMultiselected { get; set; }

    public IAnimatableValueBase Parent { get; private set; }
    #endregion

    #region Constructors

    public KeyFrameVector4 (IAnimatableValueBase parent)
    {
        // A null parent throws here. SetParent does not check its argument.
        Parent = parent ?? throw new ArgumentNullException(nameof(parent));

        Time = TimeSpan.Zero;
        Value = Vector4.Zero;
    }

    /// <summary>
    /// Chaining to this(parent) checks the parent first, then overwrites the zero defaults with the
    /// given time and value.
    /// </summary>
    public KeyFrameVector4(IAnimatableValueBase parent, TimeSpan time, Vector4 value) : this(parent)
    {
        Time = time;
        Value = value;
    }

    #endregion

    #region IKeyframe interface
    #region ICloneable
    public object Clone ()
    {
        return new KeyFrameVector4(Parent, Time, Value)
        {
            W1 = W1,
            W2 = W2,
            IsMultiselected = IsMultiselected
        };
    }
    #endregion

    #region ISaveLoadArchive
    /// <summary>
    /// Delegates to the two-argument overload; options does not change the output.
    /// </summary>
    public void SaveToXml(XmlDocument document, XmlNode node, SaveOptions options)
    {
        SaveToXml(document, node);
    }
    #endregion
    #endregion

    #region Métodos Públicos

    public void SetParent (IAnimatableValueBase parent)
    {
        Parent = parent;
    }

    public void LoadFromXml (XmlDocument doc, XmlNode node)
    {
        // key
        if (node.Attributes["key"] != null && long.TryParse(node.Attributes["key"].Value, NumberStyles.Integer, CultureInfo.InvariantCulture, out long ticks))
        {
            // TimeSpan ticks are 100 ns units, so key="15000000" gives 1.5 seconds. A missing or
            // unparsable key leaves Time unchanged.
            Time = TimeSpan.FromTicks(ticks);
        }

        // value
        if (node.Attributes["value"] != null)
        {
            // "1;0.5;0;1" gives (1, 0.5, 0, 1). Parts after the fourth are ignored. Fewer than
            // four parts, or any part that fails to parse, resets Value to zero. A missing value
            // attribute leaves Value unchanged.
            string[] parts = node.Attributes["value"].Value.Split(';');
            if (parts.Length >= 4 &&
                 float.TryParse(parts[0], NumberStyles.Float, CultureInfo.InvariantCulture, out float x) &&
                 float.TryParse(parts[1], NumberStyles.Float, CultureInfo.InvariantCulture, out float y) &&
                 float.TryParse(parts[2], NumberStyles.Float, CultureInfo.InvariantCulture, out float z) &&
                 float.TryParse(parts[3], NumberStyles.Float, CultureInfo.InvariantCulture, out float w))
            {
                Value = new Vector4(x, y, z, w);
            }
            else
            {
                Value = Vector4.Zero;
            }
        }

        // Both extras are reset before reading, because SaveToXml omits "extra" when both are
        // zero. Without this, a node without the attribute would keep stale W values.
        W1 = 0;
        W2 = 0;

        // extra
        if (node.Attributes[ExtraAttribute] != null)
        {
            string[] extraParts = node.Attributes[ExtraAttribute].Value.Split(';');
            if (extraParts.Length >= 2 &&
                 float.TryParse(extraParts[0], NumberStyles.Float, CultureInfo.InvariantCulture, out float e1) &&
                 float.TryParse(extraParts[1], NumberStyles.Float, CultureInfo.InvariantCulture, out float e2))
            {
                W1 = e1;
                W2 = e2;
            }
        }

        // multiselect
        if (node.Attributes["multiselected"] != null && bool.TryParse(node.Attributes["multiselected"].Value, out bool mulsel))
        {
            // A missing or unparsable attribute leaves the flag as it was. SaveToXml omits the
            // attribute when the flag is false.
            IsMultiselected = mulsel;
        }
    }

    public void SaveToXml (XmlDocument doc, XmlNode node)
    {
        // key (ticks)
        var keyAttr = doc.CreateAttribute("key");
        // Invariant culture keeps the text the same whatever the machine's locale, matching the
        // invariant parsing in LoadFromXml.
        keyAttr.Value = Time.Ticks.ToString(CultureInfo.InvariantCulture);
        node.Attributes.Append(keyAttr);

        //value (X,Y,Z,W)
        var valueAttr = doc.CreateAttribute("value");
        valueAttr.Value = string.Join(";", new[]
        {
            Value.X.ToString(CultureInfo.InvariantCulture),
            Value.Y.ToString(CultureInfo.InvariantCulture),
            Value.Z.ToString(CultureInfo.InvariantCulture),
            Value.W.ToString(CultureInfo.InvariantCulture)
        });
        node.Attributes.Append(valueAttr);

        // Skipping "extra" when both values are zero keeps the XML shorter; loading restores zeros
        // through the reset above.
        if (W1 != 0f || W2 != 0f)
        {
            var extraAttr = doc.CreateAttribute(ExtraAttribute);
            extraAttr.Value = string.Join(";", new[]
            {
                W1.ToString(CultureInfo.InvariantCulture),
                W2.ToString(CultureInfo.InvariantCulture)
            });
            node.Attributes.Append(extraAttr);
        }

        if (IsMultiselected)
        {
            var multiAttr = doc.CreateAttribute("multiselected");
            multiAttr.Value = "true";
            node.Attributes.Append(multiAttr);
        }
    } 
    #endregion
}
