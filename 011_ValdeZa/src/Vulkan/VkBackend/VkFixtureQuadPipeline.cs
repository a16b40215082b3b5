/*
 * Draws instanced screen-space quads with Vulkan: each point is a vec4 (x, y, scale, state) read
 * from a storage buffer by gl_InstanceIndex, and six vertices per instance expand it into a quad.
 * Create compiles both shaders and builds a two-binding descriptor set layout, a descriptor pool
 * and the graphics pipeline. Draw and DrawColored append their data to one host-visible scratch
 * buffer at a running instance offset that BeginFrame resets. DrawSolidStatic and
 * DrawColoredExternal instead bind a cached descriptor set over static point and colour buffers
 * and record through RecordStaticDraw. Every draw path fills the same 128-byte push-constant
 * block, whose byte offsets must match the PushConstants struct in both shaders. Replaced buffers
 * and descriptor sets go to the context for deferred release, so command buffers still in flight
 * keep valid handles.
 */
using System;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using TorveRia.Common.Enums.Graphics;
using NLog;
using OpenTK.Mathematics;
using Silk.NET.Core;
using Silk.NET.Vulkan;
using BufferUsageFlags = Silk.NET.Vulkan.BufferUsageFlags;
using DescriptorBufferInfo = Silk.NET.Vulkan.DescriptorBufferInfo;
using DescriptorPoolCreateFlags = Silk.NET.Vulkan.DescriptorPoolCreateFlags;
using DescriptorPoolSize = Silk.NET.Vulkan.DescriptorPoolSize;
using DescriptorSet = Silk.NET.Vulkan.DescriptorSet;
using DescriptorSetAllocateInfo = Silk.NET.Vulkan.DescriptorSetAllocateInfo;
using DescriptorSetLayout = Silk.NET.Vulkan.DescriptorSetLayout;
using DescriptorSetLayoutBinding = Silk.NET.Vulkan.DescriptorSetLayoutBinding;
using DescriptorSetLayoutCreateInfo = Silk.NET.Vulkan.DescriptorSetLayoutCreateInfo;
using DescriptorPool = Silk.NET.Vulkan.DescriptorPool;
using DescriptorPoolCreateInfo = Silk.NET.Vulkan.DescriptorPoolCreateInfo;
using DescriptorType = Silk.NET.Vulkan.DescriptorType;
using WriteDescriptorSet = Silk.NET.Vulkan.WriteDescriptorSet;
using PrimitiveTopology = Silk.NET.Vulkan.PrimitiveTopology;
using BlendFactor = Silk.NET.Vulkan.BlendFactor;

namespace ValdeZa.Vulkan.VkBackend;

/// <summary>
/// Vulkan port of <c>GLFixtureQuadPipeline</c>: instanced fixture/source quads
/// whose vertex positions and per-instance colours live in a storage buffer.
/// </summary>
/// <remarks>
/// <para>
/// SSBO layout matches the GL backend exactly:
/// [0..N-1] = points (float4: x, y, scale, isActive), then optional
/// [N..2N-1] = per-instance colors when usePerInstanceColor is true. The SSBO
/// is bound directly (set 0, binding 0) — no UBO fallback. The scratch SSBO is
/// shared by all draws of a frame; each draw appends at the current instance
/// offset, which is reset by <see cref="BeginFrame"/>.
/// </para>
/// </remarks>
internal sealed partial class VkFixtureQuadPipeline : IDisposable
{
    /// <summary>
    /// The shader block lays out as mvp at bytes 0–63, textureSize 64, pointHalfSize 72,
    /// usePerInstanceColor 76, color 80, activeColor 96, colorOffset 112, darkOverlap 116, extBase
    /// 120 and borderPx 124, which is the offset table every draw method writes into.
    /// </summary>
    private const uint PushConstantSize = 128; // mat4 + vec2 + float + int + 2*vec4 + 4 scalars (64+8+4+4+32+16)
    private const int MaxDescriptorSets = 256; // scratch set + static-points sets, including deferred frees
    /// <summary>
    /// The first scratch allocation is at least 1 MiB, which is room for 65,536 vec4 entries before
    /// any growth.
    /// </summary>
    private const ulong InitialSsboBytes = 1024 * 1024;

    /// <summary>
    /// Supplies the device, API, shader compiler, buffer creation and deferred-destruction helpers;
    /// the constructor rejects null.
    /// </summary>
    private readonly VkContext _ctx;

    // --- Pipeline objects ---
    private PipelineLayout _pipelineLayout;
    /// <summary>
    /// Zero until Create succeeds; IsValid and every draw method test this handle before doing
    /// anything.
    /// </summary>
    private Pipeline _pipeline;
    private ShaderModule _vertModule;
    private ShaderModule _fragModule;
    private DescriptorSetLayout _descriptorSetLayout;
    /// <summary>
    /// Created with FreeDescriptorSetBit so single sets can be freed, which the deferred frees of
    /// replaced scratch and static sets need.
    /// </summary>
    private DescriptorPool _descriptorPool;
    /// <summary>
    /// Set by the first Dispose so that later Dispose calls return at once.
    /// </summary>
    private bool _disposed;

    // --- Persistently-mapped SSBO scratch buffer ---
    private Silk.NET.Vulkan.Buffer _ssbo;
    private DeviceMemory _ssboMemory;
    /// <summary>
    /// Host pointer to the whole scratch buffer, kept mapped for the buffer's lifetime; the memory
    /// is host-coherent, so copies through it need no explicit flush.
    /// </summary>
    private unsafe void* _ssboMapped;
    /// <summary>
    /// Capacity in bytes, compared against each request in EnsureSsbo and used as the destination
    /// bound of every copy into the buffer.
    /// </summary>
    private ulong _ssboSize;
    /// <summary>
    /// Scratch descriptor set with the scratch buffer on both bindings; a new one is allocated
    /// whenever the buffer is replaced.
    /// </summary>
    private DescriptorSet _ssboDescriptorSet;
    /// <summary>
    /// Next free slot in the scratch buffer, counted in 16-byte vec4 entries rather than bytes; it
    /// also becomes the firstInstance of the next scratch draw.
    /// </summary>
    private int _frameInstanceOffset;

    // Double-buffered slots holding the static point arrays used by
    // DrawSolidStatic / DrawColoredExternal.
    private StaticPointsSlot _staticA;
    private StaticPointsSlot _staticB;
    private bool _staticUseB;

    /// <summary>Static-points reference identity the static slots were filled from.</summary>
    private object _staticKeyRef;
    private int _staticCount;
    /// <summary>
    /// Cached set for the static paths, reused only while the four key fields below match the
    /// buffers passed in.
    /// </summary>
    private DescriptorSet _staticDescriptorSet;

    // Buffer identity keys of the cached static descriptor set.
    private ulong _staticKeyPoints;
    private ulong _staticKeyPointsSize;
    private ulong _staticKeyColors;
    private ulong _staticKeyColorsSize;

    // --- Shader sources ---

    // isActive: 0.0 = not active, 1.0 = active,
    // 2.0 = overlap (overlaps render orange on top)
    private const string VertexShaderSource = @"#version 450

layout(push_constant) uniform PushConstants
{
    mat4 mvp;
    vec2 textureSize;
    float pointHalfSize;
    int usePerInstanceColor;
    vec4 color;
    vec4 activeColor;
    int colorOffset;
    int darkOverlap;
    int extBase;
    float borderPx;
} pc;

layout(std430, set = 0, binding = 0) readonly buffer FixtureData
{
    vec4 data[];  // [points_0..N-1] or [points_0..N-1][colors_0..N-1]
};

// External per-instance colours (GPU-direct path): the compute colour SSBO
// written by ComputeColorBuffer, bound directly — no CPU round-trip.
// Selected by colorOffset < 0; indexed from 0 via extBase (= firstInstance).
layout(std430, set = 0, binding = 1) readonly buffer ExtColors
{
    vec4 extColors[];
};

layout(location = 0) flat out float isActive;
layout(location = 1) flat out vec4 instanceColor;
// Локальные координаты внутри квада, -1..1 — нужны фрагментнику,
// когда рисуется только рамка (borderPx > 0).
layout(location = 2) out vec2 quadLocal;

void main()
{
    vec2 offsets[6] = vec2[](
        vec2(-1.0, -1.0),
        vec2( 1.0, -1.0),
        vec2( 1.0,  1.0),
        vec2( 1.0,  1.0),
        vec2(-1.0,  1.0),
        vec2(-1.0, -1.0)
    );

    vec4 pt = data[gl_InstanceIndex];
    isActive = pt.w;

    // Per-instance color: colorOffset >= 0 → colors follow points in data[];
    // colorOffset < 0 → external compute SSBO (binding 1), zero-based index.
    if (pc.usePerInstanceColor != 0)
        instanceColor = (pc.colorOffset < 0)
            ? extColors[gl_InstanceIndex - pc.extBase]
            : data[gl_InstanceIndex + pc.colorOffset];
    else
        instanceColor = vec4(0.0);

    float finalHalfSize = pc.pointHalfSize * pt.z;
    vec2 center = vec2(pt.x * pc.textureSize.x - 0.5, pt.y * pc.textureSize.y - 0.5);
    quadLocal = offsets[gl_VertexIndex];
    vec2 pos = center + offsets[gl_VertexIndex] * finalHalfSize;

    gl_Position = pc.mvp * vec4(pos, 0.0, 1.0);
}
";

    /// <summary>
    /// The fragment stage picks a colour in priority order: border mode when borderPx &gt; 0, then
    /// the per-instance colour, then orange for state 2, then activeColor or color. In border mode
    /// fwidth gives local units per screen pixel. A quad 20 pixels wide spans local range 2, so w =
    /// 0.1, and borderPx = 2 gives edge = 0.8, discarding the interior and keeping a 2-pixel ring.
    /// States are compared at 1.5 and 0.5 so the float values 0, 1 and 2 separate without exact
    /// equality.
    /// </summary>
    private const string FragmentShaderSource = @"#version 450

layout(push_constant) uniform PushConstants
{
    mat4 mvp;
    vec2 textureSize;
    float pointHalfSize;
    int usePerInstanceColor;
    vec4 color;
    vec4 activeColor;
    int colorOffset;
    int darkOverlap;
    int extBase;
    float borderPx;
} pc;

layout(location = 0) flat in float isActive;
layout(location = 1) flat in vec4 instanceColor;
layout(location = 2) in vec2 quadLocal;
layout(location = 0) out vec4 outColor;

void main()
{
    // Режим рамки: заливку выбрасываем, остаётся контур толщиной
    // borderPx экранных пикселей — сквозь середину видно то, что нарисовано
    // под квадом. Если квад мельче рамки, он закрашивается целиком.
    if (pc.borderPx > 0.0)
    {
        vec2 w = fwidth(quadLocal);              // локальных единиц в экранном пикселе
        vec2 edge = vec2(1.0) - pc.borderPx * w; // граница внутренней «дырки»
        if (abs(quadLocal.x) < edge.x && abs(quadLocal.y) < edge.y)
            discard;
        outColor = pc.color;
        return;
    }

    if (pc.usePerInstanceColor != 0)
    {
        outColor = vec4(instanceColor.rgb, 1.0);
    }
    else if (isActive > 1.5)
    {
        // Overlapping pixels are orange; in the selected pass they are a
        // darker orange so the highlighted fixture stays distinguishable
        // from the surrounding non-selected overlaps.
        outColor = (pc.darkOverlap != 0)
            ? vec4(0.6, 0.25, 0.0, 1.0)
            : vec4(1.0, 0.5, 0.0, 1.0);
    }
    else
    {
        outColor = (isActive > 0.5) ? pc.activeColor : pc.color;
    }
}
";

    /// <summary>
    /// True only once Create has built the pipeline; a shader compile failure in Create leaves it
    /// false, and every draw then returns early.
    /// </summary>
    public bool IsValid => _pipeline.Handle != 0;

    /// <summary>Resets the per-frame instance offset so that the frame's draws fill the scratch SSBO from the beginning of the buffer.</summary>
    public void BeginFrame()
    {
        // Must run before the frame's first scratch draw; entries written in earlier frames are
        // overwritten starting from offset zero.
        _frameInstanceOffset = 0;
    }

    public VkFixtureQuadPipeline(VkContext ctx)
    {
        // A null context throws here instead of on first use.
        _ctx = ctx ?? throw new ArgumentNullException(nameof(ctx));
    }

    /// <summary>
    /// Builds all pipeline objects for the given render pass. Each call first tears down everything
    /// an earlier call built, including the scratch buffer and the static sets.
    /// </summary>
    public unsafe void Create(RenderPass renderPass)
    {
        // Destroy also releases the scratch buffer and both descriptor sets, so after a rebuild
        // the first draw allocates them again from the new pool.
        Destroy();

        var compiler = _ctx.ShaderCompiler;
        var vertResult = compiler.Compile(VertexShaderSource, ShaderStageType.VertexShader,
            Array.Empty<string>(), "vulkan1.3", "fixture_quad_vert");
        // Returning here leaves _pipeline at zero, so the object stays invalid and later draws do
        // nothing; the Vulkan failures further down throw instead.
        if (!vertResult.Success)
        {
            Logger.Error("VkFixtureQuadPipeline: vertex shader compile failed: {Error}", vertResult.Error);
            return;
        }

        var fragResult = compiler.Compile(FragmentShaderSource, ShaderStageType.PixelShader,
            Array.Empty<string>(), "vulkan1.3", "fixture_quad_frag");
        if (!fragResult.Success)
        {
            Logger.Error("VkFixtureQuadPipeline: fragment shader compile failed: {Error}", fragResult.Error);
            return;
        }

        // Both stages are compiled before either module is created, so a fragment compile failure
        // leaves no module behind.
        _vertModule = _ctx.ShaderModuleFactory.CreateShaderModule(vertResult.Spirv);
        _fragModule = _ctx.ShaderModuleFactory.CreateShaderModule(fragResult.Spirv);

        // --- Descriptor set layout: SSBO (binding 0) + compute-colour SSBO (1) ---

        var bindings = stackalloc DescriptorSetLayoutBinding[2];
        // Both bindings are vertex-only storage buffers; the fragment stage reads only push
        // constants and the interpolated outputs.
        bindings[0] = new DescriptorSetLayoutBinding
        {
            Binding = 0,
            DescriptorType = DescriptorType.StorageBuffer,
            DescriptorCount = 1,
            StageFlags = ShaderStageFlags.VertexBit
        };
        bindings[1] = new DescriptorSetLayoutBinding
        {
            Binding = 1,
            DescriptorType = DescriptorType.StorageBuffer,
            DescriptorCount = 1,
            StageFlags = ShaderStageFlags.VertexBit
        };

        var layoutInfo = new DescriptorSetLayoutCreateInfo
        {
            SType = StructureType.DescriptorSetLayoutCreateInfo,
            BindingCount = 2,
            PBindings = bindings
        };

        fixed (DescriptorSetLayout* setLayoutPtr = &_descriptorSetLayout)
        {
            var res = _ctx.Api.CreateDescriptorSetLayout(_ctx.Device, &layoutInfo, null, setLayoutPtr);
            if (res != Result.Success)
                throw new InvalidOperationException($"Failed to create fixture quad descriptor set layout: {res}");
        }

        // --- Descriptor pool (scratch and static sets) ---

        // Two storage-buffer descriptors per set.
        var poolSizes = stackalloc DescriptorPoolSize[1];
        // MaxDescriptorSets sets of two storage-buffer descriptors each gives 512 descriptors in
        // total.
        poolSizes[0] = new DescriptorPoolSize
        {
            Type = DescriptorType.StorageBuffer,
            DescriptorCount = MaxDescriptorSets * 2
        };

        // MaxSets caps live sets plus those still waiting for deferred release. Once the cap is
        // reached, allocation fails and the calling path logs a warning.
        var poolInfo = new DescriptorPoolCreateInfo
        {
            SType = StructureType.DescriptorPoolCreateInfo,
            Flags = DescriptorPoolCreateFlags.FreeDescriptorSetBit,
            MaxSets = MaxDescriptorSets,
            PoolSizeCount = 1,
            PPoolSizes = poolSizes
        };

        fixed (DescriptorPool* poolPtr = &_descriptorPool)
        {
            var res = _ctx.Api.CreateDescriptorPool(_ctx.Device, &poolInfo, null, poolPtr);
            if (res != Result.Success)
                throw new InvalidOperationException($"Failed to create fixture quad descriptor pool: {res}");
        }

        // --- Graphics pipeline ---

        var mainName = Marshal.StringToHGlobalAnsi("main");
        // The entry-point name lives in unmanaged memory and must stay valid until
        // CreateGraphicsPipelines returns, so it is freed in the finally block after the last
        // create call.
        try
        {
            var shaderStages = stackalloc PipelineShaderStageCreateInfo[2];
            shaderStages[0] = new PipelineShaderStageCreateInfo
            {
                SType = StructureType.PipelineShaderStageCreateInfo,
                Stage = ShaderStageFlags.VertexBit,
                Module = _vertModule,
                PName = (byte*)mainName
            };
            shaderStages[1] = new PipelineShaderStageCreateInfo
            {
                SType = StructureType.PipelineShaderStageCreateInfo,
                Stage = ShaderStageFlags.FragmentBit,
                Module = _fragModule,
                PName = (byte*)mainName
            };

            // No vertex input: positions come from the SSBO via gl_InstanceIndex.
            var vertexInputInfo = new PipelineVertexInputStateCreateInfo
            {
                SType = StructureType.PipelineVertexInputStateCreateInfo
            };

            // Six vertices per instance form the two triangles (-1,-1)(1,-1)(1,1) and
            // (1,1)(-1,1)(-1,-1), which together cover the quad.
            var inputAssembly = new PipelineInputAssemblyStateCreateInfo
            {
                SType = StructureType.PipelineInputAssemblyStateCreateInfo,
                Topology = PrimitiveTopology.TriangleList,
                PrimitiveRestartEnable = false
            };

            // Viewport and scissor are dynamic, so these 1x1 values only satisfy the create info;
            // the command buffer must set real ones before drawing.
            var viewport = new Viewport { Width = 1, Height = 1, MaxDepth = 1.0f };
            var scissor = new Rect2D { Extent = new Extent2D(1, 1) };

            var viewportState = new PipelineViewportStateCreateInfo
            {
                SType = StructureType.PipelineViewportStateCreateInfo,
                ViewportCount = 1,
                PViewports = &viewport,
                ScissorCount = 1,
                PScissors = &scissor
            };

            // With culling off, quad winding never matters, even when the mvp mirrors an axis.
            var rasterizer = new PipelineRasterizationStateCreateInfo
            {
                SType = StructureType.PipelineRasterizationStateCreateInfo,
                PolygonMode = PolygonMode.Fill,
                LineWidth = 1.0f,
                CullMode = CullModeFlags.None,
                FrontFace = FrontFace.CounterClockwise
            };

            // The sample count comes from the render pass because a pipeline has to match the
            // attachments of the pass it draws in.
            var multisampling = new PipelineMultisampleStateCreateInfo
            {
                SType = StructureType.PipelineMultisampleStateCreateInfo,
                RasterizationSamples = _ctx.RenderPassSamples(renderPass)
            };

            // Straight alpha blending: result = src*srcAlpha + dst*(1 - srcAlpha), applied to
            // alpha as well. Per-instance colours are forced to alpha 1 in the fragment shader, so
            // they cover fully, while color and activeColor keep their own alpha.
            var colorBlendAttachment = new PipelineColorBlendAttachmentState
            {
                ColorWriteMask = ColorComponentFlags.RBit | ColorComponentFlags.GBit |
                                 ColorComponentFlags.BBit | ColorComponentFlags.ABit,
                BlendEnable = true,
                SrcColorBlendFactor = BlendFactor.SrcAlpha,
                DstColorBlendFactor = BlendFactor.OneMinusSrcAlpha,
                ColorBlendOp = BlendOp.Add,
                SrcAlphaBlendFactor = BlendFactor.SrcAlpha,
                DstAlphaBlendFactor = BlendFactor.OneMinusSrcAlpha,
                AlphaBlendOp = BlendOp.Add
            };

            var colorBlending = new PipelineColorBlendStateCreateInfo
            {
                SType = StructureType.PipelineColorBlendStateCreateInfo,
                AttachmentCount = 1,
                PAttachments = &colorBlendAttachment
            };

            var dynamicStates = stackalloc DynamicState[2] { DynamicState.Viewport, DynamicState.Scissor };
            var dynamicState = new PipelineDynamicStateCreateInfo
            {
                SType = StructureType.PipelineDynamicStateCreateInfo,
                DynamicStateCount = 2,
                PDynamicStates = dynamicStates
            };

            // One range covers both stages because both shaders declare the same 128-byte block;
            // every CmdPushConstants call passes these same stage flags and this size.
            var pushConstantRange = new PushConstantRange
            {
                StageFlags = ShaderStageFlags.VertexBit | ShaderStageFlags.FragmentBit,
                Offset = 0,
                Size = PushConstantSize
            };

            fixed (DescriptorSetLayout* setLayoutPtr = &_descriptorSetLayout)
            {
                var pipelineLayoutInfo = new PipelineLayoutCreateInfo
                {
                    SType = StructureType.PipelineLayoutCreateInfo,
                    SetLayoutCount = 1,
                    PSetLayouts = setLayoutPtr,
                    PushConstantRangeCount = 1,
                    PPushConstantRanges = &pushConstantRange
                };

                fixed (PipelineLayout* pipelineLayoutPtr = &_pipelineLayout)
                {
                    var res = _ctx.Api.CreatePipelineLayout(_ctx.Device, &pipelineLayoutInfo, null, pipelineLayoutPtr);
                    if (res != Result.Success)
                        throw new InvalidOperationException($"Failed to create fixture quad pipeline layout: {res}");
                }
            }

            // Depth test and depth write stay disabled: fixture quads only
            // blend onto the colour attachment.
            var depthStencilState = new PipelineDepthStencilStateCreateInfo
            {
                SType = StructureType.PipelineDepthStencilStateCreateInfo,
                DepthTestEnable = false,
                DepthWriteEnable = false
            };

            var pipelineInfo = new GraphicsPipelineCreateInfo
            {
                SType = StructureType.GraphicsPipelineCreateInfo,
                StageCount = 2,
                PStages = shaderStages,
                PVertexInputState = &vertexInputInfo,
                PInputAssemblyState = &inputAssembly,
                PViewportState = &viewportState,
                PRasterizationState = &rasterizer,
                PMultisampleState = &multisampling,
                PColorBlendState = &colorBlending,
                PDepthStencilState = &depthStencilState,
                PDynamicState = &dynamicState,
                Layout = _pipelineLayout,
                RenderPass = renderPass,
                Subpass = 0
            };

            fixed (Pipeline* pipelinePtr = &_pipeline)
            {
                // Creation goes through the context's shared pipeline cache.
                var res = _ctx.Api.CreateGraphicsPipelines(_ctx.Device, _ctx.PipelineCache, 1, &pipelineInfo, null, pipelinePtr);
                if (res != Result.Success)
                    throw new InvalidOperationException($"Failed to create fixture quad pipeline: {res}");
            }
        }
        finally
        {
            Marshal.FreeHGlobal(mainName);
        }
    }

    /// <summary>
    /// Records one instanced-quad dispatch, pushing <paramref name="points"/>
    /// (Vector4 = isActive per point) as the SSBO contents. Must be called
    /// inside a render pass begun with this pipeline's Vulkan render pass.
    /// </summary>
    public unsafe void Draw(CommandBuffer cmd, Matrix4 mvp, Vector2 textureSize, float pointHalfSize, Vector4 color, Vector4 activeColor, Vector4[] points, bool darkOverlap = false, float borderPx = 0f)
    {
        // A missing pipeline or empty points records nothing and reserves no space, so the frame
        // offset stays unchanged.
        if (_pipeline.Handle == 0 || points == null || points.Length == 0) return;

        var instanceCount = points.Length;
        // The scratch buffer must hold every entry written this frame plus this draw's, at 16
        // bytes each: with 100 entries already used and 50 points, that is 150*16 = 2400 bytes.
        var requiredSize = (ulong)((_frameInstanceOffset + instanceCount) * 16);
        // EnsureSsbo may replace the buffer and its set, so the mapped pointer and
        // _ssboDescriptorSet are read only after this call. Earlier draws of the frame keep the
        // old buffer and set, whose release is deferred.
        EnsureSsbo(requiredSize);

        // Byte offset of this draw's first entry; a frame offset of 100 gives 1600.
        var dstOffset = _frameInstanceOffset * 16L;
        fixed (Vector4* src = points)
        {
            // Vector4 is four floats, matching the shader's vec4 entry of x, y, scale and state.
            System.Buffer.MemoryCopy(src, (void*)((nint)_ssboMapped + dstOffset), (long)_ssboSize - dstOffset, instanceCount * 16);
        }

        var vk = _ctx.Api;
        vk.CmdBindPipeline(cmd, PipelineBindPoint.Graphics, _pipeline);

        var ds = _ssboDescriptorSet;
        vk.CmdBindDescriptorSets(cmd, PipelineBindPoint.Graphics, _pipelineLayout, 0, 1, &ds, 0, null);

        var constants = stackalloc byte[128]; // Vulkan push constants are uninitialized — zero the reserved extension-slot bytes
        Unsafe.InitBlock(constants, 0, PushConstantSize);
        Unsafe.CopyBlock(constants, &mvp, 64);                 // mat4 (column-major)
        var floats = (float*)(constants + 64);
        floats[0] = textureSize.X;
        floats[1] = textureSize.Y;
        floats[2] = pointHalfSize;
        // Indices count floats from byte 64. Index 2 is pointHalfSize at byte 72, and index 3
        // (byte 76) stays zero so usePerInstanceColor is off. Indices 4–7 are color at 80, and
        // 8–11 are activeColor at 96.
        floats[4] = color.X;
        floats[5] = color.Y;
        floats[6] = color.Z;
        floats[7] = color.W;
        floats[8] = activeColor.X;
        floats[9] = activeColor.Y;
        floats[10] = activeColor.Z;
        floats[11] = activeColor.W;
        // Byte 116 is darkOverlap; colorOffset at 112 and extBase at 120 stay zero from the clear.
        var ints = (int*)(constants + 116);
        ints[0] = darkOverlap ? 1 : 0;
        // Byte 124 is borderPx; any value above zero switches the fragment shader to outline mode.
        var bp = (float*)(constants + 124);
        bp[0] = borderPx;

        vk.CmdPushConstants(cmd, _pipelineLayout, ShaderStageFlags.VertexBit | ShaderStageFlags.FragmentBit, 0, PushConstantSize, constants);
        // firstInstance is the frame offset, so gl_InstanceIndex covers only this draw's entries:
        // an offset of 100 with 50 points reads data[100..149]. The vertex shader centres each
        // quad at (x*textureSize.x - 0.5, y*textureSize.y - 0.5), with half-size
        // pointHalfSize*scale, for example 4 * 0.5 = 2.
        vk.CmdDraw(cmd, 6, (uint)instanceCount, 0, (uint)_frameInstanceOffset);
        _ctx.TrackDrawCall(6 * instanceCount, instanceCount);

        // Advancing by the instance count places the next draw's entries after this one's.
        _frameInstanceOffset += instanceCount;
    }

    /// <summary>
    /// Records one instanced-quad dispatch, pushing
    /// <paramref name="points"/> (isActive per point) followed by
    /// <paramref name="colors"/> (one RGB colour per point) as the SSBO
    /// contents. Must be called inside a render pass begun with this
    /// pipeline's Vulkan render pass.
    /// </summary>
    public unsafe void DrawColored(CommandBuffer cmd, Matrix4 mvp, Vector2 textureSize, float pointHalfSize, Vector4[] points, Vector4[] colors)
    {
        // Unlike points, colours only need to be non-null here; points also need at least one
        // entry.
        if (_pipeline.Handle == 0 || points == null || points.Length == 0 || colors == null) return;

        var pointCount = points.Length;
        // At most one colour per point is copied, and any extra colours are ignored.
        var colorCount = Math.Min(colors.Length, pointCount);
        // Scratch space covers both halves: 50 points and 50 colours take 100 entries, 1600 bytes
        // from this draw's start.
        var totalInstances = pointCount + colorCount;

        var requiredSize = (ulong)((_frameInstanceOffset + totalInstances) * 16);
        EnsureSsbo(requiredSize);

        var dstOffset = _frameInstanceOffset * 16L;
        fixed (Vector4* src = points)
        {
            System.Buffer.MemoryCopy(src, (void*)((nint)_ssboMapped + dstOffset), (long)_ssboSize - dstOffset, pointCount * 16);
        }

        fixed (Vector4* src = colors)
        {
            // Colours start right after this draw's points, so the colour of instance i sits
            // pointCount entries after its point.
            var colorOffset = dstOffset + pointCount * 16L;
            System.Buffer.MemoryCopy(src, (void*)((nint)_ssboMapped + colorOffset), (long)_ssboSize - colorOffset, colorCount * 16);
        }

        var vk = _ctx.Api;
        vk.CmdBindPipeline(cmd, PipelineBindPoint.Graphics, _pipeline);

        var ds = _ssboDescriptorSet;
        vk.CmdBindDescriptorSets(cmd, PipelineBindPoint.Graphics, _pipelineLayout, 0, 1, &ds, 0, null);

        var constants = stackalloc byte[128]; // Vulkan push constants are uninitialized — zero the reserved extension-slot bytes
        Unsafe.InitBlock(constants, 0, PushConstantSize);
        Unsafe.CopyBlock(constants, &mvp, 64);                 // mat4 (column-major)
        var floats = (float*)(constants + 64);
        floats[0] = textureSize.X;
        floats[1] = textureSize.Y;
        floats[2] = pointHalfSize;
        // usePerInstanceColor → 1; points[] always feeds the vertex shader,
        // and colorOffset = pointCount points the vertex shader at
        // data[gl_InstanceIndex + pointCount] for the colour half — same as
        // the GL implementation.
        var ints = (int*)(constants + 76);
        ints[0] = 1;
        var colorOffsetPtr = (int*)(constants + 112);
        // colorOffset is added to gl_InstanceIndex, not to the buffer start: with a frame offset
        // of 100 and 50 points, instance 120 reads its colour from data[170].
        colorOffsetPtr[0] = pointCount;

        vk.CmdPushConstants(cmd, _pipelineLayout, ShaderStageFlags.VertexBit | ShaderStageFlags.FragmentBit, 0, PushConstantSize, constants);
        // Only pointCount instances are drawn, because the colour half is data rather than
        // instances. color, activeColor, darkOverlap and borderPx stay zero, and the per-instance
        // branch does not read them.
        vk.CmdDraw(cmd, 6, (uint)pointCount, 0, (uint)_frameInstanceOffset);
        _ctx.TrackDrawCall(6 * pointCount, pointCount);

        // Reserves both halves, so the next draw begins after the colours.
        _frameInstanceOffset += totalInstances;
    }

    /// <summary>
    /// Draws quads whose positions come from a <b>static</b> points buffer
    /// (no per-frame upload into the scratch SSBO), with per-instance colours
    /// read from the external storage buffer <paramref name="colorsBuffer"/>
    /// starting at <paramref name="colorStartIndex"/>.
    /// </summary>
    public void DrawColoredExternal(CommandBuffer cmd, Matrix4 mvp, Vector2 textureSize, float pointHalfSize, Vector4[] points, Silk.NET.Vulkan.Buffer colorsBuffer, ulong colorsSize, int instanceCount, int colorStartIndex = 0)
    {
        // This path leaves the scratch buffer and frame offset untouched.
        if (_pipeline.Handle == 0 || points == null || instanceCount <= 0 || colorsBuffer.Handle == 0) return;
        // Never draws more instances than there are points.
        instanceCount = Math.Min(instanceCount, points.Length);
        // If TryGetStaticPoints fails, nothing is recorded; on success its buffer and size become
        // binding 0 of the static set.
        if (!TryGetStaticPoints(points, out var pointsBuffer, out var pointsSize)) return;
        var ds = GetOrUpdateStaticDescriptor(pointsBuffer, pointsSize, colorsBuffer, colorsSize);
        if (ds.Handle == 0) return;
        // extBase is the negated start index, so the shader's extColors[gl_InstanceIndex -
        // extBase] reads extColors[i + colorStartIndex]: with colorStartIndex 10, instance 0 reads
        // entry 10.
        RecordStaticDraw(cmd, ds, mvp, textureSize, pointHalfSize, instanceCount, usePerInstanceColor: true, default, default, false, extBase: -colorStartIndex);
    }

    public void DrawSolidStatic(CommandBuffer cmd, Matrix4 mvp, Vector2 textureSize, float pointHalfSize, Vector4 color, Vector4 activeColor, Vector4[] points, bool darkOverlap = false)
    {
        if (_pipeline.Handle == 0 || points == null || points.Length == 0) return;
        if (!TryGetStaticPoints(points, out var pointsBuffer, out var pointsSize)) return;
        // The points buffer also fills binding 1, so both bindings of the set hold a buffer; with
        // per-instance colour off, the shader never reads binding 1.
        var ds = GetOrUpdateStaticDescriptor(pointsBuffer, pointsSize, pointsBuffer, pointsSize);
        if (ds.Handle == 0) return;
        // Draws every point in the array, colouring each by the state in its w together with
        // color, activeColor and darkOverlap.
        RecordStaticDraw(cmd, ds, mvp, textureSize, pointHalfSize, points.Length, usePerInstanceColor: false, color, activeColor, darkOverlap);
    }

    /// <summary>
    /// Shared recording step for both static paths. It writes every push-constant field except
    /// borderPx, which stays zero, so static quads are always filled.
    /// </summary>
    private unsafe void RecordStaticDraw(CommandBuffer cmd, DescriptorSet ds, Matrix4 mvp, Vector2 textureSize, float pointHalfSize, int instanceCount, bool usePerInstanceColor, Vector4 color, Vector4 activeColor, bool darkOverlap, int extBase = 0)
    {
        var vk = _ctx.Api;
        vk.CmdBindPipeline(cmd, PipelineBindPoint.Graphics, _pipeline);
        vk.CmdBindDescriptorSets(cmd, PipelineBindPoint.Graphics, _pipelineLayout, 0, 1, &ds, 0, null);

        var constants = stackalloc byte[128];
        Unsafe.InitBlock(constants, 0, PushConstantSize);
        Unsafe.CopyBlock(constants, &mvp, 64);
        var floats = (float*)(constants + 64);
        floats[0] = textureSize.X;
        floats[1] = textureSize.Y;
        floats[2] = pointHalfSize;
        var ints = (int*)(constants + 76);
        ints[0] = usePerInstanceColor ? 1 : 0;
        Unsafe.CopyBlock(constants + 80, &color, 16);
        Unsafe.CopyBlock(constants + 96, &activeColor, 16);
        // colorOffset = -1 routes per-instance colours to the external
        // SSBO (binding 1), indexed via extBase; then the darkOverlap flag.
        var intsAfter = (int*)(constants + 112);
        intsAfter[0] = usePerInstanceColor ? -1 : 0;
        intsAfter[1] = darkOverlap ? 1 : 0;
        var extBasePtr = (int*)(constants + 120);
        extBasePtr[0] = extBase;

        vk.CmdPushConstants(cmd, _pipelineLayout, ShaderStageFlags.VertexBit | ShaderStageFlags.FragmentBit, 0, PushConstantSize, constants);
        // firstInstance is zero because the static buffer is indexed from its start, not from a
        // frame offset.
        vk.CmdDraw(cmd, 6, (uint)instanceCount, 0, 0);
        _ctx.TrackDrawCall(6 * instanceCount, instanceCount);
    }

    /// <summary>
    /// Static-points descriptor set (binding 0 = points buffer,
    /// binding 1 = color buffer), cached by buffer-identity keys. The set is
    /// only rewritten when a buffer handle or size changes; the previous set
    /// is handed to the context for deferred freeing, since it may still be
    /// referenced by command buffers in flight.
    /// </summary>
    private unsafe DescriptorSet GetOrUpdateStaticDescriptor(
        Silk.NET.Vulkan.Buffer pointsBuffer, ulong pointsSize,
        Silk.NET.Vulkan.Buffer colorsBuffer, ulong colorsSize)
    {
        // The cached set is reused only when both handles and both sizes match; any change,
        // including a new size on the same handle, builds a new set.
        if (_staticDescriptorSet.Handle != 0 &&
            _staticKeyPoints == pointsBuffer.Handle &&
            _staticKeyPointsSize == pointsSize &&
            _staticKeyColors == colorsBuffer.Handle &&
            _staticKeyColorsSize == colorsSize)
            return _staticDescriptorSet;

        if (_staticDescriptorSet.Handle != 0)
        {
            // Defer the free until the frames that may still use the set are done.
            _ctx.DeferFreeDescriptorSet(_descriptorPool, _staticDescriptorSet);
            // Cleared before allocating, so if allocation fails no outdated set stays cached and
            // the next call tries again.
            _staticDescriptorSet = default;
        }

        fixed (DescriptorSetLayout* layout = &_descriptorSetLayout)
        {
            var dsAllocInfo = new DescriptorSetAllocateInfo
            {
                SType = StructureType.DescriptorSetAllocateInfo,
                DescriptorPool = _descriptorPool,
                DescriptorSetCount = 1,
                PSetLayouts = layout,
            };
            var r = _ctx.Api.AllocateDescriptorSets(_ctx.Device, &dsAllocInfo, out var newDs);
            if (r != Result.Success)
            {
                Logger.Warn("VkFixtureQuadPipeline.GetOrUpdateStaticDescriptor: AllocateDescriptorSets failed: {Result}", r);
                // A default handle tells both static draw paths to skip the draw.
                return default;
            }

            _staticDescriptorSet = newDs;
        }

        // Each range covers its buffer from offset 0 up to the size passed in.
        var pointsInfo = new DescriptorBufferInfo
        {
            Buffer = pointsBuffer,
            Offset = 0,
            Range = pointsSize,
        };
        var colorsInfo = new DescriptorBufferInfo
        {
            Buffer = colorsBuffer,
            Offset = 0,
            Range = colorsSize,
        };
        var writes = stackalloc WriteDescriptorSet[2];
        writes[0] = new WriteDescriptorSet
        {
            SType = StructureType.WriteDescriptorSet,
            DstSet = _staticDescriptorSet,
            DstBinding = 0,
            DescriptorType = DescriptorType.StorageBuffer,
            DescriptorCount = 1,
            PBufferInfo = &pointsInfo,
        };
        writes[1] = new WriteDescriptorSet
        {
            SType = StructureType.WriteDescriptorSet,
            DstSet = _staticDescriptorSet,
            DstBinding = 1,
            DescriptorType = DescriptorType.StorageBuffer,
            DescriptorCount = 1,
            PBufferInfo = &colorsInfo,
        };
        _ctx.Api.UpdateDescriptorSets(_ctx.Device, 2, writes, 0, null);

        // Keys are stored only after both writes, so they always describe the buffers the cached
        // set references.
        _staticKeyPoints = pointsBuffer.Handle;
        _staticKeyPointsSize = pointsSize;
        _staticKeyColors = colorsBuffer.Handle;
        _staticKeyColorsSize = colorsSize;
        return _staticDescriptorSet;
    }

    /// <summary>
    /// Makes the scratch buffer hold at least requiredSize bytes; a buffer that is already large
    /// enough is kept, contents included.
    /// </summary>
    private unsafe void EnsureSsbo(ulong requiredSize)
    {
        // A zero request is raised to one vec4 entry.
        if (requiredSize == 0) requiredSize = 16;
        if (_ssbo.Handle != 0 && _ssboSize >= requiredSize) return;

        var growing = _ssbo.Handle != 0;

        if (growing)
        {
            // The old buffer is unmapped now but destroyed later, since draws recorded earlier may
            // still read it.
            _ctx.Api.UnmapMemory(_ctx.Device, _ssboMemory);
            _ctx.DeferDestroyBuffer(_ssbo, _ssboMemory);
            _ssbo = default;
            _ssboMemory = default;
            _ssboMapped = null;
        }

        // Also drop the SSBO descriptor set — its buffer handle is about to be destroyed,
        // so the cached set would bind a freed buffer.
        if (growing && _ssboDescriptorSet.Handle != 0)
        {
            // Defer the free until the frames that may still use the set are done.
            _ctx.DeferFreeDescriptorSet(_descriptorPool, _ssboDescriptorSet);
            _ssboDescriptorSet = default;
        }

        ulong newSize;
        if (!growing)
        {
            // The first allocation is at least 1 MiB, or the full request if that is larger.
            newSize = Math.Max(InitialSsboBytes, requiredSize);
        }
        else
        {
            // Growth takes the larger of double the old size and 1.5 times the request. With an
            // old size of 1,048,576 and a request of 1,200,000, the choice is 1,800,000 against
            // 2,097,152, so the buffer becomes 2 MiB.
            var minGrow = requiredSize + requiredSize / 2;
            newSize = Math.Max(_ssboSize * 2, minGrow);
        }

        (_ssbo, _ssboMemory) = _ctx.CreateBuffer(newSize,
            BufferUsageFlags.StorageBufferBit,
            MemoryPropertyFlags.HostVisibleBit | MemoryPropertyFlags.HostCoherentBit);
        _ssboSize = newSize;

        void* mapped;
        // The whole buffer is mapped once and stays mapped until it is replaced or destroyed.
        _ctx.Api.MapMemory(_ctx.Device, _ssboMemory, 0, newSize, 0, &mapped);
        _ssboMapped = mapped;

        fixed (DescriptorSetLayout* layout = &_descriptorSetLayout)
        {
            var allocInfo = new DescriptorSetAllocateInfo
            {
                SType = StructureType.DescriptorSetAllocateInfo,
                DescriptorPool = _descriptorPool,
                DescriptorSetCount = 1,
                PSetLayouts = layout
            };

            var r = _ctx.Api.AllocateDescriptorSets(_ctx.Device, &allocInfo, out var ds);
            if (r != Result.Success)
            {
                Logger.Warn("VkFixtureQuadPipeline.EnsureSsbo: AllocateDescriptorSets failed: {Result} (pool may be exhausted after many grows)", r);
                return;
            }
            _ssboDescriptorSet = ds;
        }

        var bufferInfo = new DescriptorBufferInfo
        {
            Buffer = _ssbo,
            Offset = 0,
            Range = newSize
        };
        var descriptorWrites = stackalloc WriteDescriptorSet[2];
        descriptorWrites[0] = new WriteDescriptorSet
        {
            SType = StructureType.WriteDescriptorSet,
            DstSet = _ssboDescriptorSet,
            DstBinding = 0,
            DstArrayElement = 0,
            DescriptorType = DescriptorType.StorageBuffer,
            DescriptorCount = 1,
            PBufferInfo = &bufferInfo
        };

        // Binding 1 receives the same scratch buffer. Draw and DrawColored never select the
        // external colour branch, but the layout's second binding still gets a buffer.
        descriptorWrites[1] = descriptorWrites[0];
        descriptorWrites[1].DstBinding = 1;

        _ctx.Api.UpdateDescriptorSets(_ctx.Device, 2, descriptorWrites, 0, null);
    }

    /// <summary>
    /// Releases everything Create and the draw paths built; each handle is checked and reset, so a
    /// repeated call, or Create's first call, finds nothing left to release.
    /// </summary>
    public unsafe void Destroy()
    {
        if (_ssbo.Handle != 0)
        {
            _ctx.Api.UnmapMemory(_ctx.Device, _ssboMemory);
            // Deferred, as in EnsureSsbo, because recorded command buffers may still reference the
            // buffer.
            _ctx.DeferDestroyBuffer(_ssbo, _ssboMemory);
            _ssbo = default;
            _ssboMemory = default;
            _ssboMapped = null;
            _ssboSize = 0;
        }

        // SSBO set belongs to the pool that's about to be destroyed; drop the
        // handle so the pool absorbs descriptor freeing.
        _ssboDescriptorSet = default;
        // Zeroed keys plus a default set force the next static draw to allocate a fresh set.
        _staticDescriptorSet = default;
        _staticKeyPoints = _staticKeyPointsSize = _staticKeyColors = _staticKeyColorsSize = 0;
        DestroyStaticPoints();

        if (_descriptorPool.Handle != 0)
        {
            // The pool is destroyed at once rather than deferred; destroying a pool frees every
            // set allocated from it.
            _ctx.DestroyDescriptorPoolNow(_descriptorPool);
            _descriptorPool = default;
        }
        if (_descriptorSetLayout.Handle != 0)
        {
            _ctx.Api.DestroyDescriptorSetLayout(_ctx.Device, _descriptorSetLayout, null);
            _descriptorSetLayout = default;
        }
        if (_pipeline.Handle != 0)
        {
            _ctx.Api.DestroyPipeline(_ctx.Device, _pipeline, null);
            _pipeline = default;
        }
        if (_pipelineLayout.Handle != 0)
        {
            _ctx.Api.DestroyPipelineLayout(_ctx.Device, _pipelineLayout, null);
            _pipelineLayout = default;
        }
        if (_vertModule.Handle != 0)
        {
            _ctx.Api.DestroyShaderModule(_ctx.Device, _vertModule, null);
            _vertModule = default;
        }
        if (_fragModule.Handle != 0)
        {
            _ctx.Api.DestroyShaderModule(_ctx.Device, _fragModule, null);
            _fragModule = default;
        }
    }

    public void Dispose()
    {
        // Dispose runs Destroy only once, though Destroy itself can still be called directly.
        if (_disposed) return;
        _disposed = true;
        Destroy();
    }

    /// <summary>
    /// Shared NLog logger for shader compile failures and descriptor allocation warnings.
    /// </summary>
    private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

    /// <summary>
    /// Groups a buffer with its device memory and host mapping for the two static slots declared
    /// above.
    /// </summary>
    private struct StaticPointsSlot
    {
        public Silk.NET.Vulkan.Buffer Buf;
        public DeviceMemory Mem;
        public ulong Cap;
        public unsafe void* Mapped;
    }
}
