using OpenTK.Mathematics;

namespace TorveRia.Common.Interfaces.Graphics;

/// <summary>
/// How a probe becomes pixels, and how a probe's record becomes GPU parameters.
///
/// A probe is a small cubemap. The face, parallax and weighting maths runs here on the CPU
/// against the same formulae the shader uses, so it can be tested without a renderer.
/// </summary>
public static class ReflectionProbeRules
{
    /// <summary>
    /// Per face side length. The level chain runs down to 1x1 in 8 levels.
    /// </summary>
    public const int FaceSize = 128;

    /// <summary>
    /// The most probes packed into the records block.
    /// </summary>
    public const int MaxProbes = 32;

    /// <summary>Fraction of the normalised extent over which a probe fades out at its edge.</summary>
    public const float EdgeFade = 0.1f;

    /// <summary>Vector4s one probe takes: the centre, then the three axes scaled by their half extents.</summary>
    public const int Vec4PerProbe = 4;

    /// <summary>Radius a raycast miss is pushed out to before being written.</summary>
    public const double DefaultRadius = 5_000d;

    /// <summary>
    /// Faces in packing order, +X -X +Y -Y +Z -Z, the order OpenGL expects an array of
    /// cube faces in.
    /// </summary>
    public static readonly Vector3[] Forward =
    [
        new(1, 0, 0), new(-1, 0, 0), new(0, 1, 0),  new(0, -1, 0), new(0, 0, 1),  new(0, 0, -1)
    ];

    /// <summary>
    /// Right and Up are indexed by the same face number as Forward; changing one table's order
    /// without the others breaks FaceOf against TexelDirection.
    /// </summary>
    public static readonly Vector3[] Right =
    [
        new(0, 1, 0), new(0, -1, 0), new(-1, 0, 0), new(1, 0, 0),  new(1, 0, 0),  new(1, 0, 0)
    ];

    public static readonly Vector3[] Up =
    [
        new(0, 0, 1), new(0, 0, 1),  new(0, 0, 1),  new(0, 0, 1),  new(0, 1, 0),  new(0, -1, 0)
    ];

    /// <summary>Mips down to 1x1.</summary>
    public static int MipLevels => (int)Math.Log2(FaceSize) + 1;

    /// <summary>Texel centre as a direction, a centre of the thing the bake casts out.</summary>
    public static Vector3 TexelDirection(int face, int i, int j, int size = FaceSize)
    {
        // The half texel offset puts u at the texel centre, e.g. i 0 of 128 gives -0.992, not -1.
        float u = (i + 0.5f) / size * 2f - 1f;
        float v = (j + 0.5f) / size * 2f - 1f;

        return Vector3.Normalize(Forward[face] + u * Right[face] + v * Up[face]);
    }

    /// <summary>Packing of a direction, the largest axis is the face.</summary>
    public static (int face, float u, float v) FaceOf(Vector3 d)
    {
        var a = new Vector3(MathF.Abs(d.X), MathF.Abs(d.Y), MathF.Abs(d.Z));

        int face;
        float major;

        // Ties go to X, then Y, so a diagonal direction lands on one face consistently.
        if (a.X >= a.Y && a.X >= a.Z)
        {
            face  = d.X >= 0 ? 0 : 1;
            major = a.X;
        }
        else if (a.Y >= a.Z)
        {
            face  = d.Y >= 0 ? 2 : 3;
            major = a.Y;
        }
        else
        {
            face  = d.Z >= 0 ? 4 : 5;
            major = a.Z;
        }

        // Guards the divide for a zero direction, which then maps to face 0 at the centre.
        major = MathF.Max(major, 1e-20f);

        // Project rather than index the components, it keeps the sign rules in one place.
        float u = Vector3.Dot(d, Right[face]) / major;
        float v = Vector3.Dot(d, Up[face])    / major;

        // Maps -1..1 to 0..1 texture space, matching TexelDirection's (i + 0.5) / size for the
        // same face.
        return (face, u * 0.5f + 0.5f, v * 0.5f + 0.5f);
    }

    // ----- volume geometry ------------------------------------------------------------------

    public static Vector3 ToLocal(in ReflectionProbeVolume p, Vector3 point)
    {
        var r = point - p.Center;

        // Assumes unit, orthogonal axes; scaled axes would mix size into the local coordinates.
        return new Vector3(Vector3.Dot(r, p.AxisX), Vector3.Dot(r, p.AxisY), Vector3.Dot(r, p.AxisZ));
    }

    /// <summary>
    /// How much a probe's reflection may show at this point. 1 inside, ramping to zero at
    /// the surface so two probes across a shared edge hand over instead of stepping.
    ///
    /// A sphere is the distance from its centre against its radius, so the sphere case
    /// divides through and takes the length of what is left; a box takes the largest axis.
    /// </summary>
    public static float Weight(in ReflectionProbeVolume p, Vector3 point)
    {
        var l = ToLocal(in p, point);
        // The 1 mm floor keeps a flat probe from dividing by zero.
        var e = Vector3.ComponentMax(p.HalfExtents, new Vector3(0.001f));

        var n = new Vector3(l.X / e.X, l.Y / e.Y, l.Z / e.Z);

        float dist = p.Shape == ReflectionProbeShape.Sphere
            ? n.Length
            : MathF.Max(MathF.Max(MathF.Abs(n.X), MathF.Abs(n.Y)), MathF.Abs(n.Z));

        // With EdgeFade 0.1 the weight stays 1 up to 0.9 of the extent and reaches 0 at the
        // surface.
        return 1f - SmoothStep(1f - EdgeFade, 1f, dist);
    }

    /// <summary>
    /// Direction to look the cube up in for a reflection at a point inside the volume,
    /// corrected for the parallax between the point and the probe centre.
    /// </summary>
    public static Vector3 ParallaxDirection(in ReflectionProbeVolume p, Vector3 point, Vector3 r)
    {
        var local = ToLocal(in p, point);

        // The ray direction in the same space, so the walls compare like with like.
        var rl = new Vector3(
            Vector3.Dot(r, p.AxisX),
            Vector3.Dot(r, p.AxisY),
            Vector3.Dot(r, p.AxisZ));

        var e = Vector3.ComponentMax(p.HalfExtents, new Vector3(0.001f));

        float t;

        if (p.Shape == ReflectionProbeShape.Sphere)
        {
            // A sphere scaled into a unit ball so the maths is the unit sphere one.
            var o = new Vector3(local.X / e.X, local.Y / e.Y, local.Z / e.Z);
            var d = new Vector3(rl.X / e.X, rl.Y / e.Y, rl.Z / e.Z);

            float a = Vector3.Dot(d, d);
            float b = Vector3.Dot(o, d);
            float c = Vector3.Dot(o, o) - 1f;

            float disc = b * b - a * c;

            // Returns the raw reflection when the direction is zero, the ray misses, or c above
            // zero puts the point outside the sphere.
            if (a <= 1e-30f || disc < 0f || c > 0f) return r;

            // Far root of |o + t d| = 1 with o inside. The sphere is convex so that is the
            // only place the ray leaves it.
            t = (-b + MathF.Sqrt(disc)) / a;
        }
        else
        {
            // Outside the box there is nothing to correct against.
            if (MathF.Abs(local.X) > e.X || MathF.Abs(local.Y) > e.Y || MathF.Abs(local.Z) > e.Z) return r;

            // Each axis gives the distance to the wall the ray is heading towards; the nearest of
            // the three is where it leaves the box.
            t = float.MaxValue;

            t = MathF.Min(t, Exit(local.X, rl.X, e.X));
            t = MathF.Min(t, Exit(local.Y, rl.Y, e.Y));
            t = MathF.Min(t, Exit(local.Z, rl.Z, e.Z));

            // Only reached when all three direction components are near zero.
            if (t >= float.MaxValue) return r;
        }

        var hit   = local + rl * t;
        // Back to world space through the axes, relative to the centre, so the result is the
        // direction from the probe centre to the hit.
        var world = hit.X * p.AxisX + hit.Y * p.AxisY + hit.Z * p.AxisZ;

        if (world.LengthSquared <= 1e-20f) return r;

        return Vector3.Normalize(world);
    }

    private static float Exit(float o, float r, float h)
    {
        // A ray parallel to this pair of walls never reaches them, so this axis cannot limit the
        // exit.
        if (MathF.Abs(r) < 1e-20f) return float.MaxValue;

        return ((r > 0f ? h : -h) - o) / r;
    }

    private static float SmoothStep(float e0, float e1, float x)
    {
        // Equal edges would divide by zero; every caller here passes distinct edges.
        float u = Math.Clamp((x - e0) / (e1 - e0), 0f, 1f);

        return u * u * (3f - 2f * u);
    }

    // ----- the probes block -----------------------------------------------------------------

    /// <summary>
    /// Packs the records the way the GPU buffer is laid out: a header of four floats, then
    /// four vectors per probe.
    /// </summary>
    public static float[] PackRecords(ReadOnlySpan<ReflectionProbeVolume> probes)
    {
        // Probes past 32 are dropped silently, and the header count reflects only the ones packed.
        int n = Math.Min(probes.Length, MaxProbes);

        // Four header floats plus sixteen per probe, e.g. 3 probes give 52 floats.
        var f = new float[4 + n * Vec4PerProbe * 4];

        f[0] = n;
        f[1] = FaceSize;
        // The highest mip index, 7, not the level count.
        f[2] = MipLevels - 1;
        f[3] = EdgeFade;

        for (int k = 0; k < n; k++)
        {
            var p = probes[k];
            int o = 4 + k * Vec4PerProbe * 4;

            // Centre with the sphere flag, and the three axes scaled by their half extents.
            Put(f, o,      p.Center, p.Shape == ReflectionProbeShape.Sphere ? 1f : 0f);
            Put(f, o + 4,  p.AxisX,  p.HalfExtents.X);
            Put(f, o + 8,  p.AxisY,  p.HalfExtents.Y);
            Put(f, o + 12, p.AxisZ,  p.HalfExtents.Z);
        }

        return f;
    }

    private static void Put(float[] r, int o, Vector3 v, float w)
    {
        r[o]     = v.X;
        r[o + 1] = v.Y;
        r[o + 2] = v.Z;
        r[o + 3] = w;
    }

    // ----- mips and half floats -------------------------------------------------------------

    /// <summary>
    /// Builds the array the GPU storage is filled from, one per mip, every face of every
    /// probe, in half floats.
    ///
    /// Level zero is the baked 128x128x6, each level below is the average of the four above
    /// it in the same face and probe, so the chain is a mip chain in everything but the GPU.
    /// </summary>
    public static ushort[][] BuildLevels(float[] colors, int probes)
    {
        // colors must hold probes * 6 * 128 * 128 * 4 floats in the face-major order of the bake,
        // or the reads run short.
        int levels = MipLevels;
        int tilesPer = probes * 6;

        var result = new ushort[levels][];

        int size = FaceSize;
        var src = colors;

        for (int L = 0; L < levels; L++)
        {
            // The long cast keeps the product from overflowing int for many probes.
            var dst = new ushort[(long)tilesPer * size * size * 4];

            // NaNs and out of range values would poison a blend, clamp before rounding.
            for (long i = 0; i < dst.Length; i++) dst[i] = BitConverter.HalfToUInt16Bits(SafeHalf(src[i]));

            result[L] = dst;

            // The 1x1 level has nothing below it to average.
            if (L == levels - 1) break;

            int next = Math.Max(1, size / 2);
            var down = new float[(long)tilesPer * next * next * 4];

            for (int t = 0; t < tilesPer; t++)
            {
                long from = (long)t * size * size * 4;
                long to   = (long)t * next * next * 4;

                for (int j = 0; j < next; j++)
                for (int i = 0; i < next; i++)
                for (int c = 0; c < 4; c++)
                {
                    // A 2x2 box filter within one tile; since 128 halves evenly, every source
                    // texel is read exactly once.
                    float s = src[from + ((long)(2 * j)     * size + 2 * i) * 4 + c]
                            + src[from + ((long)(2 * j)     * size + 2 * i + 1) * 4 + c]
                            + src[from + ((long)(2 * j + 1) * size + 2 * i) * 4 + c]
                            + src[from + ((long)(2 * j + 1) * size + 2 * i + 1) * 4 + c];

                    down[to + ((long)j * next + i) * 4 + c] = s * 0.25f;
                }
            }

            src  = down;
            size = next;
        }

        return result;
    }

    /// <summary>
    /// 60000 sits just under the half float maximum of 65504, so clamped values never become
    /// infinity; non-finite input becomes 0.
    /// </summary>
    private static Half SafeHalf(float v) => float.IsFinite(v) ? (Half)Math.Clamp(v, -60000f, 60000f) : (Half)0f;
}
