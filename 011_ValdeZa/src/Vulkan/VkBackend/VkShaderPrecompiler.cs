using TorveRia.Common.Enums.Graphics;
using NLog;

namespace ValdeZa.Vulkan.VkBackend;

/// <summary>
/// Compiles the application's built-in shaders to SPIR-V ahead of time, seeding the
/// shader compiler's disk cache in the given output directory.
///
/// The set covers the bootstrap sources of <see cref="VkShaderRegistry"/> plus every
/// inline GLSL string constant found by reflection. Each one is compiled with the same
/// profile the live pipelines use.
/// </summary>
public static class VkShaderPrecompiler
{
    private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

    /// <summary>Same profile every runtime compile call site uses.</summary>
    internal const string TargetProfile = "vulkan1.3";

    public static int PrecompileAll(string outputDir, Action<string>? log)
    {
        // A null logger becomes a no-op, so the calls below need no null checks.
        log ??= _ => { };

        // Redirect the on-disk archive to the output directory and start a fresh compiler,
        // so this process writes its own cache files instead of just re-reading ones
        // produced earlier.
        VkRuntimeShaderCompiler.OverrideDiskCacheDir(outputDir);

        var compiler = new VkRuntimeShaderCompiler();
        var compiled = 0;
        var failed = 0;
        var index = 0;

        // The sources are materialised first for the total count. This also means a classification
        // exception aborts the run before any compile happens.
        var sources = EnumerateAllSources().ToList();
        log($"Precompiling {sources.Count} built-in shader stages -> {outputDir}");

        foreach (var (name, stage, source) in sources)
        {
            index++;
            var result = compiler.Compile(source, stage, Array.Empty<string>(), TargetProfile, name);
            if (!result.Success)
            {
                failed++;
                log($"  FAIL [{index}/{sources.Count}] {name} ({stage}): {result.Error}");
                Logger.Error("VkShaderPrecompiler: {Name} ({Stage}) failed: {Error}", name, stage, result.Error);
                continue;
            }

            compiled++;
        }

        var stats = compiler.GetStats();
        // Cache hits count identical sources that were compiled more than once, such as a shared
        // vertex shader.
        log($"Precompiled {compiled}/{sources.Count} stages " +
            $"({stats.CacheHits} duplicates served from cache), {failed} failed.");

        // The return value is the failure count, so 0 means every stage compiled.
        return failed;
    }

    private static IEnumerable<(string Name, ShaderStageType Stage, string Source)> EnumerateAllSources()
    {
        foreach (var bootstrap in VkShaderRegistry.EnumerateBootstrapSources())
        {
            yield return bootstrap;
        }

        foreach (var pipeline in EnumeratePipelineFieldSources())
        {
            yield return pipeline;
        }
    }

    /// <summary>
    /// Every GLSL string constant that carries an entry point (<c>void main</c>) and whose
    /// field name reveals its stage. Keying on the field name — <c>*Vertex*</c> /
    /// <c>*Fragment*</c> / <c>*Geometry*</c> / <c>*Compute*</c> — is the existing convention
    /// (e.g. <c>VertexShaderSource</c> / <c>FragmentShaderSource</c>).
    ///
    /// An inline GLSL field whose name does NOT tie it to one stage is a hard error rather
    /// than a silent skip. Pure-declaration helpers (no entry point) are not stage sources
    /// and are skipped.
    /// </summary>
    private static IEnumerable<(string Name, ShaderStageType Stage, string Source)> EnumeratePipelineFieldSources()
    {
        var assembly = typeof(VkShaderPrecompiler).Assembly;

        foreach (var type in assembly.GetTypes())
        {
            System.Reflection.FieldInfo[] fields;
            try
            {
                fields = type.GetFields(
                    System.Reflection.BindingFlags.Static |
                    System.Reflection.BindingFlags.Public |
                    System.Reflection.BindingFlags.NonPublic);
            }
            catch (System.Reflection.ReflectionTypeLoadException)
            {
                // Types that cannot be loaded are skipped instead of aborting the whole scan.
                continue; // a dependency assembly isn't available — nothing of ours lost
            }

            foreach (var field in fields)
            {
                if (field.FieldType != typeof(string))
                {
                    continue;
                }

                // Only const or static readonly strings are considered; mutable statics are
                // ignored.
                if (!(field.IsLiteral || field.IsInitOnly))
                {
                    continue;
                }

                string? value;
                try
                {
                    // Const fields are read from metadata. Readonly fields run the type
                    // initializer, and if it throws the field is skipped.
                    value = (string?)(field.IsLiteral
                        ? field.GetRawConstantValue()
                        : field.GetValue(null));
                }
                catch
                {
                    continue;
                }

                // Sources without an entry point, such as helper snippets, are not stage sources.
                if (string.IsNullOrWhiteSpace(value) || !value.Contains("void main", StringComparison.Ordinal))
                {
                    continue;
                }

                var stage = ClassifyStage(field.Name);
                if (stage is null)
                {
                    // An unclassifiable shader throws so it cannot silently drop out of the
                    // precompiled set.
                    throw new InvalidOperationException(
                        $"{type.Name}.{field.Name} looks like an inline GLSL shader but its stage cannot be " +
                        "classified from the field name. Name it *Vertex*/*Fragment*/*Geometry*/*Compute* so the " +
                        "build-time precompiler picks it up.");
                }

                yield return ($"{type.Name}.{field.Name}", stage.Value, value);
            }
        }
    }

    private static ShaderStageType? ClassifyStage(string fieldName)
    {
        var isVertex = fieldName.Contains("Vertex", StringComparison.OrdinalIgnoreCase);
        var isFragment = fieldName.Contains("Fragment", StringComparison.OrdinalIgnoreCase);
        var isGeometry = fieldName.Contains("Geometry", StringComparison.OrdinalIgnoreCase);
        var isCompute = fieldName.Contains("Compute", StringComparison.OrdinalIgnoreCase);

        // Exactly one keyword must match. A name such as "VertexFragmentSource" counts as
        // ambiguous, and a name with no keyword counts as unlabeled.
        if ((isVertex ? 1 : 0) + (isFragment ? 1 : 0) + (isGeometry ? 1 : 0) + (isCompute ? 1 : 0) != 1)
        {
            return null; // ambiguous or unlabeled — the caller turns this into a hard error
        }

        // "Fragment" maps to PixelShader, the compiler's name for this stage.
        return isVertex ? ShaderStageType.VertexShader
            : isFragment ? ShaderStageType.PixelShader
            : isGeometry ? ShaderStageType.GeometryShader
            : ShaderStageType.ComputeShader;
    }
}
