using OpenTK.Mathematics;
using TorveRia.Common.Graphics;

namespace TorveRia.Common.Interfaces.Graphics;

public sealed partial class FixtureLightGrid
{
    /// <summary>
    /// Sizes the grid over the bounds of the first <paramref name="count"/> lights and records
    /// each light's cell range. Cells are the median light size on each axis, split by
    /// <see cref="FineCellDivisor"/> while fine cells keep the entries under
    /// <see cref="FineCellsSoftEntries"/>; the grid is coarsened until it holds at most
    /// <see cref="MaxCells"/> cells and <see cref="MaxEntries"/> entries.
    /// </summary>
    public void Plan(ReadOnlySpan<FixtureLightInstance> lights, int count, ReadOnlySpan<FixtureLightWindow> windows)
    {
        count = Math.Clamp(count, 0, lights.Length);
        PlannedCount = count;
        if (_boxes.Length < count) _boxes = new Box[Math.Max(count, _boxes.Length * 2)];
        if (_ranges.Length < count) _ranges = new CellRange[Math.Max(count, _ranges.Length * 2)];
        if (_sizedIndex.Length < count) _sizedIndex = new int[Math.Max(count, _sizedIndex.Length * 2)];

        int sized = 0;
        Vector3 lo = new Vector3(float.MaxValue), hi = new Vector3(float.MinValue);
        for (int i = 0; i < count; i++)
        {
            if (Excluded(lights[i])) { _boxes[i] = NoBox; continue; }
            var b = BoundsOf(lights[i]);
            // Boxes that are not finite take no cells; they would stretch the grid to infinity.
            if (!Finite(b.Min) || !Finite(b.Max)) { _boxes[i] = NoBox; continue; }
            _boxes[i] = b;
            _sizedIndex[sized++] = i;
            lo = Vector3.ComponentMin(lo, b.Min);
            hi = Vector3.ComponentMax(hi, b.Max);
        }

        if (sized == 0)
        {
            DimX = DimY = DimZ = 0;
            Min = Vector3.Zero;
            InvCellSize = Vector3.Zero;
            PlannedEntries = 0;
            for (int i = 0; i < count; i++) _ranges[i] = EmptyRange;
            return;
        }

        // A flat axis still gets one cell of a small positive size, so points on it are found.
        Vector3 extent = Vector3.ComponentMax(hi - lo, new Vector3(1e-3f));
        bool fine = FineCells ?? SceneFrameSwitches.IsOn(SceneFramePass.LightGridFineCells);
        float divisor = CellDivisor is float d && d > 0f ? d : fine ? FineCellDivisor : 1f;
        var median = new Vector3(MedianSize(sized, 0), MedianSize(sized, 1), MedianSize(sized, 2));

        Min = lo;
        int dx = DimFor(extent.X, median.X / divisor);
        int dy = DimFor(extent.Y, median.Y / divisor);
        int dz = DimFor(extent.Z, median.Z / divisor);
        while (true)
        {
            FitCells(ref dx, ref dy, ref dz);
            SetDims(dx, dy, dz, extent);
            long entries = PlanRanges(count);
            PlannedEntries = entries;
            // Fine cells are dropped first when they cost too many entries, unless the divisor was
            // set by hand.
            if (divisor > 1f && CellDivisor is null && entries > FineCellsSoftEntries)
            {
                divisor = 1f;
                dx = DimFor(extent.X, median.X);
                dy = DimFor(extent.Y, median.Y);
                dz = DimFor(extent.Z, median.Z);
                continue;
            }
            if (entries <= MaxEntries || (dx == 1 && dy == 1 && dz == 1)) break;
            dx = Math.Max(1, dx / 2);
            dy = Math.Max(1, dy / 2);
            dz = Math.Max(1, dz / 2);
        }
    }

    private static readonly CellRange EmptyRange = new() { X0 = 1, Y0 = 1, Z0 = 1, X1 = 0, Y1 = 0, Z1 = 0 };

    private static bool Finite(Vector3 v) => float.IsFinite(v.X) && float.IsFinite(v.Y) && float.IsFinite(v.Z);

    /// <summary>Shrinks the axis counts in proportion until their product fits <see cref="MaxCells"/>.</summary>
    private static void FitCells(ref int dx, ref int dy, ref int dz)
    {
        while ((long)dx * dy * dz > MaxCells)
        {
            double f = Math.Cbrt((double)MaxCells / ((long)dx * dy * dz));
            int nx = Math.Max(1, (int)(dx * f)), ny = Math.Max(1, (int)(dy * f)), nz = Math.Max(1, (int)(dz * f));
            // Rounding can leave the counts unchanged; then the largest axis gives up one cell.
            if (nx == dx && ny == dy && nz == dz)
            {
                if (dx >= dy && dx >= dz) nx--; else if (dy >= dz) ny--; else nz--;
            }
            dx = nx; dy = ny; dz = nz;
        }
    }

    private void SetDims(int dx, int dy, int dz, Vector3 extent)
    {
        DimX = dx; DimY = dy; DimZ = dz;
        InvCellSize = new Vector3(dx / extent.X, dy / extent.Y, dz / extent.Z);
    }

    /// <summary>Records every planned light's cell range and returns the total cell entries.</summary>
    private long PlanRanges(int count)
    {
        long entries = 0;
        Vector3 min = Min, inv = InvCellSize;
        for (int i = 0; i < count; i++)
        {
            ref readonly Box b = ref _boxes[i];
            if (float.IsNaN(b.Min.X)) { _ranges[i] = EmptyRange; continue; }
            var r = new CellRange
            {
                X0 = CellOf(b.Min.X, min.X, inv.X, DimX), X1 = CellOf(b.Max.X, min.X, inv.X, DimX),
                Y0 = CellOf(b.Min.Y, min.Y, inv.Y, DimY), Y1 = CellOf(b.Max.Y, min.Y, inv.Y, DimY),
                Z0 = CellOf(b.Min.Z, min.Z, inv.Z, DimZ), Z1 = CellOf(b.Max.Z, min.Z, inv.Z, DimZ),
            };
            _ranges[i] = r;
            entries += (long)(r.X1 - r.X0 + 1) * (r.Y1 - r.Y0 + 1) * (r.Z1 - r.Z0 + 1);
        }
        return entries;
    }

    /// <summary>Marks a light that takes no cells.</summary>
    private static readonly Box NoBox = new() { Min = new Vector3(float.NaN), Max = new Vector3(float.NaN) };

    /// <summary>
    /// The light-tree fill: each cell takes, at the finest epsilon level whose list stays within
    /// the cell budget, the sources whose window <see cref="FixtureLightWindow.Uses"/> that cell.
    /// Without the cut budget every cell stays at the finest level.
    /// </summary>
    private void FillWindowed(ReadOnlySpan<FixtureLightInstance> lights, ReadOnlySpan<FixtureLightWindow> windows)
    {
        LastWindowed = true;
        int count = PlannedCount, cc = CellCount;
        var levels = FixtureLightTree.EpsilonLevels;
        int levelCount = levels.Count;
        if (_levelCounts.Length < cc * levelCount) _levelCounts = new int[Math.Max(cc * levelCount, _levelCounts.Length * 2)];
        if (_flatCounts.Length < cc) _flatCounts = new int[Math.Max(cc, _flatCounts.Length * 2)];
        if (_freeCounts.Length < cc) _freeCounts = new int[Math.Max(cc, _freeCounts.Length * 2)];
        if (_cellLevel.Length < cc) _cellLevel = new byte[Math.Max(cc, _cellLevel.Length * 2)];
        if (Cells.Length < 2L * cc) Cells = new uint[Math.Max(2 * cc, Cells.Length * 2)];
        if (_cursor.Length < cc) _cursor = new int[Math.Max(cc, _cursor.Length * 2)];
        Array.Clear(_levelCounts, 0, cc * levelCount);
        Array.Clear(_flatCounts, 0, cc);
        Array.Clear(_freeCounts, 0, cc);
        Array.Clear(LastLevelCells);

        Span<float> invEpsilon = stackalloc float[levelCount];
        for (int l = 0; l < levelCount; l++) invEpsilon[l] = 1f / levels[l];
        var cell = new Vector3(1f / InvCellSize.X, 1f / InvCellSize.Y, 1f / InvCellSize.Z);
        int dx = DimX, dy = DimY;

        // Pass one: per cell, how many sources each level would keep, how many take no part in
        // the tree (always kept) and how many plain leaves a flat list would hold.
        for (int i = 0; i < count; i++)
        {
            ref readonly CellRange r = ref _ranges[i];
            ref readonly FixtureLightWindow w = ref windows[i];
            bool leaf = !w.Active || !(w.Radius > 0f);
            for (int z = r.Z0; z <= r.Z1; z++)
                for (int y = r.Y0; y <= r.Y1; y++)
                {
                    int row = (z * dy + y) * dx;
                    for (int x = r.X0; x <= r.X1; x++)
                    {
                        int c = row + x;
                        if (leaf) _flatCounts[c]++;
                        if (!w.Active) { _freeCounts[c]++; continue; }
                        CellBox(x, y, z, cell, out var cmin, out var cmax);
                        for (int l = 0; l < levelCount; l++)
                            if (FixtureLightWindow.Uses(w, cmin, cmax, invEpsilon[l])) _levelCounts[c * levelCount + l]++;
                    }
                }
        }

        // Each cell picks the finest level that fits the budget, or the coarsest one.
        bool cut = CutBudget ?? SceneFrameSwitches.IsOn(SceneFramePass.LightCutBudget);
        int budget = CellBudget is int b && b > 0 ? b : MaxLightsPerCell;
        uint off = 0;
        long flat = 0;
        for (int c = 0; c < cc; c++)
        {
            int level = 0;
            if (cut)
                while (level < levelCount - 1 && _freeCounts[c] + _levelCounts[c * levelCount + level] > budget) level++;
            _cellLevel[c] = (byte)level;
            LastLevelCells[level]++;
            int n = _freeCounts[c] + _levelCounts[c * levelCount + level];
            Cells[2 * c] = off;
            Cells[2 * c + 1] = (uint)n;
            _cursor[c] = (int)off;
            off += (uint)n;
            flat += _flatCounts[c];
        }
        IndexCount = (int)off;
        if (Indices.Length < IndexCount) Indices = new uint[Math.Max(IndexCount, Indices.Length * 2)];

        // Pass two: lights in ascending index order, so each list comes out sorted.
        for (int i = 0; i < count; i++)
        {
            ref readonly CellRange r = ref _ranges[i];
            ref readonly FixtureLightWindow w = ref windows[i];
            for (int z = r.Z0; z <= r.Z1; z++)
                for (int y = r.Y0; y <= r.Y1; y++)
                {
                    int row = (z * dy + y) * dx;
                    for (int x = r.X0; x <= r.X1; x++)
                    {
                        int c = row + x;
                        if (w.Active)
                        {
                            CellBox(x, y, z, cell, out var cmin, out var cmax);
                            if (!FixtureLightWindow.Uses(w, cmin, cmax, invEpsilon[_cellLevel[c]])) continue;
                        }
                        Indices[_cursor[c]++] = (uint)i;
                    }
                }
        }

        for (int c = 0; c < cc; c++)
        {
            int n = (int)Cells[2 * c + 1];
            if (n <= MaxLightsPerCell) continue;
            Cells[2 * c + 1] = (uint)TrimToBudget(lights, Indices.AsSpan((int)Cells[2 * c], n));
        }
        LastAverageLength = cc > 0 ? (double)IndexCount / cc : 0d;
        LastFlatAverageLength = cc > 0 ? (double)flat / cc : 0d;
    }

    /// <summary>
    /// Whether light <paramref name="a"/> ranks above light <paramref name="b"/> when a cell must
    /// drop lights: the longer reach wins, and on equal reach the lower index. A range that is not
    /// a number ranks last.
    /// </summary>
    private static bool Outranks(ReadOnlySpan<FixtureLightInstance> lights, uint a, uint b)
    {
        float ra = a < (uint)lights.Length ? lights[(int)a].PosRange.W : float.NaN;
        float rb = b < (uint)lights.Length ? lights[(int)b].PosRange.W : float.NaN;
        if (float.IsNaN(ra)) ra = float.NegativeInfinity;
        if (float.IsNaN(rb)) rb = float.NegativeInfinity;
        return ra > rb || (ra == rb && a < b);
    }
}
