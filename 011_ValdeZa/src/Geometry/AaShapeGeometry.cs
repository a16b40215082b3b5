using System;
using System.Collections.Generic;
using OpenTK.Mathematics;

namespace ValdeZa.Geometry;

/// <summary>
/// CPU-side anti-aliased geometry for arbitrary closed 2-D contours.
///
/// The contour is offset into an inner and an outer boundary -- mitered at vertices
/// whose adjoining edges are both soft, sliding along the hard edge where only one is --
/// and a band of triangles between the boundaries carries an alpha that ramps across
/// <see cref="Feather"/> units.
/// </summary>
public static class AaShapeGeometry
{
    /// <summary>Width of the anti-aliased edge ramp, in the contour's units.</summary>
    public const float Feather = 1f;

    /// <summary>
    /// Lower bound on the miter cosine, about 70 degrees from straight, so the miter
    /// of a sharp corner stays limited instead of spiking.
    /// </summary>
    private const float MiterCosMin = 0.35f;

    /// <summary>
    /// Builds the anti-aliased interior fill of a closed contour: a triangle fan from
    /// <paramref name="center"/> to an inner boundary at full alpha, and a band from
    /// there out to an outer boundary where the alpha falls to zero. The band straddles
    /// the contour, half a feather on either side.
    ///
    /// At a vertex whose adjoining edges are both marked not soft the boundaries are
    /// not offset, so the fill ends on the contour there.
    /// </summary>
    /// <param name="contour">Closed boundary, explicit not repeated.</param>
    /// <param name="center">Fan centre.</param>
    /// <param name="softEdges">
    /// One flag per contour vertex: whether the edge starting there is soft.
    /// <c>null</c> treats every edge as soft.
    /// </param>
    /// <returns>Anti-aliased vertices: (x, y, alpha), three floats per vertex.</returns>
    public static float[] BuildFill(Vector2[] contour, Vector2 center, bool[] softEdges = null)
    {
        // Duplicate and closing vertices are removed first, so every later index refers to the
        // simplified contour.
        Vector2[] c = Simplify(contour);
        // Fewer than three distinct points enclose no area, so the result is empty.
        if (c.Length < 3)
        {
            return Array.Empty<float>();
        }

        // Flags must be realigned because simplifying can shift the vertex indices.
        bool[] soft = MatchFlags(softEdges, contour, c);

        // Inner and outer boundaries sit half a feather either side of the contour, so the ramp is
        // centred on it.
        Vector2[] inner = Offset(c, -0.5f, soft);
        Vector2[] outer = Offset(c, +0.5f, soft);
        int n = c.Length;
        // Each edge gives 3 fan vertices plus 6 band vertices, at 3 floats each. For example, a
        // square (n = 4) gives (12 + 24) * 3 = 108 floats.
        float[] verts = new float[(n * 3 + n * 6) * 3];
        int i = 0;

        for (int k = 0; k < n; k++)
        {
            // The fan wraps around, so the last edge closes back onto vertex 0.
            int p = (k + 1) % n;
            Put(verts, ref i, center, 1f);
            Put(verts, ref i, inner[k], 1f);
            Put(verts, ref i, inner[p], 1f);
        }

        // The band is written after the fan and fills the remaining 6 vertices per edge.
        AppendBand(verts, ref i, inner, 1f, outer, 0f);
        return verts;
    }

    /// <summary>
    /// Builds the anti-aliased ring of a closed contour, centred on it and of the given
    /// constant perpendicular thickness.
    ///
    /// The contour is offset into four boundaries: an outer and an inner fade band
    /// around a solid middle band. Where <paramref name="softEdges"/> marks an edge as
    /// not soft, its vertices slide along it instead of being mitered.
    /// </summary>
    /// <param name="contour">Closed boundary, explicit not repeated.</param>
    /// <param name="width">Constant perpendicular thickness of the ring, in content units.</param>
    /// <param name="softEdges">
    /// One flag per contour vertex: whether the edge starting there is soft.
    /// <c>null</c> treats every edge as soft.
    /// </param>
    /// <returns>Anti-aliased vertices: (x, y, alpha), three floats per vertex, six vertices per contour edge in each of three bands.</returns>
    public static float[] BuildRing(Vector2[] contour, float width, bool[] softEdges = null)
    {
        Vector2[] c = Simplify(contour);
        // A zero or negative width yields no ring at all.
        if (c.Length < 3 || width <= 0f)
        {
            return Array.Empty<float>();
        }

        bool[] soft = MatchFlags(softEdges, contour, c);

        float half = width / 2f;
        float extent = Feather / 2f;
        // A ring narrower than the feather peaks below full alpha. For example, width 0.5 gives a
        // peak alpha of 0.5.
        float mid = Math.Min(1f, width / Feather);
        // Below one feather the solid band collapses to zero width. For example, width 3 puts the
        // boundaries at +2, +1, -1 and -2, while width 0.5 puts them at +0.75, 0, 0 and -0.75.
        float middle = width >= Feather ? half - extent : 0f;
        float inside = -middle;

        Vector2[] innerOut = Offset(c, half + extent, soft);
        Vector2[] innerIn = Offset(c, middle, soft);
        Vector2[] outerIn = Offset(c, inside, soft);
        Vector2[] outerOut = Offset(c, -(half + extent), soft);

        // Three bands, 6 vertices per edge each, at 3 floats per vertex.
        float[] verts = new float[c.Length * 6 * 3 * 3];
        int i = 0;
        AppendBand(verts, ref i, innerOut, 0f, innerIn, mid);
        AppendBand(verts, ref i, innerIn, mid, outerIn, mid);
        AppendBand(verts, ref i, outerIn, mid, outerOut, 0f);
        return verts;
    }

    /// <summary>
    /// Two triangles per edge join boundary a to boundary b. Both arrays must have the same length.
    /// </summary>
    private static void AppendBand(float[] verts, ref int i, Vector2[] a, float alphaA, Vector2[] b, float alphaB)
    {
        int n = a.Length;
        for (int k = 0; k < n; k++)
        {
            int p = (k + 1) % n;
            Put(verts, ref i, a[k], alphaA);
            Put(verts, ref i, a[p], alphaA);
            Put(verts, ref i, b[p], alphaB);
            Put(verts, ref i, a[k], alphaA);
            Put(verts, ref i, b[p], alphaB);
            Put(verts, ref i, b[k], alphaB);
        }
    }

    /// <summary>
    /// Writes one (x, y, alpha) triple and advances i by 3. The caller sizes the array.
    /// </summary>
    private static void Put(float[] verts, ref int i, Vector2 p, float alpha)
    {
        verts[i++] = p.X;
        verts[i++] = p.Y;
        verts[i++] = alpha;
    }

    /// <summary>The contour with immediately repeated vertices -- and the closing repeat -- removed.</summary>
    private static Vector2[] Simplify(Vector2[] contour)
    {
        if (contour == null || contour.Length == 0)
        {
            return Array.Empty<Vector2>();
        }

        List<Vector2> list = new List<Vector2>(contour.Length);
        foreach (Vector2 p in contour)
        {
            if (list.Count == 0 || !Same(list[list.Count - 1], p))
            {
                list.Add(p);
            }
        }

        // Drops a closing vertex that repeats the first one, but always keeps at least one point.
        while (list.Count > 1 && Same(list[0], list[list.Count - 1]))
        {
            list.RemoveAt(list.Count - 1);
        }

        return list.ToArray();
    }

    private static bool Same(Vector2 a, Vector2 b)
    {
        // Treats points closer than about 0.001 units as equal.
        return (a - b).LengthSquared < 1e-6f;
    }

    /// <summary>
    /// Aligns the caller's per-vertex flags, index-aligned with the raw contour, with the
    /// simplified contour: each simplified vertex takes the flag of the first raw vertex
    /// equal to it, and counts as soft where none matches.
    /// </summary>
    private static bool[] MatchFlags(bool[] softEdges, Vector2[] contour, Vector2[] simplified)
    {
        if (softEdges == null || contour == null)
        {
            return null;
        }

        // Equal lengths mean nothing was removed, so the caller's array is returned as is.
        if (simplified.Length == contour.Length)
        {
            return softEdges;
        }

        bool[] flags = new bool[simplified.Length];
        for (int i = 0; i < simplified.Length; i++)
        {
            flags[i] = true;
            // The j bound also stops at the end of a flag array shorter than the contour.
            for (int j = 0; j < contour.Length && j < softEdges.Length; j++)
            {
                if (Same(contour[j], simplified[i]))
                {
                    flags[i] = softEdges[j];
                    break;
                }
            }
        }

        return flags;
    }

    /// <summary>
    /// The contour displaced by <paramref name="distance"/> along its outward normals.
    ///
    /// Where both edges at a vertex are soft the two normals are mitered, with the
    /// miter cosine clamped at <see cref="MiterCosMin"/>. Where only one is soft the
    /// vertex slides along the other, hard edge until it lies <paramref name="distance"/>
    /// away along the soft edge's normal. Where neither is soft the vertex stays put.
    /// </summary>
    private static Vector2[] Offset(Vector2[] p, float distance, bool[] soft)
    {
        int n = p.Length;
        Vector2[] shifted = new Vector2[n];

        // A zero distance, or fewer than three points, returns an unshifted copy.
        if (n < 3 || Math.Abs(distance) < 1e-6f)
        {
            Array.Copy(p, shifted, n);
            return shifted;
        }

        // A positive distance is always outward, whichever way the contour is wound.
        float wind = 0f;
        for (int i = 0; i < n; i++)
        {
            Vector2 a = p[i];
            Vector2 b = p[(i + 1) % n];
            // The shoelace sum is positive for counter-clockwise winding. The sign flips the
            // normals so that outward stays outward.
            wind += a.X * b.Y - b.X * a.Y;
        }
        float sign = wind >= 0f ? 1f : -1f;

        Vector2[] normal = new Vector2[n];
        for (int i = 0; i < n; i++)
        {
            // A zero-length edge gets a zero normal, which the length checks below treat as not
            // soft.
            normal[i] = OutwardNormal(p[(i + 1) % n] - p[i], sign);
        }

        for (int i = 0; i < n; i++)
        {
            int previous = (i - 1 + n) % n;
            int next = (i + 1) % n;
            Vector2 nPrev = normal[previous];
            Vector2 nNext = normal[i];

            // Only soft edges miter: where one edge is hard the vertex slides along it.
            bool mitered = (soft == null || soft[previous]) && nPrev.LengthSquared > 0.5f;
            bool offDistance = (soft == null || soft[i]) && nNext.LengthSquared > 0.5f;

            Vector2 offset;
            if (mitered && offDistance)
            {
                Vector2 bisector = nPrev + nNext;
                float blength = bisector.Length;

                // Opposite normals cancel the bisector, so the code falls back to the next edge's
                // normal.
                if (blength > 1e-4f)
                {
                    bisector /= blength;
                    // The clamp caps the miter length at distance / 0.35, about 2.86 times the
                    // distance.
                    float cos = Math.Max(Vector2.Dot(bisector, nNext), MiterCosMin);
                    offset = bisector * (distance / cos);
                }
                else
                {
                    offset = nNext * distance;
                }
            }
            else if (offDistance)
            {
                // The vertex slides along the incoming hard edge.
                offset = SlideAlong(p[i] - p[previous], nNext, distance);
            }
            else if (mitered)
            {
                // The vertex slides along the outgoing hard edge.
                offset = SlideAlong(p[next] - p[i], nPrev, distance);
            }
            else
            {
                offset = Vector2.Zero;
            }

            shifted[i] = p[i] + offset;
        }

        return shifted;
    }

    /// <summary>
    /// The displacement along <paramref name="hardEdge"/> that moves a point
    /// <paramref name="distance"/> along <paramref name="softNormal"/>. Falls back to the
    /// soft normal itself where the hard edge is degenerate or nearly parallel to the
    /// soft edge.
    /// </summary>
    private static Vector2 SlideAlong(Vector2 hardEdge, Vector2 softNormal, float distance)
    {
        float length = hardEdge.Length;
        if (length < 1e-6f)
        {
            return softNormal * distance;
        }

        Vector2 along = hardEdge / length;
        float cos = Vector2.Dot(along, softNormal);
        // A near-perpendicular hard edge would need an almost unlimited slide, so the plain normal
        // offset is used instead.
        if (Math.Abs(cos) < 0.2f)
        {
            return softNormal * distance;
        }

        // Dividing by the cosine projects the slide so that its component along the soft normal
        // equals the distance.
        return along * (distance / cos);
    }

    private static Vector2 OutwardNormal(Vector2 edge, float sign)
    {
        // The edge is rotated by -90 degrees and then flipped by the winding sign.
        Vector2 n = new Vector2(edge.Y, -edge.X) * sign;
        float length = n.Length;
        return length < 1e-6f ? Vector2.Zero : n / length;
    }
}
