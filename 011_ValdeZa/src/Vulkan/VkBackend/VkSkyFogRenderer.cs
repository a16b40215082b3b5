/*
 * Records the sky fog draw. It checks the viewport, takes the current descriptor set and slot base
 * from the context's shared fixture-light table, and fetches or builds a VkSkyFogPipeline for the
 * render pass. It then sets the dynamic viewport and scissor, binds set 1, pushes the direction
 * constants and draws three vertices with no vertex buffer. Cached pipelines are stamped with the
 * context frame counter, and the least recently used one is evicted only when the cache is full
 * and that entry has been idle long enough.
 */
using OpenTK.Mathematics;
using Silk.NET.Vulkan;
using System;
using System.Collections.Generic;

namespace ValdeZa.Vulkan.VkBackend;

/// <summary>
/// Рисует туман неба. Конвейеры кэшируются по рабочему проходу; таблица света
/// резкости общая, поэтому набор берётся у контекста и здесь не владеется.
/// </summary>
internal sealed class VkSkyFogRenderer : IDisposable
{
    private static readonly NLog.Logger Logger = NLog.LogManager.GetCurrentClassLogger();

    /// <summary>
    /// Soft cap: when the oldest entry is still recent, a new pipeline is added anyway and the
    /// cache grows past four.
    /// </summary>
    private const int MaxPipelines = 4;
    /// <summary>
    /// An entry can be evicted only if its last use was at least this many frames before the
    /// current frame.
    /// </summary>
    private const long IdleFramesBeforeEvict = 8;

    private sealed class PipelineEntry
    {
        public VkSkyFogPipeline Pipeline = null!;
        public long LastUse;
    }

    private readonly VkContext _ctx;
    /// <summary>
    /// The key is the render-pass key hash, the raw render-pass handle and the sample count; a
    /// pipeline is valid only for a compatible pass with the same sample count.
    /// </summary>
    private readonly Dictionary<(long Hash, ulong Fallback, SampleCountFlags Samples), PipelineEntry> _pipelines = new();

    public VkSkyFogRenderer(VkContext ctx)
    {
        _ctx = ctx ?? throw new ArgumentNullException(nameof(ctx));
    }

    public unsafe void Draw(CommandBuffer cmd, RenderPass renderPass, int[] viewport,
        Vector3 dirCenter, Vector3 dirPerX, Vector3 dirPerY)
    {
        // The viewport is x, y, width, height; a null, short or zero-sized viewport skips the
        // draw.
        if (viewport == null || viewport.Length < 4 || viewport[2] <= 0 || viewport[3] <= 0)
            return;

        // Without a current light-table set there is nothing to bind at set 1, so nothing is
        // drawn.
        var descriptorSet = _ctx.FixtureLights.CurrentSet;
        if (descriptorSet.Handle == 0)
            return;

        var pipeline = GetPipeline(renderPass);
        // After a shader compile failure Create does not throw, so the invalid pipeline stays
        // cached and every Draw returns here.
        if (pipeline == null || !pipeline.IsValid)
            return;

        var api = _ctx.Api;
        var vp = new Viewport
        {
            X = viewport[0],
            Y = viewport[1],
            Width = viewport[2],
            Height = viewport[3],
            MinDepth = 0.0f,
            MaxDepth = 1.0f
        };
        api.CmdSetViewport(cmd, 0, 1, &vp);

        // The scissor equals the viewport; the uint casts are safe because both sizes were checked
        // to be positive.
        var scissor = new Rect2D
        {
            Offset = new Offset2D(viewport[0], viewport[1]),
            Extent = new Extent2D((uint)viewport[2], (uint)viewport[3])
        };
        api.CmdSetScissor(cmd, 0, 1, &scissor);

        api.CmdBindPipeline(cmd, PipelineBindPoint.Graphics, pipeline.Handle);
        // firstSet is 1, which matches the layout slot of the light table; the empty set 0 is
        // never bound.
        api.CmdBindDescriptorSets(cmd, PipelineBindPoint.Graphics, pipeline.Layout, 1, 1, &descriptorSet, 0, null);

        var pc = new VkSkyFogPipeline.PushConstants
        {
            DirCenterSlot = new Vector4(dirCenter, _ctx.FixtureLights.CurrentSlotBase),
            DirPerX = new Vector4(dirPerX, 0f),
            DirPerY = new Vector4(dirPerY, 0f)
        };
        api.CmdPushConstants(cmd, pipeline.Layout, ShaderStageFlags.VertexBit | ShaderStageFlags.FragmentBit, 0,
            (uint)sizeof(VkSkyFogPipeline.PushConstants), &pc);

        // Three vertices and one instance, with no vertex buffer bound.
        api.CmdDraw(cmd, 3, 1, 0, 0);
        _ctx.TrackDrawCall(3, 1);
    }

    private VkSkyFogPipeline? GetPipeline(RenderPass renderPass)
    {
        var frame = _ctx.FrameCounter;
        // The sample count is part of the key because it is baked into the pipeline's multisample
        // state.
        var key = (_ctx.RenderPassKey(renderPass).Item2, renderPass.Handle, _ctx.RenderPassSamples(renderPass));

        if (_pipelines.TryGetValue(key, out var cached))
        {
            // A cache hit refreshes the stamp so that active passes are not evicted.
            cached.LastUse = frame;
            return cached.Pipeline;
        }

        if (_pipelines.Count >= MaxPipelines)
        {
            var oldestKey = default((long, ulong, SampleCountFlags));
            PipelineEntry? oldest = null;
            foreach (var kvp in _pipelines)
            {
                if (oldest == null || kvp.Value.LastUse < oldest.LastUse)
                {
                    oldest = kvp.Value;
                    oldestKey = kvp.Key;
                }
            }
            // Example: at frame 100, an oldest LastUse of 92 gives 92 ≤ 92, so the entry is
            // evicted; a LastUse of 95 keeps it, and the new pipeline makes five entries.
            if (oldest != null && oldest.LastUse <= frame - IdleFramesBeforeEvict)
            {
                oldest.Pipeline.Dispose();
                _pipelines.Remove(oldestKey);
            }
        }

        try
        {
            var pipeline = new VkSkyFogPipeline(_ctx);
            pipeline.Create(renderPass);
            _pipelines[key] = new PipelineEntry { Pipeline = pipeline, LastUse = frame };
            return pipeline;
        }
        catch (Exception ex)
        {
            // Nothing is cached after an exception, so the next Draw for this pass tries to create
            // the pipeline again.
            Logger.Error(ex, "VkSkyFogRenderer: pipeline creation failed");
            return null;
        }
    }

    public void Dispose()
    {
        // Disposes every cached pipeline, including invalid ones.
        foreach (var entry in _pipelines.Values)
            entry.Pipeline.Dispose();
        _pipelines.Clear();
    }
}
