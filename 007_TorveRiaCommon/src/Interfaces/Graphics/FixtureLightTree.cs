/*
 * Collapses clusters of near-identical point lights into single node lights, so that a distant
 * grid cell can take one light in place of several. Build copies the leaves into Records, sorts
 * the mergeable ones by a shape key and cuts runs of equal shape and close range into groups.
 * Split then halves each group until AddNode can take a part. AddNode writes the node light and
 * the FixtureLightWindow values that decide, cell by cell, whether a node or its leaves apply. The
 * arrays are reused and grown across builds, and the accessors read the last build.
 */
using System.Buffers;
using System.Collections.Generic;
using System.Linq;
using OpenTK.Mathematics;
using TorveRia.Common.Graphics;

namespace TorveRia.Common.Interfaces.Graphics;

public sealed class FixtureLightTree
{
    public const int MaxLeavesPerNode = 8;
    /// <summary>
    /// One record's four Vector4s. A node list stores up to MaxLeavesPerNode leaf indices in slots
    /// 0 to 7 and the count in the last slot.
    /// </summary>
    public const int ListFloats = 16;
    /// <summary>
    /// Relative to the run's first range; for example, r0 = 10 admits ranges up to 10.1.
    /// </summary>
    public const float RangeTolerance = .01f;
    public const float MaxEpsilon = .35f;

    public static IReadOnlyList<float> EpsilonLevels { get; } = new[] { .1f, .2f, .35f };
    /// <summary>
    /// AngularScale divides by this, so a band of 0.35 radians or more scales to one.
    /// </summary>
    public const float AngularReference = .35f;

    /// <summary>Half a degree, in radians.</summary>
    private const float MinSpotBand = 0.008726646f;
    /// <summary>Three degrees, in radians.</summary>
    private const float MinIesBand  = 0.05235988f;

    public int LeafCount { get; private set; }
    public int NodeCount { get; private set; }
    public int GroupCount { get; private set; }
    public int GroupedLeaves { get; private set; }
    public int SourceCount => LeafCount + NodeCount;
    /// <summary>
    /// Records are laid out as leaves, then one light per node, then one list record per node.
    /// </summary>
    public int TotalRecords => LeafCount + 2 * NodeCount;
    public ReadOnlySpan<FixtureLightInstance> Records => _records.AsSpan(0, TotalRecords);
    public ReadOnlySpan<FixtureLightWindow> Windows => _windows.AsSpan(0, SourceCount);
    /// <summary>
    /// The leaf nearest the node's centroid, whose light the node copies.
    /// </summary>
    public int RepresentativeOf(int node) => _representative[node];
    public ReadOnlySpan<int> LeavesOf(int node) => _nodeLeaves.AsSpan(node * MaxLeavesPerNode, _nodeLeafCount[node]);

    /// <summary>True for a kind-0 light with no apex offset, a finite position and a positive range.</summary>
    public static bool Mergeable(in FixtureLightInstance l) =>
        FixtureLightInstance.KindOf(l) == 0
        && l.AxisCosOuter.X == 0f && l.AxisCosOuter.Y == 0f && l.AxisCosOuter.Z == 0f
        && float.IsFinite(l.PosRange.X) && float.IsFinite(l.PosRange.Y) && float.IsFinite(l.PosRange.Z)
        && l.PosRange.W > 0f;

    /// <summary>
    /// Old contents are discarded, and growth at least doubles.
    /// </summary>
    private static void Ensure<T>(ref T[] array, int size)
    {
        if (array.Length < size) array = new T[Math.Max(size, array.Length * 2)];
    }

    private FixtureLightInstance[] _records = Array.Empty<FixtureLightInstance>();
    private FixtureLightWindow[] _windows = Array.Empty<FixtureLightWindow>();
    private int[] _representative = Array.Empty<int>();
    private int[] _nodeLeaves = Array.Empty<int>();
    private int[] _nodeLeafCount = Array.Empty<int>();
    private int[] _order = Array.Empty<int>();
    private Vector3[] _pos = Array.Empty<Vector3>();
    private Vector3[] _boxMin = Array.Empty<Vector3>();
    private Vector3[] _boxMax = Array.Empty<Vector3>();
    private Key[] _keys = Array.Empty<Key>();

    /// <summary>The light's angular band over <see cref="AngularReference"/>, capped at one.</summary>
    public static float AngularScale(in FixtureLightInstance l)
    {
        // cut is the outer half-angle. A DirCosInner.W above 1.5 cannot be a cosine and is
        // unpacked with IesLightCode.
        float cut = MathF.Acos(Math.Clamp(l.AxisCosOuter.W, -1f, 1f));
        float band;
        if (l.DirCosInner.W > 1.5f)
        {
            float share = IesLobeBounds.HalfShareAngle(IesLightCode.Unpack(l.DirCosInner.W).Item1);
            // A NaN share falls back to the outer angle, and the band never drops below three
            // degrees.
            band = MathF.Max(float.IsNaN(share) ? cut : share, MinIesBand);
        }
        else
        {
            // The inner cosine is clamped into [cosOuter, 1], so inner ≤ cut and the band is not
            // negative. For example, 30° outer and 20° inner give 0.1745 rad and a scale of about
            // 0.499.
            float inner = MathF.Acos(Math.Clamp(l.DirCosInner.W, l.AxisCosOuter.W, 1f));
            band = MathF.Max(cut - inner, MinSpotBand);
        }
        return MathF.Min(1f, band / AngularReference);
    }

    /// <summary>
    /// Groups the first <paramref name="count"/> leaves into nodes of at most
    /// <see cref="MaxLeavesPerNode"/>: mergeable lights of one shape whose ranges agree within
    /// <see cref="RangeTolerance"/> are split along their widest axis until each part is no wider
    /// than its shortest range. A node is one light at its leaves' centroid reaching as far as
    /// the farthest leaf does, followed by a list record of its leaf indices. Records hold the
    /// leaves, then one light per node, then the node lists; Windows holds one window per leaf
    /// and node, so a grid cell far enough from a node takes the node and a near cell its leaves.
    /// </summary>
    public void Build(ReadOnlySpan<FixtureLightInstance> leaves, int count)
    {
        count = Math.Clamp(count, 0, leaves.Length);
        LeafCount = count;
        NodeCount = GroupCount = GroupedLeaves = 0;
        // Every node holds at least two leaves, so there are at most count / 2 nodes.
        int maxNodes = count / 2;
        Ensure(ref _records, count + 2 * maxNodes);
        Ensure(ref _windows, count + maxNodes);
        Ensure(ref _representative, maxNodes);
        Ensure(ref _nodeLeaves, maxNodes * MaxLeavesPerNode);
        Ensure(ref _nodeLeafCount, maxNodes);
        Ensure(ref _order, count);
        Ensure(ref _pos, count);
        Ensure(ref _keys, count);
        leaves.Slice(0, count).CopyTo(_records);
        // Default windows are inactive, so leaves outside any node always apply.
        for (int i = 0; i < count; i++) _windows[i] = default;

        int mergeable = 0;
        for (int i = 0; i < count; i++)
        {
            _pos[i] = leaves[i].PosRange.Xyz;
            if (Mergeable(leaves[i])) _keys[mergeable++] = new Key(leaves[i], i);
        }
        // Sorting puts identical shapes next to each other in ascending range.
        Array.Sort(_keys, 0, mergeable);

        // Runs of one shape with ranges within tolerance of the run's first range form a group.
        for (int start = 0; start < mergeable;)
        {
            int end = start + 1;
            float r0 = _keys[start].Range;
            while (end < mergeable && _keys[end].SameKind(_keys[start]) && _keys[end].Range - r0 <= RangeTolerance * r0) end++;
            // A lone light forms no group. GroupCount only counts runs that produced at least one
            // node.
            if (end - start >= 2)
            {
                int nodesBefore = NodeCount;
                for (int k = start; k < end; k++) _order[k] = _keys[k].Index;
                // The run's first range also limits how wide a node may spread.
                Split(_order.AsSpan(start, end - start), r0);
                if (NodeCount > nodesBefore) GroupCount++;
            }
            start = end;
        }

        // Node lists go after the node lights, so the first SourceCount records are the sources.
        for (int n = 0; n < NodeCount; n++)
        {
            // Leaf indices are stored as floats, which is exact for integers up to 2^24. Unused
            // slots stay zero.
            var list = new float[ListFloats];
            var nodeLeaves = LeavesOf(n);
            for (int k = 0; k < nodeLeaves.Length; k++) list[k] = nodeLeaves[k];
            list[ListFloats - 1] = nodeLeaves.Length;
            _records[SourceCount + n] = new FixtureLightInstance
            {
                PosRange = new Vector4(list[0], list[1], list[2], list[3]),
                DirCosInner = new Vector4(list[4], list[5], list[6], list[7]),
                AxisCosOuter = new Vector4(list[8], list[9], list[10], list[11]),
                UvFlags = new Vector4(list[12], list[13], list[14], list[15]),
            };
        }
    }

    /// <summary>Halves <paramref name="part"/> along its widest axis until a part fits one node.</summary>
    private void Split(Span<int> part, float range)
    {
        // A single leaf is dropped here and stays a plain leaf.
        if (part.Length < 2) return;
        Vector3 lo = _pos[part[0]], hi = lo;
        foreach (int i in part) { lo = Vector3.ComponentMin(lo, _pos[i]); hi = Vector3.ComponentMax(hi, _pos[i]); }
        Vector3 size = hi - lo;
        // A part becomes a node once it holds at most eight leaves and its position box diagonal
        // is no longer than range.
        if (part.Length <= MaxLeavesPerNode && size.Length <= range)
        {
            AddNode(part);
            return;
        }
        int axis = size.X >= size.Y && size.X >= size.Z ? 0 : size.Y >= size.Z ? 1 : 2;
        var pos = _pos;
        part.Sort((a, b) => pos[a][axis].CompareTo(pos[b][axis]));
        // An odd-sized part gives the first half one fewer leaf. For example, a run of 20 spread
        // too wide splits 10/10, then 5/5.
        int half = part.Length / 2;
        Split(part.Slice(0, half), range);
        Split(part.Slice(half), range);
    }

    private void AddNode(ReadOnlySpan<int> part)
    {
        int node = NodeCount++;
        Vector3 center = Vector3.Zero;
        foreach (int i in part) center += _pos[i];
        center /= part.Length;
        float spread = 0f, reach = 0f;
        int representative = part[0];
        float nearest = float.MaxValue;
        foreach (int i in part)
        {
            float d = (_pos[i] - center).Length;
            spread = MathF.Max(spread, d);
            // reach is the largest distance plus leaf range, so the node's sphere covers every
            // leaf's sphere.
            reach = MathF.Max(reach, d + _records[i].PosRange.W);
            if (d < nearest) { nearest = d; representative = i; }
        }
        _representative[node] = representative;
        _nodeLeafCount[node] = part.Length;
        part.CopyTo(_nodeLeaves.AsSpan(node * MaxLeavesPerNode));
        GroupedLeaves += part.Length;

        var light = _records[representative];
        // The node keeps the representative's shape and moves to the centroid with the covering
        // reach.
        light.PosRange = new Vector4(center, reach);
        int source = LeafCount + node;
        _records[source] = light;
        _windows[source] = new FixtureLightWindow
        {
            Active = true, Center = center, Radius = spread,
            ParentCenter = center, ParentRadius = float.PositiveInfinity,
        };
        foreach (int i in part)
            _windows[i] = new FixtureLightWindow
            {
                Active = true, Center = _pos[i], Radius = 0f,
                ParentCenter = center, ParentRadius = spread,
            };
    }

    private readonly struct Key : IComparable<Key>
    {
        /// <summary>
        /// Shape fields are compared as raw float bits, so SameKind means bit-identical; 0 and -0,
        /// for instance, differ.
        /// </summary>
        private readonly int _dirX, _dirY, _dirZ, _cosInner, _cosOuter, _apexRadius, _flags;
        public readonly float Range;
        public readonly int Index;
        public Key(in FixtureLightInstance l, int index)
        {
            _dirX = BitConverter.SingleToInt32Bits(l.DirCosInner.X);
            _dirY = BitConverter.SingleToInt32Bits(l.DirCosInner.Y);
            _dirZ = BitConverter.SingleToInt32Bits(l.DirCosInner.Z);
            _cosInner = BitConverter.SingleToInt32Bits(l.DirCosInner.W);
            _cosOuter = BitConverter.SingleToInt32Bits(l.AxisCosOuter.W);
            _apexRadius = BitConverter.SingleToInt32Bits(l.UvFlags.Z);
            _flags = BitConverter.SingleToInt32Bits(l.UvFlags.W);
            Range = l.PosRange.W;
            Index = index;
        }
        public bool SameKind(in Key o) => _dirX == o._dirX && _dirY == o._dirY && _dirZ == o._dirZ && _cosInner == o._cosInner && _cosOuter == o._cosOuter && _apexRadius == o._apexRadius && _flags == o._flags;
        public int CompareTo(Key o)
        {
            int t;
            if ((t = _dirX.CompareTo(o._dirX)) != 0) return t;
            if ((t = _dirY.CompareTo(o._dirY)) != 0) return t;
            if ((t = _dirZ.CompareTo(o._dirZ)) != 0) return t;
            if ((t = _cosInner.CompareTo(o._cosInner)) != 0) return t;
            if ((t = _cosOuter.CompareTo(o._cosOuter)) != 0) return t;
            if ((t = _apexRadius.CompareTo(o._apexRadius)) != 0) return t;
            if ((t = _flags.CompareTo(o._flags)) != 0) return t;
            if ((t = Range.CompareTo(o.Range)) != 0) return t;
            // Index breaks ties, so the sort order is fully determined.
            return Index.CompareTo(o.Index);
        }
    }
}
