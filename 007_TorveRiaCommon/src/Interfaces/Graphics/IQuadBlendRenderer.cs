using System.Drawing;
using OpenTK.Mathematics;

namespace TorveRia.Common.Interfaces.Graphics;

/// <summary>
/// Performs quad-textured draw calls whose fragment shader is the quad-blend shader<br />
/// </summary>
public interface IQuadBlendRenderer
{
    /// <summary>
    ///  Draws a single layer blend shader quad rectangle
    /// </summary>
    void DrawQuadBlendShaderRectangle(int blendMode, int textureTop, RectangleF normalizedRect,
        int textureBottom, float opacity);

    /// <summary>
    /// Overloads taking a view-projection place the texture in world space rather than a normalised
    /// rectangle.
    /// </summary>
    void DrawQuadBlendShaderRectangle(int texture, Size textureSize, Matrix4 viewProjection, float opacity);
    /// <summary>
    /// The Final variants draw the last composite step; the Render variant uses the render shader
    /// instead of the blend shader.
    /// </summary>
    void DrawQuadBlendShaderRectangleFinal(int texture, Size textureSize, Matrix4 viewProjection, float opacity);
    void DrawQuadRenderShaderRectangleFinal(int texture, Size textureSize, Matrix4 viewProjection, float opacity);

    /// <summary>
    ///<para> Same blend of two textures as <see cref="DrawQuadBlendShaderRectangle(int,int,RectangleF,int,float)"/>, but as one dispatch over the destination
    /// instead of a quad rasterized onto it. <br /></para>
    /// <para>
    /// An implementation that could not honour the call declines with nothing done and returns false; the
    /// rasterized path is still the defined path.
    /// </para>
    /// </summary>
    bool TryBlendOneLayerDual(int topRgbTextureId, int botRgbTextureId, int topWTextureId, int botWTextureId,
                            int targetRgbTextureId, int targetWTextureId, int blendMode, float opacity)
        => false;

    /// <summary>
    /// <para> The colour-space-aware form of <see cref="TryBlendOneLayerDual"/>; <paramref name="colorFlags"/> selects
    /// the colour space the blend is carried out in. Returns false where the implementation declines.</para>
    /// </summary>
    bool TryBlendOneLayerDualColorSpace(int topRgbTextureId, int botRgbTextureId, int topWTextureId, int botWTextureId,
                            int targetRgbTextureId, int targetWTextureId, int blendMode, float opacity,
                            int colorFlags)
        => false;
}
