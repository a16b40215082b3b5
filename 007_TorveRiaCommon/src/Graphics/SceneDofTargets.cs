using TorveRia.Common.Interfaces.Graphics;

namespace TorveRia.Common.Graphics;

/// <summary>
/// The render targets of the depth-of-field pass: CoC tiles, the half, quarter and coarse
/// pre-filtered frames, the gather and CoC at half size, the flare source and the output.
/// </summary>
public sealed class SceneDofTargets
{
    public IRenderTarget Tiles { get; set; }
    public IRenderTarget PreHalf { get; set; }
    public IRenderTarget PreQuarter { get; set; }
    public IRenderTarget PreCoarse { get; set; }
    public IRenderTarget Gather { get; set; }
    public IRenderTarget CocHalf { get; set; }
    public IRenderTarget FlareSource { get; set; }
    public IRenderTarget Output { get; set; }

    public bool Complete => Tiles != null && PreHalf != null && PreQuarter != null && PreCoarse != null
        && Gather != null && CocHalf != null && FlareSource != null && Output != null;

    /// <summary>
    /// The coarse atlas holds levels 1 to 4 of the quarter frame side by side along X; level k is
    /// the quarter size divided by 2^k, rounded up, so level 1 sets the height.
    /// </summary>
    public static (int Width, int Height) CoarseAtlasSize(int width, int height)
    {
        int qx = (width + 3) / 4, qy = (height + 3) / 4;
        int w = 0;
        for (int k = 1; k <= 4; k++) w += Math.Max(1, (qx + (1 << k) - 1) >> k);
        return (w, Math.Max(1, (qy + 1) >> 1));
    }

    /// <summary>The flare source has one texel per 8x2 frame pixels: a quarter of the half frame across, the half frame down.</summary>
    public static (int Width, int Height) FlareSourceSize(int width, int height)
    {
        int hx = (width + 1) / 2, hy = (height + 1) / 2;
        return (Math.Max(1, (hx + 3) / 4), Math.Max(1, hy));
    }
}
