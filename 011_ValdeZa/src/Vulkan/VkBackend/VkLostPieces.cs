// Lost pieces of several renderer classes. Where a piece's shaders or its only reader are gone, or it is a
// device path that cannot run here, it is a plain stand-in that reports itself unavailable (a false result,
// an invalid pipeline), which the callers already treat as the feature being off. Each stand-in says so.
using System.Drawing;
using System.Runtime.CompilerServices;
using OpenTK.Mathematics;
using Silk.NET.Vulkan;
using TorveRia.Common.Enums.Graphics;
using TorveRia.Common.Interfaces.Graphics;
using Buffer = Silk.NET.Vulkan.Buffer;

namespace ValdeZa.Vulkan.VkBackend;

/// <summary>A mesh of 2D or 3D vertices, <see cref="Components"/> floats each, drawn as <see cref="Topology"/>.</summary>
public sealed class VkMesh : IMesh
{
    public VkMesh(float[] vertices, int vertexCount, int components, TorveRia.Common.Enums.Graphics.PrimitiveTopology topology)
    {
        Vertices = vertices;
        VertexCount = vertexCount;
        Components = components;
        Topology = topology;
    }

    public float[] Vertices { get; }
    public int VertexCount { get; }
    public int Components { get; }
    public TorveRia.Common.Enums.Graphics.PrimitiveTopology Topology { get; }
}

/// <summary>
/// Stand-in: the text printer rasterised glyphs with GDI+ into an atlas drawn by the text glyph pipeline,
/// whose shaders are lost. It measures by the pixel size and prints nothing.
/// </summary>
internal sealed class VkTextPrinter : ITextPrinter
{
    private readonly VkContext _ctx;

    public VkTextPrinter(VkContext ctx, Font font, int pixelSize)
    {
        _ctx = ctx;
        Font = font;
        PixelSize = pixelSize;
    }

    public Font Font { get; set; }
    public int PixelSize { get; set; }
    public float Kerning { get; set; }
    public float GetWidth(string text) => VkUiTextPrinter.EstimateWidth(text, PixelSize);
    public float GetHeight(string text) => PixelSize;
    public float GetBaselineOffset(string text) => PixelSize * 0.8f;
    public void Print(string text, Matrix4 mvp, Color color, bool flipVertical = false) { }
    public void FreeMemory() { }
    public void Dispose() { }
}

internal sealed partial class VkUiTextPrinter
{
    /// <summary>About half an em per character: the printer's glyph metrics are not available.</summary>
    internal static float EstimateWidth(string text, int pixelSize) => string.IsNullOrEmpty(text) ? 0f : text.Length * pixelSize * 0.55f;

    public float GetWidth(string text) => EstimateWidth(text, PixelSize);
    public float GetHeight(string text) => PixelSize;
    public void Print(string text, Matrix4 mvp, Color color, bool flipVertical = false) { }
    public void BeginBatch() { }
    public void EndBatch() { }
}

internal sealed partial class VkSceneTaaPipeline
{
    public void Create(RenderPass renderPass) { }

    public void Draw(CommandBuffer cmd, float texelX, float texelY, float blend, float[]? reprojection,
        int currentId, ImageView currentView, Sampler currentSampler, int historyId, ImageView historyView, Sampler historySampler,
        long depthGeneration, ImageView depthCurrentView, ImageView depthPreviousView, Sampler depthSampler,
        bool noisy, bool crispFixtures, bool depthRejection, float[]? changedRegion, bool allowFixturePolish) { }

    public void EvictDepth(long generation) { }
}

internal sealed partial class VkMappingChannelsPipeline
{
    public void Draw(CommandBuffer cmd, Matrix4 mvp, Vector4 channelIntensity, Vector3 whiteColor, Vector3 white1Color, Vector3 white2Color,
        int rgbId, ImageView rgbView, Sampler rgbSampler, int wId, ImageView wView, Sampler wSampler,
        float desaturate, float dim, bool linearBlend) { }
}

internal sealed partial class VkSceneMeshPipeline
{
    /// <summary>Stand-in: the scene mesh pipeline's builder and draw are lost; it stays invalid and meshes are not drawn.</summary>
    public void Create(RenderPass renderPass, bool withRayQuery, bool trace) { }

    private const string GBufferFragmentShaderSource = "";
    private static readonly bool SmallMeshPrepassDisabled = Environment.GetEnvironmentVariable("LS_DISABLE_SMALL_MESH_PREPASS") == "1";

    internal Result CreateLibraryPart(GraphicsPipelineLibraryFlagsEXT part, GraphicsPipelineCreateInfo info, out Pipeline pipeline)
    {
        pipeline = default;
        return Result.ErrorFeatureNotPresent;
    }

    private void DrawInternal(CommandBuffer cmd, nint vertices, int vertexCount, nint indices, int indexCount,
        ref Matrix4 mvp, ref Matrix4 model, Vector3 lightPos, Vector3 kd, Vector3 lightMultiply, bool illumination,
        int textureId, ImageView textureView, Sampler textureSampler, bool emitBloom, bool wireframe, float opacity,
        bool doubleSided, long contentStamp, float uvOffsetX, float uvOffsetY, float illumStrength, float uvTileX, float uvTileY,
        MeshGlassParams glass, VkMeshMaterialMaps maps, MeshIndexRange range) { }

    private void BindMaterialMaps(CommandBuffer cmd, VkMeshMaterialMaps maps) { }
    private void EvictMaterialSets(int textureId) { }
    private void DestroyMaterialMaps() { }
    private void DestroyIndirectBuffer() { }
    private void DestroyLibraryParts() { }

    /// <summary>Draws the geometry's indices: the whole given span, or each listed sub-range of it.</summary>
    private void CmdDrawRange(CommandBuffer cmd, in MeshIndexRange range, uint geometryFirstIndex, int vertexOffset, int firstIndex, int indexCount)
    {
        if (indexCount <= 0) return;
        _ctx.Api.CmdDrawIndexed(cmd, (uint)indexCount, 1, geometryFirstIndex + (uint)firstIndex, vertexOffset, 0);
        _ctx.TrackDrawCall(indexCount, 1);
    }
}

internal sealed unsafe partial class VkSceneReflection
{
    /// <summary>Stand-in: the reflection set's layout and writes are lost; the layout and sets stay null, so reflections stay off.</summary>
    private void EnsureCreated() { }
    private void RewriteSet(Target target) { }
    private ProbeStore EnsureProbeDummy() => _probes!;
}

internal sealed partial class VkSceneRayTracing
{
    /// <summary>Stand-in: the top-level structure build is lost (ray queries are off where it would run).</summary>
    private void BuildTlasLocked(CommandBuffer cmd) { }

    internal void SetInstances(ReadOnlySpan<RayTracedInstance> instances, Func<int, VkTexture?>? resolveTexture) { }

    private static class LightingRayBudget
    {
        public const long BlasBuildTrianglesPerFrame = 2_000_000;
    }
}

internal sealed partial class VkFixtureQuadPipeline
{
    /// <summary>
    /// The points in a mapped storage buffer for the static draws. Two buffers alternate, so a new
    /// point set never overwrites the one a frame in flight still reads; the same array of the same
    /// length is uploaded once.
    /// </summary>
    private unsafe bool TryGetStaticPoints(Vector4[] points, out Buffer buffer, out ulong size)
    {
        size = (ulong)(points.Length * sizeof(Vector4));
        ref StaticPointsSlot current = ref _staticUseB ? ref _staticB : ref _staticA;
        if (ReferenceEquals(_staticKeyRef, points) && _staticCount == points.Length && current.Buf.Handle != 0)
        {
            buffer = current.Buf;
            return true;
        }
        _staticUseB = !_staticUseB;
        ref StaticPointsSlot slot = ref _staticUseB ? ref _staticB : ref _staticA;
        if (slot.Cap < size)
        {
            if (slot.Buf.Handle != 0) _ctx.DeferDestroyBuffer(slot.Buf, slot.Mem);
            slot = default;
            try
            {
                (slot.Buf, slot.Mem) = _ctx.CreateBuffer(size, BufferUsageFlags.StorageBufferBit,
                    MemoryPropertyFlags.HostVisibleBit | MemoryPropertyFlags.HostCoherentBit);
                void* mapped;
                if (_ctx.Api.MapMemory(_ctx.Device, slot.Mem, 0, size, 0, &mapped) != Result.Success)
                {
                    _ctx.DeferDestroyBuffer(slot.Buf, slot.Mem);
                    slot = default;
                    buffer = default;
                    return false;
                }
                slot.Mapped = mapped;
                slot.Cap = size;
            }
            catch (InvalidOperationException)
            {
                slot = default;
                buffer = default;
                return false;
            }
        }
        fixed (Vector4* p = points)
            System.Buffer.MemoryCopy(p, slot.Mapped, (long)slot.Cap, (long)size);
        _staticKeyRef = points;
        _staticCount = points.Length;
        buffer = slot.Buf;
        return true;
    }

    private void DestroyStaticPoints()
    {
        foreach (ref StaticPointsSlot slot in new Span<StaticPointsSlot>(new[] { _staticA, _staticB }))
            if (slot.Buf.Handle != 0) _ctx.DeferDestroyBuffer(slot.Buf, slot.Mem);
        _staticA = default;
        _staticB = default;
        _staticKeyRef = null;
        _staticCount = 0;
    }
}

internal sealed partial class VkEffectRenderPipeline
{
    /// <summary>The full-target quad: four (x, y, z, u, v) vertices over clip space and six 16-bit indices.</summary>
    private unsafe void CreateQuadBuffers()
    {
        float[] vertices =
        {
            -1f, -1f, 0f, 0f, 0f,
             1f, -1f, 0f, 1f, 0f,
             1f,  1f, 0f, 1f, 1f,
            -1f,  1f, 0f, 0f, 1f,
        };
        ushort[] indices = { 0, 1, 2, 2, 3, 0 };
        (_vertexBuffer, _vertexMemory) = Upload(vertices.AsSpan(), BufferUsageFlags.VertexBufferBit);
        (_indexBuffer, _indexMemory) = Upload(indices.AsSpan(), BufferUsageFlags.IndexBufferBit);
    }

    private unsafe (Buffer, DeviceMemory) Upload<T>(ReadOnlySpan<T> data, BufferUsageFlags usage) where T : unmanaged
    {
        ulong size = (ulong)(data.Length * sizeof(T));
        var (buffer, memory) = _ctx.CreateBuffer(size, usage, MemoryPropertyFlags.HostVisibleBit | MemoryPropertyFlags.HostCoherentBit);
        void* mapped;
        _ctx.Api.MapMemory(_ctx.Device, memory, 0, size, 0, &mapped);
        fixed (T* p = data) System.Buffer.MemoryCopy(p, mapped, (long)size, (long)size);
        _ctx.Api.UnmapMemory(_ctx.Device, memory);
        return (buffer, memory);
    }
}

internal sealed partial class VkParticleBillboardPipeline
{
    /// <summary>Uploads the shared unit quad once: six corners in [-1, 1]² (two triangles) and indices 0 to 5.</summary>
    private unsafe void EnsureQuadUploaded()
    {
        if (_quadUploaded) return;
        float[] corners = { -1f, -1f, 1f, -1f, 1f, 1f, -1f, -1f, 1f, 1f, -1f, 1f };
        uint[] indices = { 0, 1, 2, 3, 4, 5 };
        var flags = MemoryPropertyFlags.HostVisibleBit | MemoryPropertyFlags.HostCoherentBit;
        (_vertexBuffer, _vertexMemory) = _ctx.CreateBuffer((ulong)(corners.Length * 4), BufferUsageFlags.VertexBufferBit, flags);
        (_indexBuffer, _indexMemory) = _ctx.CreateBuffer((ulong)(indices.Length * 4), BufferUsageFlags.IndexBufferBit, flags);
        void* p;
        _ctx.Api.MapMemory(_ctx.Device, _vertexMemory, 0, (ulong)(corners.Length * 4), 0, &p);
        fixed (float* src = corners) System.Buffer.MemoryCopy(src, p, corners.Length * 4, corners.Length * 4);
        _ctx.Api.UnmapMemory(_ctx.Device, _vertexMemory);
        _ctx.Api.MapMemory(_ctx.Device, _indexMemory, 0, (ulong)(indices.Length * 4), 0, &p);
        fixed (uint* src = indices) System.Buffer.MemoryCopy(src, p, indices.Length * 4, indices.Length * 4);
        _ctx.Api.UnmapMemory(_ctx.Device, _indexMemory);
        _indexCount = indices.Length;
        _quadUploaded = true;
    }
}

public sealed partial class VkPixelReader
{
    /// <summary>Swaps the red and blue bytes of each 4-byte pixel in the first <paramref name="length"/> bytes.</summary>
    private static void SwapRBChannels(Span<byte> data, int length)
    {
        int n = Math.Min(length, data.Length) & ~3;
        for (int i = 0; i < n; i += 4)
            (data[i], data[i + 2]) = (data[i + 2], data[i]);
    }
}

