/*
 * Decides whether a light source applies to a grid cell by distance. Uses holds when the source's
 * own sphere is far enough from the cell and its parent's is not, so a node and its leaves never
 * apply to the same cell.
 */
using OpenTK.Mathematics;

namespace TorveRia.Common.Interfaces.Graphics;

public struct FixtureLightWindow
{
    public bool Active;
    public bool HasBox;
    public Vector3 Center;
    public float Radius;
    public Vector3 ParentCenter;
    public float ParentRadius;
    public Vector3 BoxMin;
    public Vector3 BoxMax;

    /// <summary>
    /// Squared distance from p to the box; it is zero inside.
    /// </summary>
    public static float BoxDistanceSquared(Vector3 boxMin, Vector3 boxMax, Vector3 p)
    {
        float dx = MathF.Max(MathF.Max(boxMin.X - p.X, 0f), p.X - boxMax.X);
        float dy = MathF.Max(MathF.Max(boxMin.Y - p.Y, 0f), p.Y - boxMax.Y);
        float dz = MathF.Max(MathF.Max(boxMin.Z - p.Z, 0f), p.Z - boxMax.Z);
        return dx * dx + dy * dy + dz * dz;
    }

    /// <summary>
    /// An infinite or NaN radius never accepts, and a non-positive radius always does. For example,
    /// radius 1 with invEpsilon 5 needs a distance of 5.
    /// </summary>
    public static bool Accepts(Vector3 center, float radius, Vector3 boxMin, Vector3 boxMax, float invEpsilon)
    {
        if (!(radius < float.PositiveInfinity)) return false;
        if (radius <= 0f) return true;
        float need = radius * invEpsilon;
        return BoxDistanceSquared(boxMin, boxMax, center) >= need * need;
    }

    public static bool Uses(in FixtureLightWindow w, Vector3 cellMin, Vector3 cellMax, float invEpsilon)
    {
        // Inactive windows apply to every cell.
        if (!w.Active) return true;
        return Accepts(w.Center, w.Radius, cellMin, cellMax, invEpsilon)
            && !Accepts(w.ParentCenter, w.ParentRadius, cellMin, cellMax, invEpsilon);
    }
}
