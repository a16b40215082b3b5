namespace TorveRia.Common.Utils;

/// <summary>
/// The texel-cell rule for fixture pixel mapping.
/// <para>
/// The cell is <c>floor(u*W - 0.5 + <see cref="EdgeBias"/>)</c>: the small bias absorbs floating point error, so a product that lands on a whole
/// pixel counts as that pixel rather than the previous one.
/// </para>
/// </summary>
public static class FixtureTexelRule
{
    /// <summary>
    /// Spatial-unit bias (2^-8) added to the product before the floor.
    /// </summary>
    public const double EdgeBias = 1.0 / 256.0;

    /// <summary>The same threshold (0.5 - 2^-8) as a GLSL literal.</summary>
    public const string CellOffsetGlsl = "0.49609375";

    /// <summary>Texel cell for a product (u*W). See the class summary.</summary>
    public static double CellOf(double uvTimesSize) => Math.Floor(uvTimesSize - 0.5 + EdgeBias);

    /// <summary>
    /// Texel cell for a normalised 0..1 coordinate over a <paramref name="width"/> x <paramref name="height"/> grid. Returns false for an empty grid,
    /// a NaN coordinate or a cell outside the grid.
    /// </summary>
    public static bool TryCell(float u, float v, int width, int height, out int x, out int y)
    {
        x = y = 0;
        // An infinite coordinate is not caught here but falls outside the grid in the range check
        // below.
        if (width <= 0 || height <= 0 || float.IsNaN(u) || float.IsNaN(v)) return false;
        // The product is taken in double so float rounding of the coordinate is not magnified by
        // the grid size.
        var cellX = CellOf((double)u * width);
        var cellY = CellOf((double)v * height);
        // u = 0 gives floor(-0.496) = -1, so a coordinate at the very edge is outside the grid.
        if (cellX < 0 || cellY < 0 || cellX >= width || cellY >= height) return false;
        x = (int)cellX;
        y = (int)cellY;
        return true;
    }
}
