/*
 * Builds and holds the Vulkan objects for drawing text as alpha-blended textured triangles. Create
 * compiles the two GLSL constants at runtime, then makes a one-binding descriptor set layout, a
 * 16-set descriptor pool, a pipeline layout with a 64-byte vertex push constant, and a graphics
 * pipeline for the given render pass. Draw binds that pipeline and a per-font-texture-id
 * descriptor set taken from a cache, pushes the MVP matrix and records one non-indexed draw. The
 * context calls EvictDescriptorSet with a texture id, which drops and frees that id's cached set.
 * Draw records nothing until Create has produced a pipeline.
 */
using System;
using System.Collections.Concurrent;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using TorveRia.Common.Enums.Graphics;
using NLog;
using OpenTK.Mathematics;
using Silk.NET.Core;
using Silk.NET.Vulkan;
using VkBuffer = Silk.NET.Vulkan.Buffer;
using VkDevice = Silk.NET.Vulkan.Device;
using VkFormat = Silk.NET.Vulkan.Format;
using PrimitiveTopology = Silk.NET.Vulkan.PrimitiveTopology;
using BlendFactor = Silk.NET.Vulkan.BlendFactor;

namespace ValdeZa.Vulkan.VkBackend;

/// <summary>
/// Пайплайн и ресурсы для отрисовки текста фикстур (FixtureText).
/// </summary>
internal sealed class VkFixtureTextPipeline : IDisposable
{
    private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

    /// <summary>
    /// Matches the mat4 uMvp block in the vertex shader; Draw copies exactly this many bytes from
    /// the Matrix4, and the pipeline layout declares the same range.
    /// </summary>
    private const uint PushConstantSize = 64u; // mat4 mvp
    /// <summary>
    /// Caps both the pool's set count and its sampler descriptor count, so at most 16 distinct font
    /// texture ids can hold a set at once; a 17th allocation fails until an eviction frees one.
    /// </summary>
    private const int MaxDescriptorSets = 16;

    private readonly VkContext _ctx;

    private PipelineLayout _pipelineLayout;
    private Pipeline _pipeline;
    private ShaderModule _vertModule;
    private ShaderModule _fragModule;
    private DescriptorSetLayout _descriptorSetLayout;
    private DescriptorPool _descriptorPool;
    private bool _disposed;

    /// <summary>
    /// Maps a font texture id to its allocated set; the view and sampler passed the first time an
    /// id is seen stay bound until that id is evicted, even if later Draw calls pass different
    /// ones.
    /// </summary>
    private readonly ConcurrentDictionary<int, DescriptorSet> _descriptorCache = new();

    /// <summary>
    /// Zero while Create has not run, returned early on a shader compile error, or failed, and
    /// again after Destroy.
    /// </summary>
    public bool IsValid => _pipeline.Handle != 0;

    public int DescriptorCacheCount => _descriptorCache.Count;

    /// <summary>
    /// One delegate instance, used both to register with the context and to unregister from it.
    /// </summary>
    private readonly System.Action<int> _evictionCallback;

    public VkFixtureTextPipeline(VkContext ctx)
    {
        _ctx = ctx ?? throw new ArgumentNullException(nameof(ctx));
        _evictionCallback = EvictDescriptorSet;
        // Registered here so evictions are received even before Create runs.
        _ctx.RegisterTextureEviction(_evictionCallback);
    }

    public unsafe void Create(RenderPass renderPass)
    {
        // Releases any objects from an earlier Create, e.g. when rebuilding for another render
        // pass; Destroy also unregisters the eviction callback, which is why it is registered
        // again on the next line.
        Destroy();

        _ctx.RegisterTextureEviction(_evictionCallback);

        // On a compile error of either shader the error is logged and Create returns without
        // throwing, leaving IsValid false; no shader module is created unless both compiles
        // succeed.
        var compiler = _ctx.ShaderCompiler;
        var vertResult = compiler.Compile(
            VertexShaderSource,
            ShaderStageType.Vertex,
            Array.Empty<string>(),
            "vulkan1.3",
            "fixture_text_vert");
        if (!vertResult.Success)
        {
            Logger.Error("VkFixtureTextPipeline: vertex shader compile failed: {Error}", vertResult.Error);
            return;
        }

        var fragResult = compiler.Compile(
            FragmentShaderSource,
            ShaderStageType.Fragment,
            Array.Empty<string>(),
            "vulkan1.3",
            "fixture_text_frag");
        if (!fragResult.Success)
        {
            Logger.Error("VkFixtureTextPipeline: fragment shader compile failed: {Error}", fragResult.Error);
            return;
        }

        _vertModule = _ctx.ShaderModuleFactory.CreateShaderModule(vertResult.Spirv);
        _fragModule = _ctx.ShaderModuleFactory.CreateShaderModule(fragResult.Spirv);

        // A single combined image sampler at binding 0, read only by the fragment shader as uFont.
        var samplerBinding = new DescriptorSetLayoutBinding
        {
            Binding = 0,
            DescriptorType = DescriptorType.CombinedImageSampler,
            DescriptorCount = 1,
            StageFlags = ShaderStageFlags.FragmentBit
        };

        var descriptorLayoutInfo = new DescriptorSetLayoutCreateInfo
        {
            SType = StructureType.DescriptorSetLayoutCreateInfo,
            BindingCount = 1,
            PBindings = &samplerBinding
        };

        // The field lives in a heap object, so it is pinned while Vulkan writes the new handle
        // through the pointer.
        fixed (DescriptorSetLayout* dsPtr = &_descriptorSetLayout)
        {
            var result = _ctx.Api.CreateDescriptorSetLayout(_ctx.Device, &descriptorLayoutInfo, null, dsPtr);
            if (result != Result.Success)
                throw new InvalidOperationException($"Failed to create fixture text descriptor set layout: {result}");
        }

        var poolSize = new DescriptorPoolSize
        {
            Type = DescriptorType.CombinedImageSampler,
            DescriptorCount = MaxDescriptorSets
        };

        // FreeDescriptorSetBit is what allows single sets to be freed on eviction; without it
        // Vulkan only releases sets by resetting or destroying the whole pool.
        var poolInfo = new DescriptorPoolCreateInfo
        {
            SType = StructureType.DescriptorPoolCreateInfo,
            Flags = DescriptorPoolCreateFlags.FreeDescriptorSetBit,
            MaxSets = MaxDescriptorSets,
            PoolSizeCount = 1,
            PPoolSizes = &poolSize
        };

        fixed (DescriptorPool* poolPtr = &_descriptorPool)
        {
            var result = _ctx.Api.CreateDescriptorPool(_ctx.Device, &poolInfo, null, poolPtr);
            if (result != Result.Success)
                throw new InvalidOperationException($"Failed to create fixture text descriptor pool: {result}");
        }

        // Unmanaged ANSI copy of the entry point name used by both stages; the finally block frees
        // it after pipeline creation, also when a creation call throws.
        var entryPtr = Marshal.StringToHGlobalAnsi("main");
        try
        {
            var stages = stackalloc PipelineShaderStageCreateInfo[2];
            stages[0] = new PipelineShaderStageCreateInfo
            {
                SType = StructureType.PipelineShaderStageCreateInfo,
                Stage = ShaderStageFlags.VertexBit,
                Module = _vertModule,
                PName = (byte*)entryPtr
            };
            stages[1] = new PipelineShaderStageCreateInfo
            {
                SType = StructureType.PipelineShaderStageCreateInfo,
                Stage = ShaderStageFlags.FragmentBit,
                Module = _fragModule,
                PName = (byte*)entryPtr
            };

            // One interleaved 16-byte vertex: position at offset 0 and texture coordinate at
            // offset 8, both two 32-bit floats, matching inPos and inUv; a quad drawn as two
            // triangles takes 6 vertices, 96 bytes.
            var bindingDescription = new VertexInputBindingDescription
            {
                Binding = 0,
                Stride = 16, // vec2 pos + vec2 uv
                InputRate = VertexInputRate.Vertex
            };

            var attrs = stackalloc VertexInputAttributeDescription[2];
            attrs[0] = new VertexInputAttributeDescription
            {
                Binding = 0,
                Location = 0,
                Format = VkFormat.R32G32Sfloat,
                Offset = 0
            };
            attrs[1] = new VertexInputAttributeDescription
            {
                Binding = 0,
                Location = 1,
                Format = VkFormat.R32G32Sfloat,
                Offset = 8
            };

            var vertexInput = new PipelineVertexInputStateCreateInfo
            {
                SType = StructureType.PipelineVertexInputStateCreateInfo,
                VertexBindingDescriptionCount = 1,
                PVertexBindingDescriptions = &bindingDescription,
                VertexAttributeDescriptionCount = 2,
                PVertexAttributeDescriptions = attrs
            };

            var inputAssembly = new PipelineInputAssemblyStateCreateInfo
            {
                SType = StructureType.PipelineInputAssemblyStateCreateInfo,
                Topology = PrimitiveTopology.TriangleList,
                PrimitiveRestartEnable = false
            };

            // Placeholder 1x1 values: viewport and scissor are dynamic states below, and Draw sets
            // neither, so the caller must have set both on the command buffer first.
            var viewport = new Viewport { Width = 1, Height = 1, MaxDepth = 1f };
            var scissor = new Rect2D { Extent = new Extent2D(1, 1) };

            var viewportState = new PipelineViewportStateCreateInfo
            {
                SType = StructureType.PipelineViewportStateCreateInfo,
                ViewportCount = 1,
                PViewports = &viewport,
                ScissorCount = 1,
                PScissors = &scissor
            };

            // Culling is off, so the winding order of the glyph triangles does not matter.
            var rasterizer = new PipelineRasterizationStateCreateInfo
            {
                SType = StructureType.PipelineRasterizationStateCreateInfo,
                PolygonMode = PolygonMode.Fill,
                LineWidth = 1,
                CullMode = CullModeFlags.None,
                FrontFace = FrontFace.CounterClockwise
            };

            // Uses the render pass's sample count, as a pipeline must match the sample count of
            // the subpass it is bound in.
            var multisampling = new PipelineMultisampleStateCreateInfo
            {
                SType = StructureType.PipelineMultisampleStateCreateInfo,
                RasterizationSamples = _ctx.RenderPassSamples(renderPass)
            };

            // Standard alpha blending: with the shader's white output and a glyph alpha of 0.25
            // over destination colour d, each colour channel becomes 0.25 + 0.75·d.
            var colorBlendAttachment = new PipelineColorBlendAttachmentState
            {
                ColorWriteMask = ColorComponentFlags.RBit | ColorComponentFlags.GBit | ColorComponentFlags.BBit | ColorComponentFlags.ABit,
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

            var dynamicStates = stackalloc DynamicState[2];
            dynamicStates[0] = DynamicState.Viewport;
            dynamicStates[1] = DynamicState.Scissor;

            var dynamicState = new PipelineDynamicStateCreateInfo
            {
                SType = StructureType.PipelineDynamicStateCreateInfo,
                DynamicStateCount = 2,
                PDynamicStates = dynamicStates
            };

            // The 64 bytes are visible to the vertex stage only, starting at offset 0.
            var pushRange = new PushConstantRange
            {
                StageFlags = ShaderStageFlags.VertexBit,
                Offset = 0,
                Size = PushConstantSize
            };

            // Pinned again because PSetLayouts points at the field itself.
            fixed (DescriptorSetLayout* dsPtr = &_descriptorSetLayout)
            {
                var layoutInfo = new PipelineLayoutCreateInfo
                {
                    SType = StructureType.PipelineLayoutCreateInfo,
                    SetLayoutCount = 1,
                    PSetLayouts = dsPtr,
                    PushConstantRangeCount = 1,
                    PPushConstantRanges = &pushRange
                };

                fixed (PipelineLayout* layoutPtr = &_pipelineLayout)
                {
                    var result = _ctx.Api.CreatePipelineLayout(_ctx.Device, &layoutInfo, null, layoutPtr);
                    if (result != Result.Success)
                        throw new InvalidOperationException($"Failed to create fixture text pipeline layout: {result}");
                }
            }

            // Depth is neither tested nor written, so text lands on top of whatever the attachment
            // already holds.
            var depthStencil = new PipelineDepthStencilStateCreateInfo
            {
                SType = StructureType.PipelineDepthStencilStateCreateInfo,
                DepthTestEnable = false,
                DepthWriteEnable = false
            };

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

            fixed (Pipeline* pipelinePtr = &_pipeline)
            {
                // A failure here throws; objects created earlier stay in their fields and are
                // released by the next Destroy.
                var result = _ctx.Api.CreateGraphicsPipelines(
                    _ctx.Device,
                    _ctx.PipelineCache,
                    1,
                    &pipelineInfo,
                    null,
                    pipelinePtr);

                if (result != Result.Success)
                    throw new InvalidOperationException($"Failed to create fixture text pipeline: {result}");
            }
        }
        finally
        {
            Marshal.FreeHGlobal(entryPtr);
        }
    }

    public unsafe void Draw(
        CommandBuffer cmd,
        Matrix4 mvp,
        VkBuffer vertexBuffer,
        int vertexCount,
        int fontTextureId,
        ImageView fontView,
        Sampler fontSampler)
    {
        // A missing pipeline, vertex buffer or vertex count means nothing to draw, so nothing is
        // recorded.
        if (_pipeline.Handle == 0 || vertexBuffer.Handle == 0 || vertexCount == 0)
            return;

        // Without a view or sampler no valid descriptor could be written, so the draw is skipped.
        if (fontView.Handle == 0 || fontSampler.Handle == 0)
            return;

        var api = _ctx.Api;
        // A zero handle here means allocation failed, typically because all 16 sets are in use,
        // and the draw is skipped.
        var set = GetOrCreateDescriptorSet(fontTextureId, fontView, fontSampler);
        if (set.Handle == 0)
            return;

        api.CmdBindPipeline(cmd, PipelineBindPoint.Graphics, _pipeline);
        // Local copies give addressable values for the pointer parameters.
        var s = set;
        api.CmdBindDescriptorSets(cmd, PipelineBindPoint.Graphics, _pipelineLayout, 0, 1, &s, 0, null);

        var buf = vertexBuffer;
        ulong offset = 0;
        api.CmdBindVertexBuffers(cmd, 0, 1, &buf, &offset);

        // The matrix is copied byte for byte, in Matrix4's memory layout, into a 64-byte stack
        // buffer and pushed as uMvp.
        var pc = stackalloc byte[(int)PushConstantSize];
        Unsafe.CopyBlock(pc, &mvp, PushConstantSize);
        api.CmdPushConstants(cmd, _pipelineLayout, ShaderStageFlags.VertexBit, 0, PushConstantSize, pc);

        // One instance from vertex 0; a triangle list uses whole groups of 3, so e.g. 7 vertices
        // draw 2 triangles.
        api.CmdDraw(cmd, (uint)vertexCount, 1, 0, 0);
    }

    private unsafe DescriptorSet GetOrCreateDescriptorSet(int textureId, ImageView imageView, Sampler sampler)
    {
        // A hit returns at once, without comparing the passed view and sampler to those already
        // written.
        if (_descriptorCache.TryGetValue(textureId, out var cached))
            return cached;

        var setLayout = _descriptorSetLayout;
        var allocInfo = new DescriptorSetAllocateInfo
        {
            SType = StructureType.DescriptorSetAllocateInfo,
            DescriptorPool = _descriptorPool,
            DescriptorSetCount = 1,
            PSetLayouts = &setLayout
        };

        DescriptorSet set;
        // Fails once the pool's 16 sets are live; the warning is logged and a default set
        // returned, which Draw treats as skip.
        var result = _ctx.Api.AllocateDescriptorSets(_ctx.Device, &allocInfo, &set);
        if (result != Result.Success)
        {
            Logger.Warn("VkFixtureTextPipeline: failed to allocate descriptor set: {Result}", result);
            return default;
        }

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
            DstArrayElement = 0,
            DescriptorType = DescriptorType.CombinedImageSampler,
            DescriptorCount = 1,
            PImageInfo = &imageInfo
        };

        // The set is written immediately after allocation, before it is cached or bound.
        _ctx.Api.UpdateDescriptorSets(_ctx.Device, 1, &write, 0, null);
        _descriptorCache[textureId] = set;
        _ctx.ReportDescriptorCacheSize("FixtureText", _descriptorCache.Count);
        return set;
    }

    /// <summary>
    /// Invalidates the cached combined image sampler set for this texture.
    /// </summary>
    public void EvictDescriptorSet(int textureId)
    {
        // With no pool there is nothing to free into, so the call does nothing.
        if (_descriptorPool.Handle == 0)
            return;

        // Only a cached, non-zero set is removed and handed to the context's
        // DeferFreeDescriptorSet along with its pool.
        if (_descriptorCache.TryRemove(textureId, out var set) && set.Handle != 0)
            _ctx.DeferFreeDescriptorSet(_descriptorPool, set);
    }

    public unsafe void Destroy()
    {
        // Unregistered first, so the context stops calling EvictDescriptorSet before the pool goes
        // away.
        _ctx.UnregisterTextureEviction(_evictionCallback);

        // The cached sets are not freed one by one: destroying the pool releases every set
        // allocated from it.
        _descriptorCache.Clear();

        if (_descriptorPool.Handle != 0)
        {
            _ctx.DestroyDescriptorPoolNow(_descriptorPool);
            _descriptorPool = default;
        }

        if (_descriptorSetLayout.Handle != 0)
        {
            _ctx.Api.DestroyDescriptorSetLayout(_ctx.Device, _descriptorSetLayout, null);
            _descriptorSetLayout = default;
        }

        // Each handle is reset to default after destruction, so Destroy can run repeatedly, as
        // Create and Dispose both call it.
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
        // Makes repeated Dispose calls do nothing after the first.
        if (_disposed)
            return;
        _disposed = true;
        Destroy();
    }

    /// <summary>
    /// Transforms the 2D position by uMvp with z 0 and w 1, and passes the texture coordinate
    /// through unchanged.
    /// </summary>
    private const string VertexShaderSource = @"#version 450

layout(push_constant) uniform PushConstants
{
    mat4 uMvp;
};

layout(location = 0) in vec2 inPos;
layout(location = 1) in vec2 inUv;

layout(location = 0) out vec2 vUv;

void main()
{
    gl_Position = uMvp * vec4(inPos, 0.0, 1.0);
    vUv = inUv;
}
";

    /// <summary>
    /// Only the font texture's alpha channel is used; the colour is always white, so glyph coverage
    /// comes solely from alpha.
    /// </summary>
    private const string FragmentShaderSource = @"#version 450

layout(set = 0, binding = 0) uniform sampler2D uFont;

layout(location = 0) in vec2 vUv;
layout(location = 0) out vec4 frag;

void main()
{
    vec4 col = texture(uFont, vUv);
    frag = vec4(1.0, 1.0, 1.0, col.a);
}
";
}
