using OpenTK.Mathematics;

namespace TorveRia.Common.Graphics;

/// <summary>
/// One fixture's tile in the shadow atlas: its perspective view-projection by rows (Row3 gives
/// the linear depth), the near and far planes, the half-angle tangent, the emitter's depth and
/// the light's position and direction.
/// </summary>
public struct FixtureShadowTile
{
    public Vector4 Row0;
    public Vector4 Row1;
    public Vector4 Row2;
    public Vector4 Row3;
    public Vector3 LightPos;
    public Vector3 LightDir;
    public float Near;
    public float Far;
    public float TanHalf;
    public float EmitterDepth;
}
