using System;
using System.Collections.Generic;
using TorveRia.Common;
using TorveRia.Common.Graphics;
using TorveRia.Common.Interfaces.Graphics;
using NLog;
using OpenTK.Mathematics;
using Silk.NET.Vulkan;

namespace ValdeZa.Vulkan.VkBackend
{
    #region VkSceneRenderer

    /// <summary>
    /// Renders the 3D scene overlay into the 2D compositor's render pass: the checkered ground plane,
    /// the textured/plain 3D meshes, the light bodies, the beams and the particle billboards.
    /// Pipelines are cached per render pass.
    /// </summary>
    internal sealed class VkSceneRenderer : IDisposable
    {
        #region Private variables

        private readonly VkContext _ctx;

        private VkSceneGridPipeline _gridPipeline;
        private VkSceneMeshPipeline _meshPipeline;
        private VkLightMeshPipeline _lightMeshPipeline;
        private VkLightMeshInstancedPipeline _lightMeshInstancedPipeline;
        private VkBeamPipeline _beamPipeline;
        private VkBeamInstancedPipeline _beamInstancedPipeline;
        private VkSceneMeshInstancedPipeline _meshInstancedPipeline;
        private VkParticleBillboardPipeline _particleBillboardPipeline;
        private RenderPass _lastParticleBillboardRenderPass;
        private SampleCountFlags _lastParticleBillboardSamples;
        private bool _disposed;
        private long _frameTick;
        // Pipelines are cached per render pass, since different windows may draw into different passes.
        private readonly RenderPassPipelineCache<VkSceneMeshPipeline> _meshPipelines;
        // The lite and no-trace variants of the mesh pipeline; the no-trace variant is drawn while the
        // frame is too heavy or the scene is settling — see HoldReflectionTraceForOverload.
        private readonly RenderPassPipelineCache<VkSceneMeshPipeline> _meshLitePipelines;
        private readonly RenderPassPipelineCache<VkSceneMeshPipeline> _meshNoTracePipelines;
        private readonly RenderPassPipelineCache<VkSceneMeshInstancedPipeline> _meshInstancedPipelines;
        private readonly RenderPassPipelineCache<VkLightMeshPipeline> _lightMeshPipelines;
        private readonly RenderPassPipelineCache<VkLightMeshInstancedPipeline> _lightMeshInstancedPipelines;
        private readonly RenderPassPipelineCache<VkBeamPipeline> _beamPipelines;
        private readonly RenderPassPipelineCache<VkBeamInstancedPipeline> _beamInstancedPipelines;
        private bool _meshPipelineWarming;
        /// <summary>
        /// How long a warmup miss is remembered before <see cref="EnsureMeshPipeline"/> asks the
        /// warmup again.
        /// </summary>
        private const int MeshPendingMemoMs = 15;

        /// <summary>
        /// The last warmup miss of <see cref="MeshPipelineMayBuildInFrame"/>: the render pass handle,
        /// its sample count, the variant and the tick until which the miss is trusted.
        /// </summary>
        private (ulong Handle, SampleCountFlags Samples, bool Trace, long Until) _meshPendingMemo;

        /// <summary>
        /// Warmup-kind tags for the two instanced pipelines, used as the prefix of their warmup keys.
        /// </summary>
        internal const string MeshInstancedWarmupKind = "scene-mesh-instanced";
        internal const string LightMeshInstancedWarmupKind = "scene-light-mesh-instanced";

        /// <summary>
        /// Whether the scene was settling on the last guard evaluation.
        /// </summary>
        private bool _traceOverloadSettling;
        /// <summary>
        /// The hold decision of the last guard evaluation, returned for polls that land inside the
        /// 100 ms evaluation window.
        /// </summary>
        private bool _traceOverloadLastHold;
        /// <summary>
        /// When the BLAS completion count last moved; the reference point for <see cref="QueueStallMs"/>.
        /// </summary>
        private long _traceOverloadBuiltAt;
        /// <summary>
        /// How long a pending BLAS queue may sit without its completion count moving before it no
        /// longer counts as settling.
        /// </summary>
        private const long QueueStallMs = 3000;

        private readonly MeshTraceOverloadGuard _traceOverload = new MeshTraceOverloadGuard();
        private long _traceOverloadCheckedAt = long.MinValue / 2;
        private long _traceOverloadBuilt = -1;

        #endregion

        #region Constructor

        internal VkSceneRenderer(VkContext ctx)
        {
            _ctx = ctx ?? throw new ArgumentNullException(nameof(ctx));
            _meshPipelines = new RenderPassPipelineCache<VkSceneMeshPipeline>(ctx);
            _meshLitePipelines = new RenderPassPipelineCache<VkSceneMeshPipeline>(ctx);
            _meshNoTracePipelines = new RenderPassPipelineCache<VkSceneMeshPipeline>(ctx);
            _meshInstancedPipelines = new RenderPassPipelineCache<VkSceneMeshInstancedPipeline>(ctx);
            _lightMeshPipelines = new RenderPassPipelineCache<VkLightMeshPipeline>(ctx);
            _lightMeshInstancedPipelines = new RenderPassPipelineCache<VkLightMeshInstancedPipeline>(ctx);
            _beamPipelines = new RenderPassPipelineCache<VkBeamPipeline>(ctx);
            _beamInstancedPipelines = new RenderPassPipelineCache<VkBeamInstancedPipeline>(ctx);
        }

        #endregion

        #region API

        /// <summary>
        /// Draws the checkered ground plane on the scene background, inside the given render pass.
        /// </summary>
        internal void RenderGrid(
            CommandBuffer cmd,
            RenderPass renderPass,
            Extent2D extent,
            int[] viewport,
            System.Collections.Generic.IReadOnlyDictionary<string, object> uniforms)
        {
            if (cmd.Handle == 0 || renderPass.Handle == 0)
            {
                return;
            }

            if (extent.Width == 0 || extent.Height == 0)
            {
                return;
            }

            EnsureGridPipeline(renderPass);
            if (_gridPipeline == null || !_gridPipeline.IsValid)
            {
                return;
            }

            SetViewportScissor(cmd, viewport);
            _gridPipeline.Draw(cmd, uniforms);
        }

        /// <summary>
        /// Draws one mesh group: its vertex/index data through the model·view·projection
        /// <paramref name="mvp"/>, shaded by <paramref name="lightMultiply"/> × the group's
        /// <paramref name="kd"/>, lit by <paramref name="lightPos"/> when illumination is enabled.
        /// </summary>
        /// <param name="vertices">Pointer to the vertex data.</param>
        /// <param name="vertexCount">Number of vertices.</param>
        /// <param name="indices">Pointer to the triangle indices.</param>
        /// <param name="indexCount">Number of indices.</param>
        internal void RenderMesh(
            CommandBuffer cmd,
            RenderPass renderPass,
            int[] viewport,
            IntPtr vertices,
            int vertexCount,
            IntPtr indices,
            int indexCount,
            ref Matrix4 mvp,
            ref Matrix4 model,
            Vector3 lightPos,
            Vector3 kd,
            Vector3 lightMultiply,
            bool illumination,
            bool emitBloom = false,
            bool wireframe = false,
            bool doubleSided = false,
            long contentStamp = 0,
            float illumStrength = 1f,
            float opacity = 1f,
            MeshGlassParams glass = default,
            VkMeshMaterialMaps maps = default,
            MeshIndexRange range = default)
        {
            if (cmd.Handle == 0 || vertexCount <= 0 || indexCount <= 0)
            {
                return;
            }

            EnsureMeshPipeline(renderPass);
            if (_meshPipeline == null || !_meshPipeline.IsValid)
            {
                // Counted so a blank 3D view can be told apart from an empty scene.
                MeshDrawsWithoutPipeline++;
                if (_meshPipelineWarming)
                {
                    MeshDrawsWhileWarming++;
                }
                return;
            }

            SetViewportScissor(cmd, viewport);
            _meshPipeline.NoteViewport(viewport);
            _meshPipeline.Draw(cmd, vertices, vertexCount, indices, indexCount, ref mvp, ref model, lightPos, kd, lightMultiply, illumination, emitBloom, wireframe, doubleSided, contentStamp, illumStrength, opacity, glass, maps, range);
        }

        /// <summary>
        /// Draws one mesh group depth-only into the active render pass — the scene depth prepass.
        /// Same vertex/index data and model·view·projection <paramref name="mvp"/> as
        /// <see cref="RenderMesh"/>.
        /// </summary>
        /// <returns>False when the mesh pipeline is missing.</returns>
        internal bool RenderMeshDepthOnly(
            CommandBuffer cmd,
            RenderPass renderPass,
            int[] viewport,
            IntPtr vertices,
            int vertexCount,
            IntPtr indices,
            int indexCount,
            ref Matrix4 mvp,
            ref Matrix4 model,
            long contentStamp,
            MeshIndexRange range = default)
        {
            if (cmd.Handle == 0 || vertexCount <= 0 || indexCount <= 0)
            {
                return false;
            }

            EnsureMeshPipeline(renderPass);
            if (_meshPipeline == null || !_meshPipeline.IsValid)
            {
                return false;
            }

            SetViewportScissor(cmd, viewport);
            return _meshPipeline.DrawDepthOnly(cmd, vertices, vertexCount, indices, indexCount, ref mvp, ref model, contentStamp, range);
        }

        /// <summary>
        /// Draws one mesh group into the active render pass's G-buffer attachment, writing
        /// <paramref name="packedSpecular"/>. Same vertex/index data and model·view·projection
        /// <paramref name="mvp"/> as <see cref="RenderMesh"/>.
        /// </summary>
        /// <returns>False when the mesh pipeline or its G-buffer variant is missing.</returns>
        internal bool RenderMeshGBuffer(
            CommandBuffer cmd,
            RenderPass scenePass,
            int[] viewport,
            IntPtr vertices,
            int vertexCount,
            IntPtr indices,
            int indexCount,
            ref Matrix4 mvp,
            ref Matrix4 model,
            long contentStamp,
            float packedSpecular,
            MeshIndexRange range = default)
        {
            if (cmd.Handle == 0 || vertexCount <= 0 || indexCount <= 0)
            {
                return false;
            }

            EnsureMeshPipeline(scenePass);
            if (_meshPipeline == null || !_meshPipeline.IsValid || !_meshPipeline.HasGBufferPipeline)
            {
                return false;
            }

            SetViewportScissor(cmd, viewport);
            return _meshPipeline.DrawGBuffer(cmd, vertices, vertexCount, indices, indexCount, ref mvp, ref model, contentStamp, packedSpecular, range);
        }

        /// <summary>
        /// Starts a new frame on every cached light-body pipeline.
        /// </summary>
        internal void BeginLightMeshFrame()
        {
            _lightMeshPipelines.ForEach(p => p.BeginFrame());
        }

        // ==================== LIGHT BODY (FLAT) ====================

        /// <summary>
        /// Draws one light-body mesh with the lamp's model·view·projection <paramref name="mvp"/> and
        /// its texture (<paramref name="textureView"/>/<paramref name="textureSampler"/>), tinted by
        /// <paramref name="addColor"/> and gated by <paramref name="brightnessThreshold"/>.
        /// </summary>
        internal void RenderLightMesh(
            CommandBuffer cmd,
            RenderPass renderPass,
            int[] viewport,
            IntPtr vertices,
            int vertexCount,
            IntPtr indices,
            int indexCount,
            ref Matrix4 mvp,
            int textureId,
            ImageView textureView,
            Sampler textureSampler,
            Vector3 addColor = default,
            float brightnessThreshold = 0f,
            bool flatColor = false)
        {
            if (cmd.Handle == 0 || vertexCount <= 0 || indexCount <= 0)
            {
                return;
            }

            EnsureLightMeshPipeline(renderPass);
            if (_lightMeshPipeline == null || !_lightMeshPipeline.IsValid)
            {
                return;
            }

            SetViewportScissor(cmd, viewport);
            _lightMeshPipeline.Draw(cmd, vertices, vertexCount, indices, indexCount, ref mvp, textureId, textureView, textureSampler, addColor, brightnessThreshold, flatColor);
        }

        /// <summary>
        /// GPU-instanced light-body draw: one draw covering <paramref name="instanceCount"/> records
        /// from <paramref name="instances"/>, at slot <paramref name="slot"/>. The viewport's extent is
        /// passed to the pipeline as the target size.
        /// </summary>
        internal void RenderLightMeshInstanced(
            CommandBuffer cmd,
            RenderPass renderPass,
            int[] viewport,
            IntPtr instances,
            int instanceCount,
            long contentHash,
            ref Matrix4 mvp,
            int textureId,
            ImageView textureView,
            Sampler textureSampler,
            Vector3 addColor = default,
            float brightnessThreshold = 0f,
            int slot = 0,
            bool flatColor = false,
            float minPixelSize = 0f,
            float minPixelBrightness = 0f,
            float distantFixtureFadeGrow = 0f,
            Vector3 fixtureBaseColor = default,
            float distantGrowthExponent = 1f,
            float pixelStripMergeFactor = 0f,
            int pointCount = 0,
            bool ignoreFocalLength = false,
            bool pointsTransparent = false)
        {
            if (cmd.Handle == 0 || instanceCount <= 0)
            {
                return;
            }

            EnsureLightMeshInstancedPipeline(renderPass);
            if (_lightMeshInstancedPipeline == null || !_lightMeshInstancedPipeline.IsValid)
            {
                return;
            }

            SetViewportScissor(cmd, viewport);

            // The viewport's width and height — the same values SetViewportScissor sets.
            Vector2 targetSize = viewport != null && viewport.Length >= 4
                ? new Vector2(viewport[2], viewport[3])
                : Vector2.Zero;

            _lightMeshInstancedPipeline.Draw(cmd, instances, instanceCount, contentHash, ref mvp, textureId, textureView, textureSampler, addColor, brightnessThreshold, slot, flatColor, targetSize, minPixelSize, minPixelBrightness, distantFixtureFadeGrow, fixtureBaseColor, distantGrowthExponent, pixelStripMergeFactor, pointCount, ignoreFocalLength, pointsTransparent);
        }

        /// <summary>
        /// Re-issues the light-body pipeline's last draw from its cached state, skipping the upload.
        /// <paramref name="viewport"/> must be the same viewport the original draw used.
        /// </summary>
        internal void RenderLightMeshCached(
            CommandBuffer cmd,
            RenderPass renderPass,
            int[] viewport,
            ref Matrix4 mvp,
            Vector3 addColor = default,
            float brightnessThreshold = 0f)
        {
            if (cmd.Handle == 0)
            {
                return;
            }

            EnsureLightMeshPipeline(renderPass);
            if (_lightMeshPipeline == null || !_lightMeshPipeline.IsValid)
            {
                return;
            }

            SetViewportScissor(cmd, viewport);
            _lightMeshPipeline.DrawCached(cmd, ref mvp, addColor, brightnessThreshold);
        }

        // ==================== TEXTURED MESH ====================

        /// <summary>
        /// Draws one textured mesh group, like <see cref="RenderMesh"/> plus a sampled texture bound
        /// through <paramref name="textureView"/>/<paramref name="textureSampler"/>.
        /// </summary>
        internal void RenderTexturedMesh(
            CommandBuffer cmd,
            RenderPass renderPass,
            int[] viewport,
            IntPtr vertices,
            int vertexCount,
            IntPtr indices,
            int indexCount,
            ref Matrix4 mvp,
            ref Matrix4 model,
            Vector3 lightPos,
            Vector3 kd,
            Vector3 lightMultiply,
            bool illumination,
            int textureId,
            ImageView textureView,
            Sampler textureSampler,
            bool emitBloom = false,
            bool wireframe = false,
            float opacity = 1f,
            bool doubleSided = false,
            long contentStamp = 0,
            float uvOffsetX = 0f,
            float uvOffsetY = 0f,
            float illumStrength = 1f,
            float uvTileX = 1f,
            float uvTileY = 1f,
            MeshGlassParams glass = default,
            VkMeshMaterialMaps maps = default,
            MeshIndexRange range = default)
        {
            if (cmd.Handle == 0 || vertexCount <= 0 || indexCount <= 0)
            {
                return;
            }

            EnsureMeshPipeline(renderPass);
            if (_meshPipeline == null || !_meshPipeline.IsValid)
            {
                MeshDrawsWithoutPipeline++;
                if (_meshPipelineWarming)
                {
                    MeshDrawsWhileWarming++;
                }
                return;
            }

            SetViewportScissor(cmd, viewport);
            _meshPipeline.NoteViewport(viewport);
            _meshPipeline.DrawTextured(cmd, vertices, vertexCount, indices, indexCount, ref mvp, ref model, lightPos, kd, lightMultiply, illumination, textureId, textureView, textureSampler, emitBloom, wireframe, opacity, doubleSided, contentStamp, uvOffsetX, uvOffsetY, illumStrength, uvTileX, uvTileY, glass, maps, range);
        }

        // ==================== BEAMS ====================

        /// <summary>
        /// Draws one light beam.
        /// </summary>
        internal void RenderBeam(
            CommandBuffer cmd,
            RenderPass renderPass,
            int[] viewport,
            IntPtr vertices,
            int vertexCount,
            IntPtr indices,
            int indexCount,
            ref Matrix4 mvp,
            int textureId,
            ImageView textureView,
            Sampler textureSampler,
            Vector2 beamUV,
            Vector3 addColor = default,
            bool flatMask = false,
            float placeholderAlpha = 0f,
            float fogGain = 1f,
            Vector3 tintMinusOne = default)
        {
            if (cmd.Handle == 0 || vertexCount <= 0 || indexCount <= 0)
            {
                return;
            }

            EnsureBeamPipeline(renderPass);
            if (_beamPipeline == null || !_beamPipeline.IsValid)
            {
                return;
            }

            SetViewportScissor(cmd, viewport);
            _beamPipeline.Draw(cmd, vertices, vertexCount, indices, indexCount, ref mvp, textureId, textureView, textureSampler, beamUV, addColor, flatMask, placeholderAlpha, fogGain, tintMinusOne);
        }

        /// <summary>
        /// Starts a new frame on every cached beam pipeline and on the particle billboard pipeline.
        /// </summary>
        internal void BeginBeamFrame()
        {
            _beamPipelines.ForEach(p => p.BeginFrame());
            _beamInstancedPipelines.ForEach(p => p.BeginFrame());
            _particleBillboardPipeline?.BeginFrame();
        }

        /// <summary>
        /// Instanced beam draw: one draw covering <paramref name="instanceCount"/> records from
        /// <paramref name="instances"/>.
        /// </summary>
        internal void RenderBeamInstanced(
            CommandBuffer cmd,
            RenderPass renderPass,
            int[] viewport,
            IntPtr instances,
            int instanceCount,
            ImageView textureView,
            Sampler textureSampler,
            bool flatMask = false)
        {
            if (cmd.Handle == 0 || instanceCount <= 0)
            {
                return;
            }

            EnsureBeamInstancedPipeline(renderPass);
            if (_beamInstancedPipeline == null || !_beamInstancedPipeline.IsValid)
            {
                return;
            }

            SetViewportScissor(cmd, viewport);
            _beamInstancedPipeline.Draw(cmd, instances, instanceCount, textureView, textureSampler, flatMask);
        }

        private void EnsureBeamInstancedPipeline(RenderPass renderPass)
        {
            try
            {
                _beamInstancedPipeline = _beamInstancedPipelines.Get(renderPass, _ctx.RenderPassSamples(renderPass), _frameTick, () =>
                {
                    var pipeline = new VkBeamInstancedPipeline(_ctx);
                    pipeline.Create(renderPass);
                    return pipeline;
                });
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "VkSceneRenderer: beam instanced pipeline creation failed");
            }
        }

        // ==================== PARTICLE BILLBOARDS ====================

        /// <summary>
        /// Instanced particle-sprite draw over <paramref name="instanceCount"/> records in
        /// <paramref name="instances"/>.
        /// </summary>
        internal void RenderParticleBillboards(
            CommandBuffer cmd,
            RenderPass renderPass,
            int[] viewport,
            IntPtr instances,
            int instanceCount,
            Matrix4 viewProj,
            float pixelHalfSize,
            float armThin,
            Vector4 color)
        {
            if (cmd.Handle == 0 || instanceCount <= 0)
            {
                return;
            }

            EnsureParticleBillboardPipeline(renderPass);
            if (_particleBillboardPipeline == null || !_particleBillboardPipeline.IsValid)
            {
                return;
            }

            // The clip-space size is derived from the viewport at draw time, so a resize is picked up
            // by the very next draw.
            float halfX = viewport != null && viewport.Length >= 4 ? viewport[2] : 0f;
            float halfY = viewport != null && viewport.Length >= 4 ? viewport[3] : 0f;
            // A viewport narrower or shorter than one pixel would make the division blow up, so
            // nothing is drawn.
            if (halfX < 1f || halfY < 1f)
            {
                return;
            }

            // Converts a pixel half-size to clip space, where the viewport spans 2 units. For
            // example, 4 px on a 800 px wide viewport gives 4 / 400 = 0.01.
            float halfSizeNdcX = pixelHalfSize / (halfX * 0.5f);
            float halfSizeNdcY = pixelHalfSize / (halfY * 0.5f);

            SetViewportScissor(cmd, viewport);
            _particleBillboardPipeline.Draw(cmd, instances, instanceCount, viewProj, halfSizeNdcX, halfSizeNdcY, armThin, color);
        }

        private void EnsureParticleBillboardPipeline(RenderPass renderPass)
        {
            try
            {
                if (_particleBillboardPipeline == null)
                {
                    _particleBillboardPipeline = new VkParticleBillboardPipeline(_ctx);
                    _particleBillboardPipeline.Create(renderPass);
                    _lastParticleBillboardRenderPass = renderPass;
                    _lastParticleBillboardSamples = _ctx.RenderPassSamples(renderPass);
                }
                else if (_lastParticleBillboardRenderPass.Handle != renderPass.Handle || _lastParticleBillboardSamples != _ctx.RenderPassSamples(renderPass))
                {
                    // A different pass or sample count: rebuild against the new pass.
                    _particleBillboardPipeline.Destroy();
                    _particleBillboardPipeline.Create(renderPass);
                    _lastParticleBillboardRenderPass = renderPass;
                    _lastParticleBillboardSamples = _ctx.RenderPassSamples(renderPass);
                }
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "VkSceneRenderer: particle billboard pipeline creation failed");
            }
        }

        /// <summary>
        /// Starts a batch of beam draws that all sample the same image. Pair every call with
        /// <see cref="EndBeamBatch"/>.
        /// </summary>
        internal void BeginBeamBatch(
            CommandBuffer cmd,
            RenderPass renderPass,
            int[] viewport,
            int textureId,
            ImageView textureView,
            Sampler textureSampler)
        {
            if (cmd.Handle == 0)
            {
                return;
            }

            EnsureBeamPipeline(renderPass);
            if (_beamPipeline == null || !_beamPipeline.IsValid)
            {
                return;
            }

            SetViewportScissor(cmd, viewport);
            _beamPipeline.BeginBatch(cmd, textureId, textureView, textureSampler);
        }

        internal void EndBeamBatch()
        {
            _beamPipeline?.EndBatch();
        }

        /// <summary>
        /// Mesh draws requested while the mesh pipeline was not available.
        /// </summary>
        internal long MeshDrawsWithoutPipeline
        {
            get;
            private set;
        }

        /// <summary>
        /// Mesh draws requested without a pipeline while the mesh pipeline was still being warmed up.
        /// </summary>
        internal long MeshDrawsWhileWarming
        {
            get;
            private set;
        }

        internal void BeginSceneMeshFrame()
        {
            // The tick advances once per mesh frame and is the LastUse clock for every cache.
            // Caches that are only used by other frame calls see it advance only here.
            _frameTick++;
            _meshPipelines.ForEach(p => p.BeginFrame());

            // The lite and no-trace variants are released once they have been idle for a while.
            _meshLitePipelines.DisposeIdle(_frameTick);            _meshLitePipelines.ForEach(p => p.BeginFrame());            _meshNoTracePipelines.DisposeIdle(_frameTick);
            _meshNoTracePipelines.ForEach(p => p.BeginFrame());
            _meshInstancedPipelines.ForEach(p => p.BeginFrame());
        }

        /// <summary>
        /// Starts retired-capture on every cached instanced mesh pipeline.
        /// </summary>
        internal void BeginRetiredCapture()
        {
            _meshInstancedPipelines.ForEach(p => p.BeginRetiredCapture());
        }

        internal void EndRetiredCapture()
        {
            _meshInstancedPipelines.ForEach(p => p.EndRetiredCapture());
        }

        /// <summary>
        /// Starts a batch of mesh draws on the current mesh pipeline; pair with
        /// <see cref="EndSceneMeshBatch"/>.
        /// </summary>
        internal void BeginSceneMeshBatch(CommandBuffer cmd, RenderPass renderPass, int[] viewport)
        {
            if (cmd.Handle == 0)
            {
                return;
            }

            EnsureMeshPipeline(renderPass);
            if (_meshPipeline == null || !_meshPipeline.IsValid)
            {
                return;
            }

            SetViewportScissor(cmd, viewport);
            _meshPipeline.BeginBatch(cmd);
        }

        internal void EndSceneMeshBatch()
        {
            _meshPipeline?.EndBatch();
        }

        /// <summary>
        /// GPU-instanced mesh draw: one indexed draw over a shared mesh with
        /// <paramref name="instanceCount"/> per-instance records from <paramref name="instances"/>.
        /// </summary>
        internal void RenderMeshInstanced(
            CommandBuffer cmd,
            RenderPass renderPass,
            int[] viewport,
            IntPtr vertices,
            int vertexCount,
            IntPtr indices,
            int indexCount,
            IntPtr instances,
            int instanceCount,
            Vector3 lightPos,
            Vector3 kd,
            Vector3 lightMultiply,
            bool illumination,
            bool emitBloom = false,
            ImageView textureView = default,
            Sampler textureSampler = default,
            float opacity = 1f,
            bool flatMask = false,
            bool objectGlow = false)
        {
            if (cmd.Handle == 0 || instanceCount <= 0)
            {
                return;
            }

            EnsureMeshInstancedPipeline(renderPass);
            if (_meshInstancedPipeline == null || !_meshInstancedPipeline.IsValid)
            {
                return;
            }

            SetViewportScissor(cmd, viewport);
            _meshInstancedPipeline.Draw(cmd, vertices, vertexCount, indices, indexCount, instances, instanceCount, lightPos, kd, lightMultiply, illumination, emitBloom, textureView, textureSampler, opacity, flatMask, objectGlow);
        }

        #endregion

        #region Pipelines

        private void EnsureMeshInstancedPipeline(RenderPass renderPass)
        {
            try
            {
                var samples = _ctx.RenderPassSamples(renderPass);
                // A pipeline that is already cached is always used. Otherwise, while its warmup is
                // running, the pipeline is cleared and the draw is skipped for this frame.
                if (!_meshInstancedPipelines.TryGet(renderPass, samples, _frameTick, out _)
                    && !InstancedPipelineMayBuildInFrame(
                        renderPass,
                        MeshInstancedWarmupKind,
                        "конвейер инстансных мешей сцены",
                        BuildThrowawayMeshInstanced))
                {
                    _meshInstancedPipeline = null;
                    return;
                }

                _meshInstancedPipeline = _meshInstancedPipelines.Get(renderPass, samples, _frameTick, () =>
                {
                    var pipeline = new VkSceneMeshInstancedPipeline(_ctx);
                    pipeline.Create(renderPass);
                    return pipeline;
                });
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "VkSceneRenderer: mesh instanced pipeline creation failed");
            }
        }

        private void EnsureBeamPipeline(RenderPass renderPass)
        {
            try
            {
                _beamPipeline = _beamPipelines.Get(renderPass, _ctx.RenderPassSamples(renderPass), _frameTick, () =>
                {
                    var pipeline = new VkBeamPipeline(_ctx);
                    pipeline.Create(renderPass);
                    return pipeline;
                });
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "VkSceneRenderer: beam pipeline creation failed");
            }
        }

        private void EnsureGridPipeline(RenderPass renderPass)
        {
            try
            {
                if (_gridPipeline == null)
                {
                    _gridPipeline = new VkSceneGridPipeline(_ctx);
                }

                // Create is called on every grid draw. Any caching of it happens inside the grid
                // pipeline itself.
                _gridPipeline.Create(renderPass, 1, true);
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "VkSceneRenderer: grid pipeline creation failed");
            }
        }

        /// <summary>
        /// Whether the mesh pipeline should be the trace variant: always when the no-trace variant
        /// is unavailable, otherwise when the reflection trace is wanted.
        /// </summary>
        private bool MeshWantsReflectionTrace
        {
            get
            {
                // Without ray-query support, or with the no-trace variant switched off, the trace
                // variant is forced.
                return !_ctx.RayQuerySupported || MeshTraceVariantDisabled || _ctx.ReflectionTraceWanted;
            }
        }

        /// <summary>
        /// Selects the mesh pipeline for the given pass: the cached one (or its no-trace variant while
        /// the frame is overloaded), a fallback while the wanted variant is still warming up, or a
        /// pipeline built in the frame.
        /// </summary>
        private void EnsureMeshPipeline(RenderPass renderPass)
        {
            bool trace;
            // Cleared on every call, so the warming counters only count draws whose latest
            // selection fell back.
            _meshPipelineWarming = false;
            try
            {
                var samples = _ctx.RenderPassSamples(renderPass);
                // A cached trace-variant pipeline is used unless the overload guard switches this
                // frame to the no-trace variant.
                if (_meshPipelines.TryGet(renderPass, samples, _frameTick, out var cached))
                {
                    if (TryUseNoTraceForOverload(renderPass, samples))
                    {
                        return;
                    }

                    _meshPipeline = cached;
                    return;
                }

                trace = MeshWantsReflectionTrace;
                // While the guard holds the trace off, an already cached no-trace variant stands
                // in for the trace variant that has not been built yet. The guard is asked last so
                // that it is only evaluated when a no-trace pipeline can actually be used.
                if (trace
                    && _ctx.RayQuerySupported
                    && !MeshTraceVariantDisabled
                    && _meshNoTracePipelines.TryGet(renderPass, samples, _frameTick, out var heldNoTrace)
                    && HoldReflectionTraceForOverload())
                {
                    _meshPipeline = heldNoTrace;
                    return;
                }

                // Without the trace wanted, a cached no-trace variant is enough and nothing has to
                // be built.
                if (!trace && _meshNoTracePipelines.TryGet(renderPass, samples, _frameTick, out var noTrace))
                {
                    _meshPipeline = noTrace;
                    return;
                }

                // A remembered warmup miss for the same pass, sample count and variant skips
                // asking the warmup again until the memo's tick runs out, MeshPendingMemoMs (15
                // ms) after the miss. A scene capture ignores the memo so it can wait for the
                // build.
                if (_meshPendingMemo.Handle == renderPass.Handle
                    && _meshPendingMemo.Samples == samples
                    && _meshPendingMemo.Trace == trace
                    && Environment.TickCount64 < _meshPendingMemo.Until
                    && !_ctx.SceneCaptureNeedsAllPipelines)
                {
                    _meshPipeline = MeshPipelineWhileWarming(renderPass, samples);
                    _meshPipelineWarming = true;
                    return;
                }

                var warmKey = MeshWarmupKey(renderPass, trace);
                if (warmKey != null && !MeshPipelineMayBuildInFrame(renderPass, warmKey, trace))
                {
                    // Remember the miss so the next draws in this frame and the next few
                    // milliseconds go straight to the fallback. For example, a miss at tick 1000
                    // is trusted until tick 1015.
                    _meshPendingMemo = (renderPass.Handle, samples, trace, Environment.TickCount64 + MeshPendingMemoMs);
                    // May be null when no fallback is cached or ready. The draw methods then count
                    // the draw as skipped while warming.
                    _meshPipeline = LiteMeshPipelineWhileWarming(renderPass, samples);
                    _meshPipelineWarming = true;
                    return;
                }

                // The built pipeline goes into the cache of its own variant, so the trace and
                // no-trace pipelines for one pass never replace each other.
                var cache = trace ? _meshPipelines : _meshNoTracePipelines;
                _meshPipeline = cache.Get(renderPass, samples, _frameTick, () =>
                {
                    var pipeline = new VkSceneMeshPipeline(_ctx);
                    pipeline.Create(renderPass, _ctx.RayQuerySupported, trace);
                    return pipeline;
                });

                // Only a valid build is reported to the warmup, and only then is the HDR-format
                // variant queued ahead of time.
                if (warmKey != null && _meshPipeline != null && _meshPipeline.IsValid)
                {
                    _ctx.PipelineWarmup.NoteBuilt(warmKey);
                    PrewarmHdrMeshVariant(renderPass, trace);
                }
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "VkSceneRenderer: mesh pipeline creation failed");
            }
        }

        #endregion

        #region Private classes

        /// <summary>
        /// One pipeline per render pass and sample count, bounded and evicted by last use.
        /// </summary>
        private sealed class RenderPassPipelineCache<T> where T : class, IDisposable
        {
            private sealed class Entry
            {
                public T Pipeline;
                public long LastUse;
            }

            private const int MaxEntries = 4;
            private const int IdleFramesBeforeEvict = 8;

            private readonly VkContext _ctx;

            // Keyed on the pass key from VkContext.RenderPassKey plus the sample count, so a
            // re-created pass that reuses a handle gets its own entry.
            private readonly Dictionary<(ulong Handle, long Fingerprint, SampleCountFlags Samples), Entry> _entries =
                new Dictionary<(ulong, long, SampleCountFlags), Entry>();

            public RenderPassPipelineCache(VkContext ctx) => _ctx = ctx;

            /// <summary>
            /// RenderPassKey supplies the handle plus a fingerprint, so a re-created pass that
            /// reuses a handle still gets its own key.
            /// </summary>
            private (ulong, long, SampleCountFlags) KeyOf(RenderPass renderPass, SampleCountFlags samples)
            {
                var passKey = _ctx.RenderPassKey(renderPass);
                return (passKey.Item1, passKey.Item2, samples);
            }

            public bool TryGet(RenderPass renderPass, SampleCountFlags samples, long frameTick, out T pipeline)
            {
                if (_entries.TryGetValue(KeyOf(renderPass, samples), out var entry))
                {
                    // A lookup refreshes LastUse, so a pipeline that is only looked up is never
                    // treated as idle.
                    entry.LastUse = frameTick;
                    pipeline = entry.Pipeline;
                    return true;
                }

                pipeline = default;
                return false;
            }

            /// <summary>
            /// Returns the cached pipeline for the pass, or creates and caches one with
            /// <paramref name="create"/>.
            /// </summary>
            public T Get(RenderPass renderPass, SampleCountFlags samples, long frameTick, Func<T> create)
            {
                var key = KeyOf(renderPass, samples);
                if (_entries.TryGetValue(key, out var entry))
                {
                    entry.LastUse = frameTick;
                    return entry.Pipeline;
                }

                EvictStale(frameTick);
                var pipeline = create();
                _entries[key] = new Entry { Pipeline = pipeline, LastUse = frameTick };
                return pipeline;
            }

            /// <summary>
            /// Runs only once the cache holds MaxEntries (4). It removes at most the single least
            /// recently used entry, and only if that entry is idle for IdleFramesBeforeEvict (8)
            /// frames or more. If every entry is fresh, the cache grows past 4.
            /// </summary>
            private void EvictStale(long frameTick)
            {
                if (_entries.Count < MaxEntries)
                {
                    return;
                }

                (ulong Handle, long Fingerprint, SampleCountFlags Samples) oldestKey = default;
                Entry oldest = null;
                foreach (var pair in _entries)
                {
                    if (oldest == null || pair.Value.LastUse < oldest.LastUse)
                    {
                        oldest = pair.Value;
                        oldestKey = pair.Key;
                    }
                }

                // An evicted pipeline is rebuilt lazily should its pass come back.
                if (oldest != null && oldest.LastUse <= frameTick - IdleFramesBeforeEvict)
                {
                    oldest.Pipeline.Dispose();
                    _entries.Remove(oldestKey);
                }
            }

            /// <summary>
            /// Drops every pipeline untouched for <see cref="IdleFramesBeforeEvict"/> or more frames.
            /// </summary>
            public void DisposeIdle(long frameTick)
            {
                if (_entries.Count == 0)
                {
                    return;
                }

                List<(ulong Handle, long Fingerprint, SampleCountFlags Samples)> stale = null;
                foreach (var pair in _entries)
                {
                    // This is the same 8-frame idle rule as eviction, but it drops every stale
                    // entry regardless of how many there are.
                    if (pair.Value.LastUse <= frameTick - IdleFramesBeforeEvict)
                    {
                        (stale ?? (stale = new List<(ulong, long, SampleCountFlags)>())).Add(pair.Key);
                    }
                }

                if (stale == null)
                {
                    return;
                }

                foreach (var key in stale)
                {
                    // The keys are removed after the loop, because a Dictionary cannot be modified
                    // while it is being enumerated.
                    _entries[key].Pipeline.Dispose();
                    _entries.Remove(key);
                }
            }

            public void ForEach(Action<T> action)
            {
                foreach (var entry in _entries.Values)
                {
                    action(entry.Pipeline);
                }
            }

            public void DisposeAll()
            {
                foreach (var entry in _entries.Values)
                {
                    entry.Pipeline.Dispose();
                }

                _entries.Clear();
            }
        }

        #endregion

        #region Diagnostics

        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

        // ==================== Pipeline warmup switches ====================
        internal static readonly bool MeshTraceVariantDisabled = Environment.GetEnvironmentVariable("LS_DISABLE_MESH_TRACE_VARIANT") == "1";
        internal static readonly bool HdrMeshPrewarmDisabled = Environment.GetEnvironmentVariable("LS_DISABLE_HDR_MESH_PREWARM") == "1";
        internal static readonly bool LiteMeshPipelineDisabled = Environment.GetEnvironmentVariable("LS_DISABLE_LITE_MESH_PIPELINE") == "1";
        internal static readonly bool InstancedWarmupDisabled = Environment.GetEnvironmentVariable("LS_DISABLE_INSTANCED_WARMUP") == "1";

        #endregion

        #region Pipeline warmup

        /// <summary>
        /// Warmup key for the given render pass's scene-mesh pipeline, for the trace or the no-trace
        /// variant. Null when the warmup is disabled or no recipe has been recorded for the pass.
        /// </summary>
        /// <param name="trace">Selects the reflection-trace variant versus the no-trace variant.</param>
        private string MeshWarmupKey(RenderPass renderPass, bool trace = true)
        {
            if (VkPipelineWarmup.Disabled)
            {
                return null;
            }

            var recipe = _ctx.RenderPassRecipe(renderPass);
            if (recipe == null)
            {
                // No recipe for this pass: the draw path builds inside the frame instead.
                return null;
            }

            return MeshKeyFor(recipe, trace);
        }

        /// <summary>The warmup key the (recipe, trace) mesh pipeline is cached under.</summary>
        private static string MeshKeyFor(VkRenderPassRecipe recipe, bool trace)
        {
            return (trace ? "scene-mesh|" : "scene-mesh-nort|") + recipe.Key;
        }

        /// <summary>
        /// Whether the mesh pipeline may be built inside the current frame. True for a scene capture
        /// (after waiting for a running warmup) and for a pass without a recipe; otherwise the variant
        /// (and its lite companion) is requested from the warmup and the result is true unless that
        /// warmup is still running.
        /// </summary>
        /// <param name="warmKey">The variant's warmup key.</param>
        /// <param name="trace">Whether the variant is the reflection-trace one.</param>
        private bool MeshPipelineMayBuildInFrame(RenderPass renderPass, string warmKey, bool trace)
        {
            var pipelineWarmup = _ctx.PipelineWarmup;

            // A scene capture needs every pipeline ready, so a running build is waited for.
            if (_ctx.SceneCaptureNeedsAllPipelines)
            {
                // A capture blocks until a running background build finishes, and then builds
                // inside the frame.
                if (pipelineWarmup.StateOf(warmKey) == VkWarmupState.Running)
                {
                    pipelineWarmup.WaitFor(warmKey);
                }
                return true;
            }

            var recipe = _ctx.RenderPassRecipe(renderPass);
            if (recipe == null)
            {
                return true;
            }

            // Both layouts are touched on this thread before the background build uses them.
            _ = _ctx.FixtureLights.Layout;
            _ = _ctx.SceneReflection.Layout;// Touch both layouts before the background build uses them.
            var ctx = _ctx;// The lambdas below capture the local, not the field.

            var liteKey = LiteMeshWarmupKey(warmKey);
            // The lite companion is requested only while the wanted variant is unknown or still
            // building, since it only serves as a fallback during that time.
            if (liteKey != null && pipelineWarmup.StateOf(warmKey) is VkWarmupState.None or VkWarmupState.Running)
            {
                pipelineWarmup.Request(liteKey, "облегчённый конвейер мешей сцены (без трассировки)", recipe, pass =>
                {
                    using var pipeline = new VkSceneMeshPipeline(ctx);
                    pipeline.Create(pass, false);
                    if (!pipeline.IsValid)
                    {
                        throw new InvalidOperationException("облегчённый конвейер мешей не собрался");
                    }
                });
            }

            var variantTitle = trace
                ? "конвейер мешей сцены"
                : "конвейер мешей сцены (без трассировки отражений)";

            var state = pipelineWarmup.Request(warmKey, variantTitle, recipe, pass =>
            {
                using var pipeline = new VkSceneMeshPipeline(ctx);
                pipeline.Create(pass, ctx.RayQuerySupported, trace);
                if (!pipeline.IsValid)
                {
                    throw new InvalidOperationException("конвейер мешей не собрался");
                }
            });
            // Unknown, Ready or a failed state all let the caller build inside the frame. Only
            // Running sends it to a fallback.
            return state != VkWarmupState.Running;// Still running: the caller draws a fallback.
        }

        /// <summary>
        /// Ahead-of-time prewarm of the mesh pipeline for the HDR scene target's color format
        /// (<c>R16G16B16A16Sfloat</c>), once the pipeline has been built for the real surface.
        /// </summary>
        private void PrewarmHdrMeshVariant(RenderPass renderPass, bool trace)
        {
            if (HdrMeshPrewarmDisabled || VkPipelineWarmup.Disabled)
            {
                return;
            }

            // The recipe with the R8G8B8A8Unorm color attachment replaced by R16G16B16A16Sfloat.
            // This gives null when the pass has no recipe.
            var hdrRecipe = _ctx.RenderPassRecipe(renderPass)?.WithColorFormat(Format.R8G8B8A8Unorm, Format.R16G16B16A16Sfloat);
            if (hdrRecipe == null)
            {
                return;
            }

            var key = MeshKeyFor(hdrRecipe, trace);
            var pipelineWarmup = _ctx.PipelineWarmup;
            // Any known state means this HDR key was already requested, so prewarm runs at most
            // once per key.
            if (pipelineWarmup.StateOf(key) != VkWarmupState.None)
            {
                return; // already queued or built
            }

            var ctx = _ctx;
            var liteKey = LiteMeshWarmupKey(key);
            if (liteKey != null && pipelineWarmup.StateOf(liteKey) == VkWarmupState.None)
            {
                pipelineWarmup.Request(liteKey, "облегчённый конвейер мешей сцены под HDR-цель (заранее)", hdrRecipe, pass =>
                {
                    using var pipeline = new VkSceneMeshPipeline(ctx);
                    pipeline.Create(pass, false);
                    if (!pipeline.IsValid)
                    {
                        throw new InvalidOperationException("облегчённый конвейер мешей под HDR-цель не собрался");
                    }
                });
            }

            pipelineWarmup.Request(key, "конвейер мешей сцены под HDR-цель (заранее)", hdrRecipe, pass =>
            {
                using var pipeline = new VkSceneMeshPipeline(ctx);
                pipeline.Create(
                    pass,
                    ctx.RayQuerySupported,
                    trace);
                if (!pipeline.IsValid)
                {
                    throw new InvalidOperationException("конвейер мешей под HDR-цель не собрался");
                }
            });
        }

        /// <summary>
        /// Warmup key of the LITE scene-mesh pipeline paired with the given key (null when there is no
        /// key, or when the lite pipeline is disabled or ray queries are unsupported).
        /// </summary>
        private string LiteMeshWarmupKey(string warmKey)
        {
            if (warmKey == null || LiteMeshPipelineDisabled || !_ctx.RayQuerySupported)
            {
                return null;
            }

            // The lite key reuses everything after the first '|' of the given key. For example,
            // "scene-mesh-nort|R" becomes "scene-mesh-lite|R", so the trace and no-trace keys
            // share one lite key.
            return "scene-mesh-lite|" + warmKey.Substring(warmKey.IndexOf('|') + 1);
        }

        /// <summary>
        /// Non-blocking pick of an already cached fallback variant for (renderPass, samples): the
        /// no-trace variant first, then the lite variant. Null when neither is cached.
        /// </summary>
        private VkSceneMeshPipeline MeshPipelineWhileWarming(RenderPass renderPass, SampleCountFlags samples)
        {
            if (_meshNoTracePipelines.TryGet(renderPass, samples, _frameTick, out var noTrace))
            {
                return noTrace;
            }

            return _meshLitePipelines.TryGet(renderPass, samples, _frameTick, out var lite) ? lite : null;
        }

        /// <summary>
        /// Fallback while the wanted variant is warming up: a cached no-trace or lite variant, or one
        /// whose warmup is already ready and is created now. Null when none is available.
        /// </summary>
        private VkSceneMeshPipeline LiteMeshPipelineWhileWarming(RenderPass renderPass, SampleCountFlags samples)
        {
            if (_meshNoTracePipelines.TryGet(renderPass, samples, _frameTick, out var noTrace))
            {
                return noTrace;
            }

            if (_meshLitePipelines.TryGet(renderPass, samples, _frameTick, out var lite))
            {
                return lite;
            }

            // The no-trace variant is preferred over the lite one, but only when ray queries are
            // supported and the trace variant has not been switched off.
            var noTraceKey = _ctx.RayQuerySupported && !MeshTraceVariantDisabled
                ? MeshWarmupKey(renderPass, trace: false)
                : null;
            if (noTraceKey != null && _ctx.PipelineWarmup.StateOf(noTraceKey) == VkWarmupState.Ready)
            {
                var noTraceReady = _meshNoTracePipelines.Get(renderPass, samples, _frameTick, () =>
                {
                    var pipeline = new VkSceneMeshPipeline(_ctx);
                    pipeline.Create(renderPass, _ctx.RayQuerySupported, false);
                    return pipeline;
                });
                if (noTraceReady != null && noTraceReady.IsValid)
                {
                    return noTraceReady;
                }
            }

            // The lite key is always derived from the trace-variant key. The result is the same
            // for either variant, because the prefix is dropped.
            string warmKey = LiteMeshWarmupKey(MeshWarmupKey(renderPass));
            if (warmKey == null || _ctx.PipelineWarmup.StateOf(warmKey) != VkWarmupState.Ready)
            {
                return null;
            }

            var ready = _meshLitePipelines.Get(renderPass, samples, _frameTick, () =>
            {
                var pipeline = new VkSceneMeshPipeline(_ctx);
                pipeline.Create(renderPass, false);
                return pipeline;
            });
            return ready != null && ready.IsValid ? ready : null;
        }

        private void EnsureLightMeshPipeline(RenderPass renderPass)
        {
            try
            {
                _lightMeshPipeline = _lightMeshPipelines.Get(renderPass, _ctx.RenderPassSamples(renderPass), _frameTick, () =>
                {
                    var pipeline = new VkLightMeshPipeline(_ctx);
                    pipeline.Create(renderPass);
                    return pipeline;
                });
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "VkSceneRenderer: light mesh pipeline creation failed");
            }
        }

        private void EnsureLightMeshInstancedPipeline(RenderPass renderPass)
        {
            try
            {
                var samples = _ctx.RenderPassSamples(renderPass);
                // Same as the instanced mesh path: when this returns early, instanced light-body
                // draws are skipped until the warmup finishes.
                if (!_lightMeshInstancedPipelines.TryGet(renderPass, samples, _frameTick, out _)
                    && !InstancedPipelineMayBuildInFrame(
                        renderPass,
                        LightMeshInstancedWarmupKind,
                        "конвейер приборов сцены",
                        pass => BuildThrowawayLightMeshInstanced(pass)))
                {
                    _lightMeshInstancedPipeline = null;
                    return;
                }

                _lightMeshInstancedPipeline = _lightMeshInstancedPipelines.Get(renderPass, samples, _frameTick, () =>
                {
                    var pipeline = new VkLightMeshInstancedPipeline(_ctx);
                    pipeline.Create(renderPass);
                    return pipeline;
                });
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "VkSceneRenderer: instanced light mesh pipeline creation failed");
            }
        }

        #endregion

        #region Viewport & scissor

        /// <summary>Dynamic viewport + scissor (the pipelines declare them dynamic).</summary>
        private unsafe void SetViewportScissor(CommandBuffer cmd, int[] viewport)
        {
            // Reads viewport[0..3] as x, y, width and height without any checks. Every caller must
            // pass at least four elements.
            var vkViewport = new Viewport
            {
                X = viewport[0],
                Y = viewport[1],
                Width = viewport[2],
                Height = viewport[3],
                MinDepth = 0f,
                MaxDepth = 1f,
            };
            _ctx.Api.CmdSetViewport(cmd, 0, 1, &vkViewport);

            var scissor = new Rect2D
            {
                Offset = new Offset2D(viewport[0], viewport[1]),
                Extent = new Extent2D((uint)viewport[2], (uint)viewport[3]),
            };
            _ctx.Api.CmdSetScissor(cmd, 0, 1, &scissor);
        }

        #endregion

        #region Dispose

        public void Dispose()
        {
            if (_disposed)
            {
                return;
            }

            _disposed = true;
            _beamPipelines.DisposeAll();
            _beamInstancedPipelines.DisposeAll();
            _lightMeshPipelines.DisposeAll();
            _lightMeshInstancedPipelines.DisposeAll();
            _meshPipelines.DisposeAll();
            _meshLitePipelines.DisposeAll();
            _meshNoTracePipelines.DisposeAll();
            _meshInstancedPipelines.DisposeAll();
            _beamPipeline = null;
            _beamInstancedPipeline = null;
            _lightMeshPipeline = null;
            _lightMeshInstancedPipeline = null;
            _meshPipeline = null;
            _meshInstancedPipeline = null;
            // The billboard and grid pipelines are held outside the caches, so they are disposed
            // separately.
            _particleBillboardPipeline?.Dispose();
            _gridPipeline?.Dispose();
        }

        #endregion

        #region Instanced warmup

        /// <summary>
        /// Whether an instanced pipeline of the given <paramref name="kind"/> may be built inside the
        /// frame. Otherwise its warmup is requested with <paramref name="build"/> and the result is
        /// true unless that warmup is still running.
        /// </summary>
        private bool InstancedPipelineMayBuildInFrame(RenderPass renderPass, string kind, string title, Action<RenderPass> build)
        {
            if (VkPipelineWarmup.Disabled || InstancedWarmupDisabled)
            {
                return true;
            }

            var recipe = _ctx.RenderPassRecipe(renderPass);
            if (recipe == null)
            {
                return true;
            }

            // For example, kind "scene-mesh-instanced" with recipe key R gives
            // "scene-mesh-instanced|R".
            var warmKey = kind + "|" + recipe.Key;
            var pipelineWarmup = _ctx.PipelineWarmup;
            if (_ctx.SceneCaptureNeedsAllPipelines)
            {
                if (pipelineWarmup.StateOf(warmKey) == VkWarmupState.Running)
                {
                    pipelineWarmup.WaitFor(warmKey);
                }
                return true;
            }

            // The fixture-light layout is touched before the background build uses it.
            _ = _ctx.FixtureLights.Layout;
            return pipelineWarmup.Request(warmKey, title, recipe, build) != VkWarmupState.Running;
        }

        private void BuildThrowawayMeshInstanced(RenderPass pass)
        {
            using var pipeline = new VkSceneMeshInstancedPipeline(_ctx);
            pipeline.Create(pass);
            if (!pipeline.IsValid)
            {
                throw new InvalidOperationException("конвейер инстансных мешей не собрался");
            }
        }

        private void BuildThrowawayLightMeshInstanced(RenderPass pass)
        {
            using var pipeline = new VkLightMeshInstancedPipeline(_ctx);
            pipeline.Create(pass);
            if (!pipeline.IsValid)
            {
                throw new InvalidOperationException("конвейер корпусов приборов не собрался");
            }
        }

        #endregion

        #region Trace overload guard

        /// <summary>
        /// Whether the mesh pipeline should hold the no-trace variant because the scene is settling or
        /// the measured frame time is too high. Re-evaluated at most every 100 ms unless the BLAS
        /// completion count has moved.
        /// </summary>
        private bool HoldReflectionTraceForOverload()
        {
            if (MeshTraceOverloadGuard.Disabled || MeshTraceVariantDisabled || !_ctx.RayQuerySupported || _ctx.SceneCaptureNeedsAllPipelines || !_ctx.GpuZonesEnabled)
            {
                return false;
            }

            long now = Environment.TickCount64;
            // Between evaluations the last decision is reused, for at most 100 ms, and only while
            // the BLAS completion count has not moved. Movement forces a fresh evaluation at once.
            if (now - _traceOverloadCheckedAt < 100 && SceneRayTracingBuildStatus.Built == _traceOverloadBuilt)
            {
                return _traceOverloadLastHold;
            }

            _traceOverloadCheckedAt = now;
            bool settling = SceneTraceSettling(now, out string why, out bool newlyWanted);
            // When the trace has just been wanted again and the guard decides from the last
            // heaviest frame time, the re-enable no longer counts as a settling reason.
            if (newlyWanted
                && _traceOverload.OnWantedAgain(_ctx.SwapchainManager.TryGetHeaviestSceneFrameMs(out double lastFrameMs) ? lastFrameMs : 0d))
            {
                newlyWanted = false;
            }

            if (settling)
            {
                // A guard that has already shown the frame to be light ignores settling, except
                // when the trace has just been wanted again.
                if (_traceOverload.Proven && !newlyWanted)
                {
                    settling = false;
                }
                else if (!_traceOverload.SettlingExpired(now))
                {
                    // While settling has not expired, the frame measurement restarts, so that
                    // frames drawn during settling do not feed the hold decision.
                    _ctx.SwapchainManager.RestartGuardMeasure();
                }
            }

            // When no frame time is available, 0 is passed to the guard.
            double frameMs = _ctx.SwapchainManager.TryGetHeaviestSceneFrameMs(out double measuredMs) ? measuredMs : 0d;
            bool wasWaitingForMeasure = _traceOverload.WaitingForMeasure;
            bool holdChanged = false;
            bool hold = _traceOverload.Update(frameMs, now, settling, ref holdChanged);

            // Logged only when the settling state changes, not on every evaluation.
            if (settling != _traceOverloadSettling)
            {
                _traceOverloadSettling = settling;
                if (settling && !_traceOverload.Holding)
                {
                    Logger.Info("Сцена 3D оседает ({Why}) — меши рисует вариант без трассировки отражений, замер кадра начнётся заново, когда она осядет (задача №4446)", why);
                }
            }

            if (_traceOverload.WaitingForMeasure != wasWaitingForMeasure)
            {
                if (_traceOverload.WaitingForMeasure)
                {
                    Logger.Info("Кадр 3D ещё не замерен — меши рисует вариант без трассировки отражений, пока замер не покажет, что кадр легче {Hold:F0} мс (задача №4436)", MeshTraceOverloadGuard.HoldMs);
                }
                else if (!hold)
                {
                    Logger.Info(
                        frameMs > 0d
                            ? "Кадр 3D замерен: {Ms:F0} мс видеокарты — меши рисует полный вариант с трассировкой отражений"
                            : "Кадр 3D не замерен за {Ms:F0} мс — меши рисует полный вариант с трассировкой отражений",
                        frameMs > 0d ? frameMs : 10000d);
                }
            }

            if (holdChanged)
            {
                if (hold)
                {
                    Logger.Warn("Кадр 3D тяжёлый: {Ms:F0} мс видеокарты (порог {Hold:F0} мс) — меши рисует вариант БЕЗ трассировки отражений, чтобы видеокарта не зависла; полный вернётся, когда кадр станет легче {Release:F0} мс (задача №4429, LS_DISABLE_MESH_TRACE_OVERLOAD_GUARD=1 — выключить)", frameMs, MeshTraceOverloadGuard.HoldMs, MeshTraceOverloadGuard.ReleaseMs);
                }
                else
                {
                    Logger.Info("Кадр 3D полегчал: {Ms:F0} мс видеокарты — меши снова рисует полный вариант с трассировкой отражений (задача №4429)", frameMs);
                }
            }

            // Stored for the polls that land inside the 100 ms window.
            _traceOverloadLastHold = hold;
            return hold;
        }

        /// <summary>
        /// The "settling" half of the trace overload guard: true while BLAS builds are queued (and the
        /// queue has not stalled), when BLAS completions just moved, or when the reflection trace was
        /// just wanted. <paramref name="why"/> names the reason.
        /// </summary>
        private bool SceneTraceSettling(long now, out string why, out bool newlyWanted)
        {
            why = null;
            var built = SceneRayTracingBuildStatus.Built;
            var queued = SceneRayTracingBuildStatus.Queued;

            // Measured on every call so that movement is judged against the latest mark.
            var firstKnown = _traceOverloadBuilt < 0;
            var motion = !firstKnown && built != _traceOverloadBuilt;
            if (firstKnown || motion)
            {
                _traceOverloadBuiltAt = now;
            }

            newlyWanted = false;
            _traceOverload.NoteWanted(_ctx.ReflectionTraceWanted, now, ref newlyWanted);

            _traceOverloadBuilt = built;
            // A queue that has not completed anything for QueueStallMs (3 s) no longer counts as
            // settling. For example, a count that last moved at tick 10 000 stops holding at tick
            // 13 000 even if builds are still queued.
            if (queued > 0 && now - _traceOverloadBuiltAt < QueueStallMs)
            {
                why = "в очереди BLAS: " + queued;
            }
            else if (motion)
            {
                why = "достроены BLAS";
            }
            else if (newlyWanted)
            {
                why = "включена трассировка отражений";
            }
            return why != null;
        }

        private bool TryUseNoTraceForOverload(RenderPass renderPass, SampleCountFlags samples)
        {
            // The no-trace variant is used only while the guard holds the trace off.
            if (!HoldReflectionTraceForOverload())
            {
                return false;
            }

            if (_meshNoTracePipelines.TryGet(renderPass, samples, _frameTick, out var pipeline))
            {
                _meshPipeline = pipeline;
                return true;
            }

            var warmKey = MeshWarmupKey(renderPass, trace: false);
            if (warmKey == null)
            {
                return false; // no recipe for the pass — keep the current pipeline
            }

            var state = _ctx.PipelineWarmup.StateOf(warmKey);
            // The no-trace warmup is requested here but not waited for. This call keeps the
            // current pipeline, and a later call can switch once the warmup is Ready.
            if (state == VkWarmupState.None)
            {
                // Not requested yet: request the no-trace warmup so a later tick can use it.
                MeshPipelineMayBuildInFrame(renderPass, warmKey, trace: false);
                return false;
            }

            if (state != VkWarmupState.Ready)
            {
                return false;
            }

            // The warmup is Ready, so creating the no-trace pipeline inside the frame is expected
            // to be cheap.
            var noTrace = _meshNoTracePipelines.Get(renderPass, samples, _frameTick, () =>
            {
                var created = new VkSceneMeshPipeline(_ctx);
                created.Create(renderPass, _ctx.RayQuerySupported, false);
                return created;
            });
            if (noTrace == null || !noTrace.IsValid)
            {
                return false;
            }

            _meshPipeline = noTrace;
            return true;
        }

        #endregion
    }

    #endregion
}
