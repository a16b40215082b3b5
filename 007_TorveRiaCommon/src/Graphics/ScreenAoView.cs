using System;
using OpenTK.Mathematics;

namespace TorveRia.Common.Graphics
{
    /// <summary>
    /// The per-viewport screen-space AO snapshot: the previous frame's view-projection rows and
    /// depth-recovery constants the AO replay needs to reconstruct a world position from a pixel
    /// and its scene depth, plus camera-relative rows for callers that hold camera-relative
    /// positions. Inert (invalid) unless AO or reflections are on and the rows are finite.
    /// </summary>
    public readonly struct ScreenAoView : IEquatable<ScreenAoView>
    {
        private ScreenAoView(Vector4 row0, Vector4 row1, Vector4 row2, Vector4 row3,
                             Vector4 depth, float radiusUnits, float strength, bool rotate, bool reflections, int rays,
                             in CameraRelative rel)
        {
            RelRow0 = rel.Row0;
            RelRow1 = rel.Row1;
            RelRow2 = rel.Row2;
            RelRow3 = rel.Row3;
            Origin = rel.Origin;
            Reflections = reflections;
            // Negative ray counts are stored as 0, keeping Rays non-negative.
            Rays = Math.Max(0, rays);
            Row0 = row0; Row1 = row1; Row2 = row2; Row3 = row3;
            Depth = depth; RadiusUnits = radiusUnits; Strength = strength; Rotate = rotate;
        }

        /// <summary>Clip rows: the columns of the view-projection matrix, as floats.</summary>
        public Vector4 Row0 { get; }
        public Vector4 Row1 { get; }
        public Vector4 Row2 { get; }
        public Vector4 Row3 { get; }
        /// <summary>
        /// The camera origin O the Rel* rows are taken relative to (zero when the matrix cannot
        /// be inverted).
        /// </summary>
        public Vector3 Origin { get; }
        /// <summary>
        /// The reconstruction matrix in CAMERA-RELATIVE input: RelRow_i is the f64 product
        /// (Row_i,0, Row_i,1, Row_i,2, Row_i,3 + O.x*Row_i,0 + O.y*Row_i,1 + O.z*Row_i,2) as f32,
        /// so callers that still hold camera-relative positions use these rows instead.
        /// </summary>
        public Vector4 RelRow0 { get; }
        public Vector4 RelRow1 { get; }
        public Vector4 RelRow2 { get; }
        public Vector4 RelRow3 { get; }
        /// <summary>Depth-recovery vector: the projection's (M33, M43, M34, M44).</summary>
        public Vector4 Depth { get; }
        /// <summary>Sampling radius, world units.</summary>
        public float RadiusUnits { get; }
        /// <summary>AO multiplier strength; <= 0 is off.</summary>
        public float Strength { get; }
        public bool Rotate { get; }
        /// <summary>
        /// The reflection pass sources its rays from this snapshot; keeps the snapshot valid
        /// while AO itself is off.
        /// </summary>
        public bool Reflections { get; }

        /// <summary>Rays for the reflections this frame (0 = off); never negative.</summary>
        public int Rays { get; }

        /// <summary>The AO replay is on: positive strength and a positive, finite radius.</summary>
        public bool AoActive => RadiusUnits > 0f && Strength > 0f && float.IsFinite(RadiusUnits);

        /// <summary>
        /// Valid only while something consumes the snapshot. A zero Row3 would give clip w = 0 for
        /// every point, so it is rejected along with non-finite rows.
        /// </summary>
        public bool IsValid
        {
            get
            {
                if (AoActive || Reflections)
                    if (Row3 != Vector4.Zero && IsFinite(Row0) && IsFinite(Row1) && IsFinite(Row2) && IsFinite(Row3) && IsFinite(Depth))
                        return true;
                return false;
            }
        }

        /// <summary>
        /// The per-frame AO constants as a frame-UBO vector:
        /// <c>(1, radius, Clamp01(strength), rotate ? 1 : 0)</c> while AO is active, else zero.
        /// </summary>
        public Vector4 FrameParams => IsValid && AoActive
            ? new Vector4(1f, RadiusUnits, Math.Clamp(Strength, 0f, 1f), Rotate ? 1f : 0f)
            : Vector4.Zero;

        /// <summary>
        /// Builds a snapshot from the view-projection and projection matrices, computed in f64;
        /// the camera-relative rows are derived here as well.
        /// </summary>
        public static ScreenAoView From(in Matrix4d viewProjection, in Matrix4d projection,
                                        float radiusUnits, float strength, bool rotate,
                                        bool reflections = false, int rays = 0)
        {
            Matrix4d m = viewProjection;
            Matrix4d pm = projection;
            var rel = RelativeOf(m);
            return new ScreenAoView(
                Column(m, 0), Column(m, 1), Column(m, 2), Column(m, 3),
                new Vector4((float)pm.M33, (float)pm.M43, (float)pm.M34, (float)pm.M44),
                radiusUnits, strength, rotate, reflections, rays,
                rel);
        }

        /// <summary>
        /// Rebuilds the camera-relative part so copies carry it without recomputing from a matrix.
        /// </summary>
        private CameraRelative Relative => new CameraRelative(RelRow0, RelRow1, RelRow2, RelRow3, Origin);

        /// <summary>
        /// Takes the rows, depth vector and camera-relative rows of <paramref name="snapshot"/>,
        /// keeping this snapshot's AO and reflection settings.
        /// </summary>
        public ScreenAoView WithProjectionOf(in ScreenAoView snapshot)
            => new ScreenAoView(snapshot.Row0, snapshot.Row1, snapshot.Row2,
                                snapshot.Row3, snapshot.Depth,
                                RadiusUnits, Strength, Rotate, Reflections, Rays,
                                snapshot.Relative);

        /// <summary>
        /// Rows, origin and camera-relative rows are carried over unchanged; only the reflections
        /// flag differs.
        /// </summary>
        public ScreenAoView WithReflections(bool reflections)
            => new ScreenAoView(Row0, Row1, Row2, Row3, Depth,
                                RadiusUnits, Strength, Rotate, reflections, Rays,
                                Relative);

        /// <summary>
        /// Column c of m becomes "row" c, so that Row_i dot (world, 1) gives clip component i under
        /// the row-vector convention.
        /// </summary>
        private static Vector4 Column(in Matrix4d m, int c) => new Vector4(
            (float)m[0, c], (float)m[1, c], (float)m[2, c], (float)m[3, c]);

        /// <summary>Eye distance for an NDC depth, from the <see cref="Depth"/> vector.</summary>
        public float DistanceFromNdc(float ndcZ)
        {
            // Example: with Depth = (-2, -3, -1, 0), ndcZ -1 gives 1 and ndcZ 1 gives 3.
            float den = ndcZ * Depth.Z - Depth.X;
            // A vanishing denominator means the depth is degenerate: report it as infinitely far.
            if (MathF.Abs(den) < 1e-12f) return float.PositiveInfinity;
            return -(Depth.Y - ndcZ * Depth.W) / den;
        }

        /// <summary>
        /// The origin is folded into the translation term in double before the single cast. RelRow
        /// dot (p - O, 1) then equals Row dot (p, 1) without float cancellation on large
        /// coordinates.
        /// </summary>
        private static Vector4 RelColumn(in Matrix4d m, int c, Vector3 o) => new Vector4(
            (float)m[0, c], (float)m[1, c], (float)m[2, c],
            (float)(m[3, c] + o.X * m[0, c] + o.Y * m[1, c] + o.Z * m[2, c]));

        private readonly struct CameraRelative
        {
            public CameraRelative(Vector4 r0, Vector4 r1, Vector4 r2, Vector4 r3, Vector3 origin)
            {
                Row0 = r0; Row1 = r1; Row2 = r2; Row3 = r3; Origin = origin;
            }
            public Vector4 Row0 { get; }
            public Vector4 Row1 { get; }
            public Vector4 Row2 { get; }
            public Vector4 Row3 { get; }
            public Vector3 Origin { get; }
        }

        private static CameraRelative RelativeOf(in Matrix4d vp)
        {
            // The origin is recovered from the inverse matrix; it stays zero when the matrix is
            // singular or the result is not finite.
            Vector3 origin = Vector3.Zero;
            try
            {
                Matrix4d inv = Matrix4d.Invert(vp);
                // This is the clip point (0, 0, -1, 1) pushed through the inverse, as a row vector
                // times the inverse's third and fourth rows.
                double tx = -inv.M31 + inv.M41, ty = -inv.M32 + inv.M42, tz = -inv.M33 + inv.M43, w = -inv.M34 + inv.M44;
                // A w near zero or a non-finite result leaves the origin at zero, so the relative
                // rows equal the plain rows.
                if (Math.Abs(w) > 1e-30)
                {
                    var o = new Vector3((float)(tx / w), (float)(ty / w), (float)(tz / w));
                    if (float.IsFinite(o.X) && float.IsFinite(o.Y) && float.IsFinite(o.Z))
                        origin = o;
                }
            }
            catch (InvalidOperationException) { }
            return new CameraRelative(
                RelColumn(vp, 0, origin), RelColumn(vp, 1, origin),
                RelColumn(vp, 2, origin), RelColumn(vp, 3, origin), origin);
        }

        private static CameraRelative RelativeOf(Vector4 r0, Vector4 r1, Vector4 r2, Vector4 r3)
        {
            return RelativeOf(new Matrix4d(
                r0.X, r1.X, r2.X, r3.X,
                r0.Y, r1.Y, r2.Y, r3.Y,
                r0.Z, r1.Z, r2.Z, r3.Z,
                r0.W, r1.W, r2.W, r3.W));
        }

        /// <summary>Clip position for a camera-relative offset (relRow dot (rel, 1)).</summary>
        public Vector4 ClipRelative(Vector3 relative) => new Vector4(
            Vector4.Dot(RelRow0, new Vector4(relative, 1f)),
            Vector4.Dot(RelRow1, new Vector4(relative, 1f)),
            Vector4.Dot(RelRow2, new Vector4(relative, 1f)),
            Vector4.Dot(RelRow3, new Vector4(relative, 1f)));

        /// <summary>Clip position for a world position (row dot (world, 1)).</summary>
        public Vector4 Clip(Vector3 world) => new Vector4(
            Vector4.Dot(Row0, new Vector4(world, 1f)),
            Vector4.Dot(Row1, new Vector4(world, 1f)),
            Vector4.Dot(Row2, new Vector4(world, 1f)),
            Vector4.Dot(Row3, new Vector4(world, 1f)));

        private static bool IsFinite(Vector4 v) => float.IsFinite(v.X) && float.IsFinite(v.Y) && float.IsFinite(v.Z) && float.IsFinite(v.W);

        /// <summary>
        /// Rel rows and Origin are not compared. Every builder here takes them from the same source
        /// as Row0..Row3.
        /// </summary>
        public bool Equals(ScreenAoView other)
            => Row0 == other.Row0 && Row1 == other.Row1 && Row2 == other.Row2 && Row3 == other.Row3
               && Depth == other.Depth && RadiusUnits.Equals(other.RadiusUnits) && Strength.Equals(other.Strength)
               && Rotate == other.Rotate && Reflections == other.Reflections && Rays == other.Rays;

        public override bool Equals(object? obj) => obj is ScreenAoView other && Equals(other);

        /// <summary>
        /// Nested because HashCode.Combine takes at most eight values. It hashes the same fields
        /// Equals compares.
        /// </summary>
        public override int GetHashCode()
            => HashCode.Combine(HashCode.Combine(Row0, Row1, Row2, Row3), Depth, RadiusUnits, Strength, Rotate,
                                HashCode.Combine(Reflections, Rays));
    }
}
