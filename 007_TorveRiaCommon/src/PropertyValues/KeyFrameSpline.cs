using System;
using System.Linq;
using TorveRia.Common.Interfaces;

namespace TorveRia.Common.PropertyValues;

/// <summary>
/// 1D cubic spline over time.
/// </summary>
public sealed class KeyFrameSpline : KeyFrameSplineBase<KeyFrameDouble, double>
{
    /// <summary>
    /// Scans every keyframe instead of assuming sorted order, so it still brackets the time
    /// correctly if the collection was edited without calling SortByTime.
    /// </summary>
    public override double Evaluate(TimeSpan time)
    {
        int count = KeyFrames.Count;

        // Handle empty or single keyframe cases
        if (count == 0)
            return 0.0;
        if (count == 1)
            return KeyFrames[0].Value;

        // Find min/max values and time bounds
        double minValue = double.PositiveInfinity;
        double maxValue = double.NegativeInfinity;
        int minTimeIndex = 0;
        int maxTimeIndex = 0;
        int prevKeyIndex = -1;
        int nextKeyIndex = -1;

        for (int i = 0; i < count; i++)
        {
            KeyFrameDouble k = KeyFrames[i];

            // Update value range
            if (k.Value < minValue) minValue = k.Value;
            if (k.Value > maxValue) maxValue = k.Value;

            // Update time bounds
            if (k.Time < KeyFrames[minTimeIndex].Time) minTimeIndex = i;
            if (k.Time > KeyFrames[maxTimeIndex].Time) maxTimeIndex = i;

            // Track surrounding keyframes for current time
            if (k.Time <= time)
            {
                // On duplicate times the first keyframe found at that time wins, because the
                // comparison is strict.
                if (prevKeyIndex < 0 || k.Time > KeyFrames[prevKeyIndex].Time)
                    prevKeyIndex = i;
            }

            if (k.Time >= time)
            {
                if (nextKeyIndex < 0 || k.Time < KeyFrames[nextKeyIndex].Time)
                    nextKeyIndex = i;
            }
        }

        // Handle time outside keyframe bounds
        if (time <= KeyFrames[minTimeIndex].Time)
            return KeyFrames[minTimeIndex].Value;

        if (time >= KeyFrames[maxTimeIndex].Time)
            return KeyFrames[maxTimeIndex].Value;

        // Calculate the range of values and the total time span
        double valueRange = Math.Max(maxValue - minValue, 1e-9);
        // Clamped to at least one tick so the handle-scale division below never divides by zero.
        long totalTimespanTicks = Math.Max((KeyFrames[maxTimeIndex].Time - KeyFrames[minTimeIndex].Time).Ticks, 1L);

        // Fallback if we couldn't bracket the current time
        if (prevKeyIndex < 0 || nextKeyIndex < 0)
            return KeyFrames[maxTimeIndex].Value;

        // Get segment between current keyframes
        KeyFrameDouble left = KeyFrames[prevKeyIndex];
        KeyFrameDouble right = KeyFrames[nextKeyIndex];

        long segmentTicks = (right.Time - left.Time).Ticks;
        // Two keyframes at the same time give a zero-length segment; returning the right value
        // avoids dividing by zero.
        if (segmentTicks <= 0L)
            return right.Value;

        // Calculate normalized position within segment
        double t = (double)(time - left.Time).Ticks / segmentTicks;

        double v0 = left.Value;
        double v1 = right.Value;
        double delta = v1 - v0;

        // Handle hold interpolation (step function)
        if (left.OutInterpolation == SideInterpolation.Hold ||
            right.InInterpolation == SideInterpolation.Hold)
        {
            // Inside the segment time is always below right.Time, so a hold returns v0 until the
            // next keyframe is reached.
            return time >= right.Time ? v1 : v0;
        }

        bool leftLinear = left.OutInterpolation == SideInterpolation.Linear;
        bool rightLinear = right.InInterpolation == SideInterpolation.Linear;

        // Handle linear interpolation case
        if (leftLinear && rightLinear)
        {
            return v0 + delta * t;
        }

        // Scale for tangent handles relative to value range and segment length
        double globalHandlePxSec = valueRange * ((double)segmentTicks / totalTimespanTicks);

        // Calculate normalized influence for outgoing tangent
        double outInfluence = Math.Clamp(left.OutHandleTime, 0.0, 1.0);

        // Determine control point for outgoing tangent
        double c1Value = (left.OutInterpolation == SideInterpolation.Ease)
            ? v0
            : v0 + left.OutHandle * globalHandlePxSec;

        // Calculate normalized influence for incoming tangent
        double inInfluence = 1.0 - Math.Clamp(right.InHandleTime, 0.0, 1.0);

        // Determine control point for incoming tangent
        double c2Value = (right.InInterpolation == SideInterpolation.Ease)
            ? v1
            : v1 + right.InHandle * globalHandlePxSec;

        // Set properly aligned control points for curve
        double alignX1, alignY1, alignX2, alignY2;

        // A linear side borrows its control point from the other side, one third of the way along,
        // so a linear-to-Bezier segment leaves its key in a straight line.
        if (leftLinear)
        {
            // For linear outgoing, move to 1/3 of the way
            alignX1 = inInfluence * (1.0 / 3.0);
            alignY1 = v0 + (c2Value - v0) * (1.0 / 3.0);
        }
        else
        {
            // Otherwise use calculated control points
            alignX1 = outInfluence;
            alignY1 = c1Value;
        }

        if (rightLinear)
        {
            // For linear incoming, move 1/3 of the way from end
            alignX2 = 1.0 - (1.0 - outInfluence) * (1.0 / 3.0);
            alignY2 = v1 + (c1Value - v1) * (1.0 / 3.0);
        }
        else
        {
            // Otherwise use calculated control points
            alignX2 = inInfluence;
            alignY2 = c2Value;
        }

        // Solve for result based on time
        double xSolved = SolveBezierForX(t, alignX1, alignX2);
        return CubicBezier(v0, alignY1, alignY2, v1, xSolved);
    }

    /// <summary>
    /// Calculate position along cubic Bezier curve at parameter t
    /// </summary>
    private static double CubicBezier(double p0, double p1, double p2, double p3, double t)
    {
        double u = 1.0 - t;
        double tt = t * t;
        double uu = u * u;

        return uu * u * p0 + 3.0 * uu * t * p1 + 3.0 * u * tt * p2 + tt * t * p3;
    }

    /// <summary>
    /// Calculate derivative of cubic Bezier curve at parameter t
    /// </summary>
    private static double CubicBezierDerivative(double p0, double p1, double p2, double p3, double t)
    {
        double u = 1.0 - t;
        return 3.0 * u * u * (p1 - p0) +
               6.0 * u * t * (p2 - p1) +
               3.0 * t * t * (p3 - p2);
    }

    /// <summary>
    /// Solve for t value given X coordinate in Bezier curve
    /// </summary>
    private static double SolveBezierForX(double targetX, double p1x, double p2x)
    {
        // Clamp target X to valid range
        double tGuess = Math.Clamp(targetX, 0.0, 1.0);

        // First try Newton-Raphson iteration for faster convergence
        for (int iterations = 0; iterations < 12; iterations++)
        {
            // Evaluate curve at current guess
            double xEval = CubicBezier(0.0, p1x, p2x, 1.0, tGuess);
            double dxdt = CubicBezierDerivative(0.0, p1x, p2x, 1.0, tGuess);

            // Calculate error
            double xError = xEval - targetX;

            // Check convergence
            if (Math.Abs(xError) < 1e-7)
                return tGuess;

            // If derivative too small, break and use bisection
            if (Math.Abs(dxdt) < 1e-9)
                break;

            // Newton step
            tGuess -= xError / dxdt;
            // Clamping keeps Newton steps inside the curve's parameter range even when the
            // derivative is small.
            tGuess = Math.Clamp(tGuess, 0.0, 1.0);
        }

        // Fall back to bisection if Newton-Raphson didn't converge
        double low = 0.0;
        double high = 1.0;

        // Bisection has guaranteed convergence for monotonic functions
        for (int iterations = 0; iterations < 24; iterations++)
        {
            double mid = 0.5 * (low + high);
            double xMid = CubicBezier(0.0, p1x, p2x, 1.0, mid);

            if (xMid < targetX)
                low = mid;
            else
                high = mid;
        }

        return 0.5 * (low + high);
    }
}
