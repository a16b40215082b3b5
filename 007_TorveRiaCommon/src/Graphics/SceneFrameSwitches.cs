using System;
using System.Threading;

namespace TorveRia.Common.Graphics;

/// <summary>
/// One checkbox per toggleable per-frame pass. Defaults turn everything on except a few
/// optional passes.
///
/// <see cref="SystemPasses"/> marks the system-owned passes; the rest are optional.
/// The checkbox state can additionally be overridden at runtime and force-disabled through
/// environment variables. Every change of the checkbox state bumps <see cref="Version"/>.
/// </summary>
public static class SceneFrameSwitches
{
    /// <summary>The checkbox defaults: everything on except the default-off optional passes.</summary>
    public const SceneFramePass Defaults = SceneFramePass.SunShadowMap | SceneFramePass.ScreenAo
        | SceneFramePass.GpuLightGrid | SceneFramePass.TinySubmeshCull | SceneFramePass.OpaqueSort
        | SceneFramePass.LightFrustumCull | SceneFramePass.TransparentPass
        | SceneFramePass.ObjectMotionVectors | SceneFramePass.GlassAfterUpscale | SceneFramePass.AutoLod
        | SceneFramePass.ScreenReflections | SceneFramePass.DeferredLightHalfRes
        | SceneFramePass.GlassScreenFirst | SceneFramePass.SceneObjectOrder
        | SceneFramePass.IesVisibleRange | SceneFramePass.IesTightBounds | SceneFramePass.HazeVisibleCull
        | SceneFramePass.IesSphereRange | SceneFramePass.LightGridFineCells | SceneFramePass.FixtureShadowMap
        | SceneFramePass.LodChunks | SceneFramePass.IesLobeBounds | SceneFramePass.FixtureShadowSoftness
        | SceneFramePass.HiZCull | SceneFramePass.LightBudget | SceneFramePass.DepthPrepass
        | SceneFramePass.DeferredLight | SceneFramePass.Meshlets | SceneFramePass.LightTree
        | SceneFramePass.LightCutBudget | SceneFramePass.BakedFixtureLight
        | SceneFramePass.VolumetricClouds | SceneFramePass.ReflectionProbes | SceneFramePass.GlassSunShadow;

    /// <summary>Every pass on.</summary>
    public const SceneFramePass All = SceneFramePass.SunShadowMap | SceneFramePass.ScreenAo
        | SceneFramePass.GpuLightGrid | SceneFramePass.TinySubmeshCull | SceneFramePass.OpaqueSort
        | SceneFramePass.LightFrustumCull | SceneFramePass.TransparentPass
        | SceneFramePass.ObjectMotionVectors | SceneFramePass.GlassAfterUpscale | SceneFramePass.AutoLod
        | SceneFramePass.ScreenReflections | SceneFramePass.SlotRayFallback
        | SceneFramePass.DeferredLightHalfRes | SceneFramePass.HalfResReflections
        | SceneFramePass.GlassScreenFirst | SceneFramePass.SceneObjectOrder
        | SceneFramePass.IesVisibleRange | SceneFramePass.IesTightBounds | SceneFramePass.HazeVisibleCull
        | SceneFramePass.IesSphereRange | SceneFramePass.LightGridFineCells | SceneFramePass.FixtureShadowMap
        | SceneFramePass.LodChunks | SceneFramePass.IesLobeBounds | SceneFramePass.FixtureShadowSoftness
        | SceneFramePass.HiZCull | SceneFramePass.LightBudget | SceneFramePass.DepthPrepass
        | SceneFramePass.DeferredLight | SceneFramePass.Meshlets | SceneFramePass.LightTree
        | SceneFramePass.LightCutBudget | SceneFramePass.BakedFixtureLight
        | SceneFramePass.VolumetricClouds | SceneFramePass.ReflectionProbes | SceneFramePass.GlassSunShadow;

    /// <summary>The system-owned passes, as opposed to the optional ones.</summary>
    public const SceneFramePass SystemPasses = SceneFramePass.SunShadowMap | SceneFramePass.ScreenAo
        | SceneFramePass.GpuLightGrid | SceneFramePass.TinySubmeshCull | SceneFramePass.OpaqueSort
        | SceneFramePass.LightFrustumCull | SceneFramePass.TransparentPass
        | SceneFramePass.ObjectMotionVectors | SceneFramePass.GlassAfterUpscale | SceneFramePass.AutoLod
        | SceneFramePass.DeferredLightHalfRes
        | SceneFramePass.SceneObjectOrder | SceneFramePass.IesVisibleRange | SceneFramePass.IesTightBounds
        | SceneFramePass.HazeVisibleCull | SceneFramePass.IesSphereRange | SceneFramePass.LightGridFineCells
        | SceneFramePass.FixtureShadowMap | SceneFramePass.LodChunks | SceneFramePass.IesLobeBounds
        | SceneFramePass.FixtureShadowSoftness | SceneFramePass.HiZCull | SceneFramePass.LightBudget
        | SceneFramePass.DepthPrepass | SceneFramePass.DeferredLight | SceneFramePass.Meshlets
        | SceneFramePass.LightTree | SceneFramePass.LightCutBudget | SceneFramePass.BakedFixtureLight
        | SceneFramePass.VolumetricClouds | SceneFramePass.ReflectionProbes;

    private static long _forcedOn;
    private static long _forcedOff;

    /// <summary>
    /// Lets a consumer (e.g. a host or a test) force any subset of passes on or off on top of
    /// the checkbox state.
    /// </summary>
    public static void SetOverride(SceneFramePass on, SceneFramePass off)
    {
        // Masking with All drops any bit outside the known passes, so a stray value can never
        // force an undefined pass on or off.
        Volatile.Write(ref _forcedOn, (long)on & (long)All);
        Volatile.Write(ref _forcedOff, (long)off & (long)All);
        // Version moves here but Changed is not raised, so listeners that only subscribe to
        // Changed do not see override changes.
        Version++;
    }

    public static void ClearOverride() => SetOverride(SceneFramePass.None, SceneFramePass.None);

    /// <summary>
    /// The order is fixed: the checkbox state and forced-on passes are combined first, then
    /// forced-off and environment-disabled passes are removed. Off therefore always wins over on,
    /// and the environment wins over everything.
    /// </summary>
    public static SceneFramePass Effective =>
        (SceneFramePass)((Volatile.Read(in _enabled) | Volatile.Read(in _forcedOn)) & ~Volatile.Read(in _forcedOff) & ~(long)DisabledByEnv);

    /// <summary>
    /// Raised after the checkbox state changes, so features can release resources they no
    /// longer need.
    /// </summary>
    public static event System.Action? Changed;

    /// <summary>
    /// Whether the pass is effectively on: checkbox state, overrides and environment forces
    /// combined. Feature dispatch should use this.
    /// </summary>
    public static bool IsOn(SceneFramePass pass) => (Effective & pass) == pass;

    /// <summary>The checkbox state, ignoring overrides and environment forces.</summary>
    public static bool IsChecked(SceneFramePass pass) =>
        (Volatile.Read(in _enabled) & (long)pass) == (long)pass;

    /// <summary>
    /// This reports true if any bit of a multi-bit mask is disabled, whereas IsOn needs every bit
    /// to be on.
    /// </summary>
    public static bool IsForcedOffByEnv(SceneFramePass pass) => (DisabledByEnv & pass) != 0;

    /// <summary>Toggled by a checkbox.</summary>
    public static void Set(SceneFramePass pass, bool on)
    {
        var next = Volatile.Read(in _enabled);
        // Only the bits in pass change. The others are carried over from one read, so two toggles
        // running at the same time can overwrite each other.
        Apply((SceneFramePass)(on ? next | (long)pass : next & ~(long)pass));
    }

    /// <summary>
    /// The default-on passes that are currently off, either unchecked or force-disabled
    /// through the environment.
    /// </summary>
    public static SceneFramePass OffFromDefaults => (SceneFramePass)((long)Defaults & ~(Volatile.Read(in _enabled) & ~(long)DisabledByEnv));

    /// <summary>
    /// The default-on passes that are currently off, by name, comma-separated.
    /// </summary>
    public static string DescribeOffFromDefaults()
    {
        // Passes disabled by the environment count as off even when their checkbox is ticked, so
        // this list can be longer than the unchecked set alone.
        var off = OffFromDefaults;
        if (off == SceneFramePass.None)
            return string.Empty;

        var names = new System.Collections.Generic.List<string>();
        // The power-of-two test keeps only single-bit enum members, so no combined alias is listed
        // and no name is repeated.
        foreach (SceneFramePass bit in System.Enum.GetValues(typeof(SceneFramePass)))
            if (bit != SceneFramePass.None && (((long)bit) & (((long)bit) - 1)) == 0 && (off & bit) == bit)
                names.Add(bit.ToString());
        return string.Join(", ", names);
    }

    /// <summary>
    /// The persisted checkbox deviations from <see cref="Defaults"/>: the low 32 bits here, the
    /// high bits in <see cref="StoredFlips2"/> — see <see cref="CombineFlips"/>.
    /// </summary>
    public static int StoredFlips => (int)((uint)((long)Flips() & (long)All & 0xFFFFFFFFL));
    /// <summary>
    /// The unsigned shift keeps the top bit from spreading when the high word is moved down. A flip
    /// in bit 63 comes back as a negative int, which CombineFlips restores through the uint cast.
    /// </summary>
    public static int StoredFlips2 => (int)((uint)(((long)Flips() & (long)All) >>> 32));

    /// <summary>
    /// XOR against Defaults saves only the deviations. A scene saved at defaults stores 0 and 0,
    /// and a pass added to Defaults later still starts at its default in older scenes.
    /// </summary>
    private static SceneFramePass Flips() => (SceneFramePass)(Volatile.Read(in _enabled) ^ (long)Defaults);

    /// <summary>
    /// Join the two persisted words into one checkbox-deviation mask.
    /// </summary>
    public static SceneFramePass CombineFlips(int flips, int flips2) =>
        (SceneFramePass)((((ulong)(uint)flips2) << 32) | unchecked((uint)flips));

    /// <summary>Restore the checkboxes from the persisted deviations of a loaded scene.</summary>
    public static void LoadFlips(int flips, int flips2 = 0) => Apply(
        (Defaults ^ CombineFlips(flips, flips2)) & All);

    /// <summary>
    /// Return the system-owned passes to their defaults, leaving the optional passes as they are.
    /// </summary>
    public static void ResetSystemPassesToDefaults() => Apply(
        (SceneFramePass)((Volatile.Read(in _enabled) & ~(long)SystemPasses) | (long)(Defaults & SystemPasses)));

    /// <summary>The low persisted word with the system-owned bits cleared.</summary>
    public static int WithoutSystemFlips(int flips) => flips & 0x1D880;

    /// <summary>The high persisted word with the system-owned bits cleared.</summary>
    public static int WithoutSystemFlips2(int flips2) => flips2 & ~0x1F;

    /// <summary>
    /// This is the single write path for the checkbox state. Set, LoadFlips and
    /// ResetSystemPassesToDefaults all go through it, so Version and Changed follow every effective
    /// change.
    /// </summary>
    private static void Apply(SceneFramePass next)
    {
        next &= All;
        // When nothing changed, the method returns before touching Version and Changed, so
        // reloading the same flips or repeating a toggle does not make listeners release
        // resources.
        if ((long)next == Volatile.Read(in _enabled))
            return;

        Volatile.Write(ref _enabled, (long)next);
        Version++;
        // Changed runs synchronously on the caller's thread, after the new state has been written.
        Changed?.Invoke();
    }

    /// <summary>
    /// Passes force-disabled through environment variables set to "1".
    /// </summary>
    private static SceneFramePass ReadEnv()
    {
        // Only the exact string "1" counts, so "true", "yes" or " 1" leave the pass enabled.
        bool Env(string name) => Environment.GetEnvironmentVariable(name) == "1";
        var flags = SceneFramePass.None;
        if (Env("LS_DISABLE_SUN_SHADOW_MAP")) flags |= SceneFramePass.SunShadowMap;
        if (Env("LS_DISABLE_SCREEN_AO")) flags |= SceneFramePass.ScreenAo;
        if (Env("LS_DISABLE_GPU_LIGHT_GRID")) flags |= SceneFramePass.GpuLightGrid;
        if (Env("LS_DISABLE_TINY_SUBMESH_CULL")) flags |= SceneFramePass.TinySubmeshCull;
        if (Env("LS_DISABLE_OPAQUE_SORT")) flags |= SceneFramePass.OpaqueSort;
        if (Env("LS_DISABLE_LIGHT_FRUSTUM_CULL")) flags |= SceneFramePass.LightFrustumCull;
        if (Env("LS_DISABLE_TRANSPARENT_PASS")) flags |= SceneFramePass.TransparentPass;
        if (Env("LS_DISABLE_DEPTH_PREPASS")) flags |= SceneFramePass.DepthPrepass;
        if (Env("LS_DISABLE_OBJECT_MOTION")) flags |= SceneFramePass.ObjectMotionVectors;
        if (Env("LS_DISABLE_GLASS_AFTER_UPSCALE")) flags |= SceneFramePass.GlassAfterUpscale;
        if (Env("LS_DISABLE_AUTO_LOD")) flags |= SceneFramePass.AutoLod;
        if (Env("LS_DISABLE_SCREEN_REFLECTIONS")) flags |= SceneFramePass.ScreenReflections;
        if (Env("LS_DISABLE_SSR_RAY_FALLBACK")) flags |= SceneFramePass.SlotRayFallback;
        if (Env("LS_DISABLE_HALF_RES_SSR")) flags |= SceneFramePass.HalfResReflections;
        if (Env("LS_DISABLE_GLASS_SCREEN_FIRST")) flags |= SceneFramePass.GlassScreenFirst;
        if (Env("LS_DISABLE_SCENE_OBJECT_ORDER")) flags |= SceneFramePass.SceneObjectOrder;
        // This variable is worded differently from the others, but setting it to "1" still
        // force-disables IesVisibleRange like the rest.
        if (Env("LS_IES_RANGE_1LUX")) flags |= SceneFramePass.IesVisibleRange;
        if (Env("LS_DISABLE_IES_TIGHT_BOUNDS")) flags |= SceneFramePass.IesTightBounds;
        if (Env("LS_DISABLE_HAZE_VISIBLE_CULL")) flags |= SceneFramePass.HazeVisibleCull;
        if (Env("LS_DISABLE_IES_SPHERE_RANGE")) flags |= SceneFramePass.IesSphereRange;
        if (Env("LS_DISABLE_LIGHT_GRID_FINE_CELLS")) flags |= SceneFramePass.LightGridFineCells;
        if (Env("LS_DISABLE_FIXTURE_SHADOW_MAP")) flags |= SceneFramePass.FixtureShadowMap;
        if (Env("LS_DISABLE_LOD_CHUNKS")) flags |= SceneFramePass.LodChunks;
        if (Env("LS_DISABLE_IES_LOBE_BOUNDS")) flags |= SceneFramePass.IesLobeBounds;
        if (Env("LS_DISABLE_FIXTURE_SHADOW_SOFTNESS")) flags |= SceneFramePass.FixtureShadowSoftness;
        if (Env("LS_DISABLE_HIZ_CULL")) flags |= SceneFramePass.HiZCull;
        if (Env("LS_DISABLE_LIGHT_BUDGET")) flags |= SceneFramePass.LightBudget;
        if (Env("LS_DISABLE_DEFERRED_LIGHT")) flags |= SceneFramePass.DeferredLight;
        if (Env("LS_DISABLE_DEFERRED_LIGHT_HALF_RES")) flags |= SceneFramePass.DeferredLightHalfRes;
        if (Env("LS_DISABLE_MESHLETS")) flags |= SceneFramePass.Meshlets;
        if (Env("LS_DISABLE_LIGHT_TREE")) flags |= SceneFramePass.LightTree;
        if (Env("LS_DISABLE_LIGHT_CUT_BUDGET")) flags |= SceneFramePass.LightCutBudget;
        if (Env("LS_DISABLE_BAKED_FIXTURE_LIGHT")) flags |= SceneFramePass.BakedFixtureLight;
        if (Env("LS_DISABLE_VOLUMETRIC_CLOUDS")) flags |= SceneFramePass.VolumetricClouds;
        if (Env("LS_DISABLE_REFLECTION_PROBES")) flags |= SceneFramePass.ReflectionProbes;
        if (Env("LS_DISABLE_GLASS_SUN_SHADOW")) flags |= SceneFramePass.GlassSunShadow;
        return flags;
    }
    /// <summary>
    /// The environment is read once, when the type is initialised. Changing a variable after that
    /// has no effect until restart.
    /// </summary>
    private static readonly SceneFramePass DisabledByEnv = ReadEnv();
    private static long _enabled = (long)Defaults;
    /// <summary>
    /// The ++ on this property is not atomic. Bumps made from several threads at once can be lost,
    /// so treat Version as a change hint rather than a count.
    /// </summary>
    public static int Version { get; private set; }
}
