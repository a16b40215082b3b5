/*
 * Keeps a 2D layer's placement parameters and handles their reset, resize, copy and XML round
 * trip. The constructor builds the seven values and puts them into Values in a fixed order, and
 * CopyTo, SaveToXml and LoadFromXml all work through that list. Default and Resize both keep the
 * anchor and the position at the centre of the texture size, so with a scale of 100 the texture's
 * corner stays at the field's origin.
 */
using System.Drawing;
using System.Xml;
using NorraNia.Property;
using OpenTK.Mathematics;
using TorveRia.Common;
using TorveRia.Common.PropertyValues;

namespace NorraNia.Effects
{
    /// <summary>
    /// The transform of a 2D layer on the mapping field: position, rotation, scale, anchor, texture size,
    /// tiling and offset, each an animatable parameter (the size is not animatable).
    /// </summary>
    public class LayerTransform
    {
        public LayerTransform()
        {
            Position = new Vector2dPropertyValue("Position", "pos", null);
            Rotation = new DoublePropertyValue("Rotation", "rot") { Minimum = -360, Maximum = 360 };
            Scale = new Vector2dPropertyValue("Scale", "scl", null);
            Anchor = new Vector2dPropertyValue("Anchor", "anc", null);
            Size = new SizePropertyValue("Size", "size", null);
            Tile = new Vector2dPropertyValue("Tiling", "tile", null);
            Offset = new Vector2dPropertyValue("Offset", "off", null);
            // CopyTo pairs values by their index, so every instance must list them in this order.
            Values = new IPropertyValueBase[] { Position, Rotation, Scale, Anchor, Size, Tile, Offset };
            // Default reads Size and walks Values, so it has to run after both have been set.
            Default();
        }

        public Vector2dPropertyValue Position { get; }
        public DoublePropertyValue Rotation { get; }
        public Vector2dPropertyValue Scale { get; }
        public Vector2dPropertyValue Anchor { get; }
        public SizePropertyValue Size { get; }
        public Vector2dPropertyValue Tile { get; }
        public Vector2dPropertyValue Offset { get; }

        public IReadOnlyList<IPropertyValueBase> Values { get; }

        /// <summary>Identity: the texture's corner at the field's origin, 100 % scale, no rotation, tiled once.</summary>
        public void Default()
        {
            // Putting every value back into Normal mode makes the fixed values below the ones in
            // use.
            foreach (var v in Values)
                v.Mode = PropertyValueMode.Normal;
            // The size is read rather than set, so a texture of 200 by 100 gets its position and
            // anchor at (100, 50).
            var size = Size.NormalValue;
            Position.NormalValue = new Vector2d(size.Width / 2.0, size.Height / 2.0);
            Rotation.NormalValue = 0;
            Scale.NormalValue = new Vector2d(100, 100);
            Anchor.NormalValue = new Vector2d(size.Width / 2.0, size.Height / 2.0);
            Tile.NormalValue = new Vector2d(1, 1);
            Offset.NormalValue = Vector2d.Zero;
        }

        /// <summary>
        /// Only the size, anchor and position change here; rotation, scale, tiling, offset and each
        /// value's mode are kept. A size of 640 by 480 puts both the anchor and the position at
        /// (320, 240).
        /// </summary>
        public void Resize(Size size)
        {
            Size.NormalValue = size;
            Anchor.NormalValue = new Vector2d(size.Width / 2.0, size.Height / 2.0);
            Position.NormalValue = new Vector2d(size.Width / 2.0, size.Height / 2.0);
        }

        public void CopyTo(LayerTransform target)
        {
            // Works only when the target's Values list matches this one index for index, which
            // holds for any LayerTransform built by this constructor.
            for (int i = 0; i < Values.Count; i++)
                Values[i].CopyTo(target.Values[i]);
            // The size's read-only flag is copied here besides the values.
            target.Size.IsReadOnly = Size.IsReadOnly;
        }

        public void SaveToXml(XmlDocument doc, XmlNode node, SaveOptions options)
        {
            foreach (var v in Values)
            {
                // Each value gets its own "property" element; LoadFromXml finds them again by
                // their key.
                var child = doc.CreateElement("property");
                v.SaveToXml(doc, child, options);
                node.AppendChild(child);
            }
        }

        public void LoadFromXml(XmlDocument doc, XmlNode node)
        {
            foreach (XmlElement child in node.SelectNodes("property")!)
            {
                // An element whose key matches no value is ignored, and a value with no element
                // keeps its current setting.
                var v = Values.FirstOrDefault(x => x.Key == child.GetAttribute("key"));
                v?.LoadFromXml(doc, child);
            }
        }
    }
}
