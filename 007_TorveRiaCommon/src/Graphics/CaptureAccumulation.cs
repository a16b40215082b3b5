namespace TorveRia.Common.Graphics;

/// <summary>
/// Stateless planning for capture-time sample accumulation: when to stop rendering frames and
/// how each frame is weighted into the running mean.
/// </summary>
public static class CaptureAccumulation
{
    public const int DecodeSrgb = 0;
    public const int EncodeSrgb = 1;
    public const int AsIs = 2;

    /// <summary>Frames always rendered before the budget is consulted.</summary>
    public const int MinFrames = 8;

    /// <summary>Safety ceiling for one capture: the budget is the real limit, this only bounds the loop.</summary>
    public const long MaxFramesPlaceholderGuard = 0;
}
