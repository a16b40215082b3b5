/*
 * Renders the sun shadow map as a depth-only pass and hashes what it would show. Hash folds the
 * view, and each shadow caster's content stamp, world matrix and cache presence, into one value.
 * Render first sums the bytes of small uncached meshes so the host buffer is sized before
 * recording. It then draws each caster in a single render pass from one of two sources: its cached
 * buffer (possibly a shadow LOD range) or a slice of that host buffer. Casters that fit neither
 * are skipped.
 */
using System.Runtime.CompilerServices;
using Silk.NET.Vulkan;
using TorveRia.Common.Graphics;
using TorveRia.Common.Interfaces.Graphics;

namespace ValdeZa.Vulkan.VkBackend;

internal sealed partial class VkSunShadowMap
{
    [Flags]
    private enum InstanceFlags : uint
    {
        None = 0,
        NotImplemented = 1u << 0,
        MediaDynamic = 1u << 1,
    }

    /// <summary>
    /// A hash of what the map shows: the view, and for every caster that casts a shadow its content,
    /// placement and whether its geometry is in the mesh cache (a mesh that arrives there redraws).
    /// </summary>
    private static unsafe ulong Hash(ReadOnlySpan<RayTracedInstance> casters, in SunShadowMapView view, VkSceneMeshBufferCache cache, long frame)
    {
        // h starts from a fixed seed and every value is folded in through Mix in order, so the
        // same view and caster sequence gives the same hash, while reordering casters changes it.
        ulong h = 0xCBF29CE484222325ul;
        var v = view;
        var words = (uint*)Unsafe.AsPointer(ref v);
        // The view is copied to a local and read as raw 32-bit words; a 64-byte view gives 16
        // words.
        for (int i = 0; i < sizeof(SunShadowMapView) / 4; i++) Mix(ref h, words[i]);
        foreach (var c in casters)
        {
            if (!CastsShadow(c)) continue;
            Mix(ref h, (ulong)c.ContentStamp);
            var world = c.World;
            var w = (uint*)Unsafe.AsPointer(ref world);
            // World is read as 16 raw 32-bit words, so any change in placement changes the hash.
            for (int i = 0; i < 16; i++) Mix(ref h, w[i]);
            // Folding in cache presence changes the hash when a mesh reaches the cache, which
            // makes the map redraw with the cached geometry.
            Mix(ref h, cache != null && cache.TryGet(c.ContentStamp, out _) ? 1ul : 0ul);
        }
        return h;
    }

    /// <summary>
    /// Draws the depth of every shadow-casting instance into the map: cached meshes from the mesh
    /// cache (at the coarsest shadow LOD the texel size allows), small uncached meshes copied into
    /// the map's own host buffer. False when the map cannot be made.
    /// </summary>
    private unsafe bool Render(CommandBuffer cmd, ReadOnlySpan<RayTracedInstance> casters, in SunShadowMapView view, VkSceneMeshBufferCache cache)
    {
        if (!EnsureMap(view.Resolution) || _pipeline.Handle == 0) return false;

        // Small meshes that are not in the cache travel in one host-visible buffer.
        ulong smallBytes = 0;
        // This sizing pass uses the same filter as the draw loop's small branch, so EnsureSmall
        // can size the host buffer before the render pass is recorded.
        foreach (var c in casters)
            if (CastsShadow(c) && !(cache != null && cache.TryGet(c.ContentStamp, out _)) && IsSmall(c))
                smallBytes += (ulong)(c.VertexCount * VertexStride + c.IndexCount * sizeof(uint));
        // With no small bytes, or if EnsureSmall fails, small stays false and uncached casters are
        // skipped below.
        bool small = smallBytes > 0 && EnsureSmall(smallBytes);

        var api = _ctx.Api;
        // Depth is cleared to 1, the far end of the 0 to 1 viewport depth range.
        var clear = new ClearValue { DepthStencil = new ClearDepthStencilValue(1f, 0) };
        var extent = new Extent2D((uint)view.Resolution, (uint)view.Resolution);
        var begin = new RenderPassBeginInfo
        {
            SType = StructureType.RenderPassBeginInfo,
            RenderPass = _renderPass,
            Framebuffer = _framebuffer,
            RenderArea = new Rect2D(new Offset2D(0, 0), extent),
            ClearValueCount = 1,
            PClearValues = &clear
        };
        _ctx.NotifyRenderPassBegin(cmd);
        api.CmdBeginRenderPass(cmd, &begin, SubpassContents.Inline);
        var viewport = new Viewport(0, 0, view.Resolution, view.Resolution, 0f, 1f);
        api.CmdSetViewport(cmd, 0, 1, &viewport);
        var scissor = new Rect2D(new Offset2D(0, 0), extent);
        api.CmdSetScissor(cmd, 0, 1, &scissor);
        api.CmdBindPipeline(cmd, PipelineBindPoint.Graphics, _pipeline);

        float allowedError = ShadowLodRules.SunAllowedError(view);
        ulong smallOffset = 0;
        int drawn = 0, lods = 0;
        foreach (var c in casters)
        {
            if (!CastsShadow(c)) continue;
            Silk.NET.Vulkan.Buffer buffer;
            ulong vertexOffset, indexOffset;
            int indexCount, firstIndex = 0;
            // A cache hit needs a non-null entry with a live buffer; vertices start at offset 0,
            // and indices start at IndexByteOffset in the same buffer.
            if (cache != null && cache.TryGet(c.ContentStamp, out var entry) && entry != null && entry.Buffer.Handle != 0)
            {
                buffer = entry.Buffer;
                vertexOffset = 0;
                indexOffset = entry.IndexByteOffset;
                indexCount = RayTracedInstance.IndexCountIn(entry.IndexCount, c.TraceIndexCount);
                // When a shadow LOD fits allowedError for this placement, only that LOD's index
                // range is drawn from lodFirst, and it is counted in LastLodCasterCount.
                if (ShadowLodRules.TryPick(c.ShadowLods, allowedError, c.World, out int lodFirst, out int lodCount))
                {
                    firstIndex = lodFirst;
                    indexCount = lodCount;
                    lods++;
                }
            }
            else if (small && IsSmall(c))
            {
                ulong vBytes = (ulong)(c.VertexCount * VertexStride), iBytes = (ulong)(c.IndexCount * sizeof(uint));
                // Each small mesh is packed as vertices then indices at smallOffset: for 120
                // vertex bytes and 36 index bytes, indices start at smallOffset + 120 and the next
                // mesh at smallOffset + 156.
                System.Buffer.MemoryCopy((void*)c.Vertices, (byte*)_smallMapped + smallOffset, (long)vBytes, (long)vBytes);
                System.Buffer.MemoryCopy((void*)c.Indices, (byte*)_smallMapped + smallOffset + vBytes, (long)iBytes, (long)iBytes);
                buffer = _small;
                vertexOffset = smallOffset;
                indexOffset = smallOffset + vBytes;
                indexCount = c.IndexCount;
                smallOffset += vBytes + iBytes;
            }
            else
            {
                // Uncached casters that are too big, or that have no small buffer, cast no shadow
                // this frame.
                continue;
            }
            // Fewer than three indices form no triangle, so no draw is issued.
            if (indexCount < 3) continue;
            api.CmdBindVertexBuffers(cmd, 0, 1, &buffer, &vertexOffset);
            api.CmdBindIndexBuffer(cmd, buffer, indexOffset, IndexType.Uint32);
            var push = new Push { World = c.World, Row0 = view.Row0, Row1 = view.Row1, Row2 = view.Row2 };
            api.CmdPushConstants(cmd, _layout, ShaderStageFlags.VertexBit, 0, (uint)sizeof(Push), &push);
            api.CmdDrawIndexed(cmd, (uint)indexCount, 1, (uint)firstIndex, 0, 0);
            _ctx.TrackDrawCall(indexCount, 1);
            drawn++;
        }
        api.CmdEndRenderPass(cmd);
        _ctx.NotifyRenderPassEnd(cmd);
        // LastCasterCount counts issued draws, not the casters passed in.
        LastCasterCount = drawn;
        LastLodCasterCount = lods;
        return true;
    }

    /// <summary>
    /// A caster is small when it has geometry and its vertex bytes plus 4 bytes per index fit
    /// within SmallMeshBytes.
    /// </summary>
    private static bool IsSmall(in RayTracedInstance c) =>
        c.HasGeometry && c.VertexCount * VertexStride + c.IndexCount * sizeof(uint) <= RayTracedInstance.SmallMeshBytes;
}
