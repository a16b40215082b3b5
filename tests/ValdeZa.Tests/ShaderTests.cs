/*
 * Compiles every built-in shader stage into a scratch directory. It then checks that the log's
 * FAIL lines name exactly the listed stages, and that the returned failure count equals their
 * number.
 */
using ValdeZa.Vulkan.VkBackend;

namespace ValdeZa.Tests;

public class ShaderTests
{
    /// <summary>The stages built on GLSL libraries that are lost in this checkout (deferred light, light bake, probe bake, visualizer light).</summary>
    private static readonly string[] LostLibraryStages =
    {
        "VkDeferredLightPipeline.FragmentShaderSource", "VkDeferredLightPipeline.FragmentShaderSourceRayQuery",
        "VkDeferredLightPipeline.FragmentShaderSourcePacked", "VkDeferredLightPipeline.FragmentShaderSourceRayQueryPacked",
        "VkDeferredLightPipeline.FragmentShaderSourceHaze", "VkDeferredLightPipeline.FragmentShaderSourceRayQueryHaze",
        "VkLightBakePipeline.FragmentShaderSource", "VkReflectionProbeBakePipeline.FragmentShaderSource",
        "VkVisualizerLightPipeline.FragmentShaderSource",
    };

    [Fact]
    public void EveryBuiltInStageCompilesExceptThoseOfLostLibraries()
    {
        var log = new List<string>();
        // The directory name is unique per run, and the finally block deletes it even when an
        // assertion fails.
        var dir = Path.Combine(Path.GetTempPath(), "valdeza-precompile-" + Guid.NewGuid().ToString("N"));
        try
        {
            int failed = VkShaderPrecompiler.PrecompileAll(dir, log.Add);

            // The stage name is the first word after the first ']', so "FAIL [x] Name more" yields
            // Name. Sorting both lists makes order irrelevant, while duplicates still break
            // equality.
            var failedStages = log.Where(l => l.TrimStart().StartsWith("FAIL", StringComparison.Ordinal))
                .Select(l => l.Split(']')[1].Trim().Split(' ')[0]).OrderBy(n => n).ToArray();
            Assert.Equal(LostLibraryStages.OrderBy(n => n), failedStages);
            Assert.Equal(LostLibraryStages.Length, failed);
        }
        finally
        {
            if (Directory.Exists(dir)) Directory.Delete(dir, true);
        }
    }
}
