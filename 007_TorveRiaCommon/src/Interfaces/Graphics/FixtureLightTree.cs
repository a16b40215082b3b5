using System.Buffers;
using System.Collections.Generic;
using System.Linq;
using OpenTK.Mathematics;
using TorveRia.Common.Graphics;

namespace TorveRia.Common.Interfaces.Graphics;

public sealed class FixtureLightTree
{
    public const int MaxLeavesPerNode = 8;
    public const int ListFloats = 16;
    public const float RangeTolerance = .01f;
    public const float MaxEpsilon = .35f;

    /// <summary>
    /// LastLevelCells in FixtureLightGrid is sized from this list, so it must keep one entry per
    /// level.
    /// </summary>
    public static IReadOnlyList<float> EpsilonLevels { get; } = new[] { .1f, .2f, .35f };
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
    /// Each node takes two records while a leaf takes one.
    /// </summary>
    public int TotalRecords => LeafCount + 2 * NodeCount;
    public ReadOnlySpan<FixtureLightInstance> Records => _records.AsSpan(0, TotalRecords);
    public ReadOnlySpan<FixtureLightWindow> Windows => _windows.AsSpan(0, SourceCount);
    public int RepresentativeOf(int node) => _representative[node];
    public ReadOnlySpan<int> LeavesOf(int node) => _nodeLeaves.AsSpan(node * MaxLeavesPerNode, _nodeLeafCount[node]);

    /// <summary>True for a kind-0 light with no apex offset, a finite position and a positive range.</summary>
    public static bool Mergeable(in FixtureLightInstance l) =>
        FixtureLightInstance.KindOf(l) == 0
        && l.AxisCosOuter.X == 0f && l.AxisCosOuter.Y == 0f && l.AxisCosOuter.Z == 0f
        && float.IsFinite(l.PosRange.X) && float.IsFinite(l.PosRange.Y) && float.IsFinite(l.PosRange.Z)
        && l.PosRange.W > 0f;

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
        float cut = MathF.Acos(Math.Clamp(l.AxisCosOuter.W, -1f, 1f));
        float band;
        // A value above 1.5 cannot be a cosine, so it is read as a packed IES code.
        if (l.DirCosInner.W > 1.5f)
        {
            float share = IesLobeBounds.HalfShareAngle(IesLightCode.Unpack(l.DirCosInner.W).Item1);
            // A NaN share falls back to the cone cut, and the band is never smaller than three
            // degrees.
            band = MathF.Max(float.IsNaN(share) ? cut : share, MinIesBand);
        }
        else
        {
            float inner = MathF.Acos(Math.Clamp(l.DirCosInner.W, l.AxisCosOuter.W, 1f));
            band = MathF.Max(cut - inner, MinSpotBand);
        }
        // For example, a band of 0.175 rad gives a scale of 0.5, and any band of 0.35 rad or more
        // gives 1.
        return MathF.Min(1f, band / AngularReference);
    }

    private readonly struct Key : IComparable<Key>
    {
        private readonly int _dirX, _dirY, _dirZ, _cosInner, _cosOuter, _apexRadius, _flags;
        public readonly float Range;
        public readonly int Index;
        public Key(in FixtureLightInstance l, int index)
        {
            // Comparing raw bits makes equality exact: -0 and +0 differ, and identical NaN bit
            // patterns match.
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
            // Range is compared after the exact shape fields, so lights of the same kind end up
            // next to each other sorted by range, and Index breaks any remaining tie.
            if ((t = Range.CompareTo(o.Range)) != 0) return t;
            return Index.CompareTo(o.Index);
        }
    }
}
