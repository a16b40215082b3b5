using OpenTK.Mathematics;

namespace TorveRia.Common.Interfaces.Graphics;

/// <summary>
/// An oriented box of space from which reflections are drawn. Every probe is a full
/// 128x128 environment whatever its size, so bake cost tracks the probe count, not their size.
///
/// A sphere is written as its own box, the sphere reads it back out as its centre and
/// half extents.
/// </summary>
public readonly record struct ReflectionProbeVolume(
    Vector3 Center,
    Vector3 AxisX,
    Vector3 AxisY,
    Vector3 AxisZ,
    Vector3 HalfExtents,
    ReflectionProbeShape Shape)
{
    /// <summary>
    /// Half extents multiplied, so this is an eighth of the box volume; it serves for comparing
    /// probes, not as an absolute size.
    /// </summary>
    public float Volume => HalfExtents.X * HalfExtents.Y * HalfExtents.Z;
}
