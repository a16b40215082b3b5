/*
 * Draws editor gizmos by building float vertex arrays and transform matrices, then passing them to
 * the render state manager's line or triangle draw calls. Every drawing method except
 * DrawRectangle returns without drawing unless the manager is a VkRenderStateManager. Unit-sized
 * static geometry is built once and sized and placed by a scale-then-translate matrix. The 3D
 * methods also compose view and projection, then flip Y for Vulkan clip space. The mapping grid
 * caches its vertex array between calls, keyed by the visible cell range and line step.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using TorveRia.Common.Interfaces.Graphics;
using NorraNia.Extension;
using OpenTK.Mathematics;
using NLog;

namespace ValdeZa.Vulkan.VkBackend;

public sealed class VkGizmoRenderer : IGizmoRenderer
{
    private readonly VkContext          _ctx;
    private readonly IRenderStateManager _rsm;

    internal const bool HelperClearsBloom = true;

    /// <summary>
    /// Caps line count per axis by growing the step. A range of 5000 cells gives step
    /// ceil(5000/1024) = 5, so about 1000 lines.
    /// </summary>
    private const int MaxGridLinesPerAxis = 1024;

    // Cached grid geometry to avoid per-frame layout rebuild.
    private float[] _cachedGridVertices;
    private int     _cachedGridVertexCount;
    /// <summary>
    /// x0 and y0 are clamped to at least 0, so -1 never matches a real range and the first call
    /// always builds the grid.
    /// </summary>
    private int _gMinX = -1, _gMaxX = -1, _gMinY = -1, _gMaxY = -1, _gStep = -1;

    // ---- Predefined geometry ------------------------------------------------

    // Unit rectangle outline as a closed line strip
    private static readonly float[] RectBorderVerts =
    {
        0f, 0f, 1f, 0f, 1f, 1f, 0f, 1f, 0f, 0f // closed rect 
    };

    /// <summary>
    /// Spans -0.5..0.5, so scaling by size gives a rectangle of exactly that size centered on the
    /// translation.
    /// </summary>
    private static readonly float[] RectBorderCenteredVerts =
    {
        -0.5f, -0.5f,  0.5f, -0.5f,  0.5f,  0.5f,  -0.5f,  0.5f,  -0.5f, -0.5f // closed, centered on origin
    };

    /// <summary>
    /// 24 vertices form 12 edge pairs spanning -1..1, so each cube edge is 2 × worldSize long once
    /// scaled.
    /// </summary>
    private static readonly float[] DummyBoxVerts =
    {
        // 12 cube edges as line-list pairs, centered on origin.
        -1f,-1f,-1f,  1f,-1f,-1f,  1f,-1f,-1f,  1f, 1f,-1f,
         1f, 1f,-1f, -1f, 1f,-1f, -1f, 1f,-1f, -1f,-1f,-1f,
        -1f,-1f, 1f,  1f,-1f, 1f,  1f,-1f, 1f,  1f, 1f, 1f,
         1f, 1f, 1f, -1f, 1f, 1f, -1f, 1f, 1f, -1f,-1f, 1f,
        -1f,-1f,-1f, -1f,-1f, 1f,  1f,-1f,-1f,  1f,-1f, 1f,
         1f, 1f,-1f,  1f, 1f, 1f, -1f, 1f,-1f, -1f, 1f, 1f
    };
    private const int  DummyBoxVertexCount  = 24;

    // 6 cube faces × 2 triangles × 3 vertices = 36; centered solid box, positions only.
    private static readonly float[] SolidBoxVerts = BuildSolidBoxVerts();
    private const int SolidBoxVertexCount = 36;

    /// <summary>
    /// Corner index bits select the signs: bit 0 for x, bit 1 for y, bit 2 for z. Index 5 (binary
    /// 101) is (1,-1,1). The 36 indices are then expanded into 108 floats.
    /// </summary>
    private static float[] BuildSolidBoxVerts()
    {
        // Corner order: index 0..3 on -Z face (bits 0,1 = x,y; bit 2 = Z), 4..7 on +Z face.
        var corners = new float[8][];
        for (var i = 0; i < 8; i++)
            corners[i] = new[] { (i & 1) == 0 ? -1f : 1f, (i & 2) == 0 ? -1f : 1f, (i & 4) == 0 ? -1f : 1f };

        // 12 triangles over 6 quad faces.
        var indices = new[]
        {
            0, 2, 3,  0, 3, 1, // -Z
            4, 5, 7,  4, 7, 6, // +Z
            0, 1, 5,  0, 5, 4, // -Y
            2, 6, 7,  2, 7, 3, // +Y
            0, 4, 6,  0, 6, 2, // -X
            1, 3, 7,  1, 7, 5  // +X
        };

        var verts = new float[6 * 2 * 3 * 3]; // 108
        for (var i = 0; i < indices.Length; i++)
        {
            verts[i * 3]     = corners[indices[i]][0];
            verts[i * 3 + 1] = corners[indices[i]][1];
            verts[i * 3 + 2] = corners[indices[i]][2];
        }
        return verts;
    }

    // Cross marker
    private static readonly float[] CrossVerts =
    {
        -0.5f, 0f, 0f, 0.5f, 0f, 0f,
         0f, -0.5f, 0f, 0f, 0.5f, 0f,
         0f, 0f, -0.5f, 0f, 0f, 0.5f
    };
    private const int  CrossVertexCount = 6;

    // Cone along the X axis: tip at origin, base ring of ArrowConeSegments vertices at -ArrowConeHeight.
    // Unit-sized (height 2.0, radius 0.7) — scaled at render time.
    private const int   ArrowConeSegments   = 16;
    private const float ArrowConeHeight     = 2f;
    private const float ArrowConeRadius     = 0.7f;

    private static readonly float[] ArrowConeVerts = BuildArrowConeVerts();
    private const   int             ArrowConeVertexCount = ArrowConeSegments * 3 * 2; // body + base cap

    /// <summary>
    /// The base ring sits at x = -2 with radius 0.7. Body triangles run tip → base[i] → base[next],
    /// while cap triangles list next before i, reversing their vertex order. 16 segments × 3
    /// vertices × 2 sets = 96 vertices, or 288 floats.
    /// </summary>
    private static float[] BuildArrowConeVerts()
    {
        var baseCircle = new float[ArrowConeSegments * 3];   // base circle at -height
        for (var i = 0; i < ArrowConeSegments; i++)
        {
            var angle = 2 * Math.PI * i / ArrowConeSegments;
            baseCircle[i * 3]     = -ArrowConeHeight;
            baseCircle[i * 3 + 1] = ArrowConeRadius * (float)Math.Cos(angle);
            baseCircle[i * 3 + 2] = ArrowConeRadius * (float)Math.Sin(angle);
        }

        // verts: body triangles (tip → base[i] → base[i+1]) + cap triangles (center → base[i+1] → base[i])
        var v = new float[ArrowConeVertexCount * 3];
        var idx = 0;
        void Put(float x, float y, float z) { v[idx++] = x; v[idx++] = y; v[idx++] = z; }
        void PutBase(int i) { Put(baseCircle[i * 3], baseCircle[i * 3 + 1], baseCircle[i * 3 + 2]); }

        // Body
        for (var i = 0; i < ArrowConeSegments; i++)
        {
            // Wraps the last segment back to the first ring point (i = 15 gives next = 0), closing
            // the cone.
            var next = (i + 1) % ArrowConeSegments;
            Put(0f, 0f, 0f);
            PutBase(i);
            PutBase(next);
        }
        // Cap
        for (var i = 0; i < ArrowConeSegments; i++)
        {
            var next = (i + 1) % ArrowConeSegments;
            Put(-ArrowConeHeight, 0f, 0f);
            PutBase(next);
            PutBase(i);
        }
        return v;
    }

    /// <summary>
    /// Equals ArrowConeHeight, the tip-to-base distance of the unit cone before worldSize scaling.
    /// </summary>
    public double ArrowHeadLength => 2; // matches unit cone

    /// <summary>
    /// The 2D segment (0,0)-(0,1), used as the fallback in RenderMeshLineStrip.
    /// </summary>
    private static readonly float[] VerticalLineVerts = { 0f, 0f, 0f, 1f };

    // ---- Constructor --------------------------------------------------------

    public VkGizmoRenderer(VkContext ctx, IRenderStateManager rsm)
    {
        _ctx = ctx;
        _rsm = rsm;
    }

    // ---- IGizmoRenderer 3D --------------------------------------------------

    public void DrawDummy(Vector3d position, double worldSize, Matrix4d view, Matrix4d projection, Color color)
    {
        if (_rsm is not VkRenderStateManager vkRsm) return;
        // OpenTK multiplies row vectors left to right, so scale applies first, then translation,
        // view and projection.
        var mvp = Matrix4d.CreateScale(worldSize) * Matrix4d.CreateTranslation(position) * view * projection;
        // Flip Y for the Vulkan clip space.
        mvp.M12 = -mvp.M12;
        mvp.M22 = -mvp.M22;
        mvp.M32 = -mvp.M32;
        mvp.M42 = -mvp.M42;
        vkRsm.DrawLineList3D(mvp.ToFloat(), DummyBoxVerts, DummyBoxVertexCount, color);
    }

    public void DrawSolidBox(Vector3d position, double worldSize, Matrix4d view, Matrix4d projection, Color color)
    {
        if (_rsm is not VkRenderStateManager vkRsm) return;
        var mvp = Matrix4d.CreateScale(worldSize) * Matrix4d.CreateTranslation(position) * view * projection;
        mvp.M12 = -mvp.M12;
        mvp.M22 = -mvp.M22;
        mvp.M32 = -mvp.M32;
        mvp.M42 = -mvp.M42;
        vkRsm.DrawTriangleList3D(mvp.ToFloat(), SolidBoxVerts, SolidBoxVertexCount, color);
    }

    public void DrawCross(Vector3d position, double worldSize, Matrix4d view, Matrix4d projection, Color color)
    {
        if (_rsm is not VkRenderStateManager vkRsm) return;
        var mvp = Matrix4d.CreateScale(worldSize) * Matrix4d.CreateTranslation(position) * view * projection;
        mvp.M12 = -mvp.M12;
        mvp.M22 = -mvp.M22;
        mvp.M32 = -mvp.M32;
        mvp.M42 = -mvp.M42;
        vkRsm.DrawLineList3D(mvp.ToFloat(), CrossVerts, CrossVertexCount, color);
    }

    public void DrawArrowHead(Vector3d position, Vector3d direction, double worldSize,
                               Matrix4d view, Matrix4d projection, Color color)
    {
        if (_rsm is not VkRenderStateManager vkRsm) return;
        // The cone is built along +X with its tip at the origin. Rotating before translating
        // points it along direction with the tip at position, and scaling first keeps its size
        // independent of direction.
        var rot = RotationFromXTo(direction);
        var mvp = Matrix4d.CreateScale(worldSize) * rot * Matrix4d.CreateTranslation(position) * view * projection;
        mvp.M12 = -mvp.M12;
        mvp.M22 = -mvp.M22;
        mvp.M32 = -mvp.M32;
        mvp.M42 = -mvp.M42;
        vkRsm.DrawTriangleList3D(mvp.ToFloat(), ArrowConeVerts, ArrowConeVertexCount, color);
    }

    // ---- IGizmoRenderer 3D quad (triangle list) -----------------------------

    // 6 vertices × 3 floats, reused per call.
    private readonly float[] _quadScratch = new float[18];

    public void DrawQuad3D(Matrix4 mvp, Vector3d p0, Vector3d p1, Vector3d p2, Vector3d p3, Color color)
    {
        if (_rsm is not VkRenderStateManager vkRsm) return;
        var verts = _quadScratch;
        var i = 0;
        void Put(Vector3d p) { verts[i++] = (float)p.X; verts[i++] = (float)p.Y; verts[i++] = (float)p.Z; }
        // Splits the quad along the p0-p2 diagonal, so the four points must be given in order
        // around the perimeter. The shared buffer is overwritten on every call.
        Put(p0); Put(p1); Put(p2);
        Put(p0); Put(p2); Put(p3);
        vkRsm.DrawTriangleList3D(mvp, verts, 6, color);
    }

    public void DrawTriangleFan3D(Matrix4 mvp, Vector3d center, Vector3d[] rim, Color color)
    {
        if (_rsm is not VkRenderStateManager vkRsm) return;
        // Fewer than two rim points cannot form a triangle.
        if (rim == null || rim.Length < 2) return;
        // n rim points give n-1 triangles, so 5 points give 4 triangles and 36 floats. No triangle
        // joins the last rim point back to the first.
        var triCount = rim.Length - 1;
        var verts    = new float[triCount * 9];
        var i        = 0;
        void Put(Vector3d p) { verts[i++] = (float)p.X; verts[i++] = (float)p.Y; verts[i++] = (float)p.Z; }
        for (var t = 0; t < triCount; t++)
        {
            Put(center); Put(rim[t]); Put(rim[t + 1]);
        }
        vkRsm.DrawTriangleList3D(mvp, verts, triCount * 3, color);
    }

    // ---- Helpers ------------------------------------------------------------

    private static Matrix4d RotationFromXTo(Vector3d dir)
    {
        // Build a rotation matrix that rotates the +X axis to dir.
        var cross = Vector3d.Cross(Vector3d.UnitX, dir);
        var dot   = Vector3d.Dot(Vector3d.UnitX, dir);

        // A near-zero cross product means dir is parallel to X. A zero-length dir also lands here
        // and, because its dot product is 0, gets the 180° Z rotation.
        if (cross.LengthSquared < 1e-12)
        {
            // Antiparallel → rotate 180° around Z; already aligned → identity
            return dot > 0 ? Matrix4d.Identity : Matrix4d.CreateRotationZ(Math.PI);
        }

        // Atan2 of the cross length and the dot product gives the angle for a dir of any length.
        var angle = Math.Atan2(cross.Length, dot);
        // The axis is normalized only after its length feeds the angle. For dir (0,1,0), the cross
        // product is (0,0,1), the dot product is 0 and the angle is π/2 about +Z.
        cross.Normalize();
        return Matrix4d.CreateFromAxisAngle(cross, angle);
    }

    // ---- IGizmoRenderer 2D (OpenTK.Mathematics.Matrix4) — platform system contract ---

    public void DrawRectangle(Vector2d location, Vector2d size, Color color)
    {
        // Size is passed to DrawColorQuad rather than baked into the matrix. This is the only
        // method that works with any IRenderStateManager.
        var mvp = Matrix4.CreateTranslation((float)location.X, (float)location.Y, 0f);
        _rsm.DrawColorQuad(mvp, new Vector2((float)size.X, (float)size.Y), color);
    }

    public void DrawRectangleBorder(Vector2d location, Vector2d size, Color color)
    {
        if (_rsm is not VkRenderStateManager vkRsm2D) return;
        // Maps unit corner (0,0) to location and (1,1) to location + size. Five strip vertices
        // close the outline.
        var mvp = Matrix4.CreateScale((float)size.X, (float)size.Y, 1f)
                * Matrix4.CreateTranslation((float)location.X, (float)location.Y, 0f);
        vkRsm2D.DrawLineStrip(mvp, RectBorderVerts, 5, color);
    }

    public void DrawRectangleBorderCenter(Vector2d center, Vector2d size, Color color, float lineWidth)
    {
        if (_rsm is not VkRenderStateManager vkRsm2D) return;
        var mvp = Matrix4.CreateScale((float)size.X, (float)size.Y, 1f)
                * Matrix4.CreateTranslation((float)center.X, (float)center.Y, 0f);
        vkRsm2D.DrawLineStrip(mvp, RectBorderCenteredVerts, 5, color);
    }

    public void DrawLine(Vector3d v1, Vector3d v2, Color color)
    {
        if (_rsm is not VkRenderStateManager vkRsm) return;
        // Only X and Y are used, and the identity matrix passes them through unchanged.
        var verts = new float[] { (float)v1.X, (float)v1.Y, (float)v2.X, (float)v2.Y };
        vkRsm.DrawLineList(Matrix4.Identity, verts, 2, color);
    }

    public void DrawLine(double x, double height, Color color)
    {
        if (_rsm is not VkRenderStateManager vkRsm) return;
        // A vertical segment at x, from y = 0 to height.
        var verts = new float[] { (float)x, 0f, (float)x, (float)height };
        vkRsm.DrawLineList(Matrix4.Identity, verts, 2, color);
    }

    public void RenderRectangleBorderCenter(Matrix4 mvp, Vector2d center, Vector2d size,
                                             Color color, float lineWidth)
    {
        if (_rsm is not VkRenderStateManager vkRsm) return;
        // The local scale and offset apply before the caller's mvp.
        var local = Matrix4.CreateScale((float)size.X, (float)size.Y, 1f)
                  * Matrix4.CreateTranslation((float)center.X, (float)center.Y, 0f)
                  * mvp;
        vkRsm.DrawLineStrip(local, RectBorderCenteredVerts, 5, color);
    }

    public void RenderBorder(Matrix4 mvp, float height, float width, Color borderColor, float lineWidth = 1f)
    {
        if (_rsm is not VkRenderStateManager vkRsm) return;
        // A fully transparent border draws nothing.
        if (borderColor.A == 0) return;
        // When only one dimension is positive, a single line is drawn. Width 0 and height 10 give
        // (0,0)-(0,10).
        if (width <= 0f && height <= 0f) return;

        if (width <= 0f)
        {
            var vertsV = new float[] { 0f, 0f, 0f, height };
            vkRsm.DrawLineList(mvp, vertsV, 2, borderColor);
            return;
        }

        if (height <= 0f)
        {
            var vertsH = new float[] { 0f, 0f, width, 0f };
            vkRsm.DrawLineList(mvp, vertsH, 2, borderColor);
            return;
        }

        var rectVerts = new float[] { 0f, 0f, width, 0f, width, height, 0f, height, 0f, 0f };
        vkRsm.DrawLineStrip(mvp, rectVerts, 5, borderColor);
    }

    public void RenderBorder(Matrix4 mvp, Vector2d v1, Vector2d v2, Color borderColor)
    {
        if (_rsm is not VkRenderStateManager vkRsm) return;

        // Corners may come in any order. v1 (5,2) and v2 (1,8) give a minimum of (1,2), w = 4 and
        // h = 6. Unlike the other overload, a zero width or height draws nothing.
        var minX = Math.Min(v1.X, v2.X);
        var minY = Math.Min(v1.Y, v2.Y);
        var w    = Math.Abs(v2.X - v1.X);
        var h    = Math.Abs(v2.Y - v1.Y);
        if (w <= 0 || h <= 0) return;

        var local = Matrix4.CreateScale((float)w, (float)h, 1f)
                  * Matrix4.CreateTranslation((float)minX, (float)minY, 0f)
                  * mvp;
        vkRsm.DrawLineStrip(local, RectBorderVerts, 5, borderColor);
    }

    public void RenderLine(Matrix4 mvp, Vector3d v1, Vector3d v2, Color color)
    {
        if (_rsm is not VkRenderStateManager vkRsm) return;
        var verts = new float[] { (float)v1.X, (float)v1.Y, (float)v2.X, (float)v2.Y };
        vkRsm.DrawLineList(mvp, verts, 2, color);
    }

    public void RenderLines(Matrix4 mvp, float[] vertices, int vertexCount, Color color)
    {
        if (_rsm is not VkRenderStateManager vkRsm) return;
        if (vertices == null || vertexCount < 2) return;
        // Clamps to the whole vertices present, then drops any odd trailing vertex. vertexCount 7
        // with 14 floats gives 7, then 3 pairs, so 6 vertices are drawn.
        var safeCount = Math.Min(vertexCount, vertices.Length / 2);
        var pairs = safeCount / 2;
        if (pairs <= 0) return;
        vkRsm.DrawLineList(mvp, vertices, pairs * 2, color);
    }

    public void RenderCircle(Matrix4 mvp, Vector2d center, double radius, Color color)
    {
        if (_rsm is not VkRenderStateManager vkRsm) return;
        const int segments = 32;
        // 33 points, where angle 2π repeats the first point to close the strip. The points lie on
        // a unit circle scaled by radius and are rebuilt on every call.
        var circleVerts = new float[(segments + 1) * 2];
        for (var i = 0; i <= segments; i++)
        {
            var angle = 2 * Math.PI * i / segments;
            circleVerts[i * 2]     = (float)Math.Cos(angle);
            circleVerts[i * 2 + 1] = (float)Math.Sin(angle);
        }
        var local = Matrix4.CreateScale((float)radius, (float)radius, 1f)
                  * Matrix4.CreateTranslation((float)center.X, (float)center.Y, 0f)
                  * mvp;
        vkRsm.DrawLineStrip(local, circleVerts, segments + 1, color);
    }

    public void RenderMeshLineStrip(Matrix4 mvp, IMesh mesh, Color color, float lineWidth = 1f)
    {
        if (_rsm is not VkRenderStateManager vkRsm) return;
        // Use the mesh's vertex data when it is a VkMesh.
        if (mesh is VkMesh vkMesh && vkMesh.Vertices != null && vkMesh.VertexCount >= 2)
        {
            vkRsm.DrawLineStrip(mvp, vkMesh.Vertices, vkMesh.VertexCount, color, lineWidth);
            return;
        }
        // Fallback: draw a unit vertical line.
        vkRsm.DrawLineList(mvp, VerticalLineVerts, 2, color, lineWidth);
    }

    public void RenderMappingGrid(Matrix4 mvp, Vector2d gridSize, Vector4 color)
    {
        if (_rsm is not VkRenderStateManager vkRsm) return;
        if (gridSize.X <= 0 || gridSize.Y <= 0) return;

        Matrix4 inv;
        // A matrix that cannot be inverted skips drawing.
        try   { inv = mvp.Inverted(); }
        catch { return; }

        var rawMinX = double.MaxValue; var rawMinY = double.MaxValue;
        var rawMaxX = double.MinValue; var rawMaxY = double.MinValue;
        // Maps the four viewport corners (-1,-1), (-1,1), (1,1) and (1,-1) through the inverse
        // using only its x, y and translation rows. This treats mvp as affine and ignores z and
        // any perspective divide.
        for (var i = 0; i < 4; i++)
        {
            var nx = i < 2 ? -1f : 1f;
            var ny = i is 0 or 3 ? -1f : 1f;
            var px = nx * inv.M11 + ny * inv.M21 + inv.M41;
            var py = nx * inv.M12 + ny * inv.M22 + inv.M42;
            if (px < rawMinX) rawMinX = px;
            if (px > rawMaxX) rawMaxX = px;
            if (py < rawMinY) rawMinY = py;
            if (py > rawMaxY) rawMaxY = py;
        }
        if (rawMinX >= rawMaxX || rawMinY >= rawMaxY) return;

        // Rounds the visible bounds out to whole cells and clamps them to the grid. Raw x from
        // -3.2 to 7.4 with gridSize.X 5 gives x0 = 0 and x1 = 5.
        var x0 = Math.Max(0,             (int)Math.Floor(rawMinX));
        var y0 = Math.Max(0,             (int)Math.Floor(rawMinY));
        var x1 = Math.Min((int)gridSize.X, (int)Math.Ceiling(rawMaxX));
        var y1 = Math.Min((int)gridSize.Y, (int)Math.Ceiling(rawMaxY));
        if (x1 <= x0 || y1 <= y0) return;

        // Both axes share one step, derived from the larger range.
        var range = Math.Max(x1 - x0, y1 - y0);
        var step  = Math.Max(1, (int)Math.Ceiling((double)range / MaxGridLinesPerAxis));

        // Vertices are rebuilt only when the clamped range or step changes, so small pans within
        // the same cells reuse the cache.
        if (_cachedGridVertices == null ||
            step != _gStep || x0 != _gMinX || x1 != _gMaxX || y0 != _gMinY || y1 != _gMaxY)
        {
            GenerateGridVertices(x0, x1, y0, y1, step);
            _gMinX = x0; _gMaxX = x1; _gMinY = y0; _gMaxY = y1; _gStep = step;
        }

        if (_cachedGridVertices == null || _cachedGridVertexCount == 0) return;

        // X, Y, Z and W are read as R, G, B, A in 0..1 and scaled to 0..255, so (1, 0.5, 0, 1)
        // gives A255 R127 G0 B255. Components outside 0..1 make FromArgb throw.
        var drawColor = Color.FromArgb(
            (int)(color.W * 255), (int)(color.X * 255), (int)(color.Y * 255), (int)(color.Z * 255));
        vkRsm.DrawLineList(mvp, _cachedGridVertices, _cachedGridVertexCount, drawColor);
    }

    private void GenerateGridVertices(int x0, int x1, int y0, int y1, int step)
    {
        var verts = new List<float>();
        // Starts at the first multiple of step at or above x0 and continues through x1. x0 = 7
        // with step 5 starts at 10. Each vertical line spans y0..y1, and horizontal lines follow
        // the same rule.
        for (var x = ((x0 + step - 1) / step) * step; x <= x1; x += step)
        {
            verts.Add(x); verts.Add(y0);
            verts.Add(x); verts.Add(y1);
        }
        for (var y = ((y0 + step - 1) / step) * step; y <= y1; y += step)
        {
            verts.Add(x0); verts.Add(y);
            verts.Add(x1); verts.Add(y);
        }
        _cachedGridVertices    = verts.ToArray();
        // Two floats per vertex and two vertices per line, so the count is always even.
        _cachedGridVertexCount = _cachedGridVertices.Length / 2;
    }
}
