using OpenTK.Mathematics;

namespace TorveRia.Common.Graphics;

/// <summary>
/// The sun's view for the shadow map: the light-space view-projection, the map size in texels and
/// the world units one texel covers. The default view is not valid.
/// </summary>
public readonly record struct SunShadowMapView(Matrix4 ViewProjection, Vector3 Direction, int Resolution, float TexelUnits)
{
    public bool IsValid => Resolution > 0 && TexelUnits > 0f;

    /// <summary>
    /// The same view at another map size; the texel covers correspondingly more or fewer units.
    /// </summary>
    public SunShadowMapView WithResolution(int resolution) =>
        resolution == Resolution || resolution <= 0
            ? this
            : this with { Resolution = resolution, TexelUnits = TexelUnits * Resolution / resolution };
}
