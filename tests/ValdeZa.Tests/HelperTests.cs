/*
 * Unit tests of the rendering helper rules, all run without a GPU. They cover video-memory budget
 * arithmetic, the ray-query crash guard's marker files in a throwaway directory, antialiased fill
 * vertices, rotation extraction from a scaled matrix, pipeline-cache key and size checks, and
 * wrapped GPU timestamp deltas.
 */
using NorraNia.Extension;
using OpenTK.Mathematics;
using ValdeZa.Geometry;
using ValdeZa.Vulkan.VkBackend;

namespace ValdeZa.Tests;

public class HelperTests
{
    [Fact]
    public void VideoMemoryBudgetCountsDeviceLocalHeapsAndKeepsGrowthUnder85Percent()
    {
        // The bool array picks heaps. With false, only the flagged heap counts (600 of 1000); with
        // true, every heap is summed (1000 of 2000).
        VideoMemoryBudgetRule.Sum(new[] { true, false }, new ulong[] { 600, 400 }, new ulong[] { 1000, 1000 }, false, out long used, out long budget);
        Assert.Equal((600L, 1000L), (used, budget));
        VideoMemoryBudgetRule.Sum(new[] { true, false }, new ulong[] { 600, 400 }, new ulong[] { 1000, 1000 }, true, out used, out budget);
        Assert.Equal((1000L, 2000L), (used, budget));

        // 800 + 50 = 850, exactly 85% of 1000, and it fits; 801 + 50 = 851 does not, so the limit
        // is inclusive.
        Assert.True(VideoMemoryBudgetRule.FitsGrowth(800, 1000, 50));
        Assert.False(VideoMemoryBudgetRule.FitsGrowth(800, 1000, 51));
        Assert.True(VideoMemoryBudgetRule.IsUnderPressure(951, 1000));
        // 900 − 50 = 850 brings usage back to 85% of 1000; a zero budget asks nothing to be freed.
        Assert.Equal(50, VideoMemoryBudgetRule.BytesToFree(900, 1000));
        Assert.Equal(0, VideoMemoryBudgetRule.BytesToFree(900, 0));
    }

    [Fact]
    public void RayQueryCrashGuardBlocksADriverAfterRepeatedCrashesAndForgetsOnANewDriver()
    {
        // A fresh directory per run keeps strikes from earlier runs from counting.
        var dir = Path.Combine(Path.GetTempPath(), "valdeza-guard-" + Guid.NewGuid().ToString("N"));
        try
        {
            string key = RayQueryCrashGuard.KeyOf(0x10DE, 0x2204, 1);
            // A marker left armed by a session that never disarmed it counts as a crash of that session.
            for (int session = 0; session < 5 && !RayQueryCrashGuard.CrashedBefore(dir, key); session++)
                RayQueryCrashGuard.Arm(dir, key, "session-" + session);
            Assert.True(RayQueryCrashGuard.CrashedBefore(dir, key));

            // After a key that differs only in its last argument is read, the old key no longer
            // reports a crash.
            Assert.Equal(0, RayQueryCrashGuard.Strikes(dir, RayQueryCrashGuard.KeyOf(0x10DE, 0x2204, 2)));
            Assert.False(RayQueryCrashGuard.CrashedBefore(dir, key));
        }
        finally
        {
            if (Directory.Exists(dir)) Directory.Delete(dir, true);
        }
    }

    [Fact]
    public void AaFillOfATriangleIsTrianglesOfXYAlpha()
    {
        var contour = new[] { new Vector2(0, 0), new Vector2(10, 0), new Vector2(0, 10) };
        // The output is packed as (x, y, alpha) triples, three vertices (nine floats) per
        // triangle, with alpha in 0..1.
        float[] fill = AaShapeGeometry.BuildFill(contour, new Vector2(3, 3));
        Assert.NotEmpty(fill);
        Assert.Equal(0, fill.Length % 9);
        Assert.All(Enumerable.Range(0, fill.Length / 3), v => Assert.InRange(fill[v * 3 + 2], 0f, 1f));
        // Two points enclose no area, so no triangles come out.
        Assert.Empty(AaShapeGeometry.BuildFill(new[] { new Vector2(0, 0), new Vector2(1, 1) }, Vector2.Zero));
    }

    [Fact]
    public void ExtractedRotationUndoesAnAxisRotation()
    {
        // A 90° turn about Z has quaternion z = w = √0.5 ≈ 0.7071 once the scale of 3 is removed.
        // Abs is used because q and −q are the same rotation.
        var m = Matrix4d.CreateFromAxisAngle(Vector3d.UnitZ, Math.PI / 2) * Matrix4d.CreateScale(3);
        var q = m.ExtractRotation1();
        Assert.Equal(Math.Sqrt(0.5), Math.Abs(q.Z), 6);
        Assert.Equal(Math.Sqrt(0.5), Math.Abs(q.W), 6);
    }

    [Fact]
    public void PipelineCacheKeyMustMatchAndOversizedBlobsAreNotLoaded()
    {
        // A stored key of null never matches.
        Assert.False(PipelineCacheConfigKey.Matches(null, "rq=0"));
        Assert.True(PipelineCacheConfigKey.Matches("rq=0", "rq=0"));
        Assert.False(PipelineCacheSizeRule.ShouldLoad(PipelineCacheSizeRule.MaxLoadBytes + 1));
        // A 16-bit timestamp that wrapped from 0xFFF0 to 0x0010 advanced 32 ticks (1 ms each here).
        Assert.Equal(32.0, GpuZoneMath.DeltaMs(0xFFF0, 0x0010, GpuZoneMath.MaskFor(16), 1_000_000), 6);
    }
}
