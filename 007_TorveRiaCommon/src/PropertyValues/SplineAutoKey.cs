using OpenTK.Mathematics;

namespace TorveRia.Common.PropertyValues;

/// <summary>
/// Helpers for the auto-key rule: auto-key only stores a value that actually
/// differs from what the spline already yields, so writing an unchanged value
/// does not add keyframes.
/// </summary>
public static class SplineAutoKey
{
    /// <summary>Values below this delta are treated as unchanged.</summary>
    public const double Tolerance = 1e-9;

    /// <summary>
    /// Comparison is absolute, not relative, so a change smaller than 1e-9 on a large value still
    /// counts as unchanged.
    /// </summary>
    public static bool NoChange(double current, double value)
        => System.Math.Abs(current - value) <= Tolerance;

    /// <summary>
    /// The vector overloads report no change only if every component is within tolerance.
    /// </summary>
    public static bool NoChange(Vector2d current, Vector2d value)
        => NoChange(current.X, value.X) && NoChange(current.Y, value.Y);

    public static bool NoChange(Vector3d current, Vector3d value)
        => NoChange(current.X, value.X) && NoChange(current.Y, value.Y) && NoChange(current.Z, value.Z);

    /// <summary>
    /// Float components are widened to double before comparison, so float rounding noise above 1e-9
    /// counts as a change.
    /// </summary>
    public static bool NoChange(Vector4 current, Vector4 value)
        => NoChange(current.X, value.X) && NoChange(current.Y, value.Y)
           && NoChange(current.Z, value.Z) && NoChange(current.W, value.W);

    public static bool NoChange(Vector2 current, Vector2 value)
        => NoChange(current.X, value.X) && NoChange(current.Y, value.Y);

    /// <summary>Exact equality, for discrete values.</summary>
    public static bool NoChangeExact<T>(T current, T value)
        => System.Collections.Generic.EqualityComparer<T>.Default.Equals(current, value);
}
