using NorraNia.Patch;
using OpenTK.Mathematics;

namespace TorveRia.Mcp.Rules;

/// <summary>
/// Pure geometry for the 3D house layout: corner boxes, unions, per-axis
/// position resolution and the layout view projection. Kept free of the
/// engine UI so every rule is unit-testable.
/// </summary>
public static class SceneGeometryRules
{
    /// <summary>Side of the square viewport used for layout projections.</summary>
    public const int LayoutViewport = 1000;

    /// <summary>World AABB of the local-space box (8 corners through the world matrix).</summary>
    public static bool TryWorldBox(Vector3d localMin, Vector3d localMax, Matrix4d world,
        out Vector3d min, out Vector3d max)
    {
        // The min and max seeds guarantee that the first transformed corner replaces both.
        min = new Vector3d(double.MaxValue);
        max = new Vector3d(double.MinValue);
        if (!IsFinite(localMin) || !IsFinite(localMax))
            return Fail(out min, out max);
        if (localMin.X > localMax.X || localMin.Y > localMax.Y || localMin.Z > localMax.Z)
            return Fail(out min, out max);
        // A box that is a single point has no extent and is rejected. A flat box with one axis of
        // zero thickness is still accepted.
        if ((localMax - localMin).LengthSquared <= 0)
            return Fail(out min, out max);

        // Bits 0, 1 and 2 of i pick min or max on X, Y and Z, so the loop visits all 8 corners.
        // For example, i = 5 gives (max.X, min.Y, max.Z).
        for (var i = 0; i < 8; i++)
        {
            var corner = new Vector3d(
                (i & 1) == 0 ? localMin.X : localMax.X,
                (i & 2) == 0 ? localMin.Y : localMax.Y,
                (i & 4) == 0 ? localMin.Z : localMax.Z);
            var p = Vector3d.TransformPosition(corner, world);
            min = Vector3d.ComponentMin(min, p);
            max = Vector3d.ComponentMax(max, p);
        }

        // A transform can produce infinities or NaN, for example in the w divide. In that case the
        // out values are set to zero and the call returns false.
        return IsFinite(min) && IsFinite(max) || Fail(out min, out max);
    }

    /// <summary>Adds a box to a running union box.</summary>
    public static void Union(ref bool any, ref Vector3d min, ref Vector3d max, Vector3d boxMin, Vector3d boxMax)
    {
        // The first box seeds the union. Seeding from zero would instead drag the union toward the
        // origin.
        if (!any)
        {
            min = boxMin;
            max = boxMax;
            any = true;
            return;
        }

        min = Vector3d.ComponentMin(min, boxMin);
        max = Vector3d.ComponentMax(max, boxMax);
    }

    /// <summary>
    /// Each axis is optional: absolute, relative, or unchanged. Both for one
    /// axis is a caller error.
    /// </summary>
    public static double? ResolveAxis(double current, double? absolute, double? offset, string axis)
    {
        // Null means the axis is left unchanged, and the caller keeps the current value.
        if (absolute is not null && offset is not null)
            throw new Permissions.McpToolException($"position_m.{axis} and offset_m.{axis} cannot be combined: pass one of them");
        if (absolute is not null)
            return double.IsFinite(absolute.Value)
                ? absolute.Value
                : throw new Permissions.McpToolException($"position_m.{axis} must be a finite number");
        if (offset is not null)
            return double.IsFinite(offset.Value)
                ? current + offset.Value
                : throw new Permissions.McpToolException($"offset_m.{axis} must be a finite number");
        return null;
    }

    /// <summary>
    /// View*Projection with a square aspect; the up vector is replaced when it
    /// is (almost) parallel to the viewing direction.
    /// </summary>
    public static Matrix4d LayoutViewProjection(Vector3d eye, Vector3d target, Vector3d up, double fovY)
    {
        var distance = (target - eye).Length;
        // The negated comparison also rejects NaN.
        if (!(distance > 1e-6) || !double.IsFinite(distance))
            throw new Permissions.McpToolException(
                "The 3D camera has no direction (eye and target coincide): set it with scene_camera_set first.");
        // An out-of-range or NaN field of view is replaced by 40° instead of throwing.
        if (!(fovY > 0.001) || !(fovY < Math.PI - 0.001))
            fovY = MathHelper.DegreesToRadians(40);

        var forward = (target - eye) / distance;
        // If the up vector has zero length, UnitZ is tested in its place. The fallback up uses
        // UnitX when forward is itself close to Y.
        if (Math.Abs(Vector3d.Dot(forward, up.LengthSquared > 0 ? up.Normalized() : Vector3d.UnitZ)) > 0.999)
            up = Math.Abs(forward.Y) < 0.999 ? Vector3d.UnitY : Vector3d.UnitX;

        var view = Matrix4d.LookAt(eye, target, up);
        // Near and far scale with the distance, from 1/10 000 up to 10 000 times, with floors of
        // 0.001 and 1e6.
        var projection = Matrix4d.CreatePerspectiveFieldOfView(fovY, 1.0,
            Math.Max(distance * 0.0001, 0.001), Math.Max(distance * 10000, 1e6));
        return view * projection;
    }

    public static bool IsFinite(Matrix4d m)
        => IsFinite(m.Row0) && IsFinite(m.Row1) && IsFinite(m.Row2) && IsFinite(m.Row3);

    private static bool IsFinite(Vector4d v)
        => double.IsFinite(v.X) && double.IsFinite(v.Y) && double.IsFinite(v.Z) && double.IsFinite(v.W);

    public static bool IsFinite(Vector3d v)
        => double.IsFinite(v.X) && double.IsFinite(v.Y) && double.IsFinite(v.Z);

    private static bool Fail(out Vector3d min, out Vector3d max)
    {
        min = Vector3d.Zero;
        max = Vector3d.Zero;
        return false;
    }
}
