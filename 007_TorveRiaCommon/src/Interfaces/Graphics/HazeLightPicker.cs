using OpenTK.Mathematics;
using TorveRia.Common.Graphics;

namespace TorveRia.Common.Interfaces.Graphics;

/// <summary>One answer to "which lights shape the air here".</summary>
public static class HazeLightPicker
{
    public const int MaxLights = 64;
    public const int IndicesPerElement = 16;
    public const int ListElements = 4;
    public const int Rows = 6;
    public const int TotalElements = 24;
    private const float OpaqueDepth = 4.6f;

    public static bool TryInfluence(in FixtureLightInstance light, out Vector3 center, out float radius)
    {
        Vector3 position = light.PosRange.Xyz;
        float range = light.PosRange.W;
        center = position;
        radius = 0f;
        // Non-positive, NaN or infinite ranges and positions give no influence.
        if (!(range > 0f) || !float.IsFinite(range) || !float.IsFinite(position.X) || !float.IsFinite(position.Y) || !float.IsFinite(position.Z))
        {
            return false;
        }

        int kind = FixtureLightInstance.KindOf(light);
        bool dualApex = kind == 0 || kind == FixtureLightInstance.KindPixelSegment;
        Vector3 offset = dualApex ? light.AxisCosOuter.Xyz : Vector3.Zero;
        // Kinds 1 to 3 never use the offset. Kinds 0 and 4 use it, so the sphere is centred on the
        // segment midpoint.
        if (kind >= 1 && kind <= 3) offset = Vector3.Zero;
        float offsetRadius = offset.Length * 0.5f;
        center = position + offset * 0.5f;
        // For example, range 5 with an offset length of 4 and an apex radius of 1 gives a radius
        // of 8.
        radius = range + (float.IsFinite(offsetRadius) ? offsetRadius : 0f) + MathF.Max(light.UvFlags.Z, 0f);
        return float.IsFinite(radius) && radius > 0f;
    }
    /// <summary>
    /// Picks up to <see cref="MaxLights"/> lights whose beams show in the haze, strongest first:
    /// a light counts when its beam is active and its influence sphere starts closer to the eye
    /// than the haze's opaque depth; it is weighed by beam strength times the haze left in front
    /// of it. Writes the light indices and their beams and returns how many were picked.
    /// </summary>
    public static int Pick(ReadOnlySpan<FixtureLightInstance> lights, ref VolumetricBeamFrame frame, ref SceneFogSettings fog,
        ReadOnlySpan<VolumetricBeam> beams, Span<int> indices, Span<VolumetricBeam> picked)
    {
        int capacity = Math.Min(MaxLights, Math.Min(indices.Length, picked.Length));
        int n = Math.Min(lights.Length, beams.Length);
        if (capacity <= 0 || !frame.Enabled) return 0;
        Span<float> scores = stackalloc float[MaxLights];
        int count = 0;
        Vector3 eye = frame.CameraPosition;
        for (int i = 0; i < n; i++)
        {
            var beam = beams[i];
            if (!beam.Active || !TryInfluence(lights[i], out var center, out var radius)) continue;
            float gap = MathF.Max(0f, (center - eye).Length - radius);
            float density = fog.HazeActive ? fog.DensityAt(eye.Z) : 0f;
            float depth = density * gap;
            if (!(depth < OpaqueDepth)) continue;
            float score = beam.Strength * MathF.Exp(-depth);
            if (!(score > 0f)) continue;
            // Insertion into the list kept sorted by score; a full list drops its weakest.
            int at = count;
            while (at > 0 && scores[at - 1] < score) at--;
            if (at >= capacity) continue;
            int last = Math.Min(count, capacity - 1);
            for (int k = last; k > at; k--) { scores[k] = scores[k - 1]; indices[k] = indices[k - 1]; picked[k] = picked[k - 1]; }
            scores[at] = score; indices[at] = i; picked[at] = beam;
            if (count < capacity) count++;
        }
        return count;
    }
}
