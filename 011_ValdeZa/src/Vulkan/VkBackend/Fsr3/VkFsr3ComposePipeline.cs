/*
 * Draws the FSR 3 upscaled image into the current render pass target with one fullscreen triangle.
 * The colour comes from the upscaler output, the alpha from the low-resolution scene colour, and
 * the depth is rebuilt from the jittered low-resolution depth. Create compiles both shaders and
 * builds the descriptor set layout, pool, pipeline layout and pipeline for one render pass, after
 * first releasing any earlier objects. Draw records nothing until Create has produced a pipeline.
 * Each Draw gets a descriptor set from EnsureSet, pushes 32 bytes of constants and draws three
 * vertices. Destroy releases everything and may run repeatedly; Dispose calls it once.
 */
using System.Runtime.InteropServices;
using TorveRia.Common.Enums.Graphics;
using NLog;
using Silk.NET.Vulkan;
using PrimitiveTopology = Silk.NET.Vulkan.PrimitiveTopology;

namespace ValdeZa.Vulkan.VkBackend.Fsr3;

/// <summary>
/// Проход сборки итога: картинка FSR 3 растягивается на размер
/// цели вместе с глубиной. Переменное разрешение не даёт движку наложить
/// графический интерфейс поверх итога прежним копированием — окно не того
/// размера, не того действия. Сборка после этого — обычный графический проход:
/// сначала картинка, потом интерфейс поверх.
/// </summary>
/// <remarks>
/// «плоскость или край» по непод вижному окну 3×3 вокруг floor(q) —
/// в несдвинутых координатах. Интерфейс выпал бы из глубины итога и, с
/// <c>depthTest == Less</c>, задевал бы силуэты объёмных предметов и блики
/// сквозь них; теперь облако/сфера не выпадают и в кадре движения.
/// </remarks>
internal sealed class VkFsr3ComposePipeline : IDisposable
{
    /// <summary>
    /// Константы прохода: p — xy кадра/экран, zw последний тексель кадра;
    /// j — сдвиг камеры кадра в пикселях кадра.
    /// </summary>
    private const uint PushConstantSize = 32u;

    /// <summary>
    /// For each target pixel, q is its centre scaled into render pixels by p.xy: with target 1920
    /// and render 1280, p.x is 0.6667 and pixel 100 gives q.x = 100.5 × 0.6667 = 67.0. fsrOut is
    /// read at the target pixel itself, so it must cover the whole target. Alpha comes from the
    /// nearest scene texel, clamped to zw. unjitteredDepth treats the 3×3 window as planar when
    /// every row and column second difference, and the diagonal cross term, stays within 1/16 of
    /// the window's depth range. A planar window is sampled bilinearly at q + j − 0.5; any other
    /// window returns its largest depth value.
    /// </summary>
    internal const string FragmentShaderSource = """
        #version 450
        // Сборка итога FSR 3 в цель полного размера.
        layout(set = 0, binding = 0) uniform sampler2D fsrOut;
        layout(set = 0, binding = 1) uniform sampler2D sceneColor;
        layout(set = 0, binding = 2) uniform sampler2D sceneDepth;
        layout(push_constant) uniform PC
        {
            vec4 p; // xy — кадр/экран, zw — последний тексель кадра
            vec4 j; // xy — сдвиг камеры кадра в пикселях кадра (картинка вправо и вниз)
        } pc;
        layout(location = 0) in vec2 fragUV;
        layout(location = 0) out vec4 outColor;

        float depthAt(ivec2 t)
        {
            return texelFetch(sceneDepth, clamp(t, ivec2(0), ivec2(pc.p.zw)), 0).r;
        }

        // Глубина кадра без сдвига камеры в точке q (пиксели кадра), сдвиг кадра — j.
        // «Плоскость или край» решает НЕПОДВИЖНОЕ окно 3×3 вокруг floor(q): четвёрки выборки при любом сдвиге
        // лежат в нём. Плоскость — билинейно в q + j (глубина треугольника линейна по экрану, итог — несдвинутая
        // глубина); край предмета — самая дальняя глубина окна, одна и та же в любом кадре.
        float unjitteredDepth(vec2 q, vec2 j)
        {
            ivec2 c = ivec2(floor(q));
            float d[9];
            float lo = 1e30, hi = -1e30;
            for (int k = 0; k < 9; k++)
            {
                d[k] = depthAt(c + ivec2(k % 3 - 1, k / 3 - 1));
                lo = min(lo, d[k]);
                hi = max(hi, d[k]);
            }
            float tol = 0.0625 * (hi - lo) + 4e-7;
            bool planar = abs(d[0] + d[8] - d[2] - d[6]) <= 2.0 * tol;
            for (int r = 0; r < 3; r++)
            {
                planar = planar && abs(d[r * 3] + d[r * 3 + 2] - 2.0 * d[r * 3 + 1]) <= tol;
                planar = planar && abs(d[r] + d[6 + r] - 2.0 * d[3 + r]) <= tol;
            }
            if (!planar)
                return hi;
            vec2 g = q + j - 0.5;
            ivec2 i0 = ivec2(floor(g));
            vec2 f = g - vec2(i0);
            float d00 = depthAt(i0);
            float d10 = depthAt(i0 + ivec2(1, 0));
            float d01 = depthAt(i0 + ivec2(0, 1));
            float d11 = depthAt(i0 + ivec2(1, 1));
            return mix(mix(d00, d10, f.x), mix(d01, d11, f.x), f.y);
        }

        void main()
        {
            ivec2 ip = ivec2(gl_FragCoord.xy);
            vec3 c = texelFetch(fsrOut, ip, 0).rgb;
            vec2 q = (vec2(ip) + 0.5) * pc.p.xy;
            // Ближайший тексель пониженного кадра: метка свечения не смешивается.
            ivec2 s = clamp(ivec2(floor(q)), ivec2(0), ivec2(pc.p.zw));
            float a = texelFetch(sceneColor, s, 0).a;
            gl_FragDepth = unjitteredDepth(q, pc.j.xy);
            outColor = vec4(c, a);
        }

        """;

    private static readonly NLog.Logger Logger = NLog.LogManager.GetCurrentClassLogger();
    private readonly VkContext _ctx;
    private PipelineLayout _pipelineLayout;
    private Pipeline _pipeline;
    private ShaderModule _vertModule;
    private ShaderModule _fragModule;
    private DescriptorSetLayout _setLayout;
    private DescriptorPool _pool;
    /// <summary>
    /// The one live set, rebuilt by EnsureSet whenever any of the three view handles it was written
    /// with changes.
    /// </summary>
    private DescriptorSet _set;
    // Представления, на которые указывает текущий набор дескрипторов.
    private ulong _setOut;
    private ulong _setColor;
    private ulong _setDepth;
    private bool _disposed;

    /// <summary>
    /// True only after CreateGraphicsPipelines has succeeded; a shader compile failure leaves it
    /// false.
    /// </summary>
    public bool IsValid => _pipeline.Handle != 0;

    public VkFsr3ComposePipeline(VkContext ctx)
    {
        _ctx = ctx ?? throw new ArgumentNullException(nameof(ctx));
    }

    /// <summary>
    /// Destroy runs first, so calling Create again with a new render pass replaces every object.
    /// The pipeline is bound to subpass 0 and to that pass's sample count. A failing Vulkan call
    /// throws from Check, and the objects already created stay in the fields for Destroy to
    /// release.
    /// </summary>
    public unsafe void Create(RenderPass renderPass)
    {
        Destroy();
        // The vertex positions come from gl_VertexIndex alone: indices 0, 1 and 2 give uv (0,0),
        // (2,0) and (0,2), so clip positions (−1,−1), (3,−1) and (−1,3). That one triangle covers
        // the whole viewport, so no vertex input is declared.
        const string vertexShaderSource = """
            #version 450

            layout(location = 0) out vec2 fragUV;

            void main()
            {
                // Полноэкранный треугольник из gl_VertexIndex (тот же приём, что в bloom-проходах).
                vec2 uv = vec2((gl_VertexIndex << 1) & 2, gl_VertexIndex & 2);
                gl_Position = vec4(uv * 2.0 - 1.0, 0.0, 1.0);
                fragUV = uv;
            }

            """;
        var compiler = _ctx.ShaderCompiler;
        var vs = compiler.Compile(vertexShaderSource, ShaderStageType.Vertex, Array.Empty<string>(), "vulkan1.3", "fsr3_compose_vert");
        var fs = compiler.Compile(FragmentShaderSource, ShaderStageType.Fragment, Array.Empty<string>(), "vulkan1.3", "fsr3_compose_frag");
        if (!vs.Success || !fs.Success)
        {
            // Returns before any module exists, so IsValid stays false and Draw returns without
            // recording anything.
            Logger.Error("VkFsr3ComposePipeline: shader compile failed: {Error}", vs.Success ? fs.Error : vs.Error);
            return;
        }
        _vertModule = _ctx.ShaderModuleFactory.CreateShaderModule(vs.Spirv);
        _fragModule = _ctx.ShaderModuleFactory.CreateShaderModule(fs.Spirv);
        var api = _ctx.Api;

        // Bindings 0, 1 and 2 match the shader's fsrOut, sceneColor and sceneDepth in that order,
        // and only the fragment stage reads them.
        DescriptorSetLayoutBinding* bindings = stackalloc DescriptorSetLayoutBinding[3];
        for (uint b = 0; b < 3; b++)
        {
            bindings[b] = new DescriptorSetLayoutBinding
            {
                Binding = b,
                DescriptorType = DescriptorType.CombinedImageSampler,
                DescriptorCount = 1,
                StageFlags = ShaderStageFlags.FragmentBit,
            };
        }
        var setLayoutInfo = new DescriptorSetLayoutCreateInfo
        {
            SType = StructureType.DescriptorSetLayoutCreateInfo,
            BindingCount = 3,
            PBindings = bindings,
        };
        fixed (DescriptorSetLayout* sl = &_setLayout)
        {
            Check(api.CreateDescriptorSetLayout(_ctx.Device, &setLayoutInfo, null, sl), "set layout");
        }

        // Room for 16 sets of 3 samplers each. While 16 sets are still allocated,
        // AllocateDescriptorSets fails and EnsureSet skips that frame's draw.
        var poolSize = new DescriptorPoolSize
        {
            Type = DescriptorType.CombinedImageSampler,
            DescriptorCount = 3u * 16u,
        };
        var poolInfo = new DescriptorPoolCreateInfo
        {
            SType = StructureType.DescriptorPoolCreateInfo,
            // FREE_DESCRIPTOR_SET: наборы для прежних представлений возвращаются в пул.
            Flags = DescriptorPoolCreateFlags.FreeDescriptorSetBit,
            MaxSets = 16u,
            PoolSizeCount = 1,
            PPoolSizes = &poolSize,
        };
        fixed (DescriptorPool* pp = &_pool)
        {
            Check(api.CreateDescriptorPool(_ctx.Device, &poolInfo, null, pp), "pool");
        }

        // 32 bytes at offset 0: the two vec4 blocks p and j. This must match the size and stage
        // that Draw passes to CmdPushConstants.
        var pushRange = new PushConstantRange
        {
            StageFlags = ShaderStageFlags.FragmentBit,
            Size = PushConstantSize,
        };
        fixed (DescriptorSetLayout* sl = &_setLayout)
        {
            var plI = new PipelineLayoutCreateInfo
            {
                SType = StructureType.PipelineLayoutCreateInfo,
                SetLayoutCount = 1,
                PSetLayouts = sl,
                PushConstantRangeCount = 1,
                PPushConstantRanges = &pushRange,
            };
            fixed (PipelineLayout* pl = &_pipelineLayout)
            {
                Check(api.CreatePipelineLayout(_ctx.Device, &plI, null, pl), "pipeline layout");
            }
        }

        // Both stages use this one entry name. It must stay allocated until
        // CreateGraphicsPipelines returns, so it is freed in finally.
        var entry = Marshal.StringToHGlobalAnsi("main");
        try
        {
            PipelineShaderStageCreateInfo* stages = stackalloc PipelineShaderStageCreateInfo[2];
            stages[0] = new PipelineShaderStageCreateInfo
            {
                SType = StructureType.PipelineShaderStageCreateInfo,
                Stage = ShaderStageFlags.VertexBit,
                Module = _vertModule,
                PName = (byte*)entry,
            };
            stages[1] = new PipelineShaderStageCreateInfo
            {
                SType = StructureType.PipelineShaderStageCreateInfo,
                Stage = ShaderStageFlags.FragmentBit,
                Module = _fragModule,
                PName = (byte*)entry,
            };
            var vertexInput = new PipelineVertexInputStateCreateInfo { SType = StructureType.PipelineVertexInputStateCreateInfo };
            var ia = new PipelineInputAssemblyStateCreateInfo
            {
                SType = StructureType.PipelineInputAssemblyStateCreateInfo,
                Topology = PrimitiveTopology.TriangleList,
            };
            // Placeholders only: viewport and scissor are dynamic state, and Draw does not set
            // them, so the caller must set both before calling Draw.
            var viewport = new Viewport { Width = 1, Height = 1, MaxDepth = 1 };
            var scissor = new Rect2D { Extent = new Extent2D(1, 1) };
            var vp = new PipelineViewportStateCreateInfo
            {
                SType = StructureType.PipelineViewportStateCreateInfo,
                ViewportCount = 1,
                PViewports = &viewport,
                ScissorCount = 1,
                PScissors = &scissor,
            };
            // With no culling, the winding of the generated triangle does not matter.
            var rs = new PipelineRasterizationStateCreateInfo
            {
                SType = StructureType.PipelineRasterizationStateCreateInfo,
                PolygonMode = PolygonMode.Fill,
                LineWidth = 1,
                CullMode = CullModeFlags.None,
                FrontFace = FrontFace.CounterClockwise,
            };
            // The sample count must match the render pass attachments or the pipeline does not fit
            // that pass.
            var ms = new PipelineMultisampleStateCreateInfo
            {
                SType = StructureType.PipelineMultisampleStateCreateInfo,
                RasterizationSamples = _ctx.RenderPassSamples(renderPass),
            };
            var attachment = new PipelineColorBlendAttachmentState
            {
                ColorWriteMask = ColorComponentFlags.RBit | ColorComponentFlags.GBit | ColorComponentFlags.BBit | ColorComponentFlags.ABit,
                BlendEnable = false,
            };
            var cb = new PipelineColorBlendStateCreateInfo
            {
                SType = StructureType.PipelineColorBlendStateCreateInfo,
                AttachmentCount = 1,
                PAttachments = &attachment,
            };
            DynamicState* dyn = stackalloc DynamicState[2] { DynamicState.Viewport, DynamicState.Scissor };
            var ds = new PipelineDynamicStateCreateInfo
            {
                SType = StructureType.PipelineDynamicStateCreateInfo,
                DynamicStateCount = 2,
                PDynamicStates = dyn,
            };
            // The test is enabled with Always as the compare op, so every fragment passes and its
            // gl_FragDepth overwrites the target depth whatever was there before.
            var dsState = new PipelineDepthStencilStateCreateInfo
            {
                SType = StructureType.PipelineDepthStencilStateCreateInfo,
                DepthTestEnable = true, DepthWriteEnable = true, DepthCompareOp = CompareOp.Always,
            };
            var info = new GraphicsPipelineCreateInfo
            {
                SType = StructureType.GraphicsPipelineCreateInfo,
                StageCount = 2,
                PStages = stages,
                PVertexInputState = &vertexInput,
                PInputAssemblyState = &ia,
                PViewportState = &vp,
                PRasterizationState = &rs,
                PMultisampleState = &ms,
                PColorBlendState = &cb,
                PDepthStencilState = &dsState,
                PDynamicState = &ds,
                Layout = _pipelineLayout,
                RenderPass = renderPass,
                Subpass = 0,
            };
            fixed (Pipeline* pipe = &_pipeline)
            {
                Check(api.CreateGraphicsPipelines(_ctx.Device, _ctx.PipelineCache, 1, &info, null, pipe), "pipeline");
            }
        }
        finally { Marshal.FreeHGlobal(entry); }
    }

    /// <summary>
    /// Рисует итог FSR 3 в текущую цель: цвет из выхода апскейлера, альфа из
    /// кадра пониженного разрешения, глубина — несдвинутая глубина кадра.
    /// </summary>
    public unsafe void Draw(CommandBuffer cmd, ImageView fsrOut, ImageView sceneColor, ImageView depth, Sampler nearest, int renderW, int renderH, int dstW, int dstH,
        float jitterX = 0f, float jitterY = 0f)
    {
        // Nothing is recorded before a successful Create or when any of the three views is null.
        if (_pipeline.Handle == 0 || fsrOut.Handle == 0 || sceneColor.Handle == 0 || depth.Handle == 0)
        {
            return;
        }
        var set = EnsureSet(fsrOut, sceneColor, depth, nearest);
        if (set.Handle == 0)
        {
            return;
        }
        var api = _ctx.Api;
        api.CmdBindPipeline(cmd, PipelineBindPoint.Graphics, _pipeline);
        api.CmdBindDescriptorSets(cmd, PipelineBindPoint.Graphics, _pipelineLayout, 0, 1, &set, 0, null);
        // Example with render 1280×720 and target 1920×1080: p = (0.6667, 0.6667, 1279, 719).
        // Math.Max keeps a zero target size from dividing by zero. The last two zeros fill out the
        // second vec4.
        float* pc = stackalloc float[8] {
            // Отношение кадра к экрану: пиксель экрана переводится в пиксели кадра.
            renderW / (float)Math.Max(1, dstW),
            renderH / (float)Math.Max(1, dstH),
            // Последний тексель кадра: прежний dstW-1 вгонял правый край экрана
            // в чужой кадр у пониженного разрешения.
            renderW - 1,
            renderH - 1,
            // NaN/бесконечность отбрасываем: иначе одна грязная точка опроса сбивает
            // всю сдвинутую глубину.
            float.IsFinite(jitterX) ? jitterX : 0f,
            float.IsFinite(jitterY) ? jitterY : 0f,
            0f, 0f,
        };
        api.CmdPushConstants(cmd, _pipelineLayout, ShaderStageFlags.FragmentBit, 0, PushConstantSize, pc);
        _ctx.SetCheckpoint(cmd, "Fsr3Compose");
        // Полноэкранный треугольник без буфера вершин.
        api.CmdDraw(cmd, 3, 1, 0, 0);
    }

    /// <summary>
    /// The cache key is the three view handles. A matching set is returned as is, so only a change
    /// of a view costs an allocation and a descriptor update.
    /// </summary>
    private unsafe DescriptorSet EnsureSet(ImageView fsrOut, ImageView color, ImageView depth, Sampler nearest)
    {
        if (_set.Handle != 0 && _setOut == fsrOut.Handle && _setColor == color.Handle && _setDepth == depth.Handle)
        {
            return _set;
        }
        if (_set.Handle != 0)
        {
            // The old set goes to the context's deferred free and is not freed here. _set is
            // cleared at once, so a failed allocation below leaves no stale set behind.
            _ctx.DeferFreeDescriptorSet(_pool, _set);
            _set = default;
        }
        var layout = _setLayout;
        var ai = new DescriptorSetAllocateInfo
        {
            SType = StructureType.DescriptorSetAllocateInfo,
            DescriptorPool = _pool,
            DescriptorSetCount = 1,
            PSetLayouts = &layout,
        };
        var newSet = default(DescriptorSet);
        var result = _ctx.Api.AllocateDescriptorSets(_ctx.Device, &ai, &newSet);
        if (result != Result.Success)
        {
            // Пул исчерпан: не бросаем исключение в цикл кадров — проход в этом кадре
            // пропускается.
            Logger.Warn("VkFsr3ComposePipeline: AllocateDescriptorSets failed: {Result}", result);
            return default;
        }
        DescriptorImageInfo* imageInfos = stackalloc DescriptorImageInfo[3];
        // All three views use the given sampler and ShaderReadOnlyOptimal layout. The images must
        // be in that layout when the command buffer executes. The shader uses texelFetch only, so
        // the sampler's filtering does not change what is read.
        imageInfos[0] = new DescriptorImageInfo { Sampler = nearest, ImageView = fsrOut, ImageLayout = ImageLayout.ShaderReadOnlyOptimal };
        imageInfos[1] = new DescriptorImageInfo { Sampler = nearest, ImageView = color, ImageLayout = ImageLayout.ShaderReadOnlyOptimal };
        imageInfos[2] = new DescriptorImageInfo { Sampler = nearest, ImageView = depth, ImageLayout = ImageLayout.ShaderReadOnlyOptimal };
        WriteDescriptorSet* writes = stackalloc WriteDescriptorSet[3];
        for (uint b = 0; b < 3; b++)
        {
            writes[b] = new WriteDescriptorSet
            {
                SType = StructureType.WriteDescriptorSet,
                DstSet = newSet,
                DstBinding = b,
                DescriptorCount = 1,
                DescriptorType = DescriptorType.CombinedImageSampler,
                PImageInfo = imageInfos + b,
            };
        }
        _ctx.Api.UpdateDescriptorSets(_ctx.Device, 3, writes, 0, null);
        // The cache fields are set only after the writes, so a failed allocation leaves them
        // cleared.
        _set = newSet;
        _setOut = fsrOut.Handle;
        _setColor = color.Handle;
        _setDepth = depth.Handle;
        return newSet;
    }

    /// <summary>
    /// Turns any non-Success result into an InvalidOperationException naming the step, so Create
    /// aborts at the first failure.
    /// </summary>
    private static void Check(Result r, string what)
    {
        if (r != Result.Success)
        {
            throw new InvalidOperationException($"VkFsr3ComposePipeline: {what} failed: {r}");
        }
    }

    /// <summary>
    /// Destroying the pool also releases the set allocated from it, so _set is only reset. Zeroing
    /// the cached handles makes the next EnsureSet allocate again. Each handle is set to default
    /// after release, so a repeated call does nothing.
    /// </summary>
    public unsafe void Destroy()
    {
        var api = _ctx.Api;
        if (_pool.Handle != 0)
        {
            _ctx.DestroyDescriptorPoolNow(_pool);
            _pool = default;
        }
        _set = default;
        _setOut = _setColor = _setDepth = 0;
        if (_setLayout.Handle != 0)
        {
            api.DestroyDescriptorSetLayout(_ctx.Device, _setLayout, null);
            _setLayout = default;
        }
        if (_pipeline.Handle != 0)
        {
            api.DestroyPipeline(_ctx.Device, _pipeline, null);
            _pipeline = default;
        }
        if (_pipelineLayout.Handle != 0)
        {
            api.DestroyPipelineLayout(_ctx.Device, _pipelineLayout, null);
            _pipelineLayout = default;
        }
        if (_vertModule.Handle != 0)
        {
            api.DestroyShaderModule(_ctx.Device, _vertModule, null);
            _vertModule = default;
        }
        if (_fragModule.Handle != 0)
        {
            api.DestroyShaderModule(_ctx.Device, _fragModule, null);
            _fragModule = default;
        }
    }

    /// <summary>
    /// The flag keeps a second Dispose from running Destroy again, although Destroy is itself safe
    /// to repeat.
    /// </summary>
    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        Destroy();
    }
}
