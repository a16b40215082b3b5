using TorveRia.Common.Enums.Graphics;
using TorveRia.Common.Graphics;
using OpenTK.Mathematics;
using System.Drawing;

namespace TorveRia.Common.Interfaces.Graphics;

/// <summary>
/// Backend-neutral render contract. Core GL-style state, binds, draws and uniforms must be
/// implemented. Optional scene features default to no-ops, false, zero or null, so a caller must
/// treat false as "not done here" rather than as an error.
/// </summary>
public interface IRenderStateManager
{
    // -------- State & Clears --------
    void EnableBlend();
    void EnableAlphaBlend();
    void DisableBlend();

    void SetBlendFunc(BlendFactor src, BlendFactor dst);
    void SetBlendEquation(BlendEquation eq);

    void SetBlendColor(float r, float g, float b, float a);
    void SetBlendFuncSeparate(
        BlendFactor srcColor, BlendFactor dstColor,
        BlendFactor srcAlpha, BlendFactor dstAlpha);
    void SetBlendEquationSeparate(int modeRgb, int modeAlpha);

    void SetBlendFuncSeparateRaw(int srcRgb, int dstRgb, int srcAlpha, int dstAlpha);

    /// <summary>
    /// Current blend factors. Read by Hybrid scratch helpers around the
    /// PreserveDestAlpha revealage compose so the caller's blend setup
    /// survives the save/force/restore dance.
    /// </summary>
    int GetBlendSrcRgb();
    int GetBlendDstRgb();
    int GetBlendSrcAlpha();
    int GetBlendDstAlpha();

    int GetBlendEquationRgb();
    int GetBlendEquationAlpha();
    void SetColorMask(bool r, bool g, bool b, bool a);
    void DisableSampleAlphaToCoverage();
    void EnableDepthTest();
    void DisableDepthTest();
    void SetDepthMask(bool writeEnabled);
    void EnableCullFace();
    void DisableCullFace();

    void EnableScissorTest();
    void DisableScissorTest();

    void EnableMultisample();
    void DisableMultisample();

    void SetWireframe(bool enable);

    bool IsBlendEnabled();
    bool IsDepthTestEnabled();
    bool IsCullFaceEnabled();
    bool IsScissorTestEnabled();

    int[] GetCurrentViewport();
    void SetViewport(Size size);
    void SetViewport(int x, int y, int width, int height);

    void ClearColorDepth(float r, float g, float b, float a);
    void ClearColorOnly(float r, float g, float b, float a);
    void SetClearColor(float r, float g, float b, float a);
    void Clear(bool color, bool depth);

    // -------- Binds --------
    void BindTexture(int unit, int textureId);
    void UnbindTexture(int unit);

    void BindVertexArray(int vao);
    void UnbindVertexArray();

    void DeleteVertexArray(int vao);

    void BindArrayBuffer(int buffer);
    void UnbindArrayBuffer();

    void BindElementBuffer(int buffer);
    void UnbindElementBuffer();

    void BindBufferBaseShaderStorage(int bindingPoint, int buffer);
    void BindBufferBaseUniform(int bindingPoint, int buffer);

    void BindFramebuffer(int fbo);
    void UnbindFramebuffer();

    void BindDrawFramebuffer(int fbo);
    void BindReadFramebuffer(int fbo);

    int GetCurrentDrawFramebuffer();
    int GetCurrentReadFramebuffer();

    void SetDrawBuffer(int colorAttachmentIndex);
    void SetDrawBuffers(params int[] colorAttachmentIndices);
    void SetReadBuffer(int colorAttachmentIndex);
    void BlitFramebuffer(
        int srcX0, int srcY0, int srcX1, int srcY1,
        int dstX0, int dstY0, int dstX1, int dstY1,
        bool colorBit, bool depthBit, bool linear);

    void DispatchCompute(int groupsX, int groupsY, int groupsZ);
    void MemoryBarrierShaderStorage();
    void MemoryBarrierFramebuffer();

    void BindProgramPipeline(int pipeline);
    void UnbindProgramPipeline();

    // -------- Draws --------
    void DrawArrays(PrimitiveTopology topology, int first, int count);
    void DrawElements(PrimitiveTopology topology, int count);

    // -------- Shader programs / uniforms --------
    void Uniform1i(int location, int value);
    void Uniform1f(int location, float value);
    void Uniform2f(int location, float x, float y);
    void Uniform3f(int location, float x, float y, float z);
    void Uniform4f(int location, float x, float y, float z, float w);
    void UniformMatrix4(int location, bool transpose, ref Matrix4 matrix);
    void UniformMatrix3(int location, bool transpose, ref Matrix3 matrix);

    void ProgramUniform1i(int program, int location, int value);
    void ProgramUniform1f(int program, int location, float value);

    int GenFramebuffer();
    void DeleteFramebuffer(int fbo);
    void FramebufferTexture2D(int texture, int colorAttachmentIndex = 0);

    int GetCurrentFramebuffer();

    int GenVertexArray();
    void GenVertexArrays(int count, out int vao);
    bool IsVertexArray(int vao);

    void GenBuffers(int count, out int buffer);
    void DeleteBuffer(int buffer);

    void BufferDataArray(int sizeBytes, nint data, BufferUsage usage);
    void BufferDataArrayFloat(float[] data, BufferUsage usage);

    void EnableVertexAttribArray(int index);
    void VertexAttribPointer(int index, int components, VertexAttribType type, bool normalized, int stride, int offset);

    void BindUniformBuffer(int buffer);
    void UnbindUniformBuffer();
    void BufferDataUniform(int sizeBytes, nint data, BufferUsage usage);
    void BufferSubDataUniform(nint offset, int sizeBytes, nint data);

    void BindShaderStorageBuffer(int buffer);
    void UnbindShaderStorageBuffer();
    void BufferDataShaderStorage(int sizeBytes, nint data, BufferUsage usage);
    void BufferSubDataShaderStorage(nint offset, int sizeBytes, nint data);

    // -------- Low-level GL wrappers used by DX* helpers --------
    void ActiveTexture(int unit);
    void BindTexture2D(int texture);
    void ClearColor(float r, float g, float b, float a);

    void DrawFullScreenQuad(int textureId, Matrix4 mvp);
    void DrawFullScreenQuad(int textureId, Matrix4 mvp, Vector2[] uv);
    /// <summary>
    /// Casts the texture's native handle to int so every ITexture overload ends up on the int-id
    /// overload. This only works where the handle fits an int texture name.
    /// </summary>
    void DrawFullScreenQuad(ITexture texture, Matrix4 mvp, Vector2[] uv)
        => DrawFullScreenQuad((int)texture.NativeHandle, mvp, uv);
    void MultiplyTexture(int srcTexture, int dstTexture, int fbo, Size size, float multiply);
    void DrawTexturedQuadWithTransform(int textureId, Matrix4d modelTransform, Matrix4 viewProjection, float opacity = 1f);

    void DrawColorQuad(Matrix4 mvp, Vector2 size, Color color);
    void DrawGradientQuad(Matrix4 mvp, Vector2 size, Color colorLeft, Color colorRight);

    void RenderFilledMesh(Matrix4 mvp, IMesh mesh, Color color, float lineWidth = 1f);
    void RenderAaTriangles(Matrix4 mvp, float[] vertices, int vertexCount, Color color, bool clearBloomMask = false);
    void RenderTexturedQuad(Vector4[] vertices, Vector4[] uvs, int textureId, Matrix4 mvp, float opacity = 1f, bool preserveDestAlpha = false);
    void DrawQuadPosUv(float[] vertexData);
    void UpdateAndDrawQuad(Vector4[] vertices, Vector4[] uvs);
    void BlendMappingChannels(int textureRgbId, int textureWId, Vector4 channelEnabled, Vector4 channelIntensity, Vector3 whiteColor, Vector3 white1Color, Vector3 white2Color);

    // -------- Light mesh tuning --------
    float LightMeshBrightnessThreshold { get; set; }
    float MinLightPixelScreenSize { get; set; }
    float MinLightPixelBrightness { get; set; }
    float DistantFixtureFadeGrow { get; set; }
    float DistantPixelGrowthExponent { get; set; }

    // -------- Fixture lighting (per-fixture screen-space light) --------
    // Backend-agnostic: a render state that implements these does real
    // work. Everything else inherits the no-op defaults: calling them does
    // nothing and FixtureLightBakeSupported stays false.
    void SetFixtureLights(int lightTextureId, FixtureLightInstance[] lights, int count, float intensity, float legacyMix, bool enabled) {}

    // CPU-side volumetric beams (each fixture's measured beam, baked and
    // raymarched in the viewport) — multi-view.
    void SetVolumetricBeams(VolumetricBeam[] beams) {}

    // Per-frame scalars (near plane / viewport size) for the volumetric
    // beam raymarch. Multi-view.
    void SetVolumetricBeamFrame(in VolumetricBeamFrame frame) {}

    // How far beam rays bother testing against their fixture's shadow casters.
    void SetFixtureShadowDistance(float distanceUnits) {}

    // Per-render-state native bake data (screen-space fixture light).
    void SetBakedFixtureLight(BakedFixtureLightData data) {}

    // City ground glow (distant pole lights + stars): additive ground raster.
    // Multi-view — the map and giant-star draw are per-view GL work; the
    // field is pure and cache-shared.
    void SetGroundGlow(GroundGlowMap map, in GroundGlowFrame frame) {}

    // Parkour window projectors: this frame's pool slice, applied per draw.
    // Multi-view — each viewport has its own contexts, so per-screen
    // projector adjustments don't bleed across displays.
    void SetWindowProjectors(WindowProjector[] items, int count) {}

    /// <summary>At least one city ground-glow pass is queued this frame.</summary>
    bool CityGlowInFrame { get => false; }

    /// <summary>Baked fixture lights drawn this frame.</summary>
    int BakedFixtureLightsInFrame { get => 0; }

    /// <summary>False means RunFixtureLightBakeChunk is unavailable on this backend.</summary>
    bool FixtureLightBakeSupported => false;

    /// <summary>One fixture-light bake step. Returns
    /// <see cref="FixtureLightBakeStep.Failed"/> on a backend that can't bake.</summary>
    FixtureLightBakeStep RunFixtureLightBakeChunk(FixtureLightBakeJob job, int lightTextureId, float falloffReferenceUnits) => FixtureLightBakeStep.Failed;

    /// <summary>
    /// One reflection-probe candidate resolve step (the job-based
    /// counterpart of <see cref="RunFixtureLightBakeChunk(FixtureLightBakeJob, int, float)"/>).
    /// Returns <see cref="FixtureLightBakeStep.Failed"/> on a backend that can't bake.
    /// </summary>
    FixtureLightBakeStep RunReflectionProbeBakeChunk(ReflectionProbeBakeJob job, int lightTextureId, float falloffReferenceUnits) => FixtureLightBakeStep.Failed;

    /// <summary>
    /// Bind (or clear, when null) the cache-owned irradiance + reflection
    /// probe atlases for the direct-light pass — a separate concept from the
    /// screen-space reflections (SSR) path. Multi-view.
    /// </summary>
    void SetBakedReflectionProbes(BakedReflectionProbes probes) {}

    /// <summary>Number of reflection probes bound as the direct-light source.</summary>
    int BakedReflectionProbeCount { get => 0; }

    /// <summary>
    /// Scene environment state — sun light and fog — applied to subsequent
    /// draws and cache finalizes. Pure view state: drives what gets blended
    /// into the canvas / how meshes shade, never anything in the cached
    /// buffers. Multi-view.
    /// </summary>
    void SetSceneLight(in SceneLightSettings light) {}
    void SetFog(in SceneFogSettings fog) {}

    /// <summary>
    /// The outdoor-sky fog wash (finalized lit scene only): fills where the
    /// scene buffer still holds background behind a depth-masked wash toward
    /// the horizon color and the base tone's blue-toned distant sky is
    /// replaced by its own gradient (sun glow + zenith-to-horizon blue).
    /// Fully distance/sky weighted — nothing happens with zero distance, so
    /// the caller gates off the indoor configuration; a render state whose
    /// finalize did not light the scene skips it. The three directions are
    /// the device-ray center (screen middle), its per-NDC-x tangent and its
    /// per-NDC-y tangent (already Y-flipped for the renderer convention) —
    /// per-pixel device rays give straight world-ray lines under the
    /// perspective divide and bullet-proof barrel correction, so there is no
    /// angular roll/aspect math left for a backend to get wrong.
    /// </summary>
    void RenderSkyFog(Vector3 dirCenter, Vector3 dirPerNdcX, Vector3 dirPerNdcY) {}

    /// <summary>
    /// Volumetric clouds: a view-ray march through a violet cumulus slab
    /// between the camera's own sea-level plane and an outside observer's
    /// 2000 m altitude — low cloud decks with gaps where the scene behind
    /// shows. Finalized lit scene only; a render state whose finalize did
    /// not light the scene skips it. A render state without a volumetric
    /// pipeline (the recording one, base no-op) inherits this no-op.
    /// </summary>
    /// <param name="clouds">Per-scene settings: slab heights, thickness (zero = off).</param>
    /// <param name="dirCenter">Device ray through the visible screen middle.</param>
    /// <param name="dirPerNdcX">World direction change per +1 NDC x (tangent for Resolume-style sinusoidal remaps — exact per ray).</param>
    /// <param name="dirPerNdcY">World direction change per +1 NDC y (already Y-flipped like <see cref="RenderSkyFog"/>).</param>
    /// <param name="eyeMeters">Camera position in meters (camera-relative on the way in, so the march prefix stays small under the viewpoint translation).</param>
    /// <param name="depthA">The finalize buffer's active depth texture: fog stops at geometry so clouds never paint over objects, and the cloud slab fades out where the sampled scene geometry crosses it.</param>
    /// <param name="depthB">The finalize buffer's ping-pong TAA history depth, a weaker contact/fade fallback when the active buffer is empty.</param>
    /// <param name="unitsPerMeter">Meters-to-scene-units scale for the fog clamp + per-ray seam sampling (when configured; includes the BUM->scene unit conversion).</param>
    /// <param name="noiseFrame">Frame count; drives the cloud noise field's sub-cell drift.</param>
    void RenderVolumetricClouds(in SceneCloudSettings clouds, Vector3 dirCenter, Vector3 dirPerNdcX, Vector3 dirPerNdcY, Vector3d eyeMeters, float depthA, float depthB, float unitsPerMeter, float noiseFrame) {}

    /// <summary>
    /// Make the given render targets' current color contents safe to sample
    /// from a later wired shader — the mesh-lighting GBuffer related path reads
    /// HDR / empty-bloom / position / material. Each backend ends its own
    /// batch state first. Call BEFORE opening the consuming pass so every
    /// target is sealed and accounted under one decision. Returns false where
    /// a target could not be locked; the default does nothing and returns false.
    /// </summary>
    bool PrepareRenderTargetsForSampling(params IRenderTarget[] targets) => false;

    bool RenderCachedSceneLight(IRenderTarget baseHdr, IRenderTarget positionHigh, IRenderTarget positionLow, IRenderTarget material, Matrix4 viewProjection, Vector3 eye, float sceneUnitsPerStored, bool addFixtureLight, bool ortho) => false;
    bool CopyRenderTargetColor(IRenderTarget source, IRenderTarget destination) => false;
    bool ComposeVisualizerLayer(IRenderTarget aPost, IRenderTarget aPre, IRenderTarget bPost, ITexture background, bool backgroundIsBgra, ITexture mask, IRenderTarget destination) => false;

    void RenderSkyStars(nint starData, int starCount, int dataVersion, int drawCount, Matrix4 viewProj, float gain, float sizeMul, Vector4 moon) {}

    void SetFixtureLightFalloff(float referenceUnits) {}
    void SetLightingFrameParams(int qualityLevel, bool realistic) {}
    void SetLightingDebugView(int mode) {}

    // -------- Shadows, AO and post --------
    void SetSunShadows(bool wanted) {}
    bool SetSunShadowMap(bool wanted, in SunShadowMapView view, ReadOnlySpan<RayTracedInstance> casters, long castersVersion = 0) => false;
    (int, int) SunShadowMapStats => (0, 0);
    int SetFixtureShadowMap(bool wanted, int atlasResolution, ReadOnlySpan<FixtureShadowTile> tiles, ReadOnlySpan<RayTracedInstance> casters) => 0;
    (int, int, int) FixtureShadowMapStats => (0, 0, 0);
    void SetScreenSpaceAo(in ScreenAoView view) {}
    void ForgetCaptureScreenSnapshot() {}
    bool ScreenSpaceAoInFrame => false;
    int HazeLightsInFrame => 0;
    (int ActiveSpots, int MaxDepth) LightTreeInFrame => (0, 0);
    void RequestScreenColorFromCurrentTarget() {}
    void SetSunShadowSoftness(float radians) {}
    void SetColorGrading(ColorGradingSettings grading) {}
    void SetAmbientOcclusion(bool wanted, float radiusUnits, float strength, float pixelScale = 0f) {}
    void SetBounceLight(bool wanted, float strength, float rangeUnits) {}
    void SetFixtureShadows(bool wanted) {}
    void SetToneMapping(int mode, float exposure) {}
    /// <summary>
    /// The default drops hdrTarget and forwards mode and exposure. Only a backend that overrides
    /// this three-argument form sees the HDR flag.
    /// </summary>
    void SetToneMapping(int mode, float exposure, bool hdrTarget) => SetToneMapping(mode, exposure);
    bool SupportsHdrSceneTarget => false;
    void SetSceneReflection(in SceneReflectionSettings settings) {}

    // -------- Ray tracing --------
    bool RayTracedReflectionsAvailable => false;
    bool FixtureRayTracingFeedSuspended { get => false; set { } }
    bool RayTracingBlockedByCrashGuard => false;
    void RetryRayTracingAfterCrashGuard() {}
    void SetRayTracedScene(ReadOnlySpan<RayTracedInstance> instances) {}

    // -------- Native meshes --------
    void RenderNativeMesh(nint vertices, int vertexCount, nint indices, int indexCount, ref Matrix4 mvp, ref Matrix4 model, Vector3 lightPos, Vector3 kd, Vector3 lightMultiply, bool illumination, bool emitBloom = false, bool doubleSided = false, long contentStamp = 0, float illumStrength = 1f, float opacity = 1f, MeshGlassParams glass = default, MeshIndexRange range = default) {}
    bool RenderNativeMeshDepthOnly(nint vertices, int vertexCount, nint indices, int indexCount, ref Matrix4 mvp, ref Matrix4 model, long contentStamp, MeshIndexRange range = default, float packedSpecular = 0f) => false;
    bool BeginSceneGBufferPrepass() => false;
    void EndSceneGBufferPrepass() {}
    /// <summary>
    /// The default still runs the parameterless end so a begun prepass is always closed. It then
    /// returns false, so light position and multiplier are ignored unless overridden.
    /// </summary>
    bool EndSceneGBufferPrepass(Vector3 lightPos, Vector3 lightMultiply)
    {
        EndSceneGBufferPrepass();
        return false;
    }
    void PrewarmNativeMeshes(ReadOnlySpan<NativeMeshUpload> meshes) {}
    void ReleaseNativeMeshes(ReadOnlySpan<long> contentStamps) {}
    void ReleaseSceneGeometry(string reason) {}
    void RenderNativeTexturedMesh(nint vertices, int vertexCount, nint indices, int indexCount, ref Matrix4 mvp, ref Matrix4 model, Vector3 lightPos, Vector3 kd, Vector3 lightMultiply, bool illumination, int textureId, bool emitBloom = false, float opacity = 1f, bool doubleSided = false, long contentStamp = 0, float uvOffsetX = 0f, float uvOffsetY = 0f, float illumStrength = 1f, float uvTileX = 1f, float uvTileY = 1f, MeshGlassParams glass = default, MeshIndexRange range = default) {}

    float PixelStripMergeFactor { get => 0f; set { } }
    bool PixelsIgnoreFocalLength { get => false; set { } }
    bool PixelPointsTransparent { get => false; set { } }

    // -------- GPU timing --------
    void MarkViewportGpu(string label) {}
    /// <summary>
    /// Both outputs are zeroed before returning false, so a caller that ignores the result reads 0
    /// ms rather than stale values.
    /// </summary>
    bool TryGetViewportGpuTimes(string key, string pass, out double frameMs, out double passMs)
    {
        frameMs = 0;
        passMs = 0;
        return false;
    }
    /// <summary>
    /// Zeroes the frame count and total so a backend with no timing reports nothing rather than
    /// garbage.
    /// </summary>
    bool TryGetSceneGpuTotals(out long frames, out double totalMs)
    {
        frames = 0;
        totalMs = 0;
        return false;
    }

    // -------- Light meshes and beams --------
    Vector3 FixtureBaseColor { get => default; set { } }
    void RenderNativeLightMesh(int textureId, nint vertices, int vertexCount, nint indices, int indexCount, ref Matrix4 mvp, Vector3 addColor = default, bool flatColor = false) {}
    void RenderNativeLightMeshInstanced(int textureId, nint instances, int instanceCount, long contentHash, ref Matrix4 mvp, Vector3 addColor = default, int slot = 0, bool flatColor = false, int pointCount = 0) {}
    void RenderNativeLightMeshCached(ref Matrix4 mvp, Vector3 addColor = default) {}
    void RenderNativeBeam(nint vertices, int vertexCount, nint indices, int indexCount, ref Matrix4 mvp, int textureId = 0, Vector2 beamUV = default, Vector3 addColor = default, bool flatMask = false, float placeholderAlpha = 0f, float fogGain = 1f, Vector3 tintMinusOne = default) {}
    void BeginBeamFrame() {}
    void BeginBeamBatch(int textureId = 0) {}
    void EndBeamBatch() {}
    void RenderNativeBeamInstanced(nint instances, int instanceCount, int textureId, bool flatMask = false) {}
    void RenderParticleBillboards(nint instances, int instanceCount, Matrix4 viewProj, float pixelHalfSize, float armThin, Vector4 color) {}
    void RenderNativeMeshInstanced(nint vertices, int vertexCount, nint indices, int indexCount, nint instances, int instanceCount, Vector3 lightPos, Vector3 kd, Vector3 lightMultiply, bool illumination, bool emitBloom = false, bool flatMask = false, bool trackMotion = true, bool objectGlow = false) {}
    void BeginLightMeshFrame() {}
    void BeginSceneMeshFrame() {}
    int CullArenaOnGpu(long arenaStamp, ReadOnlySpan<GpuCullEntry> entries, in Matrix4 modelToClip, float viewportWidth, float viewportHeight, float tinyPixels) => 0;
    void BeginSceneMeshBatch() {}
    void EndSceneMeshBatch() {}

    // -------- Bloom --------
    void SetBloomSettings(in BloomSettings settings) {}
    bool FlushSceneBloom() => false;
    void ApplyOffscreenBloom(IRenderTarget target, Size viewportSize, in BloomSettings settings) {}

    // -------- Read-back and compute --------
    byte[]? DownloadTextureData(int textureId) => null;
    (byte[]? rgbPixels, byte[]? wPixels) DownloadTextureDataPair(int texIdRgb, int texIdW)
        => (DownloadTextureData(texIdRgb), DownloadTextureData(texIdW));
    bool ComputeColorBuffer(int texIdRgb, int texIdW, Vector4[] uvData, int pointCount, Vector4[] colorBuffer, Vector4[] whiteBuffer) => false;
    void SetProjectionCombinePlan(int[] groups, int[] indices, int groupCount) {}
    bool IsProjectionCombineOnGpu => false;
    void ReadPendingComputeResults() {}
    /// <summary>
    /// Both buffers come back null with false, so callers must check the result before using either
    /// one.
    /// </summary>
    bool TryGetComputeColorBuffers(out IStorageBuffer<Vector4>? colors, out IStorageBuffer<Vector4>? www)
    {
        colors = null;
        www = null;
        return false;
    }

    // -------- Offscreen capture --------
    bool BeginOffscreenSceneCapture(IRenderTarget target, Size viewportSize) => false;
    /// <summary>
    /// The default ignores waitForHeavyPipelines and forwards to the two-argument form. That form
    /// returns false by default, so no capture starts.
    /// </summary>
    bool BeginOffscreenSceneCapture(IRenderTarget target, Size viewportSize, bool waitForHeavyPipelines)
        => BeginOffscreenSceneCapture(target, viewportSize);
    void EndOffscreenSceneCapture() {}
    bool BeginInlineOffscreenCapture(IRenderTarget target, Size viewportSize, bool clearToTransparentBlack = false) => false;
    bool BeginInlineOffscreenCaptureContinue(IRenderTarget target, Size viewportSize) => false;
    void EndInlineOffscreenCapture() {}
    /// <summary>
    /// The default ends the inline capture first, so begin/end stay paired. It then returns false,
    /// meaning no temporal depth was kept.
    /// </summary>
    bool EndInlineOffscreenCaptureWithTemporalDepth()
    {
        EndInlineOffscreenCapture();
        return false;
    }
    bool ReleaseIdleTemporalDepthSnapshot(double idleSeconds) => false;
    /// <summary>
    /// Unlike most defaults here this returns true with 0 MB. A backend without hidden targets
    /// counts as having released everything.
    /// </summary>
    bool ReleaseHiddenSceneViewTargets(out double releasedMb)
    {
        releasedMb = 0;
        return true;
    }

    // -------- Scene presentation --------
    void DrawQualityUpscaleQuad(int textureId, Size size, Matrix4 mvp) {}
    bool DrawSceneFxaa(int textureId, Size srcSize, float subpix = 0.75f) => false;
    bool DrawSceneFrame(int textureId, Size srcSize) => false;
    bool SceneFsr3Available => false;
    /// <summary>
    /// This text is only meaningful while SceneFsr3Available is false. A backend that enables FSR3
    /// should override both.
    /// </summary>
    string SceneFsr3UnavailableReason => "not supported by this backend";
    bool DispatchSceneFsr3(IRenderTarget sceneTarget, in SceneFsr3Request request) => false;
    void ArmSceneObjectMotion(IRenderTarget sceneTarget) {}
    int SceneObjectMotionDrawn => 0;
    bool DrawSceneFsr3Compose(int sceneTextureId, Size dstSize) => false;
    void ReleaseSceneFsr3() {}
    /// <summary>
    /// The default returns false, so the caller has to draw the frame another way. A true result
    /// means the resolved frame has already been drawn.
    /// </summary>
    bool DrawSceneTemporalResolve(int currentTextureId, int historyTextureId, Size size, float blend, float[]? reprojection = null, bool noisy = false, bool crispFixtures = false, float[]? changedRegion = null) => false;
    bool DrawSceneHdrComposite(int textureId, Size srcSize, bool antialias, int toneMode, float exposure, float emissiveGain, float highlightThreshold = 0f) => false;
    bool AccumulateOffscreenFrame(IRenderTarget source, IRenderTarget destination, Size size, float weight, int mode, bool clearFirst) => false;
    bool ApplySceneDepthOfField(int sourceTextureId, IRenderTarget depthSource, SceneDofTargets targets, in SceneDofPass pass, bool dedicated = false) => false;
    bool ApplyOffscreenHdrComposite(IRenderTarget source, IRenderTarget destination, Size size, int toneMode, float exposure, float emissiveGain, float highlightThreshold = 0f, bool antialias = false) => false;

    // -------- Luminance and Hi-Z --------
    void RequestSceneLuminanceMeasure(int key) {}
    bool TryReadSceneLuminance(int key, ushort[] destination) => false;
    /// <summary>
    /// Luminance meters are keyed by int. Request, read and release should use the same key so a
    /// meter is not orphaned.
    /// </summary>
    void ReleaseSceneLuminanceMeter(int key) {}
    void RequestSceneHiZ(in Matrix4d viewProjection, in Vector3d eye) {}
    bool TryReadSceneHiZ(SceneHiZGrid destination) => false;
    bool MeasureOffscreenLuminance(IRenderTarget source, Size size, ushort[] destination) => false;

    void DrawSelectionOutline(int maskTextureId, Size maskSize, Vector4 color, float thicknessPx, Vector4 mainColor = default, float mainMaskId = 2f) {}
    long SceneMeshDrawsWithoutPipeline => 0;
    long SceneMeshDrawsWhileWarming => 0;
    void RenderFixtureQuads(Matrix4 mvp, Vector2 textureSize, float pointHalfSize, Vector4 color, Vector4 activeColor, Vector4[] points) {}
    bool TryDrawDualQuadOffscreen(int srcRgbTextureId, int srcWTextureId, int targetRgbTextureId, int targetWTextureId, Matrix4 mvp, Vector2 uvScale, Vector2 uvOffset) => false;
    void DrawBorderToTarget(IRenderTarget target, Matrix4 mvp, Color color, float lineWidth = 1f) {}

    /// <summary>
    /// Always false here; kept on the interface so the rendering sites that
    /// still pass it along compile.
    /// </summary>
    bool IsNdcYDown { get => false; }

    /// <summary>
    /// True on a render state that rebuilt its `source=="scene"` passes as
    /// native backend work and retired them from the SceneGBuffer prepass
    /// queue + not-lit overlays (the retired-pass gate in SceneView). On GL
    /// this re-runs wired fragment passes in the prepass bands through
    /// RenderSceneGBufferPasses, on a render state that can neither open a
    /// nested wired/mask pass nor leave it on. Gates the native-scene routing
    /// so native and legacy selections never mix within one frame.
    /// </summary>
    bool SupportsNativeSceneRender { get => false; }

    /// <summary>
    /// Run one compute particle-group pass natively (RcwsDraw.DrawParticlesEq):
    /// adopt uboData (size floats) as this frame's particle-block slot — uploaded
    /// once per frame and reused per group while the block is byte-identical
    /// (Vulkan one glBufferData per pass cost a frame fence and cleared named
    /// bindings). Bindings: 0 block UBO,
    /// 1 screen-static, 2 positions (read/write), 3 eq (read), 4 prev positions
    /// (read), draw index buffer = per-instance corner/duplicate streams.
    /// </summary>
    void DrawParticlesEq(IShaderProgram shader, IRenderTarget renderTarget, nint uboData, int uboSize, IStorageBuffer<Vector4> posBuf, IStorageBuffer<Vector4> eqBuf, IStorageBuffer<Vector4> posPrevBuf, IIndexBuffer indexBuf, int indexCount) {}

    /// <summary>
    /// Volumetric point splat (RcwsDraw.DrawVolumetricPoints): 6 vertices (two
    /// tris) per particle, one particle per instance; corner from gl_VertexID,
    /// UBO at binding 0, uv/color storage at 1/2.
    /// </summary>
    void DrawVolumetricPoints(IShaderProgram shader, IRenderTarget renderTarget, IStorageBuffer<Vector4> uvBuf, IStorageBuffer<Vector4> colorBuf, int pointCount) {}
}
