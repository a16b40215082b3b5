using System;

namespace TorveRia.Common.Graphics;

/// <summary>
/// Inputs that drive the procedural atmosphere — the world sun and moon directions plus the
/// moon's appearance. Posing one of these and pointing the camera along a view direction
/// determines the sky's look.
///
/// Directions point FROM the surface TOWARD the body.
/// </summary>
public readonly record struct ProceduralSkyParams(
    double SunX,
    double SunY,
    double SunZ,
    double SunElevationDegrees,
    bool MoonVisible,
    double MoonX,
    double MoonY,
    double MoonZ,
    double MoonIllumination,
    double Gradient = 3.0,
    double MoonBrightness = 1.0,
    double MoonPhaseDegrees = double.NaN)
{
    /// <summary>
    /// The fields that change the rendered sky, in fixed-point precision coarse enough that
    /// small direction jitter keeps one key. Phase is in half degrees; a non-finite phase maps to -1.
    /// </summary>
    public (int SunElevX4, int SunXs, int SunYs, int SunZs, bool MoonVis, int MoonXs, int MoonYs,
        (int MoonZs, int MoonIllum, int GradientS, int BrightnessS, int PhaseH)) Key =>
        ((int)Math.Round(SunElevationDegrees * 4.0),
            (int)Math.Round(SunX * 120.0), (int)Math.Round(SunY * 120.0), (int)Math.Round(SunZ * 120.0),
            MoonVisible,
            (int)Math.Round(MoonX * 120.0), (int)Math.Round(MoonY * 120.0),
            ((int)Math.Round(MoonZ * 120.0), (int)Math.Round(MoonIllumination * 20.0),
             (int)Math.Round(Gradient * 20.0), (int)Math.Round(MoonBrightness * 50.0),
             double.IsFinite(MoonPhaseDegrees) ? (int)Math.Round(MoonPhaseDegrees * 2.0) : -1));
}
