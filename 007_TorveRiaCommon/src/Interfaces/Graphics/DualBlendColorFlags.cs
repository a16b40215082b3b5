namespace TorveRia.Common.Interfaces.Graphics
{
    /// <summary>
    /// Per-fixture color-space flags passed to the dual-blend shaders.
    /// </summary>
    public static class DualBlendColorFlags
    {
        /// <summary>
        /// Decode top-layer RGB from gamma into linear before dual-blend; if clear,
        /// lower and upper are treated as linear on the GPU (no pow factor on RGB).
        /// </summary>
        public const int DecodeTopRgb = 1;

        /// <summary>
        /// Apply scene-referred gamma after dual-blend; if clear, encode pow is skipped
        /// and the linear blend result is written straight through.
        /// </summary>
        public const int EncodeOutRgb = 1 << 1;
    }
}
