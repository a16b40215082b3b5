namespace TorveRia.Common.Interfaces.Graphics;

/// <summary>The influence volume of a reflection probe.</summary>
public enum ReflectionProbeShape
{
    Box,
    Sphere
}
