/*
 * Evaluates a 2D vector spline at a given time. Evaluate clamps the time to the outermost
 * keyframes, picks the keyframes on either side of it and turns the time into a 0..1 fraction of
 * that segment. EvaluateSegment then builds a cubic Bézier whose two inner control points lie
 * along the line between the segment's end values, placed by factors from SideInterpolationVector.
 */
using System;
using OpenTK.Mathematics;
using TorveRia.Common.Interfaces;

namespace TorveRia.Common.PropertyValues;

/// <summary>
/// 2D cubic spline over time.
/// </summary>
public sealed class KeyFrameVector2dSpline : KeyFrameSplineBase<KeyFrameVector2d, Vector2d>
{
    public override Vector2d Evaluate(TimeSpan time)
    {
        int n = KeyFrames.Count;

        // 0 empty or 1 keyframes
        if (n == 0)
            return Vector2d.Zero;
        if (n == 1)
            return KeyFrames[0].Value;

        // find bounds & surrounding keyframes
        int timeMinIdx = 0;
        int timeMaxIdx = 0;
        int leftIdx = -1;
        int rightIdx = -1;

        // One scan over the keyframes finds the earliest and latest times and the nearest keys on
        // each side of `time`, so the list does not have to be sorted.
        for (int i = 0; i < n; i++)
        {
            TimeSpan t = KeyFrames[i].Time;

            if (t < KeyFrames[timeMinIdx].Time)
                timeMinIdx = i;
            if (t > KeyFrames[timeMaxIdx].Time)
                timeMaxIdx = i;

            // The strict comparisons mean that among keys with equal times, the one with the
            // lowest index wins, both here and for rightIdx.
            if (t <= time && (leftIdx < 0 || t > KeyFrames[leftIdx].Time))
                leftIdx = i;

            if (t >= time && (rightIdx < 0 || t < KeyFrames[rightIdx].Time))
                rightIdx = i;
        }

        // clamp outside
        if (time <= KeyFrames[timeMinIdx].Time)
            return KeyFrames[timeMinIdx].Value;
        if (time >= KeyFrames[timeMaxIdx].Time)
            return KeyFrames[timeMaxIdx].Value;

        // fallback
        if (leftIdx < 0 || rightIdx < 0)
            return KeyFrames[timeMaxIdx].Value;

        KeyFrameVector2d left = KeyFrames[leftIdx];
        KeyFrameVector2d right = KeyFrames[rightIdx];

        // If a key sits exactly at `time`, leftIdx and rightIdx both point to it, so the segment
        // length is 0 and that key's value is returned.
        double segmentTicks = (right.Time - left.Time).Ticks;
        if (segmentTicks <= 0d)
            return right.Value;

        // For example, keys at 1s and 3s evaluated at 2s give t2 = 2e7 / 2e7 ticks = 0.5.
        double t2 = (time - left.Time).Ticks / segmentTicks;
        return EvaluateSegment(left, right, t2);
    }

    /// <summary>
    /// Method <c>EvaluateSegment</c> computes XY by cubic Bézier in 2D space.
    /// </summary>
    public static Vector2d EvaluateSegment(KeyFrameVector2d left, KeyFrameVector2d right, double t)
    {
        Vector2d v0 = left.Value;
        Vector2d v1 = right.Value;

        // A hold on either side keeps v0 for the whole segment and switches to v1 only when t
        // reaches 1.
        if (SideInterpolationVector.IsHold(left.OutInterpolation, right.InInterpolation))
            return t < 1d ? v0 : v1;

        Vector2d dv = v1 - v0;
        // Both control points lie on the chord from v0 to v1, so each factor only changes how far
        // along that line the curve is pulled.
        Vector2d p1 = v0 + dv * SideInterpolationVector.OutFactor(left.OutInterpolation, left.OutHandle);
        Vector2d p2 = v1 + dv * SideInterpolationVector.InFactor(right.InInterpolation, right.InHandle);

        return CubicBezier(v0, p1, p2, v1, t);
    }

    /// <summary>
    /// Cubic Bézier in Bernstein form; t = 0 gives p0 and t = 1 gives p3.
    /// </summary>
    private static Vector2d CubicBezier(
        Vector2d p0, Vector2d p1, Vector2d p2, Vector2d p3, double t)
    {
        var u = 1d - t;
        var tt = t * t;
        var uu = u * u;
        return uu * u * p0
             + 3d * (uu * t) * p1
             + 3d * (u * tt) * p2
             + tt * t * p3;
    }
}
