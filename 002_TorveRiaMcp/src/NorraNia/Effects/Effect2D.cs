using System.Drawing;
using System.Xml;
using TorveRia.Common;
using TorveRia.Common.PropertyValues;

namespace NorraNia.Effects
{
    /// <summary>
    /// An effect drawn as a 2D texture on the mapping field: its opacity and layer transform. A grid-locked layer
    /// lights fixtures by their UV, so its texture always equals the field and its transform stays identity.
    /// </summary>
    public abstract class Effect2D : Effect
    {
        protected Effect2D()
        {
            Opacity = PropertyManager.Add(new DoublePropertyValue("Opacity", "opacity") { Minimum = 0, Maximum = 1 });
            Opacity.NormalValue = 1;
            Transform = new LayerTransform();
        }

        public DoublePropertyValue Opacity { get; }

        public LayerTransform Transform { get; }

        public bool IsGridSizeLocked { get; set; }

        /// <summary>Fits the texture to a new size (the mapping field's, for library effects).</summary>
        public virtual void Resize(Size size) => Transform.Resize(size);

        protected override void CopyTo(Effect copy)
        {
            if (copy is Effect2D e2d)
            {
                e2d.IsGridSizeLocked = IsGridSizeLocked;
                Transform.CopyTo(e2d.Transform);
            }
        }

        public override void SaveToXml(XmlDocument doc, XmlElement node, SaveOptions options)
        {
            base.SaveToXml(doc, node, options);
            node.SetAttribute("gridLocked", IsGridSizeLocked ? "1" : "0");
            var t = doc.CreateElement("transform");
            Transform.SaveToXml(doc, t, options);
            node.AppendChild(t);
        }

        public override void LoadFromXml(XmlDocument doc, XmlElement node)
        {
            base.LoadFromXml(doc, node);
            IsGridSizeLocked = node.GetAttribute("gridLocked") == "1";
            if (node["transform"] is { } t)
                Transform.LoadFromXml(doc, t);
        }
    }
}
