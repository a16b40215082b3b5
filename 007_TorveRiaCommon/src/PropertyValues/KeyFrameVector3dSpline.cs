/*
 * Evaluates a 3D vector spline at a given time. Unlike the 2D version, it treats the first and
 * last list entries as the time bounds and walks adjacent pairs. It therefore expects KeyFrames to
 * be in ascending time order, which Add and LoadFromXml ensure through SortByTime.
 */
using System;
using OpenTK.Mathematics;
using TorveRia.Common.Interfaces;

namespace TorveRia.Common.PropertyValues;

/// <summary>
/// 3D cubic spline over time.
/// </summary>
public sealed class KeyFrameVector3dSpline : KeyFrameSplineBase<KeyFrameVector3d, Vector3d>
{
    public override Vector3d Evaluate(TimeSpan time)
    {
        int n = KeyFrames.Count;
        if (n == 0)
            return Vector3d.Zero;
        if (n == 1)
            return KeyFrames[0].Value;

        // Clamp before first/after last
        if (time <= KeyFrames[0].Time)
            return KeyFrames[0].Value;
        // Past this check, `time` lies strictly between the first and last keyframe times.
        if (time >= KeyFrames[^1].Time)
            return KeyFrames[^1].Value;

        // Find segment
        for (int i = 0; i < n - 1; i++)
        {
            KeyFrameVector3d left = KeyFrames[i];
            KeyFrameVector3d right = KeyFrames[i + 1];

            // The first adjacent pair whose times enclose `time`, endpoints included, is used. A
            // key exactly at `time` ends the earlier pair, which gives t = 1.
            if (time < left.Time || time > right.Time)
                continue;

            double totalTicks = (right.Time - left.Time).Ticks;
            double t = (time - left.Time).Ticks / totalTicks;

            var v0 = left.Value;
            var v1 = right.Value;

            // Under a hold, the value stays at v0 until `time` reaches right.Time.
            if (SideInterpolationVector.IsHold(left.OutInterpolation, right.InInterpolation))
                return time < right.Time ? v0 : v1;

            var delta = v1 - v0;
            var c1 = v0 + delta * SideInterpolationVector.OutFactor(left.OutInterpolation, left.OutHandle);
            var c2 = v1 + delta * SideInterpolationVector.InFactor(right.InInterpolation, right.InHandle);

            return CubicBezier(v0, c1, c2, v1, t);
        }

        return KeyFrames[^1].Value;
    }

    private static Vector3d CubicBezier(
        Vector3d p0, Vector3d p1, Vector3d p2, Vector3d p3, double t)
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
