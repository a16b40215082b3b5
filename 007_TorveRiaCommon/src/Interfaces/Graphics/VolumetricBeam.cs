using System.Drawing;
using OpenTK.Mathematics;

namespace TorveRia.Common.Interfaces.Graphics;

/// <summary>
/// The shared fixture-beam volumetric settings: how strongly a beam scatters in the air, the
/// particle density for a dataset's percent, and the per-beam quality the shaders scale their
/// sample counts with.
/// </summary>
/// <param name="Strength">How bright the beam's own scatter is, 0…1. 0 turns the
/// contribution off.</param>
/// <param name="Density">How much of the air the beam scatters per world unit. 0 turns the
/// contribution off.</param>
/// <param name="Anisotropy">Per-beam Henyey-Greenstein forward-scatter bias
/// (g in -0.9…0.9).</param>
/// <param name="MaxLength">Per-beam distance clamp in world units; 0 = the scene's
/// default.</param>
/// <param name="Quality">Per-beam volumetric quality factor, 0…1 — scales that beam's
/// per-ray sample count and its cell share; a non-finite value reads as full quality.</param>
public readonly record struct VolumetricBeam(float Strength, float Density, float Anisotropy, float MaxLength = 0f, float Quality = 1f)
{
    /// <summary>
    /// The quality factor in 0…1; a NaN or infinite value reads as full quality.
    /// </summary>
    public float ClampedQuality => float.IsFinite(Quality) ? Math.Clamp(Quality, 0f, 1f) : 1f;

    /// <summary>
    /// Bounds for CellShareFor: the share at quality 0, and the smallest share kept before it snaps
    /// to 0.
    /// </summary>
    public const float MaxCellShare = 0.25f;
    public const float MinCellShare = 0.005f;
    /// <summary>
    /// Step count for voxel marching, not scaled by quality here.
    /// </summary>
    public const int VoxelSteps = 16;
    /// <summary>
    /// The visibility at 0 % in DensityForPercent; ThickVisibilityMeters is the 100 % end.
    /// </summary>
    public const double ThinVisibilityMeters = 10000d;

    /// <summary>
    /// Scales a base sample count by a quality factor: <c>1 + (baseSamples - 1) * q</c>
    /// rounded, clamped to [1, <c>baseSamples</c>]. Base counts at or below 1 come back as
    /// max(base, 1), and a non-finite quality reads as full count.
    /// </summary>
    public static int SamplesFor(int baseSamples, float quality)
    {
        // Keeps the result at least 1 so a zero or negative base still yields one sample.
        if (baseSamples <= 1) return Math.Max(baseSamples, 1);
        float q = float.IsFinite(quality) ? Math.Clamp(quality, 0f, 1f) : 1f;
        // The + 0.5 before truncation rounds to nearest; example: base 16 at q 0.5 gives 1 + 7.5 +
        // 0.5 = 9.
        return Math.Clamp((int)(1f + (baseSamples - 1) * q + 0.5f), 1, baseSamples);
    }

    /// <summary>
    /// The cell share shed at a quality: <see cref="MaxCellShare"/> × (1 − q). A share under
    /// <see cref="MinCellShare"/> (full quality included) is 0; a non-finite quality is full
    /// quality.
    /// </summary>
    public static float CellShareFor(float quality)
    {
        float q = float.IsFinite(quality) ? Math.Clamp(quality, 0f, 1f) : 1f;
        float share = MaxCellShare * (1f - q);
        // Example: q 0.99 gives 0.0025, under the minimum, so 0; q 0.5 gives 0.125.
        return share < MinCellShare ? 0f : share;
    }
    /// <summary>
    /// The visibility at 100 % in DensityForPercent.
    /// </summary>
    public const double ThickVisibilityMeters = 5d;

    /// <summary>The distance clamp explicitly asked for, in world units — 0 when the value is
    /// non-positive or non-finite (the scene's default then applies).</summary>
    public float ClampedMaxLength => float.IsFinite(MaxLength) && MaxLength > 0f ? MaxLength : 0f;

    /// <summary>The value for "no volumetric light", each field 0.</summary>
    public static VolumetricBeam Off => default;

    /// <summary>True when the record produces any contribution at all — finite, positive
    /// strength and density. ClampedMaxLength == 0 is NOT "off".</summary>
    public bool Active => Strength > 0f && float.IsFinite(Strength)
                                        && Density > 0f && float.IsFinite(Density);

    /// <summary>
    /// Anisotropy (the Henyey-Greenstein g) clamped to the phase function's safe range;
    /// NaN and non-finite values read as 0 (isotropic).
    /// </summary>
    public float ClampedAnisotropy => float.IsFinite(Anisotropy) ? Math.Clamp(Anisotropy, -0.9f, 0.9f) : 0f;

    /// <summary>
    /// Particle density for a dataset's percent: 100 % → ~5 m visibility, 0 % → ~10 km, on a
    /// log scale in between. <paramref name="unitsPerMeter"/> converts to the scene's world
    /// units. 0 for a non-finite percent or a non-positive scale.
    /// </summary>
    public static float DensityForPercent(double percent, double unitsPerMeter)
    {
        if (!double.IsFinite(percent) || !(unitsPerMeter > 0d)) return 0f;
        double p = Math.Clamp(percent, 0d, 100d) / 100d;
        // 10 km × (5 m / 10 km)^p in metres; ln 20 is the optical depth where exp(-k d) leaves 5 %.
        double visibilityM = ThinVisibilityMeters * Math.Pow(ThickVisibilityMeters / ThinVisibilityMeters, p);
        // Example: at 50 % visibility is 10000 × 0.0005^0.5 ≈ 224 m, so density ≈ 3.0 / 224 ≈
        // 0.0134 per meter at one unit per meter.
        return (float)(Math.Log(20d) / (visibilityM * unitsPerMeter));
    }
}
