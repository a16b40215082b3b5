using OpenTK.Mathematics;

namespace TorveRia.Common.Interfaces.Graphics;

/// <summary>
/// The scene's single fog/haze volume. World space is Z-up and the volume follows the
/// camera: distances are measured from <see cref="CameraPosition"/>. The haze along each
/// pixel's view ray is the closed-form integral of
/// <c>amount' = Density * exp(-HeightFalloff * (z - BaseHeight)) * (1 - amount)</c>, so
/// thickness falls off exponentially above <see cref="BaseHeight"/>, and the accumulated
/// amount never goes past <see cref="MaxAmount"/>.
///
/// The beam bloom rides the same medium: a fixture's beam is dimmed by the fraction the haze
/// removes and lifted by the in-scattering along its reach (<see cref="BeamGain"/>).
/// </summary>
public readonly struct SceneFogSettings
{
    /// <summary>Whether the fog volume is switched on.</summary>
    public bool Enabled { get; init; }

    /// <summary>Haze colour, linear RGB (components clamped to 0…1 on upload).</summary>
    public Vector3 Color { get; init; }

    /// <summary>Extinction density at <see cref="BaseHeight"/>.</summary>
    public float Density { get; init; }

    /// <summary>Exponent of the density's fall-off with height.</summary>
    public float HeightFalloff { get; init; }

    /// <summary>Height (z) at which the haze has its base-plane <see cref="Density"/>.</summary>
    public float BaseHeight { get; init; }

    /// <summary>Distance from the camera before the haze starts to accumulate.</summary>
    public float StartDistance { get; init; }

    /// <summary>Henyey-Greenstein forward-scatter bias g, clamped to -0.9…0.9.</summary>
    public float Anisotropy { get; init; }

    /// <summary>True when the scene's lights in-scatter into the haze.</summary>
    public bool SceneLit { get; init; }

    /// <summary>The camera position the haze is accumulated from.</summary>
    public Vector3 CameraPosition { get; init; }

    /// <summary>
    /// How transparent the haze stays at its thickest, 0…0.99: the cap on the accumulated
    /// amount is 1 - Transparency. 0 lets a distant hit vanish into the fog entirely.
    /// </summary>
    public float Transparency { get; init; }

    /// <summary>The cap <see cref="Transparency"/> asks for, clamped to the safe range.</summary>
    public float MaxAmount => 1f - Math.Clamp(Finite(Transparency), 0f, 0.99f);

    /// <summary>True when the settings produce any fog at all — switched on with a finite, positive density.</summary>
    public bool HazeActive => Enabled && Density > 0f && float.IsFinite(Density);

    /// <summary>
    /// Shader constants for the scene-geometry composite: colorDensity = haze colour (rgb,
    /// 0–1 components) and the density; cameraFalloff = the camera position (xyz) and the
    /// height-falloff exponent (w); heightStart = the base height, the start distance, the cap
    /// <see cref="MaxAmount"/> and 1 when active; scatter = the clamped anisotropy and the lit
    /// mode. All zero when the haze is inactive.
    /// </summary>
    public void ToFrameRecord(out Vector4 colorDensity, out Vector4 cameraFalloff, out Vector4 heightStart, out Vector4 scatter)
    {
        // Every vector below is zero when this is false, so a shader can test heightStart.w (1
        // only when active) instead of a separate flag.
        bool active = HazeActive;
        colorDensity = active ? new Vector4(Clamp01(Color.X), Clamp01(Color.Y), Clamp01(Color.Z), Density) : Vector4.Zero;
        // A non-positive or non-finite falloff is sent as 0, which the integral treats as uniform
        // density with no height grading.
        cameraFalloff = active ? new Vector4(CameraPosition, HeightFalloff > 0f && float.IsFinite(HeightFalloff) ? HeightFalloff : 0f) : Vector4.Zero;
        heightStart = active
            ? new Vector4(Finite(BaseHeight), Math.Max(Finite(StartDistance), 0f), MaxAmount, 1f)
            : Vector4.Zero;
        // y = the lit haze's contribution mode: 0 (atmosphere) or 1 (the scene's lights
        // in-scatter into the haze).
        scatter = active
            ? new Vector4(Math.Clamp(Finite(Anisotropy), -0.9f, 0.9f), SceneLit ? 1f : 0f, 0f, 0f)
            : Vector4.Zero;
    }

    /// <summary>
    /// CPU mirror of the shader's accumulation for one point: the fraction [0, cap] the haze
    /// contributes along the camera ray to <paramref name="point"/> — the same
    /// height-exponential density and closed-form integral the ray loop evaluates.
    /// </summary>
    public float AmountAt(Vector3 point)
    {
        // The negated comparison also returns 0 for a NaN density, which a plain Density <= 0 test
        // would let through.
        if (!Enabled || !(Density > 0f)) return 0f;
        // The same camera-relative frame the GPU accumulates in: the closed-form integral of
        // the haze density along the view ray from CameraPosition over
        // d = max(0, distance - StartDistance) — the start pushes off the camera, clamped so it
        // can never swallow the point — of amount' = Density * exp(-k (h - BaseHeight)) * (1 - amount),
        // with k = HeightFalloff (the exponential thickens below BaseHeight) and h the height along
        // the ray at the integration start (CameraPosition.z + dirZ * start): the starting
        // density times (1 - exp(-k dz d)) / (k dz), with (k dz) -> 0 degenerating to
        // Density * d * (1 - 0.5 k dz d).
        Vector3 toPoint = point - CameraPosition;
        float distance = toPoint.Length;
        float start = Math.Max(StartDistance, 0f);
        float d = distance - start;             // camera-relative distance traversed
        // The start distance is measured along the ray, so a point closer than StartDistance gets
        // no haze; distance 0 also guards the division for dirZ below.
        if (d <= 0f || distance <= 0f) return 0f; // nothing to the point: the ray never enters the haze
        float dirZ = toPoint.Z / distance;               // camera->point component straight up
        float k = HeightFalloff > 0f ? HeightFalloff : 0f;
        float h = CameraPosition.Z + dirZ * start;       // height where the integration starts
        // The exponent is clamped to ±80 so a camera far below or above BaseHeight cannot overflow
        // exp to infinity or flush it to zero.
        float densityAtStart = Density * MathF.Exp(Math.Clamp(-k * (h - BaseHeight), -80f, 80f));
        float kd = k * dirZ * d;                         // exponent traversed over the distance
        // Below |kd| = 1e-4 the quotient (1 - e^-kd)/kd would lose precision to cancellation, so
        // its first-order series 1 - kd/2 is used; kd = 0 (level view or no falloff) gives exactly
        // 1.
        float series = MathF.Abs(kd) > 1e-4f ? (1f - MathF.Exp(Math.Clamp(-kd, -80f, 80f))) / kd : 1f - 0.5f * kd;
        float opticalDepth = Math.Max(densityAtStart * d * series, 0f);
        // Example: optical depth 2 gives 1 - e^-2 ≈ 0.865, then capped; with Transparency 0.2 the
        // result is at most 0.8.
        return Math.Min(1f - MathF.Exp(-opticalDepth), MaxAmount);
    }

    /// <summary>
    /// CPU mirror of the haze along a camera ray that never reaches scene geometry. A level or
    /// descending view integrates the full ray to <see cref="MaxAmount"/>; a climbing view only
    /// gathers the optical depth rho / (HeightFalloff·dirZ), rho being the density where the
    /// integration starts, so the result is <c>min(1 - exp(-rho / climb), MaxAmount)</c>.
    /// </summary>
    public float AmountToInfinity(Vector3 direction)
    {
        if (!Enabled || Density <= 0f || !float.IsFinite(Density)) return 0f;
        float length = direction.Length;
        if (length <= 0f || !float.IsFinite(length)) return 0f;
        float dirZ = direction.Z / length;
        // k = HeightFalloff * dirZ is the view's climb rate; a level (or descending) view
        // integrates the full ray to MaxAmount, a climbing view only the optical depth rho/k,
        // rho = Density * exp(-HeightFalloff (h − BaseHeight)).
        float k = HeightFalloff > 0f && float.IsFinite(HeightFalloff) ? HeightFalloff : 0f;
        float climb = k * dirZ;
        // A level or descending ray, or one with no falloff, has unbounded optical depth, so it
        // saturates at the cap rather than dividing by a near-zero climb.
        if (climb <= 1e-9f) return MaxAmount;
        float start = Math.Max(Finite(StartDistance), 0f);
        float h = CameraPosition.Z + dirZ * start;       // height where the integration starts
        float rho = Density * MathF.Exp(Math.Clamp(-k * (h - Finite(BaseHeight)), -80f, 80f));
        // Example: rho 0.1 and climb 0.05 give depth 2, so about 0.865 before the cap.
        return Math.Min(1f - MathF.Exp(-rho / climb), MaxAmount);
    }

    /// <summary>
    /// The share of sunlight that reaches the haze scattering along the camera ray to
    /// <paramref name="point"/>, weighted by that ray's in-scattering: 1 when the haze is off,
    /// never below 1 - <see cref="MaxAmount"/>.
    /// </summary>
    public float SunTransmittance(Vector3 point, Vector3 toSun)
    {
        if (!Enabled || !(Density > 0f) || !float.IsFinite(Density)) return 1f;
        Vector3 toPoint = point - CameraPosition;
        float distance = toPoint.Length;
        float start = Math.Max(Finite(StartDistance), 0f);
        float d = distance - start;
        // Written as !(d > 0) so NaN distances also leave sunlight unattenuated.
        if (!(d > 0f) || !(distance > 0f)) return 1f;
        float dirZ = toPoint.Z / distance;
        float k = HeightFalloff > 0f && float.IsFinite(HeightFalloff) ? HeightFalloff : 0f;
        float densityAtStart = DensityAtStart(dirZ, k);
        float kd = k * dirZ * d;
        float series = MathF.Abs(kd) > 1e-4f ? (1f - MathF.Exp(Math.Clamp(-kd, -80f, 80f))) / kd : 1f - 0.5f * kd;
        return SunTransmittanceAlong(dirZ, densityAtStart, Math.Max(densityAtStart * d * series, 0f), toSun);
    }

    /// <summary>
    /// <see cref="SunTransmittance"/> for a camera ray that never reaches scene geometry.
    /// </summary>
    public float SunTransmittanceToInfinity(Vector3 direction, Vector3 toSun)
    {
        if (!Enabled || !(Density > 0f) || !float.IsFinite(Density)) return 1f;
        float length = direction.Length;
        if (!(length > 0f) || !float.IsFinite(length)) return 1f;
        float dirZ = direction.Z / length;
        float k = HeightFalloff > 0f && float.IsFinite(HeightFalloff) ? HeightFalloff : 0f;
        float densityAtStart = DensityAtStart(dirZ, k);
        float climb = k * dirZ;
        // 1e30 stands for the unbounded depth of a non-climbing ray; the averaging in
        // SunTransmittanceAlong then takes its saturated branch.
        return SunTransmittanceAlong(dirZ, densityAtStart, climb <= 1e-9f ? 1e30f : densityAtStart / climb, toSun);
    }

    /// <summary>The haze density where the integration along a view ray starts.</summary>
    private float DensityAtStart(float dirZ, float k)
    {
        float h = CameraPosition.Z + dirZ * Math.Max(Finite(StartDistance), 0f);
        return Density * MathF.Exp(Math.Clamp(-k * (h - Finite(BaseHeight)), -80f, 80f));
    }

    /// <summary>
    /// Sunlight transmittance averaged over a view ray's in-scattering: each scattering point
    /// sees the sun through the haze above it, rho / (HeightFalloff·sunZ) deep at the start.
    /// </summary>
    private float SunTransmittanceAlong(float viewZ, float rho, float opticalDepth, Vector3 toSun)
    {
        float k = HeightFalloff > 0f && float.IsFinite(HeightFalloff) ? HeightFalloff : 0f;
        // Without height falloff the haze above a point never thins, so the sun depth is undefined
        // and sunlight is left full.
        if (k <= 0f) return 1f;
        float sunLength = toSun.Length;
        if (!(sunLength > 0f) || !float.IsFinite(sunLength)) return 1f;
        float floor = 1f - MaxAmount;
        float sunZ = toSun.Z / sunLength;
        float sunClimb = k * sunZ;
        // A sun on or below the horizon sees infinite haze, so the shared floor 1 - MaxAmount is
        // returned, matching the lowest value allowed below.
        if (sunClimb <= 1e-9f) return floor;           // sun at or below the horizon
        // Capped at 80 so exp(-sunDepth) stays a normal float.
        float sunDepth = Math.Min(rho / sunClimb, 80f); // optical depth toward the sun at the start
        // The sun depth changes along the view ray in proportion to viewZ/sunZ of the view's own
        // depth; ratio is the net rate the lit integrand decays at, 0 when view and sun climb
        // equally.
        float ratio = 1f - viewZ / sunZ;
        float x = ratio * opticalDepth;
        // Near ratio·depth = 0 the closed form divides by a vanishing ratio, so its series
        // expansion is used instead.
        float lit = MathF.Abs(x) < 1e-4f
            ? MathF.Exp(-sunDepth) * opticalDepth * (1f - 0.5f * x)
            : (MathF.Exp(-sunDepth) - MathF.Exp(-Math.Clamp(rho / sunClimb + x, -80f, 80f))) / ratio;
        // The in-scattered weight 1 - e^-depth, with the series for tiny depths to avoid
        // cancellation.
        float scattered = opticalDepth < 1e-3f ? opticalDepth * (1f - 0.5f * opticalDepth) : 1f - MathF.Exp(-opticalDepth);
        // When nothing scatters, the transmittance at the start point stands in for the average;
        // the result never drops below the floor.
        return Math.Clamp(Math.Max(scattered > 1e-9f ? lit / scattered : MathF.Exp(-sunDepth), floor), 0f, 1f);
    }

    /// <summary>
    /// Henyey-Greenstein phase for the clamped <see cref="Anisotropy"/>; a forward peak above 1
    /// fades toward 1 as the optical depth grows (multiple scattering washes it out).
    /// </summary>
    public float Phase(float cosToSun, float opticalDepth)
    {
        float g = Math.Clamp(Finite(Anisotropy), -0.9f, 0.9f);
        // The base is held at least 1e-4 so g = 0.9 looking straight at the sun cannot divide by
        // zero.
        float phase = (1f - g * g) / MathF.Pow(Math.Max(1f + g * g - 2f * g * cosToSun, 1e-4f), 1.5f);
        // Back-scatter peaks below 1 are returned unchanged; only forward peaks fade with depth.
        if (!(phase > 1f)) return phase;
        return 1f + (phase - 1f) * MathF.Exp(-Math.Min(opticalDepth, 80f));
    }

    /// <summary>
    /// The sunlight the haze scatters toward the camera along a ray that never reaches scene
    /// geometry: the phase toward the sun times <see cref="SunTransmittanceToInfinity"/>.
    /// 0 when the haze is off.
    /// </summary>
    public float SunLightToInfinity(Vector3 direction, Vector3 toSun)
    {
        if (!Enabled || !(Density > 0f) || !float.IsFinite(Density)) return 0f;
        float length = direction.Length;
        float sunLength = toSun.Length;
        if (!(length > 0f) || !(sunLength > 0f) || !float.IsFinite(length) || !float.IsFinite(sunLength)) return 0f;
        float dirZ = direction.Z / length;
        float k = HeightFalloff > 0f && float.IsFinite(HeightFalloff) ? HeightFalloff : 0f;
        float climb = k * dirZ;
        float opticalDepth = climb <= 1e-9f ? 1e30f : DensityAtStart(dirZ, k) / climb;
        float cosToSun = Vector3.Dot(direction / length, toSun / sunLength);
        return Phase(cosToSun, opticalDepth) * SunTransmittanceToInfinity(direction, toSun);
    }

    /// <summary>The fog medium's Density as a function of world height — the same exponential the
    /// ray integrates (base-plane Density at BaseHeight, falling off above it). 0 when the volume
    /// is off.</summary>
    public float DensityAt(float z)
    {
        if (!Enabled || Density <= 0f || !float.IsFinite(Density)) return 0f;
        float k = HeightFalloff > 0f && float.IsFinite(HeightFalloff) ? HeightFalloff : 0f;
        return Density * MathF.Exp(Math.Clamp(-k * (z - Finite(BaseHeight)), -80f, 80f));
    }

    /// <summary>
    /// The multiplier a fixture beam over <paramref name="origin"/> + <paramref name="reach"/>
    /// earns from the haze: dimmed by the fraction the haze removes (<see cref="AmountAt"/> at
    /// the reach's midpoint) and lifted by the in-scattering along the reach
    /// (<c>1 - exp(-DensityAt(z) * |reach|)</c> at the midpoint height, scaled by
    /// <see cref="BeamScatterBoost"/>). 1 when the medium is off or the result is not finite.
    /// </summary>
    public float BeamGain(Vector3 origin, Vector3 reach)
    {
        // Returns 1, not 0, so a fog-off scene leaves beam brightness untouched.
        if (!Enabled || Density <= 0f || !float.IsFinite(Density)) return 1f;
        float length = reach.Length;
        if (!float.IsFinite(length)) return 1f;
        Vector3 middle = origin + reach * 0.5f;
        float removed = Math.Clamp(AmountAt(middle), 0f, 1f);
        // Z-up: the beam heights are handed in Z.
        float air = 1f - MathF.Exp(-DensityAt(middle.Z) * length);
        // Example: 30 % removed and air 0.5 gives 0.7 × (1 + 2 × 0.5) = 1.4.
        float gain = (1f - removed) * (1f + BeamScatterBoost * air);
        return float.IsFinite(gain) ? Math.Max(gain, 0f) : 1f;
    }

    /// <summary>How strongly the in-scattered fraction lifts a beam.</summary>
    public const float BeamScatterBoost = 2f;

    /// <summary>
    /// The <see cref="Density"/> at which a level sight line without height falloff reaches
    /// 95 % haze after <paramref name="visibility"/>. 0 for a non-positive or non-finite
    /// visibility.
    /// </summary>
    public static float DensityForVisibility(float visibility)
        => visibility > 0f && float.IsFinite(visibility)
            ? MathF.Log(20f) / visibility      // ln 20: exp(-ln 20) = 5 % left through the sight line
            : 0f;

    /// <summary>
    /// Non-finite colour components become 0 rather than saturating.
    /// </summary>
    private static float Clamp01(float v) => float.IsFinite(v) ? Math.Clamp(v, 0f, 1f) : 0f;
    /// <summary>
    /// Every field read through this turns NaN or infinity into 0 before it reaches the shader or
    /// the math.
    /// </summary>
    private static float Finite(float v) => float.IsFinite(v) ? v : 0f;

    /// <summary>Fog off: every field at its default.</summary>
    public static SceneFogSettings Off => default;
}
