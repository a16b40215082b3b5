using OpenTK.Mathematics;

namespace TorveRia.Common.Graphics;

/// <summary>
/// One depth-of-field pass: frame size, depth linearisation, circle-of-confusion scale and the
/// lens look (blades, cat eye, fringe, anamorphic flare, bokeh gain).
/// </summary>
public struct SceneDofPass
{
    public int Width;
    public int Height;
    /// <summary>Coefficients that turn a depth sample into linear scene units.</summary>
    public Vector4 DepthCoeffs;
    public float CocScalePx;
    public float FocusDistanceUnits;
    public float MaxCocPx;
    public float SqueezeX;
    public float Blades;
    public float BladeRotation;
    public float Samples;
    public float CatEye;
    public float Fringe;
    public float Flare;
    public bool AutoFocus;
    public float AutoCocK;
    public float UnitsToMm;
    public float FocalMm;
    public float BokehGain;
    public float BoostShare;

    /// <summary>False when no pixel can blur, so the pass can be skipped.</summary>
    public readonly bool HasBlur => Width > 0 && Height > 0 && MaxCocPx > 0f && CocScalePx > 0f;
}
