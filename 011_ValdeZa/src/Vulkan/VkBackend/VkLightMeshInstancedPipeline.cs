/*
 * Draws light fixtures with one Vulkan pipeline. A single shared mesh of cube and prism geometry
 * is instanced, and each instance reads its data from a storage buffer rather than from vertex
 * input. Create compiles both shaders and builds the descriptor layout, pool, pipeline layout and
 * two pipelines, one blended and one opaque, from one create-info. Draw uploads the mesh once,
 * then gets an instance buffer either from the context's content-hash cache or from the slot's own
 * persistently mapped buffer. It then fetches or builds a descriptor set keyed by texture and
 * sampler, pushes constants and records up to two indexed draws plus an optional point pass.
 * Per-slot state sits in a concurrent dictionary, and a slot's cached descriptor sets are retired
 * through the context's deferred-free path when its buffer changes or a texture is evicted. Create
 * must have produced a pipeline before Draw does anything.
 */
using System.Runtime.InteropServices;
using TorveRia.Common.Enums.Graphics;
using TorveRia.Common.Graphics;
using ValdeZa.Backend.Common;
using OpenTK.Mathematics;
using Silk.NET.Core;
using Silk.NET.Vulkan;
using Buffer = Silk.NET.Vulkan.Buffer;
using PrimitiveTopology = Silk.NET.Vulkan.PrimitiveTopology;
using BlendFactor = Silk.NET.Vulkan.BlendFactor;

namespace ValdeZa.Vulkan.VkBackend;

/// <summary>
/// Draws every light fixture in one instanced pass: a unit‑cube mesh (and a prism mesh for
/// trailing strip instances) is instanced once per fixture point instead of one draw per point.
/// </summary>
internal sealed partial class VkLightMeshInstancedPipeline : IDisposable
{
    // Prism strip: 13 pairs of corners along x, plus two caps at z = 1.
    private static Vector3[] BuildPrismTemplate()
    {
        var corners = new Vector3[28];
        for (int step = 0; step <= 12; step++)
        {
            // Even indices hold the y = -0.5 edge and odd indices the y = +0.5 edge, so step 3
            // fills indices 6 and 7 at x = 3.
            corners[2 * step] = new Vector3(step, -0.5f, 0f);
            corners[2 * step + 1] = new Vector3(step, 0.5f, 0f);
        }
        // Both caps sit at x = 0, z = 1, so every cap triangle fans back from the strip's start to
        // one of its edge segments.
        corners[26] = new Vector3(0f, -0.5f, 1f);
        corners[27] = new Vector3(0f, 0.5f, 1f);
        return corners;
    }

    // Prism indices are offset past the cube corners, since both share one vertex buffer.
    private static uint[] BuildPrismIndices()
    {
        // Indices are absolute in the combined buffer, because EnsureCubeUploaded appends prism
        // corners after the cube corners and Draw passes vertexOffset 0. With B cube corners,
        // prism vertex k is B + k.
        uint baseVertex = (uint)CubeCorners.Length;
        // capLow and capHigh are the corners written at template indices 26 and 27.
        uint capLow = baseVertex + 26u;
        uint capHigh = capLow + 1u;
        // Each of 12 segments adds 6 + 3 + 3 indices, so 144 is the exact final length.
        var indices = new List<uint>(144);
        for (uint step = 0u; step < 12u; step++)
        {
            uint low0 = baseVertex + 2u * step;
            uint high0 = low0 + 1u;
            uint low1 = baseVertex + 2u * (step + 1u);
            uint high1 = low1 + 1u;
            // This is the quad between step and step + 1 in the z = 0 plane, as two triangles. For
            // step 0 it gives B, B+2, B+1 and B+2, B+3, B+1.
            indices.AddRange(new uint[] { low0, low1, high0, low1, high1, high0 });
            // The low cap fans to the low edge segment, and the next line does the same for the
            // high cap, giving 48 triangles in all over 12 steps.
            indices.AddRange(new uint[] { capLow, low1, low0 });
            indices.AddRange(new uint[] { capHigh, high0, high1 });
        }
        return indices.ToArray();
    }

    /// <summary>
    /// Counts the instances at the end of the buffer that are drawn as prisms
    /// (96-byte instances whose float at offset 28 exceeds 4.5).
    /// </summary>
    internal static unsafe int CountTrailingPrisms(IntPtr instances, int count)
    {
        // A null pointer or a count of zero or less yields 0 without reading memory.
        if (instances == IntPtr.Zero || count <= 0) return 0;
        var data = (byte*)instances;
        int trailing = 0;
        // The scan runs backward from the last instance and stops at the first non-prism, so only
        // a contiguous tail counts. Markers 1, 5, 1, 5, 5 give 2, and the earlier 5 is drawn as a
        // cube.
        for (int i = count - 1; i >= 0; i--)
        {
            // The negated comparison also stops the scan on NaN, because NaN > 4.5 is false. The
            // byte offset i * 96 is computed in long arithmetic.
            if (!(*(float*)(data + i * 96L + 28) > 4.5f)) break;
            trailing++;
        }
        return trailing;
    }

    /// <summary>
    /// Keyed by Draw's slot argument. Slot 0 is the only one that can use the shared instance
    /// cache, and the only one InstanceCount reports.
    /// </summary>
    private readonly System.Collections.Concurrent.ConcurrentDictionary<int, InstanceSlot> _slots = new();

    public VkLightMeshInstancedPipeline(VkContext ctx)
    {
        // A null context throws at construction.
        _ctx = ctx ?? throw new ArgumentNullException(nameof(ctx));
        // The delegate is kept in a field so the same instance is registered here and again on
        // every Create.
        _evictionCallback = EvictDescriptorSets;
        _ctx.RegisterTextureEviction(_evictionCallback);
    }

    internal void EvictDescriptorSets(int textureId)
    {
        // While the pool handle is zero, no descriptor set can have been allocated from it, so
        // there is nothing to free.
        if (_descriptorPool.Handle == 0) return;
        foreach (var slot in _slots.Values)
        foreach (var key in slot.DescriptorCache.Keys)
        {
            // Keys are (textureId, sampler handle), so every sampler pairing of the evicted
            // texture is removed.
            if (key.Item1 != textureId) continue;
            // ConcurrentDictionary allows TryRemove while enumerating. Only sets actually removed
            // here, with a nonzero handle, are handed to the deferred free, since earlier recorded
            // draws may still use them.
            if (slot.DescriptorCache.TryRemove(key, out var set) && set.Handle != 0)
                _ctx.DeferFreeDescriptorSet(_descriptorPool, set);
        }
    }

    internal int DescriptorSetCount
    {
        // Sums the cached sets across all slots. The allocation-failure warning prints this
        // figure.
        get { int n = 0; foreach (var slot in _slots.Values) n += slot.DescriptorCache.Count; return n; }
    }

    /// <summary>
    /// Only the blended pipeline decides validity, because the opaque variant may legitimately be
    /// absent.
    /// </summary>
    public bool IsValid => _pipeline.Handle != 0;

    /// <summary>
    /// Reports slot 0's last stored count, and 0 if slot 0 has never drawn.
    /// </summary>
    public int InstanceCount => _slots.TryGetValue(0, out var draw) ? draw.Count : 0;

    public unsafe void Create(RenderPass renderPass)
    {
        // Retry-guard: shader or factory availability is fixed for the process lifetime, so a
        // compile failure is never retryable — stop attempting on every render pass.
        if (_shaderCompileFailed) return;
        // Destroy runs before any handle field below is reassigned, so a repeated Create for
        // another render pass does not simply overwrite the earlier handles.
        Destroy();
        _pointRenderPass = renderPass;

        // Registration is repeated on every Create with the same delegate instance that the
        // constructor registered.
        _ctx.RegisterTextureEviction(_evictionCallback);

        var compiler = _ctx.ShaderCompiler;
        // The vertex shader targets vulkan1.3 with no defines. On failure the latch is set and the
        // method returns before any module, layout or pipeline is made.
        var vertCompile = compiler.Compile(
            VertexShaderSource,
            ShaderStageType.VertexShader,
            Array.Empty<string>(),
            "vulkan1.3",
            "light_mesh_instanced_vert");
        if (!vertCompile.Success)
        {
            _shaderCompileFailed = true;
            Logger.Error("VkLightMeshInstancedPipeline: vertex shader compile failed: {Error}", vertCompile.Error);
            return;
        }

        // The fragment shader is compiled only after the vertex compile succeeded, and no shader
        // module exists yet if it fails.
        var fragCompile = compiler.Compile(
            FragmentShaderSource,
            ShaderStageType.FragmentShader,
            Array.Empty<string>(),
            "vulkan1.3",
            "light_mesh_instanced_frag");
        if (!fragCompile.Success)
        {
            _shaderCompileFailed = true;
            Logger.Error("VkLightMeshInstancedPipeline: fragment shader compile failed: {Error}", fragCompile.Error);
            return;
        }

        // Modules are created only once both SPIR-V results are available.
        _vertModule = _ctx.ShaderModuleFactory.CreateShaderModule(vertCompile.Spirv);
        _fragModule = _ctx.ShaderModuleFactory.CreateShaderModule(fragCompile.Spirv);

        // One unmanaged ANSI "main" string serves both stages. Vulkan reads PName only during
        // pipeline creation, so the finally block frees it after both pipelines exist or creation
        // throws.
        var entryPoint = Marshal.StringToHGlobalAnsi("main");
        try
        {
            // These stackalloc arrays live until the method returns, so the pointers stored in the
            // create-infos stay valid through CreateGraphicsPipelines.
            var stages = stackalloc PipelineShaderStageCreateInfo[2];
            stages[0] = new PipelineShaderStageCreateInfo
            {
                SType = StructureType.PipelineShaderStageCreateInfo,
                Stage = ShaderStageFlags.VertexBit,
                Module = _vertModule,
                PName = (byte*)entryPoint
            };
            stages[1] = new PipelineShaderStageCreateInfo
            {
                SType = StructureType.PipelineShaderStageCreateInfo,
                Stage = ShaderStageFlags.FragmentBit,
                Module = _fragModule,
                PName = (byte*)entryPoint
            };

            // Mesh corner positions: vec3 = 12 bytes per vertex.
            var binding = new VertexInputBindingDescription
            {
                Binding = 0,
                Stride = 12, // sizeof(Vector3)
                InputRate = VertexInputRate.Vertex
            };
            // Position is the only vertex attribute, and there is no instance-rate binding.
            // Per-instance data reaches the shader through storage buffer binding 1.
            var attribute = new VertexInputAttributeDescription
            {
                Binding = 0,
                Location = 0,
                Format = Format.R32G32B32Sfloat, // corner position
                Offset = 0
            };

            var vertexInput = new PipelineVertexInputStateCreateInfo
            {
                SType = StructureType.PipelineVertexInputStateCreateInfo,
                VertexBindingDescriptionCount = 1,
                PVertexBindingDescriptions = &binding,
                VertexAttributeDescriptionCount = 1,
                PVertexAttributeDescriptions = &attribute
            };

            // A triangle list matches the index triples built for both cube and prism.
            var inputAssembly = new PipelineInputAssemblyStateCreateInfo
            {
                SType = StructureType.PipelineInputAssemblyStateCreateInfo,
                Topology = PrimitiveTopology.TriangleList
            };

            // Dynamic viewport/scissor.
            var viewport = new Viewport { Width = 1, Height = 1, MaxDepth = 1 };
            // The 1x1 rectangles only satisfy the count fields. Viewport and scissor are dynamic,
            // so they must be set in the command buffer before these draws.
            var scissor = new Rect2D { Extent = new Extent2D(1, 1) };
            var viewportState = new PipelineViewportStateCreateInfo
            {
                SType = StructureType.PipelineViewportStateCreateInfo,
                ViewportCount = 1,
                PViewports = &viewport,
                ScissorCount = 1,
                PScissors = &scissor
            };

            // Culling is off, so the cube and the flat prism strip rasterise whichever way their
            // triangles wind.
            var rasterizer = new PipelineRasterizationStateCreateInfo
            {
                SType = StructureType.PipelineRasterizationStateCreateInfo,
                PolygonMode = PolygonMode.Fill,
                LineWidth = 1,
                CullMode = CullModeFlags.None,
                FrontFace = FrontFace.CounterClockwise,
                // One constant depth bias applied equally to every instance.
                DepthBiasEnable = true,
                DepthBiasConstantFactor = -1f,
                DepthBiasSlopeFactor = 0f
            };

            // The sample count is read from the render pass, so the pipeline matches that pass's
            // attachments.
            var multisample = new PipelineMultisampleStateCreateInfo
            {
                SType = StructureType.PipelineMultisampleStateCreateInfo,
                RasterizationSamples = _ctx.RenderPassSamples(renderPass)
            };

            // Premultiplied blend.
            var colorAttachment = new PipelineColorBlendAttachmentState
            {
                ColorWriteMask = ColorComponentFlags.RBit | ColorComponentFlags.GBit | ColorComponentFlags.BBit | ColorComponentFlags.ABit,
                BlendEnable = true,
                SrcColorBlendFactor = BlendFactor.One,
                DstColorBlendFactor = BlendFactor.OneMinusSrcAlpha,
                ColorBlendOp = BlendOp.Add,
                SrcAlphaBlendFactor = BlendFactor.One,
                DstAlphaBlendFactor = BlendFactor.One,
                AlphaBlendOp = BlendOp.Max
            };
            // Colour becomes src + dst * (1 - srcAlpha). The alpha op is Max, which ignores the
            // factors, so target alpha becomes max(src, dst): 0.4 drawn over 0.7 stays 0.7.
            var colorBlend = new PipelineColorBlendStateCreateInfo
            {
                SType = StructureType.PipelineColorBlendStateCreateInfo,
                AttachmentCount = 1,
                PAttachments = &colorAttachment
            };

            // Fixtures write depth; equal depth passes so overlapping surfaces of the same depth still draw.
            var depthStencil = new PipelineDepthStencilStateCreateInfo
            {
                SType = StructureType.PipelineDepthStencilStateCreateInfo,
                DepthTestEnable = true,
                DepthWriteEnable = true,
                DepthCompareOp = CompareOp.LessOrEqual
            };

            // Only viewport and scissor are dynamic, and every other state is baked into the
            // pipeline.
            var dynamicStates = stackalloc DynamicState[2];
            dynamicStates[0] = DynamicState.Viewport;
            dynamicStates[1] = DynamicState.Scissor;

            var dynamicState = new PipelineDynamicStateCreateInfo
            {
                SType = StructureType.PipelineDynamicStateCreateInfo,
                DynamicStateCount = 2,
                PDynamicStates = dynamicStates
            };

            // Descriptor layout: binding 0 = texture, binding 1 = instance data (vertex).
            var bindings = stackalloc DescriptorSetLayoutBinding[2];
            // The texture is visible to both stages, so the vertex shader can sample it too.
            bindings[0] = new DescriptorSetLayoutBinding
            {
                Binding = 0,
                DescriptorType = DescriptorType.CombinedImageSampler,
                DescriptorCount = 1,
                StageFlags = ShaderStageFlags.VertexBit | ShaderStageFlags.FragmentBit
            };
            // Binding 1 is vertex-only and holds the 96-byte instance records that Draw counts and
            // offsets into.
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
            fixed (DescriptorSetLayout* pLayout = &_descriptorSetLayout)
                _ctx.Api.CreateDescriptorSetLayout(_ctx.Device, &layoutInfo, null, pLayout);

            var poolSizes = stackalloc DescriptorPoolSize[2];
            poolSizes[0] = new DescriptorPoolSize { Type = DescriptorType.CombinedImageSampler, DescriptorCount = 32 };
            poolSizes[1] = new DescriptorPoolSize { Type = DescriptorType.StorageBuffer, DescriptorCount = 32 };
            // Holds 32 sets of one image-sampler and one storage buffer each. FreeDescriptorSetBit
            // is needed because eviction and buffer changes free individual sets back to this
            // pool.
            var poolInfo = new DescriptorPoolCreateInfo
            {
                SType = StructureType.DescriptorPoolCreateInfo,
                Flags = DescriptorPoolCreateFlags.FreeDescriptorSetBit,
                MaxSets = 32,
                PoolSizeCount = 2,
                PPoolSizes = poolSizes
            };
            fixed (DescriptorPool* pPool = &_descriptorPool)
                _ctx.Api.CreateDescriptorPool(_ctx.Device, &poolInfo, null, pPool);

            // One range of PushConstantSize bytes covers the PushConstants struct that Draw pushes
            // to both stages.
            var pushRange = new PushConstantRange
            {
                StageFlags = ShaderStageFlags.VertexBit | ShaderStageFlags.FragmentBit,
                Offset = 0,
                Size = PushConstantSize
            };

            // Set 0 is this pipeline's own layout and set 1 is the context's fixture-light layout,
            // matching the firstSet 0 and 1 bindings in Draw.
            var setLayouts = stackalloc DescriptorSetLayout[2];
            setLayouts[0] = _descriptorSetLayout;
            setLayouts[1] = _ctx.FixtureLights.Layout; // set 1: the per-frame dynamic-light evaluation
            var pipelineLayoutInfo = new PipelineLayoutCreateInfo
            {
                SType = StructureType.PipelineLayoutCreateInfo,
                SetLayoutCount = 2,
                PSetLayouts = setLayouts,
                PushConstantRangeCount = 1,
                PPushConstantRanges = &pushRange
            };
            fixed (PipelineLayout* pLayout = &_pipelineLayout)
            {
                // A failed layout throws, so no pipeline is built against an invalid layout.
                var res = _ctx.Api.CreatePipelineLayout(_ctx.Device, &pipelineLayoutInfo, null, pLayout);
                if (res != Result.Success)
                    throw new InvalidOperationException($"Failed to create instanced light mesh pipeline layout: {res}");
            }

            var pipelineInfo = new GraphicsPipelineCreateInfo
            {
                SType = StructureType.GraphicsPipelineCreateInfo,
                StageCount = 2,
                PStages = stages,
                PVertexInputState = &vertexInput,
                PInputAssemblyState = &inputAssembly,
                PViewportState = &viewportState,
                PRasterizationState = &rasterizer,
                PMultisampleState = &multisample,
                PColorBlendState = &colorBlend,
                PDepthStencilState = &depthStencil,
                PDynamicState = &dynamicState,
                Layout = _pipelineLayout,
                RenderPass = renderPass
            };
            fixed (Pipeline* pPipeline = &_pipeline)
            {
                // Uses the context's pipeline cache. A failure throws, which leaves IsValid false.
                var res = _ctx.Api.CreateGraphicsPipelines(_ctx.Device, _ctx.PipelineCache, 1, &pipelineInfo, null, pPipeline);
                if (res != Result.Success)
                    throw new InvalidOperationException($"Failed to create instanced light mesh pipeline: {res}");
            }

            // Opaque variant for colored fixture bodies: blending OFF collapses overlapping
            // draws of the same body onto one final pixel instead of doubling alpha. Mono
            // fixtures keep the blended primary pipeline.
            colorAttachment.BlendEnable = false;
            // The same create-info is reused. It reaches colorAttachment through colorBlend's
            // pointer, so clearing BlendEnable is the only difference. Failure is non-fatal: the
            // handle is zeroed and Draw falls back to the blended pipeline.
            fixed (Pipeline* pOpaque = &_opaquePipeline)
            {
                var res = _ctx.Api.CreateGraphicsPipelines(_ctx.Device, _ctx.PipelineCache, 1, &pipelineInfo, null, pOpaque);
                if (res != Result.Success)
                {
                    Logger.Warn($"{nameof(VkLightMeshInstancedPipeline)}: opaque variant failed: {res}");
                    _opaquePipeline = default;
                }
            }

            Logger.Info("VkLightMeshInstancedPipeline: created successfully");
        }
        finally
        {
            // Runs whether creation finished or threw.
            Marshal.FreeHGlobal(entryPoint);
        }
    }

    private unsafe void EnsureCubeUploaded()
    {
        // The shared mesh is uploaded once per instance of this class, on the first Draw.
        if (_cubeUploaded) return;
        // Cube + prism faces packed into ONE shared vertex/index buffer — the instanced pipeline
        // draws both ranges, so its bind state is valid for either (see PrismTemplate).
        var corners = new Vector3[CubeCorners.Length + PrismTemplate.Length];
        // Cube corners come first, so prism corner k lands at CubeCorners.Length + k, as
        // BuildPrismIndices assumes.
        CubeCorners.CopyTo(corners, 0);
        PrismTemplate.CopyTo(corners, CubeCorners.Length);
        // Cube indices come first, so Draw selects the prism range with firstIndex =
        // CubeIndices.Length.
        var indices = new uint[CubeIndices.Length + PrismIndices.Length];
        CubeIndices.CopyTo(indices, 0);
        PrismIndices.CopyTo(indices, CubeIndices.Length);

        // Twelve bytes per corner matches the 12-byte vertex stride.
        ulong vertexBufferSize = (ulong)(corners.Length * 12);
        (_vertexBuffer, _vertexMemory) = _ctx.CreateBuffer(vertexBufferSize,
            BufferUsageFlags.VertexBufferBit,
            MemoryPropertyFlags.HostVisibleBit | MemoryPropertyFlags.HostCoherentBit);
        void* vData;
        // The memory is host-coherent, so the copy is visible without a flush and the mapping can
        // be released right after.
        _ctx.Api.MapMemory(_ctx.Device, _vertexMemory, 0, vertexBufferSize, 0, &vData);
        fixed (Vector3* pCorners = corners)
            System.Buffer.MemoryCopy(pCorners, vData, vertexBufferSize, vertexBufferSize);
        _ctx.Api.UnmapMemory(_ctx.Device, _vertexMemory);

        // The size is in bytes for 32-bit indices, matching IndexType.Uint32 in Draw.
        ulong indexBufferSize = (ulong)(indices.Length * sizeof(uint));
        (_indexBuffer, _indexMemory) = _ctx.CreateBuffer(indexBufferSize,
            BufferUsageFlags.IndexBufferBit,
            MemoryPropertyFlags.HostVisibleBit | MemoryPropertyFlags.HostCoherentBit);
        void* iData;
        _ctx.Api.MapMemory(_ctx.Device, _indexMemory, 0, indexBufferSize, 0, &iData);
        fixed (uint* pIndices = indices)
            System.Buffer.MemoryCopy(pIndices, iData, indexBufferSize, indexBufferSize);
        _ctx.Api.UnmapMemory(_ctx.Device, _indexMemory);

        _cubeUploaded = true;
    }

    /// <summary>
    /// Pooled path returns the shared cached instance buffer; otherwise the slot's own
    /// persistently mapped buffer is written only when the content changed since its last upload.
    /// </summary>
    private Buffer EnsureInstanceData(InstanceSlot slot, int slotId, IntPtr instances, int count, long contentHash)
    {
        // Each instance is 96 bytes, so 50,000 instances need 4,800,000 bytes.
        ulong required = (ulong)count * 96UL;
        // The shared cache is used only when caching is enabled, slot is 0, the hash is nonzero
        // and at least 4 MiB (4,194,304 bytes, about 43,691 instances) is needed. 50,000 instances
        // qualify and 40,000 do not.
        var pooled = (_instanceCacheDisabled || slotId != 0 || contentHash == 0
                      || required < 4UL * 1024 * 1024)
            ? null
            : _ctx.LightInstanceCache.GetOrCreate(contentHash, instances, count, required);
        Buffer buffer;
        if (pooled != null)
        {
            buffer = pooled.Buffer;
            // The slot count is set here too, so InstanceCount stays correct on the pooled path.
            slot.Count = count;
            ReleaseSlotOwnedBuffer(slot); // don't keep a second, unused copy around
        }
        else
        {
            buffer = EnsureSlotOwnedData(slot, instances, count, required, contentHash);
            // A zero handle propagates to Draw, which skips the draw.
            if (buffer.Handle == 0) return default;
        }
        // The cached descriptor references ONE buffer. If this slot gets a different one this
        // frame, the old descriptors may still be used by draws recorded EARLIER in the same
        // command buffer — so they're retired through the deferred-free path, never freed in place.
        if (slot.BoundBuffer.Handle != buffer.Handle || !ReferenceEquals(slot.BoundOwner, pooled))
        {
            // The check compares the owner reference as well as the handle, so switching between
            // pooled and slot-owned storage also resets the sets.
            slot.BoundBuffer = buffer;
            slot.BoundOwner = pooled;
            foreach (var set in slot.DescriptorCache.Values)
                _ctx.DeferFreeDescriptorSet(_descriptorPool, set);
            // After clearing, the next GetOrCreateDescriptorSet allocates fresh sets that point at
            // the new buffer.
            slot.DescriptorCache.Clear();
        }
        return buffer;
    }

    private void ReleaseSlotOwnedBuffer(InstanceSlot slot)
    {
        // Does nothing when the slot owns no buffer.
        if (slot.Buffer.Handle == 0) return;
        // The memory is unmapped before destruction is deferred.
        if (slot.Mapped != IntPtr.Zero) _ctx.Api.UnmapMemory(_ctx.Device, slot.Memory);
        _ctx.DeferDestroyBuffer(slot.Buffer, slot.Memory); // an in-flight draw may still read it
        slot.Buffer = default;
        slot.Memory = default;
        slot.Mapped = IntPtr.Zero;
        slot.Capacity = 0;
        // Capacity 0 makes the next slot-owned upload allocate anew, and the zero hash forces it
        // to write.
        slot.LastContentHash = 0;
    }

    /// <summary>
    /// Grows the slot's persistent buffer when needed (geometric, never shrinks) and writes the
    /// instance data only when the content hash or count differs from the last upload.
    /// </summary>
    private unsafe Buffer EnsureSlotOwnedData(InstanceSlot slot, IntPtr instances, int count, ulong required, long contentHash)
    {
        bool freshMemory = false;
        // The buffer grows only when the request exceeds capacity, so a smaller count reuses the
        // existing buffer.
        if (required > slot.Capacity)
        {
            if (slot.Buffer.Handle != 0)
            {
                _ctx.Api.UnmapMemory(_ctx.Device, slot.Memory);
                _ctx.DeferDestroyBuffer(slot.Buffer, slot.Memory); // an in-flight draw may still read it
                slot.Buffer = default;
                slot.Memory = default;
                slot.Mapped = IntPtr.Zero;
            }
            // The buffer grows by 1.5 times: 9,600 bytes needed gives 14,400. Math.Max keeps the
            // result at least `required` if the double product rounds down.
            ulong newCapacity = Math.Max(required, (ulong)(required * 1.5));
            (slot.Buffer, slot.Memory) = _ctx.CreateBuffer(
                newCapacity,
                BufferUsageFlags.StorageBufferBit,
                MemoryPropertyFlags.HostVisibleBit | MemoryPropertyFlags.HostCoherentBit);
            void* mapped;
            // The whole capacity stays mapped for the slot's lifetime. Host coherence makes later
            // writes visible without flushing.
            _ctx.Api.MapMemory(_ctx.Device, slot.Memory, 0, newCapacity, 0, &mapped);
            slot.Mapped = (IntPtr)mapped;
            slot.Capacity = newCapacity;
            // The hash is reset to 0 and the upload below is forced, since fresh memory holds
            // no instance data whatever the hash or count.
            slot.LastContentHash = 0; // fresh memory — force the upload below
            freshMemory = true;
        }
        // Upload when the memory is fresh, or the content or the count changed since the last write.
        if (freshMemory || contentHash != slot.LastContentHash || count != slot.Count)
        {
            // Exactly required = count * 96 bytes is copied, which must not exceed what instances
            // points to. The destination limit is the capacity. Count is compared as well as hash,
            // so a hash that stays the same while the count drops from 100 to 80 still rewrites.
            System.Buffer.MemoryCopy(instances.ToPointer(), slot.Mapped.ToPointer(), slot.Capacity, required);
            slot.LastContentHash = contentHash;
            slot.Count = count;
        }
        return slot.Buffer;
    }

    /// <summary>
    /// Whether a body fill uses the opaque pipeline variant: only colored, non-flat bodies with
    /// no brightness threshold and no distant fade. Monochrome markers keep the blended pipeline.
    /// </summary>
    internal static bool UsesBaseShareMark(
        Vector3 baseColor,
        float brightnessThreshold,
        float distantFixtureFadeGrow,
        bool flatColor) =>
        // Mono bodies keep the premultiplied blended pipeline; colored ones take the opaque
        // variant so overlapping draws of the same body don't double alpha.
        !flatColor && (baseColor.X > 0f || baseColor.Y > 0f || baseColor.Z > 0f)
        && !(brightnessThreshold > 0f) && !(distantFixtureFadeGrow > 0f);

    /// <summary>
    /// One pooled descriptor set per slot + texture/sampler pair, rebuilt whenever the slot's
    /// instance buffer changes.
    /// </summary>
    private unsafe DescriptorSet GetOrCreateDescriptorSet(
        InstanceSlot slot, Buffer instanceBuffer, int textureId, ImageView textureView, Sampler textureSampler)
    {
        // The instance buffer is not part of the key, because EnsureInstanceData clears this cache
        // whenever the slot's buffer changes.
        var key = (textureId, textureSampler.Handle);
        // A hit returns the existing set without touching the pool.
        if (slot.DescriptorCache.TryGetValue(key, out var existing)) return existing;

        // A local copy gives an addressable layout handle without pinning the field.
        var layout = _descriptorSetLayout;
        var allocInfo = new DescriptorSetAllocateInfo
        {
            SType = StructureType.DescriptorSetAllocateInfo,
            DescriptorPool = _descriptorPool,
            DescriptorSetCount = 1,
            PSetLayouts = &layout
        };
        DescriptorSet set;
        var allocRes = _ctx.Api.AllocateDescriptorSets(_ctx.Device, &allocInfo, &set);
        if (allocRes != Result.Success || set.Handle == 0)
        {
            // MaxSets (32) can run out once enough distinct textures stack up;
            // the caller skips the draw when this returns a null handle.
            if (!_allocFailureLogged)
            {
                _allocFailureLogged = true; // one line per process, not per frame
                Logger.Warn($"{nameof(VkLightMeshInstancedPipeline)}: AllocateDescriptorSets failed ({allocRes}), sets cached: {DescriptorSetCount}");
            }
            return default;
        }

        DescriptorImageInfo imageInfo = new()
        {
            ImageView = textureView,
            Sampler = textureSampler,
            ImageLayout = ImageLayout.ShaderReadOnlyOptimal
        };
        // WholeSize exposes the entire buffer, including any spare capacity in a grown slot
        // buffer.
        var bufferInfo = new DescriptorBufferInfo { Buffer = instanceBuffer, Offset = 0, Range = Vk.WholeSize };

        var writes = stackalloc WriteDescriptorSet[2];
        writes[0] = new WriteDescriptorSet
        {
            SType = StructureType.WriteDescriptorSet,
            DstSet = set,
            DstBinding = 0,
            DescriptorType = DescriptorType.CombinedImageSampler,
            DescriptorCount = 1,
            PImageInfo = &imageInfo
        };
        writes[1] = new WriteDescriptorSet
        {
            SType = StructureType.WriteDescriptorSet,
            DstSet = set,
            DstBinding = 1,
            DescriptorType = DescriptorType.StorageBuffer,
            DescriptorCount = 1,
            PBufferInfo = &bufferInfo
        };
        // Both bindings are written in one call, with no descriptor copies.
        _ctx.Api.UpdateDescriptorSets(_ctx.Device, 2, writes, 0, null);

        // The set is cached under the same key checked above, for later draws in this slot.
        slot.DescriptorCache[key] = set;
        return set;
    }

    /// <summary>
    /// Draws the full instance range: up to <paramref name="pointCount"/> leading instances as
    /// pixel points through the point pipeline, the remaining leading instances as cubes and
    /// the trailing strip instances as prisms. <paramref name="addColor"/> is pushed as a
    /// constant added to the lit colour.
    /// </summary>
    public unsafe void Draw(CommandBuffer cmd, IntPtr instances, int instanceCount, long contentHash,
        ref Matrix4 mvp, int textureId, ImageView textureView, Sampler textureSampler, Vector3 addColor = default,
        float brightnessThreshold = 0f, int slot = 0, bool flatColor = false, Vector2 viewportSize = default,
        float minPixelSize = 0f, float minPixelBrightness = 0f, float distantFixtureFadeGrow = 0f,
        Vector3 fixtureBaseColor = default, float distantGrowthExponent = 1f, float pixelStripMergeFactor = 0f,
        int pointCount = 0, bool ignoreFocalLength = false,
        bool pointsTransparent = false)
    {
        // Nothing is drawn until Create has produced the blended pipeline.
        if (_pipeline.Handle == 0) return;
        // No resident texture to bind → nothing to draw.
        if (textureView.Handle == 0 || textureSampler.Handle == 0) return;
        // A count of zero returns before any slot is created or any buffer is touched.
        if (instanceCount == 0) return;

        // A slot is created on first use of each id.
        var drawSlot = _slots.GetOrAdd(slot, static _ => new InstanceSlot());

        EnsureCubeUploaded();
        // Returns either the pooled buffer or the slot's own buffer, and resets the descriptor
        // cache if that choice changed.
        var boundBuffer = EnsureInstanceData(drawSlot, slot, instances, instanceCount, contentHash);
        if (boundBuffer.Handle == 0) return;
        var descriptorSet = GetOrCreateDescriptorSet(drawSlot, boundBuffer, textureId, textureView, textureSampler);
        if (descriptorSet.Handle == 0) return;

        // Non-finite channels become 0 and every channel is clamped to [0, 1]: (1.3, NaN, -0.2)
        // becomes (1, 0, 0).
        var bc = new Vector3(
            Math.Clamp(float.IsFinite(fixtureBaseColor.X) ? fixtureBaseColor.X : 0f, 0f, 1f),
            Math.Clamp(float.IsFinite(fixtureBaseColor.Y) ? fixtureBaseColor.Y : 0f, 0f, 1f),
            Math.Clamp(float.IsFinite(fixtureBaseColor.Z) ? fixtureBaseColor.Z : 0f, 0f, 1f));
        var wantsOpaqueBody = UsesBaseShareMark(bc, brightnessThreshold, distantFixtureFadeGrow, flatColor);
        // The opaque pipeline is chosen only if it was actually created; otherwise blended drawing
        // is kept.
        var opaqueBody = wantsOpaqueBody && _opaquePipeline.Handle != 0;

        var vk = _ctx.Api;
        vk.CmdBindPipeline(cmd, PipelineBindPoint.Graphics, opaqueBody ? _opaquePipeline : _pipeline);
        vk.CmdBindDescriptorSets(cmd, PipelineBindPoint.Graphics, _pipelineLayout,
            firstSet: 0, descriptorSetCount: 1, pDescriptorSets: &descriptorSet,
            dynamicOffsetCount: 0, pDynamicOffsets: null);

        // Set 1: the per-frame dynamic-light evaluation, when one is live.
        var fixtureSet = _ctx.FixtureLights.CurrentSet;
        // Set 1 is bound only while the context has a live set for this frame.
        if (fixtureSet.Handle != 0)
            vk.CmdBindDescriptorSets(cmd, PipelineBindPoint.Graphics, _pipelineLayout,
                firstSet: 1, descriptorSetCount: 1, pDescriptorSets: &fixtureSet,
                dynamicOffsetCount: 0, pDynamicOffsets: null);

        var fixtureLightsActive = !flatColor && fixtureSet.Handle != 0 && _ctx.FixtureLights.HasWrittenSlot;
        // The value is CurrentSlotBase + 1, so 0 can mean inactive. It is negated when fog is
        // disabled, so base 3 gives 4, or -4 with fog disabled.
        var fixtureLightSlot = fixtureLightsActive
            ? (_ctx.FixtureLights.CurrentSlotBase + 1f) * (_fogDisabledByEnv ? -1f : 1f)
            : 0f;
        // Body lighting also needs a nonzero base colour after clamping.
        bool bodyLight = fixtureLightsActive && !_bodyLightDisabledByEnv && (bc.X > 0f || bc.Y > 0f || bc.Z > 0f);

        var vertexBuffer = _vertexBuffer;
        ulong vertexOffset = 0;
        // Vertex offset stays 0 because prism indices are already absolute in the shared buffer.
        vk.CmdBindVertexBuffers(cmd, 0, 1, &vertexBuffer, &vertexOffset);
        vk.CmdBindIndexBuffer(cmd, _indexBuffer, 0, IndexType.Uint32);

        // The screen vector is all zeros when the viewport size is unknown or not positive.
        var pixelStripEnd = viewportSize.X > 0f && viewportSize.Y > 0f
            ? new Vector4(
                PixelStripMerge.PackScreenX(viewportSize.X, _stripsDisabledByEnv ? 0d : pixelStripMergeFactor),
                viewportSize.Y,
                minPixelSize * GlowScale.FixtureMinScale(viewportSize.Y),
                DistantPixelGrowth.PackScreenW(minPixelBrightness, distantGrowthExponent))
            : Vector4.Zero;
        // A negative fade value is clamped to 0. The z component is 1 unless the minimum footprint
        // is disabled.
        Vector4 pushParams = new(brightnessThreshold, Math.Max(distantFixtureFadeGrow, 0f),
            _minFootprintDisabledByEnv ? 0f : 1f, fixtureLightSlot);

        // BaseColor.w packs flags: 1 for opaque, 2 for body light and 4 for ignoring focal length,
        // so opaque plus ignore gives 5. AddColor.w is 1 for flat colour.
        var pc = new PushConstants
        {
            MVP = mvp,
            AddColor = new Vector4(addColor, flatColor ? 1f : 0f),
            Params = pushParams,
            Screen = pixelStripEnd,
            BaseColor = new Vector4(bc, (opaqueBody ? 1f : 0f)
                                        + (bodyLight ? 2f : 0f)
                                        + (ignoreFocalLength ? 4f : 0f)),
        };
        vk.CmdPushConstants(cmd, _pipelineLayout,
            ShaderStageFlags.VertexBit | ShaderStageFlags.FragmentBit, 0,
            PushConstantSize, &pc);

        // Prisms are only the contiguous tail, and everything before it is a cube or point
        // candidate.
        var prismCount = CountTrailingPrisms(instances, instanceCount);
        var cubeCount = instanceCount - prismCount;
        // Points come from the leading cubes and are capped at the cube count. With 100 instances,
        // 10 prisms and pointCount 120, cubeCount is 90 and all 90 become points, so the cube draw
        // is skipped.
        var pixelPointCount = pointCount > 0 ? Math.Min(pointCount, cubeCount) : 0;
        // If the point pipeline is unavailable, all leading instances are drawn as cubes.
        if (pixelPointCount > 0 && !EnsurePointPipeline())
            pixelPointCount = 0;

        if (cubeCount - pixelPointCount > 0)
        {
            // firstInstance = pixelPointCount skips the point instances, because the instance
            // index seen by the shader includes firstInstance. For example, 90 cubes and 30 points
            // draw 60 cubes starting at instance 30.
            vk.CmdDrawIndexed(cmd, (uint)CubeIndices.Length, (uint)(cubeCount - pixelPointCount), 0, 0, (uint)pixelPointCount);
            _ctx.TrackDrawCall(CubeIndices.Length, cubeCount - pixelPointCount);
        }
        if (prismCount > 0)
        {
            // firstIndex = CubeIndices.Length selects the prism index range, and firstInstance =
            // cubeCount starts at the trailing prism records.
            vk.CmdDrawIndexed(cmd, (uint)PrismIndices.Length, (uint)prismCount, (uint)CubeIndices.Length, 0, (uint)cubeCount);
            _ctx.TrackDrawCall(PrismIndices.Length, prismCount);
        }
        // Points are recorded after the mesh draws. Strip merging is passed only for slot 0,
        // non-flat colour, and strips not disabled.
        if (pixelPointCount > 0)
            DrawPoints(cmd,
                pixelPointCount,
                ref mvp,
                viewportSize,
                minPixelSize,
                distantGrowthExponent,
                !_stripsDisabledByEnv && slot == 0 && !flatColor,
                pixelStripMergeFactor,
                ignoreFocalLength,
                pointsTransparent);
    }
}
