using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Threading;
using TorveRia.Common.Interfaces.Graphics;
using OpenTK.Mathematics;

namespace TorveRia.Common.Graphics;

/// <summary>
/// Packing, hashing and matching rules shared by the light bake and its lookups.
/// </summary>
public static class BakedLightRules
{
    public const int EntriesPerCell = 16;
    /// <summary>
    /// Entry ids 65533 to 65535 are reserved markers, so real fixture indices stop below them;
    /// MaxFixtures matches the lowest marker.
    /// </summary>
    public const int EmptyId = 65535;
    public const int ScaleId = 65534;
    public const int HiddenId = 65533;
    public const int MaxFixtures = 65533;
    public const float DefaultCellUnits = 100f;
    public const int NormalStepDivisor = 8;
    public const int MaxCells = 6000000;
    public const int CoordBits = 20;
    /// <summary>
    /// Largest value that fits in CoordBits bits (2^20 - 1); coordinates are clamped to 0..CoordMax
    /// before packing.
    /// </summary>
    public const int CoordMax = 1048575;
    /// <summary>
    /// A slot whose high key word equals this is empty; a real key never has it because the axis
    /// bits top out at 5 &lt;&lt; 28.
    /// </summary>
    public const uint EmptyKeyHi = 0xFFFFFFFFu;
    /// <summary>
    /// The GPU blob header is 4 uvec4, i.e. 16 uints, before the key slots begin.
    /// </summary>
    public const int HeaderVec4 = 4;
    public const int MaxProbes = 64;
    /// <summary>
    /// Bit 20 of the scene-light flags; it is masked out together with the shadow bit (bit 0) when
    /// scene lights are matched.
    /// </summary>
    public const int SceneHardShadowBit = 1048576;

    /// <summary>Dominant axis of the normal times two, plus one when it points the negative way.</summary>
    public static int AxisOf(Vector3 n)
    {
        float ax = MathF.Abs(n.X), ay = MathF.Abs(n.Y), az = MathF.Abs(n.Z);
        // Ties go to the lower axis, so a normal like (1,1,0) maps to X; the shader has to break
        // ties the same way or it finds a different cell.
        int k = ax >= ay && ax >= az ? 0 : ay >= az ? 1 : 2;
        float along = k == 0 ? n.X : k == 1 ? n.Y : n.Z;
        return k * 2 + (along < 0f ? 1 : 0);
    }

    /// <summary>Cell key: 20 bits per coordinate and 3 bits of face axis, split over two words.</summary>
    public static (uint lo, uint hi) Key(int ix, int iy, int iz, int axis)
    {
        uint x = (uint)Math.Clamp(ix, 0, CoordMax);
        uint y = (uint)Math.Clamp(iy, 0, CoordMax);
        uint z = (uint)Math.Clamp(iz, 0, CoordMax);
        // The low word holds all 20 bits of x and the low 12 bits of y.
        uint lo = x | (y & 0xFFFu) << CoordBits;
        // The high word holds the top 8 bits of y, then 20 bits of z at bit 8, then the axis at
        // bit 28; for example axis 5 with all coordinates zero gives hi = 0x50000000.
        uint hi = y >> 12 | z << 8 | (uint)((axis & 7) << 28);
        return (lo, hi);
    }

    /// <summary>
    /// The same key packed into one ulong, low word first, which is the form used in Keys and in
    /// the sampler's dictionary.
    /// </summary>
    public static ulong Key64(int ix, int iy, int iz, int axis)
    {
        var (lo, hi) = Key(ix, iy, iz, axis);
        return lo | (ulong)hi << 32;
    }

    public static uint Pcg(uint v)
    {
        // PCG-style integer hash; unsigned multiply wraps, and this must match the shader bit for
        // bit or probes start at different slots.
        uint state = v * 747796405u + 2891336453u;
        uint word = ((state >> (int)((state >> 28) + 4)) ^ state) * 277803737u;
        return (word >> 22) ^ word;
    }

    public static uint Hash(uint lo, uint hi) => Pcg(lo ^ Pcg(hi));

    /// <summary>Id in the high 16 bits, the weight as a half float in the low 16.</summary>
    public static uint PackEntry(int id, float weight)
    {
        // Non-finite weights become 0 and finite ones are clamped to 0..65000, which stays under
        // the half-float maximum of 65504 and so cannot round to infinity.
        ushort bits = BitConverter.HalfToUInt16Bits((System.Half)(float.IsFinite(weight) ? Math.Clamp(weight, 0f, 65000f) : 0f));
        // The id is masked to 16 bits, so an id above 65535 would wrap into another fixture's id.
        return (uint)((id & EmptyId) << 16 | bits);
    }

    public static int EntryId(uint entry) => (int)(entry >> 16);

    public static float EntryWeight(uint entry) => (float)BitConverter.UInt16BitsToHalf((ushort)(entry & 0xFFFFu));

    /// <summary>
    /// Id EmptyId with weight 0.
    /// </summary>
    public static uint EmptyEntry => 0xFFFF0000u;

    public static bool IsSceneLight(in FixtureLightInstance l)
    {
        int kind = FixtureLightInstance.KindOf(in l);
        return kind >= 1 && kind <= 3;
    }

    public static bool Bakeable(in FixtureLightInstance l)
    {
        int kind = FixtureLightInstance.KindOf(in l);
        // Only kind 0 and the scene kinds 1 to 3 can be baked; a non-positive or non-finite range
        // or a position that is not finite rules the light out.
        if (kind != 0 && !(kind >= 1 && kind <= 3)) return false;
        return l.PosRange.W > 0f && float.IsFinite(l.PosRange.W)
            && float.IsFinite(l.PosRange.X) && float.IsFinite(l.PosRange.Y) && float.IsFinite(l.PosRange.Z)
            && l.UvFlags.X >= -1.5f;
    }

    /// <summary>Scene-light flags without the shadow bits.</summary>
    private static int SceneFlags(in FixtureLightInstance l)
        => (int)(l.UvFlags.W + 0.5f) & ~(SceneHardShadowBit | 1);

    public static bool BoxTouchesSphere(Vector3 min, Vector3 max, Vector3 center, float radius)
        => (Vector3.Clamp(center, min, max) - center).LengthSquared <= radius * radius;

    public static bool CastsShadow(in FixtureLightInstance l)
        => ((int)(l.UvFlags.W + 0.5f) & 1) != 0;

    public static bool SameFixture(in FixtureLightInstance a, in FixtureLightInstance b)
    {
        // Scene lights compare only position/range, direction, the W of AxisCosOuter, UvFlags X
        // and Z and the flags without shadow bits. FixtureHash must hash exactly these same
        // fields, or equal lights end up in different buckets.
        if (IsSceneLight(in a))
            return IsSceneLight(in b) && a.PosRange == b.PosRange && a.DirCosInner == b.DirCosInner
                && a.AxisCosOuter.W == b.AxisCosOuter.W && a.UvFlags.X == b.UvFlags.X
                && a.UvFlags.Z == b.UvFlags.Z && SceneFlags(in a) == SceneFlags(in b);
        return a.PosRange == b.PosRange && a.DirCosInner == b.DirCosInner && a.AxisCosOuter == b.AxisCosOuter
            && a.UvFlags.Z == b.UvFlags.Z && a.UvFlags.W == b.UvFlags.W;
    }

    internal static int FixtureHash(in FixtureLightInstance l)
    {
        var hash = new HashCode();
        hash.Add(l.PosRange);
        hash.Add(l.DirCosInner);
        if (IsSceneLight(in l))
        {
            hash.Add(l.AxisCosOuter.W);
            hash.Add(l.UvFlags.X);
            hash.Add(l.UvFlags.Z);
            hash.Add(SceneFlags(in l));
            return hash.ToHashCode();
        }
        hash.Add(l.AxisCosOuter);
        hash.Add(l.UvFlags.Z);
        hash.Add(l.UvFlags.W);
        return hash.ToHashCode();
    }
}

/// <summary>
/// Spatial hash of surface cells, each holding weighted fixture entries.
/// </summary>
public sealed class BakedFixtureLightData
{
    private static int _versionCounter;

    public BakedFixtureLightData(Vector3 origin, float cellSize, float normalStep,
        TorveRia.Common.Interfaces.Graphics.FixtureLightInstance[] fixtures,
        ulong[] keys, uint[] entries, int cellCount, long geometrySignature)
    {
        Origin = origin; CellSize = cellSize; NormalStep = normalStep;
        Fixtures = fixtures ?? [];
        Keys = keys ?? [];
        Entries = entries ?? [];
        // CellCount is clamped so that neither Keys nor the 16-entry rows of Entries can be read
        // past their end.
        CellCount = Math.Clamp(cellCount, 0, Math.Min(Keys.Length, Entries.Length / BakedLightRules.EntriesPerCell));
        GeometrySignature = geometrySignature;
        // Each instance gets a new process-wide version, so consumers can tell bakes apart without
        // comparing data.
        Version = Interlocked.Increment(ref _versionCounter);
    }
    public int Version { get; }

    public Vector3 Origin { get; }
    public float CellSize { get; }
    public float NormalStep { get; }
    public TorveRia.Common.Interfaces.Graphics.FixtureLightInstance[] Fixtures { get; }

    public ulong[] Keys { get; }
    public uint[] Entries { get; }
    public int CellCount { get; }
    public long GeometrySignature { get; }
    public double BakeSeconds { get; init; }

    /// <summary>
    /// Building the blob (if it is not cached yet) is part of reading this property.
    /// </summary>
    public long GpuBytes => BuildGpuBlob().Length * 4L;

    /// <summary>Grid step along `axis`, the face's own axis shrunk to NormalStep: cells meet in
    /// the plane and split only across it.</summary>
    public Vector3 StepFor(int axis)
    {
        int a = axis >> 1;
        return new Vector3(a == 0 ? NormalStep : CellSize, a == 1 ? NormalStep : CellSize,
            a == 2 ? NormalStep : CellSize);
    }

    /// <summary>Index of the record's fixture, or -1.</summary>
    public int IndexOf(in TorveRia.Common.Interfaces.Graphics.FixtureLightInstance record)
    {
        if (!BakedLightRules.Bakeable(record)) return -1;
        // Built lazily without a lock; two threads racing here build equal dictionaries, and
        // whichever is written last is kept.
        var index = _index;
        if (index == null)
        {
            index = new Dictionary<FixtureKey, int>(Fixtures.Length);
            for (int i = 0; i < Fixtures.Length; i++)
                index.TryAdd(new FixtureKey(Fixtures[i]), i);
            _index = index;
        }

        if (!index.TryGetValue(new FixtureKey(record), out int at)) return -1;
        // A shadowless bake never emitted this light's scene rays, so a baked-on scene light
        // with a shadowless peer would pass the equality test and inherit "no shadows".
        if (BakedLightRules.IsSceneLight(record) && BakedLightRules.CastsShadow(record)
            && !BakedLightRules.CastsShadow(Fixtures[at])) return -1;
        return at;
    }

    /// <summary>
    /// Matches the live records against the baked fixtures: <paramref name="recordOf"/>[j] gets
    /// the record that baked fixture j stands for (or -1), <paramref name="baked"/>[i] whether
    /// record i is covered by the bake. Each baked fixture takes at most one record, the first.
    /// Returns the number of matched records.
    /// </summary>
    public int Match(ReadOnlySpan<TorveRia.Common.Interfaces.Graphics.FixtureLightInstance> records, Span<int> recordOf, Span<bool> baked)
    {
        recordOf.Fill(-1);
        baked.Clear();
        int matched = 0;
        int n = Math.Min(records.Length, baked.Length);
        for (int i = 0; i < n; i++)
        {
            int at = IndexOf(records[i]);
            if (at < 0 || at >= recordOf.Length || recordOf[at] >= 0) continue;
            recordOf[at] = i;
            baked[i] = true;
            matched++;
        }
        return matched;
    }

    private Dictionary<FixtureKey, int>? _index;

    private readonly struct FixtureKey : IEquatable<FixtureKey>
    {
        private readonly TorveRia.Common.Interfaces.Graphics.FixtureLightInstance _l;
        private readonly int _hash;
        public FixtureKey(in TorveRia.Common.Interfaces.Graphics.FixtureLightInstance l)
        { _l = l; _hash = BakedLightRules.FixtureHash(l); }
        public bool Equals(FixtureKey other) => _hash == other._hash && BakedLightRules.SameFixture(_l, other._l);
        public override bool Equals(object? obj) => obj is FixtureKey k && Equals(k);
        public override int GetHashCode() => _hash;
    }

    private uint[]? _gpuBlob;

    public Vector3 ReachMin { get; init; } = new(float.NaN);
    public Vector3 ReachMax { get; init; } = new(float.NaN);

    /// <summary>[header(16)][keys][entries, 4 uvec4/cell]; built once and cached. Open
    /// addressing with linear probing, capped at 64 steps; past that the insert grows the
    /// table, so no cell is dropped and the GPU search cannot miss one.</summary>
    public uint[] BuildGpuBlob()
    {
        var cached = _gpuBlob;
        if (cached != null) return cached;
        int capacity = 16;
        while (capacity < CellCount * 2) capacity <<= 1;  // load factor <= 0.5
        uint[]? blob;
        while ((blob = TryBuild(capacity)) == null) capacity <<= 1;

        _gpuBlob = blob;
        return blob;
    }

    private uint[]? TryBuild(int capacity)
    {
        int entriesBase = BakedLightRules.HeaderVec4 + capacity;
        // Each cell takes 16 entries, i.e. 4 uvec4; checked makes a size past int range throw
        // instead of wrapping.
        var b = new uint[checked((entriesBase + CellCount * (BakedLightRules.EntriesPerCell / 4)) * 4)];
        b[0] = (uint)capacity;
        b[1] = (uint)entriesBase;
        b[2] = BakedLightRules.EntriesPerCell;
        b[3] = (uint)CellCount;
        b[4] = FloatBits(Origin.X); b[5] = FloatBits(Origin.Y); b[6] = FloatBits(Origin.Z);
        b[7] = FloatBits(CellSize); b[8] = FloatBits(NormalStep);
        bool reach = float.IsFinite(ReachMin.X) && float.IsFinite(ReachMax.X);
        b[9] = FloatBits(reach ? ReachMin.X : 0f); b[10] = FloatBits(reach ? ReachMin.Y : 0f); b[11] = FloatBits(reach ? ReachMin.Z : 0f);
        b[12] = FloatBits(reach ? ReachMax.X : 0f); b[13] = FloatBits(reach ? ReachMax.Y : 0f); b[14] = FloatBits(reach ? ReachMax.Z : 0f);
        // Reach bounds are written as zeros, with flag 0, when either one is unset (NaN).
        b[15] = reach ? 1u : 0u;

        uint mask = (uint)capacity - 1;
        // Only the high word of each slot is set to the empty marker; the rest of the slot stays
        // zero.
        for (int i = 0; i < capacity; i++) b[(BakedLightRules.HeaderVec4 + i) * 4 + 1] = BakedLightRules.EmptyKeyHi;  // empty

        for (int e = 0; e < CellCount; e++)
        {
            uint lo = (uint)Keys[e], hi = (uint)(Keys[e] >> 32);
            uint slot = BakedLightRules.Hash(lo, hi) & mask;
            int steps = 0;
            while (b[(BakedLightRules.HeaderVec4 + (int)slot) * 4 + 1] != BakedLightRules.EmptyKeyHi)
            {
                // When a run hits MaxProbes the whole table is rebuilt at twice the size, because
                // FindCell gives up after the same number of probes.
                if (++steps >= BakedLightRules.MaxProbes) return null;  // grow, do not drop
                slot = (slot + 1) & mask;
            }
            int k = (BakedLightRules.HeaderVec4 + (int)slot) * 4;
            // The third word is the cell's row into the entries section.
            b[k] = lo; b[k + 1] = hi; b[k + 2] = (uint)e;  // the rest is padding
        }
        Array.Copy(Entries, 0, b, entriesBase * 4, CellCount * BakedLightRules.EntriesPerCell);
        return b;
    }

    private static uint FloatBits(float v) => BitConverter.SingleToUInt32Bits(v);

    /// <summary>CPU twin of the shader's probe; -1 on a miss.</summary>
    public int FindCell(uint lo, uint hi)
    {
        var blob = BuildGpuBlob();
        uint mask = blob[0] - 1;
        uint slot = BakedLightRules.Hash(lo, hi) & mask;
        for (int s = 0; s < BakedLightRules.MaxProbes; s++)
        {
            int k = (BakedLightRules.HeaderVec4 + (int)slot) * 4;
            // A probe ends at the first empty slot; this relies on the blob never removing keys.
            if (blob[k + 1] == BakedLightRules.EmptyKeyHi) return -1;
            if (blob[k] == lo && blob[k + 1] == hi) return (int)blob[k + 2];
            slot = (slot + 1) & mask;
        }
        return -1;
    }

    /// <summary>CPU twin of the shader lookup: bilinear over the four surrounding cells within
    /// the hit's own face plane, so a cell is found across its entire extent rather than only at
    /// its centre. Falls back to the hit projected onto the cell centre's plane when the hit's
    /// own layer is absent.
    /// <paramref name="covered"/> is whether any of the four taps found a cell.</summary>
    public float Sample(Vector3 p, Vector3 n, Func<int, float>? gainOf, out bool covered)
    {
        float scale;
        var pairs = Gather(p, n, out scale, out covered);
        float sum = 0f;
        // A null gainOf gives every fixture a gain of 1.
        foreach (var (id, w) in pairs) sum += w * (gainOf?.Invoke(id) ?? 1f);
        return sum * scale;
    }

    /// <summary>The (fixture, weight) pairs the four taps contribute, averaged per fixture, in
    /// first-touch order, plus the taps' coverage scale.</summary>
    public List<(int id, float weight)> Gather(Vector3 p, Vector3 n, out float scale, out bool covered)
    {
        covered = false;
        scale = 1f;
        var list = new List<(int id, float weight)>();
        int axis = BakedLightRules.AxisOf(n);

        int k = axis >> 1;
        int ta = k == 0 ? 1 : 0, tb = k == 2 ? 1 : 2;
        var st = StepFor(axis);
        // Subtracting 0.5 measures from cell centres, so wa and wb are bilinear fractions between
        // neighbouring centres.
        float ga = (p[ta] - Origin[ta]) / st[ta] - 0.5f;
        float gb = (p[tb] - Origin[tb]) / st[tb] - 0.5f;
        int ia0 = (int)MathF.Floor(ga), ib0 = (int)MathF.Floor(gb);
        float wa = ga - ia0, wb = gb - ib0;

        // Keeps the plane projection from dividing by zero; a tiny signed component is replaced by
        // +1e-4 and so loses its sign.
        float nk = MathF.Abs(n[k]) > 1e-4f ? n[k] : 1e-4f;
        // The hit's own layer is tried first; the projection onto the cell centre is the fallback.
        Span<int> tap = stackalloc int[4];
        Span<float> wgt = stackalloc float[4];
        int head = 0;
        for (int c = 0; c < 4; c++)
        {
            int ca = c & 1, cb = c >> 1;
            float w = (ca == 1 ? wa : 1f - wa) * (cb == 1 ? wb : 1f - wb);
            tap[c] = -1; wgt[c] = w;
            if (w <= 0f) continue;

            int ia = ia0 + ca, ib = ib0 + cb;
            float cellA = Origin[ta] + (ia + 0.5f) * st[ta];
            float cellB = Origin[tb] + (ib + 0.5f) * st[tb];
            // The hit slid along its own plane until it is under the centre of this tap's cell,
            // giving the layer coordinate there.
            float pr = p[k] - ((cellA - p[ta]) * n[ta] + (cellB - p[tb]) * n[tb]) / nk;
            int at = FindLayer(ia, ib, (p[k] - Origin[k]) / st[k], ta, tb, k, axis);
            if (at < 0) at = FindLayer(ia, ib, (pr - Origin[k]) / st[k], ta, tb, k, axis);
            // A Hidden cell is dropped, not counted as present, so it does not drag the
            // surviving taps' scale down.
            if (at >= 0 && BakedLightRules.EntryId(Entries[at * BakedLightRules.EntriesPerCell]) == BakedLightRules.HiddenId)
                at = -1;
            tap[c] = at;
            // The head is the present tap with the largest weight; ties keep the earlier one.
            if (at >= 0 && (tap[head] < 0 || w > wgt[head])) head = c;
        }
        if (tap[head] < 0) return list;

        // Walk the taps starting at the heaviest; each fixture is averaged over the taps it is in.
        var ids = new List<int>();
        var sums = new List<float>();
        var weights = new List<float>();
        float used = 0f, cov = 0f;
        for (int o = 0; o < 4; o++)
        {
            // Taps are visited in cyclic order from the head, so the heaviest tap sets the order
            // of fixtures in the result.
            int c = (head + o) & 3;
            if (tap[c] < 0) continue;
            int at = tap[c];
            used += wgt[c];
            float cellScale = 1f;
            for (int e = 0; e < BakedLightRules.EntriesPerCell; e++)
            {
                uint packed = Entries[at * BakedLightRules.EntriesPerCell + e];
                int code = BakedLightRules.EntryId(packed);
                float weight = BakedLightRules.EntryWeight(packed);
                // A ScaleId entry carries the cell's coverage factor, not a fixture; a cell
                // without one counts as fully covered.
                if (code == BakedLightRules.ScaleId) { cellScale = weight; continue; }
                // Ids that are not in Fixtures are skipped, so stale entries cannot index past the
                // array.
                if (code == BakedLightRules.EmptyId || code >= Fixtures.Length) continue;

                int f = ids.IndexOf(code);
                if (f < 0) { f = ids.Count; ids.Add(code); sums.Add(0f); weights.Add(0f); }
                sums[f] += wgt[c] * weight;
                weights[f] += wgt[c];
            }
            cov += wgt[c] * cellScale;
        }
        if (used <= 0f) return list;

        covered = true;
        // Coverage is averaged over the weight of the taps that were found, so taps that are
        // missing do not darken the result.
        scale = cov / used;
        for (int i = 0; i < ids.Count; i++)
            list.Add((ids[i], Math.Clamp(sums[i] / MathF.Max(weights[i], 1e-12f), 0f, 1f)));

        return list;
    }

    /// <summary>Looks the cell up in the layer holding r, then in the adjacent layer on the
    /// side r is nearer to.</summary>
    private int FindLayer(int ia, int ib, float r, int ta, int tb, int k, int axis)
    {
        int near = (int)MathF.Floor(r);
        int slot = FindAt(ia, ib, near, ta, tb, k, axis);
        // On a miss, take the neighbouring layer.
        return slot < 0 ? FindAt(ia, ib, r - near < 0.5f ? near - 1 : near + 1, ta, tb, k, axis) : slot;
    }

    private int FindAt(int ia, int ib, int inn, int ta, int tb, int k, int axis)
    {
        Span<int> c = stackalloc int[3];
        c[ta] = ia; c[tb] = ib; c[k] = inn;
        // Out-of-range coordinates miss here instead of being clamped in Key, which would alias
        // them onto edge cells.
        if (c[0] < 0 || c[1] < 0 || c[2] < 0
            || c[0] > BakedLightRules.CoordMax || c[1] > BakedLightRules.CoordMax || c[2] > BakedLightRules.CoordMax)
            return -1;
        var (lo, hi) = BakedLightRules.Key(c[0], c[1], c[2], axis);
        return FindCell(lo, hi);
    }
}

public sealed class BakedLightSurfaceSampler
{
    internal const int BlockSteps = 16;

    private struct Acc
    {
        public double Px, Py, Pz;
        public float Nx, Ny, Nz;
        public int Count;
    }

    private readonly Dictionary<ulong, Acc> _cells = new();

    public BakedLightSurfaceSampler(Vector3 min, Vector3 max, float cellSize)
    {
        if (!(cellSize > 0f) || !float.IsFinite(cellSize)) cellSize = BakedLightRules.DefaultCellUnits;

        // Grow the cell so the padded extent fits the 20-bit coordinate grid at NormalStep resolution.
        var extent = Vector3.ComponentMax(max - min, Vector3.Zero);
        float widest = MathF.Max(extent.X, MathF.Max(extent.Y, extent.Z)) + 4f * cellSize;
        // CellSize grows until widest / NormalStep fits in CoordMax - 4 steps; for example a
        // widest of 1e7 with cell size 100 gives a cell of about 76.3.
        float span = widest * BakedLightRules.NormalStepDivisor / (BakedLightRules.CoordMax - 4);
        CellSize = MathF.Max(cellSize, span);
        NormalStep = CellSize / BakedLightRules.NormalStepDivisor;
        // Two cells of padding below min keep every coordinate at 0 or above, including
        // neighbouring taps.
        Origin = min - new Vector3(2f * CellSize);
    }
    public Vector3 Origin { get; }
    public float CellSize { get; }

    /// <summary>Cell size along the face normal.</summary>
    public float NormalStep { get; }
    public int CellCount => _cells.Count;
    public bool Overflow { get; private set; }

    /// <summary>Visibility predicate (world point -> accept). Null accepts everything.</summary>
    public Func<Vector3, bool>? Accept { get; set; }

    public Func<Vector3, Vector3, bool>? AcceptBox { get; set; }

    public bool StopOnOverflow { get; set; }
    public long Samples { get; private set; }

    private static float MaxAbs(Vector3 v)
        => MathF.Max(MathF.Abs(v.X), MathF.Max(MathF.Abs(v.Y), MathF.Abs(v.Z)));

    private void AddSample(Vector3 a, Vector3 b, Vector3 c,
        Vector3 na, Vector3 nb, Vector3 nc, Vector3 face, float u, float v)
    {
        float w = 1f - u - v;
        var p = a * w + b * u + c * v;
        var nRaw = na * w + nb * u + nc * v;
        float nm = nRaw.Length;
        // A blended normal that is degenerate or NaN falls back to the face normal.
        var n = nm > 1e-6f && float.IsFinite(nm) ? nRaw / nm : face;

        if (Accept != null && !Accept(p)) return;

        // Cells are keyed by the normal's dominant axis and sign, with the finer step along it.
        int axis = BakedLightRules.AxisOf(n);
        int k = axis >> 1;

        Vector3 local = p - Origin;
        // This must match BakedFixtureLightData.StepFor, or baked keys and lookup keys come apart.
        var step = new Vector3(k == 0 ? NormalStep : CellSize, k == 1 ? NormalStep : CellSize,
            k == 2 ? NormalStep : CellSize);
        int ix = (int)MathF.Floor(local.X / step.X);
        int iy = (int)MathF.Floor(local.Y / step.Y);
        int iz = (int)MathF.Floor(local.Z / step.Z);
        if (ix < 0 || iy < 0 || iz < 0
            || ix > BakedLightRules.CoordMax || iy > BakedLightRules.CoordMax || iz > BakedLightRules.CoordMax) return;

        ulong key = BakedLightRules.Key64(ix, iy, iz, axis);
        Samples++;
        // A ref into the dictionary lets an existing cell be updated without a second lookup.
        ref var acc = ref CollectionsMarshal.GetValueRefOrNullRef(_cells, key);
        if (Unsafe.IsNullRef(ref acc))
        {
            // Samples that would create a new cell past MaxCells are dropped and flag Overflow;
            // existing cells still keep accumulating.
            if (_cells.Count >= BakedLightRules.MaxCells) { Overflow = true; return; }
            _cells[key] = new Acc { Px = p.X, Py = p.Y, Pz = p.Z, Nx = n.X, Ny = n.Y, Nz = n.Z, Count = 1 };
        }
        else
        {
            acc.Px += p.X; acc.Py += p.Y; acc.Pz += p.Z;
            acc.Nx += n.X; acc.Ny += n.Y; acc.Nz += n.Z;
            acc.Count++;
        }
    }

    public void Finish(out ulong[] keys, out Vector4[] points)
    {
        keys = new ulong[_cells.Count];
        points = new Vector4[_cells.Count * 2];
        int i = 0;
        foreach (var (key, acc) in _cells)
        {
            double inv = 1.0 / acc.Count;
            var n = new Vector3(acc.Nx, acc.Ny, acc.Nz);
            float nl = n.Length;
            // Normals that cancel out fall back to +Z.
            n = nl > 1e-6f ? n / nl : Vector3.UnitZ;
            keys[i] = key;
            // Each cell yields two Vector4: the mean position with w = 1, then the unit normal
            // with w = 0.
            points[2 * i] = new Vector4((float)(acc.Px * inv), (float)(acc.Py * inv), (float)(acc.Pz * inv), 1f);
            points[2 * i + 1] = new Vector4(n, 0f);
            i++;
        }
    }
}
