using System;
using TorveRia.Common.Enums;

namespace TorveRia.Triggers.Actions;

/// <summary>Builtin Map Range table math: normalize → dead-zone → curve/steps → invert. Shared by the app-side
/// invoker and the DI-less clone preview.</summary>
public static class MapRangeShaper
{
    /// <summary>Normalizes a value from the input range to 0…1, clamped; a zero-width input range gives 0.</summary>
    /// <param name="value">The numeric value to normalize.</param>
    /// <param name="inMin">The minimum input numeric value for normalization.</param>
    /// <param name="inMax">The maximum input numeric value for normalization.</param>
    /// <returns>The normalized double value between 0.0 and 1.0 based on the specified input range.</returns>
    public static double Normalize(double value, double inMin, double inMax)
    {
        // A reversed input range also works. With inMin 10 and inMax 0, the value 2 gives (2 - 10)
        // / -10 = 0.8.
        var span = inMax - inMin;
        // A zero span would divide by zero, so it yields 0, the low end of the output. Example: 64
        // in 0…127 gives about 0.504.
        var n = span == 0 ? 0 : (value - inMin) / span;
        return Math.Clamp(n, 0.0, 1.0);
    }

    /// <summary>Shapes a normalized value: applies the dead zone, the transfer curve, the steps and the inversion.</summary>
    /// <param name="n">The normalized double input value between 0.0 and 1.0.</param>
    /// <param name="deadzonePercent">The percentage of the normalized range to apply as a dead zone, clamped between 0 and 20.</param>
    /// <param name="curve">The transfer curve to apply for shaping the normalized value.</param>
    /// <param name="steps">The number of discrete steps for quantizing the shaped value, or less than 2 for no quantization.</param>
    /// <param name="invert">Whether to invert the shaped normalized value.</param>
    /// <returns>The shaped normalized double value between 0.0 and 1.0 after applying deadzone, curve, steps, and inversion.</returns>
    public static double ShapeNorm(double n, double deadzonePercent, TransferCurve curve, int steps, bool invert)
    {
        // The cap of 20% keeps the divisor 1 - 2·dz at 0.6 or more, so it can never reach zero or
        // go negative.
        var dz = Math.Clamp(deadzonePercent, 0.0, 20.0) / 100.0;
        if (dz > 0)
            n = Math.Clamp((n - dz) / (1.0 - 2 * dz), 0.0, 1.0);
        // Every curve keeps 0 at 0 and 1 at 1, so the dead-zone edges survive the curve.
        n = curve switch
        {
            TransferCurve.Exponential => n * n,
            TransferCurve.Logarithmic => Math.Sqrt(n),
            TransferCurve.SCurve => n * n * (3 - 2 * n),
            _ => n
        };
        // Steps count levels, not intervals. Steps = 5 allows 0, 0.25, 0.5, 0.75 and 1, and n =
        // 0.6 rounds 2.4 to 2, giving 0.5. Math.Round rounds halves to even, so with steps = 3 a
        // value of n = 0.25 lands on 0.
        if (steps >= 2)
            n = Math.Round(n * (steps - 1)) / (steps - 1);
        // Inversion comes after quantizing, so an inverted output still sits on the same step
        // grid.
        return invert ? 1.0 - n : n;
    }

    /// <summary>Maps a value from the input range to the output range, shaped by dead zone, curve, steps and inversion.</summary>
    /// <param name="value">The numeric value to map and shape.</param>
    /// <param name="inMin">The minimum input numeric value for normalization.</param>
    /// <param name="inMax">The maximum input numeric value for normalization.</param>
    /// <param name="outMin">The minimum output numeric value for the shaped result.</param>
    /// <param name="outMax">The maximum output numeric value for the shaped result.</param>
    /// <param name="deadzonePercent">The percentage of the normalized range to apply as a dead zone, clamped between 0 and 20.</param>
    /// <param name="curve">The transfer curve to apply for shaping the normalized value.</param>
    /// <param name="steps">The number of discrete steps for quantizing the shaped value, or less than 2 for no quantization.</param>
    /// <param name="invert">Whether to invert the shaped normalized value.</param>
    /// <returns>The mapped and shaped double value scaled to the output range after normalization, deadzone, curve, steps, and inversion.</returns>
    public static double Map(double value, double inMin, double inMax, double outMin, double outMax,
        double deadzonePercent, TransferCurve curve, int steps, bool invert)
        => outMin + ShapeNorm(Normalize(value, inMin, inMax), deadzonePercent, curve, steps, invert) * (outMax - outMin);
}
