using System;
using OpenTK.Mathematics;
using TorveRia.Common.Interfaces.Graphics;

namespace TorveRia.Common.Graphics {

    /// <summary>Pure policy for selecting a coarser valid CBT index span.</summary>
    public static class ShadowLodRules
    {
        /// <summary>Set LS_DISABLE_SHADOW_LOD=1 to turn coarser shadow geometry off.</summary>
        public static readonly bool DisabledByEnv =
            Environment.GetEnvironmentVariable("LS_DISABLE_SHADOW_LOD") == "1";

        /// <summary>A coarser level must fit within this fraction of the texel size.</summary>
        public const float TexelFraction = 0.5f;

        /// <summary>
        /// The longest basis-row length bounds how far the transform can stretch an error. A zero
        /// or non-finite scale falls back to 1 so the LOD budget stays usable.
        /// </summary>
        public static float WorldScale(in Matrix4 world)
        {
            float Col(Vector4 row) => row.Xyz.Length;
            float scale = MathF.Max(Col(world.Row0), MathF.Max(Col(world.Row1), Col(world.Row2)));
            return float.IsFinite(scale) && scale > 0f ? scale : 1f;
        }

        /// <summary>
        /// Cascade budget from its current rasterization geometry: a texel holds <c>0.5 *
        /// texelUnits</c> in light-space depth, and orthographic depth maps to world depth
        /// one-for-one along the light, so world error == light-space index error.
        /// </summary>
        public static float SunAllowedError(in SunShadowMapView view) => view.TexelUnits * TexelFraction;

        /// <summary>
        /// Atlas-tile budget at the tile's NEAREST possible geometry: a light-space unit
        /// spans <c>tileTexels / (2 * tanHalf * nearestDepth)</c> texels, so a unit
        /// of index error must stay under <c>1 / texelsPerUnit</c>. Conservative in exactly
        /// the right direction — nearer geometry has a smaller allowed coarse error too.
        /// </summary>
        public static float AtlasAllowedError(
            in FixtureShadowTile tile, int tileTexels,
            bool hasBounds, Vector3 boundsMin, Vector3 boundsMax)
        {
            // A zero budget makes TryPick reject every coarser level. The negated test also
            // catches a NaN TanHalf.
            if (tileTexels <= 0 || !(tile.TanHalf > 0f))
                return 0f;
            float minLinearDepth = float.MaxValue;
            if (hasBounds)
                for (int i = 0; i < 8; ++i)
                {
                    var corner = new Vector3(
                        (i & 1) != 0 ? boundsMax.X : boundsMin.X,
                        (i & 2) != 0 ? boundsMax.Y : boundsMin.Y,
                        (i & 4) != 0 ? boundsMax.Z : boundsMin.Z);
                    // Linear depth of the corner: Row3 dot (corner, 1).
                    float depth = tile.Row3.X * corner.X + tile.Row3.Y * corner.Y
                                + tile.Row3.Z * corner.Z + tile.Row3.W;
                    minLinearDepth = MathF.Min(minLinearDepth, depth);
                }
            // Depths nearer than the near plane are raised to it, since geometry there is not
            // rasterized.
            if (!float.IsFinite(minLinearDepth) || minLinearDepth < tile.Near)
                minLinearDepth = tile.Near;
            // Example: TanHalf 1, depth 2 and 512 texels give 2 * 1 * 2 / 512 * 0.5 = 0.0078125.
            return 2f * tile.TanHalf * minLinearDepth / tileTexels * TexelFraction;
        }

        public static bool TryPick(
            ShadowGeometryLod[] lods, float allowedWorldError, in Matrix4 world,
            out int firstIndex, out int indexCount)
        {
            firstIndex = indexCount = 0;
            // The negated test rejects NaN and non-positive budgets.
            if (DisabledByEnv || lods == null || lods.Length == 0 || !(allowedWorldError > 0f))
                return false;

            float scale = WorldScale(world);
            int accepted = -1;
            for (int i = 0; i < lods.Length; i++)
            {
                ShadowGeometryLod candidate = lods[i];
                if (candidate.IndexCount < 3 || candidate.FirstIndex < 0)
                    continue;
                // Levels are read in order. The first valid level over budget ends the search, so
                // later entries are never tried; invalid entries are skipped without ending it.
                if (!(candidate.Error * scale <= allowedWorldError))
                    break;
                accepted = i;
            }
            if (accepted < 0)
                return false;

            firstIndex = lods[accepted].FirstIndex;
            // Trims to whole triangles, e.g. 10 indices become 9.
            indexCount = lods[accepted].IndexCount - lods[accepted].IndexCount % 3;
            return true;
        }
    }
}
