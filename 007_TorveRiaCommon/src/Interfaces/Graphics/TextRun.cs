using System.Drawing;
using OpenTK.Mathematics;

namespace TorveRia.Common.Interfaces.Graphics;

/// <summary>
/// One text run: the run's text plus the model-view-projection matrix and color it is drawn with.
/// </summary>
public readonly record struct TextRun(string Text, Matrix4 Mvp, Color Color);

/// <summary>
/// The contract every concrete text renderer fulfils, so call sites never name the implementation.
/// <para>Lifetime: <see cref="Init"/> once, <see cref="IDisposable.Dispose"/> once.</para>
/// </summary>
public interface ITextRenderer : IDisposable
{
    /// <summary>Loads the font / provisions glyph resources. Call once before the first
    /// <see cref="Print"/>.</summary>
    void Init();

    /// <summary>Width of <paramref name="text"/> in font units (pre-transform). Callers multiply
    /// by a scale for on-screen widths.</summary>
    float GetWidth(string text);

    /// <summary>Height of <paramref name="text"/> in font units (pre-transform).</summary>
    float GetHeight(string text);

    /// <summary>
    /// Renders <paramref name="text"/> with the given model-view-projection <paramref name="mvp"/>
    /// and <paramref name="color"/>. <paramref name="flipVertical"/> requests a vertically
    /// flipped draw.
    /// </summary>
    void Print(string text, Matrix4 mvp, Color color, bool flipVertical = false);

    /// <summary>
    /// Print one screen-space glyph run: scaled by <paramref name="scale"/>, translated to
    /// (<paramref name="x"/>, <paramref name="y"/>), projected by <paramref name="pixelOrtho"/>
    /// and drawn vertically flipped.
    /// </summary>
    public void PrintCrisp(string text, float scale, float x, float y, Matrix4 pixelOrtho, Color color)
        => Print(
            text,
            Matrix4.CreateScale(scale) * Matrix4.CreateTranslation(x, y, 0f) * pixelOrtho,
            color,
            flipVertical: true);

    /// <summary>
    /// Scaled width: the renderer-native font-unit width times <paramref name="scale"/>.
    /// </summary>
    public float GetCrispWidth(string text, float scale) => GetWidth(text) * scale;

    /// <summary>
    /// Scaled height: the renderer-native font-unit height times <paramref name="scale"/>.
    /// </summary>
    public float GetCrispHeight(string text, float scale) => GetHeight(text) * scale;

    /// <summary>
    /// Batch bracket hooks. Defaults are no-ops, so implementations without batching keep
    /// their behavior unchanged.
    /// </summary>
    public void BeginBatch() { }
    /// <summary>
    /// EndBatch closes the bracket BeginBatch opens; callers pair them around a run of Print calls,
    /// and both default to no-ops, so an unbatched renderer draws each Print immediately.
    /// </summary>
    public void EndBatch() { }

}
