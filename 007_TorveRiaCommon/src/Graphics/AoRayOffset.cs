namespace TorveRia.Common.Graphics;

/// <summary>
/// AO ray offset scale derived from the projection: the size of one backbuffer pixel in
/// normalised projection units per unit of clip-w.
/// </summary>
public static class AoRayOffset
{
    /// <summary>
    /// Normalised projection window units per backbuffer pixel per unit of clip-w: the
    /// window height is 2/|M22|, so one pixel at depth d is d × (2/(|M22| × H)).
    /// 0 for a non-finite or degenerate build.
    /// </summary>
    public static float PixelScaleFor(double projectionM22, int frameHeightPx)
    {
        // Non-positive heights and non-finite projections return 0, which callers take as no
        // offset.
        if (frameHeightPx <= 0 || !double.IsFinite(projectionM22)) return 0f;
        double m22 = Math.Abs(projectionM22);
        // A near-zero M22 would make the scale blow up, so it is treated as degenerate.
        if (m22 < 1e-12) return 0f;
        // Example: |M22| 1.732 at 1080 px gives about 0.00107 per unit of depth.
        double scale = 2.0 / (m22 * frameHeightPx);
        return double.IsFinite(scale) && scale > 0 ? (float)scale : 0f;
    }
}
