/*
 * Bins fixture lights into a uniform 3D grid so that a query finds the lights that may reach a
 * point. Build runs Plan and then Fill. Fill relies on the grid shape, PlannedCount,
 * PlannedEntries and the inclusive per-light cell ranges in _ranges that Plan left behind. When
 * every planned light has a window, Fill hands over to FillWindowed. Otherwise it writes a compact
 * per-cell list: Cells holds an offset and count pair per cell, and Indices holds the light
 * indices. Lookup, AnyInBox and CellOfPoint read that layout back, and BoundsOf with its box
 * helpers gives the axis-aligned box each light kind reaches.
 */
using OpenTK.Mathematics;
using TorveRia.Common.Graphics;

namespace TorveRia.Common.Interfaces.Graphics;

public sealed partial class FixtureLightGrid
{
    /// <summary>
    /// DimFor clamps each axis to this many cells and never lets a cell be smaller than the extent
    /// divided by it.
    /// </summary>
    public const int MaxCellsPerAxis = 512;
    public const int MaxCells     = 131072;
    public const int MaxEntries   = 2000000;
    /// <summary>Tangent cap for a light's cone half-angle, about 83 degrees.</summary>
    private const float MaxTanHalfAngle = 8f;
    public const int FineCellsSoftEntries = 262144;
    public const float FineCellDivisor = 4f;
    /// <summary>
    /// Any cell that Fill finds holding more entries than this is cut down to exactly this many by
    /// TrimToBudget.
    /// </summary>
    public const int MaxLightsPerCell = 512;
    /// <summary>Unsigned ints one light's cell range takes in <see cref="WriteRanges"/>.</summary>
    public const int RangeUInts = 8;
    public bool? FineCells { get; set; }
    public float? CellDivisor { get; set; }

    /// <summary>
    /// A world point maps to cell coordinates as (p - Min) * InvCellSize, and the integer part is
    /// the cell on each axis.
    /// </summary>
    public Vector3 Min { get; private set; }
    public Vector3 InvCellSize { get; private set; }
    public int DimX { get; private set; }
    public int DimY { get; private set; }
    public int DimZ { get; private set; }
    /// <summary>
    /// Cells are stored flat as (z * DimY + y) * DimX + x, with x varying fastest.
    /// </summary>
    public int CellCount => DimX * DimY * DimZ;
    /// <summary>
    /// Set before trimming, so it counts every entry the first pass made, including those a trimmed
    /// cell no longer exposes.
    /// </summary>
    public int IndexCount { get; private set; }

    // cell i owns Cells[2i], Cells[2i+1]
    public uint[] Cells { get; private set; } = new uint[2 * 4096];
    /// <summary>
    /// Holds positions into the lights span, grouped cell by cell in the order of Cells' offsets.
    /// </summary>
    public uint[] Indices { get; private set; } = new uint[4096];

    /// <summary>
    /// Scratch buffer for MedianSize; it is grown on demand and its contents are not kept.
    /// </summary>
    private float[]   _sizeScratch = new float[256];
    private Box[]     _boxes       = new Box[256];
    /// <summary>
    /// One inclusive cell range per planned light, indexed like the lights span; Fill and
    /// WriteRanges read the first PlannedCount.
    /// </summary>
    private CellRange[] _ranges    = new CellRange[256];
    /// <summary>
    /// Per-cell write position for Fill's second pass; each starts at the cell's offset.
    /// </summary>
    private int[]     _cursor      = new int[4096];
    /// <summary>
    /// Maps a sized-light slot to its entry in _boxes for MedianSize.
    /// </summary>
    private int[]     _sizedIndex  = new int[256];

    /// <summary>Per-level cell counts from the last Build, one per epsilon level.</summary>
    public int[] LastLevelCells { get; } = new int[FixtureLightTree.EpsilonLevels.Count];

    private int[] _levelCounts = Array.Empty<int>();
    private int[] _freeCounts = Array.Empty<int>();
    private int[] _flatCounts = Array.Empty<int>();
    private byte[] _cellLevel = Array.Empty<byte>();

    /// <summary>
    /// With no windows the flat path always runs, because an empty window span is shorter than any
    /// nonzero planned count.
    /// </summary>
    public void Build(ReadOnlySpan<FixtureLightInstance> lights, int count) { Plan(lights, count); Fill(lights); }

    public void Build(ReadOnlySpan<FixtureLightInstance> lights, int count, ReadOnlySpan<FixtureLightWindow> windows)
    {
        Plan(lights, count, windows);
        Fill(lights, windows);
    }

    public double LastAverageLength { get; private set; }
    public double LastFlatAverageLength { get; private set; }

    /// <summary>How many lights the next Fill writes.</summary>
    public int PlannedCount { get; private set; }

    public void Plan(ReadOnlySpan<FixtureLightInstance> lights, int count)
    {
        Plan(lights, count, default);
    }

    public long PlannedEntries { get; private set; }

    /// <summary>Writes each planned light's cell range, <see cref="RangeUInts"/> values per light, the last two zero.</summary>
    public void WriteRanges(Span<uint> dst)
    {
        // dst must hold PlannedCount * RangeUInts values, or Slice throws. Bounds are written as
        // X0, Y0, Z0, X1, Y1, Z1 and are inclusive.
        int count = PlannedCount;
        for (int i = 0; i < count; i++)
        {
            ref readonly CellRange r = ref _ranges[i];
            Span<uint> d = dst.Slice(i * RangeUInts, RangeUInts);
            d[0] = (uint)r.X0;
            d[1] = (uint)r.Y0;
            d[2] = (uint)r.Z0;
            d[3] = (uint)r.X1;
            d[4] = (uint)r.Y1;
            d[5] = (uint)r.Z1;
            d[6] = 0u;
            d[7] = 0u;
        }
    }

    public void Fill(ReadOnlySpan<FixtureLightInstance> lights)
    {
        Fill(lights, default);
    }

    public void Fill(ReadOnlySpan<FixtureLightInstance> lights, ReadOnlySpan<FixtureLightWindow> windows)
    {
        int count = PlannedCount;
        // The windowed path needs one window per planned light and a non-empty grid.
        if (windows.Length >= count && count > 0 && CellCount > 0)
        {
            FillWindowed(lights, windows);
            return;
        }
        LastWindowed = false;
        int cc = CellCount;
        // With no lights or no cells the method returns with IndexCount zero and leaves Cells as
        // it was.
        if (count == 0 || cc == 0) { IndexCount = 0; return; }
        long planned = PlannedEntries;
        // Growth at least doubles and discards old contents; this is fine because everything is
        // rewritten below.
        if (Cells.Length < 2L * cc) Cells = new uint[Math.Max(2 * cc, Cells.Length * 2)];
        if (_cursor.Length < cc) _cursor = new int[Math.Max(cc, _cursor.Length * 2)];
        // Indices is sized from PlannedEntries, so the ranges must cover no more cell entries than
        // Plan counted, or the second pass writes past the array.
        if (Indices.Length < planned) Indices = new uint[Math.Max((int)planned, Indices.Length * 2)];

        // Counts must start at zero because pass one only increments them.
        Array.Clear(Cells, 0, 2 * cc);
        int dx = DimX, dy = DimY;
        // Pass one, count each cell's entries.
        for (int i = 0; i < count; i++)
        {
            ref readonly CellRange r = ref _ranges[i];
            for (int z = r.Z0; z <= r.Z1; z++)
            {
                for (int y = r.Y0; y <= r.Y1; y++)
                {
                    int row = (z * dy + y) * dx;
                    for (int x = r.X0; x <= r.X1; x++) Cells[2 * (row + x) + 1]++;
                }
            }
        }
        // Exclusive prefix sum over the counts. For example, counts 3, 0, 2 give offsets 0, 3, 3
        // and an IndexCount of 5; _cursor starts at each offset.
        uint off = 0;
        for (int c = 0; c < cc; c++) { Cells[2 * c] = off; _cursor[c] = (int)off; off += Cells[2 * c + 1]; }
        IndexCount = (int)off;
        // Pass two appends light i at each covered cell's cursor. Lights go in ascending order, so
        // every cell's list is sorted by light index.
        for (int i = 0; i < count; i++)
        {
            ref readonly CellRange r = ref _ranges[i];
            uint idx = (uint)i;
            for (int z = r.Z0; z <= r.Z1; z++)
            {
                for (int y = r.Y0; y <= r.Y1; y++)
                {
                    int row = (z * dy + y) * dx;
                    for (int x = r.X0; x <= r.X1; x++) Indices[_cursor[row + x]++] = idx;
                }
            }
        }

        // Over-budget cells keep only their highest-ranked lights.
        for (int c = 0; c < cc; c++)
        {
            int n = (int)Cells[2 * c + 1];
            if (n <= MaxLightsPerCell) continue;
            // Trimming keeps the cell's start offset and only lowers its count. The dropped
            // entries stay in Indices, outside the cell's span.
            Cells[2 * c + 1] = (uint)TrimToBudget(lights, Indices.AsSpan((int)Cells[2 * c], n));
        }
    }

    /// <summary>
    /// Moves the <see cref="MaxLightsPerCell"/> highest-ranked lights to the front of the list
    /// and sorts them back into index order.
    /// </summary>
    private static int TrimToBudget(ReadOnlySpan<FixtureLightInstance> lights, Span<uint> list)
    {
        // This is a partial selection sort: Budget passes, each swapping the best of the remaining
        // entries (as Outranks decides) to position i. The caller guarantees list.Length is
        // greater than Budget.
        const int Budget = MaxLightsPerCell;
        for (int i = 0; i < Budget; i++)
        {
            int best = i;
            for (int j = i + 1; j < list.Length; j++)
            {
                if (Outranks(lights, list[j], list[best])) best = j;
            }
            (list[i], list[best]) = (list[best], list[i]);
        }
        // Re-sorting the kept prefix restores ascending light order, so trimmed cells match the
        // order of untrimmed ones.
        list[..Budget].Sort();
        return Budget;
    }

    /// <summary>Every light whose range can still reach the point.</summary>
    public ReadOnlySpan<uint> Lookup(Vector3 p)
    {
        if (CellCount == 0) return ReadOnlySpan<uint>.Empty;
        // For example, with Min at the origin and InvCellSize 0.5, p = (3, 1, 5) gives q = (1.5,
        // 0.5, 2.5), which is cell x1, y0, z2.
        var q = (p - Min) * InvCellSize;
        if (q.X < 0 || q.Y < 0 || q.Z < 0 || q.X >= DimX || q.Y >= DimY || q.Z >= DimZ) return ReadOnlySpan<uint>.Empty;
        int c = ((int)q.Z * DimY + (int)q.Y) * DimX + (int)q.X;
        // The span covers the cell's current count, so after trimming it returns only the kept
        // lights.
        return new ReadOnlySpan<uint>(Indices, (int)Cells[2 * c], (int)Cells[2 * c + 1]);
    }

    /// <summary>Whether any kept light's influence reaches into the box at all.</summary>
    public bool AnyInBox(Vector3 min, Vector3 max)
    {
        if (CellCount == 0) return false;
        // a and b are the box corners in cell units.
        var a = (min - Min) * InvCellSize;
        var b = (max - Min) * InvCellSize;
        // These negated comparisons reject a box lying wholly outside the grid, and they also
        // reject NaN corners.
        if (!(b.X >= 0) || !(b.Y >= 0) || !(b.Z >= 0) || !(a.X < DimX) || !(a.Y < DimY) || !(a.Z < DimZ)) return false;
        // The floored corners are clamped to the grid, so a box that only partly overlaps scans
        // just the cells inside it.
        int x0 = Math.Max(0, (int)MathF.Floor(a.X)), x1 = Math.Min(DimX - 1, (int)MathF.Floor(b.X));
        int y0 = Math.Max(0, (int)MathF.Floor(a.Y)), y1 = Math.Min(DimY - 1, (int)MathF.Floor(b.Y));
        int z0 = Math.Max(0, (int)MathF.Floor(a.Z)), z1 = Math.Min(DimZ - 1, (int)MathF.Floor(b.Z));
        for (int z = z0; z <= z1; z++)
            for (int y = y0; y <= y1; y++)
            {
                int row = (z * DimY + y) * DimX;
                // Returns at the first non-empty cell; no light list is read.
                for (int x = x0; x <= x1; x++) if (Cells[2 * (row + x) + 1] != 0) return true;
            }
        return false;
    }

    /// <summary>
    /// Uses the same mapping as Lookup and returns -1 for an empty grid or a point outside it.
    /// </summary>
    public int CellOfPoint(Vector3 p)
    {
        if (CellCount == 0) return -1;
        var q = (p - Min) * InvCellSize;
        if (q.X < 0 || q.Y < 0 || q.Z < 0 || q.X >= DimX || q.Y >= DimY || q.Z >= DimZ) return -1;
        return ((int)q.Z * DimY + (int)q.Y) * DimX + (int)q.X;
    }

    /// <summary>
    /// The median box size on axis <paramref name="axis"/> over the first <paramref name="count"/> sized lights.
    /// </summary>
    private float MedianSize(int count, int axis)
    {
        // count must be positive, or the final index is out of range.
        if (_sizeScratch.Length < count) _sizeScratch = new float[Math.Max(count, _sizeScratch.Length * 2)];
        for (int i = 0; i < count; i++)
        {
            var size = _boxes[_sizedIndex[i]].Max - _boxes[_sizedIndex[i]].Min;
            _sizeScratch[i] = axis == 0 ? size.X : axis == 1 ? size.Y : size.Z;
        }
        var sizes = _sizeScratch.AsSpan(0, count);
        sizes.Sort();
        // For an even count this returns the upper of the two middle values; for count 4 it
        // returns sizes[2].
        return sizes[count / 2];
    }

    /// <summary>Extent over a capped cell size, floored so the count stays under MaxCellsPerAxis.</summary>
    private static int DimFor(float extent, float avgSize)
    {
        // For example, extent 100 and avgSize 0.1 give size max(0.1, 0.195) = 0.195, which needs
        // 513 cells and clamps to 512. Extent 10 and avgSize 2 give 5 cells.
        float size = MathF.Max(avgSize, extent / MaxCellsPerAxis);
        // A zero or NaN size fails the test and yields a single cell.
        return size > 0 ? Math.Clamp((int)MathF.Ceiling(extent / size), 1, MaxCellsPerAxis) : 1;
    }

    /// <summary>
    /// Clamps to [0, dim - 1], so values outside the grid land in the edge cells.
    /// </summary>
    private static int CellOf(float v, float min, float inv, int dim) => Math.Clamp((int)MathF.Floor((v - min) * inv), 0, dim - 1);

    private static Box BoundsOf(in FixtureLightInstance light)
    {
        Vector3 position = light.PosRange.Xyz;
        float range = light.PosRange.W;
        int kind = FixtureLightInstance.KindOf(light);
        // A pixel segment runs from position to position + AxisCosOuter.xyz. It is padded by the
        // range plus the non-negative UvFlags.Z.
        if (kind == FixtureLightInstance.KindPixelSegment)
        {
            Vector3 end = position + light.AxisCosOuter.Xyz;
            Vector3 pad = new Vector3(range + MathF.Max(0f, light.UvFlags.Z));
            return new Box { Min = Vector3.ComponentMin(position, end) - pad, Max = Vector3.ComponentMax(position, end) + pad };
        }
        // Kinds 1 to 3 get a cube of half-size range + sqrt(support² + half²). Support comes from
        // UvFlags.X, and half comes from DirCosInner.W only for kind 3.
        if (kind >= 1 && kind <= 3)
        {
            float support = MathF.Max(0f, light.UvFlags.X);
            float half = kind == 3 ? MathF.Max(0f, light.DirCosInner.W) : 0f;
            Vector3 disc = new Vector3(range + MathF.Sqrt(support * support + half * half));
            return new Box { Min = position - disc, Max = position + disc };
        }
        Vector3 direction = light.DirCosInner.Xyz;
        // Outside gobo spots, AxisCosOuter.xyz is a second apex, and the final box covers both
        // apexes.
        Vector3 offset = kind != FixtureLightInstance.KindGoboSpot ? light.AxisCosOuter.Xyz : Vector3.Zero;
        float cosOuter = light.AxisCosOuter.W;
        const float MaxTan = MaxTanHalfAngle;
        // tan = sqrt(1 - c²) / c, capped at MaxTanHalfAngle. A cosine of 0.0001 or less takes the
        // cap directly. For example, cosOuter 0.5 gives tan ≈ 1.732.
        float tan = cosOuter <= 0.0001f ? MaxTan : MathF.Min(MaxTan, MathF.Sqrt(MathF.Max(0f, 1f - cosOuter * cosOuter)) / cosOuter);
        float rounding = MathF.Max(0f, light.UvFlags.Z);
        // Lobe bounds are used only when the code is radial, the direction is near unit length,
        // the scene switch is on and a lobe table exists for the unpacked id.
        if (kind != FixtureLightInstance.KindGoboSpot && IesLightCode.IsRadial(light.DirCosInner.W) && direction.LengthSquared > 0.5f && TorveRia.Common.Graphics.SceneFrameSwitches.IsOn(TorveRia.Common.Graphics.SceneFramePass.IesLobeBounds) && IesLobeBounds.TryGet(IesLightCode.Unpack(light.DirCosInner.W).Item1, out var lobes))
        {
            IesLobeBounds.LobeBox(position, direction, range, cosOuter, lobes, rounding, out var min, out var max);
            if (offset.LengthSquared > 0f)
            {
                IesLobeBounds.LobeBox(position + offset, direction, range, cosOuter, lobes, rounding, out var pair0, out var pair1);
                min = Vector3.ComponentMin(min, pair0);
                max = Vector3.ComponentMax(max, pair1);
            }
            return new Box { Min = min, Max = max };
        }
        // A negative cosOuter means a half-angle past 90 degrees. With a back share and a
        // direction, the box is the union of two cut spheres; without them, it is a full sphere
        // box around both apexes.
        if (cosOuter < 0f)
        {
            var apex = position + offset;
            float fill = IesLightCode.BackShare(light.DirCosInner.W);
            if (fill > 0f && direction.LengthSquared > 0.5f)
            {
                var slabs = CutSphereBox(position, direction, range, range * fill, rounding);
                var nearEye = CutSphereBox(apex, direction, range, range * fill, rounding);
                return new Box { Min = Vector3.ComponentMin(slabs.Min, nearEye.Min), Max = Vector3.ComponentMax(slabs.Max, nearEye.Max) };
            }
            var max = new Vector3(range + rounding);
            return new Box { Min = Vector3.ComponentMin(position, apex) - max, Max = Vector3.ComponentMax(position, apex) + max };
        }

        // A radial code without lobe data is bounded by spherical sectors.
        if (kind != FixtureLightInstance.KindGoboSpot && IesLightCode.IsRadial(light.DirCosInner.W) && direction.LengthSquared > 0.5f)
        {
            var series = SectorBox(position, direction, range, cosOuter, rounding);
            if (offset.LengthSquared > 0f)
            {
                var far = SectorBox(position + offset, direction, range, cosOuter, rounding);
                series.Min = Vector3.ComponentMin(series.Min, far.Min);
                series.Max = Vector3.ComponentMax(series.Max, far.Max);
            }
            return series;
        }

        // For example, range 10, cosOuter 0.5 and rounding 0 give a disc radius of about 17.32.
        float radius = range * tan + rounding;
        var cone = ConeBox(position, direction, range, radius, rounding);
        if (offset.LengthSquared > 0f)
        {
            var second = ConeBox(position + offset, direction, range, radius, rounding);
            cone.Min = Vector3.ComponentMin(cone.Min, second.Min);
            cone.Max = Vector3.ComponentMax(cone.Max, second.Max);
        }
        return cone;
    }

    /// <summary>True for a negative or NaN range.</summary>
    public static bool Excluded(in FixtureLightInstance light) => !(light.PosRange.W >= 0f);

    /// <summary>
    /// Public access to BoundsOf.
    /// </summary>
    public static void GetBounds(in FixtureLightInstance light, out Vector3 min, out Vector3 max)
    {
        var b = BoundsOf(light);
        min = b.Min; max = b.Max;
    }

    /// <summary>Bounds of a sphere around the apex with the part more than <paramref name="back"/> behind it along the axis cut away.</summary>
    private static Box CutSphereBox(Vector3 apex, Vector3 dir, float radius, float back, float apexRadius)
    {
        // h is the cut depth behind the apex, clamped to [0, radius]. rim is the radius of the
        // circle where the cut meets the sphere.
        float h = MathF.Min(MathF.Max(back, 0f), radius);
        float rim = MathF.Sqrt(MathF.Max(0f, radius * radius - h * h));
        // f is the axis component of dir, which is taken as unit length. The full radius is
        // reached unless that extreme point is cut away; if it is, the extreme lies on the rim
        // circle. For example, with dir (0,0,1), radius 10 and back 0, Up(1) is 10 and Down(1) is
        // 0.
        float Up(float f) => radius * f >= -h ? radius : -h * f + rim * MathF.Sqrt(MathF.Max(0f, 1f - f * f));
        float Down(float f) => radius * f <= h ? radius : h * f + rim * MathF.Sqrt(MathF.Max(0f, 1f - f * f));
        var up = new Vector3(Up(dir.X), Up(dir.Y), Up(dir.Z));
        var down = new Vector3(Down(dir.X), Down(dir.Y), Down(dir.Z));
        var pad = new Vector3(apexRadius);
        return new Box { Min = apex - down - pad, Max = apex + up + pad };
    }

    internal static void SectorBounds(Vector3 apex, Vector3 dir, float radius, float cosOuter, float apexRadius, out Vector3 min, out Vector3 max)
    {
        var b = SectorBox(apex, dir, radius, cosOuter, apexRadius);
        min = b.Min; max = b.Max;
    }

    /// <summary>Bounds of the spherical sector of half-angle acos(<paramref name="cosOuter"/>) around <paramref name="dir"/>.</summary>
    private static Box SectorBox(Vector3 apex, Vector3 dir, float radius, float cosOuter, float apexRadius)
    {
        float theta = MathF.Acos(Math.Clamp(cosOuter, -1f, 1f));
        // c is the cosine between dir and an axis. An axis inside the cone gets the full radius;
        // otherwise the reach is radius * cos(angle - theta), floored at zero. For example, theta
        // 30° with the axis at 90° gives 0.5 * radius.
        float Reach(float c)
        {
            float angle = MathF.Acos(Math.Clamp(c, -1f, 1f));
            return angle <= theta ? radius : radius * MathF.Max(0f, MathF.Cos(angle - theta));
        }
        var plus = new Vector3(Reach(dir.X), Reach(dir.Y), Reach(dir.Z));
        var minus = new Vector3(Reach(-dir.X), Reach(-dir.Y), Reach(-dir.Z));
        var pad = new Vector3(apexRadius);
        return new Box { Min = apex - minus - pad, Max = apex + plus + pad };
    }

    /// <summary>Bounds of the apex and a disc of <paramref name="radius"/> at <paramref name="range"/> along the axis.</summary>
    private static Box ConeBox(Vector3 apex, Vector3 dir, float range, float radius, float apexRadius)
    {
        var end = apex + dir * range;
        // The disc is padded as a cube of its radius on every axis, whatever the direction.
        var disc = new Vector3(radius);
        var pad = new Vector3(apexRadius);
        return new Box { Min = Vector3.ComponentMin(apex - pad, end - disc), Max = Vector3.ComponentMax(apex + pad, end + disc) };
    }

    public bool? CutBudget { get; set; }

    public int? CellBudget { get; set; }

    /// <summary>True when the last Fill took the windowed path.</summary>
    public bool LastWindowed { get; private set; }

    /// <summary>
    /// Gives the world box of cell (x, y, z) for a given cell size vector.
    /// </summary>
    private void CellBox(int x, int y, int z, Vector3 cell, out Vector3 min, out Vector3 max)
    {
        min = Min + new Vector3(x * cell.X, y * cell.Y, z * cell.Z);
        max = min + cell;
    }

    private struct Box
    {
        public Vector3 Min;
        public Vector3 Max;
    }

    /// <summary>
    /// Inclusive cell bounds on each axis.
    /// </summary>
    private struct CellRange
    {
        public int X0;
        public int Y0;
        public int Z0;
        public int X1;
        public int Y1;
        public int Z1;
    }
}
