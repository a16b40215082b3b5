namespace TorveRia.Common.Text
{
    /// <summary>The curves a transition effect follows: an eased progress mapped
    /// to per-channel values for the outgoing and incoming text.</summary>
    public static class TextTransitionCurve
    {
        /// <summary>The per-channel state at one moment of a transition.</summary>
        public readonly record struct Frame(double OutAlpha, double OutShift, double InAlpha, double InShift, double Layout);

        /// <summary>Cubic Hermite ease (smoothstep) with clamped input. Zero slope
        /// at both ends so a transition starts and settles on the authored text
        /// without a pop; monotonic in between.</summary>
        public static double Ease(double t)
        {
            // Input is clamped, so an overshooting timer gives an exact 0 or 1.
            t = Math.Clamp(t, 0d, 1d);
            // 3t² - 2t³. Ease(0.25) = 0.15625 and Ease(0.5) = 0.5.
            return t * t * (3d - 2d * t);
        }

        /// <summary>All channel values at progress <paramref name="t"/>.
        /// Alphas cross over (out falls, in rises); slides move the outgoing
        /// content away while the incoming content enters from the opposite
        /// side; fade-through keeps the surface empty at the midpoint. Any other
        /// effect is a hard cut.</summary>
        public static Frame At(TextTransitionEffect effect, double t)
        {
            double q = Ease(t);

            switch (effect)
            {
                case TextTransitionEffect.SlideUp:
                    // Shifts are in units of the travel distance. The incoming text starts one
                    // unit below (+1) and the outgoing text ends one unit above (-1).
                    return new Frame(OutAlpha: 1 - q, OutShift: -q, InAlpha: q, InShift: 1 - q, Layout: q);
                case TextTransitionEffect.SlideDown:
                    return new Frame(OutAlpha: 1 - q, OutShift: q, InAlpha: q, InShift: -(1 - q), Layout: q);
                case TextTransitionEffect.FadeThrough:
                {
                    // The outgoing text fades out over the first half, the new text
                    // fades in over the second; layout switches at the midpoint.
                    double outward = 1 - Ease(Math.Clamp(t * 2, 0, 1));
                    double inward = Ease(Math.Clamp(t * 2 - 1, 0, 1));
                    // Layout changes in one step at t = 0.5, while both alphas are 0, so the
                    // reflow cannot be seen.
                    return new Frame(OutAlpha: outward, OutShift: 0, InAlpha: inward, InShift: 0, Layout: t < 0.5 ? 0 : 1);
                }
                case TextTransitionEffect.CrossDissolve:
                    return new Frame(OutAlpha: 1 - q, OutShift: 0, InAlpha: q, InShift: 0, Layout: q);
                default:
                    // A hard cut shows the new text in full at every t, including t = 0.
                    return new Frame(OutAlpha: 0, OutShift: 0, InAlpha: 1, InShift: 0, Layout: 1);
            }
        }
    }
}
