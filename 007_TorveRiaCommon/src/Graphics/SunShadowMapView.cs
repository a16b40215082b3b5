using OpenTK.Mathematics;

namespace TorveRia.Common.Graphics;

/// <summary>
/// The sun's view for the shadow map: three rows that take a world point to map x, y (−1..1) and
/// depth (0..1) by dot products, the map size in texels and the world units one texel covers.
/// The default view is not valid.
/// </summary>
public readonly record struct SunShadowMapView(Vector4 Row0, Vector4 Row1, Vector4 Row2, int Resolution, float TexelUnits)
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
