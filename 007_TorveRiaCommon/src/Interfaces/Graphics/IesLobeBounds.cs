using OpenTK.Mathematics;

namespace TorveRia.Common.Interfaces.Graphics;

/// <summary>
/// Bounding of an IES lobe, for culling.<br />
/// The lobe is split into angular bins from the axis outward; each bin bounds its part of the lobe from its
/// radius and its two edge angles, so the resulting box is conservative.
/// </summary>
public static partial class IesLobeBounds
{
    /// <summary>
    /// BinDegrees times Bins must cover 180 degrees; Build hard-codes 2 degrees per bin to match.
    /// </summary>
    public const int        BinDegrees = 2;
    public const int        Bins       = 90;
    /// <summary>
    /// Radii are grown 5% before capping at 1 so the box stays conservative between sampled angles.
    /// </summary>
    public const float      Margin     = 1.05f;

    /// <summary>
    /// Incremented whenever the built lobes are cleared.
    /// </summary>
    static int _version;
    /// <summary>
    /// The version changes only when Clear removed at least one lobe, so callers can compare it to
    /// spot lost lobes.
    /// </summary>
    public static int       Version   => System.Threading.Volatile.Read(ref _version);

    /// <summary>
    /// The built lobes, one slot per tile.
    /// </summary>
    static readonly Lobe[] _entries = new Lobe[IesLightCode.MaxTile + 1];


    public sealed class Lobe
    {
        internal float[] Shape, CosA, CosE, Pa, Qa, Pe, Qe, Rho;
        internal float Scale;

        /// <summary>
        /// Precomputes, per bin, the radius (scaled shape with <see cref="Margin"/>, capped at 1), the cosines of the bin's
        /// two edge angles and the radius projected onto both edges.
        /// </summary>
        internal static Lobe Build(float[] shape, float scale)
        {
            var l = new Lobe
            {
                Shape = shape, Scale = scale,
                CosA = new float[Bins], CosE = new float[Bins], 
                Pa = new float[Bins], Qa = new float[Bins], Pe = new float[Bins], Qe = new float[Bins], Rho = new float[Bins]
            };
            const double H = 2.0 * System.Math.PI / 180.0;
            for (int b = 0; b < Bins; b++)
            {
                double a = b * H, e = (b + 1) * H;
                // A shape of 0.8 at scale 1 gives a radius of 0.84; anything reaching past 1 is
                // capped at the unit range.
                double rho = System.Math.Min(1.0, (double)(scale * shape[b] * Margin));
                l.Rho[b] = (float)rho;
                l.CosA[b] = (float)System.Math.Cos(a);   l.CosE[b] = (float)System.Math.Cos(e);
                l.Pa[b] = (float)(rho * System.Math.Cos(a));   l.Qa[b] = (float)(rho * System.Math.Sin(a));
                l.Pe[b] = (float)(rho * System.Math.Cos(e));   l.Qe[b] = (float)(rho * System.Math.Sin(e));
            }
            return l;
        }
    }

    /// <summary>
    /// Unknown tiles or bins report the full radius 1, the conservative choice for culling.
    /// </summary>
    public static float     RhoOf(int tile, int bin)
    { if (!TryGet(tile, out var l) || bin < 0 || bin >= Bins) return 1f; return l.Rho[bin]; }

    /// <summary>
    /// The pass state is per thread, so each thread clears and opens only its own buffers.
    /// </summary>
    public static void      BeginPass()  { var p = _pass ??= new(); System.Array.Clear(p.Shape); System.Array.Clear(p.Scale); p.Open = true; }
    public static void      AbandonPass() { if (_pass != null) _pass.Open = false; }

    public static void      Clear()
    {
        bool any = false;
        for (int i = 0; i < _entries.Length; i++)
            any |= System.Threading.Interlocked.Exchange(ref _entries[i], null) != null;
        if (any) System.Threading.Interlocked.Increment(ref _version);
    }

    public static float     ScaleOf(int tile)        => TryGet(tile, out var l) ? l.Scale : 0f;

    public static float     HalfShareAngle(int tile)
    { if (!TryGet(tile, out var l)) return float.NaN; for (int b = 0; b < Bins; b++) if (l.Shape[b] < 0.70710677f) return b * BinDegrees * (float)System.Math.PI / 180f; return (float)System.Math.PI; }


    /// <summary> Shape of a profile over <c>Bins</c> bins of <c>BinDegrees</c> each, from 0° to 180°. Each bin holds the square root
    /// of the largest share sampled at half-degree steps across it, both edges included, clamped to [0, 1].</summary>
    public static float[]   BuildShape(System.Func<int, double> shareAtHalfDegree)
    {
        var s = new float[Bins];
        const int F = 4; // half-degree steps per bin
        for (int b = 0; b < Bins; b++)
        {
            double m = 0.0;
            // Sample index 360 is 180 degrees; the upper edge of each bin is shared with the next
            // so no peak is missed.
            for (int k = b * F; k <= (b + 1) * F; k++) m = System.Math.Max(m, shareAtHalfDegree(System.Math.Min(k, 360)));
            // The square root turns a share into a radius; shares outside [0, 1] are clamped
            // first.
            s[b] = (float)System.Math.Sqrt(System.Math.Clamp(m, 0.0, 1.0));
        }
        return s;
    }



    /// <summary>
    /// Axis-aligned box around the lobe of a light at <paramref name="apex"/> pointing along <paramref name="dir"/>,
    /// reaching out to <paramref name="range"/>, cut off past <paramref name="cosOuter"/> and grown by <paramref name="apexRadius"/>.
    /// </summary>
    public static void LobeBox(Vector3 apex, Vector3 dir, float range,
        float cosOuter, Lobe lobe, float apexRadius,
        out Vector3 min, out Vector3 max)
    {
        float xHi = 0, yHi = 0, zHi = 0f;
        float xLo = 0, yLo = 0, zLo = 0f;

        
        // Clamping keeps the square roots below real for slightly unnormalised directions.
        var vx = System.Math.Clamp(dir.X, -1f, 1f);
        var vy = System.Math.Clamp(dir.Y, -1f, 1f);
        var vz = System.Math.Clamp(dir.Z, -1f, 1f);
        var vsx = System.MathF.Sqrt(System.MathF.Max(0f, 1f - vx * vx));
        var vsy = System.MathF.Sqrt(System.MathF.Max(0f, 1f - vy * vy));
        var vsz = System.MathF.Sqrt(System.MathF.Max(0f, 1f - vz * vz));

        var rho = lobe.Rho;
        for (int b = 0; b < Bins; b++)
        {
            // Bins run outward from the axis; stop once past the outer cone.
            if (lobe.CosA[b] < cosOuter) break;
            // The negated test also skips a NaN radius.
            if (!(rho[b] > 0f)) continue;
            Axis(lobe, b, vx, vsx, ref xHi, ref xLo);
            Axis(lobe, b, vy, vsy, ref yHi, ref yLo);
            Axis(lobe, b, vz, vsz, ref zHi, ref zLo);
        }

        var cRadius = new Vector3(System.MathF.Max(0f, apexRadius));
        min = apex - new Vector3(xLo, yLo, zLo) * range - cRadius;
        max = apex + new Vector3(xHi, yHi, zHi) * range + cRadius;
    }

    private static void Axis(Lobe lobe, int b, float d, float s, ref float hi, ref float lo)
    {
        // When the axis projection falls within the bin's angle range the full radius is reached;
        // otherwise the extreme lies on one of the two edges.
        float rho = d <= lobe.CosA[b] && d >= lobe.CosE[b]
            ? lobe.Rho[b]
            : System.MathF.Max(lobe.Pa[b] * d + lobe.Qa[b] * s, lobe.Pe[b] * d + lobe.Qe[b] * s);
        // The same test for the negative side of the axis, used for the lower bound.
        float rho2 = -d <= lobe.CosA[b] && -d >= lobe.CosE[b]
            ? lobe.Rho[b]
            : System.MathF.Max(-lobe.Pa[b] * d + lobe.Qa[b] * s, -lobe.Pe[b] * d + lobe.Qe[b] * s);
        if (rho  > hi) hi = rho;
        if (rho2 > lo) lo = rho2;
    }

    [System.ThreadStatic] private static Pass? _pass;
    private sealed class Pass
    {
        public bool Open;
        public readonly float[][] Shape = new float[IesLightCode.MaxTile + 1][];
        public readonly float[]   Scale = new float[IesLightCode.MaxTile + 1];
    }
}
