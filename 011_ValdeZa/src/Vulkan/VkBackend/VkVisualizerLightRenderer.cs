/*
 * Records a light pass into an existing render pass: it binds four sampled textures (base HDR,
 * high and low position maps, material) with the context's fixture-light set and issues one
 * three-vertex draw. Draw runs a fixed chain of checks: flags, viewport, source handles, light
 * set, lazy layout and pool, pipeline, then texture set. Any failed check returns false and
 * records nothing. Pipelines are cached per render-pass key and descriptor sets per quadruple of
 * texture ids. The context's texture-eviction callback drops every set that names an evicted id,
 * and `_failed` turns Draw off for good once setup throws.
 */
namespace ValdeZa.Vulkan.VkBackend;

using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using NLog;
using OpenTK.Mathematics;
using Silk.NET.Vulkan;

internal sealed partial class VkVisualizerLightPipeline : IDisposable
{
    /// <summary>layout-compatible, как uniform-блок VZLIGHT.GLSL: 64 + 16 + 16 = 96 байт.</summary>
    [StructLayout(LayoutKind.Sequential)]
    internal struct PushConstants
    {
        /// <summary>
        /// Offset 0, 64 bytes; the three fields fill the 96 bytes that Draw pushes.
        /// </summary>
        public Matrix4 ViewProjection;
        /// <summary>
        /// xyz hold the eye position and w holds the fixture-light slot base, which Draw takes from
        /// the context.
        /// </summary>
        public Vector4 EyeSlot;
        /// <summary>
        /// x is scene units per stored unit, y is 1 or 0 for the fixture-light flag, z is 1 or 0
        /// for orthographic, and w is unused.
        /// </summary>
        public Vector4 Params;
    }
}

/// <summary>
/// Проход ВС: восстановление точек по картам позиций и интегрирование источников света поверх
/// готовой сцены.
/// </summary>
internal sealed class VkVisualizerLightRenderer : IDisposable
{
    private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

    /// <summary>
    /// Soft cap: GetPipeline evicts only when the oldest entry has been idle long enough, so the
    /// cache can grow past this count.
    /// </summary>
    private const int MaxPipelines = 4;
    /// <summary>
    /// The pool is created for twice this many sets and 4·2·8 = 64 image-sampler descriptors.
    /// </summary>
    private const int MaxSets = 8;
    /// <summary>
    /// Minimum gap in frames between a pipeline's last use and its disposal.
    /// </summary>
    private const long IdleFramesBeforeEvict = 8;

    /// <summary>
    /// Pairs a texture id, which keys the set cache and eviction, with the view and sampler written
    /// into the set.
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

        /// <summary>
        /// Both handles must be non-zero; Draw rejects the call if any of the four sources fails
        /// this.
        /// </summary>
        public bool IsValid => View.Handle != 0 && Sampler.Handle != 0;
    }

    private readonly VkContext _ctx;
    /// <summary>
    /// Stored so that Dispose unregisters the same delegate instance that the constructor
    /// registered.
    /// </summary>
    private readonly Action<int> _evictionCallback;
    private readonly Dictionary<(long FormatKey, ulong RenderPassHandle, SampleCountFlags Samples), PipelineEntry>
        _pipelines = new();
    /// <summary>
    /// Keyed by ids rather than handles, so a source that keeps its id but gets a new view reuses
    /// the stale set until an eviction for that id arrives.
    /// </summary>
    private readonly Dictionary<(int BaseHdrId, int PosHighId, int PosLowId, int MaterialId), DescriptorSet> _sets = new();
    /// <summary>
    /// Guards `_sets` because Evict can come in through the context callback while Draw is also
    /// touching the cache.
    /// </summary>
    private readonly object _setsLock = new();
    private DescriptorSetLayout _texturesLayout;
    private DescriptorPool _pool;
    /// <summary>
    /// Once set, every later Draw returns false at once.
    /// </summary>
    private bool _failed;

    public VkVisualizerLightRenderer(VkContext ctx)
    {
        _ctx = ctx ?? throw new ArgumentNullException(nameof(ctx));
        _evictionCallback = Evict;
        _ctx.RegisterTextureEviction(_evictionCallback);
    }

    /// <summary>
    /// Интегрирование источников света в текущий RenderPass кадра.
    /// </summary>
    public unsafe bool Draw(CommandBuffer cmd, RenderPass renderPass, int[] viewport, Source baseHdr,
        Source posHigh, Source posLow, Source material, in Matrix4 viewProjection, Vector3 eye,
        float sceneUnitsPerStored, bool addFixtureLight, bool ortho)
    {
        // Early exits come before any command is recorded, so a false result leaves `cmd`
        // untouched.
        if (_failed)
        {
            return false;
        }

        // Expects {x, y, width, height}; zero or negative sizes are rejected because they are cast
        // to uint for the scissor.
        if (viewport == null || viewport.Length < 4 || viewport[2] <= 0 || viewport[3] <= 0)
        {
            return false;
        }

        if (!baseHdr.IsValid || !posHigh.IsValid || !posLow.IsValid || !material.IsValid)
        {
            return false;
        }

        // Set 1 comes from the fixture-light system; without it the pass is skipped for this
        // frame.
        DescriptorSet lightSet = _ctx.FixtureLights.CurrentSet;
        if (lightSet.Handle == 0)
        {
            return false;
        }

        if (!EnsureLayout())
        {
            return false;
        }

        // Null (creation threw) and an invalid pipeline both end here.
        VkVisualizerLightPipeline pipeline = GetPipeline(renderPass);
        if (pipeline is not { IsValid: true })
        {
            return false;
        }

        DescriptorSet textureSet;
        lock (_setsLock)
        {
            textureSet = GetOrCreateSet(baseHdr, posHigh, posLow, material);
        }

        // A zero handle means allocation failed in GetOrCreateSet; no pool reset happens, so the
        // frame is simply skipped.
        if (textureSet.Handle == 0)
        {
            return false;
        }

        Vk api = _ctx.Api;

        Viewport vkViewport = new Viewport
        {
            X = viewport[0],
            Y = viewport[1],
            Width = viewport[2],
            Height = viewport[3],
            MinDepth = 0f,
            MaxDepth = 1f
        };
        // Viewport and scissor are set on each draw, and both cover the same rectangle as the
        // caller's viewport.
        api.CmdSetViewport(cmd, 0, 1, &vkViewport);

        Rect2D scissor = new Rect2D
        {
            Offset = new Offset2D(viewport[0], viewport[1]),
            Extent = new Extent2D((uint)viewport[2], (uint)viewport[3])
        };
        api.CmdSetScissor(cmd, 0, 1, &scissor);
        api.CmdBindPipeline(cmd, PipelineBindPoint.Graphics, pipeline.Handle);

        // set 0 — G-буфер, set 1 — буфер светильников
        DescriptorSet* sets = stackalloc DescriptorSet[2];
        sets[0] = textureSet;
        sets[1] = lightSet;
        // Binds sets 0 and 1 from first set 0 with no dynamic offsets.
        api.CmdBindDescriptorSets(cmd, PipelineBindPoint.Graphics, pipeline.Layout, 0, 2, sets, 0, null);

        VkVisualizerLightPipeline.PushConstants pushConstants = new VkVisualizerLightPipeline.PushConstants
        {
            ViewProjection = viewProjection,
            EyeSlot = new Vector4(eye, _ctx.FixtureLights.CurrentSlotBase),
            Params = new Vector4(sceneUnitsPerStored, addFixtureLight ? 1f : 0f, ortho ? 1f : 0f, 0f)
        };
        // Range 0..96 is visible to both stages and matches the size of PushConstants.
        api.CmdPushConstants(cmd, pipeline.Layout, ShaderStageFlags.VertexBit | ShaderStageFlags.FragmentBit, 0, 96,
            &pushConstants);
        // Three vertices and one instance, with no vertex buffer bound here; the draw is also
        // counted in the context statistics.
        api.CmdDraw(cmd, 3, 1, 0, 0);
        _ctx.TrackDrawCall(3, 1);
        return true;
    }

    /// <summary>
    /// Builds the layout and pool only once; a non-zero layout handle is the marker that setup is
    /// done.
    /// </summary>
    private unsafe bool EnsureLayout()
    {
        if (_texturesLayout.Handle != 0)
        {
            return true;
        }

        try
        {
            // Bindings 0–3 match the order of imageInfos in GetOrCreateSet: base HDR, position
            // high, position low, material.
            DescriptorSetLayoutBinding* bindings = stackalloc DescriptorSetLayoutBinding[4];
            for (uint i = 0; i < 4; i++)
            {
                bindings[i] = new DescriptorSetLayoutBinding
                {
                    Binding = i,
                    DescriptorType = DescriptorType.CombinedImageSampler,
                    DescriptorCount = 1,
                    StageFlags = ShaderStageFlags.FragmentBit
                };
            }

            DescriptorSetLayoutCreateInfo layoutInfo = new DescriptorSetLayoutCreateInfo
            {
                SType = StructureType.DescriptorSetLayoutCreateInfo,
                BindingCount = 4,
                PBindings = bindings
            };

            if (_ctx.Api.CreateDescriptorSetLayout(_ctx.Device, &layoutInfo, null, out _texturesLayout) !=
                Result.Success)
            {
                throw new InvalidOperationException("descriptor set layout");
            }

            // 4 дескриптора на каждый набор: комбинации текстур G-буфера могут сменяться в процессе.
            DescriptorPoolSize poolSize = new DescriptorPoolSize
            {
                Type = DescriptorType.CombinedImageSampler,
                DescriptorCount = 4 * 2 * (uint)MaxSets
            };

            // FreeDescriptorSetBit lets sets be handed back one at a time through
            // DeferFreeDescriptorSet; without it, freeing single sets is not allowed.
            DescriptorPoolCreateInfo poolInfo = new DescriptorPoolCreateInfo
            {
                SType = StructureType.DescriptorPoolCreateInfo,
                Flags = DescriptorPoolCreateFlags.FreeDescriptorSetBit,
                MaxSets = 2 * (uint)MaxSets,
                PoolSizeCount = 1,
                PPoolSizes = &poolSize
            };

            if (_ctx.Api.CreateDescriptorPool(_ctx.Device, &poolInfo, null, out _pool) != Result.Success)
            {
                throw new InvalidOperationException("descriptor pool");
            }

            return true;
        }
        catch (Exception exception)
        {
            // If the layout was created but the pool failed, the layout handle stays non-zero, but
            // `_failed` stops Draw before it is used.
            _failed = true;
            Logger.Error(exception, "VkVisualizerLightRenderer: набор текстур не завёлся");
            return false;
        }
    }

    /// <summary>
    /// Callers hold `_setsLock`; the method reads and writes `_sets` without locking.
    /// </summary>
    private unsafe DescriptorSet GetOrCreateSet(in Source baseHdr, in Source posHigh, in Source posLow,
        in Source material)
    {
        (int, int, int, int) key = (baseHdr.Id, posHigh.Id, posLow.Id, material.Id);

        // The tuple is order-sensitive, so (1,2,3,4) and (2,1,3,4) get separate sets.
        if (_sets.TryGetValue(key, out DescriptorSet existing))
        {
            return existing;
        }

        // The set cache is capped at MaxSets, half the count the pool was created with, so once
        // full every cached set is queued for deferred free before allocating; sets still
        // referenced by in-flight command buffers stay valid until the deferred free runs.
        if (_sets.Count >= MaxSets)
        {
            // Кэш переполнен: все наборы освобождаются отложенно и создаются заново.
            foreach (KeyValuePair<(int, int, int, int), DescriptorSet> entry in _sets)
            {
                _ctx.DeferFreeDescriptorSet(_pool, entry.Value);
            }

            _sets.Clear();
        }

        DescriptorSetLayout layout = _texturesLayout;
        DescriptorSetAllocateInfo allocInfo = new DescriptorSetAllocateInfo
        {
            SType = StructureType.DescriptorSetAllocateInfo,
            DescriptorPool = _pool,
            DescriptorSetCount = 1,
            PSetLayouts = &layout
        };

        // This can fail when deferred frees have not yet returned sets to the pool; the pool has
        // room for 16 sets against a cache of at most 8.
        Result result = _ctx.Api.AllocateDescriptorSets(_ctx.Device, &allocInfo, out DescriptorSet set);
        if (result != Result.Success)
        {
            // пул иссяк — кадр без ВС.
            Logger.Warn("VkVisualizerLightRenderer: набор не выделился: {Result}", result);
            return default;
        }

        DescriptorImageInfo* imageInfos = stackalloc DescriptorImageInfo[4];
        imageInfos[0] = new DescriptorImageInfo
        {
            Sampler = baseHdr.Sampler,
            ImageView = baseHdr.View,
            ImageLayout = ImageLayout.ShaderReadOnlyOptimal
        };
        imageInfos[1] = new DescriptorImageInfo
        {
            Sampler = posHigh.Sampler,
            ImageView = posHigh.View,
            ImageLayout = ImageLayout.ShaderReadOnlyOptimal
        };
        imageInfos[2] = new DescriptorImageInfo
        {
            Sampler = posLow.Sampler,
            ImageView = posLow.View,
            ImageLayout = ImageLayout.ShaderReadOnlyOptimal
        };
        imageInfos[3] = new DescriptorImageInfo
        {
            Sampler = material.Sampler,
            ImageView = material.View,
            ImageLayout = ImageLayout.ShaderReadOnlyOptimal
        };

        // Each write points at its own DescriptorImageInfo through `imageInfos + b`, so binding b
        // gets source b.
        WriteDescriptorSet* writes = stackalloc WriteDescriptorSet[4];
        for (uint b = 0; b < 4; b++)
        {
            writes[b] = new WriteDescriptorSet
            {
                SType = StructureType.WriteDescriptorSet,
                DstSet = set,
                DstBinding = b,
                DescriptorType = DescriptorType.CombinedImageSampler,
                DescriptorCount = 1,
                PImageInfo = imageInfos + b
            };
        }

        _ctx.Api.UpdateDescriptorSets(_ctx.Device, 4, writes, 0, null);

        // The set is cached only after it has been written, so a failed allocation never leaves a
        // zero handle in the cache.
        _sets[key] = set;
        return set;
    }

    /// <summary>
    /// Runs as the context's eviction callback, possibly while Draw is in progress, so it takes the
    /// same lock.
    /// </summary>
    private void Evict(int textureId)
    {
        lock (_setsLock)
        {
            EvictLocked(textureId);
        }
    }

    private void EvictLocked(int textureId)
    {
        // Before EnsureLayout succeeds there is no pool and nothing to free.
        if (_pool.Handle == 0 || _sets.Count == 0)
        {
            return;
        }

        // Matching keys are collected first and removed afterwards, because removing entries from
        // a Dictionary while enumerating it throws.
        List<(int, int, int, int)> stale = null;
        foreach (KeyValuePair<(int, int, int, int), DescriptorSet> entry in _sets)
        {
            (int b, int hi, int lo, int m) = entry.Key;
            if (b == textureId || hi == textureId || lo == textureId || m == textureId)
            {
                stale ??= new List<(int, int, int, int)>();
                stale.Add(entry.Key);
            }
        }

        if (stale == null)
        {
            return;
        }

        foreach ((int, int, int, int) key in stale)
        {
            // Freeing is deferred, so command buffers still in flight keep a valid set.
            if (_sets.Remove(key, out DescriptorSet set) && set.Handle != 0)
            {
                _ctx.DeferFreeDescriptorSet(_pool, set);
            }
        }
    }

    private VkVisualizerLightPipeline GetPipeline(RenderPass renderPass)
    {
        long frame = _ctx.FrameCounter;

        // Only the second item of the context's render-pass key is used, together with the raw
        // handle and the sample count.
        long formatKey = _ctx.RenderPassKey(renderPass).Item2;
        (long FormatKey, ulong RenderPassHandle, SampleCountFlags Samples) key =
            (formatKey, renderPass.Handle, _ctx.RenderPassSamples(renderPass));

        // A hit refreshes LastUse, which the eviction scan below compares against.
        if (_pipelines.TryGetValue(key, out PipelineEntry entry))
        {
            entry.LastUse = frame;
            return entry.Pipeline;
        }

        // RenderPass новых форматов встречается обычно один, но VkContext может его пересоздать (ресайз)
        if (_pipelines.Count >= MaxPipelines)
        {
            (long FormatKey, ulong RenderPassHandle, SampleCountFlags Samples) oldest = default;
            PipelineEntry oldestEntry = null;
            foreach (KeyValuePair<(long, ulong, SampleCountFlags), PipelineEntry> e in _pipelines)
            {
                if (oldestEntry == null || e.Value.LastUse < oldestEntry.LastUse)
                {
                    oldestEntry = e.Value;
                    oldest = e.Key;
                }
            }

            // Example: at frame 100 an entry last used at frame 92 is disposed (92 ≤ 100 − 8), but
            // one last used at frame 93 is kept, and the new pipeline is added anyway.
            if (oldestEntry != null && oldestEntry.LastUse <= frame - IdleFramesBeforeEvict)
            {
                // старый RenderPass с гарантией уже не в полёте
                oldestEntry.Pipeline.Dispose();
                _pipelines.Remove(oldest);
            }
        }

        try
        {
            VkVisualizerLightPipeline pipeline = new VkVisualizerLightPipeline(_ctx, _texturesLayout);
            pipeline.Create(renderPass);
            // An invalid pipeline is still cached and returned; Draw rejects it, and `_failed`
            // blocks all later calls.
            if (!pipeline.IsValid)
            {
                _failed = true;
            }

            _pipelines[key] = new PipelineEntry { Pipeline = pipeline, LastUse = frame };
            return pipeline;
        }
        catch (Exception exception)
        {
            _failed = true;
            Logger.Error(exception, "VkVisualizerLightRenderer: конвейер не собрался");
            return null;
        }
    }

    /// <summary>
    /// Pipelines, the pool and the layout are destroyed immediately; only the pool goes through a
    /// context helper.
    /// </summary>
    public unsafe void Dispose()
    {
        _ctx.UnregisterTextureEviction(_evictionCallback);

        // конвейеры и раскладка — только для уничтожения при остановке Vk
        foreach (PipelineEntry entry in _pipelines.Values)
        {
            entry.Pipeline.Dispose();
        }
        _pipelines.Clear();

        // Sets are dropped from the cache without freeing each one, because destroying the pool
        // below releases them.
        lock (_setsLock)
        {
            _sets.Clear();
        }

        if (_pool.Handle != 0)
        {
            _ctx.DestroyDescriptorPoolNow(_pool);
            _pool = default;
        }

        if (_texturesLayout.Handle != 0)
        {
            _ctx.Api.DestroyDescriptorSetLayout(_ctx.Device, _texturesLayout, null);
            _texturesLayout = default;
        }
    }

    /// <summary>
    /// A mutable class, so a cache hit can update LastUse in place without writing back to the
    /// dictionary.
    /// </summary>
    private sealed class PipelineEntry
    {
        public VkVisualizerLightPipeline Pipeline;
        public long LastUse;
    }
}
