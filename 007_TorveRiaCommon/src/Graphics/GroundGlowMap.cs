namespace TorveRia.Common.Graphics;

/// <summary>
/// The ground-glow maps: a square half-float RGBA glow map with mips over the area from
/// (MinX, MinY) across Extent units, and a square height map under it. A new map gets a new
/// Version, so the renderer uploads it once.
/// </summary>
public sealed class GroundGlowMap
{
    public int Version { get; init; }
    public float MinX { get; init; }
    public float MinY { get; init; }
    public float Extent { get; init; }
    public int Size { get; init; }
    public int MipLevels { get; init; } = 1;
    /// <summary>World units one glow texel covers.</summary>
    public float TexelUnits { get; init; }
    /// <summary>Size * Size RGBA half floats, then the mips.</summary>
    public System.Half[] Glow { get; init; } = [];
    public int HeightSize { get; init; }
    /// <summary>HeightSize * HeightSize ground heights.</summary>
    public float[] Height { get; init; } = [];
    public float GroundRef { get; init; }
    public int Lamps { get; init; }
    public int VirtualLamps { get; init; }
    public int Areas { get; init; }
}

/// <summary>Per-frame look of the ground glow.</summary>
public struct GroundGlowFrame
{
    public bool On;
    public OpenTK.Mathematics.Vector3 Eye;
    public OpenTK.Mathematics.Vector3 SodiumColor;
    public OpenTK.Mathematics.Vector3 LedColor;
    public float SodiumScale;
    public float LedScale;
    public float CityGlowBlur;
    public float CityGlowLayer;
    public float CityGlowScale;
    public float HeightFalloff;
    public float RealLampsDistance;
}
