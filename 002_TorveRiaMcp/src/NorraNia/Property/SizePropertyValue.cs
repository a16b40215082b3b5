/*
 * Holds a layer's width and height as one non-animatable value and stores it in a single "value"
 * attribute as width, an "x", then height, in invariant culture, so a 1920 by 1080 size is written
 * "1920x1080". Loading splits that text back apart and keeps the current size when it does not
 * hold two integers.
 */
using System.Drawing;
using System.Globalization;
using System.Xml;
using TorveRia.Common;
using TorveRia.Common.PropertyValues;

namespace NorraNia.Property
{
    /// <summary>
    /// Texture size of a layer in pixels. Not animatable; read-only while the layer's source (picture, video,
    /// capture) sets the size.
    /// </summary>
    public class SizePropertyValue : PropertyValue<Size>
    {
        public SizePropertyValue(string name, string key, IPropertyEntry owner) : base(name, key, owner)
        {
            AllowKeyFrames = false;
        }

        public bool IsReadOnly { get; set; }

        /// <summary>
        /// Defaults to 8192 pixels each way.
        /// </summary>
        public Size Maximum { get; set; } = new Size(8192, 8192);

        public override void SaveToXml(XmlDocument doc, XmlNode node, SaveOptions options)
        {
            var e = (XmlElement)node;
            e.SetAttribute("key", Key);
            e.SetAttribute("name", Header);
            // Key and name are written next to the value so PropertyManager.LoadFromXml can find
            // this entry again by its "key" attribute.
            e.SetAttribute("value", NormalValue.Width.ToString(CultureInfo.InvariantCulture) + "x" + NormalValue.Height.ToString(CultureInfo.InvariantCulture));
        }

        public override void LoadFromXml(XmlDocument doc, XmlNode node)
        {
            var parts = ((XmlElement)node).GetAttribute("value").Split('x');
            // Text that is not exactly two integer parts leaves NormalValue as it was, e.g. a
            // missing attribute (empty text) or "1920x", which splits into "1920" and an empty
            // part that fails to parse.
            if (parts.Length == 2 && int.TryParse(parts[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out int w)
                && int.TryParse(parts[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out int h))
                NormalValue = new Size(w, h);
        }
    }
}
