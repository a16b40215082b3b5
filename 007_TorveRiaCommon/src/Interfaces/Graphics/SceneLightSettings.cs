using OpenTK.Mathematics;

namespace TorveRia.Common.Interfaces.Graphics;

/// <summary>
/// The sun and ambient light of lit mode, packed into one <see cref="FixtureLightInstance"/>
/// record by <see cref="ToRecord"/>: PosRange.xyz = <see cref="SunColor"/> (w = 1),
/// DirCosInner = <see cref="Direction"/> with w = <see cref="ViewportMix"/>,
/// AxisCosOuter.xyz = <see cref="SkyColor"/> and UvFlags.xyz = <see cref="GroundColor"/>.
/// Z-up world. Absent (default), the whole record is zero.
/// </summary>
public readonly struct SceneLightSettings
{
    /// <summary>Whether lit mode's sun and ambient light are on.</summary>
    public bool Enabled { get; init; }

    /// <summary>Direction from the surface toward the sun.</summary>
    public Vector3 Direction { get; init; }

    /// <summary>The sun's colour.</summary>
    public Vector3 SunColor { get; init; }

    /// <summary>The sky half of the ambient light.</summary>
    public Vector3 SkyColor { get; init; }

    /// <summary>The ground half of the ambient light.</summary>
    public Vector3 GroundColor { get; init; }

    /// <summary>The viewport's mix factor, carried in the direction's w.</summary>
    public float ViewportMix { get; init; }

    /// <summary>The sky's lighting harmonics coefficients.</summary>
    public float[]? SkyHarmonics { get; init; }

    /// <summary>Per-channel scale of the sky's reflection.</summary>
    public Vector3 SkyReflectionScale { get; init; }

    /// <summary>No lit-mode light: every field at its default.</summary>
    public static SceneLightSettings Off => default;

    /// <summary>The light packed as one light instance record; zero when not enabled.</summary>
    public FixtureLightInstance ToRecord()
    {
        // A disabled light yields an all-zero record, including PosRange.w, which is 1 whenever
        // the light is on.
        if (!Enabled) return default;
        return new FixtureLightInstance
        {
            PosRange = new Vector4(SunColor, 1f),
            DirCosInner = new Vector4(Direction, ViewportMix),
            AxisCosOuter = new Vector4(SkyColor, 0f),
            UvFlags = new Vector4(GroundColor, 0f),
        };
    }
}

/// <summary>Global reflection knobs shared by every lit draw from a viewport.</summary>
public readonly struct SceneReflectionSettings(int environmentTextureId,
                                        Matrix4 environmentRotationInverse,
                                        float environmentIntensity,
                                        Vector3 fallbackColor,
                                        Vector3 cameraPosition,
                                        bool rayTraced = false,
                                        float pixelAngle = 0f,
                                        int roughnessSamples = 0,
                                        bool reflectGlow = false,
                                        float fixtureBlurRadius = 0f,
                                        bool coneAccumulates = false,
                                        bool coneLive = false,
                                        bool quadDenoise = false)
{
    /// <summary>Whether the compositor's denoised reflection direction buffer is live this frame.</summary>
    public bool QuadDenoise { get; } = quadDenoise;

    /// <summary>Whether cone reflections take the compositor-accumulated colour.</summary>
    public bool ConeAccumulates { get; } = coneAccumulates;

    /// <summary>Whether the accumulated cone reflection colour is applied on rough lit draws.</summary>
    public bool ConeLive { get; } = coneLive;

    /// <summary>
    /// The compositor id of the environment texture sampled along the mirrored view, rotated
    /// by <see cref="EnvironmentRotationInverse"/> and scaled by
    /// <see cref="EnvironmentIntensity"/>; 0 = no environment.
    /// </summary>
    public int EnvironmentTextureId { get; } = environmentTextureId;

    /// <summary>The world → environment rotation used for the lookup direction.</summary>
    public Matrix4 EnvironmentRotationInverse { get; } = environmentRotationInverse;

    /// <summary>
    /// Multiplier on the environment texture sample; it has no effect while EnvironmentTextureId is
    /// 0.
    /// </summary>
    public float EnvironmentIntensity { get; } = environmentIntensity;

    /// <summary>The colour (linear RGB) a reflection that finds nothing falls back to.</summary>
    public Vector3 FallbackColor { get; } = fallbackColor;

    /// <summary>The viewport camera position for view-dependent fresnel reflectance.</summary>
    public Vector3 CameraPosition { get; } = cameraPosition;

    /// <summary>Whether reflections are traced against the depth buffer.</summary>
    public bool RayTraced { get; } = rayTraced;

    /// <summary>The frame's size of one pixel — the base radius of the roughness cone.</summary>
    public float PixelAngle { get; } = pixelAngle;

    /// <summary>
    /// The roughness cone's sample count per pixel (see <see cref="DefaultRoughnessSamples"/>
    /// and <see cref="MaxRoughnessSamples"/>).
    /// </summary>
    public int RoughnessSamples { get; } = roughnessSamples;

    /// <summary>Whether reflected fixture hits take the colour the fixture projects there.</summary>
    public bool ReflectGlow { get; } = reflectGlow;

    /// <summary>The reflected fixture image's blur radius in pixels; 0 when non-positive or
    /// non-finite (no blur).</summary>
    public float FixtureBlurRadius { get; } = float.IsFinite(fixtureBlurRadius) && fixtureBlurRadius > 0f ? fixtureBlurRadius : 0f;

    /// <summary>Default per-pixel roughness-cone sample count.</summary>
    public const int DefaultRoughnessSamples = 16;

    /// <summary>Ceiling for the per-pixel roughness-cone sample count.</summary>
    public const int MaxRoughnessSamples = 64;
}
