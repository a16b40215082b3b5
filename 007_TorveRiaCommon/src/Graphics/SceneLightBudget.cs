namespace TorveRia.Common.Graphics {

    /// <summary>The lighting evaluator's certified per-pixel budget, queryable from C#.</summary>
    public static class SceneLightBudget
    {
        /// <summary>The certified per-pixel light limit.</summary>
        public const int LightsPerPixel = 8;

        /// <summary>
        /// Per-cell lists hold twice the per-pixel limit, i.e. 16 entries.
        /// </summary>
        public const int CellListBudget = LightsPerPixel * 2;

        /// <summary>
        /// The per-pixel segment cap the evaluator should run this frame: the certified
        /// per-pixel budget while the pass is on and no stable capture is running, else 0
        /// (uncapped).
        /// </summary>
        public static float FrameValue(bool passOn, bool stableCapture)
        {
            // 0 means uncapped, so captures and a disabled pass never truncate lighting.
            if (!passOn || stableCapture)
                return 0f;
            return LightsPerPixel;
        }
    }
}
