using System;

namespace TorveRia.Common.Graphics
{
    /// <summary>
    /// Pure math for the streak auto-tune: the threshold floor, the near/far closeness ramp,
    /// the floored peak reference, and the one-pole smoothing coefficient. Kept free of
    /// shaders and GPU state so it is checkable without a device.
    /// </summary>
    public static class StreakAuto
    {
        /// <summary>The far end's streak length as a share of the near end's.</summary>
        public const float FarLengthRatio = 0.40f;

        /// <summary>The far end's intensity gain: 4/3 of the near end's.</summary>
        public const float FarIntensityRatio = 4f / 3f;

        /// <summary>far-end threshold from the near end's: <c>far = 1 - (1 - near) * 0.35</c>.</summary>
        public const float FarThresholdShare = 0.35f;

        /// <summary>Lit-core size, in pixels, at or below which the closeness ramp reads "far".</summary>
        public const float FarSizePx = 2f;

        /// <summary>Lit-core size, in pixels, at or above which the closeness ramp reads "near".</summary>
        public const float NearSizePx = 8f;

        /// <summary>Floor for the automatic peak reference.</summary>
        public const float LrefFloor = 0.2f;

        /// <summary>One-pole rise time constant: rise faster than fall, so a downward shot visibly settles.</summary>
        public const float RiseSeconds = 0.10f;

        /// <summary>One-pole fall time constant.</summary>
        public const float FallSeconds = 0.50f;

        /// <summary>Statistics cell size, in pixels.</summary>
        public const int StatsCellRefPx = 8;

        /// <summary>Extra halo gain at the near end; the far end gets none.</summary>
        public const float NearHaloBoost = 2f;

        /// <summary>GLSL literal of <see cref="LrefFloor"/>.</summary>
        public const string LrefFloorGlsl = "0.2";

        /// <summary>GLSL literals of log2 of the ramp's size points and of the far-end
        /// length and intensity ratios.</summary>
        public const string Log2FarSizeGlsl = "1.0";
        /// <summary>
        /// These must match log2(FarSizePx) = 1 and log2(NearSizePx) = 3, and the ratio constants,
        /// if any of those change.
        /// </summary>
        public const string Log2NearSizeGlsl = "3.0";
        public const string FarLengthRatioGlsl = "0.4";
        public const string FarIntensityRatioGlsl = "1.33333333";

        /// <summary>Halo gain for closeness <paramref name="t"/> (0 far .. 1 near).</summary>
        public static float HaloNearGain(float t) => 1f + NearHaloBoost * Clamp01(t);

        /// <summary>
        /// Example: a near threshold of 0.8 gives 1 - 0.35 * 0.2 = 0.93, so the far end always sits
        /// at or above the near end.
        /// </summary>
        public static float FarThreshold(float nearThreshold)
        {
            float near = Clamp01(nearThreshold);
            return 1f - FarThresholdShare * (1f - near);
        }

        /// <summary>Closeness at a lit-core size in px, a smoothstep over the log2 ramp: 0 far end .. 1 near end.
        /// An unusable measurement (NaN/negative/0) yields 0 — the literal "far" end.</summary>
        public static float Closeness(float sizeRefPx)
        {
            if (!(sizeRefPx > 0f) || float.IsNaN(sizeRefPx)) return 0f;
            float log2Far = MathF.Log2(FarSizePx), log2Near = MathF.Log2(NearSizePx);
            // Example: a 4-pixel core gives (2 - 1) / (3 - 1) = 0.5, which the smoothstep maps to
            // 0.5. Sizes at or below 2 give 0, and 8 or more give 1.
            float t = Clamp01((MathF.Log2(sizeRefPx) - log2Far) / (log2Near - log2Far));
            return t * t * (3f - 2f * t);
        }

        /// <summary>
        /// Threshold, length and intensity gains interpolated between the far end and the near
        /// end by closeness <paramref name="t"/>.
        /// </summary>
        public static float Threshold(float nearThreshold, float t) => Lerp(FarThreshold(nearThreshold), Clamp01(nearThreshold), Clamp01(t));
        /// <summary>
        /// Closeness 0 gives 4/3 and 1 gives 1.
        /// </summary>
        public static float IntensityGain(float t) => Lerp(FarIntensityRatio, 1f, Clamp01(t));
        public static float LengthGain(float t) => Lerp(FarLengthRatio, 1f, Clamp01(t));

        /// <summary>Peak reference: the measured peak, but at least <see cref="LrefFloor"/>;
        /// 1 when the measurement is not finite.</summary>
        public static float Reference(float maxLuma)
        {
            // Infinite peaks also fall back to 1 instead of an unbounded reference.
            if (!float.IsFinite(maxLuma)) return 1f;
            return MathF.Max(maxLuma, LrefFloor);
        }

        public static float SmoothingAlpha(float dtSeconds, float tau)
        {
            // Invalid or hitch-sized steps (over 1 s) snap straight to the target. Example: dt
            // 1/60 with tau 0.1 gives 1 - exp(-0.1667), about 0.153.
            if (!float.IsFinite(dtSeconds) || dtSeconds <= 0f || dtSeconds > 1f || tau <= 0f) return 1f;
            return 1f - MathF.Exp(-dtSeconds / tau);
        }

        private static float Clamp01(float v)
        {
            // Infinity maps to 0 as well, so an infinite closeness reads as the far end, not the
            // near end.
            if (!float.IsFinite(v)) return 0f;
            return Math.Clamp(v, 0f, 1f);
        }

        private static float Lerp(float a, float b, float t) => a + (b - a) * t;

        public static readonly decimal MinLengthPercent = 0.3m;
    }
}
