// Stand-in: the UI text printer rasterised glyphs with GDI+ into an atlas drawn by the text glyph pipeline,
// whose shaders are lost. It measures text by the font's pixel size and draws nothing.
using System.Drawing;

namespace ValdeZa.Vulkan.VkBackend;

internal sealed partial class VkUiTextPrinter : IDisposable
{
    private readonly VkContext _ctx;

    public VkUiTextPrinter(VkContext ctx, Font font, int pixelSize)
    {
        _ctx = ctx;
        Font = font;
        PixelSize = pixelSize;
    }

    public Font Font { get; }
    public int PixelSize { get; }
    public bool SnapPen { get; set; }

    public void Dispose() { }
}
