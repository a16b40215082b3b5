using System.Drawing;

namespace TorveRia.Common.Interfaces.Graphics;

/// <summary>A texture placed on a normalised rectangle of the output, with its blend mode and opacity.</summary>
public interface ITextureRectangles : IDisposable
{
    int TextureHandle { get; }
    RectangleF Rectangle { get; }
    BlendModes BlendMode { get; }
    Size TextureSize { get; }
    float Opacity { get; set; }
}
