/*
 * Expands a rows by cols request into patch-item specs laid out on a regular grid, and rejects bad
 * input with McpToolException before any item is built. Build checks the counts, parses the kind
 * and, for splines only, the orientation. It then walks rows in the outer loop and columns in the
 * inner loop, numbering items in that order and naming them through ExpandName. A single item gets
 * one point; a spline item gets a start point and an end point offset by the spline length.
 */
using TorveRia.Mcp.Actions;
using TorveRia.Mcp.Permissions;
using System;
using System.Collections.Generic;
using System.Globalization;

namespace TorveRia.Mcp.Rules
{
    /// <summary>
    /// Pure math for generating a rectangular grid of patch points (single pixels or spline strips)
    /// in world coordinates.
    /// </summary>
    public static class GridLayoutRules
    {
        /// <summary>
        /// This caps the number of items one Build call may produce.
        /// </summary>
        public const int MaxItems = 500;

        /// <returns>Rows*cols point specs in reading order (left→right, top→bottom).</returns>
        public static List<PatchItemSpec> Build(
            int rows,
            int cols,
            double originX,
            double originY,
            double stepX,
            double stepY,
            string kind,
            string? fixtureRef,
            int? pixelCount,
            double? splineLength,
            string? orientation,
            string? namePattern)
        {
            if (rows < 1)
                throw new McpToolException("rows must be >= 1", "rows");
            if (cols < 1)
                throw new McpToolException("cols must be >= 1", "cols");
            // The product is computed as a long so that large inputs such as 100000 by 100000
            // cannot overflow int before the cap check.
            if ((long)rows * cols > MaxItems)
                throw new McpToolException($"rows*cols must be <= {MaxItems} (got {(long)rows * cols})");

            var spline = ParseKind(kind);

            // Orientation is parsed only for splines, so an invalid orientation is ignored when
            // the kind is single.
            bool vertical = true;
            if (spline)
            {
                if (pixelCount is null or < 1)
                    throw new McpToolException("pixel_count is required for splines (>= 1)", "pixelCount");
                if (splineLength is null or <= 0)
                    throw new McpToolException("spline_length is required for splines (> 0)", "splineLength");
                vertical = ParseOrientation(orientation);
            }

            var list = new List<PatchItemSpec>(rows * cols);
            int n = 0;
            for (int r = 0; r < rows; r++)
            {
                for (int c = 0; c < cols; c++)
                {
                    n++;
                    // Each position is the origin plus index times step. With origin (0,0), stepX
                    // 0.5 and stepY 2, the item at r=1, c=3 sits at (1.5, 2). Negative steps grow
                    // the grid the other way.
                    double x = originX + c * stepX;
                    double y = originY + r * stepY;
                    var item = new PatchItemSpec
                    {
                        Kind = spline ? "spline" : "single",
                        FixtureRef = fixtureRef,
                        Name = ExpandName(namePattern, n, r + 1, c + 1),
                    };
                    if (spline)
                    {
                        item.PixelCount = pixelCount;
                        double len = splineLength!.Value;
                        // A vertical spline runs from (x,y) to (x,y+len), and a horizontal one
                        // runs to (x+len,y).
                        item.Points = vertical
                            ? new[] { new[] { x, y }, new[] { x, y + len } }
                            : new[] { new[] { x, y }, new[] { x + len, y } };
                    }
                    else
                    {
                        item.Xy = new[] { x, y };
                    }
                    list.Add(item);
                }
            }

            return list;
        }

        public static bool ParseKind(string kind)
        {
            switch ((kind ?? string.Empty).Trim().ToLowerInvariant())
            {
                case "single": return false;
                case "spline": return true;
                default: throw new McpToolException("kind must be 'single' or 'spline'", "kind");
            }
        }

        public static bool ParseOrientation(string? orientation)
        {
            // A missing orientation defaults to vertical.
            switch ((orientation ?? "vertical").Trim().ToLowerInvariant())
            {
                case "vertical":
                case "v": return true;
                case "horizontal":
                case "h": return false;
                default: throw new McpToolException("orientation must be 'vertical' or 'horizontal'", "orientation");
            }
        }

        public static string? ExpandName(string? pattern, int n, int row, int col)
        {
            if (string.IsNullOrWhiteSpace(pattern))
                return null;
            // Placeholders match case-insensitively, and n, row and col are 1-based. For example,
            // 'Bar {Row}-{col}' for the item at r=0, c=2 gives 'Bar 1-3'.
            return pattern!
                .Replace("{n}", n.ToString(CultureInfo.InvariantCulture), StringComparison.OrdinalIgnoreCase)
                .Replace("{row}", row.ToString(CultureInfo.InvariantCulture), StringComparison.OrdinalIgnoreCase)
                .Replace("{col}", col.ToString(CultureInfo.InvariantCulture), StringComparison.OrdinalIgnoreCase);
        }
    }
}
