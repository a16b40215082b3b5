/*
 * Declares the editor-helper draw calls; each one takes its own MVP matrix and colour, so the
 * caller supplies the transform on every call.
 */
using System.Drawing;
using OpenTK.Mathematics;

namespace TorveRia.Common.Interfaces.Graphics;

/// <summary>Draws editor helpers: borders, lines, boxes, arrows and grids.</summary>
public interface IGizmoRenderer
{
    /// <summary>
    /// One overload is sized by height and width with an optional line width; the next is spanned
    /// by two 2D points.
    /// </summary>
    void RenderBorder(Matrix4 mvp, float height, float width, Color borderColor, float lineWidth = 1f);
    void RenderBorder(Matrix4 mvp, Vector2d v1, Vector2d v2, Color borderColor);
    void RenderLine(Matrix4 mvp, Vector3d v1, Vector3d v2, Color color);
    void RenderLines(Matrix4 mvp, float[] vertices, int vertexCount, Color color);
    void RenderCircle(Matrix4 mvp, Vector2d center, double radius, Color color);
    void RenderMeshLineStrip(Matrix4 mvp, IMesh mesh, Color color, float lineWidth = 1f);
}
