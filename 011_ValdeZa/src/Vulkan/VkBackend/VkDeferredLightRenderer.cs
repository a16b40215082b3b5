/*
 * Records one full-screen deferred-light draw. Draw checks the viewport, the three G-buffer
 * sources and the frame's fixture light set. It then creates the G-buffer set layout and pool on
 * first use (EnsureLayout), gets a pipeline from GetPipeline and a descriptor set from
 * GetOrCreateSet, and binds them, pushes constants and draws. Pipelines are cached by render pass
 * identity, sample count and shader variant, and the least recently used one is evicted once the
 * cache is full and that pipeline has been idle long enough. Descriptor sets are cached by texture
 * id triple under a lock shared with Evict, which the constructor registers with the context as a
 * texture eviction callback. A failed layout, pool or pipeline creation sets a flag that is never
 * cleared, so every later Draw returns false.
 */
using System;
using System.Collections.Generic;
using NLog;
using OpenTK.Mathematics;
using Silk.NET.Vulkan;
using Buffer = Silk.NET.Vulkan.Buffer;

namespace ValdeZa.Vulkan.VkBackend
{
    /// <summary>
    /// Отложенный свет: один полноэкранный проход читает G-буфер и пишет облучённость,
    /// направленную составляющую или все выходы сразу. Рендерер ведёт свой набор
    /// дескрипторов, свой пул и свой кэш конвейеров.
    /// </summary>
    internal sealed class VkDeferredLightRenderer: IDisposable
    {
        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

        /// <summary>Верхняя граница числа кэшированных конвейеров.</summary>
        private const int MaxPipelines = 8;
        /// <summary>
        /// Upper limit on cached sets; the pool holds twice as many, so a full cache handed to
        /// deferred free leaves room for new sets, and reserves 2 * MaxSets * GBufferLayers image
        /// samplers, so 2 * 8 * 3 = 48.
        /// </summary>
        private const int MaxSets      = 8;
        /// <summary>
        /// Сколько кадров конвейер должен простоять без использования, прежде чем
        /// его можно вытеснить из переполненного кэша.
        /// </summary>
        private const long IdleFramesBeforeEvict = 8;

        /// <summary>Число слоёв G-буфера, привязываемых к набору.</summary>
        private const uint GBufferLayers = 3;

        private readonly VkContext _ctx;
        /// <summary>
        /// Stored so that Dispose passes to UnregisterTextureEviction the same delegate instance
        /// that the constructor registered.
        /// </summary>
        private readonly Action<int> _evictionCallback;

        /// <summary>
        /// A non-zero handle is the only readiness check in EnsureLayout, and the pool is created
        /// in that same call.
        /// </summary>
        private DescriptorSetLayout _gbufferLayout;
        /// <summary>
        /// Holds up to 2 * MaxSets sets. FreeDescriptorSetBit lets GetOrCreateSet and Evict return
        /// single sets through the context's deferred free instead of resetting the whole pool.
        /// </summary>
        private DescriptorPool _pool;
        /// <summary>
        /// Set by a failed layout, pool or pipeline creation and never reset, so Draw refuses to
        /// record from then on.
        /// </summary>
        private bool _failed;

        /// <summary>Конвейеры по ключу прохода, числу выборок и варианту шейдера.</summary>
        private readonly Dictionary<(long PassHash, ulong PassHandle, Silk.NET.Vulkan.SampleCountFlags Samples, bool RayQuery, bool Packed, bool HazeOnly), PipelineEntry>
            _pipelines = new Dictionary<(long, ulong, Silk.NET.Vulkan.SampleCountFlags, bool, bool, bool), PipelineEntry>();

        /// <summary>
        /// Pairs a cached pipeline with the frame number of its last lookup. GetPipeline compares
        /// that number with the current frame when it picks a pipeline to evict.
        /// </summary>
        private sealed class PipelineEntry
        {
            public VkDeferredLightPipeline Pipeline;
            public long LastUse;
        }

        /// <summary>Наборы на тройку текстур, ключ только идентификаторы, а не
        /// семплеры.</summary>
        private readonly Dictionary<(int Glow, int Normal, int Depth), DescriptorSet> _sets
            = new Dictionary<(int, int, int), DescriptorSet>();

        /// <summary>
        /// Замок словаря наборов, общий для <see cref="Draw"/> и вытеснения текстур.
        /// </summary>
        private readonly object _setsLock = new object();

        /// <summary>
        /// Updated only by a successful Draw, so a draw that returns false leaves the previous
        /// value.
        /// </summary>
        public bool LastDrawUsedRayQuery { get; private set; }

        public VkDeferredLightRenderer(VkContext ctx)
        {
            _ctx = ctx ?? throw new ArgumentNullException(nameof(ctx));
            _evictionCallback = Evict;
            // From this point until Dispose unregisters it, the context can call Evict, possibly
            // while Draw is using the set cache.
            _ctx.RegisterTextureEviction(_evictionCallback);
        }

        /// <param name="posHigh">Первый слой G-буфера.</param>
        /// <param name="posLow">Второй слой G-буфера.</param>
        /// <param name="output">Какой выход пишет проход.</param>
        /// <returns><c>false</c>, когда конвейер или набор не собрались, нет набора
        /// светильников кадра или трассировка лучей обязательна, но недоступна.</returns>
        public unsafe bool Draw(CommandBuffer cmd,
            RenderPass renderPass, int[] viewport,
            VkVisualizerLightRenderer.Source posHigh,
            VkVisualizerLightRenderer.Source posLow,
            VkVisualizerLightRenderer.Source material,
            VkDeferredLightPipeline.Output output,
            Vector3 lightPos,
            Vector3 lightMultiply, Vector3 eye, bool ortho,
            float sceneUnitsPerStored,
            bool rayQuery, bool requireRayQuery = false,
            bool backgroundBuild = false, bool halfRes = false, int hazeOffset = -1)
        {
            // This flag comes from an earlier layout, pool or pipeline failure and stops all
            // further drawing.
            if (_failed)
                return false;
            // The viewport array is [x, y, width, height]. A missing entry or a zero or negative
            // width or height skips the draw instead of recording an invalid viewport.
            if (viewport == null || viewport.Length < 4 || viewport[2] <= 0 || viewport[3] <= 0)
                return false;
            if (!posHigh.IsValid || !posLow.IsValid || !material.IsValid)
                return false;

            //Без набора светильников кадра читать нечего.
            DescriptorSet lightsSet = _ctx.FixtureLights.CurrentSet;
            // A zero handle means the fixture lights have no set for the current frame.
            if (lightsSet.Handle == 0)
                return false;
            // Must run before GetPipeline, because pipelines are built against _gbufferLayout,
            // which this call creates.
            if (!EnsureLayout())
                return false;

            //Трассировка лучей только при поддержке и наличии набора отражений сцены.
            DescriptorSet trackingSet = default;
            // The effective choice needs both the caller's request and device support. It is then
            // dropped if the scene reflection set for this frame is missing.
            bool useRayQuery = rayQuery && _ctx.RayQuerySupported;
            if (useRayQuery)
            {
                trackingSet = _ctx.SceneReflection.CurrentSet;
                if (trackingSet.Handle == 0)
                    useRayQuery = false;
            }
            // With requireRayQuery, a ray-query request that had to fall back draws nothing
            // instead of silently drawing without ray query. When rayQuery is false, the flag
            // changes nothing.
            if (requireRayQuery && rayQuery && !useRayQuery)
                return false;

            // Half resolution and haze are passed to the shader only in the packed pass, as the
            // push constants below show.
            bool packed = output == VkDeferredLightPipeline.Output.Packed;
            //Вариант только для дымки имеет смысл лишь в упакованном проходе.
            bool hazeOnly = packed && hazeOffset >= 0;

            // The pipeline key uses the effective ray-query choice, so after a fallback the
            // variant with two descriptor sets is picked.
            VkDeferredLightPipeline pipeline = GetPipeline(renderPass, useRayQuery, packed,
                backgroundBuild, hazeOnly);
            // Null means a background build is still running or has failed. An invalid pipeline
            // also skips the draw; in that case GetPipeline has already set _failed.
            if (pipeline is not {IsValid: true})
                return false;

            DescriptorSet set;
            // Evict can change _sets from the eviction callback, so both lookup and allocation
            // happen under the shared lock.
            lock (_setsLock)
            {
                set = GetOrCreateSet(posHigh, posLow, material);
            }
            // A zero handle means the set allocation failed. Nothing was cached, so the next Draw
            // tries again.
            if (set.Handle == 0)
                return false;

            var vk = _ctx.Api;
            // The viewport and scissor are set as dynamic state on every draw, covering the same
            // rectangle.
            var dynamicViewport = new Viewport
            {
                X = viewport[0], Y = viewport[1],
                Width = viewport[2], Height = viewport[3],
                MinDepth = 0, MaxDepth = 1,
            };
            vk.CmdSetViewport(cmd, 0, 1, &dynamicViewport);
            var scissor = new Rect2D
            {
                Offset = new Offset2D(viewport[0], viewport[1]),
                Extent = new Extent2D((uint)viewport[2], (uint)viewport[3]),
            };
            vk.CmdSetScissor(cmd, 0, 1, &scissor);

            vk.CmdBindPipeline(cmd, PipelineBindPoint.Graphics, pipeline.Handle);

            // The three sets bind in order at set indices 0, 1 and 2, so the pipeline layout of
            // the ray-query variant must declare them in that order.
            if (useRayQuery)
            {
                //Порядок наборов: G-буфер, светильники, отражения сцены.
                var sets = stackalloc DescriptorSet[]
                    { set, lightsSet, trackingSet };
                //Динамические смещения задаёт набор отражений сцены.
                var offsets = stackalloc uint[2];
                // Writes up to two offsets into the stack buffer and returns how many it wrote.
                // That count is passed to the bind as the dynamic offset count.
                uint offsetCount = _ctx.SceneReflection.FillDynamicOffsets(offsets);
                vk.CmdBindDescriptorSets(cmd, PipelineBindPoint.Graphics,
                    pipeline.Layout, 0, 3, sets, offsetCount, offsets);
            }
            else
            {
                // Without ray query only the G-buffer set (0) and the fixture lights set (1) are
                // bound, with no dynamic offsets.
                var sets = stackalloc DescriptorSet[] { set, lightsSet };
                vk.CmdBindDescriptorSets(cmd, PipelineBindPoint.Graphics,
                    pipeline.Layout, 0, 2, sets, 0, null);
            }

            // Example: Packed with halfRes true and hazeOffset 4 gives Extra = (1, 1, 4, slot
            // base) and LightPosMode.w = 3. Specular with the same arguments gives Extra = (0, 0,
            // 0, slot base) and w = 1.
            var pushConstants = new VkDeferredLightPipeline.PushConstants
            {
                LightPosMode = new Vector4(lightPos, (float)output),
                LightMultiplyUnits = new Vector4(lightMultiply, sceneUnitsPerStored),
                Extra = new Vector4(
                    (halfRes && packed) ? 1f : 0f,
                    (hazeOffset >= 0 && packed) ? 1f : 0f,
                    (hazeOffset >= 0 && packed) ? hazeOffset : 0f,
                    _ctx.FixtureLights.CurrentSlotBase),
                Eye = new Vector4(eye, ortho ? 1f : 0f),
            };
            // One range from offset 0 covers the whole struct, four Vector4 values or 64 bytes,
            // for both the vertex and fragment stages. Vulkan requires the pipeline layout to
            // declare a push constant range that covers this.
            vk.CmdPushConstants(cmd, pipeline.Layout,
                ShaderStageFlags.VertexBit | ShaderStageFlags.FragmentBit,
                0, (uint)sizeof(VkDeferredLightPipeline.PushConstants), &pushConstants);
            // Three vertices and one instance, with no vertex buffer bound here. The same counts
            // go to the context's draw-call tally.
            vk.CmdDraw(cmd, 3, 1, 0, 0);
            _ctx.TrackDrawCall(3, 1);

            LastDrawUsedRayQuery = useRayQuery;
            return true;
        }

        /// <summary>
        /// Builds the G-buffer set layout: bindings 0 to 2, each one combined image sampler seen by
        /// the fragment stage. It then builds the pool that GetOrCreateSet allocates from. Any
        /// exception sets _failed and returns false.
        /// </summary>
        private unsafe bool EnsureLayout()
        {
            if (_gbufferLayout.Handle != 0)
                return true;
            try
            {
                var bindings = stackalloc DescriptorSetLayoutBinding[(int)GBufferLayers];
                for (uint i = 0; i < GBufferLayers; i++)
                    bindings[i] = new DescriptorSetLayoutBinding
                    {
                        Binding = i,
                        DescriptorType = DescriptorType.CombinedImageSampler,
                        DescriptorCount = 1,
                        StageFlags = ShaderStageFlags.FragmentBit,
                    };
                var layoutInfo = new DescriptorSetLayoutCreateInfo
                {
                    SType = StructureType.DescriptorSetLayoutCreateInfo,
                    BindingCount = GBufferLayers,
                    PBindings = bindings,
                };
                // The handle is written straight into the field. The field belongs to a class
                // instance, so it must be pinned to take its address.
                fixed (DescriptorSetLayout* layoutPtr = &_gbufferLayout)
                {
                    if (_ctx.Api.CreateDescriptorSetLayout(_ctx.Device, &layoutInfo, null,
                        layoutPtr) != Result.Success)
                        throw new InvalidOperationException("descriptor set layout");
                }

                var poolSize = new DescriptorPoolSize
                {
                    Type = DescriptorType.CombinedImageSampler,
                    DescriptorCount = 2 * MaxSets * GBufferLayers,
                };
                // FreeDescriptorSetBit allows the single-set frees that GetOrCreateSet and Evict
                // request. Without it, only a reset of the whole pool could reclaim sets.
                var poolInfo = new DescriptorPoolCreateInfo
                {
                    SType = StructureType.DescriptorPoolCreateInfo,
                    Flags = DescriptorPoolCreateFlags.FreeDescriptorSetBit,
                    MaxSets = 2 * MaxSets,
                    PoolSizeCount = 1,
                    PPoolSizes = &poolSize,
                };
                fixed (DescriptorPool* poolPtr = &_pool)
                {
                    if (_ctx.Api.CreateDescriptorPool(_ctx.Device, &poolInfo, null, poolPtr)
                        != Result.Success)
                        throw new InvalidOperationException("descriptor pool");
                }
                return true;
            }
            catch (Exception ex)
            {
                // If pool creation fails after the layout was created, the layout handle is
                // non-zero but this flag still keeps Draw from going further.
                _failed = true;
                Logger.Error(ex, "VkDeferredLightRenderer: набор G-буфера не завёлся");
                return false;
            }
        }

        /// <summary>
        /// Returns the cached set for the texture-id triple, or allocates and writes a new one.
        /// Callers must hold _setsLock. The sampler and view are written only when the set is
        /// created, so later sources with the same ids reuse them until Evict drops the entry.
        /// </summary>
        private unsafe DescriptorSet GetOrCreateSet(
            VkVisualizerLightRenderer.Source glow,
            VkVisualizerLightRenderer.Source normal,
            VkVisualizerLightRenderer.Source depth)
        {
            // The three ids form the key. Draw passes posHigh, posLow and material, which become
            // bindings 0, 1 and 2 below.
            var key = (glow.Id, normal.Id, depth.Id);
            if (_sets.TryGetValue(key, out var existing))
                return existing;
            // When full, the whole cache is flushed rather than one entry. The next eight distinct
            // triples then each allocate a fresh set while the flushed sets wait to be freed.
            if (_sets.Count >= MaxSets)
            {
                //Пул заполнен: все наборы уходят в отложенное освобождение.
                foreach (var entry in _sets)
                    _ctx.DeferFreeDescriptorSet(_pool, entry.Value);
                _sets.Clear();
            }

            var setLayout = _gbufferLayout;
            var allocInfo = new DescriptorSetAllocateInfo
            {
                SType = StructureType.DescriptorSetAllocateInfo,
                DescriptorPool = _pool,
                DescriptorSetCount = 1,
                PSetLayouts = &setLayout,
            };
            // On failure this draw is skipped.
            var result = _ctx.Api.AllocateDescriptorSets(_ctx.Device, &allocInfo, out var set);
            // Returning default makes Draw see a zero handle and skip. Nothing is stored under the
            // key.
            if (result != Result.Success)
            {
                Logger.Warn("VkDeferredLightRenderer: набор не выделился: {Result}", result);
                return default;
            }

            // Every image is described in ShaderReadOnlyOptimal layout, so the sources must be in
            // that layout when the draw runs.
            var images = stackalloc DescriptorImageInfo[(int)GBufferLayers];
            images[0] = new DescriptorImageInfo
            {
                Sampler = glow.Sampler,
                ImageView = glow.View,
                ImageLayout = ImageLayout.ShaderReadOnlyOptimal,
            };
            images[1] = new DescriptorImageInfo
            {
                Sampler = normal.Sampler,
                ImageView = normal.View,
                ImageLayout = ImageLayout.ShaderReadOnlyOptimal,
            };
            images[2] = new DescriptorImageInfo
            {
                Sampler = depth.Sampler,
                ImageView = depth.View,
                ImageLayout = ImageLayout.ShaderReadOnlyOptimal,
            };
            // Each write points to its own DescriptorImageInfo through images + i. Both stack
            // buffers only need to live until UpdateDescriptorSets returns.
            var writes = stackalloc WriteDescriptorSet[(int)GBufferLayers];
            for (uint i = 0; i < GBufferLayers; i++)
                writes[i] = new WriteDescriptorSet
                {
                    SType = StructureType.WriteDescriptorSet,
                    DstSet = set,
                    DstBinding = i,
                    DescriptorType = DescriptorType.CombinedImageSampler,
                    DescriptorCount = 1,
                    PImageInfo = images + i,
                };
            _ctx.Api.UpdateDescriptorSets(_ctx.Device, GBufferLayers, writes, 0, null);

            // The set is cached only after all three bindings are written, so a cached set is
            // never half-filled.
            _sets[key] = set;
            return set;
        }

        /// <summary>
        /// The context's texture eviction callback. Keys are collected first because a Dictionary
        /// cannot be changed while it is being enumerated. Each matching entry is then removed and
        /// its set queued for deferred free. It takes the same lock as Draw.
        /// </summary>
        private void Evict(int textureId)
        {
            lock (_setsLock)
            {
                // Before EnsureLayout has created the pool, no set can exist, so there is nothing
                // to free.
                if (_pool.Handle == 0 || _sets.Count == 0) return;
                //Освобождаются все наборы, в ключе которых есть вытесняемая текстура.
                List<(int Glow, int Normal, int Depth)> doomed = null;
                foreach (var entry in _sets)
                {
                    var (glow, normal, depth) = entry.Key;
                    if (glow == textureId || normal == textureId || depth == textureId)
                        (doomed ??= new List<(int, int, int)>()).Add(entry.Key);
                }
                if (doomed == null)
                    return;
                foreach (var key in doomed)
                {
                    // Remove returns the set, so a key that is no longer present is skipped. Zero
                    // handles are never queued.
                    if (_sets.Remove(key, out var set) && set.Handle != 0)
                        _ctx.DeferFreeDescriptorSet(_pool, set);
                }
            }
        }

        /// <summary>
        /// Ключ фоновой сборки конвейера по рецепту прохода и варианту шейдера.
        /// </summary>
        internal static string WarmupKey(VkRenderPassRecipe recipe,
            bool rayQuery, bool packed, bool hazeOnly = false)
            => recipe == null ? null
                : "deferred-light|" + (rayQuery ? "rq|" : "") + (packed ? "packed|" : "")
                  + (hazeOnly ? "haze|" : "") + recipe.Key;

        /// <summary>
        /// The key is the second item of RenderPassKey, the raw render pass handle, the sample
        /// count and the three variant flags. A cache hit only refreshes LastUse. A miss may go
        /// through background warmup first and then builds the pipeline on the calling thread.
        /// </summary>
        private VkDeferredLightPipeline GetPipeline(RenderPass renderPass, bool rayQuery,
            bool packed, bool backgroundBuild, bool hazeOnly = false)
        {
            // The frame number is stored as LastUse. The eviction rule below measures idle time
            // against it.
            long frame = _ctx.FrameCounter;
            var key = (_ctx.RenderPassKey(renderPass).Item2, renderPass.Handle, _ctx.RenderPassSamples(renderPass),
                rayQuery, packed, hazeOnly);
            if (_pipelines.TryGetValue(key, out var hit))
            {
                hit.LastUse = frame;
                return hit.Pipeline;
            }

            // With backgroundBuild, compilation is handed to PipelineWarmup under WarmupKey. While
            // that job is Running or after it has Failed, null is returned and Draw skips. In any
            // other state the code falls through and builds the pipeline here for the real render
            // pass. Warmup is bypassed when it is disabled or when scene capture needs every
            // pipeline.
            if (backgroundBuild && !VkPipelineWarmup.Disabled && !_ctx.SceneCaptureNeedsAllPipelines)
            {
                var recipe = _ctx.RenderPassRecipe(renderPass);
                // Without a recipe nothing can be warmed, so null is returned and Draw skips for
                // now.
                if (recipe == null)
                    return null;
                //Схемы наборов создаются заранее, до фоновой сборки.
                _ = _ctx.FixtureLights.Layout;
                if (rayQuery)
                    _ = _ctx.SceneReflection.Layout;
                //Замыкание держит только свои ссылки.
                var ctx = _ctx;
                var gbufferLayout = _gbufferLayout;
                var warmed = _ctx.PipelineWarmup.Request(
                    WarmupKey(recipe, rayQuery, packed, hazeOnly),
                    (hazeOnly ? "свет в дымке" : "отложенный свет") + (rayQuery ? " (с трассировкой)" : ""),
                    recipe, pass =>
                    {
                        // Builds against the recipe's pass and disposes the pipeline when the
                        // lambda ends. The lambda reports failure only by throwing.
                        using var made = new VkDeferredLightPipeline(
                            ctx, gbufferLayout, rayQuery, packed, hazeOnly);
                        made.Create(pass);
                        if (!made.IsValid)
                            throw new InvalidOperationException(
                                "конвейер отложенного света не собрался");
                    });
                // Other warmup states fall through to the build on this thread below.
                if (warmed == VkWarmupState.Running || warmed == VkWarmupState.Failed)
                    return null;
            }

            // Example: eight pipelines cached and frame 100. The entry with the smallest LastUse
            // is removed only if it was last used at frame 92 or earlier. Otherwise nothing is
            // evicted, and the new pipeline still goes in, making nine.
            if (_pipelines.Count >= MaxPipelines)
            {
                //Вытесняется самый давно не использованный конвейер, если он простаивает
                //достаточно долго.
                (long, ulong, Silk.NET.Vulkan.SampleCountFlags, bool, bool, bool) oldestKey = default;
                PipelineEntry oldest = null;
                foreach (var entry in _pipelines)
                    if (oldest == null || entry.Value.LastUse < oldest.LastUse)
                    {
                        oldest = entry.Value;
                        oldestKey = entry.Key;
                    }
                if (oldest != null && oldest.LastUse <= frame - IdleFramesBeforeEvict)
                {
                    oldest.Pipeline.Dispose();
                    _pipelines.Remove(oldestKey);
                }
            }

            try
            {
                var pipeline = new VkDeferredLightPipeline(_ctx, _gbufferLayout, rayQuery,
                    packed, hazeOnly);
                pipeline.Create(renderPass);
                // An invalid pipeline is still cached and returned. This Draw skips on IsValid,
                // and later draws stop at the _failed check.
                if (!pipeline.IsValid)
                    _failed = true;
                _pipelines[key] = new PipelineEntry { Pipeline = pipeline, LastUse = frame };
                return pipeline;
            }
            catch (Exception ex)
            {
                _failed = true;
                Logger.Error(ex, "VkDeferredLightRenderer: конвейер не собрался");
                return null;
            }
        }

        /// <summary>
        /// Unregisters first, so the context no longer calls Evict. Then it disposes the pipelines,
        /// clears the set cache under the lock, destroys the pool at once (which releases its
        /// sets), and destroys the layout last.
        /// </summary>
        public unsafe void Dispose()
        {
            _ctx.UnregisterTextureEviction(_evictionCallback);
            foreach (var entry in _pipelines.Values)
                entry.Pipeline.Dispose();
            _pipelines.Clear();
            lock (_setsLock)
            {
                _sets.Clear();
            }
            if (_pool.Handle != 0)
            {
                //Наборы уничтожаются вместе с пулом.
                _ctx.DestroyDescriptorPoolNow(_pool);
                // Resetting the handles makes a second Dispose skip both destroys.
                _pool = default;
            }
            if (_gbufferLayout.Handle != 0)
            {
                _ctx.Api.DestroyDescriptorSetLayout(_ctx.Device, _gbufferLayout, null);
                _gbufferLayout = default;
            }
        }
    }
}
