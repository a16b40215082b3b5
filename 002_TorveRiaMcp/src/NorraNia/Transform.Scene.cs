using OpenTK.Mathematics;

namespace NorraNia
{
    /// <summary>The scene's view of a transform: scale in percent and the world model matrix.</summary>
    public partial class Transform
    {
        /// <summary>Scale in percent (100 = original size).</summary>
        public Vector3d ScalePercent
        {
            get => Scale * 100d;
            set => Scale = value / 100d;
        }

        /// <summary>Scale, then rotation about X, Y and Z (degrees), then the world position (row vectors).</summary>
        public Matrix4d WorldModelMatrix =>
            Matrix4d.CreateScale(Scale.X, Scale.Y, Scale.Z)
            * Matrix4d.CreateFromAxisAngle(Vector3d.UnitX, MathHelper.DegreesToRadians(Rotation.X))
            * Matrix4d.CreateFromAxisAngle(Vector3d.UnitY, MathHelper.DegreesToRadians(Rotation.Y))
            * Matrix4d.CreateFromAxisAngle(Vector3d.UnitZ, MathHelper.DegreesToRadians(Rotation.Z))
            * Matrix4d.CreateTranslation(WorldPosition);
    }
}
