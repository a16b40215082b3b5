/*
 * Builds and runs a Vulkan graphics pipeline that composites a top layer texture over a bottom
 * layer texture, using one of many blend modes picked per draw. Create compiles the embedded GLSL
 * vertex and fragment sources, builds a two-sampler descriptor set layout, a descriptor allocator,
 * a pipeline layout with a 32-byte push constant block and the pipeline itself; Destroy releases
 * all of these and Dispose calls it once. Draw fetches a descriptor set from a cache keyed by the
 * two texture ids, pushes the mode, opacity and target rectangle, and issues a six-vertex draw
 * with no vertex buffer. A texture-eviction callback registered with the context drops cached sets
 * that name an evicted id, and InvalidateDescriptorCache empties the whole cache and resets the
 * allocator.
 */
using System;
using System.Collections.Concurrent;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using TorveRia.Common.Enums.Graphics;
using Silk.NET.Core;
using Silk.NET.Vulkan;
using NLog;
using PrimitiveTopology = Silk.NET.Vulkan.PrimitiveTopology;

namespace ValdeZa.Vulkan.VkBackend;

/// <summary>
/// Blend pipeline: composites two layer textures with a selected blend mode.
/// Uses push constants (blendMode + opacity + target rect) and two sampler2D descriptors.
/// </summary>
internal sealed class VkBlendPipeline : IDisposable
{
    /// <summary>
    /// Must equal the shader's push_constant block: eight 4-byte members (blendMode, opacity, four
    /// rect floats, two pads), so 8 × 4 = 32 bytes, and the same value is used for the range, the
    /// zeroing and the upload in Draw.
    /// </summary>
    private const uint PushConstantSize = 32; // int + float + 6×float = 32 bytes, std430 alignment

    /// <summary>
    /// Passed to the allocator as its set count; with two samplers per set this is what the 512
    /// sampler descriptors in the pool size cover (256 × 2).
    /// </summary>
    private const int MaxDescriptorSets = 256;

    private readonly VkContext _ctx;
    /// <summary>
    /// Maps a (top texture id, bottom texture id) pair to a written descriptor set. Only the ids
    /// form the key, so on a hit the views and samplers handed to Draw are not written again;
    /// entries leave only through eviction, InvalidateDescriptorCache or Destroy.
    /// </summary>
    private readonly ConcurrentDictionary<(int top, int bot), DescriptorSet> _descriptorCache = new();

    /// <summary>
    /// The pipeline handles below stay at their default (zero) value until Create succeeds, and
    /// Destroy sets them back to default after freeing them, so zero means "nothing to free".
    /// </summary>
    private PipelineLayout _pipelineLayout;
    private Pipeline _pipeline;
    private ShaderModule _vertModule;
    private ShaderModule _fragModule;
    private DescriptorSetLayout _descriptorSetLayout;
    /// <summary>
    /// Created anew in each Create call and owns the descriptor pool(s) from which every cached set
    /// comes.
    /// </summary>
    private VkDescriptorAllocator _allocator;
    private bool _disposed;
    /// <summary>
    /// One delegate instance for EvictDescriptorSet, kept so the constructor, Create and Destroy
    /// all register and unregister the same object.
    /// </summary>
    private readonly Action<int> _evictionCallback;

    /// <summary>
    /// False before Create, after Destroy, or after Create stopped on a shader compile failure;
    /// Draw checks the same handle and does nothing in those states.
    /// </summary>
    public bool IsValid => _pipeline.Handle != 0;
    public int DescriptorCacheCount => _descriptorCache.Count;

    /// <summary>
    /// Read once when the type is initialized; when the variable is exactly "1", every Draw
    /// allocates and writes a fresh set and nothing is stored in or read from _descriptorCache.
    /// </summary>
    private static readonly bool s_disableDsCache =
        Environment.GetEnvironmentVariable("LS_BLEND_DS_NOCACHE") == "1";

    /// <summary>
    /// Only stores the context and registers the eviction callback; no Vulkan object exists until
    /// Create is called with a render pass.
    /// </summary>
    public VkBlendPipeline(VkContext ctx)
    {
        _ctx = ctx ?? throw new ArgumentNullException(nameof(ctx));
        _evictionCallback = EvictDescriptorSet;
        _ctx.RegisterTextureEviction(_evictionCallback);
    }

    /// <summary>
    /// Builds all GPU objects for the given render pass. It may be called again (for example for
    /// another render pass), because it first tears everything down through Destroy. Throws
    /// InvalidOperationException if a Vulkan create call fails, and returns quietly with no
    /// pipeline if either shader fails to compile.
    /// </summary>
    public unsafe void Create(RenderPass renderPass)
    {
        // Frees any previous layout, pipeline, modules and allocator so repeated Create calls do
        // not leak, and clears cached sets that pointed into the old pool.
        Destroy();

        // Destroy() unregisters the eviction callback, so register it again.
        _ctx.RegisterTextureEviction(_evictionCallback);

        var compiler = _ctx.ShaderCompiler;

        // The vertex stage is compiled first; if it fails, nothing is created at all, not even the
        // fragment module.
        var vertResult = compiler.Compile(
            VertexShaderSource,
            ShaderStageType.VertexShader,
            Array.Empty<string>(),
            "vulkan1.3",
            "blend_vert");

        // On failure the method returns without throwing, leaving _pipeline at zero, so IsValid
        // reports false and every Draw becomes a no-op until a later Create succeeds.
        if (!vertResult.Success)
        {
            Logger.Error("VkBlendPipeline: vertex shader compile failed: {Error}", vertResult.Error);
            return;
        }

        var fragResult = compiler.Compile(
            FragmentShaderSource,
            ShaderStageType.FragmentShader,
            Array.Empty<string>(),
            "vulkan1.3",
            "blend_frag");

        // Both stages are checked before any shader module is made, so a fragment failure leaves
        // no half-built module behind.
        if (!fragResult.Success)
        {
            Logger.Error("VkBlendPipeline: fragment shader compile failed: {Error}", fragResult.Error);
            return;
        }

        // Modules are created only after both compiles succeed; Destroy later frees each one whose
        // handle is non-zero.
        _vertModule = _ctx.ShaderModuleFactory.CreateShaderModule(vertResult.Spirv);
        _fragModule = _ctx.ShaderModuleFactory.CreateShaderModule(fragResult.Spirv);

        // Descriptor set layout: 2 combined image samplers (top + bottom)
        var bindings = stackalloc DescriptorSetLayoutBinding[2];
        // Binding 0 holds the top (blend) texture and binding 1 the bottom (base) texture,
        // matching inputTextureTop and inputTextureBot in the fragment shader and the order of the
        // writes in GetOrCreateDescriptorSet.
        bindings[0] = new DescriptorSetLayoutBinding
        {
            Binding = 0,
            DescriptorType = DescriptorType.CombinedImageSampler,
            DescriptorCount = 1,
            StageFlags = ShaderStageFlags.FragmentBit
        };
        bindings[1] = new DescriptorSetLayoutBinding
        {
            Binding = 1,
            DescriptorType = DescriptorType.CombinedImageSampler,
            DescriptorCount = 1,
            StageFlags = ShaderStageFlags.FragmentBit
        };

        var layoutInfo = new DescriptorSetLayoutCreateInfo
        {
            SType = StructureType.DescriptorSetLayoutCreateInfo,
            BindingCount = 2,
            PBindings = bindings
        };

        // The layout field lives inside a heap object, so it must be pinned before its address is
        // given to Vulkan to be written.
        fixed (DescriptorSetLayout* pLayout = &_descriptorSetLayout)
        {
            var result = _ctx.Api.CreateDescriptorSetLayout(_ctx.Device, &layoutInfo, null, pLayout);
            // A failure here throws; objects already made in this call (the shader modules) stay
            // in their fields and are freed by the next Destroy.
            if (result != Result.Success)
            {
                throw new InvalidOperationException($"Failed to create blend descriptor set layout: {result}");
            }
        }

        // Descriptor pool: max 512 combined image samplers
        _allocator = new VkDescriptorAllocator(_ctx, MaxDescriptorSets, new[]
        {
            new DescriptorPoolSize
            {
                // Two combined image samplers per set, times the 256-set limit, gives this count.
                Type = DescriptorType.CombinedImageSampler,
                DescriptorCount = 512
            }
        });
        // The pool must exist before the first Draw, because GetOrCreateDescriptorSet allocates
        // from it directly.
        _allocator.CreatePrimaryPool();

        // Pipeline
        var pName = Marshal.StringToHGlobalAnsi("main");
        // The entry-point name is unmanaged memory, so the finally block frees it on both the
        // success path and every throw below.
        try
        {
            // Both stages point at the same "main" string; Vulkan reads these structures only
            // during CreateGraphicsPipelines, which is why a stack array is enough.
            var stages = stackalloc PipelineShaderStageCreateInfo[2];
            stages[0] = new PipelineShaderStageCreateInfo
            {
                SType = StructureType.PipelineShaderStageCreateInfo,
                Stage = ShaderStageFlags.VertexBit,
                Module = _vertModule,
                PName = (byte*)pName
            };
            stages[1] = new PipelineShaderStageCreateInfo
            {
                SType = StructureType.PipelineShaderStageCreateInfo,
                Stage = ShaderStageFlags.FragmentBit,
                Module = _fragModule,
                PName = (byte*)pName
            };

            // No vertex bindings or attributes: the vertex shader builds its corners from
            // gl_VertexIndex, so Draw binds no vertex buffer.
            var vertexInput = new PipelineVertexInputStateCreateInfo
            {
                SType = StructureType.PipelineVertexInputStateCreateInfo
            };

            // Six vertices as a triangle list form two triangles covering the target rectangle.
            var inputAssembly = new PipelineInputAssemblyStateCreateInfo
            {
                SType = StructureType.PipelineInputAssemblyStateCreateInfo,
                Topology = PrimitiveTopology.TriangleList,
                PrimitiveRestartEnable = new Bool32(false)
            };

            // Viewport and scissor are dynamic — each render/blit sets its own via
            // CmdSetViewport/CmdSetScissor so multiple sizes can share one pipeline.
            var viewport = new Viewport { Width = 1, Height = 1, MaxDepth = 1 };
            // These 1×1 values only fill the required counts; because viewport and scissor are
            // listed as dynamic below, Vulkan ignores them, and the caller must record
            // CmdSetViewport and CmdSetScissor before Draw.
            var scissor = new Rect2D { Extent = new Extent2D(1, 1) };
            var viewportState = new PipelineViewportStateCreateInfo
            {
                SType = StructureType.PipelineViewportStateCreateInfo,
                ViewportCount = 1,
                PViewports = &viewport,
                ScissorCount = 1,
                PScissors = &scissor
            };

            // Culling is off, so the winding of the two generated triangles does not matter.
            var rasterizer = new PipelineRasterizationStateCreateInfo
            {
                SType = StructureType.PipelineRasterizationStateCreateInfo,
                PolygonMode = PolygonMode.Fill,
                LineWidth = 1,
                CullMode = CullModeFlags.None,
                FrontFace = FrontFace.CounterClockwise
            };

            // The sample count is taken from the render pass, because the pipeline's count has to
            // agree with that pass's attachments.
            var msaa = new PipelineMultisampleStateCreateInfo
            {
                SType = StructureType.PipelineMultisampleStateCreateInfo,
                RasterizationSamples = _ctx.RenderPassSamples(renderPass)
            };

            // Fixed-function blending is off, so the fragment shader's output replaces the
            // attachment pixel directly; all compositing, including the bottom layer, happens in
            // the shader by sampling both textures.
            var colorBlendAttachment = new PipelineColorBlendAttachmentState
            {
                ColorWriteMask = ColorComponentFlags.RBit | ColorComponentFlags.GBit |
                                 ColorComponentFlags.BBit | ColorComponentFlags.ABit,
                BlendEnable = new Bool32(false) // We handle blending in the shader
            };

            var colorBlend = new PipelineColorBlendStateCreateInfo
            {
                SType = StructureType.PipelineColorBlendStateCreateInfo,
                AttachmentCount = 1,
                PAttachments = &colorBlendAttachment
            };

            // These two entries are what make the placeholder viewport and scissor above
            // irrelevant.
            var dynamicStates = stackalloc DynamicState[]
            {
                DynamicState.Viewport,
                DynamicState.Scissor
            };

            var dynamicState = new PipelineDynamicStateCreateInfo
            {
                SType = StructureType.PipelineDynamicStateCreateInfo,
                DynamicStateCount = 2,
                PDynamicStates = dynamicStates
            };

            // Push constant: offset 0, 32 bytes, vertex + fragment stages (std430: int@0, float@4, float[6]@8)
            var pushRange = new PushConstantRange
            {
                StageFlags = ShaderStageFlags.VertexBit | ShaderStageFlags.FragmentBit,
                Offset = 0,
                Size = PushConstantSize
            };

            // Pinned for the same reason as when it was created; the pipeline layout joins the one
            // descriptor set layout with the push constant range.
            fixed (DescriptorSetLayout* pDsLayout = &_descriptorSetLayout)
            {
                var pipelineLayoutInfo = new PipelineLayoutCreateInfo
                {
                    SType = StructureType.PipelineLayoutCreateInfo,
                    SetLayoutCount = 1,
                    PSetLayouts = pDsLayout,
                    PushConstantRangeCount = 1,
                    PPushConstantRanges = &pushRange
                };
                // Written in place so Destroy can find and free the layout even if pipeline
                // creation fails later.
                fixed (PipelineLayout* pLayout = &_pipelineLayout)
                {
                    var result = _ctx.Api.CreatePipelineLayout(_ctx.Device, &pipelineLayoutInfo, null, pLayout);
                    if (result != Result.Success)
                    {
                        throw new InvalidOperationException($"Failed to create blend pipeline layout: {result}");
                    }
                }
            }

            // Depth test and depth writes are off, so the quad is drawn no matter what depth
            // contents the render pass has.
            var depthStencil = new PipelineDepthStencilStateCreateInfo
            {
                SType = StructureType.PipelineDepthStencilStateCreateInfo,
                DepthTestEnable = new Bool32(false),
                DepthWriteEnable = new Bool32(false)
            };

            // The pipeline is tied to subpass 0 of this render pass; Draw must be recorded inside
            // a render pass compatible with it.
            var pipelineInfo = new GraphicsPipelineCreateInfo
            {
                SType = StructureType.GraphicsPipelineCreateInfo,
                StageCount = 2,
                PStages = stages,
                PVertexInputState = &vertexInput,
                PInputAssemblyState = &inputAssembly,
                PViewportState = &viewportState,
                PRasterizationState = &rasterizer,
                PMultisampleState = &msaa,
                PColorBlendState = &colorBlend,
                PDepthStencilState = &depthStencil,
                PDynamicState = &dynamicState,
                Layout = _pipelineLayout,
                RenderPass = renderPass,
                Subpass = 0
            };

            // _ctx.PipelineCache is passed so repeated Create calls can reuse earlier compilation
            // work kept in that cache.
            fixed (Pipeline* pPipeline = &_pipeline)
            {
                var result = _ctx.Api.CreateGraphicsPipelines(
                    _ctx.Device,
                    _ctx.PipelineCache,
                    1,
                    &pipelineInfo,
                    null,
                    pPipeline);

                if (result != Result.Success)
                {
                    throw new InvalidOperationException($"Failed to create blend pipeline: {result}");
                }
            }
        }
        finally
        {
            // Runs after pipeline creation finishes or throws, so the "main" string never outlives
            // the call that reads it.
            Marshal.FreeHGlobal(pName);
        }
    }

    /// <summary>
    /// Records one blend draw into cmd. blendMode picks the shader branch, opacity scales the top
    /// layer, and the rect is in normalized [0,1] target space, with the default (0,0)-(1,1)
    /// covering the whole viewport. topId and botId are the cache key for the descriptor set.
    /// </summary>
    public unsafe void Draw(CommandBuffer cmd, int blendMode, float opacity,
        int topId, ImageView topView, Sampler topSampler,
        int botId, ImageView botView, Sampler botSampler,
        float rectLeft = 0f, float rectTop = 0f, float rectRight = 1f, float rectBottom = 1f)
    {
        // No pipeline means Create never ran or stopped early; nothing is recorded.
        if (_pipeline.Handle == 0)
        {
            return;
        }

        var vk = _ctx.Api;

        // The set is bound as it is, so on a cache hit the views and samplers passed in this call
        // are not written to it.
        var set = GetOrCreateDescriptorSet(topId, topView, topSampler, botId, botView, botSampler);
        // A zero handle means the allocator failed (already logged); the draw is skipped rather
        // than bound with no textures.
        if (set.Handle == 0)
        {
            return;
        }

        vk.CmdBindPipeline(cmd, PipelineBindPoint.Graphics, _pipeline);
        // Binds at set index 0 with no dynamic offsets, matching the single set layout in
        // _pipelineLayout.
        vk.CmdBindDescriptorSets(cmd, PipelineBindPoint.Graphics, _pipelineLayout, 0, 1, &set, 0, null);

        // Push constants
        var pushData = stackalloc byte[32];
        // Zeroes all 32 bytes so the two shader pad floats (bytes 24–31) are never filled with
        // stack garbage.
        Unsafe.InitBlock(pushData, 0, PushConstantSize);
        // Both views alias the same buffer: slot 0 as int holds the mode at byte 0, and float
        // slots 1–5 hold opacity at byte 4 and the rect at bytes 8, 12, 16 and 20, matching the
        // std430 member order of the shader block.
        var pInt = (int*)pushData;
        var pFloat = (float*)pushData;
        pInt[0] = blendMode;
        pFloat[1] = opacity;
        pFloat[2] = rectLeft;
        pFloat[3] = rectTop;
        pFloat[4] = rectRight;
        pFloat[5] = rectBottom;
        // Pushed for both stages because the vertex shader reads the rect and the fragment shader
        // reads mode and opacity; the stage flags must match the range declared in the pipeline
        // layout.
        vk.CmdPushConstants(cmd, _pipelineLayout, ShaderStageFlags.VertexBit | ShaderStageFlags.FragmentBit, 0, PushConstantSize, pushData);

        // The names are used only in the checkpoint label below.
        string topName = _ctx.GetImageViewName(topView.Handle);
        string botName = _ctx.GetImageViewName(botView.Handle);
        // The checkpoint is recorded just before the draw so its label identifies this blend's
        // mode and textures.
        _ctx.SetCheckpoint(cmd, $"BlendPipeline draw mode={blendMode} top=0x{topView.Handle:X}[{topName}] bot=0x{botView.Handle:X}[{botName}]");
        // Six vertices, one instance, no vertex buffer: the vertex shader turns gl_VertexIndex 0–5
        // into the two triangles.
        vk.CmdDraw(cmd, 6, 1, 0, 0);
        // Reports the same vertex and instance counts as the CmdDraw just recorded.
        _ctx.TrackDrawCall(6, 1);
    }

    /// <summary>
    /// Registered with the context as the eviction callback; drops each cached pair in which the id
    /// appears as top or bottom. For example, evicting id 7 removes both (7, 3) and (3, 7). Only
    /// dictionary entries are removed; this method makes no call on the allocator.
    /// </summary>
    public void EvictDescriptorSet(int textureId)
    {
        // ConcurrentDictionary allows removing entries while it is being enumerated, so no copy of
        // the keys is taken first.
        foreach (var kvp in _descriptorCache)
        {
            if (kvp.Key.top == textureId || kvp.Key.bot == textureId)
            {
                _descriptorCache.TryRemove(kvp.Key, out _);
            }
        }
    }

    /// <summary>
    /// Drops every cached set and resets the allocator, so later Draw calls write new sets from a
    /// fresh pool.
    /// </summary>
    public void InvalidateDescriptorCache()
    {
        // The cache is emptied before the reset so no lookup can return a handle from the pool
        // that is about to be reset.
        _descriptorCache.Clear();
        // Null-conditional because the allocator exists only after Create has run.
        _allocator?.Reset();
    }

    /// <summary>
    /// Returns a set whose binding 0 samples the top texture and binding 1 the bottom, or a default
    /// (zero) set if allocation fails. When caching is on, a hit returns the stored set with no
    /// Vulkan call; a miss allocates, writes both bindings and stores the set under (topId, botId).
    /// </summary>
    private unsafe DescriptorSet GetOrCreateDescriptorSet(
        int topId, ImageView topView, Sampler topSampler,
        int botId, ImageView botView, Sampler botSampler)
    {
        var key = (topId, botId);
        // When the no-cache switch is set, lookups are skipped, so each call allocates a new set
        // from the pool.
        if (!s_disableDsCache && _descriptorCache.TryGetValue(key, out var cached))
        {
            return cached;
        }

        // Allocate from the dedicated pool
        var allocResult = _allocator.Allocate(_descriptorSetLayout, out var dSet);
        // A failed allocation is logged and turned into a zero handle, which Draw treats as "skip
        // this draw"; nothing is cached for that key, so the next call tries again.
        if (allocResult != Result.Success)
        {
            Logger.Warn("VkBlendPipeline: failed to allocate descriptor set: {Result}", allocResult);
            return default;
        }

        // Both images are declared in ShaderReadOnlyOptimal layout, so the caller must have them
        // in that layout when the command buffer runs.
        var imageInfos = stackalloc DescriptorImageInfo[2];
        imageInfos[0] = new DescriptorImageInfo
        {
            Sampler = topSampler,
            ImageView = topView,
            ImageLayout = ImageLayout.ShaderReadOnlyOptimal
        };
        imageInfos[1] = new DescriptorImageInfo
        {
            Sampler = botSampler,
            ImageView = botView,
            ImageLayout = ImageLayout.ShaderReadOnlyOptimal
        };

        // One write per binding; the image infos are on the stack because UpdateDescriptorSets
        // copies them during the call.
        var writes = stackalloc WriteDescriptorSet[2];
        writes[0] = new WriteDescriptorSet
        {
            SType = StructureType.WriteDescriptorSet,
            DstSet = dSet,
            DstBinding = 0,
            DescriptorType = DescriptorType.CombinedImageSampler,
            DescriptorCount = 1,
            PImageInfo = &imageInfos[0]
        };
        writes[1] = new WriteDescriptorSet
        {
            SType = StructureType.WriteDescriptorSet,
            DstSet = dSet,
            DstBinding = 1,
            DescriptorType = DescriptorType.CombinedImageSampler,
            DescriptorCount = 1,
            PImageInfo = &imageInfos[1]
        };

        // Logged on every descriptor write, at Info level, with set, both views and the current
        // thread id.
        Logger.Info("[DS_UPDATE] pipeline=Blend set=0x{Set:X} top=0x{Top:X} bot=0x{Bot:X} thread={Tid}",
            dSet.Handle, topView.Handle, botView.Handle, Environment.CurrentManagedThreadId);
        _ctx.RecordGpuOp($"DS_UPDATE Blend set=0x{dSet.Handle:X} top=0x{topView.Handle:X} bot=0x{botView.Handle:X}");
        // Writes both bindings in one call, on the calling thread, before the set is cached or
        // returned.
        _ctx.Api.UpdateDescriptorSets(_ctx.Device, 2, writes, 0, null);

        // The set is stored only when caching is on, so with the switch set these sets are not
        // kept in the dictionary.
        if (!s_disableDsCache)
        {
            // The indexer overwrites any entry for the same key.
            _descriptorCache[key] = dSet;
            _ctx.ReportDescriptorCacheSize("Blend", _descriptorCache.Count);
        }

        // Returned whether or not it was cached; Draw binds it at once.
        return dSet;
    }

    /// <summary>
    /// Releases every Vulkan object this class made and returns it to the pre-Create state. Each
    /// handle is checked before freeing and reset after, so calling it twice or before Create is
    /// harmless, which Create relies on when it calls Destroy first.
    /// </summary>
    public unsafe void Destroy()
    {
        // Unregistering stops eviction calls from arriving once the cache no longer matters;
        // Create registers the callback again.
        _ctx.UnregisterTextureEviction(_evictionCallback);
        // Cleared before the allocator is destroyed so no cached set handle outlives its pool.
        _descriptorCache.Clear();
        // Null-conditional because Destroy can run from Create or Dispose before any allocator
        // exists.
        _allocator?.DestroyAll();

        if (_descriptorSetLayout.Handle != 0)
        {
            _ctx.Api.DestroyDescriptorSetLayout(_ctx.Device, _descriptorSetLayout, null);
            // Resetting to default marks the handle freed, so a later Destroy, IsValid and Draw
            // all see it as gone.
            _descriptorSetLayout = default;
        }

        if (_pipeline.Handle != 0)
        {
            _ctx.Api.DestroyPipeline(_ctx.Device, _pipeline, null);
            // From here on IsValid is false and Draw returns at once.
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

    /// <summary>
    /// Runs Destroy at most once; later calls return immediately because of the _disposed flag.
    /// </summary>
    public void Dispose()
    {
        if (_disposed) return;
        // Set before Destroy, so even if Destroy throws, a second Dispose call does not try again.
        _disposed = true;
        Destroy();
    }

    /// <summary>
    /// Shared by all instances and used for compile failures, allocation warnings and descriptor
    /// update logs.
    /// </summary>
    private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

    /// <summary>
    /// Vertex shader with no vertex inputs: each of the six indices picks a corner from a fixed UV
    /// table, the two triangles being (0,0),(1,0),(1,1) and (1,1),(0,1),(0,0). The corner is mapped
    /// into the rect with mix and then to clip space by ×2−1; for a rect (0.25,0.25)-(0.75,0.75),
    /// the corner (1,1) gives x = 0.75 and a position of 0.5. The top texture spans its full [0,1]
    /// range over the rect, while the bottom is sampled at the same normalized target position, so
    /// it lines up with the whole-target bottom layer.
    /// </summary>
    private const string VertexShaderSource = @"#version 450

layout(push_constant) uniform PushConstants
{
    int   blendMode;
    float opacity;
    float rectLeft;
    float rectTop;
    float rectRight;
    float rectBottom;
    float _pad0;
    float _pad1;
} pc;

layout(location = 0) out vec2 fragTopUV;
layout(location = 1) out vec2 fragBotUV;

void main()
{
    // Standard UV corners for a quad (6 vertices = 2 triangles)
    vec2 uvs[6] = vec2[](
        vec2(0.0, 0.0),
        vec2(1.0, 0.0),
        vec2(1.0, 1.0),
        vec2(1.0, 1.0),
        vec2(0.0, 1.0),
        vec2(0.0, 0.0)
    );

    vec2 uv = uvs[gl_VertexIndex];

    // Map UV to rect position in normalized [0,1] space
    float x = mix(pc.rectLeft, pc.rectRight, uv.x);
    float y = mix(pc.rectTop, pc.rectBottom, uv.y);

    // Convert normalized to NDC [-1,1]: pos = coord * 2.0 - 1.0
    // (matches OpenGL: rect.coord * 2.0f - Vector4.One)
    gl_Position = vec4(x * 2.0 - 1.0, y * 2.0 - 1.0, 0.0, 1.0);

    // Top texture: standard [0,1] UVs (layer content fills the rect)
    fragTopUV = uv;

    // Bottom texture: sample at rect position (matches OpenGL UV2 = rect coords)
    fragBotUV = vec2(x, y);
}
";

    /// <summary>
    /// Fragment shader: samples top as blend and bottom as base, both taken as premultiplied
    /// (toStraight divides by alpha), then switches on the pushed mode; unknown codes fall back to
    /// Normal and −1 outputs top × opacity. Most separable modes return base unchanged when opacity
    /// ≤ 0 or top alpha ≤ 1e-6, return top × opacity over an empty base, and otherwise use Cp =
    /// (1−As)Dp + (1−Ad)Sp + As·Ad·F with Ap = As + Ad − As·Ad. Example, Multiply with base grey
    /// 0.5 opaque, top red opaque, opacity 0.5: F = (0.5,0,0), result (0.5,0.25,0.25,1). Hue,
    /// Saturation and Luminosity use (1−As)Dp + Sp, the mask modes only scale base, and Dissolve
    /// keeps or drops each pixel by a hash of gl_FragCoord.
    /// </summary>
    private const string FragmentShaderSource = @"#version 450

layout(push_constant) uniform PushConstants
{
    int   blendMode;
    float opacity;
    float rectLeft;
    float rectTop;
    float rectRight;
    float rectBottom;
    float _pad0;
    float _pad1;
} pc;

layout(set = 0, binding = 0) uniform sampler2D inputTextureTop;
layout(set = 0, binding = 1) uniform sampler2D inputTextureBot;

layout(location = 0) in vec2 fragTopUV;
layout(location = 1) in vec2 fragBotUV;
layout(location = 0) out vec4 FragColor;

// ── Constants & helpers ──

const float kEps = 1e-6;

vec3 toStraight(vec4 p) {
    return (p.a > kEps) ? max(p.rgb / p.a, 0.0) : vec3(0.0);
}

vec4 applyFactor(vec4 p, float f) { return vec4(p.rgb * f, p.a * f); }

float alphaOver(float As, float Ad) { return As + Ad * (1.0 - As); }

// ── Blend mode functions ──

vec4 Normal(vec4 base, vec4 blend, float opacity)
{
    if (base.a <= kEps)
        return blend * opacity;

    blend *= opacity;
    return blend + base * (1.0 - blend.a);
}

vec4 Multiply(vec4 base, vec4 blend, float opacity)
{
    if (opacity <= 0.0 || blend.a <= kEps) return base;
    if (base.a <= kEps) return blend * opacity;

    float As = blend.a * opacity;
    float Ad = base.a;
    vec3 Cs = toStraight(blend);
    vec3 Cd = toStraight(base);
    vec3 F = Cs * Cd;
    vec3 Dp = Cd * Ad;
    vec3 Sp = Cs * As;
    vec3 Cp = (1.0 - As) * Dp + (1.0 - Ad) * Sp + (As * Ad) * F;
    float Ap = As + Ad - As * Ad;
    return vec4(Cp, Ap);
}

float overlay1(float base, float blend)
{
    return (base < 0.5)
           ? (2.0 * base * blend)
           : (1.0 - 2.0 * (1.0 - base) * (1.0 - blend));
}

vec4 Overlay(vec4 base, vec4 blend, float opacity)
{
    if (opacity <= 0.0 || blend.a <= kEps) return base;
    if (base.a <= kEps) return blend * opacity;

    float As = blend.a * opacity;
    float Ad = base.a;
    vec3 Cs = toStraight(blend);
    vec3 Cd = toStraight(base);
    vec3 F;
    F.r = (Cd.r < 0.5) ? 2.0 * Cd.r * Cs.r : 1.0 - 2.0 * (1.0 - Cd.r) * (1.0 - Cs.r);
    F.g = (Cd.g < 0.5) ? 2.0 * Cd.g * Cs.g : 1.0 - 2.0 * (1.0 - Cd.g) * (1.0 - Cs.g);
    F.b = (Cd.b < 0.5) ? 2.0 * Cd.b * Cs.b : 1.0 - 2.0 * (1.0 - Cd.b) * (1.0 - Cs.b);
    vec3 Dp = Cd * Ad;
    vec3 Sp = Cs * As;
    vec3 Cp = (1.0 - As) * Dp + (1.0 - Ad) * Sp + (As * Ad) * F;
    float Ap = As + Ad - As * Ad;
    return vec4(Cp, Ap);
}

vec4 blendDifference(vec4 base, vec4 blend, float opacity)
{
    if (opacity <= 0.0 || blend.a <= kEps) return base;
    if (base.a <= kEps) return blend * opacity;

    float As = blend.a * opacity;
    float Ad = base.a;
    vec3 Cs = toStraight(blend);
    vec3 Cd = toStraight(base);
    vec3 F = abs(Cd - Cs);
    vec3 Dp = Cd * Ad;
    vec3 Sp = Cs * As;
    vec3 Cp = (1.0 - As) * Dp + (1.0 - Ad) * Sp + (As * Ad) * F;
    float Ap = As + Ad - As * Ad;
    return vec4(Cp, Ap);
}

float screen1(float Cd, float Cs) { return 1.0 - (1.0 - Cd) * (1.0 - Cs); }
vec3 screenVec3(vec3 Cd, vec3 Cs)
{
    return vec3(screen1(Cd.r, Cs.r), screen1(Cd.g, Cs.g), screen1(Cd.b, Cs.b));
}

vec4 blendScreen(vec4 base, vec4 blend, float opacity)
{
    if (opacity <= 0.0 || blend.a <= kEps) return base;
    if (base.a <= kEps) return blend * opacity;

    float As = blend.a * opacity;
    float Ad = base.a;
    vec3 Cs = toStraight(blend);
    vec3 Cd = toStraight(base);
    vec3 F = screenVec3(Cd, Cs);
    vec3 Dp = Cd * Ad;
    vec3 Sp = Cs * As;
    vec3 Cp = (1.0 - As) * Dp + (1.0 - Ad) * Sp + (As * Ad) * F;
    float Ap = As + Ad - As * Ad;
    return vec4(Cp, Ap);
}

vec4 blendLighten(vec4 base, vec4 blend, float opacity)
{
    if (opacity <= 0.0 || blend.a <= kEps) return base;
    if (base.a <= kEps) return blend * opacity;

    float As = blend.a * opacity;
    float Ad = base.a;
    vec3 Cs = toStraight(blend);
    vec3 Cd = toStraight(base);
    vec3 F = max(Cd, Cs);
    vec3 Dp = Cd * Ad;
    vec3 Sp = Cs * As;
    vec3 Cp = (1.0 - As) * Dp + (1.0 - Ad) * Sp + (As * Ad) * F;
    float Ap = As + Ad - As * Ad;
    return vec4(Cp, Ap);
}

float colorDodge1(float Cd, float Cs)
{
    if (Cs >= 1.0 - kEps) return (Cd <= kEps) ? 0.0 : 1.0;
    return clamp(Cd / (1.0 - Cs), 0.0, 1.0);
}
vec3 colorDodgeVec3(vec3 Cd, vec3 Cs)
{
    return vec3(colorDodge1(Cd.r, Cs.r), colorDodge1(Cd.g, Cs.g), colorDodge1(Cd.b, Cs.b));
}

float colorBurn1(float Cd, float Cs)
{
    if (Cs <= kEps) return (Cd >= 1.0 - kEps) ? 1.0 : 0.0;
    return clamp(1.0 - (1.0 - Cd) / Cs, 0.0, 1.0);
}
vec3 colorBurnVec3(vec3 Cd, vec3 Cs)
{
    return vec3(colorBurn1(Cd.r, Cs.r), colorBurn1(Cd.g, Cs.g), colorBurn1(Cd.b, Cs.b));
}

vec4 blendColorDodge(vec4 base, vec4 blend, float opacity)
{
    if (opacity <= 0.0 || blend.a <= kEps) return base;
    if (base.a <= kEps) return blend * opacity;

    float As = blend.a * opacity;
    float Ad = base.a;
    vec3 Cs = toStraight(blend);
    vec3 Cd = toStraight(base);
    vec3 F = colorDodgeVec3(Cd, Cs);
    vec3 Dp = Cd * Ad;
    vec3 Sp = Cs * As;
    vec3 Cp = (1.0 - As) * Dp + (1.0 - Ad) * Sp + (As * Ad) * F;
    float Ap = As + Ad - As * Ad;
    return vec4(Cp, Ap);
}

vec4 blendColorBurn(vec4 base, vec4 blend, float opacity)
{
    if (opacity <= 0.0 || blend.a <= kEps) return base;
    if (base.a <= kEps) return blend * opacity;

    float As = blend.a * opacity;
    float Ad = base.a;
    vec3 Cs = toStraight(blend);
    vec3 Cd = toStraight(base);
    vec3 F = colorBurnVec3(Cd, Cs);
    vec3 Dp = Cd * Ad;
    vec3 Sp = Cs * As;
    vec3 Cp = (1.0 - As) * Dp + (1.0 - Ad) * Sp + (As * Ad) * F;
    float Ap = As + Ad - As * Ad;
    return vec4(Cp, Ap);
}

float vividLight1(float Cd, float Cs)
{
    if (Cs <= kEps) return colorBurn1(Cd, 0.0);
    if (Cs >= 1.0 - kEps) return colorDodge1(Cd, 1.0);
    return (Cs < 0.5) ? colorBurn1(Cd, 2.0 * Cs) : colorDodge1(Cd, 2.0 * (Cs - 0.5));
}
vec3 vividLightVec(vec3 Cd, vec3 Cs)
{
    return vec3(vividLight1(Cd.r, Cs.r), vividLight1(Cd.g, Cs.g), vividLight1(Cd.b, Cs.b));
}

vec4 blendVividLight(vec4 base, vec4 blend, float opacity)
{
    if (opacity <= 0.0 || blend.a <= kEps) return base;
    if (base.a <= kEps) return blend * opacity;

    float As = blend.a * opacity;
    float Ad = base.a;
    vec3 Cs = toStraight(blend);
    vec3 Cd = toStraight(base);
    vec3 F = vividLightVec(Cd, Cs);
    F.r = (Cs.r <= kEps) ? 0.0 : (Cs.r >= 1.0 - kEps) ? 1.0 : F.r;
    F.g = (Cs.g <= kEps) ? 0.0 : (Cs.g >= 1.0 - kEps) ? 1.0 : F.g;
    F.b = (Cs.b <= kEps) ? 0.0 : (Cs.b >= 1.0 - kEps) ? 1.0 : F.b;
    vec3 Dp = Cd * Ad;
    vec3 Sp = Cs * As;
    vec3 Cp = (1.0 - As) * Dp + (1.0 - Ad) * Sp + (As * Ad) * F;
    float Ap = As + Ad - As * Ad;
    return vec4(Cp, Ap);
}

float linearBurn1(float Cd, float Cs) { return max(Cd + Cs - 1.0, 0.0); }
vec3 linearBurnVec3(vec3 Cd, vec3 Cs) { return max(Cd + Cs - vec3(1.0), vec3(0.0)); }

vec4 blendLinearBurn(vec4 base, vec4 blend, float opacity)
{
    if (opacity <= 0.0 || blend.a <= kEps) return base;
    if (base.a <= kEps) return blend * opacity;

    float As = blend.a * opacity;
    float Ad = base.a;
    vec3 Cs = toStraight(blend);
    vec3 Cd = toStraight(base);
    vec3 F = linearBurnVec3(Cd, Cs);
    vec3 Dp = Cd * Ad;
    vec3 Sp = Cs * As;
    vec3 Cp = (1.0 - As) * Dp + (1.0 - Ad) * Sp + (As * Ad) * F;
    float Ap = As + Ad - As * Ad;
    return vec4(Cp, Ap);
}

float linearDodge1(float Cd, float Cs) { return min(Cd + Cs, 1.0); }
vec3 linearDodgeVec3(vec3 Cd, vec3 Cs) { return min(Cd + Cs, vec3(1.0)); }

vec4 blendLinearDodge(vec4 base, vec4 blend, float opacity)
{
    if (opacity <= 0.0 || blend.a <= kEps) return base;
    if (base.a <= kEps) return blend * opacity;

    float As = blend.a * opacity;
    float Ad = base.a;
    vec3 Cs = toStraight(blend);
    vec3 Cd = toStraight(base);
    vec3 F = linearDodgeVec3(Cd, Cs);
    vec3 Dp = Cd * Ad;
    vec3 Sp = Cs * As;
    vec3 Cp = (1.0 - As) * Dp + (1.0 - Ad) * Sp + (As * Ad) * F;
    float Ap = As + Ad - As * Ad;
    return vec4(Cp, Ap);
}

float linearLight1(float Cd, float Cs)
{
    return (Cs < 0.5) ? linearBurn1(Cd, 2.0 * Cs) : linearDodge1(Cd, 2.0 * (Cs - 0.5));
}
vec3 linearLightVec3(vec3 Cd, vec3 Cs)
{
    return vec3(linearLight1(Cd.r, Cs.r), linearLight1(Cd.g, Cs.g), linearLight1(Cd.b, Cs.b));
}

vec4 blendLinearLight(vec4 base, vec4 blend, float opacity)
{
    if (opacity <= 0.0 || blend.a <= kEps) return base;
    if (base.a <= kEps) return blend * opacity;

    float As = blend.a * opacity;
    float Ad = base.a;
    vec3 Cs = toStraight(blend);
    vec3 Cd = toStraight(base);
    vec3 F = linearLightVec3(Cd, Cs);
    vec3 Dp = Cd * Ad;
    vec3 Sp = Cs * As;
    vec3 Cp = (1.0 - As) * Dp + (1.0 - Ad) * Sp + (As * Ad) * F;
    float Ap = As + Ad - As * Ad;
    return vec4(Cp, Ap);
}

vec4 blendHardMix(vec4 base, vec4 blend, float opacity)
{
    if (opacity <= 0.0 || blend.a <= kEps) return base;
    if (base.a <= kEps) return blend * opacity;

    float As = blend.a * opacity;
    float Ad = base.a;
    vec3 Cs = toStraight(blend);
    vec3 Cd = toStraight(base);
    vec3 vivid = vividLightVec(Cd, Cs);
    vec3 F = step(vec3(0.5), vivid);
    vec3 Dp = Cd * Ad;
    vec3 Sp = Cs * As;
    vec3 Cp = (1.0 - As) * Dp + (1.0 - Ad) * Sp + (As * Ad) * F;
    float Ap = As + Ad - As * Ad;
    return vec4(Cp, Ap);
}

vec4 Mask(vec4 base, vec4 blend, float opacity)
{
    float f = mix(1.0, blend.a, opacity);
    return applyFactor(base, f);
}

vec4 MaskInverse(vec4 base, vec4 blend, float opacity)
{
    float f = mix(1.0, 1.0 - blend.a, opacity);
    return applyFactor(base, f);
}

float lumaStraight(vec4 premul)
{
    return (premul.a > kEps) ? dot(premul.rgb / premul.a, vec3(0.299, 0.587, 0.114)) : 0.0;
}

vec4 LumaMask(vec4 base, vec4 blend, float opacity)
{
    float lum = lumaStraight(blend);
    float mask = lum * blend.a;
    float f = mix(1.0, mask, opacity);
    return vec4(base.rgb * f, base.a * f);
}

vec4 LumaMaskInverse(vec4 base, vec4 blend, float opacity)
{
    float lum = lumaStraight(blend);
    float mask = lum * blend.a;
    float f = mix(1.0, 1.0 - mask, opacity);
    return vec4(base.rgb * f, base.a * f);
}

vec4 srcOver(vec4 dst, vec4 src)
{
    return src + dst * (1.0 - src.a);
}

float rand01(vec2 p)
{
    vec3 x = fract(vec3(p.xy, p.x + p.y) * 0.1031);
    x += dot(x, x.yzx + 33.33);
    return fract((x.x + x.y) * x.z);
}

vec4 blendDissolve(vec4 base, vec4 blend, float opacity)
{
    if (opacity <= 0.0 || blend.a <= kEps) return base;

    float thresh = blend.a * opacity;
    float r = rand01(gl_FragCoord.xy);
    return (r < thresh) ? srcOver(base, blend) : base;
}

vec4 blendDarken(vec4 base, vec4 blend, float opacity)
{
    if (opacity <= 0.0 || blend.a <= kEps) return base;
    if (base.a <= kEps) return blend * opacity;

    float As = blend.a * opacity;
    float Ad = base.a;
    vec3 Cs = toStraight(blend);
    vec3 Cd = toStraight(base);
    vec3 F = min(Cd, Cs);
    vec3 Dp = Cd * Ad;
    vec3 Sp = Cs * As;
    vec3 Cp = (1.0 - As) * Dp + (1.0 - Ad) * Sp + (As * Ad) * F;
    float Ap = As + Ad - As * Ad;
    return vec4(Cp, Ap);
}

vec4 blendDarkerColor(vec4 base, vec4 blend, float opacity)
{
    if (opacity <= 0.0 || blend.a <= kEps) return base;
    if (base.a <= kEps) return blend * opacity;

    float As = blend.a * opacity;
    float Ad = base.a;
    vec3 Cs = toStraight(blend);
    vec3 Cd = toStraight(base);
    float lumB = dot(Cd, vec3(0.299, 0.587, 0.114));
    float lumS = dot(Cs, vec3(0.299, 0.587, 0.114));
    vec3 F = (lumS < lumB) ? Cs : Cd;
    vec3 Dp = Cd * Ad;
    vec3 Sp = Cs * As;
    vec3 Cp = (1.0 - As) * Dp + (1.0 - Ad) * Sp + (As * Ad) * F;
    float Ap = As + Ad - As * Ad;
    return vec4(Cp, Ap);
}

vec3 addPremult(vec3 Dp, vec3 Sp, float Ap)
{
    return min(Dp + Sp, vec3(Ap));
}

vec4 blendAdd(vec4 base, vec4 blend, float opacity)
{
    if (opacity <= 0.0 || blend.a <= kEps) return base;
    if (base.a <= kEps) return blend * opacity;

    float As = blend.a * opacity;
    float Ad = base.a;
    vec3 Cs = toStraight(blend);
    vec3 Cd = toStraight(base);
    vec3 Sp = Cs * As;
    vec3 Dp = Cd * Ad;
    float Ap = As + Ad - As * Ad;
    vec3 Cp = addPremult(Dp, Sp, Ap);
    return vec4(Cp, Ap);
}

float softLight1(float Cd, float Cs)
{
    return (Cs < 0.5)
         ? (2.0 * Cd * Cs + Cd * Cd * (1.0 - 2.0 * Cs))
         : (sqrt(Cd) * (2.0 * Cs - 1.0) + 2.0 * Cd * (1.0 - Cs));
}
vec3 softLightVec3(vec3 Cd, vec3 Cs)
{
    return vec3(softLight1(Cd.r, Cs.r), softLight1(Cd.g, Cs.g), softLight1(Cd.b, Cs.b));
}

vec4 blendSoftLight(vec4 base, vec4 blend, float opacity)
{
    if (opacity <= 0.0 || blend.a <= kEps) return base;
    if (base.a <= kEps) return blend * opacity;

    float As = blend.a * opacity;
    float Ad = base.a;
    vec3 Cs = toStraight(blend);
    vec3 Cd = toStraight(base);
    vec3 F = softLightVec3(Cd, Cs);
    vec3 Dp = Cd * Ad;
    vec3 Sp = Cs * As;
    vec3 Cp = (1.0 - As) * Dp + (1.0 - Ad) * Sp + (As * Ad) * F;
    float Ap = As + Ad - As * Ad;
    return vec4(Cp, Ap);
}

float overlayHard(float base, float blend) { return overlay1(blend, base); }
vec3 hardLightVec3(vec3 Cd, vec3 Cs)
{
    return vec3(overlayHard(Cd.r, Cs.r), overlayHard(Cd.g, Cs.g), overlayHard(Cd.b, Cs.b));
}

vec4 blendHardLight(vec4 base, vec4 blend, float opacity)
{
    if (opacity <= 0.0 || blend.a <= kEps) return base;
    if (base.a <= kEps) return blend * opacity;

    float As = blend.a * opacity;
    float Ad = base.a;
    vec3 Cs = toStraight(blend);
    vec3 Cd = toStraight(base);
    vec3 F = hardLightVec3(Cd, Cs);
    vec3 Dp = Cd * Ad;
    vec3 Sp = Cs * As;
    vec3 Cp = (1.0 - As) * Dp + (1.0 - Ad) * Sp + (As * Ad) * F;
    float Ap = As + Ad - As * Ad;
    return vec4(Cp, Ap);
}

float pinLight1(float Cd, float Cs)
{
    return (Cs < 0.5) ? min(Cd, 2.0 * Cs) : max(Cd, 2.0 * (Cs - 0.5));
}
vec3 pinLightVec3(vec3 Cd, vec3 Cs)
{
    return vec3(pinLight1(Cd.r, Cs.r), pinLight1(Cd.g, Cs.g), pinLight1(Cd.b, Cs.b));
}

vec4 blendPinLight(vec4 base, vec4 blend, float opacity)
{
    if (opacity <= 0.0 || blend.a <= kEps) return base;
    if (base.a <= kEps) return blend * opacity;

    float As = blend.a * opacity;
    float Ad = base.a;
    vec3 Cs = toStraight(blend);
    vec3 Cd = toStraight(base);
    vec3 F = pinLightVec3(Cd, Cs);
    vec3 Dp = Cd * Ad;
    vec3 Sp = Cs * As;
    vec3 Cp = (1.0 - As) * Dp + (1.0 - Ad) * Sp + (As * Ad) * F;
    float Ap = As + Ad - As * Ad;
    return vec4(Cp, Ap);
}

vec3 exclusionVec3(vec3 Cd, vec3 Cs) { return Cd + Cs - 2.0 * Cd * Cs; }

vec4 blendExclusion(vec4 base, vec4 blend, float opacity)
{
    if (opacity <= 0.0 || blend.a <= kEps) return base;
    if (base.a <= kEps) return blend * opacity;

    float As = blend.a * opacity;
    float Ad = base.a;
    vec3 Cs = toStraight(blend);
    vec3 Cd = toStraight(base);
    vec3 F = exclusionVec3(Cd, Cs);
    vec3 Dp = Cd * Ad;
    vec3 Sp = Cs * As;
    vec3 Cp = (1.0 - As) * Dp + (1.0 - Ad) * Sp + (As * Ad) * F;
    float Ap = As + Ad - As * Ad;
    return vec4(Cp, Ap);
}

vec3 subtractVec3(vec3 Cd, vec3 Cs) { return max(Cd - Cs, vec3(0.0)); }

vec4 blendSubtract(vec4 base, vec4 blend, float opacity)
{
    if (opacity <= 0.0 || blend.a <= kEps) return base;
    if (base.a <= kEps) return blend * opacity;

    float As = blend.a * opacity;
    float Ad = base.a;
    vec3 Cs = toStraight(blend);
    vec3 Cd = toStraight(base);
    vec3 F = subtractVec3(Cd, Cs);
    vec3 Dp = Cd * Ad;
    vec3 Sp = Cs * As;
    vec3 Cp = (1.0 - As) * Dp + (1.0 - Ad) * Sp + (As * Ad) * F;
    float Ap = As + Ad - As * Ad;
    return vec4(Cp, Ap);
}

vec3 divideVec3(vec3 Cd, vec3 Cs) { return clamp(Cd / max(Cs, vec3(kEps)), 0.0, 1.0); }

vec4 blendDivide(vec4 base, vec4 blend, float opacity)
{
    if (opacity <= 0.0 || blend.a <= kEps) return base;
    if (base.a <= kEps) return blend * opacity;

    float As = blend.a * opacity;
    float Ad = base.a;
    vec3 Cs = toStraight(blend);
    vec3 Cd = toStraight(base);
    vec3 F = divideVec3(Cd, Cs);
    vec3 Dp = Cd * Ad;
    vec3 Sp = Cs * As;
    vec3 Cp = (1.0 - As) * Dp + (1.0 - Ad) * Sp + (As * Ad) * F;
    float Ap = As + Ad - As * Ad;
    return vec4(Cp, Ap);
}

// ── HSL blend modes ──

float HueToRGB(float f1, float f2, float hue)
{
    if (hue < 0.0) hue += 1.0;
    else if (hue > 1.0) hue -= 1.0;
    float res;
    if ((6.0 * hue) < 1.0)
        res = f1 + (f2 - f1) * 6.0 * hue;
    else if ((2.0 * hue) < 1.0)
        res = f2;
    else if ((3.0 * hue) < 2.0)
        res = f1 + (f2 - f1) * ((2.0 / 3.0) - hue) * 6.0;
    else
        res = f1;
    return res;
}

vec3 RGBToHSL(vec3 color)
{
    vec3 hsl;
    float fmin = min(min(color.r, color.g), color.b);
    float fmax = max(max(color.r, color.g), color.b);
    float delta = fmax - fmin;
    hsl.z = (fmax + fmin) / 2.0;
    if (delta == 0.0)
    {
        hsl.x = 0.0;
        hsl.y = 0.0;
    }
    else
    {
        if (hsl.z < 0.5) hsl.y = delta / (fmax + fmin);
        else hsl.y = delta / (2.0 - fmax - fmin);
        float deltaR = (((fmax - color.r) / 6.0) + (delta / 2.0)) / delta;
        float deltaG = (((fmax - color.g) / 6.0) + (delta / 2.0)) / delta;
        float deltaB = (((fmax - color.b) / 6.0) + (delta / 2.0)) / delta;
        if (color.r == fmax) hsl.x = deltaB - deltaG;
        else if (color.g == fmax) hsl.x = (1.0 / 3.0) + deltaR - deltaB;
        else if (color.b == fmax) hsl.x = (2.0 / 3.0) + deltaG - deltaR;
        if (hsl.x < 0.0) hsl.x += 1.0;
        else if (hsl.x > 1.0) hsl.x -= 1.0;
    }
    return hsl;
}

vec3 HSLToRGB(vec3 hsl)
{
    vec3 rgb;
    if (hsl.y == 0.0)
    {
        rgb = vec3(hsl.z);
    }
    else
    {
        float f2;
        if (hsl.z < 0.5) f2 = hsl.z * (1.0 + hsl.y);
        else f2 = (hsl.z + hsl.y) - (hsl.y * hsl.z);
        float f1 = 2.0 * hsl.z - f2;
        rgb.r = HueToRGB(f1, f2, hsl.x + (1.0 / 3.0));
        rgb.g = HueToRGB(f1, f2, hsl.x);
        rgb.b = HueToRGB(f1, f2, hsl.x - (1.0 / 3.0));
    }
    return rgb;
}

vec3 BlendHue(vec3 base, vec3 blend)
{
    vec3 baseHSL = RGBToHSL(base);
    return HSLToRGB(vec3(RGBToHSL(blend).r, baseHSL.g, baseHSL.b));
}

vec3 BlendSaturation(vec3 base, vec3 blend)
{
    vec3 baseHSL = RGBToHSL(base);
    return HSLToRGB(vec3(baseHSL.r, RGBToHSL(blend).g, baseHSL.b));
}

vec3 BlendColor(vec3 base, vec3 blend)
{
    vec3 blendHSL = RGBToHSL(blend);
    return HSLToRGB(vec3(blendHSL.r, blendHSL.g, RGBToHSL(base).b));
}

vec3 BlendLuminosity(vec3 base, vec3 blend)
{
    vec3 baseHSL = RGBToHSL(base);
    return HSLToRGB(vec3(baseHSL.r, baseHSL.g, RGBToHSL(blend).b));
}

float lum(vec3 c) { return dot(c, vec3(0.299, 0.587, 0.114)); }
float satHSL(vec3 c) { return max(c.r, max(c.g, c.b)) - min(c.r, min(c.g, c.b)); }

vec3 clipColor(vec3 c)
{
    float L = lum(c);
    float n = min(min(c.r, c.g), c.b);
    float x = max(max(c.r, c.g), c.b);
    if (n < 0.0) c = L + (c - L) * L / (L - n);
    if (x > 1.0) c = L + (c - L) * (1.0 - L) / (x - L);
    return clamp(c, 0.0, 1.0);
}

vec3 setLum(vec3 c, float Ldst) { return clipColor(c + (Ldst - lum(c))); }

vec3 setSat(vec3 c, float Snew)
{
    float cmin = min(c.r, min(c.g, c.b));
    float cmax = max(c.r, max(c.g, c.b));
    if (cmax - cmin <= kEps) return c;
    float cmid = c.r + c.g + c.b - cmin - cmax;
    float scale = Snew / (cmax - cmin);
    float newMax = Snew;
    float newMin = 0.0;
    float newMid = (cmid - cmin) * scale;
    vec3 res;
    res.r = (c.r == cmax) ? newMax : (c.r == cmin) ? newMin : newMid;
    res.g = (c.g == cmax) ? newMax : (c.g == cmin) ? newMin : newMid;
    res.b = (c.b == cmax) ? newMax : (c.b == cmin) ? newMin : newMid;
    return clipColor(res);
}

vec4 blendHue(vec4 base, vec4 blend, float opacity)
{
    if (opacity <= 0.0 || blend.a <= kEps) return base;
    if (base.a <= kEps) return blend * opacity;

    float As = blend.a * opacity;
    float Ad = base.a;
    vec3 Cs = toStraight(blend);
    vec3 Cd = toStraight(base);
    vec3 Ch = BlendHue(Cd, Cs);
    Ch = setLum(Ch, lum(Cd));
    vec3 Sp = Ch * As;
    vec3 Dp = Cd * Ad;
    float Ar = As + Ad - As * Ad;
    vec3 Cr = (1.0 - As) * Dp + Sp;
    return vec4(Cr, Ar);
}

vec4 blendSaturation(vec4 base, vec4 blend, float opacity)
{
    if (opacity <= 0.0 || blend.a <= kEps) return base;
    if (base.a <= kEps) return blend * opacity;

    float As = blend.a * opacity;
    float Ad = base.a;
    vec3 Cs = toStraight(blend);
    vec3 Cd = toStraight(base);
    vec3 Csat = setLum(setSat(Cd, satHSL(Cs)), lum(Cd));
    vec3 Sp = Csat * As;
    vec3 Dp = Cd * Ad;
    float Ar = As + Ad - As * Ad;
    vec3 Cr = (1.0 - As) * Dp + Sp;
    return vec4(Cr, Ar);
}

vec4 blendColor(vec4 base, vec4 blend, float opacity)
{
    if (opacity <= 0.0 || blend.a <= kEps) return base;
    if (base.a <= kEps) return blend * opacity;

    float As = blend.a * opacity;
    float Ad = base.a;
    vec3 Cs = toStraight(blend);
    vec3 Cd = toStraight(base);
    vec3 F = setLum(Cs, lum(Cd));
    vec3 Dp = Cd * Ad;
    vec3 Sp = Cs * As;
    vec3 Cp = (1.0 - As) * Dp + (1.0 - Ad) * Sp + (As * Ad) * F;
    float Ap = As + Ad - As * Ad;
    return vec4(Cp, Ap);
}

vec4 blendLuminosity(vec4 base, vec4 blend, float opacity)
{
    if (opacity <= 0.0 || blend.a <= kEps) return base;
    if (base.a <= kEps) return blend * opacity;

    float As = blend.a * opacity;
    float Ad = base.a;
    vec3 Cs = toStraight(blend);
    vec3 Cd = toStraight(base);
    vec3 Cl = setLum(Cd, lum(Cs));
    vec3 Sp = Cl * As;
    vec3 Dp = Cd * Ad;
    float Ar = As + Ad - As * Ad;
    vec3 Cr = (1.0 - As) * Dp + Sp;
    return vec4(Cr, Ar);
}

vec4 blendLighterColor(vec4 base, vec4 blend, float opacity)
{
    if (opacity <= 0.0 || blend.a <= kEps) return base;
    if (base.a <= kEps) return blend * opacity;

    float As = blend.a * opacity;
    float Ad = base.a;
    vec3 Cs = toStraight(blend);
    vec3 Cd = toStraight(base);
    float lumB = dot(Cd, vec3(0.299, 0.587, 0.114));
    float lumS = dot(Cs, vec3(0.299, 0.587, 0.114));
    vec3 F = (lumS > lumB) ? Cs : Cd;
    vec3 Dp = Cd * Ad;
    vec3 Sp = Cs * As;
    vec3 Cp = (1.0 - As) * Dp + (1.0 - Ad) * Sp + (As * Ad) * F;
    float Ap = As + Ad - As * Ad;
    return vec4(Cp, Ap);
}

// ── Main ──

void main()
{
    vec4 blend = texture(inputTextureTop, fragTopUV);
    vec4 base  = texture(inputTextureBot, fragBotUV);
    float opacity = pc.opacity;
    int blendMode = pc.blendMode;

    vec4 result = vec4(0.0);

    switch (blendMode)
    {
        case 0:   result = Normal(base, blend, opacity); break;
        case 10:  result = Multiply(base, blend, opacity); break;
        case 20:  result = Overlay(base, blend, opacity); break;
        case 31:  result = blendDifference(base, blend, opacity); break;
        case 32:  result = blendScreen(base, blend, opacity); break;
        case 33:  result = blendLighten(base, blend, opacity); break;
        case 34:  result = blendColorBurn(base, blend, opacity); break;
        case 35:  result = blendColorDodge(base, blend, opacity); break;
        case 36:  result = blendVividLight(base, blend, opacity); break;
        case 37:  result = blendLinearLight(base, blend, opacity); break;
        case 38:  result = blendLinearBurn(base, blend, opacity); break;
        case 39:  result = blendLinearDodge(base, blend, opacity); break;
        case 40:  result = blendHardMix(base, blend, opacity); break;
        case 50:  result = Mask(base, blend, opacity); break;
        case 60:  result = MaskInverse(base, blend, opacity); break;
        case 70:  result = LumaMask(base, blend, opacity); break;
        case 80:  result = LumaMaskInverse(base, blend, opacity); break;
        case 100: result = blendDissolve(base, blend, opacity); break;
        case 101: result = blendDarken(base, blend, opacity); break;
        case 102: result = blendDarkerColor(base, blend, opacity); break;
        case 103: result = blendAdd(base, blend, opacity); break;
        case 104: result = blendSoftLight(base, blend, opacity); break;
        case 105: result = blendHardLight(base, blend, opacity); break;
        case 106: result = blendPinLight(base, blend, opacity); break;
        case 107: result = blendExclusion(base, blend, opacity); break;
        case 108: result = blendSubtract(base, blend, opacity); break;
        case 109: result = blendDivide(base, blend, opacity); break;
        case 110: result = blendHue(base, blend, opacity); break;
        case 111: result = blendSaturation(base, blend, opacity); break;
        case 112: result = blendColor(base, blend, opacity); break;
        case 113: result = blendLuminosity(base, blend, opacity); break;
        case 114: result = blendLighterColor(base, blend, opacity); break;
        case -1:  result = blend * opacity; break; // passthrough: top * opacity, ignore bottom
        default:  result = Normal(base, blend, opacity); break;
    }

    FragColor = result;
}
";
}
