using System;
using OpenTK.Mathematics;

namespace TorveRia.Common.Graphics
{
    /// <summary>
    /// §10: pure, math-only rules behind the stale-grid scene-volume cull. Kept free of the
    /// pass so they are checkable without a device.
    /// </summary>
    public static class SceneHiZRules
    {
        /// <summary>The grid never exceeds this, and never drops below <see cref="MinCellPixels"/> a cell.</summary>
        public const int MaxSide = 64;
        /// <summary>
        /// Cells never shrink below this many pixels; PixelWorldSize also uses it to size a grid
        /// whose PixelHeight is unknown.
        /// </summary>
        public const int MinCellPixels = 4;

        /// <summary>
        /// Eye-translation budget as a share of the object's distance from the eye (§10): past it a
        /// grid is no longer trusted at all.
        /// </summary>
        public const double MaxEyeShiftShare = 0.25;

        /// <summary>Residual slack floor, pixels; the screen estimate of capture-time sample error adds on top (<see cref="SlackPixelsFor"/>).</summary>
        public const double MinSlackPixels = 1.0;

        /// <summary>
        /// Screen slack for a conservative tile depth whose sampled relief is +-
        /// <paramref name="errorPixels"/>: at least <see cref="MinSlackPixels"/>, plus twice the
        /// measured error so capture-time relief below the tile's sampled min cannot out-certify
        /// the cull — like <see cref="SceneHiZGrid.SlackPixels"/>, this is about the depth the
        /// grid holds and its resolution, not camera motion. A non-finite reading adds nothing.
        /// </summary>
        public static double SlackPixelsFor(double errorPixels)
            => MinSlackPixels + 2.0 * Math.Max(0.0, double.IsNaN(errorPixels) ? 0.0 : errorPixels);

        /// <summary>
        /// The captured viewport's world-space pixel size at <paramref name="distance"/> (Euclidean
        /// from the eye): tan of the vertical half fov equals the view-projection's M22 over its
        /// focal length (M12^2+M22^2+M32^2). 0 when the pass may not cull along this grid: rows not
        /// captured yet, or a culled view that is not Euclidean-affine to eye rays.
        /// </summary>
        public static double PixelWorldSize(SceneHiZGrid grid, double distance)
        {
            Matrix4d vp = grid.ViewProjection;
            double tanHalf = Math.Sqrt(vp.M12 * vp.M12 + vp.M22 * vp.M22 + vp.M32 * vp.M32);
            // Without a recorded PixelHeight, the viewport is taken as rows times the minimum cell
            // size, e.g. a 36-row grid reads as 144 pixels tall.
            int viewportHeight = grid.PixelHeight > 0 ? grid.PixelHeight : grid.Height * MinCellPixels;
            // Negated comparisons also reject NaN, so a malformed matrix or distance yields 0
            // rather than NaN.
            if (!(tanHalf > 1e-12) || viewportHeight <= 0 || !(distance > 0.0))
                return 0.0;
            // Example: a column length of 1, distance 10 and a 1000-pixel viewport give 2 * 10 /
            // (1 * 1000) = 0.02 world units per pixel.
            return 2.0 * distance / (tanHalf * viewportHeight);
        }

        /// <summary>The cell size, in pixels, the grid is derived at for a viewport this size.</summary>
        public static int CellPixels(int width, int height)
        {
            int side = Math.Max(width, height);
            // Ceiling division keeps the cell count along the longer side within MaxSide.
            // Examples: 1920 wide gives (1920 + 63) / 64 = 30 pixels; 100 wide gives 2, raised to
            // the 4-pixel floor.
            return Math.Max(MinCellPixels, (side + MaxSide - 1) / MaxSide);
        }

        /// <summary>A row snapshot's grid dimensions for a viewport this size (0 when not sized).</summary>
        public static (int Width, int Height) GridFor(int width, int height)
        {
            // Zero or negative sizes give an empty grid instead of dividing by a zero-derived
            // cell.
            if (width <= 0 || height <= 0)
                return (0, 0);

            int cell = CellPixels(width, height);
            // Example: 1920x1080 with 30-pixel cells gives (64, 36).
            return (Math.Min(MaxSide, (width + cell - 1) / cell), Math.Min(MaxSide, (height + cell - 1) / cell));
        }

        /// <summary>
        /// Camera-relative world position of a view matrix's eye — the translation row of its
        /// inverse: the only part a pan actually moves. NaN when the matrix is degenerate.
        /// </summary>
        public static Vector3d EyeOf(in Matrix4d view)
        {
            try
            {
                Matrix4d inverse = Matrix4d.Invert(view);
                // Under OpenTK's row-vector convention, the inverse view's fourth row holds the
                // eye position.
                return new Vector3d(inverse.M41, inverse.M42, inverse.M43);
            }
            catch (InvalidOperationException)
            {
                // A NaN eye makes the drift length NaN, which BoxOccluded treats as "not
                // occluded".
                return new Vector3d(double.NaN);
            }
        }

        /// <summary>
        /// Stale-grid occlusion test for an object's casting volume (§10): true only when the grid
        /// holds a depth snapshot, the eye has not moved more than the budget (share of the
        /// object's distance), and the box lies strictly behind the conservative depth the grid
        /// holds over its whole screen footprint plus slack sized to the tile depth's sampled
        /// relief and the eye's shift. Degenerate input or a near plane crossing reports
        /// false.
        /// </summary>
        public static bool BoxOccluded(SceneHiZGrid grid, Vector3d worldMin, Vector3d worldMax, in Vector3d eyeNow)
        {
            if (grid == null || !grid.IsValid)
                return false;
            // The negated form also rejects inverted boxes and NaN coordinates.
            if (!(worldMin.X <= worldMax.X && worldMin.Y <= worldMax.Y && worldMin.Z <= worldMax.Z))
                return false;

            Vector3d drift = eyeNow - grid.Eye;
            double eyeShift = drift.Length;
            if (double.IsNaN(eyeShift))
                return false;

            Vector3d center = (worldMin + worldMax) * 0.5;
            double radius = ((worldMax - worldMin) * 0.5).Length;
            double distance = (center - grid.Eye).Length; // camera-relative, the capture's frame
            // Distance to the nearest point of the bounding sphere. An eye inside the sphere gives
            // 0, so any eye movement at all then rejects.
            double nearestPossible = Math.Max(0.0, distance - radius);
            // Example: distance 20 and radius 4 give a nearest distance of 16, so the eye may
            // drift at most 4 units.
            if (eyeShift > MaxEyeShiftShare * nearestPossible)
                return false;

            // The grid's depth is conservative, but its pixel values carry up to +-ErrorPixels of
            // capture-time error: the residual slack must cover that measured error too, or
            // culling could be justified by depth values absent at capture time.
            double slackWorld = Math.Max(0.0, grid.SlackPixels) * PixelWorldSize(grid, distance);
            // A NaN resolution slack is dropped; the eye shift alone still pads the box.
            double slack = eyeShift + (double.IsNaN(slackWorld) ? 0.0 : slackWorld);
            if (slack > 0.0)
            {
                // Growing the box by the same amount on every axis covers both eye drift and depth
                // error before projecting.
                var pad = new Vector3d(slack);
                worldMin -= pad;
                worldMax += pad;
            }

            Matrix4d viewProjection = grid.ViewProjection;
            double minX = double.MaxValue, minY = double.MaxValue, maxX = double.MinValue, maxY = double.MinValue, nearestDepth = double.MaxValue;
            // Bits 0, 1 and 2 of k choose min or max on X, Y and Z, so all eight corners are
            // visited.
            for (int k = 0; k < 8; k++)
            {
                var corner = new Vector4d((k & 1) == 0 ? worldMin.X : worldMax.X,
                                          (k & 2) == 0 ? worldMin.Y : worldMax.Y,
                                          (k & 4) == 0 ? worldMin.Z : worldMax.Z, 1.0);
                Vector4d clip = Vector4d.TransformRow(corner, viewProjection);
                // The negated test also catches a NaN w.
                if (!(clip.W > 1e-9))
                    return false; // behind or on the near plane: no screen-space statement to make

                double opengl = clip.X / clip.W;
                double openglY = clip.Y / clip.W;
                double depth = DepthOf(clip.Z / clip.W);
                if (opengl < minX) minX = opengl;
                if (opengl > maxX) maxX = opengl;
                if (openglY < minY) minY = openglY;
                if (openglY > maxY) maxY = openglY;
                if (depth < nearestDepth) nearestDepth = depth;
            }

            // A footprint reaching outside NDC covers tiles the grid never captured.
            if (minX < -1.0 || maxX > 1.0 || minY < -1.0 || maxY > 1.0)
                return false; // outside the captured viewport: nothing proven
            if (!(nearestDepth > 0.0) || nearestDepth >= 1.0)
                return false; // in front of the near plane or at the far plane: never cull

            int width = grid.Width, height = grid.Height;
            // The tile range is widened by one tile on each side to absorb rounding at tile edges.
            // Y is flipped because NDC +1 maps to tile row 0.
            int minTx = (int)Math.Floor((minX + 1.0) * 0.5 * width) - 1;
            int maxTx = (int)Math.Floor((maxX + 1.0) * 0.5 * width) + 1;
            int minTy = (int)Math.Floor((1.0 - maxY) * 0.5 * height) - 1;
            int maxTy = (int)Math.Floor((1.0 - minY) * 0.5 * height) + 1;
            minTx = Math.Max(0, minTx);
            minTy = Math.Max(0, minTy);
            maxTx = Math.Min(width - 1, maxTx);
            maxTy = Math.Min(height - 1, maxTy);
            // This is only reached when the grid has zero width or height.
            if (maxTx < minTx || maxTy < minTy)
                return false;

            float bound = grid.MaxDepthIn(minTx, minTy, maxTx, maxTy);
            // Strictly greater: a box at exactly the stored depth stays visible.
            return nearestDepth > bound;
        }

        /// <summary>NDC-z to the normalized 0..1 depth scene tiles store.</summary>
        public static double DepthOf(double ndcZ) => ndcZ * 0.5 + 0.5;

        /// <summary>
        /// World-space bounds of a model-space box under a model-to-world matrix, perspective
        /// divide included; the caller has checked for degenerate and inverted input. A corner
        /// that divides through the plane at w ~ 0 toward infinity stretches the result without
        /// bound, so every pad built on the result degrades to the all-visible cull.
        /// </summary>
        public static void WorldBounds(Vector3d min, Vector3d max, in Matrix4d toWorld, out Vector3d worldMin, out Vector3d worldMax)
        {
            worldMin = new Vector3d(double.MaxValue);
            worldMax = new Vector3d(double.MinValue);
            for (int k = 0; k < 8; k++)
            {
                var corner = new Vector4d((k & 1) == 0 ? min.X : max.X, (k & 2) == 0 ? min.Y : max.Y, (k & 4) == 0 ? min.Z : max.Z, 1.0);
                Vector4d world = Vector4d.TransformRow(corner, toWorld);
                // When w is near zero the divide is skipped (scale 1) rather than producing
                // infinity.
                double w = Math.Abs(world.W) > 1e-30 ? 1.0 / world.W : 1.0;
                var projected = new Vector3d(world.X * w, world.Y * w, world.Z * w);
                worldMin = Vector3d.ComponentMin(worldMin, projected);
                worldMax = Vector3d.ComponentMax(worldMax, projected);
            }
        }
    }
}
