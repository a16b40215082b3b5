/*
 * Plans a multi-pass streak blur. Each pass takes 7 taps, and the tap stride grows sevenfold per
 * pass, so the reach grows geometrically and four passes cover large distances. PassesFor picks
 * the fewest passes whose reach meets a target.
 */
namespace ValdeZa.Vulkan.VkBackend
{
    internal static class BloomStreakPlan
    {
        internal const int TapsPerPass = 7;
        internal const float StrideGrowth = 7f;
        internal const int MaxPasses = 4;

        private const float TapSpan = 6f;

        /// <summary>
        /// A resolution divider below 1 is clamped so the base stride is at least 1 px.
        /// </summary>
        internal static float BaseStridePx(int resolutionDivider) =>
            System.MathF.Max(1f, resolutionDivider);

        internal static float Reach(float baseStridePx, int passes)
        {
            if (passes <= 0 || baseStridePx <= 0f)
                return 0f;
            // TapSpan cancels out, leaving base × (7^passes − 1). For example, base 2 with 2
            // passes gives 2 × 48 = 96 px. Non-positive inputs give 0.
            return TapSpan * baseStridePx * (System.MathF.Pow(StrideGrowth, passes) - 1f) / TapSpan;
        }

        internal static float MaxReach(float baseStridePx) => Reach(baseStridePx, MaxPasses);

        /// <summary>
        /// Returns the first pass count from 1 to 3 whose reach is at least the target, else 4. For
        /// example, base 1 and 50 px: 6 and 48 fall short, 342 is enough, so the result is 3.
        /// </summary>
        internal static int PassesFor(float reachPx, float baseStridePx)
        {
            for (int passes = 1; passes < MaxPasses; passes++)
            {
                if (Reach(baseStridePx, passes) >= reachPx)
                    return passes;
            }
            return MaxPasses;
        }

        /// <summary>
        /// The stride for a given pass index: pass 0 is 1 texel, pass 1 is 7, pass 2 is 49.
        /// </summary>
        internal static float StrideTexels(int pass) => System.MathF.Pow(StrideGrowth, pass);
    }
}
