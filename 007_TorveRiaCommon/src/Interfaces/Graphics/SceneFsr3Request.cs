using System.Drawing;

namespace TorveRia.Common.Interfaces.Graphics;

/// <summary>
/// One frame's FSR 2/3 upscaling + frame-generation request, handed to the host that owns
/// the FidelityFX SDK context: the scene renders at <see cref="RenderSize"/> and the upscaled
/// image fills <see cref="DisplaySize"/>.
/// </summary>
public readonly struct SceneFsr3Request
{
    /// <summary>
    /// Scene identity for the host's per-viewport context — a stable, unique key per viewport
    /// (e.g. "roster/2"). The host reconfigures its context whenever the render or display
    /// size differs from the last frame it saw under the same key, so keys must not embed
    /// sizes.
    /// </summary>
    public string? OwnerKey { get; init; }

    /// <summary>The size the scene is rendered at, before upscaling.</summary>
    public Size RenderSize { get; init; }

    /// <summary>The display size the upscaled image fills.</summary>
    public Size DisplaySize { get; init; }

    /// <summary>Whether the scene colour is HDR; selects the upscaler's HDR or SDR colour mode.</summary>
    public bool Hdr { get; init; }

    /// <summary>Sub-pixel render jitter for this frame, in pixels of the render size.</summary>
    public float JitterX { get; init; }

    /// <summary>
    /// Vertical jitter, in the same render-size pixels as JitterX.
    /// </summary>
    public float JitterY { get; init; }

    /// <summary>Previous frame's clip → this frame's clip reprojection matrix, used for the
    /// upscaler's motion handling.</summary>
    public float[]? Reprojection { get; init; }

    /// <summary>A new timeline (first motion frame, seek, focus loss, camera discontinuity):
    /// the upscaler and the generated frame start fresh instead of blending against a history
    /// that no longer exists.</summary>
    public bool Reset { get; init; }

    /// <summary>Frame time for the upscaler's internal motion handling (0 = host default).</summary>
    public float FrameTimeMs { get; init; }

    /// <summary>The upscaler's sharpening setting.</summary>
    public float Sharpness { get; init; }

    /// <summary>Camera planes for the upscaler's depth handling.</summary>
    public float CameraNear { get; init; }

    /// <summary>
    /// Far plane paired with CameraNear.
    /// </summary>
    public float CameraFar { get; init; }

    /// <summary>The camera's vertical field of view in radians and the show's world-units-per-meter
    /// scale, passed to the upscaler so it works with the camera's own geometry.</summary>
    public float CameraFovY { get; init; }

    /// <summary>
    /// The scale from the show's world units to meters, used with CameraFovY.
    /// </summary>
    public float MetersPerUnit { get; init; }
}
