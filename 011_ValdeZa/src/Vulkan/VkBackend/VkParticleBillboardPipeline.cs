using System.Collections.Concurrent;
using System.Runtime.InteropServices;
using TorveRia.Common.Enums.Graphics;
using NLog;
using OpenTK.Mathematics;
using Silk.NET.Core;
using Silk.NET.Vulkan;

namespace ValdeZa.Vulkan.VkBackend;

/// <summary>
/// Instanced *shaped* particle billboard pipeline.
///
/// A particle's world position lives in a persistent storage buffer, so the CPU submits a
/// tiny per-particle record (position + size) per particle instead of 6 fully-projected
/// vertices. Every instance reuses one static 6-vertex quad; the vertex shader projects the
/// particle centre and offsets the corners in CLIP space, so the '+' cross is a constant
/// on-screen pixel size (no perspective shrink, no FOV/aspect/window-height maths).
/// </summary>
internal sealed partial class VkParticleBillboardPipeline : IDisposable
{
    private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

    // Unit-quad vertex (Location 0 = corner). Stride matches Vertex2.
    private struct QuadVertex { public Vector2 Corner; }
    /// <summary>
    /// This must equal sizeof(QuadVertex), which is one Vector2 of two 4-byte floats, and match the
    /// R32G32Sfloat attribute.
    /// </summary>
    private const int VertexStride = 8; // 2 floats

    /// <summary>
    /// This must match the std430 Particle struct in the vertex shader (one vec4 = 16 bytes).
    /// Callers pack their data with this stride.
    /// </summary>
    public const int InstanceStride = 16; // vec4: xyz world pos, w size multiplier

    // Push-constant block layout:
    //   mat4 viewProj (64) + vec4 sizeParams (16) + vec4 _pad0 (16) + vec4 _pad1 (16) + vec4 color (16) = 128.
    private const uint PushConstantSize = 128;

    // GLSL 450. One static quad per particle (6 verts via gl_VertexIndex); the persistent
    // instance buffer (binding 0) holds particles×{vec3 pos, float size}. The world position
    // is projected to get the clip-space centre, THEN the corners are offset in clip space
    // — so the marker is a constant on-screen pixel size, independent of distance, FOV,
    // aspect ratio and window height. Y/Z clip remapping matches the other projected pipelines.
    private const string VertexShaderSource = """
                                              #version 450

                                              layout(push_constant) uniform PushConstants
                                              {
                                                  mat4 viewProj;
                                                  vec4 sizeParams;  // x = ndc half-size X, y = ndc half-size Y, z = arm thickness, w = instanceOffset (uintBitsToFloat)
                                                  vec4 _pad0;
                                                  vec4 _pad1;
                                                  vec4 color;
                                              } pc;

                                              struct Particle { vec4 posSize; }; // xyz = world pos, w = size multiplier

                                              layout(std430, set = 0, binding = 0) readonly buffer InstanceData
                                              {
                                                  Particle particles[];
                                              };

                                              layout(location = 0) in vec2 aCorner;   // [-1,1]^2

                                              layout(location = 0) out vec2 vCorner;

                                              void main()
                                              {
                                                  uint instanceOffset = floatBitsToUint(pc.sizeParams.w);
                                                  vec4 ps = particles[gl_InstanceIndex + instanceOffset].posSize;
                                                  vec3 center = ps.xyz;
                                                  float sizeMul = (ps.w > 0.0) ? ps.w : 1.0;

                                                  // Project the particle centre, then offset its corners in CLIP space. A clip-space
                                                  // offset of (d * w) becomes an NDC offset of d after the perspective divide, so the
                                                  // marker is a constant on-screen pixel size — independent of distance, FOV and
                                                  // window height (the per-axis ndc half-sizes already encode pixels / viewport).
                                                  vec4 clip = pc.viewProj * vec4(center, 1.0);
                                                  // OpenGL clip space -> Vulkan: Y flip, Z remap [-w,w] -> [0,w].
                                                  clip.y = -clip.y;
                                                  clip.z = (clip.z + clip.w) * 0.5;

                                                  clip.xy += aCorner * pc.sizeParams.xy * sizeMul * clip.w;
                                                  gl_Position = clip;

                                                  vCorner = aCorner;
                                              }

                                              """;

    // Fragment shader: emits a plus-shape mask (vertical bar OR horizontal bar) onto a
    // SOLID particle colour, discarding fragments outside the cross.
    // GLSL 450: pc.color is the configured colour shared by every particle.
    private const string FragmentShaderSource = """
                                                #version 450

                                                layout(push_constant) uniform PushConstants
                                                {
                                                    mat4 viewProj;
                                                    vec4 sizeParams;  // z = arm thickness
                                                    vec4 _pad0;
                                                    vec4 _pad1;
                                                    vec4 color;
                                                } pc;

                                                layout(location = 0) in vec2 vCorner;

                                                layout(location = 0) out vec4 FragColor;

                                                void main()
                                                {
                                                    float armThin = pc.sizeParams.z;
                                                    // Keep only the '+' cross: a vertical bar OR a horizontal bar.
                                                    if (abs(vCorner.x) > armThin && abs(vCorner.y) > armThin)
                                                        discard;
                                                    FragColor = vec4(pc.color.rgb, pc.color.a);
                                                }

                                                """;

    private readonly VkContext _ctx;
    private PipelineLayout _pipelineLayout;
    private Pipeline _pipeline;
    private ShaderModule _vertModule;
    private ShaderModule _fragModule;

    private DescriptorSetLayout _descriptorSetLayout;
    private DescriptorPool _descriptorPool;
    // Descriptor sets are cached per INSTANCE BUFFER handle.
    // NOTE: the cache is cleared on Destroy AND on reallocation; sets of a replaced
    // buffer are freed deferred and never reused.
    private readonly ConcurrentDictionary<ulong, DescriptorSet> _descriptorCache = new();

    /// <summary>
    /// Once shader compilation fails, every later Create returns at once instead of recompiling and
    /// logging again.
    /// </summary>
    private bool _disposed;
    private bool _shaderCompileFailed;

    // Shared unit quad (6 verts / 6 indices), uploaded once per device.
    private Silk.NET.Vulkan.Buffer _vertexBuffer;
    private DeviceMemory _vertexMemory;
    private Silk.NET.Vulkan.Buffer _indexBuffer;
    private DeviceMemory _indexMemory;
    private int _indexCount;
    private bool _quadUploaded;

    // Persistent instance buffer (HOST_VISIBLE, mapped). Sub-allocated across frames.
    private Silk.NET.Vulkan.Buffer _instanceBuffer;
    private DeviceMemory _instanceMemory;
    private ulong _instanceCapacity;
    private IntPtr _instanceMapped;
    // Byte offset (not instance index) of the next free slot in the persistent instance
    // buffer for THIS frame. Reset to 0 by BeginFrame() so multiple batches in one frame
    // (e.g. two particle types) each get their own non-overlapping region.
    // No GPU synchronization is added.
    private ulong _instanceFrameOffset;

    public bool IsValid => _pipeline.Handle != 0;

    /// <summary>
    /// Reset the per-frame persistent-buffer cursor. Call once per frame before any
    /// <see cref="Draw"/> calls so consecutive particle batches in the same pipeline
    /// don't overwrite each other's instance data.
    /// </summary>
    public void BeginFrame() => _instanceFrameOffset = 0;

    public VkParticleBillboardPipeline(VkContext ctx)
    {
        _ctx = ctx ?? throw new ArgumentNullException(nameof(ctx));
    }

    public unsafe void Create(RenderPass renderPass)
    {
        // Create rebuilds the pipeline from scratch, but after a shader compile failure it never
        // retries.
        if (_shaderCompileFailed)
            return;

        // Everything, including the quad and instance buffers, is torn down first, so calling
        // Create again, for example with a new render pass, does not leak the previous objects.
        Destroy();

        var compiler = _ctx.ShaderCompiler;
        var vertResult = compiler.Compile(
            VertexShaderSource, ShaderStageType.VertexShader,
            Array.Empty<string>(), "vulkan1.3", "particle_billboard_vert");
        if (!vertResult.Success)
        {
            _shaderCompileFailed = true;
            Logger.Error("VkParticleBillboardPipeline: vertex shader compile failed: {Error}", vertResult.Error);
            return;
        }

        var fragResult = compiler.Compile(
            FragmentShaderSource, ShaderStageType.FragmentShader,
            Array.Empty<string>(), "vulkan1.3", "particle_billboard_frag");
        if (!fragResult.Success)
        {
            _shaderCompileFailed = true;
            Logger.Error("VkParticleBillboardPipeline: fragment shader compile failed: {Error}", fragResult.Error);
            return;
        }

        _vertModule = _ctx.ShaderModuleFactory.CreateShaderModule(vertResult.Spirv);
        _fragModule = _ctx.ShaderModuleFactory.CreateShaderModule(fragResult.Spirv);

        // A single ANSI "main" string is shared by both stages. It is freed in the finally block,
        // which is only valid because the pipeline has already been created by then.
        var entryPtr = Marshal.StringToHGlobalAnsi("main");
        try
        {
            var stages = stackalloc Silk.NET.Vulkan.PipelineShaderStageCreateInfo[2];
            stages[0] = new Silk.NET.Vulkan.PipelineShaderStageCreateInfo
            {
                SType = Silk.NET.Vulkan.StructureType.PipelineShaderStageCreateInfo,
                Stage = Silk.NET.Vulkan.ShaderStageFlags.VertexBit,
                Module = _vertModule,
                PName = (byte*)entryPtr
            };
            stages[1] = new Silk.NET.Vulkan.PipelineShaderStageCreateInfo
            {
                SType = Silk.NET.Vulkan.StructureType.PipelineShaderStageCreateInfo,
                Stage = Silk.NET.Vulkan.ShaderStageFlags.FragmentBit,
                Module = _fragModule,
                PName = (byte*)entryPtr
            };

            // Binding 0 = the shared unit-quad vertex buffer (Location 0 = corner).
            var binding = new Silk.NET.Vulkan.VertexInputBindingDescription
            {
                Binding = 0,
                Stride = VertexStride,
                InputRate = Silk.NET.Vulkan.VertexInputRate.Vertex
            };
            var attr = new Silk.NET.Vulkan.VertexInputAttributeDescription
            {
                Binding = 0, Location = 0,
                Format = Silk.NET.Vulkan.Format.R32G32Sfloat, Offset = 0
            };
            var vertexInputState = new Silk.NET.Vulkan.PipelineVertexInputStateCreateInfo
            {
                SType = Silk.NET.Vulkan.StructureType.PipelineVertexInputStateCreateInfo,
                VertexBindingDescriptionCount = 1, PVertexBindingDescriptions = &binding,
                VertexAttributeDescriptionCount = 1, PVertexAttributeDescriptions = &attr
            };

            var inputAssembly = new Silk.NET.Vulkan.PipelineInputAssemblyStateCreateInfo
            {
                SType = Silk.NET.Vulkan.StructureType.PipelineInputAssemblyStateCreateInfo,
                Topology = Silk.NET.Vulkan.PrimitiveTopology.TriangleList
            };

            // Viewport/scissor: dynamic.
            var viewport = new Silk.NET.Vulkan.Viewport { Width = 1, Height = 1, MaxDepth = 1.0f };
            var scissor = new Silk.NET.Vulkan.Rect2D { Extent = new Silk.NET.Vulkan.Extent2D(1, 1) };
            var viewportState = new Silk.NET.Vulkan.PipelineViewportStateCreateInfo
            {
                SType = Silk.NET.Vulkan.StructureType.PipelineViewportStateCreateInfo,
                ViewportCount = 1, PViewports = &viewport,
                ScissorCount = 1, PScissors = &scissor
            };

            var rasterState = new Silk.NET.Vulkan.PipelineRasterizationStateCreateInfo
            {
                SType = Silk.NET.Vulkan.StructureType.PipelineRasterizationStateCreateInfo,
                PolygonMode = Silk.NET.Vulkan.PolygonMode.Fill,
                LineWidth = 1.0f,
                CullMode = Silk.NET.Vulkan.CullModeFlags.None,
                FrontFace = Silk.NET.Vulkan.FrontFace.CounterClockwise
            };

            // MSAA: must match the render pass attachment (see RenderPassSamples).
            var multisampleState = new Silk.NET.Vulkan.PipelineMultisampleStateCreateInfo
            {
                SType = Silk.NET.Vulkan.StructureType.PipelineMultisampleStateCreateInfo,
                RasterizationSamples = _ctx.RenderPassSamples(renderPass)
            };

            // Alpha blend so the configured particle alpha composites over the scene.
            var blendAttachment = new Silk.NET.Vulkan.PipelineColorBlendAttachmentState
            {
                ColorWriteMask = Silk.NET.Vulkan.ColorComponentFlags.RBit | Silk.NET.Vulkan.ColorComponentFlags.GBit |
                                 Silk.NET.Vulkan.ColorComponentFlags.BBit | Silk.NET.Vulkan.ColorComponentFlags.ABit,
                BlendEnable = true,
                SrcColorBlendFactor = Silk.NET.Vulkan.BlendFactor.SrcAlpha,
                DstColorBlendFactor = Silk.NET.Vulkan.BlendFactor.OneMinusSrcAlpha,
                ColorBlendOp = Silk.NET.Vulkan.BlendOp.Add,
                SrcAlphaBlendFactor = Silk.NET.Vulkan.BlendFactor.Zero,
                DstAlphaBlendFactor = Silk.NET.Vulkan.BlendFactor.OneMinusSrcAlpha,
                AlphaBlendOp = Silk.NET.Vulkan.BlendOp.Add
            };

            var colorBlendState = new Silk.NET.Vulkan.PipelineColorBlendStateCreateInfo
            {
                SType = Silk.NET.Vulkan.StructureType.PipelineColorBlendStateCreateInfo,
                AttachmentCount = 1, PAttachments = &blendAttachment
            };

            // Depth is neither tested nor written. Markers draw over all geometry in submission
            // order and never occlude anything.
            var depthStencilState = new Silk.NET.Vulkan.PipelineDepthStencilStateCreateInfo
            {
                SType = Silk.NET.Vulkan.StructureType.PipelineDepthStencilStateCreateInfo,
                DepthTestEnable = false,
                DepthWriteEnable = false,
                DepthCompareOp = Silk.NET.Vulkan.CompareOp.Always
            };

            var dynamicStates = stackalloc Silk.NET.Vulkan.DynamicState[2];
            dynamicStates[0] = Silk.NET.Vulkan.DynamicState.Viewport;
            dynamicStates[1] = Silk.NET.Vulkan.DynamicState.Scissor;
            var dynamicState = new Silk.NET.Vulkan.PipelineDynamicStateCreateInfo
            {
                SType = Silk.NET.Vulkan.StructureType.PipelineDynamicStateCreateInfo,
                DynamicStateCount = 2, PDynamicStates = dynamicStates
            };

            // Descriptor set layout: set 0, binding 0 = storage buffer (instance positions).
            var binding0 = new Silk.NET.Vulkan.DescriptorSetLayoutBinding
            {
                Binding = 0,
                DescriptorType = Silk.NET.Vulkan.DescriptorType.StorageBuffer,
                DescriptorCount = 1,
                StageFlags = Silk.NET.Vulkan.ShaderStageFlags.VertexBit
            };

            var layoutCreateInfo = new Silk.NET.Vulkan.DescriptorSetLayoutCreateInfo
            {
                SType = Silk.NET.Vulkan.StructureType.DescriptorSetLayoutCreateInfo,
                BindingCount = 1,
                PBindings = &binding0
            };
            unsafe
            {
                _ctx.Api.CreateDescriptorSetLayout(_ctx.Device, &layoutCreateInfo, null, out _descriptorSetLayout);
            }

            // Descriptor pool, recreated on every Create so sets never outlive their layout.
            var poolSize = new Silk.NET.Vulkan.DescriptorPoolSize
            {
                Type = Silk.NET.Vulkan.DescriptorType.StorageBuffer,
                DescriptorCount = 32
            };
            // The pool holds at most 32 sets. With FreeDescriptorSetBit, sets freed on
            // reallocation return their slots to the pool.
            const uint maxSets = 32;
            var poolCreateInfo = new Silk.NET.Vulkan.DescriptorPoolCreateInfo
            {
                SType = Silk.NET.Vulkan.StructureType.DescriptorPoolCreateInfo,
                Flags = Silk.NET.Vulkan.DescriptorPoolCreateFlags.FreeDescriptorSetBit,
                MaxSets = maxSets,
                PoolSizeCount = 1,
                PPoolSizes = &poolSize
            };
            unsafe
            {
                _ctx.Api.CreateDescriptorPool(_ctx.Device, &poolCreateInfo, null, out _descriptorPool);
            }

            // One 128-byte range is shared by both stages, because both shaders declare the same
            // PushConstants block.
            var pushRange = new Silk.NET.Vulkan.PushConstantRange
            {
                StageFlags = Silk.NET.Vulkan.ShaderStageFlags.VertexBit | Silk.NET.Vulkan.ShaderStageFlags.FragmentBit,
                Offset = 0,
                Size = PushConstantSize
            };

            var layout = _descriptorSetLayout;
            var layoutInfo = new Silk.NET.Vulkan.PipelineLayoutCreateInfo
            {
                SType = Silk.NET.Vulkan.StructureType.PipelineLayoutCreateInfo,
                SetLayoutCount = 1,
                PSetLayouts = &layout,
                PushConstantRangeCount = 1,
                PPushConstantRanges = &pushRange
            };
            unsafe
            {
                var pipeLayoutResult = _ctx.Api.CreatePipelineLayout(_ctx.Device, &layoutInfo, null, out _pipelineLayout);
                if (pipeLayoutResult != Silk.NET.Vulkan.Result.Success)
                    throw new InvalidOperationException(
                        $"Failed to create particle billboard pipeline layout: {pipeLayoutResult}");
            }

            var pipelineCreateInfo = new Silk.NET.Vulkan.GraphicsPipelineCreateInfo
            {
                SType = Silk.NET.Vulkan.StructureType.GraphicsPipelineCreateInfo,
                StageCount = 2,
                PStages = stages,
                PVertexInputState = &vertexInputState,
                PInputAssemblyState = &inputAssembly,
                PViewportState = &viewportState,
                PRasterizationState = &rasterState,
                PMultisampleState = &multisampleState,
                PColorBlendState = &colorBlendState,
                PDepthStencilState = &depthStencilState,
                PDynamicState = &dynamicState,
                Layout = _pipelineLayout,
                RenderPass = renderPass
            };

            unsafe
            {
                var result = _ctx.Api.CreateGraphicsPipelines(_ctx.Device, _ctx.PipelineCache, 1, &pipelineCreateInfo, null, out _pipeline);
                if (result != Silk.NET.Vulkan.Result.Success)
                    throw new InvalidOperationException($"Failed to create particle billboard pipeline: {result}");
            }

            Logger.Info("VkParticleBillboardPipeline: created successfully");
        }
        finally
        {
            Marshal.FreeHGlobal(entryPtr);
        }
    }

    /// <summary>
    /// Grows the persistent mapped storage buffer when a frame's cumulative instance bytes exceed
    /// capacity. Existing capacity is kept when it is already large enough.
    /// </summary>
    private unsafe void EnsureInstanceCapacity(ulong requiredBytes)
    {
        if (requiredBytes <= _instanceCapacity)
            return;

        // Cached descriptor sets captured the OLD buffer handle and must not be reused.
        // Clear the cache whenever the buffer is reallocated.
        if (_instanceBuffer.Handle != 0)
        {
            // The old buffer may still be read by commands in flight. It is unmapped now, but
            // destroying it is deferred, as is freeing its descriptor sets.
            _ctx.Api.UnmapMemory(_ctx.Device, _instanceMemory);
            _ctx.DeferDestroyBuffer(_instanceBuffer, _instanceMemory);
            _instanceBuffer = default;
            _instanceMemory = default;
            _instanceMapped = IntPtr.Zero;
            // The cached sets reference the replaced buffer; free them deferred and clear
            // the cache so a new set is bound.
            foreach (var ds in _descriptorCache.Values)
                _ctx.DeferFreeDescriptorSet(_descriptorPool, ds);
            _descriptorCache.Clear();
        }

        // Growth is 1.5× to amortise reallocations. For example, 1000 required bytes gives 1500.
        // Data written earlier this frame is not copied into the new buffer.
        var newCapacity = Math.Max(requiredBytes, (ulong)(requiredBytes * 1.5));
        var (buffer, memory) = _ctx.CreateBuffer(
            newCapacity,
            BufferUsageFlags.StorageBufferBit,
            MemoryPropertyFlags.HostVisibleBit | MemoryPropertyFlags.HostCoherentBit);
        _instanceBuffer = buffer;
        _instanceMemory = memory;
        void* mapped;
        // Memory is host-coherent, so writes through this mapping need no explicit flush before
        // submission.
        _ctx.Api.MapMemory(_ctx.Device, _instanceMemory, 0, newCapacity, 0, &mapped);
        _instanceMapped = (IntPtr)mapped;
        _instanceCapacity = newCapacity;
    }

    /// <summary>
    /// Draws one batch of particle billboards.
    /// </summary>
    /// <param name="instances">Pointer to particles × InstanceStride bytes of {vec3 pos, float size}.</param>
    /// <param name="instanceCount">Number of particles (each becomes one instance of the draw).</param>
    /// <param name="viewProj">Projection * View matrix (world → clip).</param>
    /// <param name="ndcHalfX"/><param name="ndcHalfY">Half-sizes of the billboard in NDC (encodes pixels / viewport).</param>
    /// <param name="armThin">Arm thickness in UV units (half-width of each cross bar).</param>
    /// <param name="color">Configured particle colour; alpha drives blending.</param>
    public unsafe void Draw(CommandBuffer cmd, IntPtr instances, int instanceCount,
        Matrix4 viewProj, float ndcHalfX, float ndcHalfY, float armThin, Vector4 color)
    {
        // Nothing happens if the pipeline was never built (for example, after a compile failure)
        // or if there are no instances.
        if (_pipeline.Handle == 0 || instanceCount <= 0)
            return;

        EnsureQuadUploaded();

        // Computed in int before widening, so instanceCount × 16 overflows once instanceCount
        // exceeds int.MaxValue / 16.
        var instanceBytes = (ulong)(instanceCount * InstanceStride);
        // Sub-allocate from the persistent buffer. BeginFrame() resets the cursor so each
        // frame starts at offset 0 — multiple batches within a frame get disjoint regions.
        // No GPU synchronization is added.
        var required = _instanceFrameOffset + instanceBytes;
        EnsureInstanceCapacity(required);
        // Data is written at the current frame cursor, so batches in the same frame occupy
        // disjoint byte ranges.
        System.Buffer.MemoryCopy((void*)instances, (void*)(_instanceMapped + (nint)_instanceFrameOffset),
            _instanceCapacity - _instanceFrameOffset, instanceBytes);

        // GPU instance-array offset = byte offset / InstanceStride (gl_InstanceIndex base).
        uint gpuInstanceOffset = (uint)(_instanceFrameOffset / InstanceStride);
        _instanceFrameOffset += instanceBytes;

        // The set is looked up after EnsureInstanceCapacity, so it always refers to the current
        // buffer.
        var ds = GetOrCreateDescriptorSet(_instanceBuffer);

        var api = _ctx.Api;
        api.CmdBindPipeline(cmd, Silk.NET.Vulkan.PipelineBindPoint.Graphics, _pipeline);
        api.CmdBindDescriptorSets(cmd, Silk.NET.Vulkan.PipelineBindPoint.Graphics, _pipelineLayout,
            0, 1, &ds, 0, null);

        var pc = stackalloc float[32]; // 128 bytes = 32 floats
        // The matrix is written row by row (M11..M14 first). The GLSL mat4 reads each group of 4
        // as a column, so viewProj * vec4 applies OpenTK's row-vector convention correctly.
        pc[0] = viewProj.M11; pc[1] = viewProj.M12; pc[2] = viewProj.M13; pc[3] = viewProj.M14;
        pc[4] = viewProj.M21; pc[5] = viewProj.M22; pc[6] = viewProj.M23; pc[7] = viewProj.M24;
        pc[8] = viewProj.M31; pc[9] = viewProj.M32; pc[10] = viewProj.M33; pc[11] = viewProj.M34;
        pc[12] = viewProj.M41; pc[13] = viewProj.M42; pc[14] = viewProj.M43; pc[15] = viewProj.M44;
        pc[16] = ndcHalfX; pc[17] = ndcHalfY; pc[18] = armThin;
        // The offset is passed as raw bits in a float. The shader recovers it with
        // floatBitsToUint, so no numeric conversion may happen here.
        pc[19] = BitConverter.Int32BitsToSingle((int)gpuInstanceOffset); // sizeParams.w = GPU instance-array offset
        // These values fill _pad0 and _pad1, which keep color at byte offset 112 as both shaders
        // expect.
        pc[20] = 0; pc[21] = 0; pc[22] = 0; pc[23] = 0;
        pc[24] = 0; pc[25] = 0; pc[26] = 0; pc[27] = 0;
        pc[28] = color.X; pc[29] = color.Y; pc[30] = color.Z; pc[31] = color.W;
        api.CmdPushConstants(cmd, _pipelineLayout,
            Silk.NET.Vulkan.ShaderStageFlags.VertexBit | Silk.NET.Vulkan.ShaderStageFlags.FragmentBit,
            0, PushConstantSize, pc);

        var vb = _vertexBuffer;
        ulong vbOffset = 0;
        api.CmdBindVertexBuffers(cmd, 0, 1, &vb, &vbOffset);
        api.CmdBindIndexBuffer(cmd, _indexBuffer, 0, Silk.NET.Vulkan.IndexType.Uint32);
        // No per-draw re-bind of the instance buffer: the SSBO is the descriptor binding.
        api.CmdDrawIndexed(cmd, (uint)_indexCount, (uint)instanceCount, 0, 0, 0);

        _ctx.TrackDrawCall(_indexCount, instanceCount);
    }

    /// <summary>Returns the cached descriptor set for this instance buffer, allocating and
    /// writing it once on first use. Sets are freed when the instance buffer is reallocated
    /// or the pipeline is destroyed.</summary>
    private unsafe DescriptorSet GetOrCreateDescriptorSet(Silk.NET.Vulkan.Buffer instanceBuffer)
    {
        var key = instanceBuffer.Handle;
        if (_descriptorCache.TryGetValue(key, out var ds))
            return ds;

        var layout = _descriptorSetLayout;
        var allocInfo = new DescriptorSetAllocateInfo
        {
            SType = StructureType.DescriptorSetAllocateInfo,
            DescriptorPool = _descriptorPool,
            DescriptorSetCount = 1,
            PSetLayouts = &layout
        };
        _ctx.Api.AllocateDescriptorSets(_ctx.Device, &allocInfo, out ds);

        var bufferInfo = new DescriptorBufferInfo
        {
            Buffer = instanceBuffer, Offset = 0, Range = ulong.MaxValue
        };
        var write = new WriteDescriptorSet
        {
            SType = StructureType.WriteDescriptorSet,
            DstSet = ds,
            DstBinding = 0,
            DescriptorType = DescriptorType.StorageBuffer,
            DescriptorCount = 1,
            PBufferInfo = &bufferInfo
        };
        _ctx.Api.UpdateDescriptorSets(_ctx.Device, 1, &write, 0, null);

        _descriptorCache[key] = ds;
        return ds;
    }

    /// <summary>
    /// Destroy is idempotent. Each handle is checked and reset, so repeated calls and calls before
    /// Create are harmless.
    /// </summary>
    public unsafe void Destroy()
    {
        var api = _ctx.Api;
        var device = _ctx.Device;

        if (_pipeline.Handle != 0) { api.DestroyPipeline(device, _pipeline, null); _pipeline = default; }
        if (_pipelineLayout.Handle != 0) { api.DestroyPipelineLayout(device, _pipelineLayout, null); _pipelineLayout = default; }
        // The pool is destroyed immediately, which frees every set allocated from it. Clearing the
        // cache afterwards drops those now-dead handles.
        if (_descriptorPool.Handle != 0) { _ctx.DestroyDescriptorPoolNow(_descriptorPool); _descriptorPool = default; }
        // Layouts only become unused on teardown or rebuild — destroy directly.
        if (_descriptorSetLayout.Handle != 0) { api.DestroyDescriptorSetLayout(device, _descriptorSetLayout, null); _descriptorSetLayout = default; }
        if (_vertModule.Handle != 0) { api.DestroyShaderModule(device, _vertModule, null); _vertModule = default; }
        if (_fragModule.Handle != 0) { api.DestroyShaderModule(device, _fragModule, null); _fragModule = default; }

        // Buffers/memory are freed directly.
        if (_vertexBuffer.Handle != 0) { api.DestroyBuffer(device, _vertexBuffer, null); api.FreeMemory(device, _vertexMemory, null); _vertexBuffer = default; _vertexMemory = default; }
        if (_indexBuffer.Handle != 0) { api.DestroyBuffer(device, _indexBuffer, null); api.FreeMemory(device, _indexMemory, null); _indexBuffer = default; _indexMemory = default; }
        if (_instanceBuffer.Handle != 0)
        {
            if (_instanceMapped != IntPtr.Zero) api.UnmapMemory(device, _instanceMemory);
            api.DestroyBuffer(device, _instanceBuffer, null);
            api.FreeMemory(device, _instanceMemory, null);
            _instanceBuffer = default; _instanceMemory = default; _instanceMapped = IntPtr.Zero; _instanceCapacity = 0;
        }
        // This makes the next Draw after a Create upload the unit quad again, because its buffers
        // were destroyed above.
        _quadUploaded = false;

        _descriptorCache.Clear();
    }

    public void Dispose()
    {
        if (_disposed)
            return;
        _disposed = true;
        Destroy();
    }
}
