namespace TorveRia.Common.Graphics;

/// <summary>
/// Pixel fixtures are drawn pixel-exact, so FXAA leaves their pixels (and the cross of neighbours
/// around them) unsmoothed. LS_FXAA_PIXEL_FIXTURES=1 smooths them like the rest.
/// </summary>
public static class PixelFixtureFxaa
{
    public static bool SkipPixels { get; } = Environment.GetEnvironmentVariable("LS_FXAA_PIXEL_FIXTURES") != "1";
}
