/*
 * Draws light beams as instanced cones in Vulkan. One shared cone mesh is uploaded once, and each
 * Draw copies a batch of 112-byte instance records into a persistently mapped host-coherent
 * storage buffer at a running per-frame byte offset. It then issues one indexed instanced draw
 * whose vertex shader finds its record at gl_InstanceIndex plus that offset, passed as a push
 * constant. Create builds the shaders, descriptor layout, pool and pipeline for one render pass.
 * Draw lazily uploads the cone, grows the instance buffer and reuses cached descriptor sets.
 * BeginFrame must rewind the offset once per frame before any Draw, and Create runs Destroy first.
 */
namespace ValdeZa.Vulkan.VkBackend
{
    using System;
    using System.Collections.Concurrent;

    using TorveRia.Common;
    using TorveRia.Common.Enums.Graphics;

    using OpenTK.Mathematics;

    using Silk.NET.Core;
    using Silk.NET.Vulkan;

    using Buffer = Silk.NET.Vulkan.Buffer;
    using PrimitiveTopology = Silk.NET.Vulkan.PrimitiveTopology;
    using BlendFactor = Silk.NET.Vulkan.BlendFactor;

    /// <summary>
    /// Instanced Vulkan pipeline for DMX visualization beams.
    ///
    /// A single unit cone is drawn once per beam instance. Instance data lives in a
    /// CPU-visible host-coherent SSBO that is persistently mapped (112-byte stride).
    /// Host writes land directly in that shared memory — no transfer, no submit, no fence.
    /// Multi-pass rendering works because each <see cref="Draw"/> appends at a growing
    /// frame offset. Descriptor sets are cached by (texture, sampler, backing buffer)
    /// so the pool is not exhausted across many passes in one IMGUI frame.
    /// </summary>
    internal sealed class VkBeamInstancedPipeline : IDisposable
    {
        /// <summary>
        /// Number of angular slices around the cone; each slice emits three triangles (two side,
        /// one cap), so 32 slices give 288 vertices.
        /// </summary>
        public const int ConeSegments = 32;
        /// <summary>
        /// Bytes per ConeVertex: a 12-byte position followed by a 16-byte RGBA color. It must equal
        /// the struct's size because the vertex array is copied into the buffer byte for byte.
        /// </summary>
        private const int VertexStride = 28;
        /// <summary>
        /// Bytes per BeamInstance: a 64-byte matrix plus three 16-byte vectors, matching the std430
        /// struct the vertex shader indexes. Draw divides the frame byte offset by this to get the
        /// first instance index, e.g. 1120 / 112 = 10.
        /// </summary>
        public const int InstanceStride = 112;
        /// <summary>
        /// Size of the vertex-stage push constant block, which is the shader's single vec4 misc.
        /// </summary>
        private const uint PushConstantSize = 16;
        /// <summary>
        /// The fields mirror the shader's mvp, beamUV, addColor and tint in that order, using the same
        /// layout as the shader comments.
        /// </summary>
        public struct BeamInstance
        {
            /// <summary>
            /// Full model-view-projection in OpenGL clip conventions; the vertex shader flips Y and
            /// remaps Z itself.
            /// </summary>
            public Matrix4 Mvp;
            /// <summary>
            /// xy samples the light texture and z is the narrow ring's radius as a fraction of the
            /// base radius (0 gives a pointed cone). w is a brightness multiplier stored minus one,
            /// so 0 leaves brightness unchanged and -1 or less gives black.
            /// </summary>
            public Vector4 BeamUV;
            /// <summary>
            /// xyz is added to the texture color before the alpha scaling. A w above zero makes the
            /// fragment shader draw white with alpha scaled by w. In flat-mask mode xyz alone is
            /// the output color.
            /// </summary>
            public Vector4 AddColor;
            /// <summary>
            /// xyz is a color multiplier stored minus one and clamped at zero after adding one,
            /// applied to the texture sample; 0 means unchanged. w is not read by the shaders.
            /// </summary>
            public Vector4 Tint;
        }

        /// <summary>
        /// Per-vertex layout of the shared cone mesh, matching VertexStride and the two vertex
        /// attributes at offsets 0 and 12.
        /// </summary>
        private struct ConeVertex
        {
            public Vector3 Position;
            public Vector4 Color;
        }

        private readonly VkContext _ctx;

        private PipelineLayout _pipelineLayout;
        private Pipeline _pipeline;
        private ShaderModule _vertModule;
        private ShaderModule _fragModule;

        private DescriptorSetLayout _descriptorSetLayout;  // binding 0 = combined texture sampler, binding 1 = storage buffer
        private DescriptorPool _descriptorPool;

        private bool _disposed;
        /// <summary>
        /// Once set, every later Create returns at once, so a shader compile error is not retried
        /// for this instance.
        /// </summary>
        private bool _shaderCompileFailed;

        // Shared unit cone geometry
        private Buffer _vertexBuffer;
        private DeviceMemory _vertexMemory;
        private Buffer _indexBuffer;
        private DeviceMemory _indexMemory;
        private int _indexCount;
        /// <summary>
        /// Set after the cone buffers are filled; Destroy clears it so the next Draw uploads the
        /// mesh again.
        /// </summary>
        private bool _coneUploaded;

        // Instance data buffer: CPU-visible host-coherent, WRITE-ONLY per frame via persistent mapping
        private Buffer _instanceBuffer;
        private DeviceMemory _instanceMemory;
        /// <summary>
        /// Current size in bytes of the instance buffer; the bytes appended during a frame must fit
        /// below it.
        /// </summary>
        private ulong _instanceCapacity;
        /// <summary>
        /// Host address of the whole instance buffer, kept mapped from allocation until the buffer
        /// is replaced or destroyed.
        /// </summary>
        private IntPtr _instanceMapped;
        /// <summary>
        /// Byte offset where the next Draw appends its records; each Draw advances it by its record
        /// bytes and only BeginFrame resets it.
        /// </summary>
        private ulong _instanceFrameOffset;

        /// <summary>
        /// Reads its instance from the storage buffer at gl_InstanceIndex plus the offset packed as
        /// float bits in misc.x. It scales the xy of each vertex by mix(beamUV.z, 1, -z): the z = 0
        /// ring shrinks to beamUV.z while the z = -1 base stays at 1, e.g. 0.25 and 1. It then maps
        /// OpenGL clip space to Vulkan's: Y is negated and z = -w becomes 0 while z = w stays w.
        /// </summary>
        private const string VertexShaderSource =
            "#version 450\r\n" +
            "\r\n" +
            "layout(push_constant) uniform PushConstants\r\n" +
            "{\r\n" +
            "    // x = instanceOffset (uintBitsToFloat), yzw = pad\r\n" +
            "    vec4 misc;\r\n" +
            "} pc;\r\n" +
            "\r\n" +
            "struct BeamInstance\r\n" +
            "{\r\n" +
            "    mat4 mvp;\r\n" +
            "    vec4 beamUV;       // xy = uv, z = доля диска светильника в радиусе основания (0 = точечный конус)\r\n" +
            "    vec4 addColor;     // xyz = additive color, w = placeholder alpha (0 = обычный прибор)\r\n" +
            "    vec4 tint;         // xyz = оттенок лампы минус единица (цветовая температура), w = запас\r\n" +
            "};\r\n" +
            "\r\n" +
            "layout(std430, set = 0, binding = 1) readonly buffer InstanceData\r\n" +
            "{\r\n" +
            "    BeamInstance instances[];\r\n" +
            "};\r\n" +
            "\r\n" +
            "layout(location = 0) in vec3 aPosition;\r\n" +
            "layout(location = 1) in vec4 aColor;\r\n" +
            "\r\n" +
            "layout(location = 0) out vec4 vColor;\r\n" +
            "layout(location = 1) out vec2 vBeamUV;\r\n" +
            "layout(location = 2) out vec3 vAddColor;\r\n" +
            "layout(location = 3) flat out float vFlatMask;\r\n" +
            "layout(location = 4) flat out float vPlaceholder;\r\n" +
            "layout(location = 5) flat out float vFogGain;\r\n" +
            "layout(location = 6) flat out vec3 vTint;\r\n" +
            "\r\n" +
            "void main()\r\n" +
            "{\r\n" +
            "    uint instanceOffset = floatBitsToUint(pc.misc.x);\r\n" +
            "    BeamInstance inst = instances[gl_InstanceIndex + instanceOffset];\r\n" +
            "    vColor = aColor;\r\n" +
            "    vBeamUV = inst.beamUV.xy;\r\n" +
            "    vAddColor = inst.addColor.xyz;\r\n" +
            "    vFlatMask = pc.misc.y;\r\n" +
            "    vPlaceholder = inst.addColor.w;\r\n" +
            "    // Дымка: beamUV.w — множитель яркости минус единица.\r\n" +
            "    vFogGain = max(inst.beamUV.w + 1.0, 0.0);\r\n" +
            "    // Цветовая температура лампы: множитель цвета DMX минус единица.\r\n" +
            "    vTint = max(inst.tint.xyz + vec3(1.0), vec3(0.0));\r\n" +
            "\r\n" +
            "    // Диск светильника: кольцо у вершины (z = 0) ужимается до доли r0 / r1, основание\r\n" +
            "    // (z = -1) остаётся единичным — между ними линейно, то есть усечённый конус.\r\n" +
            "    // Ноль стягивает кольцо в точку: прежний конус, лишние треугольники нулевой площади.\r\n" +
            "    vec3 pos = aPosition;\r\n" +
            "    pos.xy *= mix(inst.beamUV.z, 1.0, -pos.z);\r\n" +
            "\r\n" +
            "    vec4 clip = inst.mvp * vec4(pos, 1.0);\r\n" +
            "    // OpenGL clip space -> Vulkan: Y flip, Z remap [-w,w] -> [0,w]\r\n" +
            "    clip.y = -clip.y;\r\n" +
            "    clip.z = (clip.z + clip.w) * 0.5;\r\n" +
            "    gl_Position = clip;\r\n" +
            "}\r\n";

        /// <summary>
        /// Handles three cases. Flat mask outputs addColor wherever interpolated alpha is at least
        /// 0.1. Instances with addColor.w above zero draw white. Otherwise the shader samples the
        /// texel at beamUV times the tint, or black when the cell from uv lies outside the texture.
        /// Color becomes (color + addColor) times alpha and the brightness gain. lsFixtureMark
        /// moves alpha strictly between 0.53 and 0.67 to 0.53 below 0.6, else 0.67.
        /// </summary>
        private const string FragmentShaderSource =
            "#version 450\r\n" +
            "\r\n" +
            "layout(set = 0, binding = 0) uniform sampler2D lightTexture;\r\n" +
            "\r\n" +
            "// Прибор за краем поля маппинга — тёмный луч, а не цвет прижатого к краю\r\n" +
            "// текселя. Клетка прибора — floor(uv*size - 0.5).\r\n" +
            "bool beamOnField(vec2 uv)\r\n" +
            "{\r\n" +
            "    ivec2 sz = textureSize(lightTexture, 0);\r\n" +
            "    ivec2 px = ivec2(floor(uv * vec2(sz) - 0.49609375));\r\n" +
            "    return px.x >= 0 && px.y >= 0 && px.x < sz.x && px.y < sz.y;\r\n" +
            "}\r\n" +
            "\r\n" +
            "layout(location = 0) in vec4 vColor;\r\n" +
            "layout(location = 1) in vec2 vBeamUV;\r\n" +
            "layout(location = 2) in vec3 vAddColor;\r\n" +
            "layout(location = 3) flat in float vFlatMask;\r\n" +
            "layout(location = 4) flat in float vPlaceholder;\r\n" +
            "layout(location = 5) flat in float vFogGain;\r\n" +
            "layout(location = 6) flat in vec3 vTint;\r\n" +
            "\r\n" +
            "layout(location = 0) out vec4 FragColor;\r\n" +
            "\r\n" +
            "// Альфа прибора не попадает в полосу объектов (BloomMask.FixtureMark).\r\n" +
            "float lsFixtureMark(float a)\r\n" +
            "{\r\n" +
            "    if (a <= 0.53 || a >= 0.67) return a;\r\n" +
            "    return a < 0.6 ? 0.53 : 0.67;\r\n" +
            "}\r\n" +
            "\r\n" +
            "void main()\r\n" +
            "{\r\n" +
            "    // Flat-mask mode (selection-outline ID mask): hard-edged cone footprint in\r\n" +
            "    // the per-instance ID color; zero outside the cutoff so Max blending leaves\r\n" +
            "    // the destination untouched there.\r\n" +
            "    if (vFlatMask > 0.5)\r\n" +
            "    {\r\n" +
            "        float m = step(0.1, vColor.a);\r\n" +
            "        FragColor = vec4(vAddColor * m, 1.0);\r\n" +
            "        return;\r\n" +
            "    }\r\n" +
            "\r\n" +
            "    // Заготовка прибора (ещё не привязан к патчу): каналов у неё нет, цвет с\r\n" +
            "    // DMX-текстуры брать неоткуда — луч рисуется БЕЛЫМ, а его альфа-градиент\r\n" +
            "    // домножается на placeholder (0.5 = «полупрозрачный»). Ноль в поле — обычный\r\n" +
            "    // прибор, ветка не меняет ничего.\r\n" +
            "    float ph = max(vPlaceholder, 0.0);\r\n" +
            "    vec3 texColor = ph > 0.0 ? vec3(1.0)\r\n" +
            "        : (beamOnField(vBeamUV) ? texture(lightTexture, vBeamUV).rgb * vTint : vec3(0.0));\r\n" +
            "    float alpha = ph > 0.0 ? vColor.a * ph : vColor.a;\r\n" +
            "    // Дымка: луч ярче в густой дымке и тусклее за ней — меняется только цвет,\r\n" +
            "    // альфа остаётся меткой свечения кадра.\r\n" +
            "    // Альфа-метка луча вне полосы «Свечения объектов».\r\n" +
            "    FragColor = vec4((texColor + vAddColor) * alpha * vFogGain, lsFixtureMark(alpha));\r\n" +
            "}\r\n";

        /// <summary>
        /// True once Create has built the pipeline; false before Create, after a failed shader
        /// compile, or after Destroy.
        /// </summary>
        public bool IsValid => _pipeline.Handle != 0;

        /// <summary>Rewind the per-frame instance append offset. Call once per IMGUI frame before drawing.</summary>
        public void BeginFrame() => _instanceFrameOffset = 0;

        // Cache descriptor sets by (texture, backing buffer) so multi-pass frames
        // don't exhaust the pool.
        private readonly ConcurrentDictionary<ulong, DescriptorSet> _descriptorCache = new();

        /// <summary>
        /// Only stores the context; no Vulkan objects exist until Create is called.
        /// </summary>
        public VkBeamInstancedPipeline(VkContext ctx)
        {
            _ctx = ctx ?? throw new ArgumentNullException(nameof(ctx));
        }

        /// <summary>
        /// Rebuilds every device object for the given render pass. Because it runs Destroy first,
        /// the cone and instance buffers and cached descriptor sets are also released, to be
        /// recreated lazily by the next Draw. A shader compile failure logs and returns with
        /// IsValid false, while a pipeline layout or pipeline creation failure throws.
        /// </summary>
        public unsafe void Create(RenderPass renderPass)
        {
            if (_shaderCompileFailed)
            {
                return;
            }

            // Called first so a repeated Create releases the previous pipeline, layout, pool and
            // modules before making new ones.
            Destroy();

            IVkShaderCompiler compiler = _ctx.ShaderCompiler;

            VkShaderCompileResult vsResult = compiler.Compile(
                VertexShaderSource, ShaderStageType.VertexShader, Array.Empty<string>(), "vulkan1.3", "beam_instanced_vert");
            if (!vsResult.Success)
            {
                _shaderCompileFailed = true;
                Logger.Error("VkBeamInstancedPipeline: vertex shader compile failed: {Error}", vsResult.Error);
                return;
            }

            VkShaderCompileResult fsResult = compiler.Compile(
                FragmentShaderSource, ShaderStageType.FragmentShader, Array.Empty<string>(), "vulkan1.3", "beam_instanced_frag");
            if (!fsResult.Success)
            {
                _shaderCompileFailed = true;
                Logger.Error("VkBeamInstancedPipeline: fragment shader compile failed: {Error}", fsResult.Error);
                return;
            }

            // Modules are kept in fields so Destroy can release them.
            _vertModule = _ctx.ShaderModuleFactory.CreateShaderModule(vsResult.Spirv);
            _fragModule = _ctx.ShaderModuleFactory.CreateShaderModule(fsResult.Spirv);

            // Both stages share one unmanaged ANSI entry-point name, freed in the finally block
            // after the pipeline call has returned or thrown.
            IntPtr entryPtr = System.Runtime.InteropServices.Marshal.StringToHGlobalAnsi("main");

            try
            {
                PipelineShaderStageCreateInfo* stages = stackalloc PipelineShaderStageCreateInfo[2];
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

                VertexInputBindingDescription bindingDesc = new()
                {
                    Binding = 0,
                    Stride = VertexStride, // position(12) + color(16)
                    InputRate = VertexInputRate.Vertex
                };

                VertexInputAttributeDescription* attribs = stackalloc VertexInputAttributeDescription[2];
                attribs[0] = new VertexInputAttributeDescription { Binding = 0, Location = 0, Format = Format.R32G32B32Sfloat, Offset = 0 };
                // Color begins right after the 12-byte position, matching the ConeVertex field
                // order.
                attribs[1] = new VertexInputAttributeDescription { Binding = 0, Location = 1, Format = Format.R32G32B32A32Sfloat, Offset = 12 };

                PipelineVertexInputStateCreateInfo vertexInput = new()
                {
                    SType = StructureType.PipelineVertexInputStateCreateInfo,
                    VertexBindingDescriptionCount = 1,
                    PVertexBindingDescriptions = &bindingDesc,
                    VertexAttributeDescriptionCount = 2,
                    PVertexAttributeDescriptions = attribs,
                };

                PipelineInputAssemblyStateCreateInfo inputAssembly = new()
                {
                    SType = StructureType.PipelineInputAssemblyStateCreateInfo,
                    Topology = PrimitiveTopology.TriangleList,
                };

                // Placeholder 1x1 viewport and scissor. Both are dynamic states, so the caller
                // must set them on the command buffer before Draw, which never sets them.
                Viewport viewport = new() { Width = 1, Height = 1, MaxDepth = 1.0f };
                Rect2D scissor = new() { Extent = new Extent2D { Width = 1, Height = 1 } };

                PipelineViewportStateCreateInfo viewportState = new()
                {
                    SType = StructureType.PipelineViewportStateCreateInfo,
                    ViewportCount = 1,
                    PViewports = &viewport,
                    ScissorCount = 1,
                    PScissors = &scissor,
                };

                // No culling, so both the outer and inner faces of the open cone are rasterized.
                PipelineRasterizationStateCreateInfo rasterizer = new()
                {
                    SType = StructureType.PipelineRasterizationStateCreateInfo,
                    PolygonMode = PolygonMode.Fill,
                    LineWidth = 1.0f,
                    CullMode = CullModeFlags.None,
                    FrontFace = FrontFace.CounterClockwise,
                };

                // Sample count is taken from the render pass so the pipeline matches its
                // attachments.
                PipelineMultisampleStateCreateInfo multisampling = new()
                {
                    SType = StructureType.PipelineMultisampleStateCreateInfo,
                    RasterizationSamples = _ctx.RenderPassSamples(renderPass),
                };

                // With BlendOp.Max Vulkan ignores the blend factors, so each written channel
                // becomes the larger of source and destination, and overlapping beams do not add
                // up. Alpha is left out of the write mask, so the attachment's alpha keeps its
                // prior value.
                PipelineColorBlendAttachmentState colorBlendAttachment = new()
                {
                    ColorWriteMask = ColorComponentFlags.RBit | ColorComponentFlags.GBit |
                                     ColorComponentFlags.BBit,
                    BlendEnable = new Bool32(true),
                    SrcColorBlendFactor = BlendFactor.SrcAlpha,    // max blending
                    DstColorBlendFactor = BlendFactor.One,
                    ColorBlendOp = BlendOp.Max,
                    SrcAlphaBlendFactor = BlendFactor.One,
                    DstAlphaBlendFactor = BlendFactor.Zero,
                    AlphaBlendOp = BlendOp.Max,
                };

                PipelineColorBlendStateCreateInfo colorBlendState = new()
                {
                    SType = StructureType.PipelineColorBlendStateCreateInfo,
                    AttachmentCount = 1,
                    PAttachments = &colorBlendAttachment,
                };

                // Beams are hidden behind nearer scene depth but write no depth, so overlapping
                // beams never hide one another.
                PipelineDepthStencilStateCreateInfo depthStencil = new()
                {
                    SType = StructureType.PipelineDepthStencilStateCreateInfo,
                    DepthTestEnable = new Bool32(true),
                    DepthWriteEnable = new Bool32(false),
                    DepthCompareOp = CompareOp.LessOrEqual,
                };

                DynamicState* dynamicStates = stackalloc DynamicState[] { DynamicState.Viewport, DynamicState.Scissor };
                PipelineDynamicStateCreateInfo dynamicState = new()
                {
                    SType = StructureType.PipelineDynamicStateCreateInfo,
                    DynamicStateCount = 2,
                    PDynamicStates = dynamicStates,
                };

                // Binding 0 feeds the fragment shader's light texture; binding 1 is the instance
                // array read in the vertex shader.
                DescriptorSetLayoutBinding* bindings = stackalloc DescriptorSetLayoutBinding[2];
                bindings[0] = new DescriptorSetLayoutBinding
                {
                    Binding = 0,
                    DescriptorType = DescriptorType.CombinedImageSampler,
                    DescriptorCount = 1,
                    StageFlags = ShaderStageFlags.FragmentBit,
                };
                bindings[1] = new DescriptorSetLayoutBinding
                {
                    Binding = 1,
                    DescriptorType = DescriptorType.StorageBuffer,
                    DescriptorCount = 1,
                    StageFlags = ShaderStageFlags.VertexBit,
                };

                DescriptorSetLayoutCreateInfo layoutCreateInfo = new()
                {
                    SType = StructureType.DescriptorSetLayoutCreateInfo,
                    BindingCount = 2,
                    PBindings = bindings,
                };

                fixed (DescriptorSetLayout* layoutPtr = &_descriptorSetLayout)
                {
                    _ctx.Api.CreateDescriptorSetLayout(
                        _ctx.Device, &layoutCreateInfo, null, layoutPtr);
                }

                // Pool sized for many passes: each uncached Draw allocates one descriptor set.
                // Descriptor sets are cached by (texture, backing buffer) so the pool is not
                // exhausted within a single IMGUI frame with many beam passes.
                DescriptorPoolSize* poolSizes = stackalloc DescriptorPoolSize[2];
                poolSizes[0] = new DescriptorPoolSize
                {
                    Type = DescriptorType.CombinedImageSampler,
                    DescriptorCount = 32,
                };
                poolSizes[1] = new DescriptorPoolSize
                {
                    Type = DescriptorType.StorageBuffer,
                    DescriptorCount = 32,
                };

                // FreeDescriptorSetBit allows single sets to be freed when the instance buffer is
                // replaced. At most 32 sets can be live, each holding one image and one buffer
                // descriptor. With more than 32 distinct texture and sampler pairs per instance
                // buffer, allocation fails and those Draws record nothing.
                DescriptorPoolCreateInfo poolInfo = new()
                {
                    SType = StructureType.DescriptorPoolCreateInfo,
                    Flags = DescriptorPoolCreateFlags.FreeDescriptorSetBit,
                    MaxSets = 32,
                    PoolSizeCount = 2,
                    PPoolSizes = poolSizes,
                };

                fixed (DescriptorPool* poolPtr = &_descriptorPool)
                {
                    _ctx.Api.CreateDescriptorPool(
                        _ctx.Device, &poolInfo, null, poolPtr);
                }

                PushConstantRange pushConstantRange = new()
                {
                    StageFlags = ShaderStageFlags.VertexBit,
                    Offset = 0,
                    Size = PushConstantSize,  // uint instanceOffset, flat-mask flag, 2 padding floats
                };

                // Copied to a local so its address can be taken without pinning the field.
                DescriptorSetLayout layout = _descriptorSetLayout;
                PipelineLayoutCreateInfo layoutInfo = new()
                {
                    SType = StructureType.PipelineLayoutCreateInfo,
                    SetLayoutCount = 1,
                    PSetLayouts = &layout,
                    PushConstantRangeCount = 1,
                    PPushConstantRanges = &pushConstantRange,
                };

                fixed (PipelineLayout* pipelineLayoutPtr = &_pipelineLayout)
                {
                    Result result = _ctx.Api.CreatePipelineLayout(
                        _ctx.Device, &layoutInfo, null, pipelineLayoutPtr);
                    if (result != Result.Success)
                    {
                        throw new InvalidOperationException($"Failed to create beam instanced pipeline layout: {result}");
                    }
                }

                GraphicsPipelineCreateInfo pipelineInfo = new()
                {
                    SType = StructureType.GraphicsPipelineCreateInfo,
                    StageCount = 2,
                    PStages = stages,
                    PVertexInputState = &vertexInput,
                    PInputAssemblyState = &inputAssembly,
                    PViewportState = &viewportState,
                    PRasterizationState = &rasterizer,
                    PMultisampleState = &multisampling,
                    PColorBlendState = &colorBlendState,
                    PDepthStencilState = &depthStencil,
                    PDynamicState = &dynamicState,
                    Layout = _pipelineLayout,
                    RenderPass = renderPass,
                };

                fixed (Pipeline* pipelinePtr = &_pipeline)
                {
                    // Creation goes through the context's shared pipeline cache.
                    Result result = _ctx.Api.CreateGraphicsPipelines(
                        _ctx.Device, _ctx.PipelineCache, 1, &pipelineInfo, null, pipelinePtr);
                    if (result != Result.Success)
                    {
                        throw new InvalidOperationException($"Failed to create beam instanced pipeline: {result}");
                    }
                }

                Logger.Info("VkBeamInstancedPipeline: created successfully");
            }
            finally
            {
                System.Runtime.InteropServices.Marshal.FreeHGlobal(entryPtr);
            }
        }

        /// <summary>
        /// Builds the unit cone on the CPU once and copies it into host-visible vertex and index
        /// buffers. The ring at z = 0 is white with alpha 1 and the ring at z = -1 is all zeros, so
        /// interpolated alpha fades from 1 at the narrow end to 0 at the base. Vertices are never
        /// shared: index k simply points at vertex k.
        /// </summary>
        private unsafe void EnsureConeUploaded()
        {
            if (_coneUploaded)
            {
                return;
            }

            // 32 slices × 3 triangles × 3 vertices = 288 vertices and as many indices.
            const int totalVertices = ConeSegments * 3 * 3;
            var verts = new ConeVertex[totalVertices];
            var indices = new uint[totalVertices];

            var apex = new Vector4(1f, 1f, 1f, 1f);
            var baseCol = new Vector4(0f, 0f, 0f, 0f);
            // Angle per slice: 2π / 32 ≈ 0.196 radians; slice i spans i·step to (i+1)·step, so the
            // last slice closes at 2π.
            float step = (2f * MathF.PI) / ConeSegments;

            int vi = 0;
            // Appends one vertex plus an index equal to its position, advancing the shared counter
            // vi.
            void Put(Vector3 position, Vector4 color)
            {
                verts[vi] = new ConeVertex { Position = position, Color = color };
                indices[vi] = (uint)vi;
                vi++;
            }

            for (int i = 0; i < ConeSegments; i++)
            {
                float ang0 = i * step;
                float ang1 = (i + 1) * step;
                var a0 = new Vector3(MathF.Cos(ang0), MathF.Sin(ang0), 0f);
                var a1 = new Vector3(MathF.Cos(ang1), MathF.Sin(ang1), 0f);
                var b0 = new Vector3(MathF.Cos(ang0), MathF.Sin(ang0), -1f);
                var b1 = new Vector3(MathF.Cos(ang1), MathF.Sin(ang1), -1f);

                Put(a0, apex); Put(b0, baseCol); Put(b1, baseCol);   // lateral tri 1
                Put(a0, apex); Put(b1, baseCol); Put(a1, apex);      // lateral tri 2
                // Cap triangle fans the z = 0 ring from its center. The vertex shader scales it
                // with the ring, so beamUV.z = 0 collapses it to zero area.
                Put(Vector3.Zero, apex); Put(a0, apex); Put(a1, apex); // base cap
            }

            _indexCount = totalVertices;

            // 288 × 28 = 8064 bytes.
            ulong vSize = totalVertices * VertexStride;
            (_vertexBuffer, _vertexMemory) = _ctx.CreateBuffer(
                vSize, BufferUsageFlags.VertexBufferBit, MemoryPropertyFlags.HostVisibleBit | MemoryPropertyFlags.HostCoherentBit);
            {
                void* pData;
                // Mapped only for the copy; host-coherent memory needs no flush before unmapping.
                _ctx.Api.MapMemory(_ctx.Device, _vertexMemory, 0, vSize, 0, &pData);
                fixed (ConeVertex* src = verts)
                {
                    System.Buffer.MemoryCopy(src, pData, vSize, vSize);
                }
                _ctx.Api.UnmapMemory(_ctx.Device, _vertexMemory);
            }

            // 288 × 4 = 1152 bytes of 32-bit indices, matching IndexType.Uint32 in Draw.
            ulong iSize = totalVertices * sizeof(uint);
            (_indexBuffer, _indexMemory) = _ctx.CreateBuffer(
                iSize, BufferUsageFlags.IndexBufferBit, MemoryPropertyFlags.HostVisibleBit | MemoryPropertyFlags.HostCoherentBit);
            {
                void* pData;
                _ctx.Api.MapMemory(_ctx.Device, _indexMemory, 0, iSize, 0, &pData);
                fixed (uint* src = indices)
                {
                    System.Buffer.MemoryCopy(src, pData, iSize, iSize);
                }
                _ctx.Api.UnmapMemory(_ctx.Device, _indexMemory);
            }

            _coneUploaded = true;
        }

        /// <summary>
        /// Makes sure the mapped buffer holds at least requiredBytes, which Draw passes as the
        /// frame offset plus its new records. When it must grow, the old buffer is unmapped and
        /// given to the context's deferred destroy. Each cached set points at that buffer, so each
        /// is given to deferred freeing. A larger buffer is then created and mapped. Earlier
        /// records of the frame are not copied over, and earlier draws keep the sets they bound.
        /// </summary>
        private unsafe void EnsureInstanceCapacity(ulong requiredBytes)
        {
            if (requiredBytes <= _instanceCapacity)
            {
                return;
            }

            // Tear down the existing WRITE-ONLY instance buffer (defer cleanup for in-flight safety)
            if (_instanceBuffer.Handle != 0)
            {
                _ctx.Api.UnmapMemory(_ctx.Device, _instanceMemory);
                _ctx.DeferDestroyBuffer(_instanceBuffer, _instanceMemory);
                _instanceBuffer = default;
                _instanceMemory = default;
                _instanceMapped = IntPtr.Zero;

                // Invalidate cached descriptor sets: they reference the old buffer.
                foreach (DescriptorSet set in _descriptorCache.Values)
                {
                    _ctx.DeferFreeDescriptorSet(_descriptorPool, set);
                }
                _descriptorCache.Clear();
            }

            // Allocate with generous headroom so multi-pass frames don't thrash.
            ulong newCapacity = Math.Max(requiredBytes, (ulong)(requiredBytes * 1.5));
            (_instanceBuffer, _instanceMemory) = _ctx.CreateBuffer(
                newCapacity,
                BufferUsageFlags.StorageBufferBit,
                MemoryPropertyFlags.HostVisibleBit | MemoryPropertyFlags.HostCoherentBit);

            // Persistent mapping: host memory stays mapped for the lifetime of the buffer.
            {
                void* pData;
                // Maps the whole new range and keeps the pointer until the next growth or Destroy.
                _ctx.Api.MapMemory(_ctx.Device, _instanceMemory, 0, newCapacity, 0, &pData);
                _instanceMapped = (IntPtr)pData;
                _instanceCapacity = newCapacity;
            }
        }

        /// <summary>
        /// Draw many beam cones with static geometry. Uploads <paramref name="instanceCount"/> instance records
        /// (112 bytes each) from <paramref name="instances"/> into a dynamic SSBO.
        /// The light texture is supplied by the caller.
        /// </summary>
        public unsafe void Draw(
            CommandBuffer cmd,
            IntPtr instances,
            int instanceCount,
            ImageView textureView,
            Sampler textureSampler,
            bool flatMask = false)
        {
            // Each of the three early returns records nothing and leaves the frame offset
            // unchanged: no pipeline, a null texture view or sampler handle, or a count that is
            // not positive.
            if (_pipeline.Handle == 0)
            {
                return;
            }

            if (textureView.Handle == 0 || textureSampler.Handle == 0)
            {
                return;
            }

            if (instanceCount <= 0)
            {
                return;
            }

            // Lazy upload recreates the mesh after a Destroy run by Create.
            EnsureConeUploaded();

            // Example: 10 instances take 1120 bytes; a second Draw of 10 in the same frame then
            // requires 2240 bytes in total.
            ulong instanceDataBytes = (ulong)(instanceCount * InstanceStride);
            ulong requiredOffsetBytes = _instanceFrameOffset + instanceDataBytes;
            EnsureInstanceCapacity(requiredOffsetBytes);
            // Host writes directly into the instance SSBO — no transfer, no submit, no fence.
            // Each Draw appends at a growing frame offset so multi-pass draws never
            // overwrite a prior pass.
            System.Buffer.MemoryCopy(
                instances.ToPointer(),
                (void*)(_instanceMapped + (nint)_instanceFrameOffset),
                _instanceCapacity - _instanceFrameOffset,
                instanceDataBytes);

            // Index of this pass's first instance in the SSBO.
            uint instanceOffset = (uint)(_instanceFrameOffset / InstanceStride);
            // Advanced before the descriptor lookup, so the next Draw in the frame starts after
            // these records. Example: an offset of 1120 gave instanceOffset 10, and the offset now
            // becomes 2240.
            _instanceFrameOffset += instanceDataBytes;

            // Descriptor set: texture + instance buffer.
            DescriptorSet set = GetOrCreateDescriptorSet(textureView, textureSampler, _instanceBuffer);
            // A failed allocation skips the draw; GetOrCreateDescriptorSet has already logged it.
            if (set.Handle == 0)
            {
                return;
            }

            Vk api = _ctx.Api;
            api.CmdBindPipeline(cmd, PipelineBindPoint.Graphics, _pipeline);
            api.CmdBindDescriptorSets(cmd, PipelineBindPoint.Graphics, _pipelineLayout,
                0, 1, &set, 0, null);
            // Vertex push constants: uint instanceOffset, then 12 bytes padding.
            // misc.y = 1 selects the flat-mask variant (selection-outline ID mask).
            float* vs = stackalloc float[] { BitConverter.Int32BitsToSingle((int)instanceOffset), flatMask ? 1f : 0f, 0f, 0f };
            api.CmdPushConstants(cmd, _pipelineLayout, ShaderStageFlags.VertexBit,
                0, PushConstantSize, vs);

            // Draw
            Buffer vb = _vertexBuffer;
            ulong vbOffset = 0UL;
            // The mesh is shared by every instance; per-instance data comes only from the storage
            // buffer, not from a vertex binding.
            api.CmdBindVertexBuffers(cmd, 0, 1, &vb, &vbOffset);
            api.CmdBindIndexBuffer(cmd, _indexBuffer, 0UL, IndexType.Uint32);
            // First instance is 0, so gl_InstanceIndex runs from 0 to instanceCount-1 and the
            // shader adds the pushed offset to reach this pass's records.
            api.CmdDrawIndexed(cmd, (uint)_indexCount, (uint)instanceCount, 0, 0, 0);
            _ctx.TrackDrawCall(_indexCount, instanceCount);
        }

        /// <summary>
        /// Returns the set for this texture view, sampler and instance buffer, allocating and
        /// writing a new one on a cache miss. The key is one ulong built from the three handles by
        /// multiplication and XOR. A failed allocation logs and returns a null handle, which is not
        /// cached.
        /// </summary>
        private unsafe DescriptorSet GetOrCreateDescriptorSet(
            ImageView textureView,
            Sampler textureSampler,
            Buffer instanceBuffer)
        {
            // Cache key combines texture view, sampler, and the instance backing buffer so
            // multi-pass frames don't exhaust the pool and rebinding the same texture isn't costly.
            ulong key = (textureView.Handle * 31UL) ^ (textureSampler.Handle * 17UL) ^ instanceBuffer.Handle;
            if (_descriptorCache.TryGetValue(key, out DescriptorSet existing))
            {
                return existing;
            }

            DescriptorSetLayout layout = _descriptorSetLayout;
            DescriptorSetAllocateInfo allocInfo = new()
            {
                SType = StructureType.DescriptorSetAllocateInfo,
                DescriptorPool = _descriptorPool,
                DescriptorSetCount = 1,
                PSetLayouts = &layout,
            };
            DescriptorSet set;
            Result allocResult = _ctx.Api.AllocateDescriptorSets(_ctx.Device, &allocInfo, &set);
            if (allocResult != Result.Success)
            {
                Logger.Error("VkBeamInstancedPipeline: descriptor set allocation failed: {Result}", allocResult);
                return default;
            }

            // The image is described as ShaderReadOnlyOptimal, so it must be in that layout when
            // the draw executes.
            DescriptorImageInfo imageInfo = new()
            {
                ImageView = textureView,
                Sampler = textureSampler,
                ImageLayout = ImageLayout.ShaderReadOnlyOptimal,
            };

            // ulong.MaxValue is VK_WHOLE_SIZE, so the descriptor covers the whole buffer whatever
            // its capacity.
            DescriptorBufferInfo beamBufInfo = new()
            {
                Buffer = instanceBuffer,
                Offset = 0,
                Range = ulong.MaxValue,
            };

            WriteDescriptorSet* writes = stackalloc WriteDescriptorSet[2];
            writes[0] = new WriteDescriptorSet
            {
                SType = StructureType.WriteDescriptorSet,
                DstSet = set,
                DstBinding = 0,
                DescriptorType = DescriptorType.CombinedImageSampler,
                DescriptorCount = 1,
                PImageInfo = &imageInfo,
            };
            writes[1] = new WriteDescriptorSet
            {
                SType = StructureType.WriteDescriptorSet,
                DstSet = set,
                DstBinding = 1,
                DescriptorType = DescriptorType.StorageBuffer,
                DescriptorCount = 1,
                PBufferInfo = &beamBufInfo,
            };
            _ctx.Api.UpdateDescriptorSets(_ctx.Device, 2, writes, 0, null);

            // Stays cached until the instance buffer is replaced or Destroy runs; nothing else
            // evicts entries.
            _descriptorCache[key] = set;
            return set;
        }

        /// <summary>
        /// Releases every object at once, unlike the deferred calls used when the instance buffer
        /// grows. The pool goes before its layout, and destroying the pool frees all its sets,
        /// which is why the cache is cleared at the end. Every handle is reset to default, so a
        /// second call does nothing and the next Create and Draw rebuild everything.
        /// </summary>
        public unsafe void Destroy()
        {
            Vk api = _ctx.Api;
            Device device = _ctx.Device;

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

            if (_vertexBuffer.Handle != 0)
            {
                api.DestroyBuffer(device, _vertexBuffer, null);
                api.FreeMemory(device, _vertexMemory, null);
                _vertexBuffer = default;
                _vertexMemory = default;
            }
            if (_indexBuffer.Handle != 0)
            {
                api.DestroyBuffer(device, _indexBuffer, null);
                api.FreeMemory(device, _indexMemory, null);
                _indexBuffer = default;
                _indexMemory = default;
            }

            if (_instanceBuffer.Handle != 0)
            {
                // Unmap before freeing the memory that holds the persistent mapping.
                if (_instanceMapped != IntPtr.Zero)
                {
                    api.UnmapMemory(device, _instanceMemory);
                }
                api.DestroyBuffer(device, _instanceBuffer, null);
                api.FreeMemory(device, _instanceMemory, null);
                _instanceBuffer = default;
                _instanceMemory = default;
                _instanceMapped = IntPtr.Zero;
                _instanceCapacity = 0;
            }

            // Reset so the next Draw uploads the cone into fresh buffers.
            _coneUploaded = false;
            _descriptorCache.Clear();
        }

        /// <summary>
        /// The _disposed flag makes Destroy run at most once through Dispose.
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

        /// <summary>
        /// Static NLog logger for the compile, allocation and creation messages.
        /// </summary>
        private static readonly NLog.Logger Logger = NLog.LogManager.GetCurrentClassLogger();
    }
}
