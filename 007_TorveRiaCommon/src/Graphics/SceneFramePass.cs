namespace TorveRia.Common.Graphics;

/// <summary>
/// Per-scene-frame cost passes. The scene render pipeline runs far more GPU
/// passes than the legacy renderer (each SSR march is ~2.5x ms the old single
/// trace pass cost), so measurements are kept per pass rather than summed into
/// one misleading total: the two costliest passes overlap each other (the deferred
/// light grid really does run concurrently with the shadow map recording on a
/// second queue), so a sum double counts that real overlap.
/// </summary>
[SmartAssembly.Attributes.DoNotObfuscateType]
[System.Flags]
public enum SceneFramePass : long
{
	/// <summary>
	/// Flags over a long. Members from bit 31 upward must use 1L, because the int expression 1
	/// &lt;&lt; 31 is negative and sign-extends to set all high bits in a long. Bits 7 and 14 are
	/// retired but stay reserved so persisted masks decode the same way; never reuse them. Bit 7
	/// (DepthPrepassRetired) and bit 29 (DepthPrepass) are different flags. The next free flag is
	/// 1L &lt;&lt; 38.
	/// </summary>
	None = 0,
	/// <summary>Sun directional shadow map pass.</summary>
	SunShadowMap = 1 << 0,
	/// <summary>Screen-space ambient occlusion resolve.</summary>
	ScreenAo = 1 << 1,
	/// <summary>GPU per-froxel light reference grid (deferred shading, runs async-compute).</summary>
	GpuLightGrid = 1 << 2,
	/// <summary>Tiny submesh counting-sort cull feeding the deferred Light pass.</summary>
	TinySubmeshCull = 1 << 3,
	/// <summary>Opaque back-to-front sort of translucent meshes and the Draw buffer.</summary>
	OpaqueSort = 1 << 4,
	/// <summary>Per-light direction-cone culling of the deferred light set.</summary>
	LightFrustumCull = 1 << 5,
	/// <summary>Vulkan translucent device-timestamp pass (meshes + glass).</summary>
	TransparentPass = 1 << 6,
	/// <summary>Historical depth-prepass slot. Depth now resolves inside the colour pass
	/// (a third depth-only attachment alongside the two colour outputs), so this bit
	/// never occurs in samples; it is retained so persisted pass masks keep their meaning.</summary>
	DepthPrepassRetired = 1 << 7,
	/// <summary>Predictive per-object motion vectors pass.</summary>
	ObjectMotionVectors = 1 << 8,
	/// <summary>Screen-reflecting glass composite drawn after the TAA upscale.</summary>
	GlassAfterUpscale = 1 << 9,
	/// <summary>Automatic view-distance instance LOD decimation pass.</summary>
	AutoLod = 1 << 10,
	/// <summary>Screen-space reflection half-res Hi-Z + per-pixel ray march pass.</summary>
	ScreenReflections = 1 << 11,
	/// <summary>Slot raycast samples sending a reflection ray's miss back to the
	/// screen-reflection pass as a fetch, keeping far glass own-car-free.</summary>
	SlotRayFallback = 1 << 12,
	/// <summary>Deferred scene-light half-res reflection writer (taps per pixel).</summary>
	DeferredLightHalfRes = 1 << 13,
	/// <summary>Historical per-duplicate half-res reflection slot. This path is no
	/// longer produced by VK; retained so historical pass masks remain decodable.</summary>
	HalfResReflectionsRetired = 1 << 14,
	/// <summary>Shared half-res mesh reflection bank path.</summary>
	HalfResReflections = 1 << 15,
	/// <summary>Screen-reflecting glass drawn into pre-upscale slots so TAA filters it.</summary>
	GlassScreenFirst = 1 << 16,
	/// <summary>Transparent+tiny concatenation in scene-object draw order.</summary>
	SceneObjectOrder = 1 << 17,
	/// <summary>IES visible-texel range classification in the shadow map pass (tap count reduction).</summary>
	IesVisibleRange = 1 << 18,
	/// <summary>IES tight-area light-space culling bounds (view-dependent screen-space footprint test).</summary>
	IesTightBounds = 1 << 19,
	/// <summary>Light-geometry frustum re-test of haze candidates in the deferred light pass.</summary>
	HazeVisibleCull = 1 << 20,
	/// <summary>IES distance-range classification (true sphere extents from the tables).</summary>
	IesSphereRange = 1 << 21,
	/// <summary>Full-resolution light-reference grid above the interactive back-buffers.</summary>
	LightGridFineCells = 1 << 22,
	/// <summary>Projected fixture-lamp shadow map array pass.</summary>
	FixtureShadowMap = 1 << 23,
	/// <summary>Multi-LOD chunk replacement resolve (merged / impostor models).</summary>
	LodChunks = 1 << 24,
	/// <summary>Per-IES angular lobe bounds added to the shadow-pass light footprint cull.</summary>
	IesLobeBounds = 1 << 25,
	/// <summary>Lamp shadow softness-taken frames (straight-ray fast path reduces cost).</summary>
	FixtureShadowSoftness = 1 << 26,
	/// <summary>Hi-Z triangle cull state: per-pass survivor counters and cull-rate derived cost.</summary>
	HiZCull = 1 << 27,
	/// <summary>Light cull budget state: hierarchy gate, prune rate and budget-exhaustion rate.</summary>
	LightBudget = 1 << 28,
	/// <summary>Depth prepass state: pass-on rate and depth cost derived from the frame cost baseline.</summary>
	DepthPrepass = 1 << 29,
	/// <summary>Deferred light path state: froxel list use and cost derived from the frame cost baseline.</summary>
	DeferredLight = 1 << 30,
	/// <summary>Meshlet cluster path state: use rate and cluster prune rate.</summary>
	Meshlets = 1L << 31,
	/// <summary>Light cut state: whether a cut ran this frame, its cost, and pool utilisation.</summary>
	LightTree = 1L << 32,
	/// <summary>Light-cut budget state: boost gate, cut size, and utilisation against the per-cell ceiling.</summary>
	LightCutBudget = 1L << 33,
	/// <summary>Per-fixture baked light state: cells with baked, fixtures released by an event, and rebake cost.</summary>
	BakedFixtureLight = 1L << 34,
	/// <summary>Froxel-resolve volumetric clouds pass.</summary>
	VolumetricClouds = 1L << 35,
	/// <summary>Reflection probe atlas pass state.</summary>
	ReflectionProbes = 1L << 36,
	/// <summary>Screen-space sun shadow pass on glass and mirror surfaces.</summary>
	GlassSunShadow = 1L << 37
}
