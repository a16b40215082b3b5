using OpenTK.Mathematics;

namespace TorveRia.Common.Interfaces.Graphics;

/// <summary>
/// Packs the description of an IES point light into the float slot that otherwise holds the cosine of the
/// inner cone angle: <b>2 + (tile | rotation &lt;&lt; 6 | flags)</b>. A plain cosine never exceeds 1, so any
/// value above <see cref="Threshold"/> carries a packed code.
/// </summary>
public static class IesLightCode
{
    public const int    MaxTile    = 63; //6-bit.
    public const int    CenterBit  = 1 << 15; //Whether the far-field direction is measured from the light centre.
    public const float  Threshold  = 1.5f; //A plain cosine never reaches this; packed codes always lie above it.
    public const int    BackShareShift = 16; //The backward-lobe share sits in the bits above the flags.
    public const int    BackShareSteps = 63; //The share is quantised in sixty-three steps.
    public const int    RadialBit = 1 << 22; //Whether the range is measured radially.
    
    
    ///<summary> Packs a light code with the full backward share and no radial ranging. </summary> 
    public static float Pack(int tile, int rotationDegrees, bool fromCenter)
        => Pack(tile, rotationDegrees, fromCenter, backShare: 1.0,
            radialRange: false);

    ///<summary> Packs a light code without radial ranging. </summary> 
    public static float Pack(int tile, int rotationDegrees, bool fromCenter, double backShare)
        => Pack(tile, rotationDegrees, fromCenter, backShare, false);

    /// <summary>
    /// Packs tile, rotation and flags. A backward share in [0, 1) is quantised into <see cref="BackShareSteps"/> steps;
    /// any other share is stored as full. Returns 0 for a tile out of range.
    /// </summary>
    public static float Pack(int tile, int rotationDegrees, bool fromCenter, double backShare, bool radialRange)
    {
        // Out-of-range tiles yield 0, which stays below Threshold and so reads back as a plain
        // cosine rather than a code.
        if (tile < 0 || tile > MaxTile) return 0f;
        // Normalises negative and wrapped angles into [0, 360); for example -30 becomes 330 and
        // 725 becomes 5, which fits the nine bits above the tile.
        int rotation = ((rotationDegrees % 360) + 360) % 360;
        int bits = tile | (rotation << 6)
                        | (fromCenter ? CenterBit : 0)
                        | (radialRange ? RadialBit : 0);
        // A share of 1 or more, a negative share or NaN fails this test and leaves the share bits
        // zero, which reads back as full.
        if (backShare is >= 0 and < 1.0)
        {
            // Ceiling with a floor of 1 keeps any positive share from rounding to zero; 0.5 gives
            // ceil(31.5) = 32.
            int k = System.Math.Clamp((int)System.Math.Ceiling(backShare * BackShareSteps), 1, BackShareSteps);
            // k equal to BackShareSteps is never stored, so a stored 0 and a full share are the
            // same code.
            if (k < BackShareSteps) bits |= k << BackShareShift; //Full shares are left as zero.
        }
        // The offset of 2 keeps even an all-zero code above Threshold; the code tops out near
        // 2^23, so a float still holds it exactly.
        return 2f + bits;
    }
    
    /// <summary>
    /// The backward-lobe share packed into the slot, or 0 where the slot holds no packed code or no share was stored.
    /// </summary>
    public static float BackShare(float cosInnerSlot)
    {
        if (!HasIes(cosInnerSlot)) return 0f;
        // Adding 0.5 before truncating rounds to the nearest integer, so a float a hair below the
        // packed value still unpacks to the same bits.
        int k = ((int)(cosInnerSlot - 2f + 0.5f) >> BackShareShift) & BackShareSteps;
        return k <= 0 ? 0f : k / (float)BackShareSteps;
    }

    /// <summary> True where the slot holds a packed IES code rather than a plain cosine. </summary>
    public static bool HasIes(float cosInnerSlot) => cosInnerSlot > Threshold;

    /// <summary> Whether the packed code has the radial range flag set. </summary>
    public static bool IsRadial(float cosInnerSlot)
    {
        if (!HasIes(cosInnerSlot)) return false;
        return (((int)(cosInnerSlot - 2f + 0.5f)) & RadialBit) != 0;
    }

    /// <summary> Unpacks tile, rotation and the centre flag. </summary>
    public static (int tile, int rotation, bool fromCenter) Unpack(float cosInnerSlot)
    {
        int bits = (int)(cosInnerSlot - 2f + 0.5f);
        // Unpack does not check HasIes; calling it on a plain cosine returns meaningless fields.
        return (bits & MaxTile, (bits >> 6) & 0x1ff, (bits & CenterBit) != 0);
    }

    /// <summary> An orthonormal basis around the beam axis. </summary>
    public static void Basis(Vector3 dir, out Vector3 right, out Vector3 up)
    {
        // Falls back to the X axis when the beam is nearly parallel to Z, so the cross product
        // never collapses to zero length.
        var world = System.MathF.Abs(dir.Z) < 0.99f ? Vector3.UnitZ : Vector3.UnitX;
        right = Vector3.Normalize(Vector3.Cross(world, dir));
        up = Vector3.Cross(dir, right);
    }
    

    /// <summary>
    /// The azimuth in whole degrees of <paramref name="c0"/> around the beam axis, plus the user offset, in [0, 360).
    /// </summary>
    public static int RotationDegrees(Vector3 dir, Vector3 c0, double userDegrees)
    {
        Basis(dir, out var right, out var up);
        var c = c0 - dir * Vector3.Dot(c0, dir); //The component of c0 perpendicular to the axis.
        // A c0 lying along the axis has no azimuth, so it counts as 0 rather than feeding Atan2 a
        // zero vector.
        var azimuth = c.LengthSquared > 1e-12f
            ? System.Math.Atan2(Vector3.Dot(c, up), Vector3.Dot(c, right)) * 180.0 / System.Math.PI
            : 0.0;
        // A NaN or infinite user offset is ignored; the remainder of a negative sum is negative,
        // hence the fix-up below.
        int r = (int)System.Math.Round(azimuth + (double.IsFinite(userDegrees) ? userDegrees : 0.0)) % 360;
        return r >= 0 ? r : r + 360;
    }
    
    /// <summary> The azimuth in degrees of <paramref name="toPoint"/> around the beam axis, relative to the rotation, in [0, 360). </summary>
    public static double AzimuthOf(Vector3 dir, Vector3 toPoint, int rotationDegrees)
    {
        Basis(dir, out var right, out var up);
        double a = System.Math.Atan2(Vector3.Dot(toPoint, up), Vector3.Dot(toPoint, right)) * 180.0 / System.Math.PI - rotationDegrees;
        a %= 360.0;
        return a < 0.0 ? a + 360.0 : a;
    }
}
