using OpenTK.Mathematics;

namespace TorveRia.Common.Interfaces.Graphics;

/// <summary>
/// One frame's record of the fixture volumetric interaction, handed to the fixture light
/// shader each frame.
/// </summary>
/// <param name="Enabled">False: the record is a no-op and the scene draws exactly as without
/// this feature.</param>
/// <param name="CameraPosition">World-space eye — the volumetric ray's origin.</param>
/// <param name="FixtureIntensity">The fixture intensity behind the beam's scattering.</param>
/// <param name="Reduced">True: the frame uses fewer ray samples
/// (<see cref="ReducedSamples"/>).</param>
public readonly record struct VolumetricBeamFrame(
    bool Enabled,
    Vector3 CameraPosition,
    float FixtureIntensity,
    bool Reduced)
{
    /// <summary>Per-ray sample counts for full, reduced and accumulated frames.</summary>
    public const int FullSamples = 6;
    /// <summary>
    /// Reduced frames override RotateNoise in Samples.
    /// </summary>
    public const int ReducedSamples = 3;
    /// <summary>
    /// A factor for shadow sampling; Samples does not use it.
    /// </summary>
    public const int ShadowSampleFactor = 2;
    /// <summary>
    /// Fewer samples per frame when the rotating pattern spreads the work over frames.
    /// </summary>
    public const int AccumulatedSamples = 3;

    /// <summary>The record for "no frame" — disabled.</summary>
    public static VolumetricBeamFrame Off => default;

    /// <summary>
    /// The per-ray sample count: <see cref="ReducedSamples"/> when reduced,
    /// <see cref="AccumulatedSamples"/> when the noise rotates, else <see cref="FullSamples"/>.
    /// </summary>
    public int Samples => Reduced ? ReducedSamples : RotateNoise ? AccumulatedSamples : FullSamples;

    /// <summary>
    /// True rotates the sample offset pattern from frame to frame, so fewer samples per frame
    /// are taken.
    /// </summary>
    public bool RotateNoise { get; init; } = false;
}
