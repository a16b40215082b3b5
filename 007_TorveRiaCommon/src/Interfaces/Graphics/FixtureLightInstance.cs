using OpenTK.Mathematics;

namespace TorveRia.Common.Interfaces.Graphics;

public struct FixtureLightInstance
{
    public Vector4 PosRange;     // xyz, Range
    public Vector4 DirCosInner;  // xyz, CosInner
    public Vector4 AxisCosOuter; // xyz, CosOuter
    public Vector4 UvFlags;      // u, v, u', v'
    public const int KindPixelSegment = 4, KindGoboSpot = 5;
    public const int SizeInBytes = 4 * 16;
    /// <summary>
    /// The kind is stored as a float in UvFlags.W. It is rounded, shifted right by one and masked
    /// to three bits; for example, 10.0 gives kind 5.
    /// </summary>
    public static int KindOf(in FixtureLightInstance light) => ((int)(light.UvFlags.W + 0.5f) >> 1) & 7;

    /// <summary>The record ahead of the lights: count, intensity, legacy mix and an enabled flag in PosRange.</summary>
    public static FixtureLightInstance Header(int count, float intensity, float legacyMix, bool enabled)
    {
        // The header record's PosRange does not hold a position; it carries count, intensity,
        // legacy mix and the enabled flag.
        return new FixtureLightInstance { PosRange = new Vector4(count, intensity, legacyMix, enabled ? 1f : 0f) };
    }
}
