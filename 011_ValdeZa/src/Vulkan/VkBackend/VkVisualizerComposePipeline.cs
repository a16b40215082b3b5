/*
 * Builds and draws a Vulkan full-screen pass that composes a visualizer frame from up to five
 * sampled textures. A fragment shader does the math and follows a CPU compositing path byte by
 * byte. Create compiles the two embedded GLSL shaders and makes the descriptor set layout, a
 * descriptor pool and the graphics pipeline for a given render pass; Draw returns false until that
 * has succeeded. Draw looks up or allocates a descriptor set keyed by the five source ids, then
 * records viewport, scissor, bindings, push constants and a three-vertex draw. Evict is registered
 * with the context as a texture-eviction callback and drops cached sets that reference a given
 * texture id; Draw, Evict and Destroy all touch the set cache under one lock.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using NLog;
using Silk.NET.Vulkan;
using TorveRia.Common.Enums.Graphics;
using PrimitiveTopology = Silk.NET.Vulkan.PrimitiveTopology;

namespace ValdeZa.Vulkan.VkBackend
{
    /// <summary>
    /// Compose pass visualizer'а. Пять семплеров:
    /// кадр A со свечением (срез .a = LightNoGray, доля приборов s), кадр A до свечения,
    /// кадр B со свечением (.b = ObjectWithoutGray), картинка и маска снимка. Результат — прямая
    /// альфа. Фрагмент повторяет процессорный путь ExportAlphaComposer (FixtureShare → LightLayer+LightAlpha
    /// → ToDisplayOver).
    /// </summary>
    internal sealed class VkVisualizerComposePipeline : IDisposable
    {
        // flags(4) + bands(4)
        internal const uint PushConstantSize = 32;
        /// <summary>
        /// One binding per sampled texture, bindings 0 to 4 in the order aPost, aPre, bPost,
        /// background, mask. The layout loop, the descriptor writes and the shader declarations all
        /// rely on this count and order.
        /// </summary>
        private const int SourceCount = 5;
        /// <summary>
        /// Number of descriptor sets the cache holds before GetOrCreateSet resets it as a whole.
        /// </summary>
        private const int MaxSets = 8;

        private readonly VkContext _ctx;
        /// <summary>
        /// Kept in a field so Dispose unregisters the same delegate instance that the constructor
        /// registered.
        /// </summary>
        private readonly Action<int> _evictionCallback;

        /// <summary>
        /// Vulkan handles owned by this object; a zero handle means not created, and Destroy checks
        /// each one before releasing it and resetting it to default.
        /// </summary>
        private DescriptorSetLayout _setLayout;
        private DescriptorPool _pool;
        private Pipeline _pipeline;
        private PipelineLayout _layout;
        private ShaderModule _vert;
        private ShaderModule _frag;

        /// <summary>
        /// False until Create finishes, and again after a failed shader compile, a failed create
        /// call or Destroy; Draw records nothing while this is false.
        /// </summary>
        public bool IsValid => _pipeline.Handle != 0;

        /// <summary>
        /// The triangle comes from gl_VertexIndex alone. Indices 0, 1 and 2 give (-1,-1), (3,-1)
        /// and (-1,3), which become (-1,1), (3,1) and (-1,-3) after the y flip. That one triangle
        /// covers the whole [-1,1] clip square, so every viewport pixel gets one fragment.
        /// </summary>
        internal const string VertexShaderSource =
@"#version 450
void main()
{
    vec2 g = vec2(gl_VertexIndex == 1 ? 3.0 : -1.0, gl_VertexIndex == 2 ? 3.0 : -1.0);
    gl_Position = vec4(g.x, -g.y, 0.0, 1.0);
}
";

        /// <summary>
        /// Output pixel (x, y) reads texel (x, y) of every source through texelFetch, with no
        /// filtering, and each value is scaled to 0..255 and rounded to a whole byte first. With
        /// the bands from Draw, fixtureShare maps alpha byte 230 (0.902) to 1, 200 to 0.784, 153
        /// (0.6, between 0.54 and 0.66) to 0, and 130 (0.51) to 0.51 / 0.53 ≈ 0.96. Output step:
        /// with g = 100 and f = 150, alpha is 50 / 155 ≈ 0.32 and the stored color is (150 − 0.68 ×
        /// 100) / 0.32 ≈ 255, which over the background gives back 150.
        /// </summary>
        internal const string FragmentShaderSource =
@"#version 450
layout(set = 0, binding = 0) uniform sampler2D uAPost;      // кадр A со свечением
layout(set = 0, binding = 1) uniform sampler2D uAPre;       // кадр A до свечения (его альфа — доля прибора)
layout(set = 0, binding = 2) uniform sampler2D uBPost;      // кадр B без приборов со свечением
layout(set = 0, binding = 3) uniform sampler2D uBackground; // картинка снимка (прямая альфа)
layout(set = 0, binding = 4) uniform sampler2D uMask;       // доля маски в R
layout(push_constant) uniform PushConstants
{
    vec4 flags;  // x — есть кадр B, y — есть картинка, z — картинка залита BGRA, w — есть маска
    vec4 bands;  // BloomMask: FixtureBandMin, ObjectBandMax, ObjectBandMin, FadedFixtureMaxCover
} pc;
layout(location = 0) out vec4 FragColor;

// Math.Round(MidpointRounding.ToEven) процессорного пути: roundEven, а не floor(x + 0.5).
float toByte(float v) { return clamp(roundEven(v), 0.0, 255.0); }

// ExportAlphaComposer.FixtureShare по байту альфы.
float fixtureShare(float a8)
{
    float a = a8 / 255.0;
    if (a >= pc.bands.x) return 1.0;
    if (a > pc.bands.y) return a;
    if (a > 0.0 && a < pc.bands.z) return clamp(a / pc.bands.w, 0.0, 1.0);
    return 0.0;
}

void main()
{
    ivec2 px = ivec2(gl_FragCoord.xy);
    vec4 aPost = roundEven(texelFetch(uAPost, px, 0) * 255.0);
    float aPreAlpha = roundEven(texelFetch(uAPre, px, 0).a * 255.0);
    bool hasB = pc.flags.x > 0.5;
    vec3 b = hasB ? roundEven(texelFetch(uBPost, px, 0).rgb * 255.0) : vec3(0.0);

    // LightLayer: L = max(0, A − (1 − s)·B), вне приборов минус порог шума (2 из 255).
    float share = fixtureShare(aPreAlpha);
    float keep = 1.0 - share;
    float noise = share > 0.0 ? 0.0 : 2.0;
    vec3 layer;
    for (int c = 0; c < 3; c++)
    {
        float d = aPost[c] - keep * b[c];
        if (!hasB && share <= 0.0)
            d = 0.0;
        layer[c] = toByte(d - noise);
    }
    float layerA = toByte(share * 255.0);

    // Маска снимка: все четыре канала × доля вне маски, (x·keep + 127) / 255 нацело.
    if (pc.flags.w > 0.5)
    {
        float cover = roundEven(texelFetch(uMask, px, 0).r * 255.0);
        if (cover > 0.0)
        {
            float k = 255.0 - cover;
            layer = floor((layer * k + 127.0) / 255.0);
            layerA = floor((layerA * k + 127.0) / 255.0);
        }
    }

    // ToDisplayOver: прямая альфа такая, что поверх картинки выходит L + (1 − s)·картинка.
    float s = layerA / 255.0;
    float keepBg = 1.0 - s;
    bool hasBg = pc.flags.y > 0.5;
    vec4 bgTexel = hasBg ? roundEven(texelFetch(uBackground, px, 0) * 255.0) : vec4(0.0);
    vec3 bgRgb = pc.flags.z > 0.5 ? bgTexel.bgr : bgTexel.rgb;
    float bgA = hasBg ? bgTexel.a / 255.0 : 0.0;
    float alpha = s;
    vec3 f;
    vec3 g;
    for (int c = 0; c < 3; c++)
    {
        g[c] = hasBg ? bgRgb[c] * bgA : 0.0;
        f[c] = min(255.0, layer[c] + keepBg * g[c]);
        if (f[c] > g[c])
            alpha = max(alpha, g[c] >= 255.0 ? 1.0 : (f[c] - g[c]) / (255.0 - g[c]));
        else if (f[c] < g[c])
            alpha = max(alpha, 1.0 - f[c] / g[c]);
    }
    alpha = clamp(alpha, 0.0, 1.0);
    if (alpha <= 1.0 / 255.0)
    {
        FragColor = vec4(0.0);
        return;
    }
    vec3 outRgb;
    for (int c = 0; c < 3; c++)
        outRgb[c] = toByte((f[c] - (1.0 - alpha) * g[c]) / alpha);
    FragColor = vec4(outRgb, toByte(alpha * 255.0)) / 255.0;
}
";

        /// <summary>
        /// Guards _sets: Draw reads and fills it, while Evict and Destroy remove from it. Draw
        /// holds the lock only around GetOrCreateSet.
        /// </summary>
        private readonly object _setsLock = new();
        // (aPost, aPre, bPost, background, mask) → набор.
        private readonly Dictionary<(int, int, int, int, int), DescriptorSet> _sets = new();

        /// <summary>
        /// Registers Evict with the context at construction, before Create; until the pool exists
        /// Evict returns at once.
        /// </summary>
        public VkVisualizerComposePipeline(VkContext ctx)
        {
            _ctx = ctx ?? throw new ArgumentNullException(nameof(ctx));
            _evictionCallback = Evict;
            _ctx.RegisterTextureEviction(_evictionCallback);
        }

        /// <summary>
        /// Releases everything built before, so Create can be called again, for example for another
        /// render pass. On a shader compile error it logs and returns with IsValid false. A failing
        /// Vulkan create call throws and leaves the objects made so far in place until the next
        /// Create or Dispose releases them.
        /// </summary>
        public unsafe void Create(RenderPass renderPass)
        {
            Destroy();

            IVkShaderCompiler compiler = _ctx.ShaderCompiler;
            // Both shaders are compiled from the embedded sources for the vulkan1.3 target with no
            // extra defines.
            VkShaderCompileResult v = compiler.Compile(VertexShaderSource, ShaderStageType.Vertex, Array.Empty<string>(), "vulkan1.3", "visualizer_compose_vert");
            VkShaderCompileResult f = compiler.Compile(FragmentShaderSource, ShaderStageType.Fragment, Array.Empty<string>(), "vulkan1.3", "visualizer_compose_frag");
            if (!v.Success || !f.Success)
            {
                // The vertex error is shown when it is not null, otherwise the fragment one.
                Logger.Error("VkVisualizerComposePipeline: shader compile failed: {Error}", v.Error ?? f.Error);
                return;
            }
            _vert = _ctx.ShaderModuleFactory.CreateShaderModule(v.Spirv);
            _frag = _ctx.ShaderModuleFactory.CreateShaderModule(f.Spirv);

            // Binding i in the layout is the combined image sampler the shader declares at binding
            // i, and it is visible to the fragment stage only.
            DescriptorSetLayoutBinding* bindings = stackalloc DescriptorSetLayoutBinding[SourceCount];
            for (uint i = 0; i < SourceCount; i++)
            {
                bindings[i] = new DescriptorSetLayoutBinding
                {
                    Binding = i,
                    DescriptorType = DescriptorType.CombinedImageSampler,
                    DescriptorCount = 1,
                    StageFlags = ShaderStageFlags.FragmentBit,
                };
            }
            DescriptorSetLayoutCreateInfo slci = new()
            {
                SType = StructureType.DescriptorSetLayoutCreateInfo,
                BindingCount = SourceCount,
                PBindings = bindings,
            };
            // fixed pins the field so the new handle is written straight into it.
            fixed (DescriptorSetLayout* lp = &_setLayout)
                if (_ctx.Api.CreateDescriptorSetLayout(_ctx.Device, &slci, null, lp) != Result.Success)
                    throw new InvalidOperationException("visualizer compose: descriptor set layout");

            // Each set uses SourceCount combined image samplers. The pool holds the cached MaxSets
            // sets plus MaxSets more that may still wait for deferred freeing after the cache is
            // reset, so it needs 2 × MaxSets × SourceCount descriptors.
            DescriptorPoolSize poolSize = new()
            {
                Type = DescriptorType.CombinedImageSampler,
                DescriptorCount = MaxSets * 2 * SourceCount,
            };
            DescriptorPoolCreateInfo poolInfo = new()
            {
                SType = StructureType.DescriptorPoolCreateInfo,
                Flags = DescriptorPoolCreateFlags.FreeDescriptorSetBit,
                MaxSets = MaxSets * 2,
                PoolSizeCount = 1,
                PPoolSizes = &poolSize,
            };
            fixed (DescriptorPool* pp = &_pool)
                if (_ctx.Api.CreateDescriptorPool(_ctx.Device, &poolInfo, null, pp) != Result.Success)
                    throw new InvalidOperationException("visualizer compose: descriptor pool");

            // The entry point name must be a null-terminated byte string. One copy serves both
            // stages and is freed in finally, after pipeline creation has read it, and also when a
            // create call throws.
            nint entryPtr = Marshal.StringToHGlobalAnsi("main");
            try
            {
                PipelineShaderStageCreateInfo* stages = stackalloc PipelineShaderStageCreateInfo[2];
                stages[0] = new PipelineShaderStageCreateInfo
                {
                    SType = StructureType.PipelineShaderStageCreateInfo,
                    Stage = ShaderStageFlags.VertexBit,
                    Module = _vert,
                    PName = (byte*)entryPtr,
                };
                stages[1] = new PipelineShaderStageCreateInfo
                {
                    SType = StructureType.PipelineShaderStageCreateInfo,
                    Stage = ShaderStageFlags.FragmentBit,
                    Module = _frag,
                    PName = (byte*)entryPtr,
                };

                // Полноэкранный треугольник из vertex index, без буферов.
                PipelineVertexInputStateCreateInfo vertexInput = new()
                {
                    SType = StructureType.PipelineVertexInputStateCreateInfo,
                };
                // TriangleList together with the three-vertex draw in Draw yields exactly one
                // triangle.
                PipelineInputAssemblyStateCreateInfo inputAssembly = new()
                {
                    SType = StructureType.PipelineInputAssemblyStateCreateInfo,
                    Topology = PrimitiveTopology.TriangleList,
                };
                // Viewport and scissor are declared as dynamic state below, so the values that
                // take effect are the ones Draw records for width and height.
                Viewport viewport = new() { Width = 1, Height = 1, MaxDepth = 1 };
                Rect2D scissor = new() { Extent = new Extent2D(1, 1) };
                PipelineViewportStateCreateInfo viewportState = new()
                {
                    SType = StructureType.PipelineViewportStateCreateInfo,
                    ViewportCount = 1,
                    PViewports = &viewport,
                    ScissorCount = 1,
                    PScissors = &scissor,
                };
                // Culling is off, so the triangle is drawn whatever winding it has after the y
                // flip.
                PipelineRasterizationStateCreateInfo rasterization = new()
                {
                    SType = StructureType.PipelineRasterizationStateCreateInfo,
                    PolygonMode = PolygonMode.Fill,
                    LineWidth = 1.0f,
                    CullMode = CullModeFlags.None,
                    FrontFace = FrontFace.CounterClockwise,
                };
                // The sample count is taken from the render pass, because the pipeline is only
                // usable in a pass with a matching sample count.
                PipelineMultisampleStateCreateInfo multisample = new()
                {
                    SType = StructureType.PipelineMultisampleStateCreateInfo,
                    RasterizationSamples = _ctx.RenderPassSamples(renderPass),
                };
                // Blending is off, so the shader's straight-alpha result overwrites the target as
                // is.
                PipelineColorBlendAttachmentState cbAttachment = new()
                {
                    ColorWriteMask = ColorComponentFlags.RBit | ColorComponentFlags.GBit | ColorComponentFlags.BBit | ColorComponentFlags.ABit,
                    BlendEnable = false,
                };
                PipelineColorBlendStateCreateInfo colorBlend = new()
                {
                    SType = StructureType.PipelineColorBlendStateCreateInfo,
                    AttachmentCount = 1,
                    PAttachments = &cbAttachment,
                };
                // No depth test and no depth write, so the pass never reads or changes any depth
                // attachment.
                PipelineDepthStencilStateCreateInfo depthStencil = new()
                {
                    SType = StructureType.PipelineDepthStencilStateCreateInfo,
                    DepthTestEnable = false,
                    DepthWriteEnable = false,
                    DepthCompareOp = CompareOp.Always,
                };
                // Only viewport and scissor are dynamic; every other state is fixed at creation.
                DynamicState* dynStates = stackalloc DynamicState[] { DynamicState.Viewport, DynamicState.Scissor };
                PipelineDynamicStateCreateInfo dynamicState = new()
                {
                    SType = StructureType.PipelineDynamicStateCreateInfo,
                    DynamicStateCount = 2,
                    PDynamicStates = dynStates,
                };

                // Copied to a local because the create info needs its address.
                DescriptorSetLayout layout = _setLayout;
                // One range of PushConstantSize bytes for the fragment stage, covering the
                // shader's flags and bands vec4s.
                PushConstantRange pcRange = new()
                {
                    StageFlags = ShaderStageFlags.FragmentBit,
                    Offset = 0,
                    Size = PushConstantSize,
                };
                PipelineLayoutCreateInfo layoutInfo = new()
                {
                    SType = StructureType.PipelineLayoutCreateInfo,
                    SetLayoutCount = 1,
                    PSetLayouts = &layout,
                    PushConstantRangeCount = 1,
                    PPushConstantRanges = &pcRange,
                };
                fixed (PipelineLayout* lp = &_layout)
                    if (_ctx.Api.CreatePipelineLayout(_ctx.Device, &layoutInfo, null, lp) != Result.Success)
                        throw new InvalidOperationException("visualizer compose: pipeline layout");

                GraphicsPipelineCreateInfo pipelineInfo = new()
                {
                    SType = StructureType.GraphicsPipelineCreateInfo,
                    StageCount = 2,
                    PStages = stages,
                    PVertexInputState = &vertexInput,
                    PInputAssemblyState = &inputAssembly,
                    PViewportState = &viewportState,
                    PRasterizationState = &rasterization,
                    PMultisampleState = &multisample,
                    PColorBlendState = &colorBlend,
                    PDepthStencilState = &depthStencil,
                    PDynamicState = &dynamicState,
                    Layout = _layout,
                    RenderPass = renderPass,
                };
                // Uses the context's pipeline cache; a nonzero _pipeline here is what makes
                // IsValid true.
                fixed (Pipeline* pp = &_pipeline)
                    if (_ctx.Api.CreateGraphicsPipelines(_ctx.Device, _ctx.PipelineCache, 1, &pipelineInfo, null, pp) != Result.Success)
                        throw new InvalidOperationException("visualizer compose: pipeline");
                Logger.Info("VkVisualizerComposePipeline: created successfully");
            }
            finally
            {
                Marshal.FreeHGlobal(entryPtr);
            }
        }

        /// <summary>
        /// One sampled texture for Draw. Id becomes part of the cache key, while View and Sampler
        /// go into the descriptor. IsValid needs both handles nonzero. Two sources with equal Ids
        /// count as the same descriptor content, so a different view under a reused Id would hit
        /// the old set.
        /// </summary>
        internal readonly struct Source
        {
            public Source(int id, ImageView view, Sampler sampler)
            {
                Id = id;
                View = view;
                Sampler = sampler;
            }

            public int Id { get; }
            public ImageView View { get; }
            public Sampler Sampler { get; }
            public bool IsValid => View.Handle != 0 && Sampler.Handle != 0;
        }

        /// <summary>
        /// Рисует compose-экран полноэкранным треугольником. Отсутствующие кадр B, картинка
        /// и маска подменяются кадром A и гасятся флагами.
        /// backgroundIsBgra — картинка лежит в памяти как BGRA.
        /// </summary>
        public unsafe bool Draw(CommandBuffer cmd, int width, int height, Source aPost, Source aPre, Source bPost, Source background, Source mask, bool backgroundIsBgra)
        {
            // Without frame A and its pre-glow copy there is nothing to compose, so the call
            // records nothing and returns false.
            if (!IsValid || !aPost.IsValid || !aPre.IsValid)
                return false;
            bool hasB = bPost.IsValid;
            bool hasBg = background.IsValid;
            // With a mask, all four layer channels are scaled by 255 minus the mask byte: layer
            // 200 with mask 51 gives floor((200 × 204 + 127) / 255) = 160.
            bool hasMask = mask.IsValid;
            if (!hasB)
                bPost = aPost; // затенён флагом hasB, но набор дескрипторов должен быть валидным
            // A missing background or mask is bound to frame A as well; flags y and w turn those
            // reads off in the shader.
            if (!hasBg)
                background = aPost;
            if (!hasMask)
                mask = aPost;

            DescriptorSet set;
            // The missing sources are already replaced by aPost at this point, so their key slots
            // hold aPost.Id, and all such calls share one set.
            lock (_setsLock)
                set = GetOrCreateSet(aPost, aPre, bPost, background, mask);
            // A zero handle means allocation failed; nothing has been recorded yet at this point.
            if (set.Handle == 0)
                return false;

            Vk api = _ctx.Api;
            // Viewport and scissor span width × height from the origin. Because pixel (x, y)
            // fetches texel (x, y), this is the region of the sources that gets composed.
            Viewport vp = new()
            {
                X = 0, Y = 0,
                Width = width, Height = height,
                MinDepth = 0f, MaxDepth = 1f,
            };
            api.CmdSetViewport(cmd, 0, 1, &vp);
            Rect2D scissor = new()
            {
                Offset = new Offset2D(0, 0),
                Extent = new Extent2D((uint)width, (uint)height),
            };
            api.CmdSetScissor(cmd, 0, 1, &scissor);
            api.CmdBindPipeline(cmd, PipelineBindPoint.Graphics, _pipeline);
            api.CmdBindDescriptorSets(cmd, PipelineBindPoint.Graphics, _layout, 0, 1, &set, 0, null);

            // Eight floats, 32 bytes, in the same order as the shader's flags and bands vec4s. The
            // flags are written as 1 or 0, and the shader compares them against 0.5.
            float* pc = stackalloc float[8];
            pc[0] = hasB ? 1f : 0f;
            pc[1] = hasBg ? 1f : 0f;
            // flags.z makes the shader read the background texel as .bgr, which swaps red and blue
            // for an image stored as BGRA.
            pc[2] = backgroundIsBgra ? 1f : 0f;
            pc[3] = hasMask ? 1f : 0f;
            // The four thresholds that fixtureShare compares against, pushed as bands.x to
            // bands.w.
            pc[4] = 0.9f;  // FixtureBandMin
            pc[5] = 0.66f; // ObjectBandMax
            pc[6] = 0.54f; // ObjectBandMin
            pc[7] = 0.53f; // FadedFixtureMaxCover
            api.CmdPushConstants(cmd, _layout, ShaderStageFlags.FragmentBit, 0, PushConstantSize, pc);

            // Three vertices and no vertex buffer; the vertex shader places them from
            // gl_VertexIndex.
            api.CmdDraw(cmd, 3, 1, 0, 0);
            // Passes the same vertex and instance counts as CmdDraw.
            _ctx.TrackDrawCall(3, 1);
            return true;
        }

        /// <summary>
        /// The caller holds _setsLock. Returns the cached set for the exact five ids, otherwise
        /// allocates one from _pool and writes all five bindings. If allocation fails it returns a
        /// default zero set and caches nothing.
        /// </summary>
        private unsafe DescriptorSet GetOrCreateSet(Source aPost, Source aPre, Source bPost, Source background, Source mask)
        {
            (int, int, int, int, int) key = (aPost.Id, aPre.Id, bPost.Id, background.Id, mask.Id);
            if (_sets.TryGetValue(key, out DescriptorSet existing))
                return existing;

            // The cache holds MaxSets sets. When the cache is full, every cached set is handed to
            // the context's deferred free and the cache starts over, rather than evicting a single
            // entry.
            if (_sets.Count >= MaxSets)
            {
                // Example: with 8 sets cached, a ninth new key sends all 8 to deferred free, and
                // afterwards the cache holds only the new set.
                foreach (KeyValuePair<(int, int, int, int, int), DescriptorSet> old in _sets)
                    _ctx.DeferFreeDescriptorSet(_pool, old.Value);
                _sets.Clear();
            }

            DescriptorSetLayout setLayout = _setLayout;
            DescriptorSetAllocateInfo allocInfo = new()
            {
                SType = StructureType.DescriptorSetAllocateInfo,
                DescriptorPool = _pool,
                DescriptorSetCount = 1,
                PSetLayouts = &setLayout,
            };
            DescriptorSet set;
            if (_ctx.Api.AllocateDescriptorSets(_ctx.Device, &allocInfo, &set) != Result.Success)
                return default;

            // Array order fixes the binding: element i is written to binding i.
            Source* sources = stackalloc Source[SourceCount] { aPost, aPre, bPost, background, mask };
            DescriptorImageInfo* imageInfos = stackalloc DescriptorImageInfo[SourceCount];
            WriteDescriptorSet* writes = stackalloc WriteDescriptorSet[SourceCount];
            for (int i = 0; i < SourceCount; i++)
            {
                // Each image is described as ShaderReadOnlyOptimal, so it has to be in that layout
                // when the recorded draw executes.
                imageInfos[i] = new DescriptorImageInfo
                {
                    Sampler = sources[i].Sampler,
                    ImageView = sources[i].View,
                    ImageLayout = ImageLayout.ShaderReadOnlyOptimal,
                };
                writes[i] = new WriteDescriptorSet
                {
                    SType = StructureType.WriteDescriptorSet,
                    DstSet = set,
                    DstBinding = (uint)i,
                    DescriptorType = DescriptorType.CombinedImageSampler,
                    DescriptorCount = 1,
                    PImageInfo = &imageInfos[i],
                };
            }
            // All five bindings are written in one call before the set is cached, so every cached
            // set is complete.
            _ctx.Api.UpdateDescriptorSets(_ctx.Device, SourceCount, writes, 0, null);
            _sets[key] = set;
            return set;
        }

        /// <summary>
        /// Drops every cached set whose key holds textureId in any of the five slots. For example,
        /// with keys (1,2,1,1,1) and (3,4,5,6,7), Evict(1) removes only the first. Keys are
        /// gathered during the scan and removed afterwards, and each removed set goes to deferred
        /// free instead of being released at once.
        /// </summary>
        private void Evict(int textureId)
        {
            lock (_setsLock)
            {
                // There is nothing to do before Create has built the pool or after Destroy has
                // released it.
                if (_pool.Handle == 0 || _sets.Count == 0)
                    return;
                List<(int, int, int, int, int)> removeKeys = null;
                foreach (KeyValuePair<(int, int, int, int, int), DescriptorSet> kv in _sets)
                {
                    (int a, int b, int c, int d, int e) = kv.Key;
                    if (a == textureId || b == textureId || c == textureId || d == textureId || e == textureId)
                    {
                        // The list is created only on the first match, so a call that matches
                        // nothing allocates nothing.
                        removeKeys ??= new List<(int, int, int, int, int)>();
                        removeKeys.Add(kv.Key);
                    }
                }
                if (removeKeys == null)
                    return;
                foreach ((int a, int b, int c, int d, int e) in removeKeys)
                    if (_sets.Remove((a, b, c, d, e), out DescriptorSet set) && set.Handle != 0)
                        _ctx.DeferFreeDescriptorSet(_pool, set);
            }
        }

        /// <summary>
        /// Clears the cache without freeing sets one by one, because they come from _pool, which is
        /// handed to DestroyDescriptorPoolNow below. The pipeline goes before its layout. Each
        /// handle is reset to default, so a second call does nothing.
        /// </summary>
        private unsafe void Destroy()
        {
            Vk api = _ctx.Api;
            Silk.NET.Vulkan.Device dev = _ctx.Device;
            lock (_setsLock)
                _sets.Clear();
            if (_pipeline.Handle != 0)
            {
                api.DestroyPipeline(dev, _pipeline, null);
                _pipeline = default;
            }
            if (_layout.Handle != 0)
            {
                api.DestroyPipelineLayout(dev, _layout, null);
                _layout = default;
            }
            if (_pool.Handle != 0)
            {
                _ctx.DestroyDescriptorPoolNow(_pool);
                _pool = default;
            }
            if (_setLayout.Handle != 0)
            {
                api.DestroyDescriptorSetLayout(dev, _setLayout, null);
                _setLayout = default;
            }
            if (_vert.Handle != 0)
            {
                api.DestroyShaderModule(dev, _vert, null);
                _vert = default;
            }
            if (_frag.Handle != 0)
            {
                api.DestroyShaderModule(dev, _frag, null);
                _frag = default;
            }
        }

        /// <summary>
        /// Unregisters the eviction callback before releasing the handles, so later evictions no
        /// longer reach this object.
        /// </summary>
        public void Dispose()
        {
            _ctx.UnregisterTextureEviction(_evictionCallback);
            Destroy();
        }

        /// <summary>
        /// Static logger for the compile failure and the success message in Create.
        /// </summary>
        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();
    }
}
