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
}
