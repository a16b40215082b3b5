// Stand-in: the text glyph pipeline's shaders are lost. Create builds nothing, so IsValid stays false and the
// callers skip glyph drawing (their "pipeline invalid" path), the same as when a shader fails to compile.
using OpenTK.Mathematics;
using Silk.NET.Vulkan;

namespace ValdeZa.Vulkan.VkBackend;

internal sealed class VkTextPipeline : IDisposable
{
    private readonly VkContext _ctx;

    public VkTextPipeline(VkContext ctx) => _ctx = ctx;

    /// <summary>Always false: the glyph shaders are not available.</summary>
    public bool IsValid => false;

    public void Create(RenderPass renderPass, bool loadExisting) { }

    /// <summary>No variant for any target.</summary>
    public VkTextPipeline? VariantFor(VkRenderTarget target) => null;

    public void DrawGlyph(CommandBuffer cmd, Matrix4 mvp, Vector2 offset, Vector2 scale, Vector2 uvOffset, Vector2 uvScale,
        Vector4 color, int atlasTextureId, ImageView atlasView, Sampler atlasSampler) { }

    public void Dispose() { }
}
