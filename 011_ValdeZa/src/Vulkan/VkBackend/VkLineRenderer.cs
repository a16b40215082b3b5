using TorveRia.Common.Interfaces.Graphics;
using OpenTK.Mathematics;
using System.Drawing;

namespace ValdeZa.Vulkan.VkBackend
{
    /// <summary>
    /// Vulkan implementation of <see cref="ILineRenderer"/>. Draws line strips directly
    /// through the <see cref="VkRenderStateManager"/>. Batching records transformed
    /// segments into per-key slots and redraws them per frame without re-transforming.
    /// </summary>
    public sealed class VkLineRenderer : ILineRenderer
    {
        private readonly IRenderStateManager _rsm;

        private System.Collections.Generic.List<LineBatchGroup>? _openSlot;

        // Per-batch-key slot registry; a slot is reclaimed together with its key.
        private readonly System.Runtime.CompilerServices.ConditionalWeakTable<object,
                System.Collections.Generic.List<LineBatchGroup>> _slots = new();
        private static readonly object DefaultBatchKey = new object();

        public VkLineRenderer(IRenderStateManager rsm)
        {
            _rsm = rsm;
        }

        public void RenderLineStrip(Matrix4 mvp, float[] vertices, int components,
            Color color, float lineWidth)
        {
            if (vertices == null || vertices.Length == 0 || components < 2) return;
            // Trailing floats that do not fill a whole vertex are ignored, e.g. 7 floats with 3
            // components give 2 vertices.
            int vertexCount = vertices.Length / components;
            if (vertexCount < 2) return;

            // While a batch is open, strips are recorded into the slot instead of drawn; nothing
            // reaches the GPU until EndBatch.
            if (_openSlot != null)
            {
                AppendToBatch(mvp, vertices, components, vertexCount, color, lineWidth);
                return;
            }

            // Drawing happens only with the Vulkan state manager; any other manager makes this a
            // silent no-op.
            if (_rsm is not VkRenderStateManager rsmVk) return;
            if (components == 2)
                rsmVk.DrawLineStrip(mvp, vertices, vertexCount, color, lineWidth);
            else if (components == 3)
                rsmVk.DrawLineStrip3D(mvp, vertices, vertexCount, color, lineWidth);
            else
            {
                // For 4 or more components, only x, y, z of each vertex are kept, e.g. stride 4
                // [x,y,z,w] packs into [x,y,z].
                var v3d = new float[vertexCount * 3];
                for (int i = 0; i < vertexCount; i++)
                {
                    v3d[i * 3 + 0] = vertices[i * components + 0];
                    v3d[i * 3 + 1] = vertices[i * components + 1];
                    v3d[i * 3 + 2] = vertices[i * components + 2];
                }
                rsmVk.DrawLineStrip3D(mvp, v3d, vertexCount, color, lineWidth);
            }
        }

        public void BeginBatch() => BeginBatch(DefaultBatchKey);

        public void BeginBatch(object batchKey)
        {
            // The slot is created on first use of a key and reused afterwards, so groups and their
            // arrays survive across frames.
            var slot = _slots.GetValue(batchKey, static _ => new System.Collections.Generic.List<LineBatchGroup>());
            // Clear content but keep the slot list + per-group arrays so frames reuse
            // array capacity instead of churning GC. The slot list is per-batch-key,
            // so an unused key simply never touches its slot again.
            foreach (var group in slot)
            {
                group.Verts.Clear();
                group.Used = false;
            }
            // A second BeginBatch before EndBatch replaces the open slot; the earlier slot is then
            // never submitted.
            _openSlot = slot;
        }

        private void AppendToBatch(Matrix4 mvp, float[] vertices, int components,
            int vertexCount, Color color, float lineWidth)
        {
            var group = GetOrCreateGroup(color, lineWidth);
            var verts = group.Verts;
            // Each strip becomes a line list: N vertices yield N-1 segments, 6 floats each, so
            // shared points are duplicated.
            Vector3 a = TransformVertex(vertices, components, 0, mvp);
            for (int i = 1; i < vertexCount; i++)
            {
                Vector3 b = TransformVertex(vertices, components, i, mvp);
                verts.Add(a.X);
                verts.Add(a.Y);
                verts.Add(a.Z);
                verts.Add(b.X);
                verts.Add(b.Y);
                verts.Add(b.Z);
                a = b;
            }
            group.Used = true;
        }

        private static Vector3 TransformVertex(float[] v, int components, int i, Matrix4 m)
        {
            float x = v[i * components + 0];
            float y = v[i * components + 1];
            // Two-component input is placed on the z = 0 plane.
            float z = components >= 3 ? v[i * components + 2] : 0f;
            // Row-vector convention: clip = pos · M.
            float ox = x * m.M11 + y * m.M21 + z * m.M31 + m.M41;
            float oy = x * m.M12 + y * m.M22 + z * m.M32 + m.M42;
            float oz = x * m.M13 + y * m.M23 + z * m.M33 + m.M43;
            return new Vector3(ox, oy, oz);
        }

        private LineBatchGroup GetOrCreateGroup(Color color, float lineWidth)
        {
            // Groups are matched by ARGB value rather than Color equality, so a named color and
            // the same ARGB value share one group.
            int argb = color.ToArgb();
            foreach (var group in _openSlot!)
                if (group.Color.ToArgb() == argb && group.LineWidth == lineWidth)
                    return group;

            var ng = new LineBatchGroup { Color = color, LineWidth = lineWidth };
            _openSlot.Add(ng);
            return ng;
        }

        public void EndBatch(Matrix4 drawMvp) => EndBatch(drawMvp, LineDrawStyle.Overlay);

        public void EndBatch(Matrix4 drawMvp, LineDrawStyle style)
        {
            var slot = _openSlot;
            // The slot is closed before any early return so later strips draw directly even when
            // nothing is submitted.
            _openSlot = null;
            if (slot == null || _rsm is not VkRenderStateManager rsmVk) return;
            // Only groups used in this batch submit; unused groups are reset to zero
            // vertices. Array contents are stable until the next BeginBatch.
            foreach (var group in slot)
            {
                int floats = group.Used ? group.Verts.Count : 0;
                if (floats == 0)
                {
                    group.VertexCount = 0;
                    continue;
                }
                // The array only grows; a larger array may hold stale floats past VertexCount,
                // which are never submitted.
                if (group.Array == null || group.Array.Length < floats)
                    group.Array = new float[floats];
                group.Verts.CopyTo(group.Array);
                // Each vertex holds 3 floats, e.g. 2 segments = 12 floats = 4 vertices.
                group.VertexCount = floats / 3;
                rsmVk.DrawLineList3D(drawMvp, group.Array, group.VertexCount,
                    group.Color, group.LineWidth, style);
            }
        }

        public void RedrawBatch(Matrix4 drawMvp) => RedrawBatch(drawMvp, DefaultBatchKey);

        public void RedrawBatch(Matrix4 drawMvp, object batchKey)
            => RedrawBatch(drawMvp, batchKey, LineDrawStyle.Overlay);

        public void RedrawBatch(Matrix4 drawMvp, object batchKey, LineDrawStyle style)
        {
            if (_rsm is not VkRenderStateManager rsmVk) return;
            // A key that never started a batch draws nothing.
            if (!_slots.TryGetValue(batchKey, out var slot)) return;
            foreach (var group in slot)
            {
                // Redraw relies on VertexCount and Array from the last EndBatch; a batch begun but
                // not ended still shows the previous frame's content.
                if (group.VertexCount <= 0 || group.Array == null) continue;
                rsmVk.DrawLineList3D(drawMvp, group.Array, group.VertexCount,
                    group.Color, group.LineWidth, style);
            }
        }

        private sealed class LineBatchGroup
        {
            public Color Color;
            public float LineWidth;
            // Segment endpoints, transformed on the CPU when recorded
            public readonly System.Collections.Generic.List<float> Verts = new();
            // Reused submission buffer for the recorded vertices
            public float[]? Array;
            public int VertexCount;
            // Set when this group received at least one segment this batch; groups
            // whose flag is false submit nothing and are skipped by Redraw.
            public bool Used;
        }
    }
}
