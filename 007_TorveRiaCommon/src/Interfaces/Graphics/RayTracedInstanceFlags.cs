namespace TorveRia.Common.Interfaces.Graphics;

/// <summary>
/// Per-instance flags of a ray-traced caster. Bit 3 marks a packed window glow whose fields
/// fill bits 8 to 31 (see <see cref="RayTracedWindowGlow"/>).
/// </summary>
[System.Flags]
public enum RayTracedInstanceFlags : uint
{
    None = 0,
    WindowGlow = 1u << 3
}
