using OpenTK.Mathematics;
using TorveRia.Common.Interfaces;

namespace NorraNia
{
    /// <summary>
    /// Placement of a patch or scene object: a local position, rotation (degrees) and scale under an
    /// optional parent transform. WorldPosition is the local position moved by the parents'.
    /// </summary>
    public partial class Transform : ITransform
    {
        public Transform Parent { get; private set; }

        public Vector3d Position { get; set; }

        public Vector3d Rotation { get; set; }

        public Vector3d Scale { get; set; } = new Vector3d(1, 1, 1);

        public Vector3d WorldPosition
        {
            get => Parent == null ? Position : Parent.WorldPosition + Position;
            set => Position = Parent == null ? value : value - Parent.WorldPosition;
        }

        /// <summary>Hangs this transform under another one; the world position is kept.</summary>
        public void SetParent(Transform parent)
        {
            Vector3d world = WorldPosition;
            Parent = parent;
            WorldPosition = world;
        }

        public Transform Clone() => new Transform { Parent = Parent, Position = Position, Rotation = Rotation, Scale = Scale };
    }
}
