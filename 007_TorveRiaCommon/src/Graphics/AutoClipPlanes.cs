/*
 * Picks near and far clip distances for a camera from the axis-aligned bounds of scene geometry,
 * and contains the geometry helpers that feed those bounds. ClipBoundsSet stores world-space boxes
 * in one flat array; its Query pass yields the nearest box outside the eye, whether the eye sits
 * inside any box, and the farthest box corner. AutoClipPlanes.Near turns the nearest distance into
 * a near plane via the frustum corner cosine, and Far widens the far plane from the farthest
 * distance and the near plane. ClipDistanceCarry keeps a clearance measured at one eye position
 * usable after the eye moves, through ProbeBound.
 */
using System;
using System.Collections.Generic;
using OpenTK.Mathematics;

namespace TorveRia.Common.Graphics;

public static class AutoClipPlanes
{
    public const double MinNear = 0.05;
    public const double NearShare = 0.5;
    public const double MinFar = 30_000_000.0;
    public const double FarMargin = 1.25;
    public const double MinFarToNear = 1000.0;
    public const double LegacyNearCap = 10.0;
    public const int RefreshRoundFrames = 15;
    public const int MaxRefreshPerFrame = 2048;

    /// <summary>
    /// Each switch is read once at type initialization and is on only when the variable is exactly
    /// "1".
    /// </summary>
    public static bool DisabledByEnv { get; } =
        Environment.GetEnvironmentVariable("LS_DISABLE_AUTO_CLIP") == "1";

    public static bool InsideProbeDisabledByEnv { get; } =
        Environment.GetEnvironmentVariable("LS_DISABLE_AUTO_CLIP_INSIDE_PROBE") == "1";

    public static bool CarryDisabledByEnv { get; } =
        Environment.GetEnvironmentVariable("LS_DISABLE_AUTO_CLIP_CARRY") == "1";

    public static bool NearByProbeDisabledByEnv { get; } =
        Environment.GetEnvironmentVariable("LS_DISABLE_AUTO_CLIP_NEAR_PROBE") == "1";

    /// <summary>
    /// A tenth of the orbit distance, held between MinNear and the cap; for example orbit 50 gives
    /// 5, and orbit 500 gives 50, which the default cap cuts to 10.
    /// </summary>
    public static double LegacyNear(double orbitDistance, double cap = LegacyNearCap)
    {
        if (double.IsNaN(orbitDistance) || orbitDistance < 0.0) orbitDistance = 0.0;
        if (double.IsNaN(cap) || cap <= 0.0) cap = LegacyNearCap;
        return Math.Min(Math.Max(orbitDistance * 0.10, MinNear), cap);
    }

    /// <summary>
    /// Cosine of the angle between the view axis and a frustum corner ray, whose direction is
    /// (half, tanVert, 1) before normalizing. fovY is capped just under pi so the tangent stays
    /// finite; bad input yields 1.0, which makes Near fall back to plain depth.
    /// </summary>
    public static double CosHalfDiagonal(double fovY, double aspect)
    {
        if (double.IsNaN(fovY) || fovY <= 0.0) return 1.0;
        if (double.IsNaN(aspect) || aspect <= 0.0) aspect = 1.0;
        var half = Math.Tan(Math.Min(fovY, Math.PI * 0.999) * 0.5);
        var tanVert = half * aspect;
        return 1.0 / Math.Sqrt(1.0 + tanVert * tanVert + half * half);
    }

    /// <summary>
    /// A point at distance d along a corner ray lies at depth d·cos, so half of that depth keeps
    /// the nearest outside box clear of the plane. For example, nearestOutside 100 with cos 0.8
    /// gives 40. Being inside a box caps the result by LegacyNear: orbit 50 turns 40 into 5.
    /// </summary>
    public static double Near(double nearestOutside, bool insideAny, double cosHalfDiagonal, double orbitDistance)
    {
        if (double.IsNaN(cosHalfDiagonal) || cosHalfDiagonal <= 0.0 || cosHalfDiagonal > 1.0)
            cosHalfDiagonal = 1.0;
        var legacyNear = LegacyNear(orbitDistance);
        var haveOutside = !double.IsNaN(nearestOutside) && !double.IsInfinity(nearestOutside);
        if (!haveOutside && !insideAny) return legacyNear;
        var candidate = haveOutside ? nearestOutside * cosHalfDiagonal * 0.5 : double.PositiveInfinity;
        if (insideAny) candidate = Math.Min(candidate, legacyNear);
        if (double.IsNaN(candidate) || double.IsInfinity(candidate)) candidate = legacyNear;
        return Math.Max(candidate, MinNear);
    }

    /// <summary>
    /// A positive finite insideBound is folded into nearestOutside as one more clearance, and
    /// insideAny is cleared so the legacy cap no longer applies. An infinite bound only clears
    /// insideAny.
    /// </summary>
    public static double Near(double nearestOutside, bool insideAny, double insideBound,
        double cosHalfDiagonal, double orbitDistance)
    {
        if (insideAny && !double.IsNaN(insideBound) && insideBound > 0.0)
        {
            if (!double.IsInfinity(insideBound))
                nearestOutside = double.IsNaN(nearestOutside) ? insideBound : Math.Min(nearestOutside, insideBound);
            insideAny = false;
        }
        return Near(nearestOutside, insideAny, cosHalfDiagonal, orbitDistance);
    }

    /// <summary>
    /// Clearance measured from probeEye shrinks by no more than the distance the eye has since
    /// moved (triangle inequality). Probe 10 with a move of 3 leaves 7; a move of 10 or more gives
    /// NaN, meaning no bound.
    /// </summary>
    public static double ProbeBound(double probeDistance, in Vector3d probeEye, in Vector3d eye)
    {
        if (double.IsNaN(probeDistance) || probeDistance <= 0.0) return double.NaN;
        if (double.IsPositiveInfinity(probeDistance)) return double.PositiveInfinity;
        var bound = probeDistance - (eye - probeEye).Length;
        return bound > 0.0 ? bound : double.NaN;
    }

    /// <summary>
    /// Smallest singular value of the upper-left 3x3 part of m. The rows form a symmetric Gram
    /// matrix, with squared row lengths n1..n3 on the diagonal and row dot products p, q, r off it.
    /// Its least eigenvalue comes from the closed trigonometric solution of the cubic.
    /// </summary>
    public static double MinStretch(in Matrix4d m)
    {
        var a1 = m.M11; var a2 = m.M12; var a3 = m.M13;
        var b1 = m.M21; var b2 = m.M22; var b3 = m.M23;
        var c1 = m.M31; var c2 = m.M32; var c3 = m.M33;

        const double p1 = 1e-9;
        const double p2 = 1e-30;
        const double p3 = 1e-24;
        var n1 = a1 * a1 + a2 * a2 + a3 * a3;
        var n2 = b1 * b1 + b2 * b2 + b3 * b3;
        var n3 = c1 * c1 + c2 * c2 + c3 * c3;
        var p = a1 * b1 + a2 * b2 + a3 * b3;
        var q = a1 * c1 + a2 * c2 + a3 * c3;
        var r = b1 * c1 + b2 * c2 + b3 * c3;
        var normSum = n1 + n2 + n3;
        if (double.IsNaN(normSum) || double.IsInfinity(normSum)) return 0.0;

        double lambdaMin;
        var trace2 = p * p + q * q + r * r;
        // Off-diagonal terms that are negligible against the diagonal mean the Gram matrix is
        // already diagonal, so its least eigenvalue is the smallest squared row length.
        if (trace2 <= p2 * (n1 * n1 + n2 * n2 + n3 * n3))
        {
            lambdaMin = Math.Min(n1, Math.Min(n2, n3));
        }
        else
        {
            var mean = normSum / 3.0;
            var norm = Math.Sqrt(((n1 - mean) * (n1 - mean) + (n2 - mean) * (n2 - mean)
                + (n3 - mean) * (n3 - mean) + 2.0 * trace2) / 6.0);
            var x1 = (n1 - mean) / norm;
            var x2 = (n2 - mean) / norm;
            var x3 = (n3 - mean) / norm;
            var y = p / norm;
            var z = q / norm;
            var w = r / norm;

            var halfDet = (x1 * (x2 * x3 - w * w)
                - y * (y * x3 - w * z)
                + z * (y * w - x2 * z)) / 2.0;
            // Rounding can push halfDet slightly outside [-1, 1], so it is clamped before Acos;
            // the angle shifted by 2π/3 selects the smallest of the three roots.
            var phi = halfDet <= -1.0 ? Math.PI / 3.0
                : halfDet >= 1.0 ? 0.0
                : Math.Acos(halfDet) / 3.0;
            lambdaMin = mean + 2.0 * norm * Math.Cos(phi + 2.0 * Math.PI / 3.0);
        }

        var normMax = Math.Max(n1, Math.Max(n2, n3));
        // Shaves a relative margin so round-off never overstates the stretch. Near-singular or
        // non-finite matrices report 0.
        lambdaMin -= p1 * normMax;
        return lambdaMin > p3 * normMax && lambdaMin > 0.0 ? Math.Sqrt(lambdaMin) : 0.0;
    }

    /// <summary>
    /// Tests the point's Voronoi regions in turn: vertex a, vertex b, edge ab, vertex c, edge ac,
    /// edge bc, then the face interior. Each region is decided by dot products against the edges.
    /// </summary>
    public static double PointTriangleDistanceSquared(in Vector3d p,
        in Vector3d a, in Vector3d b, in Vector3d c)
    {
        var ab = b - a;
        var ac = c - a;
        var ap = p - a;
        var d1 = Vector3d.Dot(ab, ap);
        var d2 = Vector3d.Dot(ac, ap);
        if (d1 <= 0.0 && d2 <= 0.0) return ap.LengthSquared;

        var bp = p - b;
        var d3 = Vector3d.Dot(ab, bp);
        var d4 = Vector3d.Dot(ac, bp);
        if (d3 >= 0.0 && d4 <= d3) return bp.LengthSquared;

        var vc = d1 * d4 - d3 * d2;
        if (vc <= 0.0 && d1 >= 0.0 && d3 <= 0.0)
        {
            var t = d1 / (d1 - d3);
            return (ap - t * ab).LengthSquared;
        }

        var cp = p - c;
        var d5 = Vector3d.Dot(ab, cp);
        var d6 = Vector3d.Dot(ac, cp);
        if (d6 >= 0.0 && d5 <= d6) return cp.LengthSquared;

        var vb = d5 * d2 - d1 * d6;
        if (vb <= 0.0 && d2 >= 0.0 && d6 <= 0.0)
        {
            var t = d2 / (d2 - d6);
            return (ap - t * ac).LengthSquared;
        }

        var va = d3 * d6 - d5 * d4;
        if (va <= 0.0 && (d4 - d3) >= 0.0 && (d5 - d6) >= 0.0)
        {
            var t = (d4 - d3) / ((d4 - d3) + (d5 - d6));
            return (bp - t * (c - b)).LengthSquared;
        }

        var denom = va + vb + vc;
        // A zero or NaN barycentric denominator means a degenerate triangle, so the distance falls
        // back to the nearest of the three edges.
        if (!(Math.Abs(denom) > 0.0))
        {
            return Math.Min(PointSegmentDistanceSquared(p, a, b),
                Math.Min(PointSegmentDistanceSquared(p, b, c),
                    PointSegmentDistanceSquared(p, a, c)));
        }
        var vt = vb / denom;
        var wt = vc / denom;
        return (ap - ab * vt - ac * wt).LengthSquared;
    }

    public static double PointSegmentDistanceSquared(in Vector3d p, in Vector3d a, in Vector3d b)
    {
        var ab = b - a;
        var denom = ab.LengthSquared;
        var t = denom > 0.0 ? Math.Clamp(Vector3d.Dot(p - a, ab) / denom, 0.0, 1.0) : 0.0;
        return (p - (a + t * ab)).LengthSquared;
    }

    /// <summary>
    /// Never below MinFar. For example, farthest 1e8 gives 1.25e8, and near 50,000 forces at least
    /// 5e7 to keep the far/near ratio at 1000 or more.
    /// </summary>
    public static double Far(double farthest, double near)
    {
        var far = MinFar;
        if (!double.IsNaN(farthest) && !double.IsInfinity(farthest) && farthest > 0.0)
            far = Math.Max(far, farthest * FarMargin);
        if (!double.IsNaN(near) && near > 0.0)
            far = Math.Max(far, near * MinFarToNear);
        return far;
    }

    /// <summary>
    /// Per-axis gap outside the box, zero on axes where the point lies within the slab; a point
    /// inside the box gives 0.
    /// </summary>
    public static double DistanceToBox(in Vector3d p, in Vector3d min, in Vector3d max)
    {
        var dx = Math.Max(Math.Max(min.X - p.X, 0.0), p.X - max.X);
        var dy = Math.Max(Math.Max(min.Y - p.Y, 0.0), p.Y - max.Y);
        var dz = Math.Max(Math.Max(min.Z - p.Z, 0.0), p.Z - max.Z);
        return Math.Sqrt(dx * dx + dy * dy + dz * dz);
    }

    /// <summary>
    /// Distance to the box corner farthest from p, which is the larger offset on each axis.
    /// </summary>
    public static double FarthestInBox(in Vector3d p, in Vector3d min, in Vector3d max)
    {
        var dx = Math.Max(Math.Abs(p.X - min.X), Math.Abs(p.X - max.X));
        var dy = Math.Max(Math.Abs(p.Y - min.Y), Math.Abs(p.Y - max.Y));
        var dz = Math.Max(Math.Abs(p.Z - min.Z), Math.Abs(p.Z - max.Z));
        return Math.Sqrt(dx * dx + dy * dy + dz * dz);
    }

    /// <summary>
    /// Treats m as row-vector style, with translation in M41..M43. The center is transformed fully,
    /// while the half extents go through absolute values of the linear part, giving the tightest
    /// axis-aligned box around the transformed box.
    /// </summary>
    public static void WorldBounds(in Vector3d localMin, in Vector3d localMax, in Matrix4d m,
        out Vector3d worldMin, out Vector3d worldMax)
    {
        var center = (localMin + localMax) * 0.5;
        var half = (localMax - localMin) * 0.5;
        var c = new Vector3d(
            center.X * m.M11 + center.Y * m.M21 + center.Z * m.M31 + m.M41,
            center.X * m.M12 + center.Y * m.M22 + center.Z * m.M32 + m.M42,
            center.X * m.M13 + center.Y * m.M23 + center.Z * m.M33 + m.M43);
        var e = new Vector3d(
            half.X * Math.Abs(m.M11) + half.Y * Math.Abs(m.M21) + half.Z * Math.Abs(m.M31),
            half.X * Math.Abs(m.M12) + half.Y * Math.Abs(m.M22) + half.Z * Math.Abs(m.M32),
            half.X * Math.Abs(m.M13) + half.Y * Math.Abs(m.M23) + half.Z * Math.Abs(m.M33));
        worldMin = c - e;
        worldMax = c + e;
    }

    /// <summary>
    /// Size of one frame's share when cycling through count items in about RefreshRoundFrames
    /// frames. For example, 100 gives ceil(100/15) = 7; the share stays between 1 and
    /// MaxRefreshPerFrame.
    /// </summary>
    public static int RefreshPortion(int count)
    {
        if (count <= 0) return 0;
        var portion = (count + RefreshRoundFrames - 1) / RefreshRoundFrames;
        return Math.Max(1, Math.Min(portion, MaxRefreshPerFrame));
    }

    /// <summary>
    /// Positions where same reports a change become stale, and every index past the end of previous
    /// is stale too. A null previous marks all of fresh, while previous entries beyond fresh's
    /// length are ignored.
    /// </summary>
    public static void CollectStaleIndices<T>(IReadOnlyList<T>? previous, IReadOnlyList<T>? fresh,
        Func<T, T, bool> same, List<int> stale)
    {
        stale.Clear();
        if (fresh is null) return;
        var count = fresh.Count;
        var comparable = previous is null ? 0 : Math.Min(previous.Count, count);
        for (int i = 0; i < comparable; i++)
            if (!same(previous![i], fresh[i])) stale.Add(i);
        for (int i = comparable; i < count; i++) stale.Add(i);
    }
}

/// <summary>
/// Keeps a known clear distance around a recorded eye position, shrinking it as new boxes are noted
/// and reporting how much of it still holds at the current eye. NaN in _base means nothing is
/// known.
/// </summary>
public sealed class ClipDistanceCarry
{
    double _base = double.NaN;
    Vector3d _eye;

    public bool Active => !double.IsNaN(_base);

    public void Know(double distance, in Vector3d eye)
    {
        if (double.IsNaN(distance) || double.IsInfinity(distance) || distance <= 0.0)
        {
            _base = double.NaN;
            return;
        }
        _base = distance;
        _eye = eye;
    }

    public void Forget() => _base = double.NaN;

    /// <summary>
    /// New geometry can only shorten the clearance, down to its distance from the recorded eye. A
    /// box that holds that eye (distance 0) drops the carry altogether.
    /// </summary>
    public void NoteBox(in Vector3d min, in Vector3d max)
    {
        if (double.IsNaN(_base)) return;
        var travel = AutoClipPlanes.DistanceToBox(_eye, min, max);
        if (double.IsNaN(travel) || travel <= 0.0)
        {
            _base = double.NaN;
            return;
        }
        if (travel < _base) _base = travel;
    }

    public double BoundAt(in Vector3d eye)
        => double.IsNaN(_base) ? double.NaN : AutoClipPlanes.ProbeBound(_base, _eye, eye);
}

/// <summary>
/// Indexed set of axis-aligned boxes, with each slot at offset i·6 holding min xyz then max xyz.
/// </summary>
public sealed class ClipBoundsSet
{
    /// <summary>
    /// Reversed comparison, so the priority queue dequeues the largest squared distance first and
    /// acts as a bounded max-heap.
    /// </summary>
    static readonly IComparer<double> FarthestFirst = Comparer<double>.Create((a, b) => b.CompareTo(a));

    // A volume is six doubles. A NaN minimum marks it empty.
    double[] _box = new double[64 * 6];

    public int Count { get; private set; }

    public int Capacity => _box.Length / 6;

    /// <summary>
    /// Growth at least doubles capacity and keeps existing slots. Slots from the old Count up to
    /// the new one are always marked empty, so shrinking and regrowing never exposes stale boxes.
    /// </summary>
    public void Resize(int count)
    {
        if (count < 0) count = 0;
        if (count * 6 > _box.Length)
        {
            var next = new double[Math.Max(count, Capacity * 2) * 6];
            Array.Copy(_box, next, Count * 6);
            _box = next;
        }
        for (var i = Count; i < count; i++) SetEmpty(i);
        Count = count;
    }

    public void Set(int i, in Vector3d min, in Vector3d max)
    {
        if ((uint)i >= (uint)Count) return;
        // The negated comparison also catches NaN; inverted, NaN or infinite bounds empty the slot
        // rather than storing it. An index outside Count is ignored.
        if (!(min.X <= max.X && min.Y <= max.Y && min.Z <= max.Z)
            || double.IsInfinity(min.X) || double.IsInfinity(max.X)
            || double.IsInfinity(min.Y) || double.IsInfinity(max.Y)
            || double.IsInfinity(min.Z) || double.IsInfinity(max.Z))
        {
            SetEmpty(i);
            return;
        }
        var k = i * 6;
        _box[k] = min.X; _box[k + 1] = min.Y; _box[k + 2] = min.Z;
        _box[k + 3] = max.X; _box[k + 4] = max.Y; _box[k + 5] = max.Z;
    }

    /// <summary>
    /// Exact component equality, so any change of bounds reports false; an empty slot never holds.
    /// </summary>
    public bool Holds(int i, in Vector3d min, in Vector3d max)
        => TryGet(i, out var m, out var M) && m == min && M == max;

    public bool TryGet(int i, out Vector3d min, out Vector3d max)
    {
        min = max = default;
        if ((uint)i >= (uint)Count) return false;
        var k = i * 6;
        if (double.IsNaN(_box[k])) return false;
        min = new Vector3d(_box[k], _box[k + 1], _box[k + 2]);
        max = new Vector3d(_box[k + 3], _box[k + 4], _box[k + 5]);
        return true;
    }

    /// <summary>
    /// Collects boxes whose nearest point is within radius of eye, including any box that contains
    /// eye.
    /// </summary>
    public void CollectNear(in Vector3d eye, double radius, List<int> result)
    {
        result.Clear();
        var r2 = radius * radius;
        var box = _box;
        for (var i = 0; i < Count; i++)
        {
            var k = i * 6;
            if (double.IsNaN(box[k])) continue;
            var dx = box[k] - eye.X; if (dx < 0) { dx = eye.X - box[k + 3]; if (dx < 0) dx = 0; }
            var dy = box[k + 1] - eye.Y; if (dy < 0) { dy = eye.Y - box[k + 4]; if (dy < 0) dy = 0; }
            var dz = box[k + 2] - eye.Z; if (dz < 0) { dz = eye.Z - box[k + 5]; if (dz < 0) dz = 0; }
            if (dx * dx + dy * dy + dz * dz <= r2) result.Add(i);
        }
    }

    /// <summary>
    /// Boxes containing eye are always kept. Among boxes within radius, only the maxOutside closest
    /// survive: once the heap is full, a closer box replaces the current farthest. The output is
    /// sorted by index.
    /// </summary>
    public void CollectNearest(in Vector3d eye, double radius, int maxOutside, List<int> result)
    {
        result.Clear();
        if (maxOutside < 0) maxOutside = 0;
        var r2 = radius * radius;
        var box = _box;
        var candidates = new PriorityQueue<int, double>(Math.Min(maxOutside, 4096) + 1, FarthestFirst);
        for (var i = 0; i < Count; i++)
        {
            var k = i * 6;
            if (double.IsNaN(box[k])) continue;
            var dx = box[k] - eye.X; if (dx < 0) { dx = eye.X - box[k + 3]; if (dx < 0) dx = 0; }
            var dy = box[k + 1] - eye.Y; if (dy < 0) { dy = eye.Y - box[k + 4]; if (dy < 0) dy = 0; }
            var dz = box[k + 2] - eye.Z; if (dz < 0) { dz = eye.Z - box[k + 5]; if (dz < 0) dz = 0; }
            var d2 = dx * dx + dy * dy + dz * dz;
            if (d2 <= 0) result.Add(i);
            else if (d2 > r2 || maxOutside == 0) { }
            else if (candidates.Count < maxOutside) candidates.Enqueue(i, d2);
            else if (candidates.TryPeek(out _, out var worst) && d2 < worst)
                candidates.EnqueueDequeue(i, d2);
        }
        while (candidates.TryDequeue(out var idx, out _)) result.Add(idx);
        result.Sort();
    }

    public void SetEmpty(int i)
    {
        // Bounded by the array rather than Count, so slots between Count and Capacity can be
        // emptied as well.
        if ((uint)(i * 6) >= (uint)_box.Length) return;
        _box[i * 6] = double.NaN;
    }

    public void Query(in Vector3d eye, out double nearestOutside, out bool insideAny, out double farthest)
        => Query(eye, out nearestOutside, out insideAny, out farthest, null);

    public void Query(in Vector3d eye, out double nearestOutside, out bool insideAny, out double farthest,
        List<int>? inside)
        => Query(eye, -1, out nearestOutside, out insideAny, out farthest, inside, null);

    /// <summary>
    /// A negative nearRadius or a null near list sets nearSq to -1, which no distance can meet.
    /// Boxes within nearRadius go to near instead of counting toward nearestBeyond, and farthest
    /// covers every non-empty box, including ones containing eye. Empty sets give +infinity and
    /// NaN.
    /// </summary>
    public void Query(in Vector3d eye, double nearRadius, out double nearestBeyond, out bool insideAny,
        out double farthest, List<int>? inside, List<int>? near)
    {
        inside?.Clear();
        near?.Clear();
        var nearSq = nearRadius >= 0.0 && near is not null ? nearRadius * nearRadius : -1.0;
        var nearest = double.PositiveInfinity;
        insideAny = false;
        farthest = double.NaN;
        var nearestBeyondSq = double.PositiveInfinity;
        var farthestSq = -1.0;
        var box = _box;
        for (int i = 0, k = 0; i < Count; i++, k += 6)
        {
            if (double.IsNaN(box[k])) continue;
            var minX = box[k]; var minY = box[k + 1]; var minZ = box[k + 2];
            var maxX = box[k + 3]; var maxY = box[k + 4]; var maxZ = box[k + 5];

            var dx = minX - eye.X;
            if (dx < 0.0) { dx = eye.X - maxX; if (dx < 0.0) dx = 0.0; }
            var dy = minY - eye.Y;
            if (dy < 0.0) { dy = eye.Y - maxY; if (dy < 0.0) dy = 0.0; }
            var dz = minZ - eye.Z;
            if (dz < 0.0) { dz = eye.Z - maxZ; if (dz < 0.0) dz = 0.0; }
            var distanceSq = dx * dx + dy * dy + dz * dz;
            if (distanceSq <= 0.0)
            {
                insideAny = true;
                inside?.Add(i);
            }
            else if (distanceSq <= nearSq) near!.Add(i);
            else if (distanceSq < nearestBeyondSq) nearestBeyondSq = distanceSq;

            var ax = Math.Max(Math.Abs(eye.X - minX), Math.Abs(eye.X - maxX));
            var ay = Math.Max(Math.Abs(eye.Y - minY), Math.Abs(eye.Y - maxY));
            var az = Math.Max(Math.Abs(eye.Z - minZ), Math.Abs(eye.Z - maxZ));
            var far = ax * ax + ay * ay + az * az;
            if (far > farthestSq) farthestSq = far;
        }
        if (!double.IsInfinity(nearestBeyondSq)) nearest = Math.Sqrt(nearestBeyondSq);
        if (farthestSq >= 0.0) farthest = Math.Sqrt(farthestSq);
        nearestBeyond = nearest;
    }

    /// <summary>
    /// An empty or out-of-range slot counts as infinitely far, so it never lowers a minimum.
    /// </summary>
    public double DistanceTo(int i, in Vector3d eye)
    {
        if (!TryGet(i, out var min, out var max)) return double.PositiveInfinity;
        return AutoClipPlanes.DistanceToBox(eye, min, max);
    }

    /// <summary>
    /// measured runs parallel to near by position; entries flagged true are skipped, and a short or
    /// null list treats the rest as unmeasured. The result combines those exact distances with the
    /// beyond-radius minimum from Query.
    /// </summary>
    public double NearestUnmeasured(in Vector3d eye, double nearestBeyond, List<int>? near, List<bool>? measured)
    {
        var best = nearestBeyond;
        if (near is null) return best;
        for (int k = 0; k < near.Count; k++)
        {
            if (measured is not null && k < measured.Count && measured[k]) continue;
            var d = DistanceTo(near[k], eye);
            if (d < best) best = d;
        }
        return best;
    }
}
