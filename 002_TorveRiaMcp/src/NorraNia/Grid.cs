/*
 * Holds the mapping field's size in cells and reads or writes it as width and height attributes of
 * a grid element directly under the project XML's root element.
 */
using System.Drawing;
using System.Globalization;
using System.Xml;
using OpenTK.Mathematics;
using TorveRia.Common.Interfaces;

namespace NorraNia
{
    /// <summary>The mapping field: its size in cells (the "grid" node of the project XML).</summary>
    public partial class Grid : IGrid
    {
        public const string NodeName = "grid";
        public static readonly Size DefaultSize = new Size(100, 100);

        public string Header { get; set; } = "Mapping";

        public Size SizeXY { get; set; } = DefaultSize;

        public int Width
        {
            get => SizeXY.Width;
            set => SizeXY = new Size(value, SizeXY.Height);
        }

        public int Height
        {
            get => SizeXY.Height;
            set => SizeXY = new Size(SizeXY.Width, value);
        }

        public Vector2d Size => new Vector2d(Width, Height);

        /// <summary>
        /// Width over height, e.g. 200 by 100 gives 2.0; a zero height gives 0 instead of dividing
        /// by zero.
        /// </summary>
        public double Aspect => Height == 0 ? 0 : (double)Width / Height;

        public Rectangle Rectangle => new Rectangle(Point.Empty, SizeXY);

        public void Default() => SizeXY = DefaultSize;

        public void LoadFromFile(XmlDocument document)
        {
            if (document.DocumentElement?.SelectSingleNode(NodeName) is not XmlElement e) return;
            // A missing grid element leaves the size unchanged; a missing or non-integer attribute
            // falls back to 100 for that side alone.
            int w = int.TryParse(e.GetAttribute("width"), NumberStyles.Integer, CultureInfo.InvariantCulture, out int a) ? a : DefaultSize.Width;
            int h = int.TryParse(e.GetAttribute("height"), NumberStyles.Integer, CultureInfo.InvariantCulture, out int b) ? b : DefaultSize.Height;
            SizeXY = new Size(w, h);
        }

        public void SaveToXML(XmlDocument document)
        {
            // An empty document first gets a project root element.
            XmlElement root = document.DocumentElement ?? (XmlElement)document.AppendChild(document.CreateElement("project"));
            // The existing grid node is removed before the new one is appended, so saving again
            // replaces it instead of adding a second one.
            if (root.SelectSingleNode(NodeName) is XmlNode old) root.RemoveChild(old);
            XmlElement e = document.CreateElement(NodeName);
            e.SetAttribute("width", Width.ToString(CultureInfo.InvariantCulture));
            e.SetAttribute("height", Height.ToString(CultureInfo.InvariantCulture));
            root.AppendChild(e);
        }
    }
}
