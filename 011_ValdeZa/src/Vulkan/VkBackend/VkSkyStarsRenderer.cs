/*
 * Draws a star field as instanced quads: Draw checks its inputs, makes sure a vertex buffer holds
 * the caller's star array, gets a pipeline that fits the render pass, then sets viewport, scissor
 * and push constants before the draw. EnsureBuffer copies the stars again only when the data
 * version or star count changes. GetPipeline keeps a small cache of pipelines keyed by render pass
 * and evicts entries that have not been used for a while. Old buffers are passed to the context's
 * deferred destruction rather than destroyed at once.
 */
using System;
using System.Collections.Generic;
using TorveRia.Common.Graphics;
using NLog;
using OpenTK.Mathematics;
using Silk.NET.Vulkan;
using Vk = Silk.NET.Vulkan;

namespace ValdeZa.Vulkan.VkBackend;

/// <summary>
/// Draws the sky star field and moon as a single instanced call: 6 vertices × starCount instances,
/// reading star positions from the simulation snapshot memory via a vertex buffer.
/// </summary>
internal sealed class VkSkyStarsRenderer : IDisposable
{
    private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

    private readonly VkContext _ctx;

    private Vk.Buffer _buffer;
    private Vk.DeviceMemory _memory;
    private int _bufferStars;
    /// <summary>
    /// Together with _bufferStars, this records which upload the buffer holds. A mismatch with the
    /// caller's version or count makes EnsureBuffer upload again.
    /// </summary>
    private int _bufferVersion = int.MinValue;

    private sealed class PipelineEntry
    {
        public VkSkyStarsPipeline Pipeline = null!;
        public long LastUse;
    }

    /// <summary>
    /// Key parts come from the context: the second item of RenderPassKey, the raw pass handle, and
    /// the pass's sample count.
    /// </summary>
    private readonly Dictionary<(long Signature, ulong Handle, Vk.SampleCountFlags Samples), PipelineEntry> _pipelines = new();
    private const int MaxPipelines = 4;
    /// <summary>
    /// An entry is evicted only when the cache is full and the least recently used entry has been
    /// idle this many frames. Otherwise the new pipeline is added anyway, so the cache can grow
    /// past MaxPipelines.
    /// </summary>
    private const long IdleFramesBeforeEvict = 8;

    public VkSkyStarsRenderer(VkContext ctx)
    {
        _ctx = ctx ?? throw new ArgumentNullException(nameof(ctx));
    }

    /// <summary>Renders the star field for one eye. No-op (nothing recorded) when there are no stars,
    /// the gain is at 0, or the pipeline isn't available yet.</summary>
    public unsafe void Draw(
        Vk.CommandBuffer cmd,
        Vk.RenderPass renderPass,
        int[] viewport,
        nint starData,
        int starCount,
        int dataVersion,
        int drawCount,
        Matrix4 viewProj,
        float gain,
        float sizeMul,
        Vector4 moon)
    {
        if (viewport == null || viewport.Length < 4 || viewport[2] <= 0 || viewport[3] <= 0) return;
        if (starData == nint.Zero || starCount <= 0 || drawCount <= 0 || gain <= 0) return;

        EnsureBuffer(starData, starCount, dataVersion);
        // EnsureBuffer leaves the handle at zero when the upload throws. The next call then tries
        // the upload again.
        if (_buffer.Handle == 0) return; // rebuild or upload failed; retry next frame

        var pipeline = GetPipeline(renderPass);
        if (pipeline == null || !pipeline.IsValid) return;

        var vkApi = _ctx.Api;
        var vp = new Silk.NET.Vulkan.Viewport
        {
            X = viewport[0],
            Y = viewport[1],
            Width = viewport[2],
            Height = viewport[3],
            MinDepth = 0f,
            MaxDepth = 1f
        };
        vkApi.CmdSetViewport(cmd, 0, 1, &vp);
        var scissor = new Rect2D(new Offset2D(viewport[0], viewport[1]),
                                 new Extent2D((uint)viewport[2], (uint)viewport[3]));
        vkApi.CmdSetScissor(cmd, 0, 1, &scissor);

        vkApi.CmdBindPipeline(cmd, PipelineBindPoint.Graphics, pipeline.Handle);

        Vk.Buffer vertexBuffer = _buffer;
        ulong offset = 0;
        vkApi.CmdBindVertexBuffers(cmd, 0, 1, &vertexBuffer, &offset);

        var push = new VkSkyStarsPipeline.PushConstants
        {
            ViewProj = viewProj,
            Pix = new Vector4(2f / viewport[2], 2f / viewport[3], gain, sizeMul * GlowScale.StarSizeScale(viewport[3])),
            Moon = moon
        };
        // The 96 bytes are one Matrix4 (64 bytes) plus two Vector4 values (16 bytes each).
        vkApi.CmdPushConstants(cmd, pipeline.Layout,
            ShaderStageFlags.VertexBit | ShaderStageFlags.FragmentBit,
            0, 96, &push);

        // Instances beyond the uploaded buffer are skipped defensively
        int instances = Math.Min(drawCount, _bufferStars);
        // Each instance uses 6 vertices and reads its star record from the bound vertex buffer.
        vkApi.CmdDraw(cmd, 6, (uint)instances, 0, 0);
        _ctx.TrackDrawCall(6, instances);
    }

    /// <summary>Uploads the star array when the simulation reports new data.</summary>
    private unsafe void EnsureBuffer(nint starData, int starCount, int dataVersion)
    {
        // When the buffer is valid and both the version and the count match, nothing is uploaded.
        if (_buffer.Handle != 0 && _bufferVersion == dataVersion && _bufferStars == starCount) return;

        // Reallocation happens on version or count changes, not every frame
        if (_buffer.Handle != 0)
        {
            // Command buffers still in flight may reference the old buffer, so its destruction is
            // deferred through the context.
            _ctx.DeferDestroyBuffer(_buffer, _memory);
            _buffer = default;
            _memory = default;
        }

        try
        {
            // Each star takes 32 bytes; for example, 1000 stars need 32000 bytes. The copy reads
            // that many bytes from starData.
            ulong byteCount = (ulong)starCount * 32;
            (_buffer, _memory) = _ctx.CreateBuffer(byteCount,
                BufferUsageFlags.VertexBufferBit,
                MemoryPropertyFlags.HostVisibleBit | MemoryPropertyFlags.HostCoherentBit);

            void* mapped;
            // The memory is host-coherent, so the copy is visible to the GPU after unmapping
            // without an explicit flush.
            _ctx.Api.MapMemory(_ctx.Device, _memory, 0, byteCount, 0, &mapped);
            System.Buffer.MemoryCopy((void*)starData, mapped, byteCount, byteCount);
            _ctx.Api.UnmapMemory(_ctx.Device, _memory);

            _bufferStars = starCount;
            _bufferVersion = dataVersion;
        }
        catch (Exception ex)
        {
            Logger.Error(ex, "VkSkyStarsRenderer: star buffer upload failed");
            _buffer = default;
            _memory = default;
            // _bufferVersion is not reset here. The zero handle alone is enough to force a retry.
            _bufferStars = 0;
        }
    }

    /// <summary>Returns (and caches) the pipeline for the current pass type, evicting entries
    /// for render passes that haven't been used recently.</summary>
    private VkSkyStarsPipeline? GetPipeline(Vk.RenderPass renderPass)
    {
        long frame = _ctx.FrameCounter;
        var key = (_ctx.RenderPassKey(renderPass).Item2, renderPass.Handle, _ctx.RenderPassSamples(renderPass));

        if (_pipelines.TryGetValue(key, out var entry))
        {
            entry.LastUse = frame;
            return entry.Pipeline;
        }

        if (_pipelines.Count >= MaxPipelines)
        {
            (long, ulong, Vk.SampleCountFlags) oldestKey = default;
            PipelineEntry? oldest = null;
            foreach (var kv in _pipelines)
            {
                if (oldest == null || kv.Value.LastUse < oldest.LastUse)
                {
                    oldest = kv.Value;
                    oldestKey = kv.Key;
                }
            }

            // For example, at frame 100 an entry last used at frame 92 is evicted (92 <= 92),
            // while one last used at frame 93 is kept.
            if (oldest != null && oldest.LastUse <= frame - IdleFramesBeforeEvict)
            {
                oldest.Pipeline.Dispose();
                _pipelines.Remove(oldestKey);
            }
        }

        try
        {
            var pipeline = new VkSkyStarsPipeline(_ctx);
            // Pipeline state is built against this specific render pass, which is why the pass is
            // part of the cache key.
            pipeline.Create(renderPass);
            _pipelines[key] = new PipelineEntry { Pipeline = pipeline, LastUse = frame };
            return pipeline;
        }
        catch (Exception ex)
        {
            Logger.Error(ex, "VkSkyStarsRenderer: pipeline creation failed");
            return null;
        }
    }

    public void Dispose()
    {
        // Pipelines are disposed at once, while the star buffer goes through deferred destruction.
        foreach (var entry in _pipelines.Values)
            entry.Pipeline.Dispose();
        _pipelines.Clear();

        if (_buffer.Handle != 0)
        {
            _ctx.DeferDestroyBuffer(_buffer, _memory);
            _buffer = default;
            _memory = default;
        }
    }
}
