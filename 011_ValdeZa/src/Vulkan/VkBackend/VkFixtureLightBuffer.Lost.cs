using OpenTK.Mathematics;
using TorveRia.Common.Interfaces.Graphics;

namespace ValdeZa.Vulkan.VkBackend;

internal sealed unsafe partial class VkFixtureLightBuffer
{
    /// <summary>
    /// The lighting frame record (LightingFrameVec4 vec4s) that the scene shaders read: cleared,
    /// then the fog record and the ground glow. The other slots belonged to the deferred-light
    /// fragment library, which is lost, so they stay zero (their features read as off).
    /// </summary>
    void WriteLightingFrame(Vector4* frame)
    {
        new Span<Vector4>(frame, LightingFrameVec4).Clear();
        Fog.ToFrameRecord(out frame[FogFirstVec4], out frame[FogFirstVec4 + 1], out frame[FogFirstVec4 + 2], out frame[FogFirstVec4 + 3]);
        WriteGroundGlowFrame(frame);
    }

    /// <summary>
    /// The light-to-shadow-tile hash: ShadowHashBuckets vec4s, each (light index + 1, first tile,
    /// tile count, 0) for the light whose index hashes there (linear probing); empty buckets are zero.
    /// A light finds its tiles by its position and direction, the key the tiles were grouped by.
    /// </summary>
    void FillShadowHash(Vector4* hash, ReadOnlySpan<FixtureLightInstance> lights)
    {
        new Span<Vector4>(hash, ShadowHashBuckets).Clear();
        for (int i = 0; i < lights.Length; i++)
        {
            var key = (lights[i].PosRange.Xyz, lights[i].DirCosInner.Xyz);
            if (!_tileGroups.TryGetValue(key, out var group)) continue;
            int bucket = (int)((uint)i * 2654435761u % ShadowHashBuckets);
            for (int probe = 0; probe < ShadowHashBuckets; probe++)
            {
                ref var slot = ref hash[(bucket + probe) % ShadowHashBuckets];
                if (slot.X != 0f) continue;
                slot = new Vector4(i + 1, group.First, group.Count, 0f);
                break;
            }
        }
    }

    /// <summary>
    /// The gobo images the fixtures project, packed 8 x 8 into one 1024² R8 atlas (128² each).
    /// The host hands the images in with <see cref="Set"/>.
    /// </summary>
    internal static class GoboAtlas
    {
        public const int AtlasSize = 1024;
        public const int CellSize = 128;
        private static readonly object Lock = new();
        private static byte[][] _images = [];
        private static int _version;

        public static int Version { get { lock (Lock) return _version; } }
        public static int Count { get { lock (Lock) return _images.Length; } }

        /// <summary>Replaces the images; each is CellSize² bytes (longer ones are cut, shorter ones padded with black).</summary>
        public static void Set(IEnumerable<byte[]> images)
        {
            lock (Lock)
            {
                _images = images.Take((AtlasSize / CellSize) * (AtlasSize / CellSize)).ToArray();
                _version++;
            }
        }

        /// <summary>Writes the atlas into <paramref name="pixels"/> (AtlasSize² bytes) and returns the version it shows.</summary>
        public static int CopyTo(byte[] pixels)
        {
            lock (Lock)
            {
                const int perRow = AtlasSize / CellSize;
                for (int n = 0; n < _images.Length; n++)
                {
                    var image = _images[n];
                    int x0 = n % perRow * CellSize, y0 = n / perRow * CellSize;
                    for (int y = 0; y < CellSize; y++)
                    {
                        int from = y * CellSize;
                        int length = Math.Clamp(image.Length - from, 0, CellSize);
                        Array.Copy(image, from, pixels, (y0 + y) * AtlasSize + x0, length);
                    }
                }
                return _version;
            }
        }
    }
}

/// <summary>Sizes of the fixture shadow atlas: a grid of up to 12 x 12 tiles.</summary>
internal static class FixtureShadowMapRules
{
    public const int MaxGrid = 12;

    /// <summary>The smallest grid (1, 2, 4, 8 or 12 tiles a side) that holds <paramref name="count"/> tiles.</summary>
    public static int GridFor(int count)
    {
        foreach (int grid in new[] { 1, 2, 4, 8, MaxGrid })
            if (grid * grid >= count) return grid;
        return MaxGrid;
    }

    /// <summary>Texels a tile side gets in an atlas of <paramref name="resolution"/> with <paramref name="grid"/> tiles a side.</summary>
    public static int TileTexels(int resolution, int grid) => grid > 0 ? resolution / grid : resolution;
}
