using System;
using OpenTK.Mathematics;

namespace TorveRia.Common.Graphics;

/// <summary>
/// A small max-depth pyramid used for hierarchical-Z occlusion culling.
/// </summary>
public sealed class SceneHiZGrid
{
    public const int MaxLevels = 7;

    /// <summary>Size of level 0, at most 64×64; level 0 is <see cref="Depth"/>.</summary>
    public int Width { get; private set; }
    public int Height { get; private set; }

    /// <summary>The camera matrix the grid was rendered with.</summary>
    public Matrix4d ViewProjection { get; set; }
    public Vector3d Eye { get; set; }

    public int PixelHeight { get; set; }

    public long Record { get; set; }

    /// <summary>False until <see cref="BuildPyramid"/> has run for the current size.</summary>
    public bool IsValid { get; private set; }

    public void SetSize(int width, int height)
    {
        // The upper limit of 64 keeps level 0 inside the 4096-element Depth buffer, since 64 × 64
        // = 4096.
        if (width < 1 || height < 1 || width > 64 || height > 64)
            throw new ArgumentOutOfRangeException(nameof(width));
        Width = width;
        Height = height;
        // A resize leaves the old pyramid laid out for the previous stride, so it must be rebuilt
        // before MaxDepthIn is used.
        IsValid = false;
    }

    public void Invalidate()
    {
        IsValid = false;
    }

    /// <summary>Level 0 depth, row-major at <see cref="Width"/> stride; sized for the largest grid.</summary>
    public float[] Depth { get; } = new float[4096];

    public double SlackPixels { get; set; } = 1.0;

    /// <summary>Caller rasterises into <see cref="Depth"/>, then calls this.</summary>
    public void BuildPyramid()
    {
        int width = Width, height = Height;
        if (width < 1 || height < 1)
        {
            IsValid = false;
            return;
        }

        _levels[0] = Depth;
        _lw[0] = width;
        _lh[0] = height;
        int levelCount = 1;
        // The loop stops at 1×1 or after MaxLevels levels. A 64×64 grid reduces through 32, 16, 8,
        // 4 and 2 to 1, which is exactly 7 levels.
        for (; levelCount < MaxLevels && (width > 1 || height > 1); levelCount++)
        {
            // Rounding up keeps the last odd row or column. For example, a width of 5 gives 3
            // cells, and the last cell reads column 4 twice.
            int nw = (width + 1) / 2, nh = (height + 1) / 2;
            // A buffer of 1024 elements is enough because level 1 is at most 32 × 32. Buffers are
            // reused between builds, so values from an earlier build can remain beyond nw × nh.
            var next = _levels[levelCount] ??= new float[1024];
            var prev = _levels[levelCount - 1];
            for (int y = 0; y < nh; y++)
            {
                int sy = y * 2, sy1 = Math.Min(sy + 1, height - 1);
                for (int x = 0; x < nw; x++)
                {
                    int sx = x * 2, sx1 = Math.Min(sx + 1, width - 1);
                    // Taking the maximum makes each coarse cell store the farthest depth below it,
                    // so a test against a coarse cell never rejects more than the fine cells
                    // would.
                    float m = Math.Max(Math.Max(prev[sy * width + sx], prev[sy * width + sx1]),
                                       Math.Max(prev[sy1 * width + sx], prev[sy1 * width + sx1]));
                    next[y * nw + x] = m;
                }
            }
            _lw[levelCount] = nw;
            _lh[levelCount] = nh;
            width = nw;
            height = nh;
        }

        _levelCount = levelCount;
        IsValid = true;
    }

    /// <summary>
    /// The largest depth stored over [x0..x1]×[y0..y1], read from the finest level at which the
    /// footprint spans fewer than four cells in each direction.
    /// </summary>
    public float MaxDepthIn(int x0, int y0, int x1, int y1)
    {
        int l = 0;
        // The loop climbs until the footprint spans at most four cells per axis, which bounds the
        // scan to about 25 reads at whatever level it stops.
        for (; l + 1 < _levelCount; l++)
            if ((x1 >> l) - (x0 >> l) < 4 && (y1 >> l) - (y0 >> l) < 4)
                break;

        var lv = _levels[l];
        int w = _lw[l], h = _lh[l];
        // Only the upper ends are clamped. The caller must pass x0 and y0 of at least 0, with x0 ≤
        // x1 and y0 ≤ y1, and call BuildPyramid first.
        int i0 = x0 >> l, i1 = Math.Min(x1 >> l, w - 1);
        int j0 = y0 >> l, j1 = Math.Min(y1 >> l, h - 1);
        // Starting from 0 means an empty range returns 0. This assumes all stored depths are 0 or
        // greater.
        float maxDepth = 0.0f;
        for (int j = j0; j <= j1; j++)
        for (int i = i0; i <= i1; i++)
            if (lv[j * w + i] > maxDepth) maxDepth = lv[j * w + i];
        return maxDepth;
    }

    private readonly float[][] _levels = new float[MaxLevels][];
    private readonly int[] _lw = new int[MaxLevels];
    private readonly int[] _lh = new int[MaxLevels];
    private int _levelCount;
}
