/*
 * Builds and tears down the Vulkan objects behind the bloom passes. CreatePipelines compiles
 * eleven shader modules through CompileShaders and TryCompile, then builds one three-sampler
 * descriptor set layout and one pipeline layout that all twelve graphics pipelines share, each
 * made by CreatePipeline with its own render pass and blend mode. While passes are recorded,
 * GetOrCreateDescriptor and GetOrCreateCompositeFB hand out descriptor sets and framebuffers
 * cached by view handle, and CreateTransientCompositeFB makes uncached ones.
 * CreateScatterResources optionally adds compute and indirect-draw resources for scatter streaks
 * and needs the streak seed and source views to exist first. DestroyResources waits for the
 * device, then frees everything in dependency order and empties the caches.
 */
using System.Runtime.InteropServices;
using TorveRia.Common.Enums.Graphics;
using TorveRia.Common.Enums.Graphics.Texture;
using TorveRia.Common.Graphics;
using TorveRia.Common.Interfaces.Graphics;
using Silk.NET.Vulkan;
using PrimitiveTopology = Silk.NET.Vulkan.PrimitiveTopology;
using BlendFactor = Silk.NET.Vulkan.BlendFactor;

namespace ValdeZa.Vulkan.VkBackend;

/// <summary>
/// Vulkan bloom post-process: prefilter, downsample/upsample through the mip
/// chain, streaks and a composite over the target pixels.
/// </summary>
internal sealed partial class VkBloomPipeline : IDisposable
{
    /// <summary>
    /// Wraps one image view as the single color attachment of a one-layer framebuffer for the given
    /// render pass. Any non-success result throws InvalidOperationException, so callers that must
    /// not throw catch it themselves, as the two composite helpers below do.
    /// </summary>
    private unsafe Framebuffer CreateFramebuffer(ImageView view, RenderPass rp, uint width, uint height)
    {
        var fbInfo = new FramebufferCreateInfo
        {
            SType = StructureType.FramebufferCreateInfo,
            RenderPass = rp,
            AttachmentCount = 1,
            PAttachments = &view,
            Width = width,
            Height = height,
            Layers = 1
        };
        Framebuffer fb;
        var r = _ctx.Api.CreateFramebuffer(_ctx.Device, &fbInfo, null, &fb);
        if (r != Result.Success)
        {
            throw new InvalidOperationException($"Failed to create bloom framebuffer: {r}");
        }

        return fb;
    }

    /// <summary>
    /// Returns the composite-pass framebuffer cached for a target view and creates it on first use.
    /// The key is the view handle alone, so a view's framebuffer keeps the extent from its first
    /// call until DestroyResources empties the cache. On failure it logs a warning and returns a
    /// null handle without caching it, so the next call tries again and callers must check the
    /// handle.
    /// </summary>
    private Framebuffer GetOrCreateCompositeFB(ImageView swapchainView, Extent2D extent)
    {
        if (_compositeFBCache.TryGetValue(swapchainView.Handle, out var fb))
        {
            return fb;
        }

        try
        {
            fb = CreateFramebuffer(swapchainView, _compositeRenderPass, extent.Width, extent.Height);
            _compositeFBCache[swapchainView.Handle] = fb;
            return fb;
        }
        catch (Exception e)
        {
            Logger.Warn(e, "VkBloomPipeline: не создан кадровый буфер наложения");
            return default;
        }
    }

    /// <summary>
    /// Builds a framebuffer for the readback variant of the composite render pass. Nothing here
    /// caches or destroys it, so the caller holds the only handle. Failure is handled the same way:
    /// a logged warning and a null handle.
    /// </summary>
    private Framebuffer CreateTransientCompositeFB(ImageView targetView, Extent2D extent)
    {
        try
        {
            return CreateFramebuffer(targetView, _compositeRenderPassReadback, extent.Width, extent.Height);
        }
        catch (Exception e)
        {
            Logger.Warn(e, "VkBloomPipeline: не создан кадровый буфер наложения для офскрин-цели");
            return default;
        }
    }

    /// <summary>
    /// Compiles the vertex shader and ten fragment shaders in a fixed order and stops at the first
    /// failure. Every out parameter is set to default first, so on a false return the modules not
    /// yet reached are null handles. Returns false at once when the context has no shader compiler.
    /// </summary>
    private bool CompileShaders(out ShaderModule vert, out ShaderModule prefilter, out ShaderModule streakPrefilter, out ShaderModule downsample, out ShaderModule upsample, out ShaderModule streak, out ShaderModule streakAccum, out ShaderModule composite, out ShaderModule streakStats, out ShaderModule statsReduce, out ShaderModule statsSmooth)
    {
        vert = default;
        prefilter = default;
        streakPrefilter = default;
        downsample = default;
        upsample = default;
        streak = default;
        streakAccum = default;
        composite = default;
        streakStats = default;
        statsReduce = default;
        statsSmooth = default;
        var compiler = _ctx.ShaderCompiler;
        if (compiler == null)
        {
            return false;
        }

        if (!TryCompile(compiler, VertexSource, ShaderStageType.VertexShader, "bloom_vert", out vert))
        {
            return false;
        }

        if (!TryCompile(compiler, PrefilterFragmentSource, ShaderStageType.PixelShader, "bloom_prefilter_frag", out prefilter))
        {
            return false;
        }

        if (!TryCompile(compiler, StreakPrefilterFragmentSource, ShaderStageType.PixelShader, "bloom_streak_prefilter_frag", out streakPrefilter))
        {
            return false;
        }

        if (!TryCompile(compiler, DownsampleFragmentSource, ShaderStageType.PixelShader, "bloom_downsample_frag", out downsample))
        {
            return false;
        }

        if (!TryCompile(compiler, UpsampleFragmentSource, ShaderStageType.PixelShader, "bloom_upsample_frag", out upsample))
        {
            return false;
        }

        if (!TryCompile(compiler, StreakFragmentSource, ShaderStageType.PixelShader, "bloom_streak_frag", out streak))
        {
            return false;
        }

        if (!TryCompile(compiler, StreakAccumFragmentSource, ShaderStageType.PixelShader, "bloom_streak_accum_frag", out streakAccum))
        {
            return false;
        }

        if (!TryCompile(compiler, CompositeFragmentSource, ShaderStageType.PixelShader, "bloom_composite_frag", out composite))
        {
            return false;
        }

        if (!TryCompile(compiler, StreakStatsFragmentSource, ShaderStageType.PixelShader, "bloom_streak_stats_frag", out streakStats))
        {
            return false;
        }

        if (!TryCompile(compiler, StatsReduceFragmentSource, ShaderStageType.PixelShader, "bloom_stats_reduce_frag", out statsReduce))
        {
            return false;
        }

        if (!TryCompile(compiler, StatsSmoothFragmentSource, ShaderStageType.PixelShader, "bloom_stats_smooth_frag", out statsSmooth))
        {
            return false;
        }

        return true;
    }

    /// <summary>
    /// Compiles one source with no defines for a Vulkan 1.3 target, then turns the SPIR-V into a
    /// module through the context's factory. A compile error is logged with the shader's name and
    /// message; a module with a zero handle also counts as failure, so true means a usable module.
    /// </summary>
    private bool TryCompile(IVkShaderCompiler compiler, string source, ShaderStageType stage, string name, out ShaderModule module)
    {
        module = default;
        var result = compiler.Compile(source, stage, Array.Empty<string>(), "vulkan1.3", name);
        if (!result.Success)
        {
            Logger.Error("VkBloomPipeline: шейдер {Name} не собрался: {Error}", name, result.Error);
            return false;
        }

        module = _ctx.ShaderModuleFactory.CreateShaderModule(result.Spirv);
        return module.Handle != 0;
    }

    private unsafe void CreatePipelines()
    {
        // If any shader fails, the method returns before any layout or pipeline exists, and every
        // pipeline handle stays zero.
        if (!CompileShaders(out var vert, out var prefilter, out var streakPrefilter, out var downsample, out var upsample, out var streak, out var streakAccum, out var composite, out var streakStats, out var statsReduce, out var statsSmooth))
        {
            return;
        }

        // Kept so DestroyResources can free every module; a Vulkan pipeline does not own its
        // modules, and the composite module backs three pipelines here.
        _shaderModules = [vert, prefilter, streakPrefilter, downsample, upsample, streak, streakAccum, composite, streakStats, statsReduce, statsSmooth];

        // Three combined image samplers: the main input, a second input and the source copy.
        var bindings = stackalloc DescriptorSetLayoutBinding[3];
        for (uint i = 0; i < 3; i++)
        {
            bindings[i] = new DescriptorSetLayoutBinding
            {
                Binding = i,
                DescriptorType = DescriptorType.CombinedImageSampler,
                DescriptorCount = 1,
                StageFlags = ShaderStageFlags.FragmentBit
            };
        }

        var dslInfo = new DescriptorSetLayoutCreateInfo
        {
            SType = StructureType.DescriptorSetLayoutCreateInfo,
            BindingCount = 3,
            PBindings = bindings
        };
        // fixed pins the field so the create call can write the new handle straight into
        // _descriptorSetLayout.
        fixed (DescriptorSetLayout* pDsl = &_descriptorSetLayout)
        {
            _ctx.Api.CreateDescriptorSetLayout(_ctx.Device, &dslInfo, null, pDsl);
        }

        // Pool sized for 64 sets of the three-sampler layout: 64 × 3 = 192 combined image
        // samplers, so the sampler count matches the set count exactly.
        _allocator = new VkDescriptorAllocator(_ctx, 64,
        [
            new DescriptorPoolSize { Type = DescriptorType.CombinedImageSampler, DescriptorCount = 192 }
        ]);
        _allocator.CreatePrimaryPool();

        // One push-constant block of PushBlockSize bytes, visible to fragment shaders only; every
        // pass shares this layout and so the same block shape.
        var pushRange = new PushConstantRange
        {
            StageFlags = ShaderStageFlags.FragmentBit,
            Offset = 0,
            Size = PushBlockSize
        };
        fixed (DescriptorSetLayout* pDsl = &_descriptorSetLayout)
        {
            var plInfo = new PipelineLayoutCreateInfo
            {
                SType = StructureType.PipelineLayoutCreateInfo,
                SetLayoutCount = 1,
                PSetLayouts = pDsl,
                PushConstantRangeCount = 1,
                PPushConstantRanges = &pushRange
            };
            fixed (PipelineLayout* pPl = &_pipelineLayout)
            {
                _ctx.Api.CreatePipelineLayout(_ctx.Device, &plInfo, null, pPl);
            }
        }

        // Passes that write a fresh result use _chainRenderPass with blending off; upsample and
        // streak accumulation instead pair additive blending with _chainRenderPassLoad.
        _prefilterPipeline = CreatePipeline(vert, prefilter, _chainRenderPass, BloomBlend.None);
        _downsamplePipeline = CreatePipeline(vert, downsample, _chainRenderPass, BloomBlend.None);
        _upsamplePipeline = CreatePipeline(vert, upsample, _chainRenderPassLoad, BloomBlend.Add);
        _streakPrefilterPipeline = CreatePipeline(vert, streakPrefilter, _chainRenderPass, BloomBlend.None);
        _streakPipeline = CreatePipeline(vert, streak, _chainRenderPass, BloomBlend.None);
        _streakAccumPipeline = CreatePipeline(vert, streakAccum, _chainRenderPassLoad, BloomBlend.Add);
        _streakStatsPipeline = CreatePipeline(vert, streakStats, _chainRenderPass, BloomBlend.None);
        _statsReducePipeline = CreatePipeline(vert, statsReduce, _chainRenderPass, BloomBlend.None);
        _statsSmoothPipeline = CreatePipeline(vert, statsSmooth, _chainRenderPass, BloomBlend.None);
        // The one composite shader backs three pipelines that differ only in blend mode: Add,
        // Screen and ReplaceColorKeepAlpha.
        _compositeAddPipeline = CreatePipeline(vert, composite, _compositeRenderPass, BloomBlend.Add);
        _compositeScreenPipeline = CreatePipeline(vert, composite, _compositeRenderPass, BloomBlend.Screen);
        // Only this last pipeline is guarded: if it fails, its handle is zero while the other
        // eleven stay built. An exception from any earlier CreatePipeline call leaves this method.
        try
        {
            _compositeLinearPipeline = CreatePipeline(vert, composite, _compositeRenderPass, BloomBlend.ReplaceColorKeepAlpha);
        }
        catch (Exception e)
        {
            Logger.Warn(e, "VkBloomPipeline: конвейер линейного наложения не создан, ореол — по числам экрана");
            _compositeLinearPipeline = default;
        }
    }

    /// <summary>
    /// Builds one graphics pipeline over the shared layout: the given vertex and fragment modules,
    /// no vertex buffers, no culling, one sample, one color attachment with the blend chosen by
    /// blend. Throws InvalidOperationException if creation fails.
    /// </summary>
    private unsafe Pipeline CreatePipeline(ShaderModule vert, ShaderModule frag, RenderPass renderPass, BloomBlend blend)
    {
        // The entry-point name must be a null-terminated ANSI string in unmanaged memory; both
        // stages point at this one copy, and the finally block frees it after
        // CreateGraphicsPipelines has returned.
        var entryPoint = Marshal.StringToHGlobalAnsi("main");
        try
        {
            var stages = stackalloc PipelineShaderStageCreateInfo[2];
            stages[0] = new PipelineShaderStageCreateInfo
            {
                SType = StructureType.PipelineShaderStageCreateInfo,
                Stage = ShaderStageFlags.VertexBit,
                Module = vert,
                PName = (byte*)entryPoint
            };
            stages[1] = new PipelineShaderStageCreateInfo
            {
                SType = StructureType.PipelineShaderStageCreateInfo,
                Stage = ShaderStageFlags.FragmentBit,
                Module = frag,
                PName = (byte*)entryPoint
            };

            // Empty vertex input state: the pipeline reads no vertex attributes, so the vertex
            // shader has only built-in inputs.
            var vertexInput = new PipelineVertexInputStateCreateInfo
            {
                SType = StructureType.PipelineVertexInputStateCreateInfo
            };
            var inputAssembly = new PipelineInputAssemblyStateCreateInfo
            {
                SType = StructureType.PipelineInputAssemblyStateCreateInfo,
                Topology = PrimitiveTopology.TriangleList
            };
            // Viewport and scissor are dynamic below so one pipeline serves
            // every mip size.
            var viewport = new Viewport
            {
                Width = 1,
                Height = 1,
                MaxDepth = 1f
            };
            var scissor = new Rect2D
            {
                Extent = new Extent2D(1, 1)
            };
            var viewportState = new PipelineViewportStateCreateInfo
            {
                SType = StructureType.PipelineViewportStateCreateInfo,
                ViewportCount = 1,
                PViewports = &viewport,
                ScissorCount = 1,
                PScissors = &scissor
            };
            // Culling is off, so the winding order of the vertex shader's triangles does not
            // matter.
            var raster = new PipelineRasterizationStateCreateInfo
            {
                SType = StructureType.PipelineRasterizationStateCreateInfo,
                PolygonMode = PolygonMode.Fill,
                LineWidth = 1,
                CullMode = CullModeFlags.None,
                FrontFace = FrontFace.CounterClockwise
            };
            var multisample = new PipelineMultisampleStateCreateInfo
            {
                SType = StructureType.PipelineMultisampleStateCreateInfo,
                RasterizationSamples = SampleCountFlags.Count1Bit
            };
            // Add uses One and One, so color = src + dst. Screen uses OneMinusDstColor and One, so
            // color = src·(1−dst) + dst; src 0.5 over dst 0.5 gives 0.25 + 0.5 = 0.75, never above
            // 1 for inputs in 0..1. Alpha uses Zero and One, so the result is 0·srcA + 1·dstA and
            // every blended mode keeps the destination alpha. With None, blending is off and the
            // fragment output is written as is.
            var attachment = new PipelineColorBlendAttachmentState
            {
                ColorWriteMask = ColorComponentFlags.RBit | ColorComponentFlags.GBit |
                                 ColorComponentFlags.BBit | ColorComponentFlags.ABit,
                BlendEnable = blend != BloomBlend.None,
                SrcColorBlendFactor = blend == BloomBlend.Screen ? BlendFactor.OneMinusDstColor : BlendFactor.One,
                // Replace-color-keep-alpha: the source color replaces the
                // destination color, the destination alpha stays.
                DstColorBlendFactor = blend == BloomBlend.ReplaceColorKeepAlpha ? BlendFactor.Zero : BlendFactor.One,
                ColorBlendOp = BlendOp.Add,
                SrcAlphaBlendFactor = BlendFactor.Zero,
                DstAlphaBlendFactor = BlendFactor.One,
                AlphaBlendOp = BlendOp.Add
            };
            var colorBlend = new PipelineColorBlendStateCreateInfo
            {
                SType = StructureType.PipelineColorBlendStateCreateInfo,
                AttachmentCount = 1,
                PAttachments = &attachment
            };
            // Viewport and scissor are set in the command buffer at record time, so the 1×1 values
            // above are never used for drawing.
            var dynamicStates = stackalloc DynamicState[] { DynamicState.Viewport, DynamicState.Scissor };
            var dynamicState = new PipelineDynamicStateCreateInfo
            {
                SType = StructureType.PipelineDynamicStateCreateInfo,
                DynamicStateCount = 2,
                PDynamicStates = dynamicStates
            };

            var info = new GraphicsPipelineCreateInfo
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
                PDynamicState = &dynamicState,
                Layout = _pipelineLayout,
                RenderPass = renderPass,
                Subpass = 0
            };

            Pipeline pipeline;
            // Creation goes through the context's pipeline cache, and subpass 0 is used with each
            // render pass passed in.
            var result = _ctx.Api.CreateGraphicsPipelines(_ctx.Device, _ctx.PipelineCache, 1, &info, null, &pipeline);
            if (result != Result.Success)
            {
                throw new InvalidOperationException($"Failed to create bloom pipeline: {result}");
            }

            return pipeline;
        }
        finally
        {
            Marshal.FreeHGlobal(entryPoint);
        }
    }

    /// <summary>
    /// Returns a set with main at binding 0, other at binding 1 and the source copy at binding 2,
    /// cached by the pair of view handles. Sets are never freed one by one; they live until
    /// DestroyResources clears the cache and destroys the pool. A failed allocation is logged and
    /// returns a null handle that is not cached.
    /// </summary>
    private unsafe DescriptorSet GetOrCreateDescriptor(ImageView main, ImageView other)
    {
        var key = (main.Handle, other.Handle);
        if (_descriptorCache.TryGetValue(key, out var set))
        {
            return set;
        }

        var allocResult = _allocator.Allocate(_descriptorSetLayout, out var ds);
        if (allocResult != Result.Success)
        {
            Logger.Warn("VkBloomPipeline: не выделен набор дескрипторов: {Result}", allocResult);
            return default;
        }

        var imageInfos = stackalloc DescriptorImageInfo[3];
        // All three bindings declare ShaderReadOnlyOptimal, so each view's image must be in that
        // layout when a pass using the set runs.
        imageInfos[0] = new DescriptorImageInfo
        {
            Sampler = _sampler,
            ImageView = main,
            ImageLayout = ImageLayout.ShaderReadOnlyOptimal
        };
        imageInfos[1] = new DescriptorImageInfo
        {
            Sampler = _sampler,
            ImageView = other,
            ImageLayout = ImageLayout.ShaderReadOnlyOptimal
        };
        // Binding 2 falls back to main while no source copy exists. The cache key leaves out
        // _sourceView, so a set made before the copy existed keeps main at binding 2 until the
        // cache is cleared.
        imageInfos[2] = new DescriptorImageInfo
        {
            Sampler = _sampler,
            ImageView = _sourceView.Handle != 0 ? _sourceView : main,
            ImageLayout = ImageLayout.ShaderReadOnlyOptimal
        };

        var writes = stackalloc WriteDescriptorSet[3];
        for (uint i = 0; i < 3; i++)
        {
            writes[i] = new WriteDescriptorSet
            {
                SType = StructureType.WriteDescriptorSet,
                DstSet = ds,
                DstBinding = i,
                DescriptorType = DescriptorType.CombinedImageSampler,
                DescriptorCount = 1,
                PImageInfo = &imageInfos[i]
            };
        }

        // One call writes all three bindings, with no descriptor copies.
        _ctx.Api.UpdateDescriptorSets(_ctx.Device, 3, writes, 0, null);

        _descriptorCache[key] = ds;
        return ds;
    }

    /// <summary>
    /// Frees one BloomImage in reverse creation order (framebuffer, view, image, memory) and zeroes
    /// each handle, so a second call, or a call on an image never created, does nothing. The image
    /// and memory are removed from the context's tracking before they are destroyed.
    /// </summary>
    private unsafe void DestroyImage(ref BloomImage img)
    {
        var api = _ctx.Api;
        var device = _ctx.Device;
        if (img.Fb.Handle != 0)
        {
            api.DestroyFramebuffer(device, img.Fb, null);
            img.Fb = default;
        }

        if (img.View.Handle != 0)
        {
            api.DestroyImageView(device, img.View, null);
            img.View = default;
        }

        if (img.Image.Handle != 0)
        {
            _ctx.UntrackBinding(img.Image.Handle);
            api.DestroyImage(device, img.Image, null);
            img.Image = default;
        }

        if (img.Memory.Handle != 0)
        {
            _ctx.UntrackLiveMemory(img.Memory.Handle);
            api.FreeMemory(device, img.Memory, null);
            img.Memory = default;
        }
    }

    private unsafe void DestroyResources()
    {
        var api = _ctx.Api;
        var device = _ctx.Device;
        // Waits for the device to go idle, under the context's queue lock, before anything is
        // destroyed, so no GPU work still reads these objects.
        lock (_ctx.QueueLock)
        {
            api.DeviceWaitIdle(device);
        }

        // Only the map is cleared here; the sets themselves go away with the pool further down.
        _descriptorCache.Clear();

        // Composite framebuffers go before the render passes they were made for.
        foreach (var fb in _compositeFBCache.Values)
        {
            if (fb.Handle != 0)
            {
                api.DestroyFramebuffer(device, fb, null);
            }
        }

        _compositeFBCache.Clear();
        DestroyScatterResources();

        void DestroyPipeline(ref Pipeline pipeline)
        {
            if (pipeline.Handle != 0)
            {
                api.DestroyPipeline(device, pipeline, null);
                pipeline = default;
            }
        }

        // All twelve pipelines go before the pipeline layout they were built with.
        DestroyPipeline(ref _prefilterPipeline);
        DestroyPipeline(ref _downsamplePipeline);
        DestroyPipeline(ref _upsamplePipeline);
        DestroyPipeline(ref _streakPrefilterPipeline);
        DestroyPipeline(ref _streakPipeline);
        DestroyPipeline(ref _streakAccumPipeline);
        DestroyPipeline(ref _streakStatsPipeline);
        DestroyPipeline(ref _statsReducePipeline);
        DestroyPipeline(ref _statsSmoothPipeline);
        DestroyPipeline(ref _compositeAddPipeline);
        DestroyPipeline(ref _compositeScreenPipeline);
        DestroyPipeline(ref _compositeLinearPipeline);

        if (_pipelineLayout.Handle != 0)
        {
            api.DestroyPipelineLayout(device, _pipelineLayout, null);
            _pipelineLayout = default;
        }

        if (_shaderModules != null)
        {
            foreach (var m in _shaderModules)
            {
                if (m.Handle != 0)
                {
                    api.DestroyShaderModule(device, m, null);
                }
            }

            _shaderModules = null;
        }

        // Pool first — the descriptor-set layout goes after it.
        _allocator?.DestroyAll();
        _allocator = null;

        if (_descriptorSetLayout.Handle != 0)
        {
            api.DestroyDescriptorSetLayout(device, _descriptorSetLayout, null);
            _descriptorSetLayout = default;
        }

        // Chain, streak and stats images go through DestroyImage, which also frees each image's
        // framebuffer before the render passes below.
        if (_chain != null)
        {
            for (var i = 0; i < _chain.Length; i++)
            {
                DestroyImage(ref _chain[i]);
            }

            _chain = null;
        }

        DestroyImage(ref _streakSeed);
        DestroyImage(ref _streakA);
        DestroyImage(ref _streakB);
        DestroyImage(ref _streakAccum);
        DestroyImage(ref _statsCells);

        if (_statsLevels != null)
        {
            for (var i = 0; i < _statsLevels.Length; i++)
            {
                DestroyImage(ref _statsLevels[i]);
            }

            _statsLevels = null;
        }

        if (_statsSmooth != null)
        {
            for (var i = 0; i < _statsSmooth.Length; i++)
            {
                DestroyImage(ref _statsSmooth[i]);
            }

            _statsSmooth = null;
        }

        // The history dies with its images.
        _statsHistoryValid = false;

        // Render passes go once the framebuffers and pipelines made from them above are gone.
        if (_chainRenderPass.Handle != 0)
        {
            api.DestroyRenderPass(device, _chainRenderPass, null);
            _chainRenderPass = default;
        }

        if (_chainRenderPassLoad.Handle != 0)
        {
            api.DestroyRenderPass(device, _chainRenderPassLoad, null);
            _chainRenderPassLoad = default;
        }

        if (_compositeRenderPass.Handle != 0)
        {
            api.DestroyRenderPass(device, _compositeRenderPass, null);
            _compositeRenderPass = default;
        }

        if (_compositeRenderPassReadback.Handle != 0)
        {
            api.DestroyRenderPass(device, _compositeRenderPassReadback, null);
            _compositeRenderPassReadback = default;
        }

        // The source copy is freed in the same view, image, memory order as DestroyImage uses,
        // with the same untracking.
        if (_sourceView.Handle != 0)
        {
            api.DestroyImageView(device, _sourceView, null);
            _sourceView = default;
        }

        if (_sourceImage.Handle != 0)
        {
            _ctx.UntrackBinding(_sourceImage.Handle);
            api.DestroyImage(device, _sourceImage, null);
            _sourceImage = default;
        }

        if (_sourceMemory.Handle != 0)
        {
            _ctx.UntrackLiveMemory(_sourceMemory.Handle);
            api.FreeMemory(device, _sourceMemory, null);
            _sourceMemory = default;
        }

        if (_sampler.Handle != 0)
        {
            api.DestroySampler(device, _sampler, null);
            _sampler = default;
        }

        _width = _height = 0;
    }

    internal int ScatterRecords { get; private set; }

    /// <summary>
    /// Scatter streaks are used only when ScatterStreaks and streak normalization are both on and
    /// both scatter pipelines, the first collect set and the draw set all exist.
    /// </summary>
    private bool ScatterReady => ScatterStreaks
                                 && _streakNormalization
                                 && _scatterCollectPipeline.Handle != 0
                                 && _scatterDrawPipeline.Handle != 0
                                 && _scatterCollectSets[0].Handle != 0
                                 && _scatterDrawSet.Handle != 0;

    /// <summary>
    /// Sets up optional scatter-streak resources: a compute shader, a vertex and fragment pair, an
    /// indirect-argument buffer and a point buffer over a grid of cells laid on the streak seed
    /// image. Does nothing unless streak normalization is on and the seed and source views exist,
    /// so it must run after those are created. Any failure is logged and followed by
    /// DestroyScatterResources.
    /// </summary>
    private void CreateScatterResources()
    {
        if (!_streakNormalization || _streakSeed.View.Handle == 0 || _sourceView.Handle == 0)
        {
            return;
        }

        try
        {
            var compiler = _ctx.ShaderCompiler;
            if (compiler == null)
            {
                return;
            }

            // The three compiles run left to right and short-circuit; whatever was made before a
            // failure is passed to DestroyScatterResources.
            if (!TryCompile(compiler, ScatterCollectComputeSource, ShaderStageType.ComputeShader, "bloom_streak_scatter_collect", out _scatterCollectModule)
                || !TryCompile(compiler, ScatterDrawVertexSource, ShaderStageType.VertexShader, "bloom_streak_scatter_vert", out _scatterVertModule)
                || !TryCompile(compiler, ScatterDrawFragmentSource, ShaderStageType.PixelShader, "bloom_streak_scatter_frag", out _scatterFragModule))
            {
                Logger.Warn("VkBloomPipeline: шейдеры лучей разбросом не собрались — лучи сбором");
                DestroyScatterResources();
                return;
            }

            // Under LegacyPixelRules the scale is 1; otherwise it is GlowScale.K for the current
            // height, clamped to at least 1.
            var scaleK = LegacyPixelRules ? 1f : System.MathF.Max(1f, GlowScale.K(_height));
            _scatterCellTexels = StreakScatter.CellTexels(scaleK, _divider);
            // Ceiling division: a 1000-texel-wide seed with 16-texel cells gives (1000 + 15) / 16
            // = 63 columns, the last one partly covered.
            _scatterGridW = (_streakSeed.Width + (uint)_scatterCellTexels - 1) / (uint)_scatterCellTexels;
            _scatterGridH = (_streakSeed.Height + (uint)_scatterCellTexels - 1) / (uint)_scatterCellTexels;
            // At least one cell, so the point buffer is never zero-sized; at 32 bytes per cell, a
            // 63 × 36 grid gives 2268 cells and 72576 bytes.
            var cells = System.Math.Max(1UL, (ulong)_scatterGridW * _scatterGridH);
            // The 32-byte argument buffer is usable both as storage and as an indirect-argument
            // source.
            if (!_ctx.TryCreateDeviceLocalBuffer(32, BufferUsageFlags.IndirectBufferBit | BufferUsageFlags.StorageBufferBit, out _scatterArgs, out _scatterArgsMemory)
                || !_ctx.TryCreateDeviceLocalBuffer(cells * 32, BufferUsageFlags.StorageBufferBit, out _scatterPoints, out _scatterPointsMemory))
            {
                Logger.Warn("VkBloomPipeline: нет видеопамяти под точки лучей — лучи сбором");
                DestroyScatterResources();
                return;
            }

            // Layouts first, then the pipelines built on them, then the descriptor sets allocated
            // from them.
            CreateScatterLayouts();
            CreateScatterPipelines();
            AllocateScatterSets();

            Logger.Debug("VkBloomPipeline: лучи разбросом — клетка {Cell} текселей, сетка {W}x{H}",
                _scatterCellTexels, _scatterGridW, _scatterGridH);
        }
        catch (Exception e)
        {
            Logger.Warn(e, "VkBloomPipeline: лучи разбросом не поднялись — лучи сбором");
            DestroyScatterResources();
        }
    }
}
