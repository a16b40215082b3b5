/*
 * Gathers the calls allowed while one target is bound: clears, fixed-function state, shader and
 * texture binds, and draws. Dispose ends the pass, so a using block bounds these calls.
 */
using TorveRia.Common.Enums.Graphics;

namespace TorveRia.Common.Interfaces.Graphics;

/// <summary>Drawing into one render target; Dispose ends the pass and restores the previous target.</summary>
public interface IRenderPass : IDisposable
{
    void Clear(float r, float g, float b, float a);
    void SetViewport(int x, int y, int width, int height);
    /// <summary>
    /// Blending comes from a named preset or from a full BlendState.
    /// </summary>
    void SetBlendPreset(GpuBlendPreset preset);
    void SetBlendState(BlendState state);
    void DisableBlend();
    void SetDepthTest(bool enable);
    void SetDepthMask(bool writeEnabled);
    void SetCullFace(CullFace mode);
    void SetWireframe(bool enable);
    void SetLineWidth(float width);
    void SetColorMask(bool r, bool g, bool b, bool a);
    void BindShader(IShaderProgram shader);
    void BindTexture(int unit, ITexture texture);
    void Draw(IVertexBuffer buffer, PrimitiveTopology topology, int vertexCount);
    void Draw(IVertexBuffer buffer, PrimitiveTopology topology, int firstVertex, int vertexCount);
    /// <summary>
    /// indexCount counts the indices read from ib, and each index picks a vertex of vb.
    /// </summary>
    void DrawIndexed(IVertexBuffer vb, IIndexBuffer ib, PrimitiveTopology topology, int indexCount);
    void DrawFullScreenQuad(ITexture texture);
}
