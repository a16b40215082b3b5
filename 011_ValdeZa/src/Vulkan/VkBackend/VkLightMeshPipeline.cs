/*
 * Builds a Vulkan graphics pipeline that draws textured triangle meshes and records their draws.
 * Each fragment's colour comes from one texel fetched by index, optionally made transparent by
 * brightness, and is alpha-blended and depth-tested. Create compiles the two embedded GLSL sources
 * and builds a descriptor set layout, a freeable descriptor pool, a pipeline layout with a 96-byte
 * push constant range, and the pipeline for a given render pass. Each frame, BeginFrame rewinds
 * the write offsets. Each Draw that passes its handle checks appends its vertices and indices to
 * host-visible buffers grown by EnsureBuffer, binds a per-texture descriptor set from a cache,
 * pushes constants and records an indexed draw, while DrawCached repeats the last Draw with new
 * push constants. A texture-eviction callback registered with the context drops cached descriptor
 * sets, and Destroy or Dispose releases every Vulkan handle.
 */
using System.Collections.Concurrent;
using System.Runtime.InteropServices;
using TorveRia.Common.Enums.Graphics;
using OpenTK.Mathematics;
using Silk.NET.Core;
using Silk.NET.Vulkan;
using NLog;
using PrimitiveTopology = Silk.NET.Vulkan.PrimitiveTopology;
using BlendFactor = Silk.NET.Vulkan.BlendFactor;

namespace ValdeZa.Vulkan.VkBackend;

/// <summary>
/// Pipeline for rendering DMX-light patch meshes.
/// Vertex format: vec3 position (12 bytes) + vec2 uv (8 bytes) = 20 bytes per vertex.
/// Single combined texture sampler at binding 0, push constants: mat4 MVP + vec4 addColor + vec4 params.
///
/// Vertices and indices of every draw are copied into this pipeline's host-visible
/// vertex/index buffers (<c>BeginFrame</c> rewinds both per-frame write offsets,
/// <c>Draw</c> copies into the current offset and advances it).
/// </summary>
internal sealed class VkLightMeshPipeline : IDisposable
{
    private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

    /// <summary>
    /// Mirrors the GLSL push_constant block field by field: a 64-byte matrix, then two 16-byte
    /// vectors, 96 bytes in all. CmdPushConstants copies PushConstantSize bytes from this struct's
    /// address, so its field order and sizes must stay in step with the shader and that constant.
    /// </summary>
    private struct LightMeshPushConstants
    {
        public Matrix4 MVP;
        public Vector4 AddColor;
        public Vector4 Params;
    }

    /// <summary>
    /// Supplies the API, device, shader compiler, buffer creation, deferred destruction and the
    /// texture-eviction registry used throughout.
    /// </summary>
    private readonly VkContext _ctx;

    private Silk.NET.Vulkan.PipelineLayout _pipelineLayout;
    private Silk.NET.Vulkan.Pipeline _pipeline;
    private ShaderModule _vertModule;
    private ShaderModule _fragModule;
    private DescriptorSetLayout _descriptorSetLayout;
    private DescriptorPool _descriptorPool;

    /// <summary>
    /// Holds one delegate instance, so the same object is passed to RegisterTextureEviction and
    /// UnregisterTextureEviction.
    /// </summary>
    private readonly Action<int> _evictionCallback;

    private bool _disposed;
    /// <summary>
    /// Set only when the vertex shader fails to compile; after that, every later Create returns at
    /// once and the pipeline stays invalid.
    /// </summary>
    private bool _shaderCompileFailed;

    private Silk.NET.Vulkan.Buffer _vertexBuffer;
    private DeviceMemory _vertexMemory;
    /// <summary>
    /// Capacity in bytes of the current vertex buffer; it is 0 until the first Draw allocates one
    /// and only ever grows.
    /// </summary>
    private ulong _vertexCapacity;
    /// <summary>
    /// Persistent mapping of the whole vertex buffer, kept until the buffer is replaced in
    /// EnsureBuffer or freed in Destroy.
    /// </summary>
    private IntPtr _vertexMapped;

    private Silk.NET.Vulkan.Buffer _indexBuffer;
    private DeviceMemory _indexMemory;
    private ulong _indexCapacity;
    private IntPtr _indexMapped;

    /// <summary>
    /// Byte positions where the next Draw writes this frame, which equal the bytes already used
    /// since BeginFrame.
    /// </summary>
    private ulong _vertexFrameOffset;
    private ulong _indexFrameOffset;

    /// <summary>
    /// Offsets, count and texture of the last completed Draw, replayed by DrawCached; BeginFrame
    /// leaves them untouched.
    /// </summary>
    private uint _lastIndexCount;
    private uint _lastFirstIndex;
    private int _lastVertexOffset;
    private int _lastTextureId;
    private ImageView _lastTextureView;
    private Sampler _lastTextureSampler;
    private bool _hasCachedDraw;

    /// <summary>
    /// Keyed only by the caller's texture id, so a cached set keeps the view and sampler it was
    /// first written with until that id is evicted.
    /// </summary>
    private readonly ConcurrentDictionary<int, DescriptorSet> _descriptorCache = new ConcurrentDictionary<int, DescriptorSet>();

    private const uint PushConstantSize = 96; // mat4 (64) + vec4 addColor (16) + vec4 params (x = brightnessThreshold, yzw reserved)
    private const int VertexStride = 20; // 3 floats position + 2 floats uv

    /// <summary>
    /// Passes the UV through and moves the transformed position into Vulkan clip space. For
    /// example, an OpenGL near-plane z of -w becomes 0, and w becomes w, which suits the
    /// LessOrEqual depth test set in Create.
    /// </summary>
    private const string VertexShaderSource = """
#version 450

layout(push_constant) uniform PushConstants
{
    mat4 MVP;
    vec4 addColor;
    vec4 params; // x = brightnessThreshold
} pc;

layout(location = 0) in vec3 aPosition;
layout(location = 1) in vec2 aUV;

layout(location = 0) out vec2 vUV;

void main()
{
    vUV = aUV;

    vec4 clip = pc.MVP * vec4(aPosition, 1.0);
    // OpenGL clip space -> Vulkan: Y flip, Z remap [-w,w] -> [0,w]
    clip.y = -clip.y;
    clip.z = (clip.z + clip.w) * 0.5;
    gl_Position = clip;
}

""";

    /// <summary>
    /// When addColor.a is above 0.5, the shader outputs the flat colour with alpha 1. Otherwise it
    /// fetches one texel (zero when off the texture), adds addColor, and sets alpha = mix(1,
    /// luminance, params.x). With threshold 1, a black fragment gets alpha 0 and is discarded,
    /// writing no depth. With threshold 0.5 and luminance 0.2, alpha is 0.6, which lsFixtureMark
    /// moves to 0.67; 0.55 would become 0.53.
    /// </summary>
    private const string FragmentShaderSource = """
#version 450

layout(push_constant) uniform PushConstants
{
    mat4 MVP;
    vec4 addColor;
    vec4 params; // x = brightnessThreshold
} pc;

layout(set = 0, binding = 0) uniform sampler2D lightTexture;

layout(location = 0) in vec2 vUV;

layout(location = 0) out vec4 FragColor;


// Альфа прибора не попадает в полосу объектов (BloomMask.FixtureMark).
float lsFixtureMark(float a)
{
    if (a <= 0.53 || a >= 0.67) return a;
    return a < 0.6 ? 0.53 : 0.67;
}

void main()
{
    // Explicit texelFetch using the SAME pixel-index formula the CPU writer
    // uses (EffectProjection.UpdateLedPosTexture and other per-LED writers):
    //     px = (int)(uv*size - 0.5)
    // This is the inverse of LightMesh.NormalizeUv (uv = (i+0.5)/size) and
    // guarantees reader and writer land on the same texel. With the native
    // Vulkan nearest sampler via texture(), some LEDs at half-integer patch
    // positions (where uv*size lands on an exact integer) would read the
    // wrong neighbor because floor(u) != (int)(u - 0.5) when u is integer.
    // addColor.w > 0.5: flat-color mode (selection-outline ID mask) — emit the
    // ID color verbatim, no DMX texture contribution, fully opaque.
    if (pc.addColor.a > 0.5)
    {
        FragColor = vec4(pc.addColor.rgb, 1.0);
        return;
    }

    ivec2 sz = textureSize(lightTexture, 0);
    // Клетка прибора за краем поля — 0, а не прижатый к краю тексель.
    ivec2 px = ivec2(floor(vUV * vec2(sz) - 0.49609375));
    bool onField = px.x >= 0 && px.y >= 0 && px.x < sz.x && px.y < sz.y;
    vec4 texColor = onField ? texelFetch(lightTexture, px, 0) : vec4(0.0);

    vec3 color = texColor.rgb + pc.addColor.rgb;

    float brightness = dot(color, vec3(0.299, 0.587, 0.114));
    float transparency = pc.params.x;

    // transparency=0: all opaque; transparency=1: dark pixels fully invisible, bright stay opaque
    // mix(1, brightness, transparency): dark(0)→1-transparency, bright(1)→always 1
    float alpha = mix(1.0, brightness, transparency);

    // Прозрачное не пишет глубину: гасить одну альфу мало — погашенный прибор
    // становится невидимым, но продолжает дырявить собой всё, что за ним.
    if (alpha < 1.0 / 255.0)
        discard;

    // Альфа-метка вне полосы объектов.
    FragColor = vec4(color, lsFixtureMark(alpha));
}

""";

    /// <summary>
    /// Registers for texture eviction immediately; Destroy unregisters, and Create registers again
    /// after its own Destroy call.
    /// </summary>
    public VkLightMeshPipeline(VkContext ctx)
    {
        // A null context is rejected here, so every later member can dereference _ctx without
        // checks.
        _ctx = ctx ?? throw new ArgumentNullException(nameof(ctx));
        _evictionCallback = EvictDescriptorSet;
        _ctx.RegisterTextureEviction(_evictionCallback);
    }

    /// <summary>True once the pipeline compiled and built successfully.</summary>
    public bool IsValid => _pipeline.Handle != 0;

    /// <summary>Rewinds both per-frame write offsets — call once a frame before the first <c>Draw</c>.</summary>
    public void BeginFrame()
    {
        // Only resets the offsets, so later Draws overwrite the bytes written by the previous
        // frame.
        _vertexFrameOffset = 0;
        _indexFrameOffset = 0;
    }

    /// <summary>
    /// Can be called again, for example for a new render pass. It tears down everything first, then
    /// rebuilds shaders, layouts, the pool and the pipeline, and the buffers reallocate lazily on
    /// the next Draw.
    /// </summary>
    public void Create(RenderPass renderPass)
    {
        if (_shaderCompileFailed)
        {
            return;
        }

        // Also clears the descriptor cache and frees both dynamic buffers, so nothing built for
        // the previous render pass survives.
        Destroy();

        // Destroy() removes the eviction listener — restore it so a recreate keeps the hook.
        _ctx.RegisterTextureEviction(_evictionCallback);

        var compiler = _ctx.ShaderCompiler;
        // Both stages are compiled with no extra entries in the string array and with the
        // "vulkan1.3" target; the last argument names the shader in compiler messages.
        var vsResult = compiler.Compile(VertexShaderSource, ShaderStageType.Vertex, Array.Empty<string>(), "vulkan1.3", "light_mesh_vert");
        if (!vsResult.Success)
        {
            _shaderCompileFailed = true;
            Logger.Error("VkLightMeshPipeline: vertex shader compile failed: {Error}", vsResult.Error);
            return;
        }
        // If this fails, the method returns before any Vulkan object is created, so IsValid stays
        // false. _shaderCompileFailed is not set, so a later Create tries again.
        var fsResult = compiler.Compile(FragmentShaderSource, ShaderStageType.Fragment, Array.Empty<string>(), "vulkan1.3", "light_mesh_frag");
        if (!fsResult.Success)
        {
            Logger.Error("VkLightMeshPipeline: fragment shader compile failed: {Error}", fsResult.Error);
            return;
        }

        // The modules are kept in fields rather than destroyed after pipeline creation; Destroy
        // releases them.
        _vertModule = _ctx.ShaderModuleFactory.CreateShaderModule(vsResult.Spirv);
        _fragModule = _ctx.ShaderModuleFactory.CreateShaderModule(fsResult.Spirv);

        // A single unmanaged "main" string serves as the entry point of both stages. It is freed
        // in finally only after CreateGraphicsPipelines has read it.
        IntPtr entryPtr = Marshal.StringToHGlobalAnsi("main");
        try
        {
            unsafe
            {
                // Stack-allocated arrays and locals whose addresses go into the create infos stay
                // valid until the method returns, which covers the create calls below.
                var stages = stackalloc PipelineShaderStageCreateInfo[2];
                stages[0] = new PipelineShaderStageCreateInfo
                {
                    SType = StructureType.PipelineShaderStageCreateInfo,
                    Stage = ShaderStageFlags.VertexBit,
                    Module = _vertModule,
                    PName = (byte*)entryPtr,
                };
                stages[1] = new PipelineShaderStageCreateInfo
                {
                    SType = StructureType.PipelineShaderStageCreateInfo,
                    Stage = ShaderStageFlags.FragmentBit,
                    Module = _fragModule,
                    PName = (byte*)entryPtr,
                };

                // Stride 20 = 12 bytes of position plus 8 bytes of UV, and it must match the
                // vertex bytes that Draw copies and its vertexCount * VertexStride arithmetic.
                var bindingDesc = new VertexInputBindingDescription
                {
                    Binding = 0,
                    Stride = VertexStride,
                    InputRate = VertexInputRate.Vertex,
                };

                // pos: vec3 R32G32B32Sfloat at location 0, offset 0
                // uv:  vec2 R32G32Sfloat at location 1, offset 12
                var attrs = stackalloc VertexInputAttributeDescription[2];
                attrs[0] = new VertexInputAttributeDescription
                {
                    Binding = 0,
                    Location = 0,
                    Format = Format.R32G32B32Sfloat,
                    Offset = 0,
                };
                attrs[1] = new VertexInputAttributeDescription
                {
                    Binding = 0,
                    Location = 1,
                    Format = Format.R32G32Sfloat,
                    Offset = 12,
                };

                var vertexInputInfo = new PipelineVertexInputStateCreateInfo
                {
                    SType = StructureType.PipelineVertexInputStateCreateInfo,
                    VertexBindingDescriptionCount = 1,
                    PVertexBindingDescriptions = &bindingDesc,
                    VertexAttributeDescriptionCount = 2,
                    PVertexAttributeDescriptions = attrs,
                };

                var inputAssembly = new PipelineInputAssemblyStateCreateInfo
                {
                    SType = StructureType.PipelineInputAssemblyStateCreateInfo,
                    Topology = PrimitiveTopology.TriangleList,
                    PrimitiveRestartEnable = false,
                };

                // These 1x1 values are ignored, because Viewport and Scissor are dynamic states
                // below; the command buffer must set both before a draw from this pipeline.
                var viewport = new Viewport { Width = 1, Height = 1, MaxDepth = 1 };
                var scissor = new Rect2D { Extent = new Extent2D(1, 1) };
                var viewportState = new PipelineViewportStateCreateInfo
                {
                    SType = StructureType.PipelineViewportStateCreateInfo,
                    ViewportCount = 1,
                    PViewports = &viewport,
                    ScissorCount = 1,
                    PScissors = &scissor,
                };

                // Culling is off, so both windings are rasterised and FrontFace has no effect.
                var rasterizer = new PipelineRasterizationStateCreateInfo
                {
                    SType = StructureType.PipelineRasterizationStateCreateInfo,
                    PolygonMode = PolygonMode.Fill,
                    LineWidth = 1.0f,
                    CullMode = CullModeFlags.None,
                    FrontFace = FrontFace.CounterClockwise,
                };

                // Takes the sample count from the render pass, so the pipeline matches that pass's
                // attachments.
                var multisampling = new PipelineMultisampleStateCreateInfo
                {
                    SType = StructureType.PipelineMultisampleStateCreateInfo,
                    RasterizationSamples = _ctx.RenderPassSamples(renderPass),
                };

                // Colour = src * srcAlpha + dst * (1 - srcAlpha); alpha = src + dst * (1 -
                // srcAlpha). For example, a fragment with alpha 0.67 over a destination with alpha
                // 1 yields 0.67 + 0.33 = 1. Flat-colour fragments have alpha 1 and fully replace
                // the destination.
                var blendAttachment = new PipelineColorBlendAttachmentState
                {
                    ColorWriteMask = ColorComponentFlags.RBit | ColorComponentFlags.GBit | ColorComponentFlags.BBit | ColorComponentFlags.ABit,
                    BlendEnable = true,
                    SrcColorBlendFactor = BlendFactor.SrcAlpha,
                    DstColorBlendFactor = BlendFactor.OneMinusSrcAlpha,
                    ColorBlendOp = BlendOp.Add,
                    SrcAlphaBlendFactor = BlendFactor.One,
                    DstAlphaBlendFactor = BlendFactor.OneMinusSrcAlpha,
                    AlphaBlendOp = BlendOp.Add,
                };
                var colorBlending = new PipelineColorBlendStateCreateInfo
                {
                    SType = StructureType.PipelineColorBlendStateCreateInfo,
                    AttachmentCount = 1,
                    PAttachments = &blendAttachment,
                };

                // Depth is both tested and written, so only the shader's discard keeps
                // near-invisible fragments from occluding what lies behind them.
                var depthStencil = new PipelineDepthStencilStateCreateInfo
                {
                    SType = StructureType.PipelineDepthStencilStateCreateInfo,
                    DepthTestEnable = true,
                    DepthWriteEnable = true,
                    DepthCompareOp = CompareOp.LessOrEqual,
                };

                // Only viewport and scissor are dynamic; every other state is fixed into the
                // pipeline.
                const uint lightDynStateCount = 2;
                DynamicState* lightDynStates = stackalloc DynamicState[(int)lightDynStateCount];
                lightDynStates[0] = DynamicState.Viewport;
                lightDynStates[1] = DynamicState.Scissor;
                var dynamicState = new PipelineDynamicStateCreateInfo
                {
                    SType = StructureType.PipelineDynamicStateCreateInfo,
                    DynamicStateCount = lightDynStateCount,
                    PDynamicStates = lightDynStates,
                };

                // Descriptor set layout: binding 0 = 1 combined image sampler
                var binding = new DescriptorSetLayoutBinding
                {
                    Binding = 0,
                    DescriptorType = DescriptorType.CombinedImageSampler,
                    DescriptorCount = 1,
                    StageFlags = ShaderStageFlags.FragmentBit,
                };

                var layoutCreateInfo = new DescriptorSetLayoutCreateInfo
                {
                    SType = StructureType.DescriptorSetLayoutCreateInfo,
                    BindingCount = 1,
                    PBindings = &binding,
                };
                // Pins the field so Vulkan writes the new handle straight into it.
                fixed (DescriptorSetLayout* pLayout = &_descriptorSetLayout)
                {
                    _ctx.Api.CreateDescriptorSetLayout(_ctx.Device, &layoutCreateInfo, null, pLayout);
                }

                // Descriptor pool: up to 64 combined image samplers, freeable individually
                var poolSize = new DescriptorPoolSize
                {
                    Type = DescriptorType.CombinedImageSampler,
                    DescriptorCount = 64,
                };

                // FreeDescriptorSetBit lets EvictDescriptorSet return single sets. MaxSets 64 caps
                // the cached texture ids at once; beyond that, allocation fails and the affected
                // draws are skipped.
                var poolCreateInfo = new DescriptorPoolCreateInfo
                {
                    SType = StructureType.DescriptorPoolCreateInfo,
                    Flags = DescriptorPoolCreateFlags.FreeDescriptorSetBit,
                    MaxSets = 64,
                    PoolSizeCount = 1,
                    PPoolSizes = &poolSize,
                };
                fixed (DescriptorPool* pPool = &_descriptorPool)
                {
                    _ctx.Api.CreateDescriptorPool(_ctx.Device, &poolCreateInfo, null, pPool);
                }

                // Pipeline layout with push constants
                var pushRange = new PushConstantRange
                {
                    StageFlags = ShaderStageFlags.VertexBit | ShaderStageFlags.FragmentBit,
                    Offset = 0,
                    Size = PushConstantSize,
                };

                // Copies the field to a local so its address can be taken without a fixed block.
                var descriptorSetLayout = _descriptorSetLayout;
                var layoutInfo = new PipelineLayoutCreateInfo
                {
                    SType = StructureType.PipelineLayoutCreateInfo,
                    SetLayoutCount = 1,
                    PSetLayouts = &descriptorSetLayout,
                    PushConstantRangeCount = 1,
                    PPushConstantRanges = &pushRange,
                };
                // A failed layout or pipeline creation throws, leaving whatever was already
                // created to the next Destroy.
                fixed (PipelineLayout* pLayout2 = &_pipelineLayout)
                {
                    var result = _ctx.Api.CreatePipelineLayout(_ctx.Device, &layoutInfo, null, pLayout2);
                    if (result != Result.Success)
                        throw new InvalidOperationException($"Failed to create light mesh pipeline layout: {result}");
                }

                // Targets subpass 0 of the given render pass, with state from all the structures
                // built above.
                var pipelineInfo = new GraphicsPipelineCreateInfo
                {
                    SType = StructureType.GraphicsPipelineCreateInfo,
                    StageCount = 2,
                    PStages = stages,
                    PVertexInputState = &vertexInputInfo,
                    PInputAssemblyState = &inputAssembly,
                    PViewportState = &viewportState,
                    PRasterizationState = &rasterizer,
                    PMultisampleState = &multisampling,
                    PColorBlendState = &colorBlending,
                    PDepthStencilState = &depthStencil,
                    PDynamicState = &dynamicState,
                    Layout = _pipelineLayout,
                    RenderPass = renderPass,
                    Subpass = 0,
                };

                fixed (Silk.NET.Vulkan.Pipeline* pPipeline = &_pipeline)
                {
                    // Uses the context's shared pipeline cache and writes the handle straight into
                    // _pipeline, which IsValid tests.
                    var result = _ctx.Api.CreateGraphicsPipelines(_ctx.Device, _ctx.PipelineCache, 1, &pipelineInfo, null, pPipeline);
                    if (result != Result.Success)
                        throw new InvalidOperationException($"Failed to create light mesh pipeline: {result}");
                }

                Logger.Info("VkLightMeshPipeline: created successfully");
            }
        }
        finally
        {
            // Runs whether creation succeeded, threw, or returned early inside the try.
            Marshal.FreeHGlobal(entryPtr);
        }
    }

    /// <summary>
    /// Draws a DMX patch mesh: copies vertices + indices into the dynamic buffers
    /// at the per-frame write offset.
    /// <paramref name="flatColor"/> (selection-outline ID-mask pass) switches the fragment
    /// into addColor-only mode — a flat, fully opaque ID color with no DMX texture contribution.
    /// </summary>
    public unsafe void Draw(CommandBuffer cmd, IntPtr vertices, int vertexCount,
                            IntPtr indices, int indexCount, ref Matrix4 mvp,
                            int textureId, Silk.NET.Vulkan.ImageView textureView,
                            Sampler textureSampler,
                            Vector3 addColor = default, float brightnessThreshold = 0f,
                            bool flatColor = false)
    {
        // Without a pipeline or texture handles nothing is copied and the offsets stay put, so the
        // draw leaves no trace in the buffers.
        if (_pipeline.Handle == 0)
        {
            return;
        }
        if (textureView.Handle == 0 || textureSampler.Handle == 0)
        {
            return;
        }

        var api = _ctx.Api;

        // Byte sizes and end positions of this draw. For example, a first Draw of 4 vertices and 6
        // indices uses 80 and 24 bytes, and a second Draw then starts at byte 80 and byte 24.
        ulong vertexBytes = (ulong)(vertexCount * VertexStride);
        ulong vertexRequired = _vertexFrameOffset + vertexBytes;
        // Grows the buffer before the copy, so the mapped range always covers offset plus size;
        // growth keeps earlier bytes at the same offsets.
        EnsureBuffer(ref _vertexBuffer, ref _vertexMemory, ref _vertexCapacity, ref _vertexMapped,
            vertexRequired, BufferUsageFlags.VertexBufferBit);
        // The destination size is the space left after the offset, which EnsureBuffer has just
        // made at least vertexBytes.
        System.Buffer.MemoryCopy((void*)vertices, (void*)(_vertexMapped + (long)_vertexFrameOffset),
            _vertexCapacity - _vertexFrameOffset, vertexBytes);

        // Indices are copied as 32-bit values, matching the Uint32 index type bound below.
        ulong indexBytes = (ulong)(indexCount * sizeof(uint));
        ulong indexRequired = _indexFrameOffset + indexBytes;
        EnsureBuffer(ref _indexBuffer, ref _indexMemory, ref _indexCapacity, ref _indexMapped,
            indexRequired, BufferUsageFlags.IndexBufferBit);
        System.Buffer.MemoryCopy((void*)indices, (void*)(_indexMapped + (long)_indexFrameOffset),
            _indexCapacity - _indexFrameOffset, indexBytes);

        // Converts byte offsets to element offsets. Continuing the example, the second Draw gets
        // firstIndex 24/4 = 6 and vertexOffset 80/20 = 4, so each mesh's indices can start from 0.
        uint firstIndex = (uint)(_indexFrameOffset / sizeof(uint));
        int vertexOffsetInt = (int)(_vertexFrameOffset / VertexStride);

        // Offsets advance before the descriptor lookup, so a draw skipped for a failed allocation
        // still uses its space.
        _vertexFrameOffset += vertexBytes;
        _indexFrameOffset += indexBytes;

        // Looked up after the copy. A cache hit returns the set stored for this id even if
        // textureView or textureSampler differ from the ones it was written with.
        var descriptorSet = GetOrCreateDescriptorSet(textureId, textureView, textureSampler);
        if (descriptorSet.Handle == 0)
        {
            return;
        }

        // Pipeline, set and buffers are rebound on every call, so no state is assumed from earlier
        // commands in the buffer.
        api.CmdBindPipeline(cmd, PipelineBindPoint.Graphics, _pipeline);

        var ds = descriptorSet;
        api.CmdBindDescriptorSets(cmd, PipelineBindPoint.Graphics, _pipelineLayout,
            0, 1, &ds, 0, null);

        // Binds the current buffer at offset 0; the per-draw start comes from firstIndex and
        // vertexOffsetInt instead.
        var vb = _vertexBuffer;
        ulong vbOffset = 0;
        api.CmdBindVertexBuffers(cmd, 0, 1, &vb, &vbOffset);
        api.CmdBindIndexBuffer(cmd, _indexBuffer, 0, IndexType.Uint32);

        // addColor.w is 1 for flatColor and 0 otherwise; the shader takes the flat path only above
        // 0.5.
        var pc = new LightMeshPushConstants
        {
            MVP = mvp,
            AddColor = new Vector4(addColor, flatColor ? 1.0f : 0.0f),
            Params = new Vector4(brightnessThreshold, 0f, 0f, 0f),
        };
        api.CmdPushConstants(cmd, _pipelineLayout,
            ShaderStageFlags.VertexBit | ShaderStageFlags.FragmentBit,
            0, PushConstantSize, &pc);

        // Records a single instance and reports the indices to the context's draw counter.
        api.CmdDrawIndexed(cmd, (uint)indexCount, 1, firstIndex, vertexOffsetInt, 0);
        _ctx.TrackDrawCall(indexCount, 1);

        // Captured only after a successful draw, so DrawCached never replays one that was skipped.
        _lastIndexCount = (uint)indexCount;
        _lastFirstIndex = firstIndex;
        _lastVertexOffset = vertexOffsetInt;
        _lastTextureId = textureId;
        _lastTextureView = textureView;
        _lastTextureSampler = textureSampler;
        _hasCachedDraw = true;
    }

    /// <summary>
    /// Draws the most recent Draw's geometry again, reusing its captured buffer offsets
    /// (<c>firstIndex</c>, <c>vertexOffsetInt</c>) and cached texture/descriptor set — only
    /// the push constants differ. No-op if no <c>Draw</c> has captured geometry yet.
    /// </summary>
    public unsafe void DrawCached(CommandBuffer cmd, ref Matrix4 mvp,
                                  Vector3 addColor = default, float brightnessThreshold = 0f)
    {
        // Without a prior Draw, or without a valid texture from it, nothing is recorded.
        if (_pipeline.Handle == 0 || !_hasCachedDraw)
        {
            return;
        }
        if (_lastTextureView.Handle == 0 || _lastTextureSampler.Handle == 0)
        {
            return;
        }

        var api = _ctx.Api;

        // If the id was evicted since the last Draw, a new set is written from the stored view and
        // sampler.
        var descriptorSet = GetOrCreateDescriptorSet(_lastTextureId, _lastTextureView, _lastTextureSampler);
        if (descriptorSet.Handle == 0)
        {
            return;
        }

        api.CmdBindPipeline(cmd, PipelineBindPoint.Graphics, _pipeline);

        var ds = descriptorSet;
        api.CmdBindDescriptorSets(cmd, PipelineBindPoint.Graphics, _pipelineLayout,
            0, 1, &ds, 0, null);

        // Binds the current buffers. Growth copies old contents to the same offsets, so the
        // captured offsets still point at the same geometry.
        var vb = _vertexBuffer;
        ulong vbOffset = 0;
        api.CmdBindVertexBuffers(cmd, 0, 1, &vb, &vbOffset);
        api.CmdBindIndexBuffer(cmd, _indexBuffer, 0, IndexType.Uint32);

        // w is always 0, so a replay never takes the flat-colour path, even if the captured Draw
        // did.
        var pc = new LightMeshPushConstants
        {
            MVP = mvp,
            AddColor = new Vector4(addColor, 0f),
            Params = new Vector4(brightnessThreshold, 0f, 0f, 0f),
        };
        api.CmdPushConstants(cmd, _pipelineLayout,
            ShaderStageFlags.VertexBit | ShaderStageFlags.FragmentBit,
            0, PushConstantSize, &pc);

        api.CmdDrawIndexed(cmd, _lastIndexCount, 1, _lastFirstIndex, _lastVertexOffset, 0);
        _ctx.TrackDrawCall((int)_lastIndexCount, 1);
    }

    /// <summary>
    /// Ensures a dynamic buffer can hold <paramref name="requiredSize"/> bytes
    /// (grows with 1.5x headroom). Growth retires the OLD buffer via
    /// <c>DeferDestroyBuffer</c>, since draws already recorded this frame still reference it.
    /// </summary>
    private unsafe void EnsureBuffer(ref Silk.NET.Vulkan.Buffer buffer, ref DeviceMemory memory,
                                     ref ulong capacity, ref IntPtr mapped,
                                     ulong requiredSize, BufferUsageFlags usage)
    {
        // Buffers only grow; a smaller request leaves the existing one in place.
        if (requiredSize <= capacity)
        {
            return;
        }

        var oldBuffer = buffer;
        var oldMemory = memory;
        ulong oldCapacity = capacity;
        IntPtr oldMapped = mapped;

        // For example, 80 bytes needed gives a capacity of 120. Math.Max keeps the result at least
        // requiredSize when the product truncates below it.
        capacity = Math.Max(requiredSize, (ulong)(requiredSize * 1.5));
        (buffer, memory) = _ctx.CreateBuffer(capacity, usage,
            MemoryPropertyFlags.HostVisibleBit | MemoryPropertyFlags.HostCoherentBit);

        void* mappedPtr;
        // Maps the whole buffer once; the memory is host-coherent, so CPU writes need no explicit
        // flush.
        _ctx.Api.MapMemory(_ctx.Device, memory, 0, capacity, 0, &mappedPtr);
        mapped = (IntPtr)mappedPtr;

        // On the first allocation there is no old buffer to copy from or retire.
        if (oldBuffer.Handle != 0)
        {
            if (oldCapacity > 0)
            {
                // Keep the data already written this frame.
                System.Buffer.MemoryCopy((void*)oldMapped, mappedPtr, capacity, oldCapacity);
            }

            _ctx.Api.UnmapMemory(_ctx.Device, oldMemory);
            // Handed to deferred destruction rather than freed at once, since earlier recorded
            // draws still bind the old buffer.
            _ctx.DeferDestroyBuffer(oldBuffer, oldMemory);
        }
    }

    /// <summary>
    /// Returns a descriptor set for the texture id, writing a new one on a cache miss. Returns a
    /// zero handle when the pool cannot allocate, which makes both draw methods skip.
    /// </summary>
    private unsafe Silk.NET.Vulkan.DescriptorSet GetOrCreateDescriptorSet(int textureId, Silk.NET.Vulkan.ImageView imageView, Sampler sampler)
    {
        if (_descriptorCache.TryGetValue(textureId, out var cachedSet))
        {
            return cachedSet;
        }

        DescriptorSet descriptorSet;
        var dsLayout = _descriptorSetLayout;
        var allocInfo = new DescriptorSetAllocateInfo
        {
            SType = StructureType.DescriptorSetAllocateInfo,
            DescriptorPool = _descriptorPool,
            DescriptorSetCount = 1,
            PSetLayouts = &dsLayout,
        };
        if (_ctx.Api.AllocateDescriptorSets(_ctx.Device, &allocInfo, &descriptorSet) != Result.Success)
        {
            return default;
        }

        // The image must be in ShaderReadOnlyOptimal layout when the draw executes.
        var imageInfo = new DescriptorImageInfo
        {
            Sampler = sampler,
            ImageView = imageView,
            ImageLayout = ImageLayout.ShaderReadOnlyOptimal,
        };

        var descriptorWrite = new Silk.NET.Vulkan.WriteDescriptorSet
        {
            SType = StructureType.WriteDescriptorSet,
            DstSet = descriptorSet,
            DstBinding = 0,
            DescriptorCount = 1,
            DescriptorType = DescriptorType.CombinedImageSampler,
            PImageInfo = &imageInfo,
        };

        _ctx.Api.UpdateDescriptorSets(_ctx.Device, 1, &descriptorWrite, 0, null);

        // Only written after a successful update, so a failed allocation leaves no entry and is
        // retried next time.
        _descriptorCache[textureId] = descriptorSet;
        _ctx.ReportDescriptorCacheSize("LightMesh", _descriptorCache.Count);
        return descriptorSet;
    }

    /// <summary>Number of cached light-mesh descriptor sets (diagnostics).</summary>
    public int DescriptorCacheCount => _descriptorCache.Count;

    /// <summary>
    /// Called by the context when a texture id is evicted. After Destroy the pool handle is zero
    /// and the call does nothing.
    /// </summary>
    public void EvictDescriptorSet(int textureId)
    {
        if (_descriptorPool.Handle == 0)
        {
            return;
        }
        if (_descriptorCache.TryRemove(textureId, out var set) && set.Handle != 0)
        {
            // Freed through the context's deferred path rather than immediately.
            _ctx.DeferFreeDescriptorSet(_descriptorPool, set);
        }
    }

    /// <summary>
    /// Unregisters first, so no eviction callback runs during teardown. It resets each handle to
    /// default, so repeated calls do nothing and IsValid turns false. Buffers are freed immediately
    /// here, unlike the deferred path in EnsureBuffer.
    /// </summary>
    public unsafe void Destroy()
    {
        _ctx.UnregisterTextureEviction(_evictionCallback);

        var api = _ctx.Api;
        var device = _ctx.Device;

        // Descriptor sets live in the pool — clearing the cache is sufficient before pool destroy.
        _descriptorCache.Clear();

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
            // Delegated to the context's immediate pool destruction.
            _ctx.DestroyDescriptorPoolNow(_descriptorPool);
            _descriptorPool = default;
        }

        if (_descriptorSetLayout.Handle != 0)
        {
            api.DestroyDescriptorSetLayout(device, _descriptorSetLayout, null);
            _descriptorSetLayout = default;
        }

        if (_vertModule.Handle != 0)
        {
            api.DestroyShaderModule(device, _vertModule, null);
            _vertModule = default;
        }

        if (_fragModule.Handle != 0)
        {
            api.DestroyShaderModule(device, _fragModule, null);
            _fragModule = default;
        }
    }

    /// <summary>
    /// Guards against a second Dispose; Destroy itself is also safe to repeat because it zeroes
    /// each handle.
    /// </summary>
    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }
        _disposed = true;
        Destroy();
    }
}
