/*
 * Builds and holds the Vulkan backend's table of shader programs, keyed by name. Init walks a
 * fixed bootstrap list and then the public static IShaderProgram fields of ShaderNameRegistry. For
 * each entry it looks up one embedded source per stage, compiles them together through a
 * VkShaderProgram and stores it in the cache, or stores an uncompiled stub when that fails.
 * EnumerateBootstrapSources walks the same two lists but only yields sources, without compiling.
 * Get and the internal Register/Unregister methods read and change the same cache. Dispose
 * disposes every cached program and blocks further use.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TorveRia.Common.Enums.Graphics;
using TorveRia.Common.Interfaces.Graphics;
using ValdeZa.Vulkan.VkBackend;
using NLog;
using System.Diagnostics;
using System.Reflection;

namespace ValdeZa.Vulkan.VkBackend;

/// <summary>
/// Calls must come from one thread at a time, because the cache is a plain Dictionary with no
/// locking.
/// </summary>
public sealed class VkShaderRegistry : IShaderRegistry, IDisposable
{
    private static readonly Logger Logger = LogManager.GetCurrentClassLogger();
    /// <summary>
    /// The context must be non-null; the compiler below is read from it once, at construction.
    /// </summary>
    private readonly VkContext _context;
    private readonly IVkShaderCompiler _compiler;
    /// <summary>
    /// Keyed by registry name with the default case-sensitive comparer. The registry disposes every
    /// program still in here when it is disposed.
    /// </summary>
    private readonly Dictionary<string, VkShaderProgram> _cache = new();
    /// <summary>
    /// Set at the start of Init, so a second call does nothing, even if the first call threw
    /// partway through.
    /// </summary>
    private bool _initialized;
    private bool _disposed;

    /// <summary>
    /// Each entry maps a registry name to the base names of its stage sources. A stage source is
    /// found as base name, dot, stage suffix, so "renderLines" with a geometry stage looks up
    /// "renderLines.GS". ShaderAddColor has only a fragment stage and ShaderGetColorBufferCompute
    /// only a compute stage. ShaderRenderLightMesh and ShaderRenderLightMesh2 point at the same
    /// sources and are compiled as two separate programs.
    /// </summary>
    private static readonly ShaderBootstrap[] BootstrapShaders =
    {
        new("ShaderMult", VertexBase: "fs_mult", FragmentBase: "fs_mult"),
        new("ShaderColor", VertexBase: "color", FragmentBase: "color"),
        new("ShaderFallow", VertexBase: "fs_fallow", FragmentBase: "fs_fallow"),
        new("ShaderAddColor", FragmentBase: "fs_addcolor"),
        new("ShaderParticlesDraw", VertexBase: "renderVS", FragmentBase: "renderVS"),
        new("ShaderParticlesDrawEq", VertexBase: "ShaderParticlesDrawEq", FragmentBase: "ShaderParticlesDrawEqFragment"),
        new("ShaderVolumetricPoint", VertexBase: "ShaderVolumetricPoint", FragmentBase: "ShaderVolumetricPoint"),
        new("ShaderParticlesDrawLines", VertexBase: "renderVSLines", FragmentBase: "renderVSLines"),
        new("ShaderRenderObjects", VertexBase: "renderObject", FragmentBase: "renderObject"),
        new("ShaderRenderCone", VertexBase: "renderConeLight", FragmentBase: "renderConeLight", GeometryBase: "renderConeLight"),
        new("ShaderRenderPrism", VertexBase: "renderPrismLight", FragmentBase: "renderPrismLight", GeometryBase: "renderPrismLight"),
        new("ShaderRenderLightMesh", VertexBase: "renderLightMesh2", FragmentBase: "renderLightMesh2", GeometryBase: "renderLightMesh2"),
        new("ShaderVoroni", VertexBase: "GLSL_VoronoiRaymarching", FragmentBase: "GLSL_VoronoiRaymarching"),
        new("ShaderSnow", VertexBase: "GLSL_Snow", FragmentBase: "GLSL_Snow"),
        new("ShaderGypnose", VertexBase: "GLSL_Gypnose", FragmentBase: "GLSL_Gypnose"),
        new("ShaderBeatColor", VertexBase: "GLSL_BeatColor", FragmentBase: "GLSL_BeatColor"),
        new("ShaderPsychoCircle", VertexBase: "GLSL_PsychoCircle", FragmentBase: "GLSL_PsychoCircle"),
        new("ShaderLightsaber", VertexBase: "GLSL_Lightsaber", FragmentBase: "GLSL_Lightsaber"),
        new("ShaderEqLines", VertexBase: "GLSL_EQLines", FragmentBase: "GLSL_EQLines"),
        new("ShaderHell", VertexBase: "GLSL_Hell", FragmentBase: "GLSL_Hell"),
        new("ShaderPlasma", VertexBase: "GLSL_Plasma", FragmentBase: "GLSL_Plasma"),
        new("ShaderHex", VertexBase: "GLSL_Hex", FragmentBase: "GLSL_Hex"),
        new("ShaderColorScroll", VertexBase: "GLSL_ColorScroll", FragmentBase: "GLSL_ColorScroll"),
        new("ShaderLines2", VertexBase: "GLSL_Lines2", FragmentBase: "GLSL_Lines2"),
        new("ShaderSpace", VertexBase: "GLSL_Space", FragmentBase: "GLSL_Space"),
        new("ShaderClouds", VertexBase: "GLSL_Clouds", FragmentBase: "GLSL_Clouds"),
        new("ShaderBubles", VertexBase: "GLSL_Bubles", FragmentBase: "GLSL_Bubles"),
        new("ShaderGypnose2", VertexBase: "GLSL_Gypnose2", FragmentBase: "GLSL_Gypnose2"),
        new("ShaderSquare", VertexBase: "GLSL_Square", FragmentBase: "GLSL_Square"),
        new("ShaderSceneGrid", VertexBase: "GLSL_SceneGrid", FragmentBase: "GLSL_SceneGrid"),
        new("ShaderAtom", VertexBase: "GLSL_Atom", FragmentBase: "GLSL_Atom"),
        new("ShaderAtom3D", VertexBase: "GLSL_Atom3D", FragmentBase: "GLSL_Atom3D"),
        new("ShaderDiscoTube", VertexBase: "GLSL_DiscoTube", FragmentBase: "GLSL_DiscoTube"),
        new("ShaderTileZoom", VertexBase: "GLSL_TileZoom", FragmentBase: "GLSL_TileZoom"),
        new("ShaderBlendingShadersRectangle", VertexBase: "fs_blend_new_rectangle", FragmentBase: "fs_blend_new_rectangle"),
        new("ShaderBlendingShadersRectangleFinal", VertexBase: "fs_blend_new_rectangle_final", FragmentBase: "fs_blend_new_rectangle_final"),
        new("ShaderMappingChannelsDisplay", VertexBase: "mapping_channels_display", FragmentBase: "mapping_channels_display"),
        new("ShaderRenderQuadTexture", VertexBase: "renderQuadTexture", FragmentBase: "renderQuadTexture"),
        new("ShaderGradient", VertexBase: "GLSL_Gradient", FragmentBase: "GLSL_Gradient"),
        new("ShaderRectangle", VertexBase: "GLSL_RectangleEffect", FragmentBase: "GLSL_RectangleEffect"),
        new("ShaderEllipse", VertexBase: "GLSL_EllipseEffect", FragmentBase: "GLSL_EllipseEffect"),
        new("ShaderRenderFixturesPatch", VertexBase: "renderFixturePatchAll", FragmentBase: "renderFixturePatchAll", GeometryBase: "renderFixturePatchAll"),
        new("ShaderRenderFixturesPatchNormal", VertexBase: "renderFixturePatchAllNormal", FragmentBase: "renderFixturePatchAllNormal", GeometryBase: "renderFixturePatchAllNormal"),
        new("ShaderRenderLightMesh2", VertexBase: "renderLightMesh2", FragmentBase: "renderLightMesh2", GeometryBase: "renderLightMesh2"),
        new("ShaderGaussianBlur", VertexBase: "gaussianBlur", FragmentBase: "gaussianBlur"),
        new("ShaderBloomBlur", VertexBase: "blendBloom", FragmentBase: "blendBloom"),
        new("ShaderFlipY", VertexBase: "flipTextureY", FragmentBase: "flipTextureY"),
        new("ShaderRenderSelectedLightMesh2", VertexBase: "renderSelectedLightMesh2", FragmentBase: "renderSelectedLightMesh2", GeometryBase: "renderSelectedLightMesh2"),
        new("ShaderRenderObjectsWireframe", VertexBase: "renderObjectWireframe", FragmentBase: "renderObjectWireframe"),
        new("ShaderLinesDummy", VertexBase: "renderLinesDummy", FragmentBase: "renderLinesDummy"),
        new("ShaderEffectRender", VertexBase: "renderEffect", FragmentBase: "renderEffect"),
        new("ShaderEffectProjection", VertexBase: "renderEffectProjectionVertex", FragmentBase: "renderEffectProjectionFragment"),
        new("ShaderEffectProjection2", VertexBase: "renderEffectProjection2", FragmentBase: "renderEffectProjection2"),
        new("ShaderRenderLinesMesh", VertexBase: "renderLines", FragmentBase: "renderLines", GeometryBase: "renderLines"),
        new("ShaderGetColorBuffer", VertexBase: "getColorBufferVertex", FragmentBase: "getColorBufferVertex"),
        new("ShaderGetColorBufferToTexture", VertexBase: "getColorBufferToTexture", FragmentBase: "getColorBufferToTexture"),
        new("ShaderGetColorBufferToFbo", VertexBase: "getColorBufferToFbo", FragmentBase: "getColorBufferToFbo"),
        new("ShaderGetColorBufferCompute", ComputeBase: "getColorBufferCS"),
        new("ShaderProjection2D", VertexBase: "projection2D", FragmentBase: "projection2D"),
        new("ShaderQuad", VertexBase: "renderQuad", FragmentBase: "renderQuad"),
        new("LineShader2D", VertexBase: "line", FragmentBase: "line", GeometryBase: "line"),
        new("FillShader2D", VertexBase: "fill2d", FragmentBase: "fill2d"),
        new("LineShader3D", VertexBase: "line3d", FragmentBase: "line3d", GeometryBase: "line3d"),
        new("DiamondShader", VertexBase: "diamond", FragmentBase: "diamond"),
        new("FreeTypeFontShader", VertexBase: "freeTypeFontShader", FragmentBase: "freeTypeFontShader"),
        new("AddressFixtures", VertexBase: "addressFixtures", FragmentBase: "addressFixtures"),
        new("ShaderGrayscaleCopy", VertexBase: "GrayscaleCopy", FragmentBase: "GrayscaleCopy"),
        new("ShaderSpoutCopy", VertexBase: "SpoutCopy", FragmentBase: "SpoutCopy"),
        new("ShaderSpoutReceive", VertexBase: "SpoutReceive", FragmentBase: "SpoutReceive"),
        new("ShaderCameraCopy", VertexBase: "CameraCopy", FragmentBase: "CameraCopy"),
        new("ShaderBlitVideo", VertexBase: "blitVideo", FragmentBase: "blitVideo"),
        new("QuadShader", VertexBase: "Quad", FragmentBase: "Quad"),
        new("FfmpegRenderVideo", VertexBase: "FfmpegRenderVideo", FragmentBase: "FfmpegRenderVideo"),
        new("FfmpegRenderVideoBlend", VertexBase: "FfmpegRenderVideoBlend", FragmentBase: "FfmpegRenderVideoBlend"),
    };

    /// <summary>
    /// A stage left as null, empty or whitespace counts as absent everywhere in this class.
    /// </summary>
    private sealed record ShaderBootstrap(
        string RegistryName,
        string VertexBase = null,
        string FragmentBase = null,
        string GeometryBase = null,
        string ComputeBase = null)
    {
        /// <summary>
        /// False only when all four base names are blank. TryCompileAndRegister then returns at
        /// once without loading anything.
        /// </summary>
        public bool HasAnyStage =>
            !string.IsNullOrWhiteSpace(VertexBase) ||
            !string.IsNullOrWhiteSpace(FragmentBase) ||
            !string.IsNullOrWhiteSpace(GeometryBase) ||
            !string.IsNullOrWhiteSpace(ComputeBase);
    }
    
    public VkShaderRegistry(VkContext context)
    {
        _context = context ?? throw new ArgumentNullException(nameof(context));
        _compiler = _context.ShaderCompiler;
    }

    /// <summary>
    /// An unknown name returns null rather than throwing. A null name throws, and so does calling
    /// this after Dispose.
    /// </summary>
    public IShaderProgram Get(string name)
    {
        ThrowIfDisposed();
        if (name == null) throw new ArgumentNullException(nameof(name));
        return _cache.TryGetValue(name, out var program) ? program : null;
    }

    public void Init()
        => Init(null);

    /// <summary>
    /// onProgress is optional and is only called during the curated pass. The message counts
    /// curated entries, for example "Compiling shaders (3/75)...", so the fallback pass reports
    /// nothing.
    /// </summary>
    public void Init(Action<string> onProgress)
    {
        ThrowIfDisposed();
        if (_initialized)
        {
            Logger.Warn("VkShaderRegistry.Init() called more than once; ignoring.");
            return;
        }
        // Setting the flag before any work means a failure inside the loop leaves the registry
        // marked as initialized.
        _initialized = true;

        int compiled = 0;
        int total = BootstrapShaders.Length;
        int processed = 0;

        foreach (ShaderBootstrap shader in BootstrapShaders)
        {
            processed++;
            if (onProgress != null)
            {
                onProgress($"Compiling shaders ({processed}/{total})...");
            }
            // TryCompileAndRegister sets skipped to false on every path. So each curated entry
            // that returns false gets a stub under its name, whether it had no sources or failed
            // to compile.
            if (TryCompileAndRegister(shader, out bool skipped))
                compiled++;
            else if (!skipped)
            {
                // After this loop every curated name is in the cache as a compiled program or a
                // stub. The fallback pass below therefore only adds names missing from the curated
                // list.
                _cache[shader.RegistryName] = new VkShaderProgram(_context, _compiler, shader.RegistryName);
                Logger.Warn("VkShaderRegistry fallback stub registered after compile failure: {Name}", shader.RegistryName);
            }
        }

        // Fallback coverage from ShaderNameRegistry if a shader name is not in the curated list.
        var sourceType = typeof(ShaderNameRegistry);
        // Reflection picks only public static fields whose declared type can be assigned to
        // IShaderProgram. Each field's name is used both as the registry name and as the base name
        // for every stage.
        var sourceFields = sourceType
            .GetFields(BindingFlags.Static | BindingFlags.Public)
            .Where(f => typeof(IShaderProgram).IsAssignableFrom(f.FieldType));

        foreach (var field in sourceFields)
        {
            // A fallback field whose name matches a curated entry is skipped, so the curated base
            // names take priority.
            if (_cache.ContainsKey(field.Name))
                continue;

            // All four stages are tried with the field name as base, and any stage without a
            // resource is dropped. For example, a field "Foo" with only "Foo.VS" and "Foo.FS"
            // embedded compiles a two-stage program. A field with both "Foo.VS" and "Foo.CS" would
            // put both stages into one program.
            if (TryCompileAndRegister(new ShaderBootstrap(
                RegistryName: field.Name,
                VertexBase: field.Name,
                FragmentBase: field.Name,
                GeometryBase: field.Name,
                ComputeBase: field.Name), out _))
            {
                continue;
            }

            _cache[field.Name] = new VkShaderProgram(_context, _compiler, field.Name);
            Logger.Warn("VkShaderRegistry fallback stub registered: {Name} (source={SourceType}.{FieldName})", field.Name, sourceType.Name, field.Name);
        }

        // "total" is logged as the cache size after both passes, not as the length of the curated
        // list. Stats come from the compiler and include hits from its disk cache.
        VkShaderCompilerStats stats = _compiler.GetStats();
        Logger.Info(
            "VkShaderRegistry initialized. compiled={Compiled}; total={Total}; requests={Req}; cache hits={Hits} (disk={DiskHits}); misses={Misses}; hit ratio={HitRatio:P1}",
            compiled,
            _cache.Count,
            stats.CompileRequests,
            stats.CacheHits,
            stats.DiskCacheHits,
            stats.CacheMisses,
            stats.CacheHitRatio);
    }

    /// <summary>
    /// Returns true only when at least one stage source was found and the program compiled. Stages
    /// are collected in vertex, fragment, geometry, compute order into one map.
    /// </summary>
    private bool TryCompileAndRegister(ShaderBootstrap shader, out bool skipped)
    {
        skipped = false;
        if (!shader.HasAnyStage)
            return false;

        var stageSources = new Dictionary<ShaderStageType, string>();

        TryAddStage(stageSources, shader.RegistryName, shader.VertexBase, ShaderStageType.Vertex);
        TryAddStage(stageSources, shader.RegistryName, shader.FragmentBase, ShaderStageType.Fragment);
        // A geometry stage is only loaded when the compiler reports support for it. Otherwise it
        // is logged and left out, so the program is built from its remaining stages.
        if (!string.IsNullOrWhiteSpace(shader.GeometryBase))
        {
            if (_compiler.SupportsStage(ShaderStageType.Geometry))
            {
                TryAddStage(stageSources, shader.RegistryName, shader.GeometryBase, ShaderStageType.Geometry);
            }
            else
            {
                Logger.Warn(
                    "VkShaderRegistry: skip geometry stage for '{Name}' from {Base}; geometry stage is not supported by runtime compiler.",
                    shader.RegistryName,
                    shader.GeometryBase);
            }
        }
        TryAddStage(stageSources, shader.RegistryName, shader.ComputeBase, ShaderStageType.Compute);

        // A blank source for every stage ends up here, the same as having no resources at all.
        if (stageSources.Count == 0)
        {
            Logger.Warn("VkShaderRegistry: no sources found for '{Name}'", shader.RegistryName);
            return false;
        }

        var sw = Stopwatch.StartNew();
        var program = new VkShaderProgram(_context, _compiler, shader.RegistryName);
        // The "resource:" label is passed to TryHotReload along with the stage map. On failure,
        // error carries the message that is logged below.
        bool ok = program.TryHotReload(stageSources, $"resource:{shader.RegistryName}", out string error);
        sw.Stop();

        if (ok)
        {
            Register(shader.RegistryName, program);
            return true;
        }

        // The failed program is disposed here, because it was never put in the cache and nothing
        // else holds it.
        program.Dispose();
        Logger.Error("VkShaderRegistry: failed to compile '{Name}': {Error}", shader.RegistryName, error);
        return false;
    }

    /// <summary>
    /// Lazy iterator: sources are loaded only as the caller enumerates. It yields the same
    /// curated-then-fallback set of names that Init uses, but compiles nothing. Unlike Init, it
    /// includes geometry stages whether or not the compiler supports them.
    /// </summary>
    internal static IEnumerable<(string Name, ShaderStageType Stage, string Source)> EnumerateBootstrapSources()
    {
        // Ordinal matching mirrors the cache's comparer, so a fallback field that differs only by
        // case from a curated name is still enumerated.
        var seenNames = new HashSet<string>(StringComparer.Ordinal);

        // Curated bootstrap list first.
        foreach (ShaderBootstrap shader in BootstrapShaders)
        {
            // Curated names are recorded even when none of their stages have a source, so a
            // fallback field of that name stays skipped.
            seenNames.Add(shader.RegistryName);
            foreach (var stage in EnumerateShaderStages(shader))
                yield return stage;
        }

        // Then same fallback coverage as runtime bootstrap for shaders not in the curated list.
        var sourceType = typeof(ShaderNameRegistry);
        var sourceFields = sourceType
            .GetFields(BindingFlags.Static | BindingFlags.Public)
            .Where(f => typeof(IShaderProgram).IsAssignableFrom(f.FieldType));

        foreach (var field in sourceFields)
        {
            // HashSet.Add returns false for a name already seen, which skips it.
            if (!seenNames.Add(field.Name))
                continue;

            foreach (var stage in EnumerateShaderStages(new ShaderBootstrap(
                         RegistryName: field.Name,
                         VertexBase: field.Name,
                         FragmentBase: field.Name,
                         GeometryBase: field.Name,
                         ComputeBase: field.Name)))
            {
                yield return stage;
            }
        }
    }

    /// <summary>
    /// Yields one tuple per stage whose base name is set and whose source is found, in vertex,
    /// fragment, geometry, compute order. A stage with no source is skipped silently, without the
    /// debug log that TryAddStage writes.
    /// </summary>
    private static IEnumerable<(string Name, ShaderStageType Stage, string Source)> EnumerateShaderStages(ShaderBootstrap shader)
    {
        (string BaseName, ShaderStageType StageType)[] candidates =
        {
            (shader.VertexBase, ShaderStageType.Vertex),
            (shader.FragmentBase, ShaderStageType.Fragment),
            (shader.GeometryBase, ShaderStageType.Geometry),
            (shader.ComputeBase, ShaderStageType.Compute),
        };

        foreach (var (baseName, stageType) in candidates)
        {
            if (string.IsNullOrWhiteSpace(baseName))
                continue;

            var source = LoadStageSource(baseName, stageType);
            if (string.IsNullOrWhiteSpace(source))
                continue;

            yield return (shader.RegistryName, stageType, source);
        }
    }

    /// <summary>
    /// Later calls for the same stage would overwrite the map entry, but each caller adds each
    /// stage at most once.
    /// </summary>
    private static void TryAddStage(
        IDictionary<ShaderStageType, string> map,
        string registryName,
        string baseName,
        ShaderStageType stage)
    {
        if (string.IsNullOrWhiteSpace(baseName)) return;

        string src = LoadStageSource(baseName, stage);
        if (string.IsNullOrWhiteSpace(src))
        {
            Logger.Debug("VkShaderRegistry: source not found '{Name}' stage={Stage} base={BaseName}",
                registryName,
                stage,
                baseName);
            return;
        }

        map[stage] = src;
    }

    /// <summary>
    /// Returns null for a stage type with no suffix, and for a name found by neither loader.
    /// </summary>
    private static string LoadStageSource(string baseName, ShaderStageType stage)
    {
        string suffix = stage switch
        {
            ShaderStageType.Vertex => "VS",
            ShaderStageType.Fragment => "FS",
            ShaderStageType.Geometry => "GS",
            ShaderStageType.Compute => "CS",
            _ => string.Empty,
        };

        if (string.IsNullOrEmpty(suffix)) return null;

        string resourceName = baseName + "." + suffix;
        // The second loader is only consulted when the first returns null.
        return ShaderResourceLoader.GetShaderFromResource(resourceName)
               ?? ShaderResourceLoader.GetShaderFromResourceAsFile(resourceName);
    }

    // ── Internal registration API ─────────────────────────────────────────────

    internal void Register(string name, VkShaderProgram program)
    {
        ThrowIfDisposed();
        if (name == null) throw new ArgumentNullException(nameof(name));
        if (program == null) throw new ArgumentNullException(nameof(program));
        // An existing entry with the same name is replaced; the replaced program is not disposed
        // here.
        _cache[name] = program;
    }

    /// <summary>
    /// The program is compiled from the given sources by the VkShaderProgram constructor. Register
    /// then applies the disposed and null checks.
    /// </summary>
    internal VkShaderProgram RegisterFromSource(string name, string vertexSource, string fragmentSource)
    {
        var program = new VkShaderProgram(_context, _compiler, vertexSource, fragmentSource, name);
        Register(name, program);
        return program;
    }

    internal VkShaderProgram RegisterComputeFromSource(string name, string computeSource)
    {
        // Built through CreateCompute instead of the graphics constructor, then cached the same
        // way.
        var program = VkShaderProgram.CreateCompute(_context, _compiler, computeSource, name);
        Register(name, program);
        return program;
    }

    /// <summary>
    /// Returns the removed program, or null if the name was absent. The caller then owns it, since
    /// Dispose only disposes programs still in the cache.
    /// </summary>
    internal VkShaderProgram Unregister(string name)
    {
        ThrowIfDisposed();
        if (name == null) throw new ArgumentNullException(nameof(name));
        return _cache.Remove(name, out var removed) ? removed : null;
    }

    /// <summary>
    /// Unlike Get, this returns false for a null name and does not check for disposal.
    /// </summary>
    internal bool Contains(string name)
        => name != null && _cache.ContainsKey(name);

    /// <summary>
    /// Returns the on-disk cache directory used by the underlying shader compiler.
    /// </summary>
    public string GetDiskCacheDirectory()
        => VkRuntimeShaderCompiler.GetDiskCacheDirectory();

    private void ThrowIfDisposed()
    {
        if (_disposed) throw new ObjectDisposedException(nameof(VkShaderRegistry));
    }

    /// <summary>
    /// Safe to call more than once. Every cached program is disposed, stubs included, and the cache
    /// is emptied. After this, Get, Init, Register and Unregister throw ObjectDisposedException.
    /// </summary>
    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        foreach (var kvp in _cache)
            kvp.Value.Dispose();
        _cache.Clear();
    }
}
