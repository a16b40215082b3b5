/*
 * Meters scene brightness from a half-float RGBA readback and eases an exposure value toward the
 * EV that maps its log-average onto 18% gray. TryMeasure yields the log-average, TargetEv converts
 * it to a clamped EV, and Update smooths that EV over frames. A volatile static carries one
 * viewport multiplier shared across instances and threads.
 */
using System;
using System.Runtime.CompilerServices;
using System.Threading;

namespace TorveRia.Common.Graphics;

public sealed class AutoExposure
{
    public const int MeterSide = 64;
    public const int MeterComponents = MeterSide * MeterSide * 4;
    public const float TargetKey = 0.18f;
    public const double AdaptSeconds = 0.6;
    public const float MinLuminance = 1e-4f;

    static float _lastViewportMultiplier = 1f;

    public static float LastViewportMultiplier
    {
        get => Volatile.Read(in _lastViewportMultiplier);
        // Non-finite or non-positive values are stored as 1.
        set => Volatile.Write(ref _lastViewportMultiplier, float.IsFinite(value) && value > 0f ? value : 1f);
    }

    double _ev;
    bool _has;

    public double CurrentEv => _has ? _ev : 0.0;
    public bool HasValue => _has;

    public void Restore(bool has, double ev) { _has = has; _ev = has ? ev : 0.0; }
    public void Reset() { _has = false; _ev = 0.0; }

    /// <summary>
    /// Exponential smoothing with time constant AdaptSeconds. The first sample, a non-positive step
    /// or a step over 2 s snaps straight to the target. For example, dt 0.6 gives alpha ≈ 0.632, so
    /// EV moves from 0 to about 1.26 toward 2.
    /// </summary>
    public double Update(double targetEv, double dtSeconds)
    {
        if (double.IsNaN(targetEv) || double.IsInfinity(targetEv)) return CurrentEv;
        if (!_has || dtSeconds <= 0.0 || dtSeconds > 2.0)
        {
            _ev = targetEv;
            _has = true;
            return _ev;
        }
        var alpha = 1.0 - Math.Exp(-dtSeconds / AdaptSeconds);
        _ev += (targetEv - _ev) * alpha;
        return _ev;
    }

    /// <summary>EV = log2(key / average luminance) — the exposure that lands the
    /// log-average on the key (18% gray). Clamped to ±limit.</summary>
    public static double TargetEv(double logAverageLuminance, double limitEv)
    {
        // Also rejects NaN. For example, log-average 0.045 gives log2(4) = 2 EV.
        if (!(logAverageLuminance > 0.0)) return 0.0;
        limitEv = Math.Max(0.0, limitEv);
        return Math.Clamp(Math.Log(TargetKey / logAverageLuminance, 2.0), -limitEv, limitEv);
    }

    /// <summary>
    /// Log-average of working-space luminance over one readback of the capture
    /// target. Pixels whose alpha is near 1 are treated as emissive and their
    /// luminance is scaled by the emissive gain.
    /// </summary>
    public static bool TryMeasure(ReadOnlySpan<ushort> halfRgba, float emissiveGain, out double logAverage)
    {
        logAverage = 0.0;
        if (halfRgba.Length < 4) return false;
        var pixels = halfRgba.Length / 4;
        var sum = 0.0;
        var counted = 0;
        // Emissive weight ramps smoothly from alpha 0.86 to 0.94; a trailing partial pixel is
        // ignored.
        var threshold = 0.9f;
        for (var i = 0; i < pixels; i++)
        {
            var k = i * 4;
            var r = SrgbToLinearExt(HalfToFloat(halfRgba[k]));
            var g = SrgbToLinearExt(HalfToFloat(halfRgba[k + 1]));
            var b = SrgbToLinearExt(HalfToFloat(halfRgba[k + 2]));
            var a = HalfToFloat(halfRgba[k + 3]);
            var luminance = 0.2126f * r + 0.7152f * g + 0.0722f * b;
            var weight = SmoothStep(threshold - 0.04f, threshold + 0.04f, a);
            luminance *= 1.0f + (emissiveGain - 1.0f) * weight;
            if (!float.IsNaN(luminance) && !float.IsInfinity(luminance))
            {
                // Flooring at MinLuminance keeps black pixels from driving the log toward negative
                // infinity; the result is a geometric mean.
                sum += Math.Log(Math.Max(luminance, MinLuminance));
                counted++;
            }
        }
        if (counted == 0) return false;
        logAverage = Math.Exp(sum / counted);
        return true;
    }

    public static float SrgbToLinearExt(float c)
    {
        // Zero, negative and NaN map to 0; values above 1 still follow the curve instead of being
        // clamped.
        if (!(c > 0f)) return 0f;
        if (c < 0.04045f) return c / 12.92f;
        return (float)Math.Pow((c + 0.055) / 1.055, 2.4);
    }

    public static float HalfToFloat(ushort bits) => (float)BitConverter.UInt16BitsToHalf(bits);

    /// <summary>Half-float encoder for the composite target readback.</summary>
    public static ushort FloatToHalf(float value) => BitConverter.HalfToUInt16Bits((Half)value);

    static float SmoothStep(float e0, float e1, float x)
    {
        var t = Math.Clamp((x - e0) / (e1 - e0), 0f, 1f);
        return t * t * (3f - 2f * t);
    }
}
