/*
 * Declares a text renderer that measures strings with the current Font, PixelSize and Kerning and
 * draws them through an MVP matrix.
 */
using OpenTK.Mathematics;
using System.Drawing;

namespace TorveRia.Common.Interfaces.Graphics;

public interface ITextPrinter : IDisposable
{
    Font Font { get; set; }
    int PixelSize { get; set; }
    float Kerning { get; set; }

    float GetWidth(string text);
    float GetHeight(string text);
    float GetBaselineOffset(string text);

    void Print(string text, Matrix4 mvp, Color color, bool flipVertical = false);

    void FreeMemory();

    /// <summary>
    /// By default, target, transparent and writeGlyphAlpha are ignored, and Print draws into
    /// whatever target is current.
    /// </summary>
    void PrintToTarget(IRenderTarget target, string text, Matrix4 mvp, Color color, bool transparent, bool flipVertical = false, bool writeGlyphAlpha = false)
        => Print(text, mvp, color, flipVertical);

    void PrintRunsToTarget(IRenderTarget target, IReadOnlyList<TextRun> runs, bool transparent, bool flipVertical = false, bool writeGlyphAlpha = false)
    {
        // Each run is drawn in list order with its own matrix and color.
        foreach (TextRun run in runs)
        {
            Print(run.Text, run.Mvp, run.Color, flipVertical);
        }
    }
}
