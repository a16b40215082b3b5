/*
 * Declares the parts of the Vulkan render state manager that hold static settings, interface
 * forwarding and nested state holders. Static flags come from environment variables and loggers
 * are created once per type. Each explicit `IRenderStateManager` member forwards its arguments
 * unchanged to the class member of the same name and returns that member's result where there is
 * one. The nested classes and structs group related GPU handles, render targets and per-frame
 * values so they can be stored, replaced and released together. `FrameOrderedScope` ends
 * frame-ordered offscreen work when disposed.
 */
using System;
using OpenTK.Mathematics;
using TorveRia.Common.Graphics;
using TorveRia.Common.Interfaces.Graphics;
using NLog;
using Silk.NET.Vulkan;

namespace ValdeZa.Vulkan.VkBackend
{
    public sealed partial class VkRenderStateManager : IRenderStateManager
    {
        /// <summary>
        /// Five x,y pairs trace a unit square centred on the origin: (-0.5,-0.5), (0.5,-0.5),
        /// (0.5,0.5), (-0.5,0.5), then the first corner again, so joining consecutive points closes
        /// the outline.
        /// </summary>
        private static readonly float[] OverlayBorderVerts = { -0.5f, -0.5f, 0.5f, -0.5f, 0.5f, 0.5f, -0.5f, 0.5f, -0.5f, -0.5f };
        // Scene-composite shader names - the ONLY pipelines whose subpass (scene HDR vs overlay LDR
        // swapchain) and sample count (render-target MSAA vs single-sample overlay) we override at bind
        // time. All other pipelines stay created in the main HDR render pass and are only ever rebound
        // into that same pass, so they must never be retargeted.
        private static readonly NLog.Logger Logger = LogManager.GetCurrentClassLogger();
        /// <summary>
        /// The ordinal comparer makes lookups exact and case-sensitive, so a name differing only in
        /// letter case is not treated as a scene shader and is never retargeted.
        /// </summary>
        private static readonly System.Collections.Generic.HashSet<string> SceneShaderNames = new(StringComparer.Ordinal)
        {
            "ShaderSceneGrid", "ShaderRenderObjects", "ShaderRenderObjectsWireframe",
            "ShaderGaussianBlur", "ShaderBloomBlur", "ShaderRenderCone", "ShaderRenderPrism",
            "ShaderRenderLightMesh", "ShaderRenderLightMesh2", "ShaderRenderSelectedLightMesh2",
            "ShaderRenderLinesMesh", "ShaderRenderQuadTexture", "ShaderFlipY", "ShaderLinesDummy",
            "ShaderEffectRender", "ShaderEffectProjection", "ShaderEffectProjection2",
            "ShaderRenderFixturesPatch", "ShaderRenderFixturesPatchNormal", "ShaderRenderLedScreen",
            "ShaderRenderProjectionMesh"
        };
        /// <summary>
        /// This is true unless the variable is exactly "1": an unset variable (null), "0" or "true"
        /// all leave deferred haze wanted. Unlike the readonly flags below, it has a setter, so
        /// code can change it after start-up.
        /// </summary>
        internal static bool DeferredHazeWanted { get; set; } = Environment.GetEnvironmentVariable("LS_DISABLE_DEFERRED_HAZE") != "1";
        /// <summary>
        /// This has the opposite sense to the haze flag: it is true only when the variable is
        /// exactly "1". It is read once, at type initialisation, so later changes to the
        /// environment have no effect.
        /// </summary>
        internal static readonly bool TaaDepthRejectDisabled = Environment.GetEnvironmentVariable("LS_DISABLE_TAA_DEPTH_REJECT") == "1";
        /// <summary>
        /// As with the TAA flag, only the exact value "1" disables screen AO, and the value is
        /// fixed for the process once the type initialises.
        /// </summary>
        private static readonly bool _screenAoDisabledByEnv = Environment.GetEnvironmentVariable("LS_DISABLE_SCREEN_AO") == "1";
        /// <summary>
        /// This logger comes from the same `GetCurrentClassLogger` call as `Logger`, so both carry
        /// this class's name; readback messages are kept apart only by which field logs them.
        /// </summary>
        private static readonly NLog.Logger ReadbackLogger = LogManager.GetCurrentClassLogger();
        /// <summary>
        /// The `in` parameters pass each settings struct by readonly reference through the
        /// forwarding hop, so the interface wrapper adds no extra struct copy.
        /// </summary>
        void IRenderStateManager.SetVolumetricBeamFrame(in VolumetricBeamFrame frame) => SetVolumetricBeamFrame(in frame);
        void IRenderStateManager.SetGroundGlow(GroundGlowMap map, in GroundGlowFrame frame) => SetGroundGlow(map, in frame);
        void IRenderStateManager.SetSceneLight(in SceneLightSettings light) => SetSceneLight(in light);
        void IRenderStateManager.SetFog(in SceneFogSettings fog) => SetFog(in fog);
        void IRenderStateManager.RenderVolumetricClouds(in SceneCloudSettings clouds, Vector3 dirCenter,
            Vector3 dirPerNdcX, Vector3 dirPerNdcY, Vector3d eyeMeters,
            float depthA, float depthB, float unitsPerMeter, float noiseFrame) =>
            RenderVolumetricClouds(in clouds, dirCenter, dirPerNdcX, dirPerNdcY, eyeMeters,
                depthA, depthB, unitsPerMeter, noiseFrame);
        /// <summary>
        /// This returns the boolean result of `SetSunShadowMap` unchanged to the interface caller.
        /// </summary>
        bool IRenderStateManager.SetSunShadowMap(bool wanted, in SunShadowMapView view, ReadOnlySpan<RayTracedInstance> casters, long castersVersion) =>
            SetSunShadowMap(wanted, in view, casters, castersVersion);
        void IRenderStateManager.SetScreenSpaceAo(in ScreenAoView view) => SetScreenSpaceAo(in view);
        void IRenderStateManager.SetSceneReflection(in SceneReflectionSettings settings) => SetSceneReflection(in settings);
        /// <summary>
        /// The integer count or result from `CullArenaOnGpu` is passed straight back, along with
        /// the same span and matrix references.
        /// </summary>
        int IRenderStateManager.CullArenaOnGpu(long arenaStamp, ReadOnlySpan<GpuCullEntry> entries,
                                               in Matrix4 modelToClip, float viewportWidth,
                                               float viewportHeight, float tinyPixels) =>
            CullArenaOnGpu(arenaStamp, entries, in modelToClip, viewportWidth, viewportHeight, tinyPixels);
        void IRenderStateManager.SetBloomSettings(in BloomSettings settings) => SetBloomSettings(in settings);
        void IRenderStateManager.ApplyOffscreenBloom(IRenderTarget target, System.Drawing.Size viewportSize, in BloomSettings settings) =>
            ApplyOffscreenBloom(target, viewportSize, in settings);
        bool IRenderStateManager.DispatchSceneFsr3(IRenderTarget sceneTarget, in SceneFsr3Request request) =>
            DispatchSceneFsr3(sceneTarget, in request);
        bool IRenderStateManager.ApplySceneDepthOfField(int sourceTextureId, IRenderTarget depthSource, SceneDofTargets targets, in SceneDofPass pass, bool dedicated) =>
            ApplySceneDepthOfField(sourceTextureId, depthSource, targets, in pass, dedicated);
        void IRenderStateManager.RequestSceneHiZ(in Matrix4d viewProjection, in Vector3d eye) =>
            RequestSceneHiZ(in viewProjection, in eye);

        /// <summary>
        /// `Dispose` copies the owner and clears the field before calling
        /// `EndFrameOrderedOffscreen`. A second `Dispose` therefore sees null and does nothing, so
        /// each scope ends frame-ordered offscreen work at most once.
        /// </summary>
        private sealed class FrameOrderedScope : IDisposable
        {
            private VkRenderStateManager? _owner;
            public FrameOrderedScope(VkRenderStateManager owner) => _owner = owner;
            public void Dispose()
            {
                var o = _owner;
                _owner = null;
                o?.EndFrameOrderedOffscreen();
            }
        }

        /// <summary>
        /// The pipeline fields are declared non-null with `null!` but start empty, so each must be
        /// assigned before first use. `LineFrame` starts at -1 until a frame value is stored.
        /// </summary>
        private sealed class HdrPipelineSet
        {
            public VkLinePipeline Line = null!;
            public VkTextPipeline Text = null!;
            public VkColorQuadPipeline ColorQuad = null!;
            public VkTexturedQuadPipeline TexturedQuad = null!;
            public VkTexturedQuadPipeline TexturedQuadKeepAlpha = null!;
            public long LineFrame = -1;
        }

        /// <summary>
        /// This groups the depth-of-field source, depth wrapper, intermediate and output targets
        /// with their matching pipelines. Each pair of integers such as `HalfW` and `HalfH` records
        /// the size that goes with one target. The `P`-prefixed pipelines start empty under `null!`
        /// and must be set before any pass runs.
        /// </summary>
        private sealed class DofRecord
        {
            public VkTexture? Src;
            // Depth source, cached per bound RT so we only reallocate the wrapper when the
            // compute-path RT changes.
            public VkTexture? DepthOwner;
            public VkRenderTarget? DepthRt;
            public VkRenderTarget? Tiles;
            public VkRenderTarget? PreHalf;
            public VkRenderTarget? PreQuarter;
            public VkRenderTarget? Gather;
            public VkRenderTarget? CocHalf;
            public VkRenderTarget? Dst;
            public VkRenderTarget? PreCoarse;
            public VkRenderTarget? FlareSrc;
            public VkSceneDofPipeline PTiles = null!;
            public VkSceneDofPipeline PPreHalf = null!;
            public VkSceneDofPipeline PPreQuarter = null!;
            public VkSceneDofPipeline PGather = null!;
            public VkSceneDofPipeline PCombine = null!;
            public VkSceneDofPipeline PCoc = null!;
            public VkSceneDofPipeline PCoarse = null!;
            public VkSceneDofPipeline PFlare = null!;
            public int TileW, TileH;
            public int HalfW, HalfH;
            public int QuarterW, QuarterH;
            public int Width, Height;
            public int CoarseW, CoarseH;
            public int FlareW, FlareH;
        }

        /// <summary>
        /// The six four-element arrays run in parallel: one index selects a slot's width, height,
        /// pixel height, view-projection, eye and frame together. `Set`, `SetTarget` and
        /// `SetDepthView` are kept side by side, recording which target and depth view the
        /// descriptor set was built for.
        /// </summary>
        private sealed class HiZRingState
        {
            public Silk.NET.Vulkan.Buffer Buffer;
            public DeviceMemory Memory;
            public IntPtr Mapped;
            public readonly int[] Width = new int[4];
            public readonly int[] Height = new int[4];
            public readonly int[] PixelHeight = new int[4];
            public readonly Matrix4d[] ViewProjection = new Matrix4d[4];
            public readonly Vector3d[] Eye = new Vector3d[4];
            public readonly long[] Frame = new long[4];
            public long Count;
            public long LastUsedFrame;
            public DescriptorSet Set;
            public VkRenderTarget SetTarget;
            public ulong SetDepthView;
        }

        /// <summary>
        /// `Buffers`, `Memories` and `Mapped` share an index, so entry i of each belongs to the
        /// same readback buffer, with `Count` as a running tally.
        /// </summary>
        private sealed class LuminanceMeter
        {
            public Image Image;
            public DeviceMemory ImageMemory;
            public readonly Silk.NET.Vulkan.Buffer[] Buffers = new Silk.NET.Vulkan.Buffer[4];
            public readonly DeviceMemory[] Memories = new DeviceMemory[4];
            public readonly IntPtr[] Mapped = new IntPtr[4];
            public long Count;
        }

        /// <summary>
        /// As a struct, each note is copied on assignment, including both 4x4 matrices, so changing
        /// a copy does not update the stored note.
        /// </summary>
        private struct ObjectMotionNote
        {
            public int Note;
            public long CacheStamp;
            public int VertexByteOffset;
            public int IndexByteOffset;
            public int IndexCount;
            public OpenTK.Mathematics.Matrix4 Mvp;
            public OpenTK.Mathematics.Matrix4 Model;
        }

        /// <summary>
        /// Most fields copy by value when the struct is assigned, but `Viewport` is an array
        /// reference, so two copies share and can change the same viewport values.
        /// </summary>
        private struct SavedFrame
        {
            public CommandBuffer Cmd;
            public Extent2D Extent;
            public RenderPass RenderPass;
            public Framebuffer Framebuffer;
            public RenderPass LoadRenderPass;
            public VkColorQuadPipeline ColorQuad;
            public VkTexturedQuadPipeline TexturedQuad;
            public VkTexturedQuadPipeline TexturedQuadKeepAlpha;
            public VkMappingChannelsPipeline MappingChannels;
            public VkLinePipeline Line;
            public VkTextPipeline Text;
            public VkFixtureQuadPipeline FixtureQuad;
            public VkFixtureTextPipeline FixtureText;
            public bool HasFrame;
            public int FrameOwnerThreadId;
            public int[] Viewport;
            public bool BlendEnabled;
            public BlendFactor BlendSrcRgb;
            public BlendFactor BlendDstRgb;
            public BlendFactor BlendSrcAlpha;
            public BlendFactor BlendDstAlpha;
            public BlendOp BlendEqRgb;
            public BlendOp BlendEqAlpha;
            public bool DepthTestEnabled;
        }
    }
}
