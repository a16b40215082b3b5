/*
 * Named grid whose dimensions can be read in several forms: as a Size, as separate width and
 * height, as a double vector, as an Aspect value and as a Rectangle. It can be reset to defaults
 * and loaded from or saved to XML.
 */
using System.Drawing;
using System.Xml;
using OpenTK.Mathematics;

namespace TorveRia.Common.Interfaces
{
    public interface IGrid : INamedObject
    {
        public Size SizeXY { get; set; }

        public int Width { get; set; }

        public int Height { get; set; }

        public Vector2d Size { get; }

        public double Aspect { get; }

        public Rectangle Rectangle { get; }


        public void Default();

        public void LoadFromFile(XmlDocument document);

        public void SaveToXML(XmlDocument document);
    }
}
