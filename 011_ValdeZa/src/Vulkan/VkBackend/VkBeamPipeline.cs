/*
 * Builds and drives a Vulkan graphics pipeline that draws light-beam meshes. Create compiles the
 * embedded GLSL shaders and builds the descriptor layout, descriptor pool, pipeline layout and
 * pipeline against a render pass. Draw copies each mesh into shared host-visible vertex and index
 * buffers and records one indexed draw with a 112-byte push-constant block. BeginFrame must run at
 * the start of each frame to reset the buffer offsets, and each later Draw appends its data after
 * the previous one. BeginBatch and EndBatch bracket a run of draws that reuse one pipeline bind
 * and one descriptor-set bind. Descriptor sets are cached per texture id and dropped through an
 * eviction callback registered with the context.
 */
using TorveRia.Common.Enums.Graphics;
using NLog;
using OpenTK.Mathematics;
using Silk.NET.Core;
using Silk.NET.Vulkan;
using System;
using System.Collections.Concurrent;
using System.Runtime.InteropServices;
using Buffer = Silk.NET.Vulkan.Buffer;
using PrimitiveTopology = Silk.NET.Vulkan.PrimitiveTopology;
using BlendFactor = Silk.NET.Vulkan.BlendFactor;

namespace ValdeZa.Vulkan.VkBackend
{
    /// <summary>
    /// Beam mesh pipeline for DMX light-beam visualization.
    /// 
    /// Push constants (112 bytes, vertex+fragment): combined MVP (64 bytes) + beamUV
    /// (8 bytes) + placeholder/fog (8 bytes) + addColor (12 bytes, selection highlight,
    /// default zero) + flatMask (4 bytes) + tint (16 bytes). The shader samples the
    /// static light texture at beamUV.
    /// </summary>
    internal sealed class VkBeamPipeline : IDisposable
    {
        /// <summary>
        /// Must match both shader push-constant blocks and BeamPushConstants: 64 + 8 + 8 + 12 + 4 +
        /// 16 = 112 bytes, pushed to both stages on every draw.
        /// </summary>
        private const uint PushConstantSize = 112;
        /// <summary>
        /// Bytes per vertex: three position floats at offset 0 and four color floats at offset 12,
        /// so 7 × 4 = 28. Draw divides the byte offset by this value to get the base vertex, which
        /// works because every offset is a multiple of 28.
        /// </summary>
        private const int VertexStride = 28; // PosX,Y,Z + Color RGBA = 7 floats

        private static readonly NLog.Logger Logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Supplies the device, the API, the shader compiler, buffer creation and
        /// deferred-destruction helpers. It is set once in the constructor and is never null.
        /// </summary>
        private readonly VkContext _ctx;

        // Pipeline objects
        private PipelineLayout _pipelineLayout;
        /// <summary>
        /// A zero handle means Create has not succeeded. IsValid, BeginBatch and Draw all test it.
        /// </summary>
        private Pipeline _pipeline;
        private ShaderModule _vertModule;
        private ShaderModule _fragModule;

        // Descriptor set layout + pool
        private DescriptorSetLayout _descriptorSetLayout;
        /// <summary>
        /// Holds at most 64 combined image-sampler sets. It is created with the free flag so that
        /// single sets can be returned on eviction.
        /// </summary>
        private DescriptorPool _descriptorPool;

        // Descriptor sets are cached per texture id
        private readonly ConcurrentDictionary<int, DescriptorSet> _descriptorCache = new ConcurrentDictionary<int, DescriptorSet>();

        // Bounded descriptor cache: drop a texture's set when the device evicts it.
        private readonly Action<int> _evictionCallback;
        /// <summary>
        /// Set by Dispose so that a second Dispose call does nothing.
        /// </summary>
        private bool _disposed;

        // Dynamic vertex/index buffers (host-visible, grow as needed) — multi-buffered
        // zones share these across frames: each draw takes a frame-relative offset instead
        // of binding at offset 0, and the frame's fence guarantees the slot isn't still
        // in flight when the next frame overwrites it
        private Buffer _vertexBuffer;
        private DeviceMemory _vertexMemory;
        /// <summary>
        /// Current size of the vertex buffer in bytes. It is zero until the first Draw allocates
        /// the buffer and is reset to zero by Destroy.
        /// </summary>
        private ulong _vertexCapacity;
        /// <summary>
        /// Persistent host pointer into the mapped vertex memory. Draw copies directly into it at
        /// the frame offset.
        /// </summary>
        private nint _vertexMapped;
        private Buffer _indexBuffer;
        private DeviceMemory _indexMemory;
        private ulong _indexCapacity;
        private nint _indexMapped;
        /// <summary>
        /// Byte position where the next Draw writes its vertices this frame. Each Draw advances it,
        /// and BeginFrame resets it to zero. The index offset below follows the same rule.
        /// </summary>
        private ulong _vertexFrameOffset;
        private ulong _indexFrameOffset;

        // Per-zone batching state: when active, multiple Draw calls share a single
        // pipeline bind + descriptor set bind and only issue vertex buffer + push
        // constant updates per draw.
        private bool _inBatch;
        /// <summary>
        /// While the batch flag is set, Draw skips its own pipeline and descriptor-set binds and
        /// relies on the binds that BeginBatch recorded.
        /// </summary>
        private CommandBuffer _batchCmd;
        private ImageView _batchTextureView;
        private Sampler _batchTextureSampler;

        /// <summary>GLSL 450 vertex shader — single-pass UV, with push-constant MVP.</summary>
        private const string VertexShaderSource = @"#version 450

layout(push_constant) uniform PushConstants
{
    mat4 MVP;
    vec2 beamUV;
    vec2 placeholder;
    vec3 addColor;
    float _pad2;
    vec4 tint;
} pc;

layout(location = 0) in vec3 aPosition;
layout(location = 1) in vec4 aColor;

layout(location = 0) out vec4 vColor;

void main()
{
    vColor = aColor;

    vec4 clip = pc.MVP * vec4(aPosition, 1.0);
    // OpenGL clip space -> Vulkan: Y flip, Z remap [-w,w] -> [0,w]
    clip.y = -clip.y;
    clip.z = (clip.z + clip.w) * 0.5;
    gl_Position = clip;
}
";

        /// <summary>GLSL 450 fragment shader — samples light texture at beamUV and adds the selection color.</summary>
        private const string FragmentShaderSource = @"#version 450

layout(push_constant) uniform PushConstants
{
    mat4 MVP;
    vec2 beamUV;
    vec2 placeholder;
    vec3 addColor;
    float flatMask;
    vec4 tint;      // xyz — оттенок лампы минус единица (цветовая температура), ноль — прежний луч
} pc;

layout(set = 0, binding = 0) uniform sampler2D lightTexture;

// Прибор за краем поля маппинга — тёмный луч, а не цвет прижатого к краю
// текселя. Клетка прибора — floor(uv*size - 0.5).
bool beamOnField(vec2 uv)
{
    ivec2 sz = textureSize(lightTexture, 0);
    ivec2 px = ivec2(floor(uv * vec2(sz) - 0.49609375));
    return px.x >= 0 && px.y >= 0 && px.x < sz.x && px.y < sz.y;
}

layout(location = 0) in vec4 vColor;

layout(location = 0) out vec4 FragColor;


// Альфа прибора не попадает в полосу объектов (BloomMask.FixtureMark).
float lsFixtureMark(float a)
{
    if (a <= 0.53 || a >= 0.67) return a;
    return a < 0.6 ? 0.53 : 0.67;
}

void main()
{
    // flatMask > 0.5: selection-outline ID mask — hard-edged cone footprint in
    // the ID color (Max blending keeps the higher ID on overlap; zero outside
    // the cutoff leaves the destination untouched).
    if (pc.flatMask > 0.5)
    {
        float m = step(0.1, vColor.a);
        FragColor = vec4(pc.addColor * m, 1.0);
        return;
    }

    // Fixture placeholder (not linked to a patch yet): no channels, so there is no
    // DMX colour to sample — the beam is drawn WHITE and its alpha gradient is scaled
    // by placeholder.x (0.5 = half-transparent). Zero = a normal fixture, no change.
    float ph = max(pc.placeholder.x, 0.0);
    // Sample the DMX texture at the fixture UV to get the beam color
    vec3 texColor = ph > 0.0 ? vec3(1.0)
        : (beamOnField(pc.beamUV) ? texture(lightTexture, pc.beamUV).rgb : vec3(0.0));
    // Цветовая температура лампы: цвет DMX тонируется оттенком
    // чёрного тела (самый яркий канал — единица); заготовка остаётся белой.
    if (ph <= 0.0) texColor *= max(pc.tint.xyz + vec3(1.0), vec3(0.0));
    // Modulate by vertex alpha (1.0 at apex → 0.0 at base) for the gradient
    // Add selection highlight color (addColor)
    float alpha = ph > 0.0 ? vColor.a * ph : vColor.a;
    // Дымка: множитель яркости луча — placeholder.y + 1 (ноль — дымки нет).
    // Меняется только цвет: альфа — метка свечения кадра, её не трогаем.
    float fogGain = max(pc.placeholder.y + 1.0, 0.0);
    // Альфа-метка луча вне полосы «Свечения объектов»: градиент луча 0…1
    // проходил через 0,54…0,66, и луч светился настройками объектов.
    FragColor = vec4((texColor + pc.addColor) * alpha * fogGain, lsFixtureMark(alpha));
}
";

        /// <summary>
        /// Becomes true once Create has built the pipeline. After a shader compile failure it stays
        /// false, and draws are skipped.
        /// </summary>
        public bool IsValid => _pipeline.Handle != 0;

        // ------------------------------------------------------------------
        // Frame lifecycle — Draw uses frame-relative buffer offsets.
        // ------------------------------------------------------------------

        /// <summary>
        /// Resets the per-frame buffer offsets at the start of a frame. Call
        /// from VkRenderFrame.Begin after the fence has completed.
        /// </summary>
        public void BeginFrame()
        {
            // Rewinding to zero makes this frame overwrite the region that earlier frames used.
            // For that reason, the frame's fence must have signalled before this call.
            _vertexFrameOffset = 0;
            _indexFrameOffset = 0;
        }

        /// <summary>
        /// Starts a batch: binds the pipeline and the texture's descriptor set once,
        /// so the following Draw calls only bind buffers and push constants.
        /// </summary>
        public unsafe void BeginBatch(CommandBuffer cmd, int textureId, ImageView textureView, Sampler textureSampler)
        {
            // Any failed check leaves the batch flag false, so later Draw calls fall back to
            // binding the pipeline and set themselves. A nested BeginBatch is ignored and keeps
            // the first batch's texture.
            if (_pipeline.Handle == 0) return;
            if (textureView.Handle == 0 || textureSampler.Handle == 0) return;
            if (_inBatch) return;

            _batchCmd = cmd;
            _batchTextureView = textureView;
            _batchTextureSampler = textureSampler;

            var api = _ctx.Api;
            // Looks up the set for textureId, or writes a new one. The first batch for a texture
            // therefore allocates from the pool.
            var descriptorSet = GetOrCreateDescriptorSet(textureId, textureView, textureSampler);

            api.CmdBindPipeline(cmd, PipelineBindPoint.Graphics, _pipeline);
            api.CmdBindDescriptorSets(cmd, PipelineBindPoint.Graphics, _pipelineLayout, 0, 1, &descriptorSet, 0, null);
            // The flag is set only after both binds have been recorded into cmd.
            _inBatch = true;
        }

        /// <summary>Ends the current batch.</summary>
        public void EndBatch()
        {
            // Nothing is recorded into the command buffer here. The next Draw outside a batch
            // rebinds the pipeline and set itself.
            _inBatch = false;
            _batchCmd = default;
            _batchTextureView = default;
            _batchTextureSampler = default;
        }

        /// <summary>
        /// Number of texture ids that currently hold a descriptor set. It falls on eviction and
        /// drops to zero in Destroy.
        /// </summary>
        public int DescriptorCacheCount => _descriptorCache.Count;


        // ------------------------------------------------------------------
        // Lifecycle
        // ------------------------------------------------------------------

        public VkBeamPipeline(VkContext ctx)
        {
            _ctx = ctx ?? throw new ArgumentNullException(nameof(ctx));
            // The same delegate instance is passed to every register and unregister call.
            _evictionCallback = EvictDescriptorSet;
            _ctx.RegisterTextureEviction(_evictionCallback);
        }

        public unsafe void Create(RenderPass renderPass)
        {
            // Releases any earlier pipeline, buffers and descriptor objects first, so Create can
            // be called again for a new render pass. Destroy unregisters the eviction callback,
            // which is why it is registered again right after.
            Destroy();
            _ctx.RegisterTextureEviction(_evictionCallback);

            // Compile shaders and create shader modules
            var shaderCompiler = _ctx.ShaderCompiler;
            // Both GLSL sources are compiled to SPIR-V here. On a failure the method logs the
            // error and returns with the pipeline handle still zero, so IsValid stays false.
            var vertResult = shaderCompiler.Compile(
                VertexShaderSource, ShaderStageType.VertexShader, Array.Empty<string>(), "vulkan1.3", "beam_vert");
            if (!vertResult.Success)
            {
                Logger.Error("VkBeamPipeline: vertex shader compile failed: {Error}", vertResult.Error);
                return;
            }

            var fragResult = shaderCompiler.Compile(
                FragmentShaderSource, ShaderStageType.FragmentShader, Array.Empty<string>(), "vulkan1.3", "beam_frag");
            if (!fragResult.Success)
            {
                Logger.Error("VkBeamPipeline: fragment shader compile failed: {Error}", fragResult.Error);
                return;
            }

            _vertModule = _ctx.ShaderModuleFactory.CreateShaderModule(vertResult.Spirv);
            _fragModule = _ctx.ShaderModuleFactory.CreateShaderModule(fragResult.Spirv);

            // Both stages share one unmanaged ANSI copy of the entry-point name. It only has to
            // live until pipeline creation returns, and the finally block frees it.
            IntPtr mainEntryPtr = Marshal.StringToHGlobalAnsi(@"main");
            try
            {
                var stages = stackalloc PipelineShaderStageCreateInfo[2];
                stages[0] = new PipelineShaderStageCreateInfo
                {
                    SType = StructureType.PipelineShaderStageCreateInfo,
                    Stage = ShaderStageFlags.VertexBit,
                    Module = _vertModule,
                    PName = (byte*)mainEntryPtr
                };
                stages[1] = new PipelineShaderStageCreateInfo
                {
                    SType = StructureType.PipelineShaderStageCreateInfo,
                    Stage = ShaderStageFlags.FragmentBit,
                    Module = _fragModule,
                    PName = (byte*)mainEntryPtr
                };

                // ---- Vertex input: float3 position (offset 0), float4 color (offset 12) ----
                var bindingDesc = new VertexInputBindingDescription
                {
                    Binding = 0,
                    Stride = VertexStride,
                    InputRate = VertexInputRate.Vertex
                };

                // Location 0 reads three floats at offset 0 and location 1 reads four floats at
                // offset 12. These match aPosition and aColor in the vertex shader and the 28-byte
                // stride.
                var attrDescs = stackalloc VertexInputAttributeDescription[2];
                attrDescs[0] = new VertexInputAttributeDescription
                {
                    Binding = 0,
                    Location = 0,
                    Format = Format.R32G32B32Sfloat,
                    Offset = 0
                };
                attrDescs[1] = new VertexInputAttributeDescription
                {
                    Binding = 0,
                    Location = 1,
                    Format = Format.R32G32B32A32Sfloat,
                    Offset = 12
                };

                var vertexInput = new PipelineVertexInputStateCreateInfo
                {
                    SType = StructureType.PipelineVertexInputStateCreateInfo,
                    VertexBindingDescriptionCount = 1,
                    PVertexBindingDescriptions = &bindingDesc,
                    VertexAttributeDescriptionCount = 2,
                    PVertexAttributeDescriptions = attrDescs
                };

                // Each three indices form an independent triangle, and primitive restart is off.
                var inputAssembly = new PipelineInputAssemblyStateCreateInfo
                {
                    SType = StructureType.PipelineInputAssemblyStateCreateInfo,
                    Topology = PrimitiveTopology.TriangleList,
                    PrimitiveRestartEnable = 0
                };

                // Placeholder viewport/scissor — both are dynamic state set at draw time.
                var viewport = new Viewport
                {
                    Width = 1, Height = 1, MaxDepth = 1
                };
                // These values are only placeholders because viewport and scissor are listed as
                // dynamic state below. The caller must set both on the command buffer before
                // drawing.
                var scissor = new Rect2D { Extent = new Extent2D(1, 1) };

                var viewportState = new PipelineViewportStateCreateInfo
                {
                    SType = StructureType.PipelineViewportStateCreateInfo,
                    ViewportCount = 1,
                    PViewports = &viewport,
                    ScissorCount = 1,
                    PScissors = &scissor
                };

                // No faces are culled, so the winding order does not matter. The vertex shader
                // flips Y and remaps Z from [-w,w] to [0,w], so OpenGL-style MVP matrices can be
                // passed unchanged.
                var rasterizer = new PipelineRasterizationStateCreateInfo
                {
                    SType = StructureType.PipelineRasterizationStateCreateInfo,
                    PolygonMode = PolygonMode.Fill,
                    LineWidth = 1.0f,
                    CullMode = CullModeFlags.None,
                    FrontFace = FrontFace.CounterClockwise
                };

                // The sample count is read from the render pass so that the pipeline matches the
                // pass's attachments.
                var multisampling = new PipelineMultisampleStateCreateInfo
                {
                    SType = StructureType.PipelineMultisampleStateCreateInfo,
                    RasterizationSamples = _ctx.RenderPassSamples(renderPass)
                };

                // Beam uses MAX blending: overlapping beams keep the brighter value, no occlusion
                // Formula: outColor = max(srcColor, dstColor)
                var colorBlendAttachment = new PipelineColorBlendAttachmentState
                {
                    ColorWriteMask = ColorComponentFlags.RBit | ColorComponentFlags.GBit | ColorComponentFlags.BBit,
                    BlendEnable = 1,
                    SrcColorBlendFactor = BlendFactor.SrcAlpha,
                    DstColorBlendFactor = BlendFactor.One,
                    ColorBlendOp = BlendOp.Max,
                    SrcAlphaBlendFactor = BlendFactor.One,
                    DstAlphaBlendFactor = BlendFactor.Zero,
                    AlphaBlendOp = BlendOp.Max
                };

                // With the Max op, Vulkan does not apply the blend factors, so each written color
                // channel becomes max(src, dst). For example, beams of 0.4 and 0.7 red overlap to
                // 0.7, not 1.1. The fragment shader has already multiplied the color by alpha.
                var colorBlending = new PipelineColorBlendStateCreateInfo
                {
                    SType = StructureType.PipelineColorBlendStateCreateInfo,
                    AttachmentCount = 1,
                    PAttachments = &colorBlendAttachment
                };

                // Depth test ON (beams should not draw through floor/ceiling), depth write OFF
                var depthStencil = new PipelineDepthStencilStateCreateInfo
                {
                    SType = StructureType.PipelineDepthStencilStateCreateInfo,
                    DepthTestEnable = 1,
                    DepthWriteEnable = 0,
                    DepthCompareOp = CompareOp.LessOrEqual
                };

                // Dynamic viewport + scissor
                var dynamicStates = stackalloc DynamicState[2];
                // Viewport and scissor are taken from the command buffer rather than baked into
                // the pipeline.
                dynamicStates[0] = DynamicState.Viewport;
                dynamicStates[1] = DynamicState.Scissor;

                var dynamicState = new PipelineDynamicStateCreateInfo
                {
                    SType = StructureType.PipelineDynamicStateCreateInfo,
                    DynamicStateCount = 2,
                    PDynamicStates = dynamicStates
                };

                // ---- Descriptor set layout ----
                var layoutBinding = new DescriptorSetLayoutBinding
                {
                    Binding = 0,
                    DescriptorType = DescriptorType.CombinedImageSampler,
                    DescriptorCount = 1,
                    StageFlags = ShaderStageFlags.FragmentBit
                };

                // One binding: a combined image sampler at binding 0, read only by the fragment
                // shader as lightTexture.
                var layoutInfo = new DescriptorSetLayoutCreateInfo
                {
                    SType = StructureType.DescriptorSetLayoutCreateInfo,
                    BindingCount = 1,
                    PBindings = &layoutBinding
                };

                fixed (DescriptorSetLayout* pDsLayout = &_descriptorSetLayout)
                {
                    _ctx.Api.CreateDescriptorSetLayout(_ctx.Device, &layoutInfo, null, pDsLayout);
                }

                // ---- Descriptor pool ----
                var poolSize = new DescriptorPoolSize
                {
                    Type = DescriptorType.CombinedImageSampler,
                    DescriptorCount = 64
                };

                // MaxSets 64 with 64 descriptors limits the cache to 64 textures at a time.
                // FreeDescriptorSetBit is what lets EvictDescriptorSet return single sets to the
                // pool.
                var poolInfo = new DescriptorPoolCreateInfo
                {
                    SType = StructureType.DescriptorPoolCreateInfo,
                    Flags = DescriptorPoolCreateFlags.FreeDescriptorSetBit,
                    MaxSets = 64,
                    PoolSizeCount = 1,
                    PPoolSizes = &poolSize
                };

                fixed (DescriptorPool* pPool = &_descriptorPool)
                {
                    _ctx.Api.CreateDescriptorPool(_ctx.Device, &poolInfo, null, pPool);
                }

                // ---- Pipeline layout ----
                var pushConstantRange = new PushConstantRange
                {
                    StageFlags = ShaderStageFlags.VertexBit | ShaderStageFlags.FragmentBit,
                    Offset = 0,
                    Size = PushConstantSize
                };

                // Copied to a local so that its address can be taken for the create info.
                var dsLayout = _descriptorSetLayout;
                var pipelineLayoutInfo = new PipelineLayoutCreateInfo
                {
                    SType = StructureType.PipelineLayoutCreateInfo,
                    SetLayoutCount = 1,
                    PSetLayouts = &dsLayout,
                    PushConstantRangeCount = 1,
                    PPushConstantRanges = &pushConstantRange
                };

                fixed (PipelineLayout* pPipelineLayout = &_pipelineLayout)
                {
                    // A failed layout throws, leaving the pipeline handle zero.
                    var result = _ctx.Api.CreatePipelineLayout(_ctx.Device, &pipelineLayoutInfo, null, pPipelineLayout);
                    if (result != Result.Success)
                        throw new InvalidOperationException($"Failed to create beam pipeline layout: {result}");
                }

                // ---- Graphics pipeline ----
                var pipelineInfo = new GraphicsPipelineCreateInfo
                {
                    SType = StructureType.GraphicsPipelineCreateInfo,
                    StageCount = 2,
                    PStages = stages,
                    PVertexInputState = &vertexInput,
                    PInputAssemblyState = &inputAssembly,
                    PViewportState = &viewportState,
                    PRasterizationState = &rasterizer,
                    PMultisampleState = &multisampling,
                    PColorBlendState = &colorBlending,
                    PDepthStencilState = &depthStencil,
                    PDynamicState = &dynamicState,
                    Layout = _pipelineLayout,
                    RenderPass = renderPass,
                    Subpass = 0
                };

                // The context's pipeline cache is passed so that it can be used in building the
                // pipeline.
                fixed (Pipeline* pPipeline = &_pipeline)
                {
                    var result = _ctx.Api.CreateGraphicsPipelines(
                        _ctx.Device, _ctx.PipelineCache, 1, &pipelineInfo, null, pPipeline);

                    if (result != Result.Success)
                        throw new InvalidOperationException($"Failed to create beam pipeline: {result}");
                }

                Logger.Info("VkBeamPipeline: created successfully");
            }
            finally
            {
                Marshal.FreeHGlobal(mainEntryPtr);
            }
        }

        /// <summary>
        /// Draws the pre-computed beam mesh with the light texture.
        /// </summary>
        public unsafe void Draw(
            CommandBuffer cmd,
            nint vertices, int vertexCount,
            nint indices, int indexCount,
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
            // Without a pipeline, or without both a texture view and a sampler, the draw is
            // dropped entirely and the frame offsets do not advance.
            if (_pipeline.Handle == 0) return;
            if (textureView.Handle == 0 || textureSampler.Handle == 0) return;

            var api = _ctx.Api;

            // ---- Upload vertex data (frame-relative offset) ----
            var requiredVertexBytes = (ulong)(vertexCount * VertexStride);
            // End offset this draw needs. Example: a 10-vertex mesh is 280 bytes; as the second
            // such draw of the frame it starts at 280 and needs a capacity of 560.
            var requiredVertexBytesEnd = _vertexFrameOffset + requiredVertexBytes;

            // Grows the buffer only when the end offset exceeds the current capacity. Growing
            // keeps the bytes already written, so earlier offsets in this frame stay valid.
            EnsureBuffer(ref _vertexBuffer, ref _vertexMemory, ref _vertexCapacity, ref _vertexMapped, requiredVertexBytesEnd, BufferUsageFlags.VertexBufferBit);
            // Copies vertexCount × 28 bytes to the frame offset. The destination-size argument is
            // the room left after that offset.
            System.Buffer.MemoryCopy((void*)vertices, (void*)(_vertexMapped + (nint)_vertexFrameOffset), _vertexCapacity - _vertexFrameOffset, requiredVertexBytes);

            // ---- Upload index data (4-byte / UInt32 indices — OpenTK default) ----
            var requiredIndexBytes = (ulong)(indexCount * 4);
            // Indices are 32-bit, so each takes 4 bytes.
            var requiredIndexBytesEnd = _indexFrameOffset + requiredIndexBytes;

            EnsureBuffer(ref _indexBuffer, ref _indexMemory, ref _indexCapacity, ref _indexMapped, requiredIndexBytesEnd, BufferUsageFlags.IndexBufferBit);
            System.Buffer.MemoryCopy((void*)indices, (void*)(_indexMapped + (nint)_indexFrameOffset), _indexCapacity - _indexFrameOffset, requiredIndexBytes);

            // Converts byte offsets to element counts for the draw call: firstIndex counts indices
            // and vertexOffset counts vertices. Example: after a draw of 30 indices and 10
            // vertices, the next draw gets firstIndex 30 and vertexOffset 10, so its own indices
            // can start from 0 again.
            var indexBufferOffset = (uint)(_indexFrameOffset / 4);
            var vertexBufferStart = (int)(_vertexFrameOffset / VertexStride);

            // Advanced only after the offsets above were taken, so the next Draw writes after this
            // one.
            _vertexFrameOffset += requiredVertexBytes;
            _indexFrameOffset += requiredIndexBytes;

            // Outside a batch, every draw binds the pipeline and descriptor set itself. Inside a
            // batch the binds from BeginBatch stay in effect, and this draw's textureId,
            // textureView and textureSampler are not used for binding.
            if (!_inBatch)
            {
                // ---- Descriptor set for this texture ----
                var descriptorSet = GetOrCreateDescriptorSet(textureId, textureView, textureSampler);

                api.CmdBindPipeline(cmd, PipelineBindPoint.Graphics, _pipeline);
                api.CmdBindDescriptorSets(cmd, PipelineBindPoint.Graphics, _pipelineLayout, 0, 1, &descriptorSet, 0, null);
            }

            // Both buffers are bound at offset 0 on every draw, and the per-draw position comes
            // from firstIndex and vertexOffset. Rebinding each time also picks up a buffer that
            // EnsureBuffer has just replaced.
            var vb = _vertexBuffer;
            ulong vbOffset = 0;
            api.CmdBindVertexBuffers(cmd, 0, 1, &vb, &vbOffset);
            api.CmdBindIndexBuffer(cmd, _indexBuffer, 0, IndexType.Uint32);

            // ---- Push constants (MVP 64B + beamUV 8B + placeholder 8B + addColor 12B + flatMask 4B + tint 16B) ----
            var pc = new BeamPushConstants
            {
                MVP = mvp,
                BeamUV = beamUV,
                Placeholder = new Vector2(placeholderAlpha,
                    float.IsFinite(fogGain) ? Math.Max(fogGain, 0f) - 1f : 0f),
                AddColor = addColor,
                FlatMask = flatMask ? 1f : 0f,
                Tint = new Vector4(SafeTint(tintMinusOne), 0f)
            };
            // placeholder.y carries fogGain minus one so that zero means no change. fogGain 1
            // gives 0, and the shader's y + 1 restores 1. fogGain -3 is clamped to 0 and gives -1,
            // which the shader turns into a gain of 0. NaN or infinity gives 0, which means unity
            // gain. The tint is encoded the same way through SafeTint, and the shader adds one
            // back.
            api.CmdPushConstants(cmd, _pipelineLayout, ShaderStageFlags.VertexBit | ShaderStageFlags.FragmentBit, 0, PushConstantSize, &pc);

            // ---- Draw ----
            api.CmdDrawIndexed(cmd, (uint)indexCount, 1, indexBufferOffset, vertexBufferStart, 0);
            // Reports the index count and one instance to the context's draw statistics.
            _ctx.TrackDrawCall(indexCount, 1);
        }

        /// <summary>
        /// Replaces a buffer that is too small with one of 1.5 times the needed size; for example,
        /// 560 bytes needed gives 840. The new memory is host-visible and coherent and stays
        /// mapped, so copies need no flush.
        /// </summary>
        private unsafe void EnsureBuffer(
            ref Buffer buffer, ref DeviceMemory memory, ref ulong capacity, ref nint mapped,
            ulong requiredSize, BufferUsageFlags usage)
        {
            if (requiredSize <= capacity) return;

            var oldBuf = buffer;
            var oldMem = memory;
            var oldMapped = mapped;
            var oldCap = capacity;

            // Max keeps the capacity at least requiredSize even when the 1.5 product is truncated,
            // as with a size of 1.
            capacity = Math.Max(requiredSize, (ulong)(requiredSize * 1.5));
            (buffer, memory) = _ctx.CreateBuffer(capacity, usage, MemoryPropertyFlags.HostVisibleBit | MemoryPropertyFlags.HostCoherentBit);

            void* pData;
            _ctx.Api.MapMemory(_ctx.Device, memory, 0, capacity, 0, &pData);
            mapped = (nint)pData;

            // Queue the old buffer for deferred destruction (GPU may still reference it)
            if (oldBuf.Handle != 0)
            {
                // Copies the whole old buffer so that data written earlier this frame stays at the
                // same offsets. Commands already recorded still reference the old buffer, which
                // the context destroys later rather than at once.
                if (oldCap > 0)
                    System.Buffer.MemoryCopy((void*)oldMapped, pData, capacity, oldCap);

                _ctx.Api.UnmapMemory(_ctx.Device, oldMem);
                _ctx.DeferDestroyBuffer(oldBuf, oldMem);
            }
        }

        /// <summary>
        /// The cache is keyed by textureId alone, so the view and sampler are written only the
        /// first time an id is seen. After EvictDescriptorSet removes an id, the next call writes a
        /// fresh set.
        /// </summary>
        private unsafe DescriptorSet GetOrCreateDescriptorSet(int textureId, ImageView imageView, Sampler sampler)
        {
            if (_descriptorCache.TryGetValue(textureId, out var cached))
                return cached;

            // Allocate a new descriptor set
            var dsLayout = _descriptorSetLayout;
            var allocInfo = new DescriptorSetAllocateInfo
            {
                SType = StructureType.DescriptorSetAllocateInfo,
                DescriptorPool = _descriptorPool,
                DescriptorSetCount = 1,
                PSetLayouts = &dsLayout
            };

            // The set comes from this pipeline's pool, so no more than 64 sets can be live at
            // once.
            _ctx.Api.AllocateDescriptorSets(_ctx.Device, &allocInfo, out var descSet);

            // Write the descriptor with the light texture
            var imageInfo = new DescriptorImageInfo
            {
                Sampler = sampler,
                ImageView = imageView,
                ImageLayout = ImageLayout.ShaderReadOnlyOptimal
            };

            // Records ShaderReadOnlyOptimal as the image layout, so the texture must be in that
            // layout when the draws execute.
            var writeDescriptor = new WriteDescriptorSet
            {
                SType = StructureType.WriteDescriptorSet,
                DstSet = descSet,
                DstBinding = 0,
                DescriptorCount = 1,
                DescriptorType = DescriptorType.CombinedImageSampler,
                PImageInfo = &imageInfo
            };

            _ctx.Api.UpdateDescriptorSets(_ctx.Device, 1, &writeDescriptor, 0, null);

            _descriptorCache[textureId] = descSet;
            // Reports the new cache size to the context under the name Beam.
            _ctx.ReportDescriptorCacheSize("Beam", _descriptorCache.Count);
            return descSet;
        }

        /// <summary>
        /// Текстура вытеснена устройством: её дескриптор-сет освобождается отложенно.
        /// </summary>
        public void EvictDescriptorSet(int textureId)
        {
            // After Destroy the pool handle is zero and the cache is already empty, so there is
            // nothing to free.
            if (_descriptorPool.Handle == 0) return;
            // Recorded commands may still reference the set, so it goes back to the pool through
            // the context's deferred free rather than immediately.
            if (_descriptorCache.TryRemove(textureId, out var set) && set.Handle != 0)
                _ctx.DeferFreeDescriptorSet(_descriptorPool, set);
        }

        /// <summary>
        /// Destroys all Vulkan objects owned by the pipeline (also called on recreate).
        /// </summary>
        public unsafe void Destroy()
        {
            // From here on, evictions no longer reach this instance; Create registers the callback
            // again.
            _ctx.UnregisterTextureEviction(_evictionCallback);

            var api = _ctx.Api;
            var device = _ctx.Device;

            // Descriptor sets are reallocated lazily on demand — their pool is destroyed below
            _descriptorCache.Clear();

            // Unlike growth in EnsureBuffer, these buffers are destroyed immediately, so no
            // submitted work may still use them when Destroy runs. Every field is reset so that
            // the next Draw allocates from scratch.
            if (_vertexBuffer.Handle != 0)
            {
                api.UnmapMemory(device, _vertexMemory);
                api.DestroyBuffer(device, _vertexBuffer, null);
                api.FreeMemory(device, _vertexMemory, null);
                _vertexBuffer = default;
                _vertexMemory = default;
                _vertexCapacity = 0;
                _vertexMapped = IntPtr.Zero;
            }

            if (_indexBuffer.Handle != 0)
            {
                api.UnmapMemory(device, _indexMemory);
                api.DestroyBuffer(device, _indexBuffer, null);
                api.FreeMemory(device, _indexMemory, null);
                _indexBuffer = default;
                _indexMemory = default;
                _indexCapacity = 0;
                _indexMapped = IntPtr.Zero;
            }

            if (_pipeline.Handle != 0)
            {
                api.DestroyPipeline(device, _pipeline, null);
                _pipeline = default;
            }

            if (_pipelineLayout.Handle != 0)
            {
                api.DestroyPipelineLayout(device, _pipelineLayout, null);
                _pipelineLayout = default;
            }

            if (_descriptorPool.Handle != 0)
            {
                // Destroying the pool also frees every set allocated from it. That is why the
                // cache was cleared above instead of freeing each set.
                _ctx.DestroyDescriptorPoolNow(_descriptorPool);
                _descriptorPool = default;
            }

            if (_descriptorSetLayout.Handle != 0)
            {
                api.DestroyDescriptorSetLayout(device, _descriptorSetLayout, null);
                _descriptorSetLayout = default;
            }


            // Destroy shader modules
            if (_vertModule.Handle != 0)
            {
                // Every handle is tested before release and zeroed afterwards, so calling Destroy
                // twice, or before Create, does not release anything twice.
                api.DestroyShaderModule(device, _vertModule, null);
                _vertModule = default;
            }
            if (_fragModule.Handle != 0)
            {
                api.DestroyShaderModule(device, _fragModule, null);
                _fragModule = default;
            }
        }
        /// <summary>Подрезка оттенка — NaN и v &lt; -1 не уходят в конвейер.</summary>
        internal static Vector3 SafeTint(Vector3 t)
        {
            // Each component becomes 0 if it is NaN or infinite and is otherwise clamped below at
            // -1, so the shader's tint + 1 never goes negative. Example: (-2, NaN, 0.3) becomes
            // (-1, 0, 0.3), which gives channel gains of 0, 1 and 1.3.
            Vector3 n = new Vector3(C(t.X), C(t.Y), C(t.Z));
            static float C(float v) { if (!float.IsFinite(v)) return 0f; return MathF.Max(v, -1f); }
            return n;
        }

        // IDisposable
        // ------------------------------------------------------------------

        public void Dispose()
        {
            // Only the first call reaches Destroy.
            if (_disposed) return;
            _disposed = true;
            Destroy();
        }

        /// <summary>
        /// Field order and sizes match the shaders' push-constant block: MVP at 0, BeamUV at 64,
        /// Placeholder at 72, AddColor at 80, FlatMask at 92 and Tint at 96, 112 bytes in total.
        /// FlatMask above 0.5 makes the fragment shader output AddColor wherever vertex alpha is at
        /// least 0.1. A positive Placeholder.x draws the beam white and scales its alpha. Output
        /// alpha between 0.53 and 0.67 is pushed to the nearer edge, split at 0.6, so 0.55 becomes
        /// 0.53 and 0.62 becomes 0.67.
        /// </summary>
        private struct BeamPushConstants
        {
            public Matrix4 MVP;
            public Vector2 BeamUV;
            public Vector2 Placeholder;
            public Vector3 AddColor;
            // flatMask shares the (former pad) float so the cone-ID pass can
            // request a flat, direction-invariant footprint (selection
            // outlines: the unbounded beam distance term would otherwise
            // smear the object ID across the whole beam volume).
            public float FlatMask;
            // xyz = оттенок лампы (цветовая температура) минус единица; w не используется.
            public Vector4 Tint;
        }
    }
}
