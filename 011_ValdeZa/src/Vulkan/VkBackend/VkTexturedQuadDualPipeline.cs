/*
 * Builds and drives a Vulkan graphics pipeline that draws one quad while sampling two textures and
 * writing to two color attachments in a single draw. The constructor registers an eviction
 * callback with the shared context. Create first tears down any earlier objects, then compiles the
 * embedded GLSL and builds the descriptor set layout, descriptor pool, pipeline layout and
 * pipeline for a given render pass. Draw works only after a successful Create: it looks up or
 * allocates a descriptor set keyed by the pair of texture ids, binds it, pushes 96 bytes of
 * constants and issues a six-vertex draw with no vertex buffer. When the context evicts a texture
 * id, every cached set naming that id leaves the cache and goes to the context for deferred
 * freeing.
 */
using OpenTK.Mathematics;
using Silk.NET.Core.Native;
using Silk.NET.Vulkan;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using TorveRia.Common.Enums.Graphics;
using System.Collections.Concurrent;
using PrimitiveTopology = Silk.NET.Vulkan.PrimitiveTopology;
using BlendFactor = Silk.NET.Vulkan.BlendFactor;

namespace ValdeZa.Vulkan.VkBackend
{
    /// <summary>
    /// Renders a textured quad using TWO combined image samplers simultaneously:
    /// RGB texture (binding 0) + white-level texture (binding 1) sampled in one
    /// draw call and written to two color attachments.
    /// </summary>
    internal sealed class VkTexturedQuadDualPipeline : IDisposable
    {
        private static readonly NLog.Logger Logger = NLog.LogManager.GetCurrentClassLogger();

        // push constants: mat4 mvp (64) + vec2 size (8) + float opacity (4) + float _pad (4) + vec2 uvScale (8) + vec2 uvOffset (8) = 96
        private const uint PushConstantSize = 96;
        /// <summary>
        /// Caps how many texture pairs can hold a descriptor set at once. The pool in Create also
        /// reserves 1024 combined image sampler descriptors, which is 2 × 512, because each set
        /// uses two of them.
        /// </summary>
        private const int MaxDescriptorSets = 512;

        /// <summary>
        /// Shared context that supplies the device, the API, the shader compiler, checkpoints and
        /// the deferred freeing of descriptor sets.
        /// </summary>
        private readonly VkContext _ctx;
        /// <summary>
        /// A zero handle in this field or the five below means the object does not exist. Destroy
        /// checks each one and resets it to default, so calling Destroy twice is harmless.
        /// </summary>
        private PipelineLayout _pipelineLayout;
        private Pipeline _pipeline;
        private ShaderModule _vertModule;
        private ShaderModule _fragModule;
        private DescriptorSetLayout _descriptorSetLayout;
        private DescriptorPool _descriptorPool;
        private bool _disposed;
        /// <summary>
        /// The key is an ordered pair, so (3, 7) and (7, 3) get separate descriptor sets. Each
        /// cached set belongs to _descriptorPool and is dropped from the cache when that pool is
        /// destroyed.
        /// </summary>
        private readonly ConcurrentDictionary<(int idRgb, int idW), DescriptorSet> _descriptorCache = new();
        /// <summary>
        /// Keeps one delegate instance so that the same object is passed to both
        /// RegisterTextureEviction and UnregisterTextureEviction.
        /// </summary>
        private readonly Action<int> _evictionCallback;

        // ------------------------------------------------------------------
        // GLSL source
        // ------------------------------------------------------------------
        private const string VertexShaderSource = @"#version 450

layout(push_constant) uniform PushConstants
{
    mat4 mvp;
    vec2 size;
    float opacity;
    float _pad;
    vec2 uvScale;
    vec2 uvOffset;
} pc;

layout(location = 0) out vec2 fragUV;

void main()
{
    vec2 positions[6] = vec2[](
        vec2(0.0, 0.0),
        vec2(1.0, 0.0),
        vec2(1.0, 1.0),
        vec2(1.0, 1.0),
        vec2(0.0, 1.0),
        vec2(0.0, 0.0)
    );
    vec2 uvs[6] = vec2[](
        vec2(0.0, 0.0),
        vec2(1.0, 0.0),
        vec2(1.0, 1.0),
        vec2(1.0, 1.0),
        vec2(0.0, 1.0),
        vec2(0.0, 0.0)
    );
    vec2 pos = positions[gl_VertexIndex] * pc.size;
    gl_Position = pc.mvp * vec4(pos, 0.0, 1.0);
    fragUV = uvs[gl_VertexIndex] * pc.uvScale + pc.uvOffset;
}
";

        // Dual-sampler fragment shader with dual output attachments.
        //   location 0 (RGB): alpha = source alpha * opacity (or opacity in opaque mode)
        //   location 1 (W):   alpha = source alpha * opacity (or opacity in opaque mode)
        private const string FragmentShaderSource = @"#version 450

layout(push_constant) uniform PushConstants
{
    mat4 mvp;
    vec2 size;
    float opacity;
    float _pad;
    vec2 uvScale;
    vec2 uvOffset;
} pc;

layout(set = 0, binding = 0) uniform sampler2D texSamplerRgb;
layout(set = 0, binding = 1) uniform sampler2D texSamplerW;

layout(location = 0) in vec2 fragUV;
layout(location = 0) out vec4 outRgb;
layout(location = 1) out vec4 outW;

void main()
{
    vec4 rgbColor = texture(texSamplerRgb, fragUV);
    vec4 wColor = texture(texSamplerW, fragUV);

    // _pad > 0: opaque mode — ignore source alpha
    float rgbAlpha = (pc._pad > 0.0) ? pc.opacity : rgbColor.a * pc.opacity;
    float wAlpha = (pc._pad > 0.0) ? pc.opacity : wColor.a * pc.opacity;

    outRgb = vec4(rgbColor.rgb, rgbAlpha);
    outW = vec4(wColor.rgb, wAlpha);
}
";

        /// <summary>
        /// True only after CreateGraphicsPipelines has succeeded. A shader compile failure in
        /// Create returns early and leaves this false.
        /// </summary>
        public bool IsValid => _pipeline.Handle != 0;
        public int DescriptorCacheCount => _descriptorCache.Count;

        /// <summary>
        /// Eviction is registered here, before Create. Any eviction that arrives before Create is
        /// ignored by the pool-handle check in EvictDescriptorSet.
        /// </summary>
        public VkTexturedQuadDualPipeline(VkContext ctx)
        {
            _ctx = ctx ?? throw new ArgumentNullException(nameof(ctx));
            _evictionCallback = EvictDescriptorSet;
            _ctx.RegisterTextureEviction(_evictionCallback);
        }

        /// <summary>
        /// Can be called again to rebuild for another render pass, because it starts with Destroy.
        /// Shader compile errors are logged and return with IsValid false. A Vulkan creation
        /// failure throws and leaves the objects made so far, which the next Destroy or Dispose
        /// releases.
        /// </summary>
        public unsafe void Create(RenderPass renderPass, bool disableBlending = false)
        {
            // Destroy also unregisters the eviction callback and clears the cache, so the
            // registration on the next line is required or texture evictions would no longer reach
            // this instance.
            Destroy();

            // Re-register eviction — Destroy() unregistered it, but the pipeline is being recreated.
            _ctx.RegisterTextureEviction(_evictionCallback);

            var compiler = _ctx.ShaderCompiler;
            // Both stages are compiled for the Vulkan 1.3 target, and each is given a debug name.
            var vertResult = compiler.Compile(VertexShaderSource, ShaderStageType.VertexShader, Array.Empty<string>(), "vulkan1.3", "textured_quad_dual_vert");
            if (!vertResult.Success) { Logger.Error("VkTexturedQuadDualPipeline: vertex shader compile failed: {Error}", vertResult.Error); return; }
            var fragResult = compiler.Compile(FragmentShaderSource, ShaderStageType.FragmentShader, Array.Empty<string>(), "vulkan1.3", "textured_quad_dual_frag");
            if (!fragResult.Success) { Logger.Error("VkTexturedQuadDualPipeline: fragment shader compile failed: {Error}", fragResult.Error); return; }

            _vertModule = _ctx.ShaderModuleFactory.CreateShaderModule(vertResult.Spirv);
            _fragModule = _ctx.ShaderModuleFactory.CreateShaderModule(fragResult.Spirv);

            // Descriptor set layout: 2 combined image samplers
            var bindings = stackalloc DescriptorSetLayoutBinding[2];
            // These two bindings must match the fragment shader's set 0 samplers: binding 0 is the
            // RGB texture and binding 1 is the W texture. Both are visible only to the fragment
            // stage.
            bindings[0] = new DescriptorSetLayoutBinding { Binding = 0, DescriptorType = DescriptorType.CombinedImageSampler, DescriptorCount = 1, StageFlags = ShaderStageFlags.FragmentBit };
            bindings[1] = new DescriptorSetLayoutBinding { Binding = 1, DescriptorType = DescriptorType.CombinedImageSampler, DescriptorCount = 1, StageFlags = ShaderStageFlags.FragmentBit };

            var layoutInfo = new DescriptorSetLayoutCreateInfo
            {
                SType = StructureType.DescriptorSetLayoutCreateInfo, BindingCount = 2, PBindings = bindings
            };
            // Pins the field so Vulkan can write the new handle straight into it. The same pattern
            // is used for the pool, the pipeline layout and the pipeline.
            fixed (DescriptorSetLayout* pLayout = &_descriptorSetLayout)
            {
                var r = _ctx.Api.CreateDescriptorSetLayout(_ctx.Device, &layoutInfo, null, pLayout);
                if (r != Result.Success) throw new InvalidOperationException($"Failed to create descriptor set layout (dual): {r}");
            }

            // Descriptor pool — large enough for cached texture pairs
            var poolSize = new DescriptorPoolSize { Type = DescriptorType.CombinedImageSampler, DescriptorCount = 1024 };
            // FreeDescriptorSetBit lets sets be freed one at a time, which per-texture eviction
            // depends on. Without it, sets could only be released by resetting or destroying the
            // whole pool.
            var poolInfo = new DescriptorPoolCreateInfo
            {
                SType = StructureType.DescriptorPoolCreateInfo,
                Flags = DescriptorPoolCreateFlags.FreeDescriptorSetBit,
                MaxSets = MaxDescriptorSets, PoolSizeCount = 1, PPoolSizes = &poolSize
            };
            fixed (DescriptorPool* pPool = &_descriptorPool)
            {
                var r = _ctx.Api.CreateDescriptorPool(_ctx.Device, &poolInfo, null, pPool);
                if (r != Result.Success) throw new InvalidOperationException($"Failed to create descriptor pool (dual): {r}");
            }

            // The "main" entry-point name is copied into unmanaged ANSI memory because PName needs
            // a byte pointer. The finally block frees it only after CreateGraphicsPipelines has
            // used it.
            var entryPointPtr = Marshal.StringToHGlobalAnsi("main");
            try
            {
                var stages = stackalloc PipelineShaderStageCreateInfo[2];
                stages[0] = new PipelineShaderStageCreateInfo { SType = StructureType.PipelineShaderStageCreateInfo, Stage = ShaderStageFlags.VertexBit, Module = _vertModule, PName = (byte*)entryPointPtr };
                stages[1] = new PipelineShaderStageCreateInfo { SType = StructureType.PipelineShaderStageCreateInfo, Stage = ShaderStageFlags.FragmentBit, Module = _fragModule, PName = (byte*)entryPointPtr };

                // Vertex input is left empty because the vertex shader builds every position and
                // UV from gl_VertexIndex.
                var vertexInput = new PipelineVertexInputStateCreateInfo { SType = StructureType.PipelineVertexInputStateCreateInfo };
                var inputAssembly = new PipelineInputAssemblyStateCreateInfo { SType = StructureType.PipelineInputAssemblyStateCreateInfo, Topology = PrimitiveTopology.TriangleList, PrimitiveRestartEnable = false };
                // The viewport and scissor here are 1×1 placeholders. Both are declared dynamic
                // below, so the caller must set the real viewport and scissor on the command
                // buffer before Draw.
                var viewport = new Viewport { Width = 1, Height = 1, MaxDepth = 1.0f };
                var scissor = new Rect2D { Extent = new Extent2D(1, 1) };
                var viewportState = new PipelineViewportStateCreateInfo { SType = StructureType.PipelineViewportStateCreateInfo, ViewportCount = 1, PViewports = &viewport, ScissorCount = 1, PScissors = &scissor };
                // Culling is off, so the quad is drawn with either winding, for example when the
                // mvp mirrors one axis.
                var rasterizer = new PipelineRasterizationStateCreateInfo { SType = StructureType.PipelineRasterizationStateCreateInfo, PolygonMode = PolygonMode.Fill, LineWidth = 1.0f, CullMode = CullModeFlags.None, FrontFace = FrontFace.CounterClockwise };
                // The sample count is taken from the render pass so that the pipeline's
                // multisample state matches its attachments.
                var multisampling = new PipelineMultisampleStateCreateInfo { SType = StructureType.PipelineMultisampleStateCreateInfo, RasterizationSamples = _ctx.RenderPassSamples(renderPass) };

                // Dual-target blend: both attachments share one blend state;
                // blending is enabled unless disableBlending is set.
                var blendAlpha = new PipelineColorBlendAttachmentState
                {
                    ColorWriteMask = ColorComponentFlags.RBit | ColorComponentFlags.GBit | ColorComponentFlags.BBit | ColorComponentFlags.ABit,
                    BlendEnable = disableBlending ? false : true,
                    SrcColorBlendFactor = BlendFactor.SrcAlpha,
                    DstColorBlendFactor = BlendFactor.OneMinusSrcAlpha,
                    ColorBlendOp = BlendOp.Add,
                    SrcAlphaBlendFactor = BlendFactor.SrcAlpha,
                    DstAlphaBlendFactor = BlendFactor.OneMinusSrcAlpha,
                    AlphaBlendOp = BlendOp.Add
                };
                // One blend state is given for each color output. Vulkan requires this count to
                // equal the number of color attachments in the render pass subpass, so this
                // pipeline fits only two-attachment subpasses.
                var colorBlendAttachments = stackalloc PipelineColorBlendAttachmentState[2];
                colorBlendAttachments[0] = blendAlpha;
                // Standard alpha blending applies to both color and alpha. For example, source red
                // 1 with alpha 0.5 over destination red 0 gives 1×0.5 + 0×0.5 = 0.5, and the
                // result alpha is 0.5×0.5 + dstA×0.5.
                colorBlendAttachments[1] = blendAlpha; // attachment 1: SAME blend state as RGB
                var colorBlend = new PipelineColorBlendStateCreateInfo { SType = StructureType.PipelineColorBlendStateCreateInfo, AttachmentCount = 2, PAttachments = colorBlendAttachments };

                var dynamicStates = stackalloc DynamicState[2] { DynamicState.Viewport, DynamicState.Scissor };
                var dynamicState = new PipelineDynamicStateCreateInfo { SType = StructureType.PipelineDynamicStateCreateInfo, DynamicStateCount = 2, PDynamicStates = dynamicStates };
                // One 96-byte range is visible to both stages because both shaders declare the
                // whole block. Draw pushes with these same stage flags and this size.
                var pushRange = new PushConstantRange { StageFlags = ShaderStageFlags.VertexBit | ShaderStageFlags.FragmentBit, Offset = 0, Size = PushConstantSize };

                fixed (DescriptorSetLayout* pLayout = &_descriptorSetLayout)
                {
                    var pipelineLayoutInfo = new PipelineLayoutCreateInfo
                    {
                        SType = StructureType.PipelineLayoutCreateInfo, SetLayoutCount = 1, PSetLayouts = pLayout,
                        PushConstantRangeCount = 1, PPushConstantRanges = &pushRange
                    };
                    fixed (PipelineLayout* pPipelineLayout = &_pipelineLayout)
                    {
                        var r = _ctx.Api.CreatePipelineLayout(_ctx.Device, &pipelineLayoutInfo, null, pPipelineLayout);
                        if (r != Result.Success) throw new InvalidOperationException($"Failed to create dual quad pipeline layout: {r}");
                    }
                }

                // Depth testing and depth writes are off, so quads simply layer in the order they
                // are drawn.
                var depthStencil = new PipelineDepthStencilStateCreateInfo { SType = StructureType.PipelineDepthStencilStateCreateInfo, DepthTestEnable = false, DepthWriteEnable = false };
                var pipelineCreateInfo = new GraphicsPipelineCreateInfo
                {
                    SType = StructureType.GraphicsPipelineCreateInfo, StageCount = 2, PStages = stages,
                    PVertexInputState = &vertexInput, PInputAssemblyState = &inputAssembly,
                    PViewportState = &viewportState, PRasterizationState = &rasterizer,
                    PMultisampleState = &multisampling, PColorBlendState = &colorBlend,
                    PDepthStencilState = &depthStencil, PDynamicState = &dynamicState,
                    Layout = _pipelineLayout, RenderPass = renderPass
                };
                fixed (Pipeline* pPipeline = &_pipeline)
                {
                    // The context's pipeline cache is passed in, which lets repeated Create calls
                    // reuse compiled pipeline data.
                    var r = _ctx.Api.CreateGraphicsPipelines(_ctx.Device, _ctx.PipelineCache, 1, &pipelineCreateInfo, null, pPipeline);
                    if (r != Result.Success) throw new InvalidOperationException($"Failed to create dual quad pipeline: {r}");
                }

                Logger.Info("VkTexturedQuadDualPipeline: created successfully");
            }
            finally { Marshal.FreeHGlobal(entryPointPtr); }
        }

        /// <summary>
        /// Draws a quad sampling TWO textures simultaneously.
        /// </summary>
        public unsafe void Draw(
            CommandBuffer cmd,
            Matrix4 mvp,
            Vector2 size,
            float opacity,
            int idRgb,
            ImageView viewRgb,
            Sampler samplerRgb,
            int idW,
            ImageView viewW,
            Sampler samplerW,
            float uvScaleX = 1f, float uvScaleY = 1f,
            float uvOffsetX = 0f, float uvOffsetY = 0f,
            bool opaqueAlpha = false,
            string? tag = null
        )
        {
            // Returns without recording anything if the pipeline is missing or if any view or
            // sampler handle is zero.
            if (_pipeline.Handle == 0) return;
            if (viewRgb.Handle == 0 || samplerRgb.Handle == 0) return;
            if (viewW.Handle == 0 || samplerW.Handle == 0) return;

            var api = _ctx.Api;
            // Returns the cached set for (idRgb, idW) when one exists. It returns a zero handle
            // when allocation fails, for example once all 512 sets are in use, and the draw is
            // then skipped.
            var descSet = GetOrCreateDescriptorSet(idRgb, viewRgb, samplerRgb, idW, viewW, samplerW);
            if (descSet.Handle == 0) return;

            api.CmdBindPipeline(cmd, PipelineBindPoint.Graphics, _pipeline);
            api.CmdBindDescriptorSets(cmd, PipelineBindPoint.Graphics, _pipelineLayout, 0, 1, &descSet, 0, null);

            // Builds the constant block in the shader's layout: mvp at byte 0, size at 64, opacity
            // at 72, the opaque flag at 76, uvScale at 80 and uvOffset at 88.
            var pushData = stackalloc byte[96];
            // Zeroes all 96 bytes before filling them, so no unset byte carries stack garbage.
            Unsafe.InitBlock(pushData, 0, PushConstantSize);
            // Copies the 16 floats of the OpenTK matrix, 64 bytes, exactly as they are stored.
            Unsafe.CopyBlock(pushData, &mvp, 64);
            // The float slots from byte 64 onward are written in order. Slot 3 is 1 when
            // opaqueAlpha is set, so the shader's _pad > 0 test ignores texture alpha. With
            // uvScale (0.5, 1) and uvOffset (0.5, 0), vertex 0 samples (0.5, 0) and vertex 2
            // samples (1, 1), which covers the right half of both textures.
            var floatPtr = (float*)(pushData + 64);
            *(floatPtr + 0) = size.X;
            *(floatPtr + 1) = size.Y;
            *(floatPtr + 2) = opacity;
            *(floatPtr + 3) = opaqueAlpha ? 1.0f : 0.0f;
            *(floatPtr + 4) = uvScaleX;
            *(floatPtr + 5) = uvScaleY;
            *(floatPtr + 6) = uvOffsetX;
            *(floatPtr + 7) = uvOffsetY;
            api.CmdPushConstants(cmd, _pipelineLayout, ShaderStageFlags.VertexBit | ShaderStageFlags.FragmentBit, 0, PushConstantSize, pushData);

            // These checkpoints bracket the draw and carry the tag, with "?" used when no tag is
            // given, along with the size and both view handles.
            _ctx.SetCheckpoint(cmd, $"TexturedQuadDual[{tag ?? "?"}] size={size.X:F1}x{size.Y:F1} rgb=0x{viewRgb.Handle:X} w=0x{viewW.Handle:X} PRE");
            // Six vertices make two triangles. Vertex 2 of a quad with size (200, 100) lands at
            // (200, 100) before mvp is applied.
            api.CmdDraw(cmd, 6, 1, 0, 0);
            _ctx.SetCheckpoint(cmd, $"TexturedQuadDual[{tag ?? "?"}] POST");
        }

        /// <summary>
        /// The cache is looked up by the two ids alone. On a hit, the views and samplers passed in
        /// are not used, so the cached set keeps pointing at the views it was first written with
        /// until an eviction removes it.
        /// </summary>
        private unsafe DescriptorSet GetOrCreateDescriptorSet(int idRgb, ImageView viewRgb, Sampler samplerRgb, int idW, ImageView viewW, Sampler samplerW)
        {
            var key = (idRgb, idW);
            if (_descriptorCache.TryGetValue(key, out var cached))
                return cached;

            fixed (DescriptorSetLayout* pLayout = &_descriptorSetLayout)
            {
                var allocInfo = new DescriptorSetAllocateInfo
                {
                    SType = StructureType.DescriptorSetAllocateInfo,
                    DescriptorPool = _descriptorPool, DescriptorSetCount = 1, PSetLayouts = pLayout
                };
                DescriptorSet descSet;
                // The set is allocated from the pool shared by every cached pair. On failure, a
                // warning is logged and a zero handle is returned without changing the cache.
                var r = _ctx.Api.AllocateDescriptorSets(_ctx.Device, &allocInfo, &descSet);
                if (r != Result.Success)
                {
                    Logger.Warn("VkTexturedQuadDualPipeline: failed to allocate descriptor set: {Result}", r);
                    return default;
                }

                // The image layouts are fixed at ShaderReadOnlyOptimal, so both images must be in
                // that layout when the draw runs.
                var imageInfos = stackalloc DescriptorImageInfo[2];
                imageInfos[0] = new DescriptorImageInfo
                {
                    Sampler = samplerRgb, ImageView = viewRgb, ImageLayout = ImageLayout.ShaderReadOnlyOptimal
                };
                imageInfos[1] = new DescriptorImageInfo
                {
                    Sampler = samplerW, ImageView = viewW, ImageLayout = ImageLayout.ShaderReadOnlyOptimal
                };
                var writes = stackalloc WriteDescriptorSet[2];
                writes[0] = new WriteDescriptorSet
                {
                    SType = StructureType.WriteDescriptorSet, DstSet = descSet, DstBinding = 0, DstArrayElement = 0,
                    DescriptorType = DescriptorType.CombinedImageSampler, DescriptorCount = 1, PImageInfo = &imageInfos[0]
                };
                writes[1] = new WriteDescriptorSet
                {
                    SType = StructureType.WriteDescriptorSet, DstSet = descSet, DstBinding = 1, DstArrayElement = 0,
                    DescriptorType = DescriptorType.CombinedImageSampler, DescriptorCount = 1, PImageInfo = &imageInfos[1]
                };
                Logger.Info("[DS_UPDATE] pipeline=TexturedQuadDual set=0x{Set:X} rgb=0x{R:X} w=0x{W:X} thread={Tid}",
                    descSet.Handle, viewRgb.Handle, viewW.Handle, Environment.CurrentManagedThreadId);
                _ctx.RecordGpuOp($"DS_UPDATE TexturedQuadDual set=0x{descSet.Handle:X} rgb=0x{viewRgb.Handle:X} w=0x{viewW.Handle:X}");
                // Both bindings are written in a single update call before the set is cached, so a
                // cached set is always complete.
                _ctx.Api.UpdateDescriptorSets(_ctx.Device, 2, writes, 0, null);
                _descriptorCache[key] = descSet;
                // After each new entry, the cache size is reported to the context under the
                // "TexturedQuadDual" label.
                _ctx.ReportDescriptorCacheSize("TexturedQuadDual", _descriptorCache.Count);
                return descSet;
            }
        }

        /// <summary>
        /// Releases descriptor sets involving <paramref name="textureId"/> back to the pool.
        /// </summary>
        public void EvictDescriptorSet(int textureId)
        {
            // Does nothing when no pool exists, which is the case before Create or after Destroy,
            // because there are no sets to free.
            if (_descriptorPool.Handle == 0) return;

            // The matching keys are gathered first and removed in a second loop, so the dictionary
            // is not changed while it is being enumerated. A key matches when the evicted id is on
            // either side, so evicting 7 removes both (3, 7) and (7, 9).
            var keysToRemove = new List<(int, int)>();
            foreach (var kvp in _descriptorCache)
            {
                var (rgbId, wId) = kvp.Key;
                if (rgbId == textureId || wId == textureId)
                    keysToRemove.Add(kvp.Key);
            }
            foreach (var key in keysToRemove)
            {
                // Only the call that actually removes the entry hands its set to the context for
                // deferred freeing, so a set is not queued twice. Zero handles are never queued.
                if (_descriptorCache.TryRemove(key, out var cachedSet) && cachedSet.Handle != 0)
                    _ctx.DeferFreeDescriptorSet(_descriptorPool, cachedSet);
            }
        }

        /// <summary>
        /// Also used by Create to reset state. Clearing the cache without freeing each set is
        /// enough, because destroying the pool releases every set allocated from it.
        /// </summary>
        public unsafe void Destroy()
        {
            _ctx.UnregisterTextureEviction(_evictionCallback);
            _descriptorCache.Clear();

            if (_descriptorPool.Handle != 0)
            {
                // The pool is destroyed through the context's immediate-destroy helper rather than
                // through the API directly. It is then zeroed so that later evictions stop at the
                // pool-handle check.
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

        /// <summary>
        /// The _disposed flag makes repeated Dispose calls no-ops, but a direct call to Destroy is
        /// not affected by it.
        /// </summary>
        public void Dispose()
        {
            if (_disposed) return;
            _disposed = true;
            Destroy();
        }
    }
}
