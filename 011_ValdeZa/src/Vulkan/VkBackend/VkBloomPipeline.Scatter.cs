/*
 * Builds and records a two-stage streak path for the bloom pipeline. A compute pipeline reads the
 * streak seed, the source view and an optional statistics image, and writes into the
 * `_scatterArgs` and `_scatterPoints` storage buffers. A graphics pipeline then draws from those
 * buffers with one indirect draw into the streak accumulator. CreateScatterLayouts must run before
 * CreateScatterPipelines and AllocateScatterSets, because both use its layouts and the sets come
 * from its pool; the shader modules, buffers, sampler, views and render pass fields must already
 * hold valid handles. Each frame, RecordStreakScatter resets the draw arguments, runs the collect
 * shader twice and issues the draw, with GlobalBarrier ordering every hand-off.
 * DestroyScatterResources releases everything and zeroes each handle, so a second call does
 * nothing.
 */
using System;
using System.Runtime.InteropServices;
using TorveRia.Common.Interfaces.Graphics;
using Silk.NET.Core;
using Silk.NET.Vulkan;

namespace ValdeZa.Vulkan.VkBackend;

internal sealed unsafe partial class VkBloomPipeline : IDisposable
{
    // ─────────────────────────────────────────────────────────────────
    // Луч разбросом: сбор звёзд + аккумулирование лучей

    /// Раскладки и пул: 4 набора, 9 картинок и 7 буферов хранения.
    private void CreateScatterLayouts()
    {
        var v = _ctx.Api;
        var device = _ctx.Device;

        // Bindings 0–2 are sampled images and 3–4 are storage buffers, all for the compute stage.
        // AllocateScatterSets writes exactly this binding order, so changing one side means
        // changing the other.
        var collectBindings = stackalloc DescriptorSetLayoutBinding[5];
        for (uint i = 0; i < 5; i++)
        {
            collectBindings[i] = new DescriptorSetLayoutBinding
            {
                Binding = i,
                DescriptorType = i < 3 ? DescriptorType.CombinedImageSampler : DescriptorType.StorageBuffer,
                DescriptorCount = 1,
                StageFlags = ShaderStageFlags.ComputeBit,
            };
        }

        var collectInfo = new DescriptorSetLayoutCreateInfo
        {
            SType = StructureType.DescriptorSetLayoutCreateInfo,
            BindingCount = 5,
            PBindings = collectBindings,
        };
        Check(v.CreateDescriptorSetLayout(device, &collectInfo, null, out _scatterCollectSetLayout), "collect set layout");

        // The graphics pipeline declares no vertex input. Its vertex stage therefore sees only
        // this one storage buffer and the push constants.
        var drawBinding = new DescriptorSetLayoutBinding
        {
            Binding = 0,
            DescriptorType = DescriptorType.StorageBuffer,
            DescriptorCount = 1,
            StageFlags = ShaderStageFlags.VertexBit,
        };
        var drawInfo = new DescriptorSetLayoutCreateInfo
        {
            SType = StructureType.DescriptorSetLayoutCreateInfo,
            BindingCount = 1,
            PBindings = &drawBinding,
        };
        Check(v.CreateDescriptorSetLayout(device, &drawInfo, null, out _scatterDrawSetLayout), "draw set layout");

        // The push range sizes here must cover what RecordStreakScatter pushes (PushBlockSize for
        // compute, ScatterDrawPushBytes for vertex), or the push calls would exceed the declared
        // range.
        var collectPush = new PushConstantRange { StageFlags = ShaderStageFlags.ComputeBit, Offset = 0, Size = PushBlockSize };
        // The field's address is passed to Vulkan as a pointer, so it is pinned for the duration
        // of the create call.
        fixed (DescriptorSetLayout* setLayout = &_scatterCollectSetLayout)
        {
            var layoutInfo = new PipelineLayoutCreateInfo
            {
                SType = StructureType.PipelineLayoutCreateInfo,
                SetLayoutCount = 1,
                PSetLayouts = setLayout,
                PushConstantRangeCount = 1,
                PPushConstantRanges = &collectPush,
            };
            Check(v.CreatePipelineLayout(device, &layoutInfo, null, out _scatterCollectLayout), "collect layout");
        }

        var drawPush = new PushConstantRange { StageFlags = ShaderStageFlags.VertexBit, Offset = 0, Size = ScatterDrawPushBytes };
        fixed (DescriptorSetLayout* setLayout = &_scatterDrawSetLayout)
        {
            var layoutInfo = new PipelineLayoutCreateInfo
            {
                SType = StructureType.PipelineLayoutCreateInfo,
                SetLayoutCount = 1,
                PSetLayouts = setLayout,
                PushConstantRangeCount = 1,
                PPushConstantRanges = &drawPush,
            };
            Check(v.CreatePipelineLayout(device, &layoutInfo, null, out _scatterDrawLayout), "draw layout");
        }

        // The counts follow from AllocateScatterSets. Three collect sets times three images gives
        // 9 samplers, and three collect sets times two buffers plus one draw buffer gives 7
        // storage buffers, across 4 sets. Adding a binding without raising these makes allocation
        // fail, and Check then throws.
        var poolSizes = stackalloc DescriptorPoolSize[2];
        poolSizes[0] = new DescriptorPoolSize { Type = DescriptorType.CombinedImageSampler, DescriptorCount = 9 };
        poolSizes[1] = new DescriptorPoolSize { Type = DescriptorType.StorageBuffer, DescriptorCount = 7 };
        var poolInfo = new DescriptorPoolCreateInfo
        {
            SType = StructureType.DescriptorPoolCreateInfo,
            MaxSets = 4,
            PoolSizeCount = 2,
            PPoolSizes = poolSizes,
        };
        Check(v.CreateDescriptorPool(device, &poolInfo, null, out _scatterPool), "pool");
    }

    private void CreateScatterPipelines()
    {
        var v = _ctx.Api;
        // One unmanaged ANSI copy of the entry name is shared by all three shader stages. It only
        // has to live until both create calls return, so it is freed in the finally block even
        // when Check throws.
        var entry = Marshal.StringToHGlobalAnsi("main");
        try
        {
            var collect = new ComputePipelineCreateInfo
            {
                SType = StructureType.ComputePipelineCreateInfo,
                Stage = new PipelineShaderStageCreateInfo
                {
                    SType = StructureType.PipelineShaderStageCreateInfo,
                    Stage = ShaderStageFlags.ComputeBit,
                    Module = _scatterCollectModule,
                    PName = (byte*)entry,
                },
                Layout = _scatterCollectLayout,
            };
            Check(v.CreateComputePipelines(_ctx.Device, _ctx.PipelineCache, 1, &collect, null, out _scatterCollectPipeline), "collect pipeline");

            var stages = stackalloc PipelineShaderStageCreateInfo[2];
            stages[0] = new PipelineShaderStageCreateInfo
            {
                SType = StructureType.PipelineShaderStageCreateInfo,
                Stage = ShaderStageFlags.VertexBit,
                Module = _scatterVertModule,
                PName = (byte*)entry,
            };
            stages[1] = new PipelineShaderStageCreateInfo
            {
                SType = StructureType.PipelineShaderStageCreateInfo,
                Stage = ShaderStageFlags.FragmentBit,
                Module = _scatterFragModule,
                PName = (byte*)entry,
            };
            // There are no vertex bindings or attributes, so the draw needs no vertex buffer.
            var vertexInput = new PipelineVertexInputStateCreateInfo { SType = StructureType.PipelineVertexInputStateCreateInfo };
            var inputAssembly = new PipelineInputAssemblyStateCreateInfo
            {
                SType = StructureType.PipelineInputAssemblyStateCreateInfo,
                Topology = PrimitiveTopology.TriangleList,
            };
            // These 1×1 values are placeholders. Viewport and scissor are dynamic state, and
            // RecordStreakScatter sets them to the accumulator size before drawing.
            var viewport = new Viewport { Width = 1.0f, Height = 1.0f, MaxDepth = 1.0f };
            var scissor = new Rect2D { Extent = new Extent2D(1, 1) };
            var viewportState = new PipelineViewportStateCreateInfo
            {
                SType = StructureType.PipelineViewportStateCreateInfo,
                ViewportCount = 1,
                PViewports = &viewport,
                ScissorCount = 1,
                PScissors = &scissor,
            };
            // Culling is off, so triangle winding from the vertex shader does not matter and the
            // front-face setting has no effect.
            var raster = new PipelineRasterizationStateCreateInfo
            {
                SType = StructureType.PipelineRasterizationStateCreateInfo,
                PolygonMode = PolygonMode.Fill,
                LineWidth = 1.0f,
                CullMode = CullModeFlags.None,
                FrontFace = FrontFace.CounterClockwise,
            };
            var multisample = new PipelineMultisampleStateCreateInfo
            {
                SType = StructureType.PipelineMultisampleStateCreateInfo,
                RasterizationSamples = SampleCountFlags.Count1Bit,
            };
            // One/One factors with the Max operation store the per-channel maximum of the new and
            // existing colour. Overlapping rays keep the brightest value instead of adding up.
            // Alpha is left out of the write mask, so the alpha blend terms never change the
            // target.
            var blend = new PipelineColorBlendAttachmentState
            {
                ColorWriteMask = ColorComponentFlags.RBit | ColorComponentFlags.GBit | ColorComponentFlags.BBit,
                BlendEnable = new Bool32(true),
                SrcColorBlendFactor = BlendFactor.One,
                DstColorBlendFactor = BlendFactor.One,
                ColorBlendOp = BlendOp.Max,
                SrcAlphaBlendFactor = BlendFactor.Zero,
                DstAlphaBlendFactor = BlendFactor.One,
                AlphaBlendOp = BlendOp.Add,
            };
            var colorBlend = new PipelineColorBlendStateCreateInfo
            {
                SType = StructureType.PipelineColorBlendStateCreateInfo,
                AttachmentCount = 1,
                PAttachments = &blend,
            };
            var dynamicStates = stackalloc DynamicState[2] { DynamicState.Viewport, DynamicState.Scissor };
            var dynamic = new PipelineDynamicStateCreateInfo
            {
                SType = StructureType.PipelineDynamicStateCreateInfo,
                DynamicStateCount = 2,
                PDynamicStates = dynamicStates,
            };

            // The pipeline is built against `_chainRenderPass`. The `_streakAccum` framebuffer
            // used at draw time must be compatible with it.
            var graphics = new GraphicsPipelineCreateInfo
            {
                SType = StructureType.GraphicsPipelineCreateInfo,
                StageCount = 2,
                PStages = stages,
                PVertexInputState = &vertexInput,
                PInputAssemblyState = &inputAssembly,
                PViewportState = &viewportState,
                PRasterizationState = &raster,
                PMultisampleState = &multisample,
                PColorBlendState = &colorBlend,
                PDynamicState = &dynamic,
                Layout = _scatterDrawLayout,
                RenderPass = _chainRenderPass,
                Subpass = 0,
            };
            Check(
                v.CreateGraphicsPipelines(_ctx.Device, _ctx.PipelineCache, 1, &graphics, null, out _scatterDrawPipeline),
                "draw pipeline");
        }
        finally
        {
            Marshal.FreeHGlobal(entry);
        }
    }

    private void AllocateScatterSets()
    {
        var v = _ctx.Api;

        // Slots 0–2 get the collect layout and slot 3 the draw layout. The same indices are used
        // when the sets are written and stored below.
        var layouts = stackalloc DescriptorSetLayout[4];
        for (var i = 0; i < 3; i++)
        {
            layouts[i] = _scatterCollectSetLayout;
        }

        layouts[3] = _scatterDrawSetLayout;

        var sets = stackalloc DescriptorSet[4];
        var allocInfo = new DescriptorSetAllocateInfo
        {
            SType = StructureType.DescriptorSetAllocateInfo,
            DescriptorPool = _scatterPool,
            DescriptorSetCount = 4,
            PSetLayouts = layouts,
        };
        Check(v.AllocateDescriptorSets(_ctx.Device, &allocInfo, sets), "allocate sets");

        // Set 0 gets the seed view at binding 2, and set j gets `_statsSmooth[j-1]` when present.
        // If `_statsSmooth` has one entry, set 2 falls back to the seed view, so every binding
        // always holds a valid view.
        var collectViews = stackalloc ImageView[3];
        collectViews[0] = _streakSeed.View;
        for (var j = 1; j < 3; j++)
        {
            collectViews[j] = _statsSmooth != null && _statsSmooth.Length >= j && _statsSmooth[j - 1].View.Handle != 0
                ? _statsSmooth[j - 1].View
                : _streakSeed.View;
        }

        // Three image infos per set (9 in all). The writes below point into this stack memory,
        // which stays valid until UpdateDescriptorSets runs in the same method.
        var imgInfos = stackalloc DescriptorImageInfo[9];
        var bufInfos = stackalloc DescriptorBufferInfo[3];
        // Entry 0 is the argument buffer for binding 3, and entry 1 is the point buffer for
        // binding 4. Entry 2 is the same point buffer for the draw set. Every range covers the
        // whole buffer.
        bufInfos[0] = new DescriptorBufferInfo { Buffer = _scatterArgs, Offset = 0, Range = Vk.WholeSize };
        bufInfos[1] = new DescriptorBufferInfo { Buffer = _scatterPoints, Offset = 0, Range = Vk.WholeSize };
        bufInfos[2] = new DescriptorBufferInfo { Buffer = _scatterPoints, Offset = 0, Range = Vk.WholeSize };

        // Sixteen writes are needed: five bindings for each of three collect sets (15), plus one
        // for the draw set.
        var writes = stackalloc WriteDescriptorSet[16];
        var wi = 0;
        for (var s = 0; s < 3; s++)
        {
            // `ii` is the three-entry slice for set `s`. Bindings 0 and 1 are the same in every
            // set; only binding 2 differs.
            var ii = imgInfos + s * 3;
            ii[0] = new DescriptorImageInfo { Sampler = _sampler, ImageView = _streakSeed.View, ImageLayout = ImageLayout.ShaderReadOnlyOptimal };
            ii[1] = new DescriptorImageInfo { Sampler = _sampler, ImageView = _sourceView, ImageLayout = ImageLayout.ShaderReadOnlyOptimal };
            ii[2] = new DescriptorImageInfo { Sampler = _sampler, ImageView = collectViews[s], ImageLayout = ImageLayout.ShaderReadOnlyOptimal };
            for (uint i = 0; i < 3; i++)
            {
                writes[wi++] = new WriteDescriptorSet
                {
                    SType = StructureType.WriteDescriptorSet,
                    DstSet = sets[s],
                    DstBinding = i,
                    DescriptorCount = 1,
                    DescriptorType = DescriptorType.CombinedImageSampler,
                    PImageInfo = ii + i,
                };
            }

            // With b equal to 0 and 1, this writes binding 3 with the argument buffer and binding
            // 4 with the point buffer.
            for (uint b = 0; b < 2; b++)
            {
                writes[wi++] = new WriteDescriptorSet
                {
                    SType = StructureType.WriteDescriptorSet,
                    DstSet = sets[s],
                    DstBinding = 3 + b,
                    DescriptorCount = 1,
                    DescriptorType = DescriptorType.StorageBuffer,
                    PBufferInfo = bufInfos + b,
                };
            }
        }

        writes[wi++] = new WriteDescriptorSet
        {
            SType = StructureType.WriteDescriptorSet,
            DstSet = sets[3],
            DstBinding = 0,
            DescriptorCount = 1,
            DescriptorType = DescriptorType.StorageBuffer,
            PBufferInfo = bufInfos + 2,
        };
        v.UpdateDescriptorSets(_ctx.Device, (uint)wi, writes, 0, null);

        // Storing index i as collect set i keeps the rule that ScatterCollectSetFor relies on: set
        // 1 reads `_statsSmooth[0]` and set 2 reads `_statsSmooth[1]`.
        for (var i = 0; i < 3; i++)
        {
            _scatterCollectSets[i] = sets[i];
        }

        _scatterDrawSet = sets[3];
    }

    private static void Check(Result r, string what)
    {
        // Any Vulkan result other than success throws. The message names the step and the returned
        // code.
        if (r != Result.Success) throw new InvalidOperationException($"{nameof(VkBloomPipeline)} (лучи разбросом): {what}: {r}");
    }

    // Набор сбора по картинке статистики:
    // 0 — без статистики, 1 — первый уровень, 2 — второй уровень.
    private int ScatterCollectSetFor(ImageView stats)
    {
        // A null view handle or no smoothed statistics selects set 0, which samples the seed view
        // in place of statistics.
        if (stats.Handle == 0 || _statsSmooth == null) return 0;
        // The `i + 1 < 3` bound checks at most two levels, matching the two stats sets. For
        // example, a view equal to `_statsSmooth[1].View` returns 2, and an unmatched view falls
        // through to 0.
        for (var i = 0; i < _statsSmooth.Length && i + 1 < 3; i++)
        {
            if (_statsSmooth[i].View.Handle == stats.Handle) return i + 1;
        }

        return 0;
    }

    private void DestroyScatterResources()
    {
        var v = _ctx.Api;
        var device = _ctx.Device;
        // Destroying the pool releases every set allocated from it. The stored set handles are
        // therefore only cleared, not freed one by one.
        if (_scatterPool.Handle != 0)
        {
            _ctx.DestroyDescriptorPoolNow(_scatterPool);
            _scatterPool = default;
        }

        Array.Clear(_scatterCollectSets);
        _scatterDrawSet = default;
        // Each object is destroyed only if its handle is set, then reset to default. Pipelines go
        // before the layouts they were built with.
        if (_scatterCollectPipeline.Handle != 0) { v.DestroyPipeline(device, _scatterCollectPipeline, null); _scatterCollectPipeline = default; }
        if (_scatterDrawPipeline.Handle != 0) { v.DestroyPipeline(device, _scatterDrawPipeline, null); _scatterDrawPipeline = default; }
        if (_scatterCollectLayout.Handle != 0) { v.DestroyPipelineLayout(device, _scatterCollectLayout, null); _scatterCollectLayout = default; }
        if (_scatterDrawLayout.Handle != 0) { v.DestroyPipelineLayout(device, _scatterDrawLayout, null); _scatterDrawLayout = default; }
        if (_scatterCollectSetLayout.Handle != 0) { v.DestroyDescriptorSetLayout(device, _scatterCollectSetLayout, null); _scatterCollectSetLayout = default; }
        if (_scatterDrawSetLayout.Handle != 0) { v.DestroyDescriptorSetLayout(device, _scatterDrawSetLayout, null); _scatterDrawSetLayout = default; }
        if (_scatterCollectModule.Handle != 0) { v.DestroyShaderModule(device, _scatterCollectModule, null); _scatterCollectModule = default; }
        if (_scatterVertModule.Handle != 0) { v.DestroyShaderModule(device, _scatterVertModule, null); _scatterVertModule = default; }
        if (_scatterFragModule.Handle != 0) { v.DestroyShaderModule(device, _scatterFragModule, null); _scatterFragModule = default; }
        // Both buffers and their memory are released through the same helper.
        DestroyScatterBuffer(ref _scatterArgs, ref _scatterArgsMemory);
        DestroyScatterBuffer(ref _scatterPoints, ref _scatterPointsMemory);
    }

    private void DestroyScatterBuffer(ref Silk.NET.Vulkan.Buffer buffer, ref DeviceMemory memory)
    {
        var v = _ctx.Api;
        if (buffer.Handle != 0)
        {
            // The context's tracking entries are removed before the buffer is destroyed and its
            // memory freed. Each part is checked separately, so a buffer without memory, or the
            // reverse, is handled.
            _ctx.UntrackBinding(buffer.Handle);
            v.DestroyBuffer(_ctx.Device, buffer, null);
            buffer = default;
        }

        if (memory.Handle != 0)
        {
            _ctx.UntrackLiveMemory(memory.Handle);
            v.FreeMemory(_ctx.Device, memory, null);
            memory = default;
        }
    }

    /// <summary>
    /// Путь «лучей разбросом»: обнуление аргументов рисования, сбор звёзд (compute) в два
    /// прохода и косвенное рисование лучей в аккумулятор лучей.
    /// </summary>
    private bool RecordStreakScatter(
        CommandBuffer cmd,
        in BloomSettings s,
        bool auto,
        float reachPx,
        float baseStridePx,
        int directions,
        ImageView stats)
    {
        var v = _ctx.Api;

        // Луч разбросом масштабируется по высоте так же, как свечение.
        var k = LegacyPixelRules ? 1f : MathF.Max(1f, TorveRia.Common.Graphics.GlowScale.K(_height));

        // This waits for earlier compute, vertex and indirect-draw use of the scatter buffers
        // before the transfer below overwrites the argument buffer.
        GlobalBarrier(cmd,
            PipelineStageFlags.ComputeShaderBit | PipelineStageFlags.VertexShaderBit | PipelineStageFlags.DrawIndirectBit, AccessFlags.ShaderWriteBit,
            PipelineStageFlags.TransferBit, AccessFlags.TransferWriteBit);
        // The first four words follow Vulkan's indirect draw layout: vertex count, instance count,
        // first vertex, first instance. The vertex count is six vertices per direction, for
        // example 4 directions gives 24. The instance count starts at 0, so the draw produces
        // nothing unless the collect passes, which bind this buffer at binding 3, raise it.
        var args = stackalloc uint[8];
        args[0] = (uint)(6 * directions);
        for (var i = 1; i < 8; i++)
        {
            args[i] = 0;
        }

        // 32 bytes is the eight words above, so words 4–7 also start at zero each frame.
        v.CmdUpdateBuffer(cmd, _scatterArgs, 0, 32, args);
        // This makes the cleared arguments and earlier colour-attachment writes visible to
        // compute-shader reads and writes before the collect passes sample images and update the
        // buffers.
        GlobalBarrier(cmd,
            PipelineStageFlags.TransferBit | PipelineStageFlags.ColorAttachmentOutputBit, AccessFlags.TransferWriteBit | AccessFlags.ColorAttachmentWriteBit,
            PipelineStageFlags.ComputeShaderBit, AccessFlags.ShaderReadBit | AccessFlags.ShaderWriteBit);

        // TexelY carries the height scale only in auto mode, and R1 only when Peaks is set. P3 is
        // the inverse squared divider, for example a divider of 4 gives 0.0625. R0 is the reach
        // measured in strides, for example 48 px over 16 px gives 3.
        var p = new PushBlock
        {
            TexelX = _referenceBlock,
            TexelY = auto ? k : 0f,
            SrcW = _width,
            SrcH = _height,
            P0 = _scatterCellTexels,
            P1 = _divider,
            P3 = 1f / (_divider * _divider),
            Q0 = 0.9f,
            Q1 = 2f,
            R0 = reachPx / baseStridePx,
            R2 = 1f,
            R1 = Peaks ? k : 0f,
            Q2 = TorveRia.Common.Graphics.StreakPeaks.ClampLineStars(s.StreakLineStars),
            Q3 = k,
        };
        // Statistics sets are used only in auto mode. R3 turns on only when a stats set (1 or 2)
        // was found and BrightnessLength is enabled.
        var collectSet = auto ? ScatterCollectSetFor(stats) : 0;
        p.R3 = collectSet != 0 && BrightnessLength ? 1f : 0f;
        v.CmdBindPipeline(cmd, PipelineBindPoint.Compute, _scatterCollectPipeline);
        var set = _scatterCollectSets[collectSet];
        v.CmdBindDescriptorSets(cmd, PipelineBindPoint.Compute, _scatterCollectLayout, 0, 1, &set, 0, null);
        // One group per 8×8 grid cells, rounded up. A 100×60 grid gives 13×8 groups, and Math.Max
        // keeps an empty grid at one group.
        var gx = (_scatterGridW + 7) / 8;
        var gy = (_scatterGridH + 7) / 8;
        // The first pass runs with P2 = 0. Vulkan copies push constants into the command buffer at
        // record time, so changing `p` afterwards does not affect this dispatch.
        p.P2 = 0;
        v.CmdPushConstants(cmd, _scatterCollectLayout, ShaderStageFlags.ComputeBit, 0, PushBlockSize, &p);
        v.CmdDispatch(cmd, Math.Max(1, gx), Math.Max(1, gy), 1);
        _ctx.TrackComputeDispatch();
        // The second pass must see everything the first pass wrote, so compute writes are flushed
        // to compute reads and writes in between.
        GlobalBarrier(cmd,
            PipelineStageFlags.ComputeShaderBit, AccessFlags.ShaderWriteBit,
            PipelineStageFlags.ComputeShaderBit, AccessFlags.ShaderReadBit | AccessFlags.ShaderWriteBit);
        // The second pass runs with P2 set to 2 when BodyStars is on and 1 otherwise. The push is
        // repeated because only P2 changed.
        p.P2 = BodyStars ? 2f : 1f;
        v.CmdPushConstants(cmd, _scatterCollectLayout, ShaderStageFlags.ComputeBit, 0, PushBlockSize, &p);
        v.CmdDispatch(cmd, Math.Max(1, gx), Math.Max(1, gy), 1);
        _ctx.TrackComputeDispatch();

        // The indirect draw reads the final arguments, and the vertex shader reads the points,
        // only after both collect passes have finished writing.
        GlobalBarrier(cmd,
            PipelineStageFlags.ComputeShaderBit, AccessFlags.ShaderWriteBit,
            PipelineStageFlags.DrawIndirectBit | PipelineStageFlags.VertexShaderBit, AccessFlags.IndirectCommandReadBit | AccessFlags.ShaderReadBit);
        // The old layout is given as Undefined, so earlier accumulator contents are not preserved.
        // The render pass is given a transparent black clear value for its one attachment.
        BeginWrite(cmd, _streakAccum.Image, ImageLayout.Undefined);

        var extent = new Extent2D(_streakAccum.Width, _streakAccum.Height);
        var clearValue = new ClearValue
        {
            Color = new ClearColorValue(0f, 0f, 0f, 0f),
        };
        var begin = new RenderPassBeginInfo
        {
            SType = StructureType.RenderPassBeginInfo,
            RenderPass = _chainRenderPass,
            Framebuffer = _streakAccum.Fb,
            RenderArea = new Rect2D { Extent = extent },
            ClearValueCount = 1,
            PClearValues = &clearValue,
        };
        // The context is notified before the render pass begins and after it ends, so these calls
        // stay paired around the pass.
        _ctx.NotifyRenderPassBegin(cmd);
        v.CmdBeginRenderPass(cmd, &begin, SubpassContents.Inline);

        // The viewport and scissor are dynamic in the draw pipeline and are set here to the full
        // accumulator extent.
        var viewport = new Viewport
        {
            Width = extent.Width,
            Height = extent.Height,
            MinDepth = 0f,
            MaxDepth = 1f,
        };
        v.CmdSetViewport(cmd, 0, 1, &viewport);
        var scissor = new Rect2D { Extent = extent };
        v.CmdSetScissor(cmd, 0, 1, &scissor);

        v.CmdBindPipeline(cmd, PipelineBindPoint.Graphics, _scatterDrawPipeline);
        var drawSet = _scatterDrawSet;
        v.CmdBindDescriptorSets(cmd, PipelineBindPoint.Graphics, _scatterDrawLayout, 0, 1, &drawSet, 0, null);
        // The four floats are accumulator width, accumulator height, direction count, and the
        // streak angle converted to radians (for example 90° gives about 1.571). Their order must
        // match the vertex push range.
        var drawPush = stackalloc float[4];
        drawPush[0] = extent.Width;
        drawPush[1] = extent.Height;
        drawPush[2] = directions;
        drawPush[3] = s.StreakAngleDegrees * MathF.PI / 180f;
        v.CmdPushConstants(cmd, _scatterDrawLayout, ShaderStageFlags.VertexBit, 0, ScatterDrawPushBytes, drawPush);
        // A single indirect draw reads its counts from the start of `_scatterArgs`, as filled in
        // by the collect passes.
        v.CmdDrawIndirect(cmd, _scatterArgs, 0, 1, ScatterDrawPushBytes);
        v.CmdEndRenderPass(cmd);
        _ctx.NotifyRenderPassEnd(cmd);
        EndWrite(cmd, _streakAccum.Image);
        // This counts recorded scatter passes. The method has no failure path and returns true
        // whenever recording completes.
        ScatterRecords++;
        return true;
    }

    private void GlobalBarrier(
        CommandBuffer cmd,
        PipelineStageFlags src,
        AccessFlags srcAccess,
        PipelineStageFlags dst,
        AccessFlags dstAccess)
    {
        // A single global memory barrier covers all buffers and images. It makes no layout
        // transitions and uses no dependency flags, so image layouts are handled by BeginWrite and
        // EndWrite.
        var barrier = new MemoryBarrier
        {
            SType = StructureType.MemoryBarrier,
            SrcAccessMask = srcAccess,
            DstAccessMask = dstAccess,
        };
        _ctx.Api.CmdPipelineBarrier(cmd, src, dst, 0, 1, &barrier, 0, null, 0, null);
    }
}
