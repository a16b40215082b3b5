/*
 * Keeps per-frame fixture light data in four-slot host-visible rings and one descriptor set that
 * exposes them to fragment shaders. Update is the per-frame entry point. It detects light-set
 * changes by byte comparison, may build a light tree, and rebuilds the cell/index grid on the CPU
 * or records a GPU build. It then advances _slot and writes the header, haze list, baked map,
 * lighting frame and shadow tiles. The descriptor set is rewritten whenever a bound texture, view
 * or buffer handle differs from the wanted one. Ring growth, texture eviction and baked-map growth
 * drop the set under _lock, so the next Update or CurrentSet rebuilds it. EnsureCreated builds the
 * layout, pool and first rings lazily, and Dispose frees all of them.
 */
using System.Runtime.InteropServices;
using TorveRia.Common.Graphics;
using TorveRia.Common.Enums.Graphics;
using TorveRia.Common.Interfaces.Graphics;
using Silk.NET.Vulkan;
using NLog;
using OpenTK.Mathematics;
using Buffer = Silk.NET.Vulkan.Buffer;

namespace ValdeZa.Vulkan.VkBackend;

/// <summary>
/// Буфер приборов света: список источников, сетка ячеек для их выбора и данные
/// кадра освещения в кольце слотов.
/// </summary>
internal sealed unsafe partial class VkFixtureLightBuffer : IDisposable
{
    static readonly ILogger Logger = LogManager.GetCurrentClassLogger();
    internal static bool HalfResOnly { get; set; }
        = Environment.GetEnvironmentVariable("LS_SSR_HALF_ONLY") == "1";
    /// <summary>
    /// Each ring holds four copies, and Update advances _slot modulo 4. A slot is therefore
    /// overwritten four successful Updates after it was written.
    /// </summary>
    public const int Slots = 4;
    public const int InitialCapacity = 128;
    const int InitialCells = 4096;
    /// <summary>
    /// A lighting frame is 48 vec4s of 16 bytes: 12 × 4 = 48, and 48 × 16 = 768 bytes.
    /// </summary>
    public const int LightingFrameBytes = 768;
    public const int LightingFrameVec4 = 12 * 4;
    const int InitialIndices = 4096;

    /// <summary>
    /// Read once at type initialisation, so changing these variables later has no effect.
    /// </summary>
    static readonly bool GpuGridDisabled =
        Environment.GetEnvironmentVariable("LS_DISABLE_GPU_LIGHT_GRID") == "1";
    internal static readonly bool HazeLightsDisabledByEnv =
        Environment.GetEnvironmentVariable("LS_DISABLE_FOG_LIGHTS") == "1";
    internal static bool DeferredEdgeHideDisabled { get; set; }
        = Environment.GetEnvironmentVariable("LS_DISABLE_DEFERRED_EDGE_HIDE") == "1";

    readonly VkContext _ctx;
    readonly Action<int> _evictionCallback;
    readonly object _lock = new();
    readonly FixtureLightGrid _grid = new();
    /// <summary>
    /// Ring slot holding the last built grid, or -1 before the first build or after ring growth.
    /// </summary>
    int _gridSlot = -1;
    /// <summary>
    /// _setVersion that the grid was built for.
    /// </summary>
    int _gridBuiltVersion = -1;
    /// <summary>
    /// Frame counter stamped on each grid slot. PickGridSlot uses it to avoid overwriting a slot
    /// already used in the current frame.
    /// </summary>
    readonly long[] _gridSlotFrame = new long[Slots];
    DescriptorSetLayout _layout;
    DescriptorPool _pool;
    Ring? _lights, _cells, _indices, _frames;
    /// <summary>
    /// IES lobe table version written into each shadow-tile slot. It starts at -1 so that the first
    /// write fills every slot.
    /// </summary>
    readonly int[] _lobeVersionInSlot = CreateLobeVersions();
    /// <summary>
    /// Maps a light position and direction to a run of consecutive shadow tiles (first index and
    /// count).
    /// </summary>
    readonly Dictionary<(Vector3 Pos, Vector3 Dir), (int First, int Count)> _tileGroups = new();

    /// <summary>
    /// Capacity in uints per slot, 8 per light, as sized by EnsureRings.
    /// </summary>
    Ring? _ranges;
    int _rangeCapacity;

    /// <summary>
    /// Incremented on every ring growth and passed to the GPU grid build's Record call.
    /// </summary>
    int _ringGeneration;
    VkLightGridBuildPipeline? _gridBuild;

    /// <summary>
    /// Incremented whenever the light set changes. The grid rebuild and the baked match are both
    /// keyed on it.
    /// </summary>
    int _setVersion;
    int _lightCapacity, _cellCapacity, _indexCapacity;
    DescriptorSet _set;
    VkTexture? _dummyTexture;
    VkTexture? _goboTexture;
    /// <summary>
    /// Texture and gobo ids captured when the set was written. _setTextureId is set to -1 wherever
    /// the set is dropped.
    /// </summary>
    int _setTextureId = -1;
    int _goboVersion = -1;
    int _setGoboId = -1;
    int _slot;
    bool _created, _disposed;
    FixtureLightInstance[] _lastLights = Array.Empty<FixtureLightInstance>();
    /// <summary>
    /// Starting at -1 makes the first SetChanged report a change even for zero lights.
    /// </summary>
    int _lastCount = -1;

    public float Exposure { get; set; } = 1f;

    /// <summary>
    /// dst[0] is the grid header and dst[1] carries the slot number, haze and baked info. Lights
    /// start at element 2.
    /// </summary>
    public const int HeaderElements = 2;

    /// <summary>
    /// Vec4 indices inside the 48-vec4 lighting frame. Ground glow later fills six vec4s from 32 to
    /// 37.
    /// </summary>
    public const int SkyReflectionVec4 = 14;
    public const int FogFirstVec4 = 15;
    public const int AmbientOcclusionVec4 = 19;
    public const int BounceLightVec4 = 20;
    public const int SunShadowMapFirstVec4 = 21;
    public const int ScreenAoFirstVec4 = 25;
    public const int ScreenReflectionVec4 = 31;

    ulong _setShadowView;
    ulong _setAoView;
    ulong _setAoHalfView;
    ulong _setColorView;
    ulong _setHalfView;
    int _frameCounter;
    int _gridSwitchVersion;
    Image _aoHalfDummyImage;
    DeviceMemory _aoHalfDummyMemory;
    ImageView _aoHalfDummyView;
    Sampler _aoHalfDummySampler;

    /// <summary>
    /// Flags stored as a float in frame vec4 18, Z component, by MarkDeferredLightInCurrentSlot.
    /// </summary>
    internal const int DeferredPosHighBinding = 14;
    internal const int DeferredPosLowBinding = 15;
    internal const int DeferredLightBinding = 16;
    internal const int DeferredLightFrameBit = 8;
    internal const int DeferredLightHalfResFrameBit = 16;
    internal const int DeferredEdgeHideFrameBit = 32;
    internal const int DeferredHazeFrameBit = 64;
    ulong _setDeferredView;
    Sampler _deferredSampler;

    internal const int GroundGlowBinding = 19;
    internal const int GroundGlowHeightBinding = 20;
    public const int GroundGlowFirstVec4 = 32;
    VkTexture? _groundGlowTexture;
    VkTexture? _groundHeightTexture;
    ulong _setGroundGlowView;
    ulong _setGroundHeightView;
    int _groundGlowVersion = -1;

    readonly FixtureLightTree _tree = new();
    bool _treeActive;
    (int, int, int) _treeLogged = (-1, -1, -1);
    long _treeLoggedAt;
    /// <summary>
    /// A light-set change less than 500 ms after the previous one marks the set as busy. A busy set
    /// postpones the light tree build.
    /// </summary>
    internal const int BusySetMs = 500;
    /// <summary>
    /// Half of long.MinValue, so the first 'now - _lastSetChangeMs' is huge and does not overflow.
    /// </summary>
    long _lastSetChangeMs = long.MinValue / 2;
    bool _setBusy;
    bool _treeSuppressed;

    /// <summary>
    /// Covers bindings 0 through 22; RewriteSet writes every one of them.
    /// </summary>
    const int BindingCount = 23;
    /// <summary>
    /// Shadow table layout: vec4 0 is the header, tiles of 8 vec4 start at 1, and the hash of 512
    /// buckets starts at 1153. That gives (1153 - 1) / 8 = 144 tiles. 1153 + 512 = 1665 is the lobe
    /// base, and 1665 + 1440 = 3105 vec4s per slot.
    /// </summary>
    public const int ShadowTileVec4 = 8;
    public const int ShadowTilesBase = 1;
    public const int ShadowHashBuckets = 512;
    public const int ShadowHashBase = 1153;
    public const int LobeBase = 1665;
    public const int LobeVec4 = 1440;
    public const int ShadowTileSlotVec4 = 3105;
    const int ShadowTileSlotBytes = ShadowTileSlotVec4 * 16;
    Ring? _shadowTiles;
    ulong _setAtlasView;
    Sampler _atlasDepthSampler;

    internal const int WindowProjectorBinding = 21;
    internal const int WindowProjectorFrameBinding = 22;
    /// <summary>
    /// 48 vec4s of 16 bytes = 768 bytes per slot.
    /// </summary>
    public const int WindowProjectorFrameVec4 = 48;
    public const int WindowProjectorFrameBytes = 768;
    Ring? _windowFrames;
    int _windowProjectorCount;
    /// <summary>
    /// Four projectors and eight textures. SetWindowProjectors assigns texture i to projector i %
    /// 4.
    /// </summary>
    readonly WindowProjector[] _windowProjectors = new WindowProjector[4];
    readonly VkTexture?[] _windowProjectorTextures = new VkTexture?[8];
    readonly int[] _setWindowTextureIds = { -1, -1, -1, -1, -1, -1, -1, -1 };

    /// <summary>
    /// The delegate is stored in a field, so Dispose unregisters the same instance it registered.
    /// </summary>
    public VkFixtureLightBuffer(VkContext ctx)
    {
        _ctx = ctx ?? throw new ArgumentNullException(nameof(ctx));
        _evictionCallback = OnTextureEvicted;
        _ctx.RegisterTextureEviction(_evictionCallback);
    }

    public DescriptorSetLayout Layout
    {
        get
        {
            EnsureCreated();
            return _layout;
        }
    }

    public int Capacity => _lightCapacity;

    /// <summary>
    /// Elements per light slot. For example, capacity 128 gives 130.
    /// </summary>
    public int SlotStride => HeaderElements + _lightCapacity;

    public FixtureLightInstance SceneLight { get; set; }

    public float FalloffReference { get; set; }

    public int QualityLevel { get; set; }

    public bool RealisticMode { get; set; }

    public int DebugView { get; set; }

    public bool SunShadows { get; set; }

    public float SunShadowSoftness { get; set; }

    public const float SunShadowBias = 2f;

    public bool FixtureShadows { get; set; }

    public int ToneMappingMode { get; set; }

    public bool HdrTarget { get; set; }

    public const int SkyHarmonicsCount = 27;
    public const int SkyHarmonicsFirstVec4 = 7;
    readonly float[] _skyHarmonics = new float[SkyHarmonicsCount];
    bool _skyHarmonicsActive;

    /// <summary>
    /// A null or short array turns harmonics off without touching the stored values. Otherwise the
    /// first 27 coefficients are copied.
    /// </summary>
    public void SetSkyHarmonics(float[]? coefficients)
    {
        if (coefficients is null || coefficients.Length < SkyHarmonicsCount)
        {
            _skyHarmonicsActive = false;
            return;
        }
        Array.Copy(coefficients, _skyHarmonics, SkyHarmonicsCount);
        _skyHarmonicsActive = true;
    }

    public Vector3 SkyReflectionScale { get; set; }

    public SceneFogSettings Fog { get; set; }

    public bool AmbientOcclusion { get; set; }
    public float AmbientOcclusionRadius { get; set; }
    public float AmbientOcclusionStrength { get; set; }
    public float AmbientOcclusionPixelScale { get; set; }

    public bool BounceLight { get; set; }
    public float BounceLightStrength { get; set; }
    public float BounceLightRange { get; set; }

    public SunShadowMapView SunShadowMap { get; set; }

    public ScreenAoView ScreenAo { get; set; }

    public bool ScreenAoWritten { get; private set; }

    /// <summary>
    /// Zero when the target has not been created. It is compared with _setAoView to detect a stale
    /// set.
    /// </summary>
    ulong WantedAoView => _ctx.ScreenAoDepthIfCreated?.View.Handle ?? 0;

    ulong WantedAoHalfView => _ctx.ScreenAoHalfIfCreated?.View.Handle ?? 0;

    internal static bool SsrRayFallbackOn => SceneFrameSwitches.IsOn(SceneFramePass.SlotRayFallback);

    internal static bool GlassScreenFirstOn => SceneFrameSwitches.IsOn(SceneFramePass.GlassScreenFirst);

    /// <summary>
    /// Packs two flags as 1 and 2. Both on gives 3.
    /// </summary>
    internal static float ReflectionRayBits(bool slotFallback, bool glassScreenFirst)
        => (slotFallback ? 1f : 0f) + (glassScreenFirst ? 2f : 0f);

    internal static bool HalfResReflectionsOn => SceneFrameSwitches.IsOn(SceneFramePass.HalfResReflections);

    public bool ScreenReflectionsWritten { get; private set; }

    ulong WantedColorView => _ctx.ScreenColorIfCreated?.View.Handle ?? 0;

    ulong WantedHalfView => _ctx.ScreenReflectionHalfIfCreated?.View.Handle ?? 0;

    public bool HalfResReflectionsWritten { get; private set; }

    public bool HasWrittenSlot { get; private set; }

    public int CurrentFrameIndex => _slot;

    /// <summary>
    /// Element index of the current slot's header in the lights buffer. For example, _slot 3 with
    /// stride 130 gives 390.
    /// </summary>
    public int CurrentSlotBase => _slot * SlotStride;

    internal FixtureLightGrid Grid => _grid;

    internal int GpuGridBuilds { get; private set; }

    internal int CpuGridBuilds { get; private set; }

    internal int GridSlot => _gridSlot;

    /// <summary>
    /// Copies the requested number of uints from the current grid slot. Returns empty arrays when
    /// no grid exists.
    /// </summary>
    internal (uint[] Cells, uint[] Indices) ReadGridForTests(int cellUInts, int indexUInts)
    {
        if (_gridSlot < 0 || _cells is null || _indices is null)
            return (Array.Empty<uint>(), Array.Empty<uint>());
        var cells = new ReadOnlySpan<uint>(_cells.Slot(_gridSlot), cellUInts).ToArray();
        var indices = new ReadOnlySpan<uint>(_indices.Slot(_gridSlot), indexUInts).ToArray();
        return (cells, indices);
    }

    /// <summary>
    /// Builds the set on demand, with the dummy light texture, if it was dropped. RewriteSet can
    /// fail and leave the handle 0.
    /// </summary>
    public DescriptorSet CurrentSet
    {
        get
        {
            EnsureCreated();
            lock (_lock)
            {
                if (_set.Handle == 0)
                    RewriteSet(EnsureDummyTexture());
                return _set;
            }
        }
    }

    /// <summary>
    /// Reuses the existing texture unless allowRebuild is set and the atlas version moved. It
    /// builds a 1024² R8 image from the atlas, or a 1×1 image when the atlas is empty. If creation
    /// or upload fails, it returns the previous gobo or the dummy. The old texture is disposed only
    /// after the swap. RewriteSet passes false, so it does not rebuild during a set write.
    /// </summary>
    VkTexture EnsureGoboTexture(bool allowRebuild)
    {
        int version = GoboAtlas.Version;
        if (_goboTexture is not null && (!allowRebuild || version == _goboVersion))
            return _goboTexture;

        bool any = GoboAtlas.Count > 0;
        int size = any ? 1024 : 1;
        var pixels = new byte[size * size];
        if (any)
            version = GoboAtlas.CopyTo(pixels);

        var desc = new TextureDesc(size, size, TextureFormat.R8,
            TextureFilter.Linear, TextureFilter.Linear,
            TextureWrap.ClampToEdge, TextureWrap.ClampToEdge, 1);
        VkTexture texture;
        try
        {
            texture = new VkTexture(_ctx, desc, "VkFixtureLightBuffer._goboTexture");
            texture.Upload(pixels);
        }
        catch (Exception ex)
        {
            Logger.Error(ex, "VkFixtureLightBuffer: gobo atlas upload failed");
            return _goboTexture ?? EnsureDummyTexture();
        }

        var previous = _goboTexture;
        _goboTexture = texture;
        _goboVersion = version;
        if (any)
            Logger.Info("VkFixtureLightBuffer: gobo atlas {Count} images, version {Version}", GoboAtlas.Count, version);
        previous?.Dispose();
        return texture;
    }

    public void Update(VkTexture? lightTexture, FixtureLightInstance[]? lights, int count,
        float intensity, float legacyMix, bool enabled)
        => Update(lightTexture, lights, count, intensity, legacyMix, enabled, false);

    /// <summary>
    /// Order matters. The slot is advanced only after every ring check passes, so a skipped frame
    /// leaves the previous slot current. Header and side data are written before the set check, and
    /// the lighting frame and shadow tiles are written after any rewrite.
    /// </summary>
    public void Update(VkTexture? lightTexture, FixtureLightInstance[]? lights, int count,
        float intensity, float legacyMix, bool enabled, bool allowGpuBuild)
    {
        EnsureCreated();
        if (lights is null) count = 0;
        // For example, count 10 with a 6-element array becomes 6. With a null array it becomes 0.
        count = Math.Clamp(count, 0, lights?.Length ?? 0);
        if (SetChanged(lights, count))
        {
            RememberSet(lights, count);
            _setVersion++;
            NoteLightSetChanged();
        }

        int switchVersion = SceneFrameSwitches.Version;
        ReadOnlySpan<FixtureLightInstance> span = lights is null
            ? ReadOnlySpan<FixtureLightInstance>.Empty
            : lights.AsSpan(0, count);
        // The changed flag is discarded; PrepareBaked has already refreshed its cache.
        bool bakedOn = PrepareBaked(span, count, out _);
        if (Baked is null && _bakedData.Handle != 0)
            ReleaseBakedData();

        // Rebuild when no grid exists, the set changed, the scene switches changed, or a tree
        // build was postponed and its busy window has passed.
        bool rebuild = _gridSlot < 0 || _gridBuiltVersion != _setVersion
            || _gridSwitchVersion != switchVersion || LightTreeDue();
        _gridSwitchVersion = switchVersion;
        bool tree = PrepareLightTree(span, count, rebuild);
        // With a tree, the grid and shadow tiles cover the tree's source records instead of the
        // raw lights.
        int sources = tree ? LightTreeSources : count;
        ReadOnlySpan<FixtureLightInstance> gridLights = tree ? LightTreeRecords.Slice(0, sources) : span;

        CommandBuffer cmd = default;
        bool gpu = false;
        // The GPU build needs a request from the caller, no tree, no disabling variable, the
        // switch on, an available pipeline and a pre-frame command buffer.
        if (rebuild && count > 0 && allowGpuBuild && !tree && !GpuGridDisabled
            && SceneFrameSwitches.IsOn(SceneFramePass.GpuLightGrid))
        {
            _gridBuild ??= new VkLightGridBuildPipeline(_ctx);
            if (_gridBuild.IsAvailable)
            {
                cmd = _ctx.BeginFramePreCommands();
                gpu = cmd.Handle != 0;
            }
        }

        if (rebuild)
        {
            // The GPU path only plans cell counts here. Fill is the CPU fallback used if recording
            // fails later.
            if (gpu) _grid.Plan(span, count);
            else if (tree) BuildTreeGrid(gridLights, sources);
            else _grid.Build(span, count);
        }

        // Two uints per cell.
        int cellUInts = 2 * _grid.CellCount;
        int indexUInts = gpu ? (int)Math.Min(int.MaxValue, _grid.PlannedEntries) : _grid.IndexCount;
        int records = tree ? LightTreeTotalRecords : count;
        // 24 extra records per slot are reserved beyond the lights, and cell or index growth is
        // requested only on a rebuild. When any ring could not be created or grown, the frame is skipped.
        EnsureRings(records + 24, rebuild ? cellUInts : 0, rebuild ? indexUInts : 0);
        if (_lights is null || _cells is null || _indices is null || _frames is null || _ranges is null)
            return;
        if (_lightCapacity < records + 24 || _rangeCapacity < (records + 24) * 8
            || (rebuild && (_cellCapacity < cellUInts || _indexCapacity < indexUInts)))
            return;

        // Lights are copied after the two header elements. Tree records past count follow them
        // directly.
        _slot = (_slot + 1) % Slots;
        ClearPlainSlot();
        long frame = _ctx.FrameCounter;
        var dst = (FixtureLightInstance*)_lights.Slot(_slot);
        if (count > 0)
            span.CopyTo(new Span<FixtureLightInstance>(dst + HeaderElements, count));
        if (tree)
            WriteLightTreeTail(dst + HeaderElements, count);

        if (rebuild)
        {
            // The chosen slot is stamped now, so a second rebuild in the same frame picks a
            // different one.
            int gridSlot = PickGridSlot(frame);
            _gridSlotFrame[gridSlot] = frame;
            if (cellUInts > 0 && count > 0)
            {
                if (gpu)
                {
                    // Each light takes 8 uints in the ranges ring. The shader reads the ring as
                    // uvec4, so RangeBase counts uvec4s while _rangeCapacity counts uints per slot.
                    _grid.WriteRanges(new Span<uint>(_ranges.Slot(gridSlot), count * 8));
                    var push = new VkLightGridBuildPipeline.Push
                    {
                        LightCount = (uint)count,
                        CellCount = (uint)_grid.CellCount,
                        DimX = (uint)_grid.DimX,
                        DimY = (uint)_grid.DimY,
                        RangeBase = (uint)(gridSlot * (_rangeCapacity / 4)),
                        CellBase = (uint)(gridSlot * _cellCapacity),
                        IndexBase = (uint)(gridSlot * _indexCapacity),
                        LightBase = (uint)(_slot * SlotStride + HeaderElements),
                        Budget = 512,
                    };
                    // If recording fails, the grid is filled on the CPU and copied below.
                    gpu = _gridBuild!.Record(cmd, _ringGeneration, _ranges.Buffer, _cells.Buffer,
                        _indices.Buffer, _lights.Buffer, push);
                    if (!gpu)
                        _grid.Fill(span);
                }
                if (!gpu)
                {
                    _grid.Cells.AsSpan(0, cellUInts).CopyTo(new Span<uint>(_cells.Slot(gridSlot), cellUInts));
                    if (_grid.IndexCount > 0)
                        _grid.Indices.AsSpan(0, _grid.IndexCount)
                            .CopyTo(new Span<uint>(_indices.Slot(gridSlot), _grid.IndexCount));
                }
                if (gpu) GpuGridBuilds++;
                else CpuGridBuilds++;
            }
            // Set even when no cells were written because count was 0, so the header still points
            // at this slot.
            _gridSlot = gridSlot;
            _gridBuiltVersion = _setVersion;
        }
        // Stamped on every Update, even without a rebuild, so PickGridSlot does not take the grid
        // slot in use this frame.
        _gridSlotFrame[_gridSlot] = frame;

        bool lightsActive = MeshCostProbe.Drop(MeshCostPart.FixtureLight,
            enabled && lightTexture is not null && count > 0 && _grid.CellCount > 0);
        var header = FixtureLightInstance.Header(sources, intensity, Math.Clamp(legacyMix, 0f, 1f), lightsActive);
        // The header carries grid parameters: the minimum corner with the index base in uints, the
        // inverse cell size with the falloff reference or 0, and the dimensions with the cell
        // base. The cell base is counted in uint pairs, so capacity 4096 in grid slot 1 gives
        // 2048.
        header.DirCosInner = new Vector4(_grid.Min, _gridSlot * _indexCapacity);
        header.AxisCosOuter = new Vector4(_grid.InvCellSize, FalloffReference > 0f ? FalloffReference : 0f);
        header.UvFlags = new Vector4(_grid.DimX, _grid.DimY, _grid.DimZ, _gridSlot * (_cellCapacity / 2));
        dst[0] = header;
        HasWrittenSlot = true;
        // dst[1] is reset here, before WriteHazeList fills PosRange.YZW, DirCosInner and
        // AxisCosOuter and WriteBakedSlot fills UvFlags.
        dst[1] = new FixtureLightInstance { PosRange = new Vector4(_slot, 0f, 0f, 0f) };
        WriteHazeList(dst, span, count, records);
        WriteBakedSlot(dst, bakedOn, records);
        // Textures are released only when they could not be ensured and ground glow is not wanted.
        if (!EnsureGroundGlowTextures() && (GroundGlow is null || !GroundGlowParams.On))
            ReleaseGroundGlowIfUnused();

        var texture = lightTexture ?? EnsureDummyTexture();
        var gobo = EnsureGoboTexture(true);
        lock (_lock)
        {
            if (_set.Handle == 0 || _setTextureId != texture.DebugId || _setGoboId != gobo.DebugId
                || _setShadowView != _ctx.SunShadowMap.CurrentImageView.Handle
                || _setAtlasView != WantedAtlasView
                || _setAoView != WantedAoView
                || _setColorView != WantedColorView
                || _setHalfView != WantedHalfView
                || _setAoHalfView != WantedAoHalfView
                || _setDeferredView != WantedDeferredView
                || BakedSetStale || GroundGlowSetStale || WindowProjectorSetStale)
                RewriteSet(texture);
        }
        // WriteShadowTiles checks _setAtlasView, which RewriteSet updates, so it must follow the
        // rewrite above.
        WriteLightingFrame((Vector4*)_frames.Slot(_slot));
        WriteShadowTiles(_slot, gridLights);
        NotePlainSlot(lightsActive, dst, (Vector4*)_frames.Slot(_slot));
    }

    /// <summary>
    /// Bit 1 means haze lights are kept and bit 2 means haze shadows are kept. Both are 0 when haze
    /// is off.
    /// </summary>
    internal static float HazeDropBits(bool hazeOn)
        => (MeshCostProbe.Drop(MeshCostPart.HazeLights, hazeOn) || !hazeOn ? 0f : 1f)
         + (MeshCostProbe.Drop(MeshCostPart.HazeShadows, hazeOn) || !hazeOn ? 0f : 2f);

    public int HazeLightCount { get; private set; }

    /// <summary>
    /// Up to 64 haze lights are picked. Six arrays of 64 floats are written (index, strength,
    /// density, anisotropy, max length, quality), 384 floats in all. They start right after the
    /// records, in the 24 spare 64-byte records that Update reserves (24 × 64 = 1536 bytes).
    /// </summary>
    void WriteHazeList(FixtureLightInstance* dst, ReadOnlySpan<FixtureLightInstance> lights, int count, int records)
    {
        var frame = VolumetricFrame;
        int picked = 0;
        Span<int> indices = stackalloc int[64];
        Span<VolumetricBeam> beams = stackalloc VolumetricBeam[64];
        // Beams are limited to the first count entries so they line up with the lights.
        ReadOnlySpan<VolumetricBeam> source = VolumetricBeams is { } all
            ? all.AsSpan(0, Math.Min(all.Length, count))
            : ReadOnlySpan<VolumetricBeam>.Empty;
        if (count > 0 && !HazeLightsDisabledByEnv && frame.Enabled && !source.IsEmpty)
        {
            var fog = Fog;
            picked = HazeLightPicker.Pick(lights, ref frame, ref fog, source, indices, beams);
        }

        float* list = (float*)(dst + HeaderElements + records);
        for (int h = 0; h < 64; h++)
        {
            bool used = h < picked;
            list[h] = used ? indices[h] : 0f;
            list[64 + h] = used ? beams[h].Strength : 0f;
            list[128 + h] = used ? beams[h].Density : 0f;
            list[192 + h] = used ? beams[h].ClampedAnisotropy : 0f;
            list[256 + h] = used ? beams[h].ClampedMaxLength : 0f;
            // Unused entries get quality 1 and every other field 0.
            list[320 + h] = used ? beams[h].ClampedQuality : 1f;
        }

        HazeLightCount = picked;
        dst[1].PosRange.Y = picked;
        dst[1].PosRange.Z = picked > 0 ? 1f : 0f;
        dst[1].PosRange.W = picked > 0 && float.IsFinite(frame.FixtureIntensity)
            ? Math.Max(frame.FixtureIntensity, 0f) : 0f;
        // X holds the element offset of the haze list, so the shader can find it past the records.
        dst[1].DirCosInner = new Vector4(HeaderElements + records, frame.Samples, frame.RotateNoise ? 1f : 0f, 0f);
        dst[1].AxisCosOuter = new Vector4(frame.CameraPosition, ShadowFadeFor(in frame));
    }

    public VolumetricBeam[]? VolumetricBeams { get; set; }

    public VolumetricBeamFrame VolumetricFrame { get; set; }

    /// <summary>
    /// Scans the slots after the current one for the first whose stamped frame differs from this
    /// frame. If all four were stamped this frame, it takes the next slot. For example, _gridSlot 3
    /// tries 0, 1, 2 and then 3.
    /// </summary>
    int PickGridSlot(long frame)
    {
        int current = _gridSlot < 0 ? Slots - 1 : _gridSlot;
        for (int step = 1; step <= Slots; step++)
        {
            int candidate = (current + step) % Slots;
            if (_gridSlotFrame[candidate] != frame)
                return candidate;
        }
        return (current + 1) % Slots;
    }

    /// <summary>
    /// Compares raw bytes of the structs, so any field change, including padding bytes, counts as a
    /// change.
    /// </summary>
    bool SetChanged(FixtureLightInstance[]? lights, int count)
    {
        if (count != _lastCount) return true;
        if (count == 0) return false;
        return !MemoryMarshal.AsBytes(lights!.AsSpan(0, count))
            .SequenceEqual(MemoryMarshal.AsBytes(_lastLights.AsSpan(0, count)));
    }

    /// <summary>
    /// The copy buffer grows to at least count, doubling when that is larger.
    /// </summary>
    void RememberSet(FixtureLightInstance[]? lights, int count)
    {
        if (_lastLights.Length < count)
            _lastLights = new FixtureLightInstance[Math.Max(count, _lastLights.Length * 2)];
        if (count > 0)
            lights!.AsSpan(0, count).CopyTo(_lastLights);
        _lastCount = count;
    }

    /// <summary>
    /// _created is set before any work, so an exception thrown here is not retried on the next
    /// call. Binding 0 is the light texture, 1 to 3 are storage buffers (lights, cells, indices), 4
    /// is the lighting-frame uniform and 5 to 10 are images. The helper methods fill bindings 11 to
    /// 22.
    /// </summary>
    void EnsureCreated()
    {
        if (_created || _disposed) return;
        _created = true;
        var vk = _ctx.Api;
        var device = _ctx.Device;

        DescriptorSetLayoutBinding* bindings = stackalloc DescriptorSetLayoutBinding[BindingCount];
        for (uint b = 0; b <= 10; b++)
        {
            bindings[b] = new DescriptorSetLayoutBinding
            {
                Binding = b,
                DescriptorType = b is >= 1 and <= 3 ? DescriptorType.StorageBuffer
                    : b == 4 ? DescriptorType.UniformBuffer
                    : DescriptorType.CombinedImageSampler,
                DescriptorCount = 1,
                StageFlags = ShaderStageFlags.FragmentBit,
            };
        }
        AddShadowAtlasBindings(bindings);
        AddDeferredLightBindings(bindings);
        AddBakedBindings(bindings);
        AddGroundGlowBindings(bindings);
        AddWindowProjectorBindings(bindings);

        var layoutInfo = new DescriptorSetLayoutCreateInfo
        {
            SType = StructureType.DescriptorSetLayoutCreateInfo,
            BindingCount = BindingCount,
            PBindings = bindings,
        };
        fixed (DescriptorSetLayout* layout = &_layout)
        {
            var result = vk.CreateDescriptorSetLayout(device, &layoutInfo, null, layout);
            if (result != Result.Success)
                throw new InvalidOperationException($"VkFixtureLightBuffer: descriptor set layout failed: {result}");
        }

        // Sized for up to 16 sets. FreeDescriptorSetBit lets individual sets be freed through
        // DeferFreeDescriptorSet.
        DescriptorPoolSize* sizes = stackalloc DescriptorPoolSize[3];
        sizes[0] = new DescriptorPoolSize { Type = DescriptorType.CombinedImageSampler, DescriptorCount = 400 };
        sizes[1] = new DescriptorPoolSize { Type = DescriptorType.StorageBuffer, DescriptorCount = 112 };
        sizes[2] = new DescriptorPoolSize { Type = DescriptorType.UniformBuffer, DescriptorCount = 32 };
        var poolInfo = new DescriptorPoolCreateInfo
        {
            SType = StructureType.DescriptorPoolCreateInfo,
            Flags = DescriptorPoolCreateFlags.FreeDescriptorSetBit,
            MaxSets = 16,
            PoolSizeCount = 3,
            PPoolSizes = sizes,
        };
        fixed (DescriptorPool* pool = &_pool)
        {
            var result = vk.CreateDescriptorPool(device, &poolInfo, null, pool);
            if (result != Result.Success)
                throw new InvalidOperationException($"VkFixtureLightBuffer: descriptor pool failed: {result}");
        }

        // Any ring that fails to create stays null, and Update then returns before writing.
        EnsureRings(InitialCapacity, InitialCells, InitialIndices);
        _frames = TryCreateRing(LightingFrameBytes, BufferUsageFlags.UniformBufferBit);
        _windowFrames = TryCreateRing(WindowProjectorFrameBytes, BufferUsageFlags.UniformBufferBit);
        _shadowTiles = TryCreateRing(ShadowTileSlotBytes);
    }

    /// <summary>
    /// Non-short-circuit | grows all four rings in one call. Any growth invalidates the grid slot
    /// and the descriptor set, because buffer handles and slot sizes changed.
    /// </summary>
    void EnsureRings(int lightsNeeded, int cellsNeeded, int indicesNeeded)
    {
        // Light slots are sized at 64 bytes per element, including the two header elements.
        bool grown = GrowRing(ref _lights, ref _lightCapacity, lightsNeeded, InitialCapacity,
                cap => (HeaderElements + cap) * 64, "lights")
            | GrowRing(ref _cells, ref _cellCapacity, cellsNeeded, InitialCells, cap => cap * 4, "cells")
            | GrowRing(ref _indices, ref _indexCapacity, indicesNeeded, InitialIndices, cap => cap * 4, "indices")
            | GrowRing(ref _ranges, ref _rangeCapacity, lightsNeeded * 8, 1024, cap => cap * 4, "ranges");
        if (!grown) return;

        _ringGeneration++;
        _gridSlot = -1;
        _gridBuiltVersion = -1;
        lock (_lock)
        {
            if (_set.Handle != 0)
                _ctx.DeferFreeDescriptorSet(_pool, _set);
            _set = default;
            _setTextureId = -1;
        }
    }

    /// <summary>
    /// Returns false when capacity already suffices or creation fails, leaving the old ring and
    /// capacity unchanged. The first ring takes max(initial, needed); later ones take max(needed, 2
    /// × capacity). For example, capacity 128 and need 200 give 256. The old buffer is unmapped now
    /// but destroyed through the deferred path.
    /// </summary>
    bool GrowRing(ref Ring? ring, ref int capacity, int needed, int initial, Func<int, int> slotBytesFor, string name)
    {
        if (ring is not null && needed <= capacity) return false;
        int newCapacity = ring is null ? Math.Max(initial, needed) : Math.Max(needed, capacity * 2);
        var grown = TryCreateRing(slotBytesFor(newCapacity));
        if (grown is null) return false;
        if (ring is not null)
        {
            if (ring.Mapped != IntPtr.Zero)
                _ctx.Api.UnmapMemory(_ctx.Device, ring.Memory);
            _ctx.DeferDestroyBuffer(ring.Buffer, ring.Memory);
            Logger.Info("VkFixtureLightBuffer: {Name} grown {Old} -> {New} per slot ({KB} KB)",
                name, capacity, newCapacity, 4L * grown.SlotBytes / 1024);
        }
        ring = grown;
        capacity = newCapacity;
        return true;
    }

    /// <summary>
    /// Allocates four slots in one buffer, maps all of it and zero-fills it. The checked cast
    /// throws when the total exceeds int.MaxValue bytes.
    /// </summary>
    Ring? TryCreateRing(int slotBytes,
        BufferUsageFlags usage = BufferUsageFlags.StorageBufferBit | BufferUsageFlags.TransferDstBit)
    {
        ulong size = Slots * (ulong)slotBytes;
        var vk = _ctx.Api;
        var device = _ctx.Device;
        Buffer buffer;
        DeviceMemory memory;
        try
        {
            (buffer, memory) = _ctx.CreateBuffer(size, usage,
                MemoryPropertyFlags.HostVisibleBit | MemoryPropertyFlags.HostCoherentBit);
        }
        catch (Exception ex)
        {
            Logger.Error(ex, "VkFixtureLightBuffer: CreateBuffer({Size}B) failed", size);
            return null;
        }

        void* mapped;
        var result = vk.MapMemory(device, memory, 0, size, MemoryMapFlags.None, &mapped);
        if (result != Result.Success)
        {
            Logger.Error("VkFixtureLightBuffer: MapMemory failed: {Result}", result);
            vk.DestroyBuffer(device, buffer, null);
            vk.FreeMemory(device, memory, null);
            return null;
        }
        new Span<byte>(mapped, checked((int)size)).Clear();
        return new Ring { Buffer = buffer, Memory = memory, Mapped = (nint)mapped, SlotBytes = slotBytes };
    }

    /// <summary>
    /// A 1×1 R32Uint image for the unsigned-integer bindings, created once and moved to the
    /// read-only layout. If any step fails, the given fallback is returned instead.
    /// </summary>
    DescriptorImageInfo EnsureAoHalfDummy(DescriptorImageInfo fallback)
    {
        try
        {
            if (_aoHalfDummyView.Handle == 0)
            {
                (_aoHalfDummyImage, _aoHalfDummyMemory) = _ctx.CreateImage(1, 1, Format.R32Uint,
                    ImageTiling.Optimal, ImageUsageFlags.SampledBit, MemoryPropertyFlags.DeviceLocalBit,
                    1, SampleCountFlags.Count1Bit, 1, ImageCreateFlags.None);
                _aoHalfDummyView = _ctx.CreateImageView(_aoHalfDummyImage, Format.R32Uint,
                    ImageAspectFlags.ColorBit, 1, ImageViewType.Type2D, 1);
                _aoHalfDummySampler = _ctx.CreateNearestClampSampler();
                _ctx.TransitionImageLayout(_aoHalfDummyImage, Format.R32Uint,
                    ImageLayout.Undefined, ImageLayout.ShaderReadOnlyOptimal);
            }
            return new DescriptorImageInfo
            {
                Sampler = _aoHalfDummySampler,
                ImageView = _aoHalfDummyView,
                ImageLayout = ImageLayout.ShaderReadOnlyOptimal,
            };
        }
        catch (Exception ex)
        {
            Logger.Warn("VkFixtureLightBuffer: заглушка затенения в ½ разрешения не создана ({Msg})", ex.Message);
            return fallback;
        }
    }

    VkTexture EnsureDummyTexture()
    {
        if (_dummyTexture is not null) return _dummyTexture;
        var desc = new TextureDesc(1, 1, TextureFormat.Rgba8,
            TextureFilter.Nearest, TextureFilter.Nearest,
            TextureWrap.ClampToEdge, TextureWrap.ClampToEdge, 1);
        _dummyTexture = new VkTexture(_ctx, desc, "VkFixtureLightBuffer._dummyTexture");
        return _dummyTexture;
    }

    /// <summary>
    /// Needs the pool and every ring, or it returns without changes. It allocates a new set, writes
    /// all 23 bindings, and then frees the old set through the deferred path. It records the bound
    /// handles and ids that the staleness checks compare. Screen targets without data are bound to
    /// the light texture instead.
    /// </summary>
    void RewriteSet(VkTexture texture)
    {
        if (_pool.Handle == 0 || _lights is null || _cells is null || _indices is null || _frames is null
            || _shadowTiles is null || _windowFrames is null)
            return;

        var vk = _ctx.Api;
        var layout = _layout;
        var allocInfo = new DescriptorSetAllocateInfo
        {
            SType = StructureType.DescriptorSetAllocateInfo,
            DescriptorPool = _pool,
            DescriptorSetCount = 1,
            PSetLayouts = &layout,
        };
        DescriptorSet set;
        var result = vk.AllocateDescriptorSets(_ctx.Device, &allocInfo, &set);
        if (result != Result.Success)
        {
            Logger.Error("VkFixtureLightBuffer: AllocateDescriptorSets failed: {Result}", result);
            return;
        }

        static DescriptorImageInfo Sampled(Sampler sampler, ImageView view) => new()
        {
            Sampler = sampler,
            ImageView = view,
            ImageLayout = ImageLayout.ShaderReadOnlyOptimal,
        };
        static WriteDescriptorSet ImageWrite(DescriptorSet dstSet, uint binding, DescriptorImageInfo* info, uint count = 1) => new()
        {
            SType = StructureType.WriteDescriptorSet,
            DstSet = dstSet,
            DstBinding = binding,
            DescriptorCount = count,
            DescriptorType = DescriptorType.CombinedImageSampler,
            PImageInfo = info,
        };
        static WriteDescriptorSet BufferWrite(DescriptorSet dstSet, uint binding, DescriptorType type, DescriptorBufferInfo* info) => new()
        {
            SType = StructureType.WriteDescriptorSet,
            DstSet = dstSet,
            DstBinding = binding,
            DescriptorCount = 1,
            DescriptorType = type,
            PBufferInfo = info,
        };

        var lightInfo = Sampled(texture.VkSampler, texture.VkImageView);
        var gobo = EnsureGoboTexture(false);
        var goboInfo = Sampled(gobo.VkSampler, gobo.VkImageView);

        DescriptorBufferInfo* buffers = stackalloc DescriptorBufferInfo[4];
        buffers[0] = new DescriptorBufferInfo { Buffer = _lights.Buffer, Offset = 0, Range = ulong.MaxValue };
        buffers[1] = new DescriptorBufferInfo { Buffer = _cells.Buffer, Offset = 0, Range = ulong.MaxValue };
        buffers[2] = new DescriptorBufferInfo { Buffer = _indices.Buffer, Offset = 0, Range = ulong.MaxValue };
        // Limited to four frames: 4 × 768 = 3072 bytes.
        buffers[3] = new DescriptorBufferInfo { Buffer = _frames.Buffer, Offset = 0, Range = Slots * LightingFrameBytes };

        var sun = _ctx.SunShadowMap;
        var sunInfo = Sampled(sun.Sampler, sun.CurrentImageView);

        var ao = _ctx.ScreenAoDepthIfCreated;
        bool aoOn = ao is not null && ao.HasData;
        var aoInfo = aoOn ? Sampled(ao!.Sampler, ao.View) : lightInfo;

        var color = _ctx.ScreenColorIfCreated;
        bool colorOn = color is not null && color.HasData;
        var colorInfo = colorOn ? Sampled(color!.Sampler, color.View) : lightInfo;

        var half = _ctx.ScreenReflectionHalfIfCreated;
        bool halfOn = half is not null && half.HasData;
        var halfInfo = halfOn ? Sampled(half!.Sampler, half.View) : lightInfo;

        var aoHalf = _ctx.ScreenAoHalfIfCreated;
        bool aoHalfOn = aoHalf is not null && aoHalf.HasData;
        var aoHalfInfo = aoHalfOn ? Sampled(aoHalf!.Sampler, aoHalf.View) : EnsureAoHalfDummy(lightInfo);

        WriteDescriptorSet* writes = stackalloc WriteDescriptorSet[BindingCount];
        writes[0] = ImageWrite(set, 0, &lightInfo);
        for (uint b = 1; b <= 3; b++)
            writes[b] = BufferWrite(set, b, DescriptorType.StorageBuffer, buffers + (b - 1));
        writes[4] = BufferWrite(set, 4, DescriptorType.UniformBuffer, buffers + 3);
        writes[5] = ImageWrite(set, 5, &goboInfo);
        writes[6] = ImageWrite(set, 6, &sunInfo);
        writes[7] = ImageWrite(set, 7, &aoInfo);
        writes[8] = ImageWrite(set, 8, &colorInfo);
        writes[9] = ImageWrite(set, 9, &halfInfo);
        writes[10] = ImageWrite(set, 10, &aoHalfInfo);

        var atlas = _ctx.FixtureShadowAtlasIfCreated;
        // Without atlas content, binding 11 reuses the sun shadow map, matching WantedAtlasView's
        // fallback.
        var atlasInfo = atlas is null || !atlas.HasContent ? sunInfo : Sampled(atlas.Sampler, atlas.AtlasView);
        var tilesInfo = new DescriptorBufferInfo { Buffer = _shadowTiles.Buffer, Offset = 0, Range = ulong.MaxValue };
        writes[11] = ImageWrite(set, 11, &atlasInfo);
        writes[12] = BufferWrite(set, 12, DescriptorType.StorageBuffer, &tilesInfo);
        var atlasDepthInfo = AtlasDepthInfo(atlasInfo);
        writes[13] = ImageWrite(set, 13, &atlasDepthInfo);

        DescriptorImageInfo* deferred = stackalloc DescriptorImageInfo[3];
        ulong deferredView = FillDeferredLightInfos(deferred, lightInfo, EnsureAoHalfDummy(lightInfo));
        for (int i = 0; i < 3; i++)
            writes[DeferredPosHighBinding + i] = ImageWrite(set, (uint)(DeferredPosHighBinding + i), deferred + i);

        DescriptorBufferInfo* baked = stackalloc DescriptorBufferInfo[2];
        FillBakedInfos(baked);
        for (int i = 0; i < 2; i++)
            writes[BakedMapBinding + i] = BufferWrite(set, (uint)(BakedMapBinding + i), DescriptorType.StorageBuffer, baked + i);

        DescriptorImageInfo* ground = stackalloc DescriptorImageInfo[2];
        FillGroundGlowInfos(new Span<DescriptorImageInfo>(ground, 2), lightInfo);
        for (int i = 0; i < 2; i++)
            writes[GroundGlowBinding + i] = ImageWrite(set, (uint)(GroundGlowBinding + i), ground + i);

        DescriptorImageInfo* windows = stackalloc DescriptorImageInfo[8];
        FillWindowProjectorInfos(new Span<DescriptorImageInfo>(windows, 8), lightInfo);
        writes[WindowProjectorBinding] = ImageWrite(set, WindowProjectorBinding, windows, 8);
        var windowFrameInfo = new DescriptorBufferInfo
        {
            Buffer = _windowFrames.Buffer,
            Offset = 0,
            Range = Slots * WindowProjectorFrameBytes,
        };
        writes[WindowProjectorFrameBinding] = BufferWrite(set, WindowProjectorFrameBinding,
            DescriptorType.UniformBuffer, &windowFrameInfo);

        vk.UpdateDescriptorSets(_ctx.Device, BindingCount, writes, 0, (CopyDescriptorSet*)null);

        if (_set.Handle != 0)
            _ctx.DeferFreeDescriptorSet(_pool, _set);
        _set = set;
        _setTextureId = texture.DebugId;
        _setGoboId = gobo.DebugId;
        _setShadowView = sunInfo.ImageView.Handle;
        _setAtlasView = atlasInfo.ImageView.Handle;
        // Zero is recorded when a fallback was bound, not the fallback's view.
        _setAoView = aoOn ? aoInfo.ImageView.Handle : 0;
        _setColorView = colorOn ? colorInfo.ImageView.Handle : 0;
        _setHalfView = halfOn ? halfInfo.ImageView.Handle : 0;
        _setAoHalfView = aoHalfOn ? aoHalfInfo.ImageView.Handle : 0;
        _setDeferredView = deferredView;
    }

    /// <summary>
    /// Drops the set only when it references the evicted texture as the light texture, the gobo or
    /// a window texture.
    /// </summary>
    void OnTextureEvicted(int textureId)
    {
        lock (_lock)
        {
            if (_set.Handle == 0
                || (_setTextureId != textureId && _setGoboId != textureId && !SetHoldsWindowTexture(textureId)))
                return;
            _ctx.DeferFreeDescriptorSet(_pool, _set);
            _set = default;
            _setTextureId = -1;
        }
    }

    /// <summary>
    /// Safe to call twice. The pool is destroyed immediately rather than deferred, after _set is
    /// cleared under the lock.
    /// </summary>
    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        _ctx.UnregisterTextureEviction(_evictionCallback);
        var vk = _ctx.Api;
        var device = _ctx.Device;
        lock (_lock)
        {
            _set = default;
            _setTextureId = -1;
        }

        _dummyTexture?.Dispose();
        if (_aoHalfDummyView.Handle != 0)
            vk.DestroyImageView(device, _aoHalfDummyView, null);
        if (_aoHalfDummyImage.Handle != 0)
            vk.DestroyImage(device, _aoHalfDummyImage, null);
        if (_aoHalfDummyMemory.Handle != 0)
        {
            vk.FreeMemory(device, _aoHalfDummyMemory, null);
            _ctx.RecordMemoryFreed(_aoHalfDummyMemory.Handle);
        }
        if (_aoHalfDummySampler.Handle != 0)
            vk.DestroySampler(device, _aoHalfDummySampler, null);
        DestroyAtlasDepthSampler();
        DestroyDeferredSampler();
        _aoHalfDummyView = default;
        _aoHalfDummyImage = default;
        _aoHalfDummyMemory = default;
        _aoHalfDummySampler = default;

        _goboTexture?.Dispose();
        _goboTexture = null;
        _dummyTexture = null;

        if (_pool.Handle != 0)
        {
            _ctx.DestroyDescriptorPoolNow(_pool);
            _pool = default;
        }

        DestroyRing(ref _lights);
        DestroyRing(ref _cells);
        DestroyRing(ref _indices);
        DestroyRing(ref _ranges);
        DestroyRing(ref _frames);
        DestroyRing(ref _windowFrames);
        DestroyRing(ref _shadowTiles);
        DisposeBaked();
        DisposeGroundGlow();
        _gridBuild?.Dispose();
        _gridBuild = null;

        if (_layout.Handle != 0)
        {
            vk.DestroyDescriptorSetLayout(device, _layout, null);
            _layout = default;
        }
    }

    /// <summary>
    /// Destroys immediately, unlike GrowRing's deferred path.
    /// </summary>
    void DestroyRing(ref Ring? ring)
    {
        if (ring is null) return;
        var vk = _ctx.Api;
        var device = _ctx.Device;
        if (ring.Mapped != IntPtr.Zero)
            vk.UnmapMemory(device, ring.Memory);
        vk.DestroyBuffer(device, ring.Buffer, null);
        vk.FreeMemory(device, ring.Memory, null);
        ring = null;
    }

    internal VkSceneGBuffer? LiveDeferredSource { get; set; }

    /// <summary>
    /// Zero unless the source has a light target that has been written at least once.
    /// </summary>
    ulong WantedDeferredView
    {
        get
        {
            var source = LiveDeferredSource;
            if (source is null || !source.HasLightTarget || source.LightWrittenFrame < 0)
                return 0;
            return source.LightView.Handle;
        }
    }

    internal bool HoldsDeferredLight(VkSceneGBuffer? g)
    {
        lock (_lock)
        {
            return g is not null && g.HasLightTarget && _set.Handle != 0
                && _setDeferredView != 0 && _setDeferredView == g.LightView.Handle;
        }
    }

    static void AddDeferredLightBindings(DescriptorSetLayoutBinding* bindings)
    {
        for (int b = DeferredPosHighBinding; b <= DeferredLightBinding; b++)
        {
            bindings[b] = new DescriptorSetLayoutBinding
            {
                Binding = (uint)b,
                DescriptorType = DescriptorType.CombinedImageSampler,
                DescriptorCount = 1,
                StageFlags = ShaderStageFlags.FragmentBit,
            };
        }
    }

    /// <summary>
    /// Binds the two position layers and the light view with a shared nearest-clamp sampler.
    /// Without a source it binds the float dummy to the first two and the uint dummy to the third.
    /// The returned view is what RewriteSet records for staleness checks.
    /// </summary>
    ulong FillDeferredLightInfos(DescriptorImageInfo* infos, DescriptorImageInfo floatDummy, DescriptorImageInfo uintDummy)
    {
        ulong view = WantedDeferredView;
        var source = view != 0 ? LiveDeferredSource : null;
        if (source is null)
        {
            infos[0] = floatDummy;
            infos[1] = floatDummy;
            infos[2] = uintDummy;
            return 0;
        }
        if (_deferredSampler.Handle == 0)
            _deferredSampler = _ctx.CreateNearestClampSampler();
        infos[0] = new DescriptorImageInfo
        {
            Sampler = _deferredSampler,
            ImageView = source.LayerView(0),
            ImageLayout = ImageLayout.ShaderReadOnlyOptimal,
        };
        infos[1] = new DescriptorImageInfo
        {
            Sampler = _deferredSampler,
            ImageView = source.LayerView(1),
            ImageLayout = ImageLayout.ShaderReadOnlyOptimal,
        };
        infos[2] = new DescriptorImageInfo
        {
            Sampler = _deferredSampler,
            ImageView = source.LightView,
            ImageLayout = ImageLayout.ShaderReadOnlyOptimal,
        };
        return view;
    }

    /// <summary>
    /// Reads the flags rounded from the float, sets bit 8 and clears 16, 32 and 64 before setting
    /// them again from the arguments. For example, 3 with halfRes and edge hide enabled becomes 3 |
    /// 8 | 16 | 32 = 59. It writes only when the value changes and clears the plain-slot flag.
    /// </summary>
    internal bool MarkDeferredLightInCurrentSlot(bool halfRes = false, bool haze = false)
    {
        if (!HasWrittenSlot) return false;
        ClearPlainSlot();
        var frame = (Vector4*)_frames!.Slot(_slot);
        ref float stored = ref frame[18].Z;
        int before = (int)(stored + 0.5f);
        int flags = (before | DeferredLightFrameBit)
            & ~(DeferredLightHalfResFrameBit | DeferredEdgeHideFrameBit | DeferredHazeFrameBit);
        if (halfRes) flags |= DeferredLightHalfResFrameBit;
        if (haze) flags |= DeferredHazeFrameBit;
        if (!DeferredEdgeHideDisabled) flags |= DeferredEdgeHideFrameBit;
        if (flags != before)
            stored = flags;
        return true;
    }

    void DestroyDeferredSampler()
    {
        if (_deferredSampler.Handle != 0)
            _ctx.Api.DestroySampler(_ctx.Device, _deferredSampler, null);
        _deferredSampler = default;
    }

    public GroundGlowMap? GroundGlow { get; set; }

    public GroundGlowFrame GroundGlowParams { get; set; }

    public bool GroundGlowWritten { get; private set; }

    public bool CityGlowWritten { get; private set; }

    static void AddGroundGlowBindings(DescriptorSetLayoutBinding* bindings)
    {
        for (int b = GroundGlowBinding; b <= GroundGlowHeightBinding; b++)
        {
            bindings[b] = new DescriptorSetLayoutBinding
            {
                Binding = (uint)b,
                DescriptorType = DescriptorType.CombinedImageSampler,
                DescriptorCount = 1,
                StageFlags = ShaderStageFlags.FragmentBit,
            };
        }
    }

    /// <summary>
    /// Keyed on the map version. The glow texture is RGBA16F with generated mips and the height
    /// texture is R32F. On failure the version is still recorded, so the same map is not retried
    /// until its version changes.
    /// </summary>
    bool EnsureGroundGlowTextures()
    {
        var map = GroundGlow;
        if (map is null || !GroundGlowParams.On) return false;
        if (_groundGlowVersion == map.Version && _groundGlowTexture is not null && _groundHeightTexture is not null)
            return true;

        VkTexture? glow = null;
        VkTexture? height = null;
        try
        {
            var glowDesc = new TextureDesc(map.Size, map.Size, TextureFormat.Rgba16F,
                TextureFilter.Linear, TextureFilter.Linear,
                TextureWrap.ClampToEdge, TextureWrap.ClampToEdge, map.MipLevels);
            glow = new VkTexture(_ctx, glowDesc, "VkFixtureLightBuffer._groundGlow");
            fixed (System.Half* glowData = map.Glow)
                glow.Upload(new ReadOnlySpan<byte>(glowData, map.Glow.Length * 2));
            glow.GenerateMipmaps();

            var heightDesc = new TextureDesc(map.HeightSize, map.HeightSize, TextureFormat.R32F,
                TextureFilter.Nearest, TextureFilter.Nearest,
                TextureWrap.ClampToEdge, TextureWrap.ClampToEdge, 1);
            height = new VkTexture(_ctx, heightDesc, "VkFixtureLightBuffer._groundHeight");
            fixed (float* heightData = map.Height)
                height.Upload(new ReadOnlySpan<byte>(heightData, map.Height.Length * sizeof(float)));
        }
        catch (Exception ex)
        {
            Logger.Error(ex, "VkFixtureLightBuffer: карта засветки земли не залилась");
            glow?.Dispose();
            height?.Dispose();
            _groundGlowVersion = map.Version;
            ReleaseGroundGlow();
            return false;
        }

        ReleaseGroundGlow();
        _groundGlowTexture = glow;
        _groundHeightTexture = height;
        _groundGlowVersion = map.Version;
        // The glow term uses 2 bytes per half × 4/3 to account for the mip chain.
        Logger.Info("VkFixtureLightBuffer: карта засветки земли {Size}² ({Lamps} фонарей, из них только в карте {Virtual}, мест {Areas}), {MB:F1} МБ",
            map.Size, map.Lamps, map.VirtualLamps, map.Areas,
            (map.Glow.Length * 2d * 4d / 3d + map.Height.Length * 4d) / 1048576.0);
        return true;
    }

    void ReleaseGroundGlowIfUnused()
    {
        if (_groundGlowTexture is null && _groundHeightTexture is null) return;
        ReleaseGroundGlow();
        _groundGlowVersion = -1;
    }

    /// <summary>
    /// Fields are cleared at once, but disposal is deferred through DeferAction.
    /// </summary>
    void ReleaseGroundGlow()
    {
        var glow = _groundGlowTexture;
        var height = _groundHeightTexture;
        _groundGlowTexture = null;
        _groundHeightTexture = null;
        if (glow is not null || height is not null)
        {
            _ctx.DeferAction(() =>
            {
                glow?.Dispose();
                height?.Dispose();
            });
        }
    }

    ulong WantedGroundGlowView => _groundGlowTexture?.VkImageView.Handle ?? 0;

    bool GroundGlowSetStale
        => _setGroundGlowView != WantedGroundGlowView
        || _setGroundHeightView != (_groundHeightTexture?.VkImageView.Handle ?? 0);

    void FillGroundGlowInfos(Span<DescriptorImageInfo> infos, DescriptorImageInfo dummy)
    {
        infos[0] = _groundGlowTexture is not null
            ? new DescriptorImageInfo
            {
                Sampler = _groundGlowTexture.VkSampler,
                ImageView = _groundGlowTexture.VkImageView,
                ImageLayout = ImageLayout.ShaderReadOnlyOptimal,
            }
            : dummy;
        infos[1] = _groundHeightTexture is not null
            ? new DescriptorImageInfo
            {
                Sampler = _groundHeightTexture.VkSampler,
                ImageView = _groundHeightTexture.VkImageView,
                ImageLayout = ImageLayout.ShaderReadOnlyOptimal,
            }
            : dummy;
        _setGroundGlowView = _groundGlowTexture is not null ? infos[0].ImageView.Handle : 0;
        _setGroundHeightView = _groundHeightTexture is not null ? infos[1].ImageView.Handle : 0;
    }

    /// <summary>
    /// Writes six vec4s from index 32, only when the textures match the map version and are the
    /// ones bound in the set. For example, blur 8 with texel size 2 gives log2(4) = 2, clamped to
    /// the top mip.
    /// </summary>
    void WriteGroundGlowFrame(Vector4* frame)
    {
        GroundGlowWritten = false;
        CityGlowWritten = false;
        var map = GroundGlow;
        var p = GroundGlowParams;
        if (map is null || !p.On || _groundGlowVersion != map.Version || _groundGlowTexture is null
            || _setGroundGlowView == 0 || _setGroundGlowView != WantedGroundGlowView)
            return;

        float invExtent = 1f / Math.Max(map.Extent, 0.001f);
        frame[GroundGlowFirstVec4] = new Vector4(map.MinX, map.MinY, invExtent, invExtent);
        frame[GroundGlowFirstVec4 + 1] = new Vector4(p.SodiumColor, Math.Max(p.SodiumScale, 0f));
        frame[GroundGlowFirstVec4 + 2] = new Vector4(p.LedColor, Math.Max(p.LedScale, 0f));
        float realDistance = Math.Max(p.RealLampsDistance, 0f);
        frame[GroundGlowFirstVec4 + 3] = new Vector4(p.Eye, realDistance * 0.8f);
        float maxMip = map.MipLevels - 1;
        frame[GroundGlowFirstVec4 + 4] = new Vector4(realDistance, Math.Max(p.HeightFalloff, 1f), map.TexelUnits, maxMip);
        float blurMip = p.CityGlowBlur > 0f
            ? Math.Clamp((float)Math.Log2(p.CityGlowBlur / Math.Max(map.TexelUnits, 0.001f)), 0f, maxMip)
            : 0f;
        bool city = p.CityGlowScale > 0f && p.CityGlowLayer > 0f;
        frame[GroundGlowFirstVec4 + 5] = new Vector4(city ? p.CityGlowScale : 0f, blurMip,
            Math.Max(p.CityGlowLayer, 1f), map.GroundRef);
        GroundGlowWritten = true;
        CityGlowWritten = city;
    }

    void DisposeGroundGlow()
    {
        _groundGlowTexture?.Dispose();
        _groundHeightTexture?.Dispose();
        _groundGlowTexture = null;
        _groundHeightTexture = null;
    }

    public int LightTreeNodes => _treeActive ? _tree.NodeCount : 0;

    public int LightTreeLeaves => _treeActive ? _tree.GroupedLeaves : 0;

    internal FixtureLightTree Tree => _tree;

    internal double LastTreeGridMs { get; private set; }

    internal int LightTreeSuppressed { get; private set; }

    /// <summary>
    /// Two changes less than 500 ms apart mark the set as busy.
    /// </summary>
    void NoteLightSetChanged()
    {
        long now = Environment.TickCount64;
        _setBusy = now - _lastSetChangeMs < BusySetMs;
        _lastSetChangeMs = now;
    }

    bool LightTreeDue()
        => _treeSuppressed && Environment.TickCount64 - _lastSetChangeMs >= BusySetMs;

    int LightTreeSources => _tree.SourceCount;

    int LightTreeTotalRecords => _tree.TotalRecords;

    ReadOnlySpan<FixtureLightInstance> LightTreeRecords => _tree.Records;

    /// <summary>
    /// Without a rebuild, the existing tree is kept only if its leaf count still matches. A rebuild
    /// needs at least two lights, the switch on, and a set that is not busy. A busy set sets
    /// _treeSuppressed so that LightTreeDue forces a later rebuild.
    /// </summary>
    bool PrepareLightTree(ReadOnlySpan<FixtureLightInstance> leaves, int count, bool rebuild)
    {
        if (!rebuild)
            return _treeActive && _tree.LeafCount == count;

        _treeActive = false;
        if (count < 2 || !SceneFrameSwitches.IsOn(SceneFramePass.LightTree))
        {
            _treeSuppressed = false;
            return false;
        }
        if (_setBusy && Environment.TickCount64 - _lastSetChangeMs < BusySetMs)
        {
            _treeSuppressed = true;
            LightTreeSuppressed++;
            return false;
        }
        _treeSuppressed = false;
        _tree.Build(leaves, count);
        _treeActive = _tree.NodeCount > 0;
        return _treeActive;
    }

    /// <summary>
    /// Copies the tree records beyond the leaves, which WriteLightTreeTail places right after them.
    /// </summary>
    void WriteLightTreeTail(FixtureLightInstance* records, int count)
    {
        var tail = _tree.Records.Slice(count);
        tail.CopyTo(new Span<FixtureLightInstance>(records + count, tail.Length));
    }

    /// <summary>
    /// Times the CPU grid build. It logs only when the tree shape changes or 30 seconds have passed
    /// since the last log.
    /// </summary>
    void BuildTreeGrid(ReadOnlySpan<FixtureLightInstance> records, int sources)
    {
        long start = System.Diagnostics.Stopwatch.GetTimestamp();
        _grid.Build(records, sources, _tree.Windows);
        LastTreeGridMs = System.Diagnostics.Stopwatch.GetElapsedTime(start).TotalMilliseconds;

        var shape = (_tree.GroupCount, _tree.NodeCount, _tree.GroupedLeaves);
        long now = Environment.TickCount64;
        if (shape == _treeLogged && now - _treeLoggedAt < 30000)
            return;
        _treeLogged = shape;
        _treeLoggedAt = now;
        Logger.Info("Дерево источников: групп {0}, узлов {1}, листьев {2}, сетка на ЦП за {3:F2} мс, средняя длина списка ячейки {4:F1} → {5:F1} (срезы ε {6})",
            _tree.GroupCount, _tree.NodeCount, _tree.GroupedLeaves, LastTreeGridMs,
            _grid.LastFlatAverageLength, _grid.LastAverageLength,
            string.Join("/", _grid.LastLevelCells));
    }

    /// <summary>
    /// Leaves and out-of-range indices map to themselves. A tree node maps to the representative
    /// the tree returns for it.
    /// </summary>
    int ShadowKeyIndexOf(int index)
    {
        if (!_treeActive || index < _tree.LeafCount || index >= _tree.SourceCount)
            return index;
        return _tree.RepresentativeOf(index - _tree.LeafCount);
    }

    public bool CurrentSlotIsPlain { get; private set; }

    internal long PlainSlotsWritten { get; private set; }

    /// <summary>
    /// A slot is plain only when lights are inactive, the listed frame fields are off, no haze list
    /// is active, no ground glow was written and no window projectors are written.
    /// </summary>
    internal static bool IsPlainSlot(bool lightsActive, FixtureLightInstance* slot, Vector4* frame,
        bool groundGlow, int windowProjectors)
    {
        if (lightsActive) return false;
        if (frame[0].W > 0.5f || frame[4].Z > 0.5f) return false;
        if (frame[4].W != 0f || frame[6].X != 0f) return false;
        if (frame[17].W >= 0.5f && frame[15].W > 0f) return false;
        if (slot[1].PosRange.Y >= 0.5f && slot[1].PosRange.Z > 0f) return false;
        if (groundGlow) return false;
        return windowProjectors == 0;
    }

    void NotePlainSlot(bool lightsActive, FixtureLightInstance* slot, Vector4* frame)
    {
        CurrentSlotIsPlain = IsPlainSlot(lightsActive, slot, frame, GroundGlowWritten, WindowProjectorsWritten);
        if (CurrentSlotIsPlain)
            PlainSlotsWritten++;
    }

    void ClearPlainSlot() => CurrentSlotIsPlain = false;

    /// <summary>
    /// Multiplies with 32-bit wraparound, then an unsigned shift by 23 keeps the top 9 bits, which
    /// gives a bucket from 0 to 511.
    /// </summary>
    internal static int ShadowHashOf(int lightIndex)
        => ((lightIndex * unchecked((int)0x9E3779B1)) >>> 23) & (ShadowHashBuckets - 1);

    static int[] CreateLobeVersions()
    {
        var versions = new int[Slots];
        Array.Fill(versions, -1);
        return versions;
    }

    public bool FixtureShadowMapOn { get; set; }

    internal int ShadowTilesWritten { get; private set; }

    internal int ShadowHashEntries { get; private set; }

    /// <summary>
    /// Falls back to the recorded sun shadow view, the same view RewriteSet binds when the atlas is
    /// empty.
    /// </summary>
    ulong WantedAtlasView
    {
        get
        {
            var atlas = _ctx.FixtureShadowAtlasIfCreated;
            if (atlas is null || !atlas.HasContent)
                return _setShadowView;
            return atlas.AtlasView.Handle;
        }
    }

    static void AddShadowAtlasBindings(DescriptorSetLayoutBinding* bindings)
    {
        bindings[11] = new DescriptorSetLayoutBinding
        {
            Binding = 11,
            DescriptorType = DescriptorType.CombinedImageSampler,
            DescriptorCount = 1,
            StageFlags = ShaderStageFlags.FragmentBit,
        };
        bindings[12] = new DescriptorSetLayoutBinding
        {
            Binding = 12,
            DescriptorType = DescriptorType.StorageBuffer,
            DescriptorCount = 1,
            StageFlags = ShaderStageFlags.FragmentBit,
        };
        bindings[13] = new DescriptorSetLayoutBinding
        {
            Binding = 13,
            DescriptorType = DescriptorType.CombinedImageSampler,
            DescriptorCount = 1,
            StageFlags = ShaderStageFlags.FragmentBit,
        };
    }

    /// <summary>
    /// Reuses the atlas view with a separate nearest-clamp sampler. If the sampler cannot be
    /// created, the atlas info is returned as is.
    /// </summary>
    DescriptorImageInfo AtlasDepthInfo(DescriptorImageInfo atlasInfo)
    {
        try
        {
            if (_atlasDepthSampler.Handle == 0)
                _atlasDepthSampler = _ctx.CreateNearestClampSampler();
            return new DescriptorImageInfo
            {
                Sampler = _atlasDepthSampler,
                ImageView = atlasInfo.ImageView,
                ImageLayout = atlasInfo.ImageLayout,
            };
        }
        catch (Exception ex)
        {
            Logger.Warn("VkFixtureLightBuffer: сэмплер глубины атласа теней не создан ({Msg})", ex.Message);
            return atlasInfo;
        }
    }

    void DestroyAtlasDepthSampler()
    {
        if (_atlasDepthSampler.Handle != 0)
            _ctx.Api.DestroySampler(_ctx.Device, _atlasDepthSampler, null);
        _atlasDepthSampler = default;
    }

    /// <summary>
    /// Clears all 512 hash buckets to -1 each time. Tiles are written only when the atlas is on,
    /// has content and is the view bound in the set, up to 144 tiles. table[0] holds the tile
    /// count, 1/resolution, tile texels and flag bits 1 (lobes), 2 (soft) and 4 (linear).
    /// </summary>
    void WriteShadowTiles(int slot, ReadOnlySpan<FixtureLightInstance> lights)
    {
        if (_shadowTiles is null) return;
        var table = (Vector4*)_shadowTiles.Slot(slot);
        var atlas = _ctx.FixtureShadowAtlasIfCreated;
        bool on = FixtureShadowMapOn && atlas is not null && atlas.HasContent && atlas.Resolution > 0
            && _setAtlasView == atlas.AtlasView.Handle
            && MeshCostProbe.Drop(MeshCostPart.Shadows, true);

        int tiles = 0;
        Vector4* hash = table + ShadowHashBase;
        for (int i = 0; i < ShadowHashBuckets; i++)
            hash[i] = new Vector4(-1f, 0f, 0f, 0f);
        _tileGroups.Clear();
        ShadowHashEntries = 0;
        float invResolution = 0f;
        float tileTexels = 0f;

        if (on)
        {
            int resolution = atlas!.Resolution;
            int grid = atlas.Grid;
            int texels = FixtureShadowMapRules.TileTexels(resolution, grid);
            float tileUv = (float)texels / resolution;
            const int maxTiles = (ShadowHashBase - ShadowTilesBase) / ShadowTileVec4;
            foreach (var placed in atlas.Placed)
            {
                if (tiles >= maxTiles) break;
                var tile = placed.Tile;
                Vector4* dst = table + ShadowTilesBase + tiles * ShadowTileVec4;
                dst[0] = tile.Row0;
                dst[1] = tile.Row1;
                dst[2] = tile.Row2;
                dst[3] = tile.Row3;
                dst[4] = new Vector4(tile.LightPos, tile.TanHalf);
                dst[5] = new Vector4(tile.LightDir, tile.Near);
                // Atlas UV origin of the tile. For example, grid 4, slot 6 and tileUv 0.25 give
                // (0.5, 0.25).
                dst[6] = new Vector4(placed.Slot % grid * tileUv, placed.Slot / grid * tileUv, tileUv, 0f);
                dst[7] = new Vector4(2f * tile.TanHalf / texels, tile.EmitterDepth, tile.Far / (tile.Far - tile.Near), 0f);

                // Consecutive tiles with the same light position and direction extend one run. A
                // later, non-adjacent repeat leaves the first run unchanged.
                var key = (tile.LightPos, tile.LightDir);
                if (!_tileGroups.TryGetValue(key, out var group))
                    _tileGroups[key] = (tiles, 1);
                else if (group.First + group.Count == tiles)
                    _tileGroups[key] = (group.First, group.Count + 1);
                tiles++;
            }
            invResolution = 1f / resolution;
            tileTexels = texels;
            if (tiles > 0)
                FillShadowHash(hash, lights);
        }

        bool lobes = SceneFrameSwitches.IsOn(SceneFramePass.IesLobeBounds);
        if (lobes)
            WriteLobeTable(slot, table + LobeBase);
        bool soft = tiles > 0 && SceneFrameSwitches.IsOn(SceneFramePass.FixtureShadowSoftness);
        bool linear = tiles > 0 && atlas!.LinearPcf;
        table[0] = new Vector4(tiles, invResolution, tileTexels,
            (lobes ? 1 : 0) | (soft ? 2 : 0) | (linear ? 4 : 0));
        ShadowTilesWritten = tiles;
    }

    /// <summary>
    /// Writes 64 × 90 = 5760 floats, which is 1440 vec4s. It skips the write when this slot already
    /// holds the current version.
    /// </summary>
    void WriteLobeTable(int slot, Vector4* lobe)
    {
        int version = IesLobeBounds.Version;
        bool tracked = (uint)slot < (uint)_lobeVersionInSlot.Length;
        if (tracked && _lobeVersionInSlot[slot] == version) return;
        float* rho = (float*)lobe;
        for (int row = 0; row < 64; row++)
        for (int col = 0; col < 90; col++)
            rho[row * 90 + col] = IesLobeBounds.RhoOf(row, col);
        if (tracked)
            _lobeVersionInSlot[slot] = version;
    }

    public float ShadowFadeDistance { get; set; }

    internal float ShadowFadeFor(in VolumetricBeamFrame frame)
        => frame.Enabled && ShadowFadeDistance > 0f && float.IsFinite(ShadowFadeDistance)
            ? ShadowFadeDistance : 0f;

    public int WindowProjectorsWritten { get; private set; }

    /// <summary>
    /// At most four projectors are kept. Texture i is kept only when its projector i % 4 is in use
    /// and the texture is not disposed.
    /// </summary>
    public void SetWindowProjectors(WindowProjector[]? items, VkTexture?[]? textures, int count)
    {
        count = items is null ? 0 : Math.Clamp(count, 0, Math.Min(items.Length, _windowProjectors.Length));
        for (int i = 0; i < _windowProjectors.Length; i++)
            _windowProjectors[i] = i < count ? items![i] : default;
        for (int i = 0; i < _windowProjectorTextures.Length; i++)
        {
            var texture = i % _windowProjectors.Length < count && textures is not null && i < textures.Length
                ? textures[i] : null;
            _windowProjectorTextures[i] = texture is not null && !texture.IsDisposed ? texture : null;
        }
        _windowProjectorCount = count;
    }

    static void AddWindowProjectorBindings(DescriptorSetLayoutBinding* bindings)
    {
        bindings[WindowProjectorBinding] = new DescriptorSetLayoutBinding
        {
            Binding = WindowProjectorBinding,
            DescriptorType = DescriptorType.CombinedImageSampler,
            DescriptorCount = 8,
            StageFlags = ShaderStageFlags.FragmentBit,
        };
        bindings[WindowProjectorFrameBinding] = new DescriptorSetLayoutBinding
        {
            Binding = WindowProjectorFrameBinding,
            DescriptorType = DescriptorType.UniformBuffer,
            DescriptorCount = 1,
            StageFlags = ShaderStageFlags.FragmentBit,
        };
    }

    int WantedWindowTextureId(int i)
    {
        var texture = _windowProjectorTextures[i];
        if (texture is null || texture.IsDisposed) return -1;
        return texture.DebugId;
    }

    /// <summary>
    /// Stale when any of the eight bound texture ids differs from the wanted one. A disposed or
    /// missing texture counts as -1.
    /// </summary>
    bool WindowProjectorSetStale
    {
        get
        {
            for (int i = 0; i < _setWindowTextureIds.Length; i++)
                if (_setWindowTextureIds[i] != WantedWindowTextureId(i))
                    return true;
            return false;
        }
    }

    bool SetHoldsWindowTexture(int textureId)
    {
        if (textureId < 0) return false;
        for (int i = 0; i < _setWindowTextureIds.Length; i++)
            if (_setWindowTextureIds[i] == textureId)
                return true;
        return false;
    }

    /// <summary>
    /// Records each bound texture id, or -1 for the dummy, so that WindowProjectorSetStale and
    /// eviction can compare them.
    /// </summary>
    void FillWindowProjectorInfos(Span<DescriptorImageInfo> infos, DescriptorImageInfo dummy)
    {
        for (int i = 0; i < _windowProjectorTextures.Length; i++)
        {
            var texture = _windowProjectorTextures[i];
            if (texture is not null && !texture.IsDisposed)
            {
                infos[i] = new DescriptorImageInfo
                {
                    Sampler = texture.VkSampler,
                    ImageView = texture.VkImageView,
                    ImageLayout = ImageLayout.ShaderReadOnlyOptimal,
                };
                _setWindowTextureIds[i] = texture.DebugId;
            }
            else
            {
                infos[i] = dummy;
                _setWindowTextureIds[i] = -1;
            }
        }
    }

    /// <summary>
    /// One buffer split into four equal slots. Slot(n) returns Mapped + n × SlotBytes, computed in
    /// 64 bits.
    /// </summary>
    sealed class Ring
    {
        public Buffer Buffer;
        public DeviceMemory Memory;
        public nint Mapped;
        public int SlotBytes;

        public byte* Slot(int slot) => (byte*)(Mapped + (nint)((long)slot * SlotBytes));
    }
}
