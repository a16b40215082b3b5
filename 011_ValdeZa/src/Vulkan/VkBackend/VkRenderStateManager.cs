/*
 * Keeps GL-style render state for a Vulkan backend in plain fields and turns a few calls into
 * recorded Vulkan work. Resource ids come from NextId and are tagged by kind in _resources. Bind
 * calls only update the current vertex array, buffer, texture-unit and framebuffer fields that
 * other parts of the class read. Binding or unbinding a framebuffer first flushes the open
 * offscreen render pass and then resolves the new id to a render target. GPU culling records into
 * pre-commands tied to the active command buffer, and offscreen accumulation uses its own
 * dedicated command buffer. Cloud drawing goes into the active render pass only while the calling
 * thread owns the frame, and each of these three paths logs and swallows exceptions, returning 0
 * or false.
 */
using Silk.NET.Vulkan.Extensions.KHR;
using NLog;
using OpenTK.Mathematics;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using TorveRia.Common.Enums.Graphics;
using TorveRia.Common.Graphics;
using TorveRia.Common.Interfaces.Graphics;
using Buffer = Silk.NET.Vulkan.Buffer;
using Extent2D = Silk.NET.Vulkan.Extent2D;
using CommandBuffer = Silk.NET.Vulkan.CommandBuffer;
using BufferUsage = TorveRia.Common.Enums.Graphics.BufferUsage;
using DescriptorSetLayout = Silk.NET.Vulkan.DescriptorSetLayout;
using DeviceMemory = Silk.NET.Vulkan.DeviceMemory;
using IDisposable = System.IDisposable;
using Image = Silk.NET.Vulkan.Image;
using MemoryBarrier = Silk.NET.Vulkan.MemoryBarrier;
using Pipeline = Silk.NET.Vulkan.Pipeline;
using Result = Silk.NET.Vulkan.Result;
using ShaderModule = Silk.NET.Vulkan.ShaderModule;
using Format = Silk.NET.Vulkan.Format;

namespace ValdeZa.Vulkan.VkBackend
{
    /// <summary>
    /// Vulkan implementation of IRenderStateManager.
    /// Tracks render state for the Vulkan backend. Actual rendering is driven
    /// by the pipeline objects (VkColorQuadPipeline, VkTexturedQuadPipeline, etc.).
    /// </summary>
    public sealed partial class VkRenderStateManager : IRenderStateManager
    {
        /// <summary>
        /// Created on the first RenderVolumetricClouds call that passes its guards, and null until
        /// then, which is why CloudDrawCount reports 0 before any cloud draw.
        /// </summary>
        private VkVolumetricCloudsRenderer _clouds;
        private readonly VkContext _ctx;
        private readonly VkGraphicsDevice _graphicsDevice;
        /// <summary>
        /// Both CullArenaOnGpu and RenderVolumetricClouds record into this buffer, and a zero
        /// handle means there is no active frame buffer to record into.
        /// </summary>
        private CommandBuffer _activeCmd;
        private Extent2D _activeExtent;
        /// <summary>
        /// RenderVolumetricClouds requires a non-zero handle here, so clouds are drawn only inside
        /// an already-open render pass.
        /// </summary>
        private Silk.NET.Vulkan.RenderPass _activeRenderPass;
        private Silk.NET.Vulkan.Framebuffer _activeFramebuffer;
        private Silk.NET.Vulkan.RenderPass _activeLoadRenderPass;
        private VkColorQuadPipeline _colorQuadPipeline;
        private VkTexturedQuadPipeline _texturedQuadPipeline;
        private VkTexturedQuadPipeline _texturedQuadPipelineKeepAlpha;
        private VkMappingChannelsPipeline _mappingChannelsPipeline;
        private VkLinePipeline _linePipeline;
        private VkTextPipeline _textPipeline;
        private VkFixtureQuadPipeline _fixtureQuadPipeline;
        private VkFixtureTextPipeline _fixtureTextPipeline;
        /// <summary>
        /// _hasActiveFrame reads this, so draw paths that check it act only on the thread that
        /// currently owns the frame.
        /// </summary>
        private FrameOwnership _frameOwnership;
        private bool _blendEnabled;
        private Silk.NET.Vulkan.BlendFactor _blendDstRgb;
        private Silk.NET.Vulkan.BlendFactor _blendDstAlpha;
        private Silk.NET.Vulkan.BlendOp _blendEqRgb;
        private Silk.NET.Vulkan.BlendOp _blendEqAlpha;
        private float _blendColorR;
        private float _blendColorG;
        private float _blendColorB;
        private float _blendColorA;
        private bool _depthTestEnabled;
        private bool _cullFaceEnabled;
        private bool _scissorTestEnabled;
        private bool _wireframe;
        private float _clearR;
        private float _clearG;
        private float _clearB;
        private float _clearA;
        private bool _clearRequested;
        private bool _clearColor;
        private bool _clearDepth;
        /// <summary>
        /// BindFramebuffer and UnbindFramebuffer set this and the draw and read ids together, while
        /// BindDrawFramebuffer and BindReadFramebuffer change only their own id.
        /// </summary>
        private int _currentFbo;
        private int _currentDrawFbo;
        private int _currentReadFbo;
        private int _currentDrawBuffer;
        private int _currentDrawTextureId;
        private int _activeTextureUnit;
        private int _currentVao;
        private int _currentArrayBuffer;
        private int _currentElementBuffer;
        private int _nextId;
        private VkIsfPipeline _isfPipeline;
        private VkEffectRenderPipeline _effectRenderPipeline;
        private Silk.NET.Vulkan.RenderPass _offscreenQuadRenderPass;
        private VkTexturedQuadPipeline _offscreenQuadPipeline;
        private bool _offscreenQuadInitialized;
        private VkTextPipeline _offscreenTextPipeline;
        private bool _offscreenTextInitialized;
        private VkTextPipeline _offscreenTextPipelineAlpha;
        private bool _offscreenTextAlphaInitialized;
        private VkMappingChannelsPipeline _offscreenMappingChannelsPipeline;
        private bool _offscreenMappingChannelsInitialized;
        private bool _mappingChannelsIncompatWarned;
        private VkFixtureQuadPipeline _offscreenFixtureQuadPipeline;
        private bool _offscreenFixtureQuadInitialized;
        private bool _fixtureQuadIncompatWarned;
        private readonly System.Action<int> _fbEvictionCallback;
        private VkSceneRenderer _sceneRenderer;
        private VkSceneGridPipeline _sceneGridPipeline;
        /// <summary>
        /// Set when a framebuffer is bound and cleared when it is unbound, so it is null for
        /// framebuffer 0 or when no graphics device is available.
        /// </summary>
        private VkRenderTarget _currentOffscreenRT;
        private CommandBuffer _offscreenCmd;
        private bool _offscreenRenderPassActive;
        private int _fsqDiagCount;
        private CommandBuffer _frameOrderedCmd;
        private int _frameOrderedThread;
        private bool _fsr3Ready;
        private float _fsr3JitterX;
        private float _fsr3JitterY;
        private bool _hdrSwapped;
        private VkLinePipeline _hdrSavedLine;
        private VkTextPipeline _hdrSavedText;
        private VkColorQuadPipeline _hdrSavedColorQuad;
        private VkTexturedQuadPipeline _hdrSavedTexturedQuad;
        private VkTexturedQuadPipeline _hdrSavedTexturedQuadKeepAlpha;
        private VkLightBaker _lightBaker;
        /// <summary>
        /// 32 * 1024 * 1024 gives 33,554,432, and it is internal so other code in the assembly can
        /// check sizes against the same limit.
        /// </summary>
        internal const int ObjectMotionStagingLimit = 32 * 1024 * 1024;
        private const int ObjectMotionVertexStride = 32;
        /// <summary>
        /// Bits 62 and 61 do not overlap, so both can be OR-ed into one long key, and both sit
        /// below the sign bit so they cannot make a key negative.
        /// </summary>
        private const long InstancedKeyBit = 1L << 62;
        private const long DynamicKeyBit = 1L << 61;
        private int _objectMotionStagingUsed;
        private VkRenderTarget _objectMotionTarget;
        private int _nanDiagCounter;
        private Silk.NET.Vulkan.RenderPass _offscreenTextRenderPass;
        private Silk.NET.Vulkan.RenderPass _offscreenQuadRenderPassDual;
        private VkTexturedQuadDualPipeline _offscreenQuadPipelineDual;
        private bool _offscreenQuadDualInitialized;
        private System.Action<int> _fbEvictionCallbackDual;
        private VkFxaaPipeline _offscreenHdrCompositePipeline;
        private (TextureFormat, bool) _offscreenHdrCompositeKey;
        private VkLinePipeline _offscreenLinePipeline;
        private VkParticleEqPipeline _particleEqPipeline;
        private VkVolumetricPointPipeline _volumetricPointPipeline;
        private VkProjectionCombinePipeline _projectionCombinePipeline;
        private bool _projectionCombineFailed;
        private int[] _projectionGroups;
        private int[] _projectionIndices;
        private int _projectionGroupCount;
        private bool _projectionPlanDirty;
        private Buffer _projectionGroupsBuffer;
        private DeviceMemory _projectionGroupsMem;
        private ulong _projectionGroupsSize;
        private unsafe void* _projectionGroupsPtr;
        private Buffer _projectionIndicesBuffer;
        private DeviceMemory _projectionIndicesMem;
        private ulong _projectionIndicesSize;
        private unsafe void* _projectionIndicesPtr;
        /// <summary>
        /// Volatile so that a write on one thread is seen by reads on another without a lock.
        /// </summary>
        private volatile bool _projectionCombineOnGpu;
        private double _rbEnsureMs;
        private double _rbBeginCmdMs;
        private double _rbRecordMs;
        private double _rbEndCmdMs;
        private double _rbCopyMs;
        private int _rbDiagCount;
        private bool _stagingIsCached;
        private VkColorBufferComputePipeline _computePipeline;
        private bool _computePipelineFailed;
        private Buffer _computeUvsBuffer;
        private DeviceMemory _computeUvsMem;
        private ulong _computeUvsSize;
        private unsafe void* _computeUvsPtr;
        private Vector4[] _computeUvsUploaded;
        private int _computeUvsUploadedCount;
        private unsafe void* _computeUvsUploadedPtr;
        private ulong _computeUvsUploadedBufferSize;
        private Buffer _computeColorsBuffer;
        private DeviceMemory _computeColorsMem;
        private ulong _computeColorsSize;
        private Buffer _computeWwwBuffer;
        private DeviceMemory _computeWwwMem;
        private ulong _computeWwwSize;
        private Buffer _computeColorsStaging;
        private DeviceMemory _computeColorsStagingMem;
        private ulong _computeColorsStagingSize;
        private unsafe void* _computeColorsStagingPtr;
        private Buffer _computeWwwStaging;
        private DeviceMemory _computeWwwStagingMem;
        private ulong _computeWwwStagingSize;
        private unsafe void* _computeWwwStagingPtr;
        private double _csDispatchMs;
        private double _csCopyMs;
        private int _csDiagCount;
        private bool _computeReadbackPending;
        private int _computeReadbackPointCount;
        private Vector4[] _computeReadbackColorTarget;
        private Vector4[] _computeReadbackWhiteTarget;
        private double _csAsyncRecordMs;
        private int _csAsyncDiagCount;
        private int _csAsyncUvUploads;
        private Buffer _cachedStagingRgb;
        private DeviceMemory _cachedMemRgb;
        private ulong _cachedSizeRgb;
        private unsafe void* _cachedMappedRgb;
        private Buffer _cachedStagingW;
        private DeviceMemory _cachedMemW;
        private ulong _cachedSizeW;
        private unsafe void* _cachedMappedW;
        private byte[] _cachedRgbPixels;
        private byte[] _cachedWPixels;
        private VkExternalStorageBuffer<Vector4> _computeColorsView;
        private VkExternalStorageBuffer<Vector4> _computeWwwView;
        /// <summary>
        /// Volatile for the same reason as the flags below it, since these are read and written
        /// from more than one thread.
        /// </summary>
        private volatile bool _computeGpuConsumerLastFrame;
        private bool _computeWhitePendingSkipped;
        private volatile bool _cpuColorCopyRequested;
        private volatile bool _cpuWhiteCopyRequested;
        private bool _computeColorsPendingSkipped;
        private int _computeLastPointCount;
        private VkReflectionProbeBaker _probeBaker;
        private VkRenderTarget _inlineOffscreenTarget;
        private int[] _inlineSavedViewport;
        private Extent2D _inlineSavedExtent;
        private Silk.NET.Vulkan.RenderPass _inlineSavedRenderPass;
        private VkBloomPipeline _offscreenBloomPipeline;
        private CommandBuffer _sceneCaptureCmd;
        private VkRenderTarget _sceneCaptureRT;
        private VkFixtureQuadPipeline _sceneCaptureFixturePipeline;
        private bool _sceneCaptureBlocking;
        private Silk.NET.Vulkan.Sampler _dofNearestSampler;
        private bool _dofFailedLogged;
        private VkSceneGBuffer _sceneGBuffer;
        private bool _gbufferPassOpen;
        private bool _gbufferFailedLogged;
        private Silk.NET.Vulkan.RenderPass _deferredLightPass;
        private VkDeferredLightRenderer _liveDeferredLight;
        private bool _deferredLightFailedLogged;
        /// <summary>
        /// Internal so code outside this class can use the same 30-frame count.
        /// </summary>
        internal const int GBufferOwnerIdleFrames = 30;
        private const int HiZRing = 4;
        private const int HiZLag = 3;
        private const int HiZGroup = 8;
        private const int HiZSlotFloats = 4096;
        /// <summary>
        /// 4096 floats at 4 bytes each is 16,384 bytes per slot.
        /// </summary>
        private const ulong HiZSlotBytes = HiZSlotFloats * 4UL;
        private const long HiZMaxAgeFrames = 120L;
        private bool _hiZFailed;
        private long _hiZLastSweepFrame;
        private bool _hiZPending;
        private VkRenderTarget _hiZPendingTarget;
        private string _hiZPendingKey;
        private Matrix4d _hiZPendingVp;
        private Vector3d _hiZPendingEye;
        private DescriptorSetLayout _hiZSetLayout;
        private Silk.NET.Vulkan.PipelineLayout _hiZPipelineLayout;
        private Silk.NET.Vulkan.DescriptorPool _hiZPool;
        private Pipeline _hiZPipelineSingle;
        private Pipeline _hiZPipelineMulti;
        private ShaderModule _hiZModuleSingle;
        private ShaderModule _hiZModuleMulti;
        private Silk.NET.Vulkan.Sampler _hiZSampler;
        private const int Ring = 4;
        private int _pendingLuminanceKey;
        private bool _luminanceUnsupported;
        /// <summary>
        /// Four 16-bit float channels, so each texel takes 8 bytes.
        /// </summary>
        private const Format LuminanceFormat = Format.R16G16B16A16Sfloat;
        private const int OffscreenLuminanceKey = int.MinValue;
        private Image _taaDepthImage;
        private DeviceMemory _taaDepthMemory;
        private Silk.NET.Vulkan.ImageView _taaDepthView;
        private Silk.NET.Vulkan.Sampler _taaDepthSampler;
        private int _taaDepthWidth;
        private int _taaDepthHeight;
        private int _taaDepthGeneration;
        private bool _taaDepthFailed;
        private bool _taaDepthFresh;
        private Image _taaPrevDepthImage;
        private DeviceMemory _taaPrevDepthMemory;
        private Silk.NET.Vulkan.ImageView _taaPrevDepthView;
        private bool _taaDepthWritten;
        private bool _taaPrevDepthValid;
        private int _taaDepthParity;
        private long _taaDepthLastUseTicks;
        private string _screenAoOwner;
        private ScreenAoView _screenAoSnapshotView;
        private bool _screenAoPending;
        private VkRenderTarget _screenAoPendingTarget;
        private string _screenAoPendingKey;
        private ScreenAoView _screenAoPendingView;
        private const int ScreenAoReleaseFrames = 300;
        private string _screenColorRetakeKey;
        private bool _screenColorRetakePending;
        private bool _screenColorFullSizeExpected;
        private VkRenderTarget _screenAoDeferredTarget;
        private string _screenAoDeferredKey;
        private ScreenAoView _screenAoDeferredView;
        private const string CaptureSnapshotOwner = "capture";
        private VkSkyFogRenderer _skyFog;
        private VkSkyStarsRenderer _skyStars;
        private VkVisualizerLightRenderer _visualizerLight;
        private VkVisualizerComposePipeline _visualizerCompose;
        private (TextureFormat, bool) _visualizerComposeKey;

        /// <summary>
        /// These uniform setters have empty bodies and keep no state, so any value passed in is
        /// dropped.
        /// </summary>
        public void Uniform1i(int location, int value) { }
        public void Uniform1f(int location, float value) { }
        public void Uniform2f(int location, float x, float y) { }
        public void Uniform3f(int location, float x, float y, float z) { }
        public void Uniform4f(int location, float x, float y, float z, float w) { }
        public void UniformMatrix4(int location, bool transpose, ref Matrix4 matrix) { }
        public void UniformMatrix3(int location, bool transpose, ref Matrix3 matrix) { }
        public void ProgramUniform1i(int program, int location, int value) { }
        public void ProgramUniform1f(int program, int location, float value) { }

        /// <summary>
        /// The new id is tagged "vao" in _resources, and IsVertexArray checks only that the id is
        /// present, so it also returns true for ids tagged "buffer" or "framebuffer".
        /// </summary>
        public int GenVertexArray() { int id = NextId(); _resources[id] = "vao"; return id; }
        /// <summary>
        /// Only one id is made whatever count is, because the out parameter can hold a single
        /// value.
        /// </summary>
        public void GenVertexArrays(int count, out int vao) { vao = GenVertexArray(); }
        public bool IsVertexArray(int vao) { return _resources.ContainsKey(vao); }

        /// <summary>
        /// Ids come from the same NextId sequence as vertex arrays and framebuffers, so an id is
        /// never shared across kinds.
        /// </summary>
        public void GenBuffers(int count, out int buffer) { buffer = NextId(); _resources[buffer] = "buffer"; }
        /// <summary>
        /// Id 0 is skipped, so the reserved null handle is never removed from _resources.
        /// </summary>
        public void DeleteBuffer(int buffer) { if (buffer != 0) _resources.Remove(buffer); }
        public void BufferDataArray(int sizeBytes, IntPtr data, BufferUsage usage) { }
        public void BufferDataArrayFloat(float[] data, BufferUsage usage) { }
        public void EnableVertexAttribArray(int index) { }
        public void VertexAttribPointer(int index, int components, VertexAttribType type, bool normalized, int stride, int offset) { }

        public void BindUniformBuffer(int buffer) { }
        public void UnbindUniformBuffer() { }
        public void BufferDataUniform(int sizeBytes, IntPtr data, BufferUsage usage) { }
        public void BufferSubDataUniform(IntPtr offset, int sizeBytes, IntPtr data) { }
        public void BindShaderStorageBuffer(int buffer) { }
        public void UnbindShaderStorageBuffer() { }
        public void BufferDataShaderStorage(int sizeBytes, IntPtr data, BufferUsage usage) { }
        public void BufferSubDataShaderStorage(IntPtr offset, int sizeBytes, IntPtr data) { }

        internal static VkRenderStateManager Instance { get; private set; }
        internal static VkRenderStateManager ActiveInstance { get; private set; }

        /// <summary>
        /// Returns 0 without recording anything when culling is turned off by the environment, when
        /// the entry span is empty, or when the device lacks multi-draw-indirect support.
        /// </summary>
        public int CullArenaOnGpu(long arenaStamp, System.ReadOnlySpan<GpuCullEntry> entries,
            in OpenTK.Mathematics.Matrix4 modelToClip,
            float viewportWidth, float viewportHeight, float tinyPixels)
        {
            if (VkArenaCull.DisabledByEnv || entries.Length == 0 || !_ctx.MultiDrawIndirectSupported)
                return 0;
            try
            {
                // Gets a pre-command buffer linked to the active frame buffer, so the culling work
                // is ordered ahead of that frame's draws. A zero handle means none was available,
                // and 0 is returned.
                var cmd = _ctx.BeginPreCommandsFor(_activeCmd);
                if (cmd.Handle == 0) return 0;
                // Any non-zero result comes straight from ArenaCull.Record, and any exception
                // returns 0, the same value as the skip cases.
                return _ctx.ArenaCull.Record(cmd, arenaStamp, entries, in modelToClip,
                    viewportWidth, viewportHeight, tinyPixels);
            }
            catch (System.Exception ex) { Logger.Error(ex, "VkRSM.CullArenaOnGpu failed"); return 0; }
        }

        /// <summary>
        /// Binding a texture also makes its unit the active one, and the unit-to-texture map keeps
        /// one id per unit, so a later bind on the same unit replaces the earlier one.
        /// </summary>
        public void BindTexture(int unit, int textureId)
        {
            _activeTextureUnit = unit;
            _textureBindings[unit] = textureId;
        }
        /// <summary>
        /// Removes only the unit's binding and leaves _activeTextureUnit as it was.
        /// </summary>
        public void UnbindTexture(int unit) { _textureBindings.Remove(unit); }
        public void ActiveTexture(int unit) { _activeTextureUnit = unit; }
        public void BindTexture2D(int texture) { }
        public void BindVertexArray(int vao) { _currentVao = vao; }
        public void UnbindVertexArray() { _currentVao = 0; }
        public void DeleteVertexArray(int vao) { _resources.Remove(vao); }
        public void BindArrayBuffer(int buffer) { _currentArrayBuffer = buffer; }
        public void UnbindArrayBuffer() { _currentArrayBuffer = 0; }
        public void BindElementBuffer(int buffer) { _currentElementBuffer = buffer; }
        public void UnbindElementBuffer() { _currentElementBuffer = 0; }
        public void BindBufferBaseShaderStorage(int bindingPoint, int buffer) { }
        public void BindBufferBaseUniform(int bindingPoint, int buffer) { }
        /// <summary>
        /// The flush runs before any field changes, so it still sees the previous target in
        /// _currentOffscreenRT. The draw buffer is reset to 0 on every bind.
        /// </summary>
        public void BindFramebuffer(int fbo) { FlushOffscreenRenderPass(); _currentFbo = _currentDrawFbo = _currentReadFbo = fbo; _currentDrawBuffer = 0; // Match the GL "default-to-COLOR_ATTACHMENT0 on bind" convention.
            _currentOffscreenRT = (fbo != 0 && _graphicsDevice != null) ? _graphicsDevice.ResolveRenderTarget(fbo) : null; // Resolved once per bind.

        }

        /// <summary>
        /// Flushes in the same order as BindFramebuffer, then returns every framebuffer id, the
        /// draw buffer and the render target to their defaults.
        /// </summary>
        public void UnbindFramebuffer() { FlushOffscreenRenderPass(); _currentFbo = _currentDrawFbo = _currentReadFbo = 0; _currentDrawBuffer = 0;
            _currentOffscreenRT = null;
        }
        /// <summary>
        /// Changes neither _currentFbo nor _currentOffscreenRT and does not flush, so the render
        /// target resolved by the last BindFramebuffer stays in use.
        /// </summary>
        public void BindDrawFramebuffer(int fbo) { _currentDrawFbo = fbo; }
        public void BindReadFramebuffer(int fbo) { _currentReadFbo = fbo; }
        public int GetCurrentDrawFramebuffer() { return _currentDrawFbo; }
        public int GetCurrentReadFramebuffer() { return _currentReadFbo; }
        public void SetDrawBuffer(int colorAttachmentIndex) { _currentDrawBuffer = colorAttachmentIndex; }
        internal int CurrentDrawBuffer { get { return _currentDrawBuffer; } }
        internal int CurrentDrawFbo { get { return _currentDrawFbo; } }
        public void SetDrawBuffers(params int[] colorAttachmentIndices) { }
        public void SetReadBuffer(int colorAttachmentIndex) { }
        public void BlitFramebuffer(int srcX0, int srcY0, int srcX1, int srcY1, int dstX0, int dstY0, int dstX1, int dstY1, bool colorBit, bool depthBit, bool linear) { }
        public int GenFramebuffer() { int id = NextId(); _resources[id] = "framebuffer"; return id; }
        public void DeleteFramebuffer(int fbo) { if (fbo != 0) _resources.Remove(fbo); }
        /// <summary>
        /// The attachment index is ignored, and only the texture id is kept for
        /// CurrentDrawTextureId.
        /// </summary>
        public void FramebufferTexture2D(int texture, int colorAttachmentIndex = 0) { _currentDrawTextureId = texture; }
        internal int CurrentDrawTextureId { get { return _currentDrawTextureId; } }
        public int GetCurrentFramebuffer() { return _currentFbo; }

        public void DispatchCompute(int groupsX, int groupsY, int groupsZ) { }
        public void MemoryBarrierShaderStorage() { }
        public void MemoryBarrierFramebuffer() { }

        public void BindProgramPipeline(int pipeline) { }
        public void UnbindProgramPipeline() { }

        /// <summary>
        /// Disposes each cached accumulation pipeline, skipping null entries, then clears the cache
        /// so the next AccumulateOffscreenFrame rebuilds its pipeline.
        /// </summary>
        internal void DisposeCaptureAccumulation()
        {
            foreach (var p in _captureAccumulatePipelines.Values) p?.Dispose();
            _captureAccumulatePipelines.Clear();
        }

        /// <summary>
        /// Composites <paramref name="source"/>'s colour into <paramref name="destination"/>
        /// with the given weight and mode in one Vulkan render pass, leaving
        /// <paramref name="destination"/> in color-attachment layout.
        /// </summary>
        public unsafe bool AccumulateOffscreenFrame(
            TorveRia.Common.Interfaces.Graphics.IRenderTarget source,
            TorveRia.Common.Interfaces.Graphics.IRenderTarget destination,
            System.Drawing.Size size, float weight, int mode, bool clearFirst)
        {
            // Every early return happens before any command buffer is started, so a rejected call
            // records nothing.
            if (source is not VkRenderTarget src || destination is not VkRenderTarget dst)
                return false;
            if (src.ColorTexture is not VkTexture srcTex)
                return false;
            // A zero or negative width or height is rejected, so an empty size never starts a
            // pass.
            if (size.Width <= 0 || size.Height <= 0)
                return false;
            // Source and destination must be different objects, because the source is sampled
            // while the destination is the render target of the same pass.
            if (dst.VkRenderPass.Handle == 0 || src == dst)
                return false;
            // The accumulation viewport is the capture rect; the source RT must hold it.
            if (src.Width < size.Width || src.Height < size.Height)
                return false;

            try
            {
                // Pick (lazily, once per destination format/depth) the accumulation pipeline whose
                // render pass matches the destination attachments.
                var key = (dst.ColorFormat, dst.HasDepthAttachment);
                // Destinations with the same colour format and depth flag share one pipeline,
                // built against the render pass of the first such destination.
                if (!_captureAccumulatePipelines.TryGetValue(key, out var pipe))
                {
                    pipe = new VkFrameAccumulatePipeline(_ctx);
                    pipe.Create(dst.VkRenderPass);
                    _captureAccumulatePipelines[key] = pipe;
                }
                // A pipeline that failed to build stays cached, so later calls with the same key
                // return false without trying to build it again.
                if (!pipe.IsValid)
                    return false;

                // Dedicated command buffer: transition the source colour to shader-read, run the
                // single accumulation render pass, then make the destination visible to later reads.
                var cmd = _ctx.BeginDedicatedCommands("AccumulateOffscreenFrame");
                if (cmd.Handle == 0)
                    return false;

                // The transition is skipped when the tracked layout is already shader-read.
                // Otherwise the tracked layout is updated right after recording, so later code
                // sees the new layout.
                if (srcTex.CurrentLayout != Silk.NET.Vulkan.ImageLayout.ShaderReadOnlyOptimal)
                {
                    _ctx.TransitionImageLayoutInCmd(cmd, srcTex.VkImage, srcTex.CurrentLayout,
                        Silk.NET.Vulkan.ImageLayout.ShaderReadOnlyOptimal);
                    srcTex.CurrentLayout = Silk.NET.Vulkan.ImageLayout.ShaderReadOnlyOptimal;
                }
                // Ensure the destination attachments sit in color-attachment layout, then open our own pass.
                dst.PrepareForRenderingInCmd(cmd);
                dst.BeginRenderPass(cmd);
                // The draw area is clamped to the destination, so a 1920x1080 size into a 1280x720
                // destination draws 1280x720.
                int resolvedW = System.Math.Min(size.Width, dst.Width);
                int resolvedH = System.Math.Min(size.Height, dst.Height);
                bool drew = pipe.Draw(cmd, resolvedW, resolvedH, srcTex.DebugId,
                    srcTex.VkImageView, srcTex.VkSampler, weight, mode, clearFirst);
                dst.EndRenderPass(cmd);

                // A global memory barrier that makes this pass's colour writes visible to later
                // fragment-shader and transfer reads. It changes no image layout.
                var barrier = new MemoryBarrier
                {
                    SType = Silk.NET.Vulkan.StructureType.MemoryBarrier,
                    SrcAccessMask = Silk.NET.Vulkan.AccessFlags.ColorAttachmentWriteBit,
                    DstAccessMask = Silk.NET.Vulkan.AccessFlags.ShaderReadBit | Silk.NET.Vulkan.AccessFlags.TransferReadBit
                };
                _ctx.Api.CmdPipelineBarrier(cmd,
                    Silk.NET.Vulkan.PipelineStageFlags.ColorAttachmentOutputBit,
                    Silk.NET.Vulkan.PipelineStageFlags.FragmentShaderBit | Silk.NET.Vulkan.PipelineStageFlags.TransferBit,
                    0, 1, &barrier, 0, null, 0, null);
                // The dedicated commands are ended whether or not Draw succeeded, and the result
                // of Draw is returned as the method's result.
                _ctx.EndDedicatedCommands(cmd, "AccumulateOffscreenFrame");
                return drew;
            }
            catch (System.Exception ex)
            {
                Logger.Error(ex, "VkRSM.AccumulateOffscreenFrame failed");
                return false;
            }
        }

        /// <summary>Clouds draw count.</summary>
        internal long CloudDrawCount => _clouds?.DrawCount ?? 0;

        /// <summary>
        /// Draws the volumetric clouds with the clouds push constants into the active render pass.
        /// </summary>
        public void RenderVolumetricClouds(
            in SceneCloudSettings clouds,
            Vector3 dirCenter,
            Vector3 dirPerNdcX,
            Vector3 dirPerNdcY,
            Vector3d eyeMeters,
            float depthA,
            float depthB,
            float unitsPerMeter,
            float noiseFrame
        )
        {
            // If clouds are hidden, the calling thread does not own the frame, or there is no
            // active command buffer or render pass, the method returns without drawing and without
            // creating the renderer.
            if (!clouds.Visible || !_hasActiveFrame
                || _activeCmd.Handle == 0 || _activeRenderPass.Handle == 0)
                return;
            try
            {
                // The renderer is created once and reused, and the push constants are packed again
                // on every call from the given inputs.
                _clouds ??= new VkVolumetricCloudsRenderer(_ctx);
                var pc = VkVolumetricCloudsRenderer.Pack(in clouds, dirCenter, dirPerNdcX,
                    dirPerNdcY, eyeMeters, depthA, depthB, unitsPerMeter, noiseFrame);
                // Passes on the context's scene-capture flag unchanged to the renderer's Draw.
                bool allow = _ctx.SceneCaptureNeedsAllPipelines;
                _clouds.Draw(_activeCmd, _activeRenderPass, _viewport, in pc, allow);
            }
            catch (System.Exception ex)
            {
                Logger.Error(ex, "VkRSM.RenderVolumetricClouds failed");
            }
        }

        /// <summary>
        /// True only on the thread that owns the current frame, so calls from any other thread are
        /// skipped even while a frame is open.
        /// </summary>
        private bool _hasActiveFrame { get { return _frameOwnership.IsOwnedByCurrentThread; } }

        /// <summary>
        /// An auto-property that is separate from the _offscreenRenderPassActive field, so setting
        /// one does not change the other.
        /// </summary>
        internal bool IsOffscreenRenderPassActive { get; set; }
    }
}
