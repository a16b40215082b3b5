using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using ValdeZa.Vulkan.Shaders.SceneMesh;
using ValdeZa.Vulkan.Shaders.Lighting;
using ValdeZa.Vulkan.Shaders.GBuffer;
using TorveRia.Common.Enums.Graphics;
using TorveRia.Common.Interfaces.Graphics;
using OpenTK.Mathematics;
using Silk.NET.Vulkan;

namespace ValdeZa.Vulkan.VkBackend;

internal sealed unsafe partial class VkSceneMeshPipeline : IDisposable
{
    private unsafe void EnsureBuffer(ref Silk.NET.Vulkan.Buffer buffer, ref DeviceMemory memory,
        ref ulong capacity, ref IntPtr mapped, ulong requiredSize, BufferUsageFlags usage)
    {
        // A buffer is never shrunk. Calls that fit the current capacity return without touching
        // the buffer or its mapping.
        if (requiredSize <= capacity)
            return;

        var oldBuffer = buffer;
        var oldMemory = memory;
        var oldCapacity = capacity;
        var oldMapped = mapped;

        // Growth is 1.5x the request, so a series of small increases does not reallocate on every
        // call. For example, 1000 bytes gives a capacity of 1500. The Max keeps the capacity at
        // least requiredSize even if the multiply rounds down.
        capacity = Math.Max(requiredSize, (ulong)(requiredSize * 1.5));
        (var nb, var nm) = _ctx.CreateBuffer(capacity, usage,
            MemoryPropertyFlags.HostVisibleBit | MemoryPropertyFlags.HostCoherentBit);
        buffer = nb;
        memory = nm;

        void* ptr;
        // The whole new range stays mapped for the buffer's lifetime. The memory is host-coherent,
        // so writes through this pointer need no flush.
        _ctx.Api.MapMemory(_ctx.Device, memory, 0, capacity, 0, &ptr);
        mapped = (nint)ptr;

        // Defer destroy of the old buffer — in-flight command buffers may still reference it
        if (oldBuffer.Handle != 0)
        {
            // Bytes already written this frame are carried into the new mapping so earlier offsets
            // stay valid. The old capacity is always at most the new one, so the copy fits.
            if (oldCapacity > 0)
                System.Buffer.MemoryCopy((void*)oldMapped, ptr, capacity, oldCapacity);
            _ctx.Api.UnmapMemory(_ctx.Device, oldMemory);
            // The old buffer and memory are handed to deferred destruction rather than destroyed
            // here, so recorded command buffers can finish with them.
            _ctx.DeferDestroyBuffer(oldBuffer, oldMemory);
        }
    }

    /// <summary>
    /// Binds the fixture lights descriptor set (set 1) and, when available, the
    /// scene reflection descriptor set (set 2) with its dynamic offsets.
    /// </summary>
    private void BindFixtureLights(CommandBuffer cmd)
    {
        var set = _ctx.FixtureLights.CurrentSet;
        if (set.Handle == 0)
            return;

        var reflection = _ctx.SceneReflection;
        var reflectSet = reflection.CurrentSet;
        if (reflectSet.Handle == 0)
        {
            // Reflection descriptors unavailable: bind set 1 only.
            _ctx.Api.CmdBindDescriptorSets(cmd, PipelineBindPoint.Graphics,
                _pipelineLayout, 1, 1, &set, 0, null);
            return;
        }

        // Sets 1 and 2 are bound together with one call, and the dynamic offsets apply to them in
        // set order.
        var sets = stackalloc DescriptorSet[2] { set, reflectSet };
        var offsets = stackalloc uint[2];
        // Only as many offsets as the reflection set reports are passed. The stack array has room
        // for two.
        var dynamicCount = reflection.FillDynamicOffsets(offsets);
        _ctx.Api.CmdBindDescriptorSets(cmd, PipelineBindPoint.Graphics,
            _pipelineLayout, 1, 2, sets, dynamicCount, offsets);
    }

    /// <summary>
    /// Creates a permanent 1x1 texture and its descriptor set.
    /// Used as fallback when no texture is bound.
    /// </summary>
    private void EnsureDummyDescriptorSet()
    {
        // The dummy set is created once and reused until Destroy clears it.
        if (_dummyDescriptorSet.Handle != 0) return;

        var desc = new TextureDesc(
            width: 1, height: 1,
            format: TextureFormat.Rgba8,
            magFilter: TextureFilter.Nearest,
            minFilter: TextureFilter.Nearest,
            wrapS: TextureWrap.ClampToEdge,
            wrapT: TextureWrap.ClampToEdge,
            mipLevels: 1);

        // The ??= keeps an existing texture if a previous set allocation failed, so it is not
        // recreated.
        _dummyTexture ??= new VkTexture(_ctx, desc, "VkSceneMeshPipeline._dummyTexture");

        // If this allocation fails, GetOrCreateDescriptorSet returns the still-empty dummy set.
        _dummyDescriptorSet = GetOrCreateDescriptorSet(_dummyTexture.DebugId, _dummyTexture.VkImageView, _dummyTexture.VkSampler);
    }

    /// <summary>
    /// Returns the combined image sampler descriptor set for a texture,
    /// allocating and writing it on first use. Cached per texture id; falls
    /// back to the shared 1x1 dummy when no set can be allocated
    /// (see TryAllocateDescriptorSet).
    /// </summary>
    private DescriptorSet GetOrCreateDescriptorSet(int textureId, ImageView imageView, Sampler sampler)
    {
        if (_descriptorCache.TryGetValue(textureId, out var set))
            return set;

        // A failed allocation returns the dummy set without caching it, so a later call for the
        // same texture tries again.
        if (!TryAllocateDescriptorSet(out set, out var pool))
            return _dummyDescriptorSet;

        var imageInfo = new DescriptorImageInfo
        {
            Sampler = sampler,
            ImageView = imageView,
            ImageLayout = ImageLayout.ShaderReadOnlyOptimal
        };

        var write = new WriteDescriptorSet
        {
            SType = StructureType.WriteDescriptorSet,
            DstSet = set,
            DstBinding = 0,
            DescriptorCount = 1,
            DescriptorType = DescriptorType.CombinedImageSampler,
            PImageInfo = &imageInfo
        };

        _ctx.Api.UpdateDescriptorSets(_ctx.Device, 1, &write, 0, null);
        // The owning pool is recorded so eviction frees the set back into the pool it came from.
        _setPool[set.Handle] = pool;
        _descriptorCache[textureId] = set;
        _ctx.ReportDescriptorCacheSize("SceneMesh", _descriptorCache.Count);
        return set;
    }

    /// <summary>
    /// Allocates one descriptor set, preferring the initial pool, then any
    /// already-created overflow pool, then a brand-new overflow pool when all
    /// are full. Returns false when there is no initial pool, a new pool cannot
    /// be created, or the new pool fails to allocate — the caller then falls
    /// back to the shared dummy set rather than dropping the draw.
    /// </summary>
    private bool TryAllocateDescriptorSet(out DescriptorSet set, out DescriptorPool pool)
    {
        set = default;
        pool = default;
        if (_descriptorPool.Handle == 0)
            return false;

        // The lock serialises the walk over the pools and the list mutation. The cache itself is
        // only touched outside the lock.
        lock (_descriptorAllocLock)
        {
            if (TryAllocateFrom(_descriptorPool, out set))
            {
                pool = _descriptorPool;
                return true;
            }

            foreach (var extra in _extraDescriptorPools)
            {
                if (TryAllocateFrom(extra, out set))
                {
                    pool = extra;
                    return true;
                }
            }

            var created = CreateDescriptorPool();
            if (created.Handle == 0)
                return false;

            _extraDescriptorPools.Add(created);
            // The count shown includes the initial pool, hence the +1.
            Logger.Info($"VkSceneMeshPipeline: descriptor pool #{_extraDescriptorPools.Count + 1} added "
                + $"({_descriptorCache.Count} texture sets in use)");

            // A fresh pool should have room; on failure the caller substitutes the dummy set.
            if (TryAllocateFrom(created, out set))
            {
                pool = created;
                return true;
            }

            return false;
        }
    }

    /// <summary>
    /// Tries to allocate one set from a pool. Returns false on any failure
    /// or when the allocated handle is null.
    /// </summary>
    private bool TryAllocateFrom(DescriptorPool from, out DescriptorSet set)
    {
        fixed (DescriptorSetLayout* layoutPtr = &_descriptorSetLayout)
        {
            var allocInfo = new DescriptorSetAllocateInfo
            {
                SType = StructureType.DescriptorSetAllocateInfo,
                DescriptorPool = from,
                DescriptorSetCount = 1,
                PSetLayouts = layoutPtr
            };

            var result = _ctx.Api.AllocateDescriptorSets(_ctx.Device, &allocInfo, out var allocated);
            // The out value is reset to default unless the call succeeded.
            set = result == Result.Success ? allocated : default;
            return result == Result.Success && allocated.Handle != 0;
        }
    }

    private DescriptorPool CreateDescriptorPool()
    {
        var poolSize = new DescriptorPoolSize
        {
            Type = DescriptorType.CombinedImageSampler,
            DescriptorCount = DescriptorPoolCapacity
        };
        var poolCreateInfo = new DescriptorPoolCreateInfo
        {
            SType = StructureType.DescriptorPoolCreateInfo,
            // FreeDescriptorSetBit: allocated sets can be individually freed (via
            // EvictDescriptorSet).
            Flags = DescriptorPoolCreateFlags.FreeDescriptorSetBit,
            MaxSets = DescriptorPoolCapacity,
            PoolSizeCount = 1,
            PPoolSizes = &poolSize
        };

        if (_ctx.Api.CreateDescriptorPool(_ctx.Device, &poolCreateInfo, null, out var pool) != Result.Success)
            return default;
        return pool;
    }

    /// <summary>
    /// Removes a texture's cached descriptor set and defers freeing it, since
    /// in-flight command buffers may still reference it; then evicts the
    /// texture's material sets.
    /// </summary>
    public void EvictDescriptorSet(int textureId)
    {
        if (_descriptorPool.Handle == 0) return;
        if (_descriptorCache.TryRemove(textureId, out var set) && set.Handle != 0)
        {
            // If no owner was recorded, the initial pool is assumed to own the set.
            var pool = _setPool.TryRemove(set.Handle, out var owner) ? owner : _descriptorPool;
            _ctx.DeferFreeDescriptorSet(pool, set);
        }
        // Material sets are evicted even when no texture set was cached.
        EvictMaterialSets(textureId);
    }

    public unsafe void Destroy()
    {
        // Unregistering first keeps eviction callbacks from running while resources are torn down.
        _ctx.UnregisterTextureEviction(_evictionCallback);
        var vk = _ctx.Api;
        var device = _ctx.Device;

        _descriptorCache.Clear();
        _dummyDescriptorSet = default;
        DestroyMaterialMaps();
        _dummyTexture?.Dispose();
        _dummyTexture = null;

        if (_vertexBuffer.Handle != 0)
        {
            vk.UnmapMemory(device, _vertexMemory);
            vk.DestroyBuffer(device, _vertexBuffer, null);
            vk.FreeMemory(device, _vertexMemory, null);
            _vertexBuffer = default;
            _vertexMemory = default;
            _vertexCapacity = 0;
            _vertexMapped = 0;
        }

        if (_indexBuffer.Handle != 0)
        {
            vk.UnmapMemory(device, _indexMemory);
            vk.DestroyBuffer(device, _indexBuffer, null);
            vk.FreeMemory(device, _indexMemory, null);
            _indexBuffer = default;
            _indexMemory = default;
            _indexCapacity = 0;
            _indexMapped = 0;
        }

        _vertexFrameOffset = 0;
        _indexFrameOffset = 0;

        DestroyIndirectBuffer();

        if (_wireframePipeline.Handle != 0) { vk.DestroyPipeline(device, _wireframePipeline, null); _wireframePipeline = default; }
        if (_transparentPipeline.Handle != 0) { vk.DestroyPipeline(device, _transparentPipeline, null); _transparentPipeline = default; }
        if (_transparentCulledPipeline.Handle != 0) { vk.DestroyPipeline(device, _transparentCulledPipeline, null); _transparentCulledPipeline = default; }
        if (_doubleSidedPipeline.Handle != 0) { vk.DestroyPipeline(device, _doubleSidedPipeline, null); _doubleSidedPipeline = default; }
        if (_depthPrepassPipeline.Handle != 0) { vk.DestroyPipeline(device, _depthPrepassPipeline, null); _depthPrepassPipeline = default; }
        DestroyGBufferPipeline();
        DestroyPlainPipeline();
        // The derived pipelines and library parts are destroyed before the layout they were built
        // with.
        if (_pipeline.Handle != 0) { vk.DestroyPipeline(device, _pipeline, null); _pipeline = default; }
        DestroyLibraryParts();
        if (_pipelineLayout.Handle != 0) { vk.DestroyPipelineLayout(device, _pipelineLayout, null); _pipelineLayout = default; }

        if (_descriptorPool.Handle != 0)
        {
            // Descriptor pools are destroyed immediately rather than deferred, which also releases
            // every set still allocated from them.
            _ctx.DestroyDescriptorPoolNow(_descriptorPool);
            _descriptorPool = default;
        }
        foreach (var extra in _extraDescriptorPools)
            if (extra.Handle != 0)
                _ctx.DestroyDescriptorPoolNow(extra);
        _extraDescriptorPools.Clear();
        _setPool.Clear();
        if (_descriptorSetLayout.Handle != 0) { vk.DestroyDescriptorSetLayout(device, _descriptorSetLayout, null); _descriptorSetLayout = default; }

        if (_vertModule.Handle != 0) { vk.DestroyShaderModule(device, _vertModule, null); _vertModule = default; }
        if (_fragModule.Handle != 0) { vk.DestroyShaderModule(device, _fragModule, null); _fragModule = default; }
    }

    public void Dispose()
    {
        // The flag makes a second Dispose a no-op. Calling Destroy directly does not check it.
        if (_disposed) return;
        _disposed = true;
        Destroy();
    }

    /// <summary>
    /// Depth-only pipeline: vertex stage only, color writes disabled, depth
    /// test and depth write enabled. Reuses `baseInfo` (stages / layout /
    /// viewport state) and overrides only the fixed-function state that
    /// differs from the base.
    /// </summary>
    private unsafe void CreateDepthPrepassPipeline(GraphicsPipelineCreateInfo baseInfo)
    {
        // A zero write mask means the color attachment stays untouched while the pass still
        // matches the base render pass.
        var blendAttachment = new PipelineColorBlendAttachmentState
        {
            ColorWriteMask = 0,
            BlendEnable = false
        };
        var colorBlend = new PipelineColorBlendStateCreateInfo
        {
            SType = StructureType.PipelineColorBlendStateCreateInfo,
            AttachmentCount = 1,
            PAttachments = &blendAttachment
        };
        var depthStencil = new PipelineDepthStencilStateCreateInfo
        {
            SType = StructureType.PipelineDepthStencilStateCreateInfo,
            DepthTestEnable = true,
            DepthWriteEnable = true,
            DepthCompareOp = CompareOp.Less
        };

        var info = baseInfo;
        // With StageCount 1, only PStages[0] is used, so the base info must list the vertex stage
        // first.
        info.StageCount = 1;           // vertex stage only — no fragment shader bound
        info.PColorBlendState = &colorBlend;
        info.PDepthStencilState = &depthStencil;

        var result = _ctx.Api.CreateGraphicsPipelines(_ctx.Device, _ctx.PipelineCache, 1, &info, null, out var pipeline);
        if (result == Result.Success)
            _depthPrepassPipeline = pipeline;
        else
            Logger.Warn("VkSceneMeshPipeline: depth prepass pipeline creation failed: {Result}", result);
    }

    // ==================== DEPTH PREPASS ====================

    /// <summary>
    /// Draws a mesh depth-only through the prepass pipeline. Binds no
    /// descriptor sets. Returns false when the pipeline is unavailable, a
    /// batch is open, the mesh cache is disabled, the mesh has no content
    /// stamp, or its geometry cannot be resolved.
    /// </summary>
    public bool DrawDepthOnly(CommandBuffer cmd, nint vertices, int vertexCount, nint indices, int indexCount,
        ref Matrix4 mvp, ref Matrix4 model, long contentStamp,
        MeshIndexRange range = default)
    {
        // Batches are refused because this path binds its own pipeline and geometry.
        if (_depthPrepassPipeline.Handle == 0 || _inBatch || _meshCacheDisabled || contentStamp == 0)
            return false;

        if (!range.TryResolve(indexCount, out var firstIndex, out var indexCountToDraw))
            return false;

        if (!TryPrepassGeometry(vertices, vertexCount, indices, indexCount, contentStamp, range, out var geometry))
            return false;

        var vk = _ctx.Api;

        vk.CmdBindPipeline(cmd, PipelineBindPoint.Graphics, _depthPrepassPipeline);
        BindPrepassGeometry(cmd, geometry);

        // Zero the whole push-constant block, then write mvp / model at offsets 0 / 64.
        var pc = stackalloc byte[(int)PushConstantSize];
        Unsafe.InitBlock(pc, 0, PushConstantSize);
        // 64 bytes is one Matrix4 of 16 floats. The model matrix follows the mvp matrix at byte
        // 64.
        fixed (Matrix4* mvpPtr = &mvp) Unsafe.CopyBlock(pc, mvpPtr, 64);
        fixed (Matrix4* modelPtr = &model) Unsafe.CopyBlock(pc + 64, modelPtr, 64);

        vk.CmdPushConstants(cmd, _pipelineLayout, ShaderStageFlags.VertexBit | ShaderStageFlags.FragmentBit, 0, PushConstantSize, pc);
        CmdDrawRange(cmd, range, geometry.FirstIndex, geometry.VertexOffset, firstIndex, indexCountToDraw);
        return true;
    }

    /// <summary>
    /// True when the G-buffer pipeline was created.
    /// </summary>
    internal bool HasGBufferPipeline => _gbufferPipeline.Handle != 0;

    /// <summary>
    /// Creates the G-buffer pipeline: the scene pipeline's vertex stage plus
    /// the G-buffer fragment shader, three color outputs without blending and
    /// depth test / write, built against a compatible G-buffer render pass.
    /// Only created for single-sample scene passes.
    /// </summary>
    private unsafe void CreateGBufferPipeline(GraphicsPipelineCreateInfo baseInfo, RenderPass scenePass)
    {
        // The compat pass below is single-sample only, so a multisampled scene pass would be
        // incompatible with it.
        if (_ctx.RenderPassSamples(scenePass) != SampleCountFlags.Count1Bit)
            return;   // the G-buffer chain is single-sample by construction

        try
        {
            var fragResult = _ctx.ShaderCompiler.Compile(
                GBufferFragmentShaderSource, ShaderStageType.Fragment, [],
                "vulkan1.3", "scene_mesh_gbuffer_frag");
            if (!fragResult.Success)
            {
                Logger.Error("VkSceneMeshPipeline: G-buffer fragment shader compile failed: {Error}", fragResult.Error);
                return;
            }
            _gbufferFragModule = _ctx.ShaderModuleFactory.CreateShaderModule(fragResult.Spirv);
            _gbufferCompatPass = CreateGBufferRenderPass(_ctx);

            // The entry-point string must stay allocated until CreateGraphicsPipelines returns,
            // which is why it is freed in finally.
            var entryPoint = System.Runtime.InteropServices.Marshal.StringToHGlobalAnsi("main");
            try
            {
                var stages = stackalloc PipelineShaderStageCreateInfo[2];
                // The fragment stage is replaced while the base pipeline's vertex stage is kept.
                stages[0] = baseInfo.PStages[0];    // the scene pipeline's vertex stage
                stages[1] = new PipelineShaderStageCreateInfo
                {
                    SType = StructureType.PipelineShaderStageCreateInfo,
                    Stage = ShaderStageFlags.FragmentBit,
                    Module = _gbufferFragModule,
                    PName = (byte*)entryPoint
                };

                // One blend state per MRT output, matching the pass's color
                // attachment count. No blending, whole-pixel writes.
                var blendAttachment = new PipelineColorBlendAttachmentState
                {
                    ColorWriteMask = ColorComponentFlags.RBit | ColorComponentFlags.GBit | ColorComponentFlags.BBit | ColorComponentFlags.ABit,
                    BlendEnable = false
                };
                // The count 3 must match the three color attachments in CreateGBufferRenderPass.
                var blendAttachments = stackalloc PipelineColorBlendAttachmentState[3];
                for (var i = 0; i < 3; i++) blendAttachments[i] = blendAttachment;
                var colorBlend = new PipelineColorBlendStateCreateInfo
                {
                    SType = StructureType.PipelineColorBlendStateCreateInfo,
                    AttachmentCount = 3,
                    PAttachments = blendAttachments
                };

                var multisample = new PipelineMultisampleStateCreateInfo
                {
                    SType = StructureType.PipelineMultisampleStateCreateInfo,
                    RasterizationSamples = SampleCountFlags.Count1Bit
                };

                var depthStencil = new PipelineDepthStencilStateCreateInfo
                {
                    SType = StructureType.PipelineDepthStencilStateCreateInfo,
                    DepthTestEnable = true,
                    DepthWriteEnable = true,
                    DepthCompareOp = CompareOp.Less
                };

                var info = baseInfo;
                info.StageCount = 2;
                info.PStages = stages;
                info.PColorBlendState = &colorBlend;
                info.PMultisampleState = &multisample;
                info.PDepthStencilState = &depthStencil;
                info.RenderPass = _gbufferCompatPass;

                var result = _ctx.Api.CreateGraphicsPipelines(_ctx.Device, _ctx.PipelineCache, 1, &info,
                        null, out var pipeline);
                if (result == Result.Success)
                    _gbufferPipeline = pipeline;
                else
                    Logger.Warn("VkSceneMeshPipeline: G-buffer pipeline creation failed: {Result}", result);
            }
            finally
            {
                System.Runtime.InteropServices.Marshal.FreeHGlobal(entryPoint);
            }
        }
        catch (Exception ex)
        {
            Logger.Warn(ex, "VkSceneMeshPipeline: G-buffer pipeline creation failed");
        }
    }

    private unsafe void DestroyGBufferPipeline()
    {
        var vk = _ctx.Api;
        var device = _ctx.Device;
        if (_gbufferPipeline.Handle != 0) { vk.DestroyPipeline(device, _gbufferPipeline, null); _gbufferPipeline = default; }
        if (_gbufferCompatPass.Handle != 0) { vk.DestroyRenderPass(device, _gbufferCompatPass, null); _gbufferCompatPass = default; }
        if (_gbufferFragModule.Handle != 0) { vk.DestroyShaderModule(device, _gbufferFragModule, null); _gbufferFragModule = default; }
    }

    /// <summary>
    /// The G-buffer render pass: 3 single-sample RGBA16F color attachments,
    /// cleared and left shader-readable, plus one depth attachment in the
    /// context's depth format that is loaded and stored.
    /// </summary>
    internal static unsafe RenderPass CreateGBufferRenderPass(VkContext ctx)
    {
        var colorDesc = new AttachmentDescription
        {
            Format = Format.R16G16B16A16Sfloat,
            Samples = SampleCountFlags.Count1Bit,
            LoadOp = AttachmentLoadOp.Clear,
            StoreOp = AttachmentStoreOp.Store,
            StencilLoadOp = AttachmentLoadOp.DontCare,
            StencilStoreOp = AttachmentStoreOp.DontCare,
            InitialLayout = ImageLayout.Undefined,
            FinalLayout = ImageLayout.ShaderReadOnlyOptimal    // sampled by a later pass
        };
        var attachments = stackalloc AttachmentDescription[4];
        for (var i = 0; i < 3; i++) attachments[i] = colorDesc;
        attachments[3] = new AttachmentDescription
        {
            Format = ctx.DepthFormat,
            Samples = SampleCountFlags.Count1Bit,
            LoadOp = AttachmentLoadOp.Load,
            StoreOp = AttachmentStoreOp.Store,
            StencilLoadOp = AttachmentLoadOp.Load,
            StencilStoreOp = AttachmentStoreOp.Store,
            InitialLayout = ImageLayout.DepthStencilAttachmentOptimal,
            FinalLayout = ImageLayout.DepthStencilAttachmentOptimal
        };

        var colorRefs = stackalloc AttachmentReference[3];
        for (var i = 0; i < 3; i++) colorRefs[i] = new AttachmentReference { Attachment = (uint)i, Layout = ImageLayout.ColorAttachmentOptimal };
        var depthRef = new AttachmentReference { Attachment = 3, Layout = ImageLayout.DepthStencilAttachmentOptimal };

        var subpass = new SubpassDescription
        {
            PipelineBindPoint = PipelineBindPoint.Graphics,
            ColorAttachmentCount = 3,
            PColorAttachments = colorRefs,
            PDepthStencilAttachment = &depthRef
        };

        var dependencies = stackalloc SubpassDependency[2];
        // The incoming dependency orders earlier depth writes before this pass's depth tests and
        // color writes.
        dependencies[0] = new SubpassDependency
        {
            SrcSubpass = Vk.SubpassExternal,
            DstSubpass = 0,
            SrcStageMask = PipelineStageFlags.FragmentShaderBit | PipelineStageFlags.EarlyFragmentTestsBit
                | PipelineStageFlags.LateFragmentTestsBit | PipelineStageFlags.ColorAttachmentOutputBit,
            DstStageMask = PipelineStageFlags.EarlyFragmentTestsBit | PipelineStageFlags.LateFragmentTestsBit
                | PipelineStageFlags.ColorAttachmentOutputBit,
            SrcAccessMask = AccessFlags.DepthStencilAttachmentWriteBit,
            DstAccessMask = AccessFlags.ColorAttachmentWriteBit | AccessFlags.DepthStencilAttachmentReadBit
                | AccessFlags.DepthStencilAttachmentWriteBit
        };
        // The outgoing dependency makes the color outputs visible to shader reads in later passes.
        dependencies[1] = new SubpassDependency
        {
            SrcSubpass = 0,
            DstSubpass = Vk.SubpassExternal,
            SrcStageMask = PipelineStageFlags.LateFragmentTestsBit | PipelineStageFlags.ColorAttachmentOutputBit,
            DstStageMask = PipelineStageFlags.FragmentShaderBit | PipelineStageFlags.EarlyFragmentTestsBit
                | PipelineStageFlags.LateFragmentTestsBit,
            SrcAccessMask = AccessFlags.ColorAttachmentWriteBit | AccessFlags.DepthStencilAttachmentWriteBit,
            DstAccessMask = AccessFlags.ShaderReadBit | AccessFlags.DepthStencilAttachmentReadBit
                | AccessFlags.DepthStencilAttachmentWriteBit
        };

        var rpInfo = new RenderPassCreateInfo
        {
            SType = StructureType.RenderPassCreateInfo,
            AttachmentCount = 4,
            PAttachments = attachments,
            SubpassCount = 1,
            PSubpasses = &subpass,
            DependencyCount = 2,
            PDependencies = dependencies
        };
        var res = ctx.Api.CreateRenderPass(ctx.Device, &rpInfo, null, out var renderPass);
        if (res != Result.Success)
            throw new InvalidOperationException($"G-buffer render pass: {res}");
        return renderPass;
    }

    /// <summary>
    /// Draws one mesh into the G-buffer through the G-buffer pipeline. The
    /// packed specular value is clamped to [0, 0.75]; a negative value also
    /// sets the flag slot next to it. Returns false when the pipeline is
    /// unavailable, a batch is open, the mesh cache is disabled, the mesh has
    /// no content stamp, or its geometry cannot be resolved.
    /// </summary>
    public bool DrawGBuffer(CommandBuffer cmd, nint vertices, int vertexCount, nint indices, int indexCount,
        ref Matrix4 mvp, ref Matrix4 model, long contentStamp, float packedSpecular,
        MeshIndexRange range = default)
    {
        if (_gbufferPipeline.Handle == 0 || _inBatch || _meshCacheDisabled || contentStamp == 0)
            return false;

        if (!range.TryResolve(indexCount, out var firstIndex, out var indexCountToDraw))
            return false;

        if (!TryPrepassGeometry(vertices, vertexCount, indices, indexCount, contentStamp, range, out var geometry))
            return false;

        var vk = _ctx.Api;
        vk.CmdBindPipeline(cmd, PipelineBindPoint.Graphics, _gbufferPipeline);
        BindPrepassGeometry(cmd, geometry);

        // The push-constant block is cleared so the slots this pass leaves unset reach the shader
        // as zero rather than leftover stack bytes.
        var pc = stackalloc byte[(int)PushConstantSize];
        Unsafe.InitBlock(pc, 0, PushConstantSize);
        fixed (Matrix4* mvpPtr = &mvp) Unsafe.CopyBlock(pc, mvpPtr, 64);
        fixed (Matrix4* modelPtr = &model) Unsafe.CopyBlock(pc + 64, modelPtr, 64);
        var pcFloats = (float*)pc;
        // Float slot 47 is byte offset 188, past the two 64-byte matrices. A value of 0.9 is
        // pushed as 0.75, and -0.2 as 0 with slot 46 set to 1.
        pcFloats[47] = Math.Clamp(packedSpecular, 0f, 0.75f);
        // Slot 46 records only the sign of the raw value, because the clamp above has already
        // turned any negative value into 0.
        pcFloats[46] = packedSpecular < 0f ? 1f : 0f;
        vk.CmdPushConstants(cmd, _pipelineLayout, ShaderStageFlags.VertexBit | ShaderStageFlags.FragmentBit,
            0, PushConstantSize, pc);
        CmdDrawRange(cmd, range, geometry.FirstIndex, geometry.VertexOffset, firstIndex, indexCountToDraw);
        return true;
    }

    /// <summary>
    /// True when a payload under 4 KiB combined, drawn without a mesh list,
    /// goes through the per-frame staging buffers.
    /// </summary>
    internal static bool SmallMeshGoesThroughFrameBuffer(ulong vertSize, ulong idxSize, in MeshIndexRange range)
    {
        // The cast to object checks List for null whatever its static type is.
        return !SmallMeshPrepassDisabled
            && vertSize + idxSize < 4096 && (object?)range.List == null;
    }

    /// <summary>
    /// Resolves a mesh's bound geometry for the prepass-style pipelines.
    /// Small payloads (&lt;4 KiB combined) are staged into the per-frame
    /// buffers when SmallMeshGoesThroughFrameBuffer allows it and are refused
    /// otherwise. Larger payloads go through the content-stamp
    /// VkSceneMeshBufferCache, so a static mesh isn't restaged every frame.
    /// Returns false when geometry is unavailable to bind.
    /// </summary>
    private bool TryPrepassGeometry(nint vertices, int vertexCount, nint indices, int indexCount,
        long contentStamp, in MeshIndexRange range, out PrepassGeometry geometry)
    {
        geometry = default;
        // The vertex size is computed in int before widening, so a very large vertexCount times
        // VertexStride can overflow before the cast.
        var vertSize = (ulong)(vertexCount * VertexStride);
        // Indices are 32-bit, 4 bytes each, which matches IndexType.Uint32 in BindPrepassGeometry.
        var idxSize = (ulong)(indexCount * 4);

        // Payloads under 4 KiB are never sent to the content-stamp cache. If the frame-buffer path
        // is disabled, or the mesh has a list, the draw is refused instead.
        if (vertSize + idxSize < 4096)
        {
            if (!SmallMeshGoesThroughFrameBuffer(vertSize, idxSize, range)
                || vertices == nint.Zero || indices == nint.Zero) return false;

            // Each staged mesh is appended after the previous one in this frame. The offsets only
            // advance here and are reset in Destroy.
            var requiredVert = _vertexFrameOffset + vertSize;
            EnsureBuffer(ref _vertexBuffer, ref _vertexMemory, ref _vertexCapacity, ref _vertexMapped,
                requiredVert, BufferUsageFlags.VertexBufferBit);
            System.Buffer.MemoryCopy((void*)vertices, (void*)(_vertexMapped + (nint)_vertexFrameOffset),
                _vertexCapacity - _vertexFrameOffset, vertSize);

            var requiredIdx = _indexFrameOffset + idxSize;
            EnsureBuffer(ref _indexBuffer, ref _indexMemory, ref _indexCapacity, ref _indexMapped,
                requiredIdx, BufferUsageFlags.IndexBufferBit);
            System.Buffer.MemoryCopy((void*)indices, (void*)(_indexMapped + (nint)_indexFrameOffset),
                _indexCapacity - _indexFrameOffset, idxSize);

            geometry = new PrepassGeometry(
                _vertexBuffer, _indexBuffer,
                0,
                (uint)(_indexFrameOffset / 4),
                (int)(_vertexFrameOffset / VertexStride));

            // The offsets are advanced only after both copies succeed, so a failed mesh never
            // leaves a gap.
            _vertexFrameOffset = requiredVert;
            _indexFrameOffset = requiredIdx;
            return true;
        }

        // Larger payloads: the content-stamp cache — no per-frame restaging.
        var cacheEntry = _ctx.SceneMeshCache.GetOrCreate(contentStamp, vertices, vertSize, indices, idxSize);
        if (cacheEntry == null) return false;
        // The cached entry holds vertices and indices in one buffer. The indices start at
        // IndexByteOffset, and the vertices at 0.
        geometry = new PrepassGeometry(
            cacheEntry.Buffer, cacheEntry.Buffer,
            cacheEntry.IndexByteOffset,
            0,
            0);
        return true;
    }

    private unsafe void BindPrepassGeometry(CommandBuffer cmd, in PrepassGeometry geometry)
    {
        var vk = _ctx.Api;
        var vertexBuffer = geometry.VertexBuffer;
        // The vertex buffer is always bound at offset 0. Per-draw placement comes from the vertex
        // offset passed to the draw call.
        ulong vertexOffset = 0;
        vk.CmdBindVertexBuffers(cmd, 0, 1, &vertexBuffer, &vertexOffset);
        vk.CmdBindIndexBuffer(cmd, geometry.IndexBuffer, geometry.IndexByteOffset, IndexType.Uint32);
    }
}
