using OpenTK.Mathematics;

namespace TorveRia.Common.Interfaces.Graphics;

/// <summary>
/// CPU side mirror of the viewport's cloud controls, what the cloud shader lifts the
/// sliders off. Written by the viewport, read by the renderer that tests it and the shader
/// that has to agree with it.
/// </summary>
public readonly struct SceneCloudSettings
{
    /// <summary>
    /// Mean earth radius. One sphere under the whole shell stands in for the real ground,
    /// so the shell stays round to the horizon.
    /// </summary>
    public const float EarthRadiusMeters = 6_371_000f;

    /// <summary>
    /// Nothing of the shell is drawn past this slant range.
    /// </summary>
    public const float MaxDistanceMeters = 60_000f;

    /// <summary>
    /// Lowest cloud base in metres.
    /// </summary>
    public const float MinBaseMeters = 400f;

    /// <summary>Off, the default settings.</summary>
    public static SceneCloudSettings Off => default;

    public bool Enabled
    {
        get;
        init;
    }

    public float Coverage
    {
        get;
        init;
    }

    public float Density
    {
        get;
        init;
    }

    public float Sparseness
    {
        get;
        init;
    }

    public float CloudType
    {
        get;
        init;
    }

    public float BaseMeters
    {
        get;
        init;
    }

    public float ThicknessMeters
    {
        get;
        init;
    }

    public float ShapeScale
    {
        get;
        init;
    }

    public float Seed
    {
        get;
        init;
    }

    public float Spread
    {
        get;
        init;
    }

    public Vector2 OffsetMeters
    {
        get;
        init;
    }

    public float CityGlowStrength
    {
        get;
        init;
    }

    public Vector3 UnderLightColor
    {
        get;
        init;
    }

    public float UnderLightStrength
    {
        get;
        init;
    }

    public SceneCloudLook Look
    {
        get;
        init;
    }

    public int Steps
    {
        get;
        init;
    }

    public int LightSteps
    {
        get;
        init;
    }

    /// <summary>Height of the top of the shell, at least one metre above the base.</summary>
    public float TopMeters => BaseMeters + Math.Max(ThicknessMeters, 1f);

    /// <summary>
    /// Whether the shell can contribute at all, off by switch, no coverage, or a shell
    /// compressed to nothing. One test every caller shares, so the pass and the sky never
    /// disagree about it.
    /// </summary>
    public bool Visible => Enabled && Coverage > 0f && Density > 0f
                           && float.IsFinite(Density) && ThicknessMeters > 0f;

    /// <summary>
    /// Where a viewing ray from eye height eyeZ along unit vertical dirZ passes through the
    /// shell, as slant range in metres along the ray. Both ends are spheres about the same
    /// centre, so the crossings solve in closed form, and which intervals to keep depends on
    /// whether the eye is below the cloud base, inside the shell, or above it.
    /// </summary>
    public bool Segment( float eyeZ, float dirZ, out float t0, out float t1 )
    {
        const double r = EarthRadiusMeters;

        double a = eyeZ;
        double c = BaseMeters;
        double d = TopMeters;

        // Crossings of each sphere are the roots of t^2 + 2 half t + k. The constant term is
        // factored as a difference of squares so the thin shell loses nothing to cancellation.
        double half =  (r + a) * Math.Clamp(dirZ, -1.0, 1.0);
        // (a - d)(2r + a + d) equals (r + a)^2 - (r + d)^2, without subtracting two numbers near
        // 6.4e6 squared.
        double kTop = (a - d) * (2 * r + a + d);
        double kBot = (a - c) * (2 * r + a + c);

        t0 = t1 = 0f;

        // Failing to meet the top sphere means the ray never enters the shell from any side.
        if ( !Quadratic( half, kTop, out double topNear, out double topFar ) ) return false;

        bool hasBot = Quadratic( half, kBot, out double botNear, out double botFar );

        double tA, tB;

        if ( a < c )
        {
            // Below the cloud base, goes up through it to out the top, possibly not at all.
            if ( !hasBot || botFar <= 0 ) return false;

            // botFar is the exit upwards through the base from below; the clamp keeps the start at
            // the eye.
            tA = Math.Max( botFar, 0 );
            tB = topFar;
        }
        else if ( a <= d )
        {
            // Inside it, starts at the eye and out the top, possibly clipped by the base if
            // it is pointing somewhere that curves to terrain first.
            tA = 0;
            tB = topFar;
            // A positive near root on the base sphere means the ray heads down and leaves through
            // the base first.
            if ( hasBot && botNear > 0 ) tB = Math.Min( tB, botNear );
        }
        else
        {
            // Above the top, a shell entirely behind the eye is missed.
            if ( topFar <= 0 ) return false;
            tA = Math.Max( topNear, 0 );
            tB = topFar;
            if ( hasBot && botNear > 0 ) tB = Math.Min( tB, botNear );
        }

        // Nothing past the draw distance.
        tB = Math.Min( tB, MaxDistanceMeters );

        // The negated test also rejects NaN.
        if ( !( tB > tA ) ) return false;

        t0 = (float)tA;
        t1 = (float)tB;

        return true;
    }

    /// <summary>
    /// How far the eye is below the cloud base or above the top, 0 inside it.
    /// </summary>
    public float NearestDistance( float eyeZ )
    {
        // Uses TopMeters, so a thickness under one metre still counts as one here.
        if ( eyeZ < BaseMeters ) return BaseMeters - eyeZ;
        if ( eyeZ > TopMeters ) return eyeZ - TopMeters;

        return 0f;
    }

    /// <summary>
    /// Fraction of a column's density at normalised height 0 to 1 up it, nothing
    /// at the base and the top and a bell between, with the bell sitting lower for flat
    /// layered clouds than for tall ones.
    /// </summary>
    public static float HeightProfile( float h, float cloudType )
    {
        float type = Math.Clamp( cloudType, 0f, 1f );
        // Peak height runs from 0.30 for flat clouds to 1.00 for tall ones.
        float peak = 0.30f + 0.70f * type;

        float fade = SmoothStep( 0f,    0.06f + 0.06f * type,   h );
        // At type 0 the dome falls from 0.165 to 0.30 of the height; at type 1 from 0.30 to 1.
        float dome = 1f - SmoothStep( peak * (0.55f - 0.25f * type), peak, h );

        return Math.Clamp( fade * dome, 0f, 1f );
    }

    /// <summary>
    /// Henyey-Greenstein phase function without its 1 / (4 pi), g clamped to plus or minus 0.95.
    /// </summary>
    public static float HenyeyGreenstein( float g, float cos)
    {
        g = Math.Clamp(g, -0.95f, 0.95f);

        // The floor stops the division blowing up where g near 0.95 meets cos near 1.
        return (1f - g * g) / MathF.Pow(Math.Max(1f + g * g - 2f * g * cos, 1e-4f), 1.5f);
    }

    private static float SmoothStep( float e0, float e1, float x )
    {
        float u = Math.Clamp( ( x - e0 ) / ( e1 - e0 ), 0f, 1f );

        return u * u * ( 3f - 2f * u );
    }

    /// <summary>
    /// Roots of t^2 + 2 half t + k, in order. The larger magnitude root is taken without a
    /// subtraction and the other comes from k divided by it, so neither loses precision.
    /// False when the discriminant is negative.
    /// </summary>
    internal static bool Quadratic( double half, double k, out double near, out double far )
    {
        near = far = 0;

        double disc = half * half - k;

        if ( disc < 0 ) return false;

        double root = Math.Sqrt( disc );
        // Adding root with the same sign as half avoids cancellation, e.g. half 10, k 1 gives
        // -19.95.
        double teeny = -( half + ( half >= 0 ? root : -root ) );

        // A zero first root means half and k are both zero, so the other is zero too.
        double other = Math.Abs( teeny ) > 1e-20 ? k / teeny : 0;

        near = Math.Min( teeny, other );
        far = Math.Max( teeny, other );

        return true;
    }
}
