namespace TorveRia.Common.Interfaces
{
    using OpenTK.Mathematics;
    using System.Drawing;
    using System.Xml;

    public sealed class EmptyGrid : IGrid
    {
        /// <summary>
        /// The private constructor makes Instance the only object of this type.
        /// </summary>
        private EmptyGrid() { }

        public static readonly EmptyGrid Instance = new();

        public Size SizeXY { get => System.Drawing.Size.Empty; set { } }
        public int Width { get => 0; set { } }
        public int Height { get => 0; set { } }
        public Vector2d Size => Vector2d.Zero;
        /// <summary>
        /// Aspect stays 1.0 even though width and height are zero, so it is not derived from the
        /// size.
        /// </summary>
        public double Aspect => 1.0;
        public Rectangle Rectangle => Rectangle.Empty;

        public void Default() { }
        public void LoadFromFile(XmlDocument document) { }
        public void SaveToXML(XmlDocument document) { }

        public string Header { get => "Texture"; set { } }
    }
}
