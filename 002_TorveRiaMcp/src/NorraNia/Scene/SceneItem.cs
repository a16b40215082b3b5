using System;
using OpenTK.Mathematics;
using TorveRia.Common;
using TorveRia.Common.Interfaces;

namespace NorraNia
{
    /// <summary>
    /// An object of the 3D scene tree (Node.Tag): name, placement, local bounding box, visibility and lock.
    /// Positions are in scene units (see <see cref="SceneUnits"/>).
    /// </summary>
    public abstract class SceneItem : BaseViewModel, INamedObject
    {
        private string _header = string.Empty;
        private bool _visible = true;
        private bool _locked;

        /// <summary>Stable id of the object in the project file.</summary>
        public Guid Id { get; set; } = Guid.NewGuid();

        public string Header
        {
            get => _header;
            set { if (_header == value) return; _header = value ?? string.Empty; OnPropertyChanged(nameof(Header)); }
        }

        public Transform Transform { get; } = new Transform();

        /// <summary>The object's own axis-aligned box in local coordinates; null when it has none.</summary>
        public virtual BoundingBox BoundingBox { get; set; }

        public bool Visible
        {
            get => _visible;
            set { if (_visible == value) return; _visible = value; OnPropertyChanged(nameof(Visible)); }
        }

        public bool Locked
        {
            get => _locked;
            set { if (_locked == value) return; _locked = value; OnPropertyChanged(nameof(Locked)); }
        }

        public abstract SceneObjectType SceneObjectType { get; }

        public override string ToString() => Header;
    }

    /// <summary>A plain object of the scene (box, sphere, screen, text, underlay lines...).</summary>
    public class SceneMeshItem : SceneItem
    {
        private readonly SceneObjectType _type;

        public SceneMeshItem(SceneObjectType type)
        {
            _type = type;
        }

        public override SceneObjectType SceneObjectType => _type;

        /// <summary>Line segments (pairs of local points) of a drawing underlay; empty for other meshes.</summary>
        public System.Collections.Generic.List<Vector3d> Lines { get; } = new();

        /// <summary>Text shown by an MSDFText object.</summary>
        public string Text { get; set; }
    }

    /// <summary>Axis-aligned box: Vec0 the minimum corner, Vec1 the maximum.</summary>
    public sealed class BoundingBox : IBoundingBox
    {
        public BoundingBox(Vector3d vec0, Vector3d vec1)
        {
            Vec0 = vec0;
            Vec1 = vec1;
        }

        public Vector3d Vec0 { get; }

        public Vector3d Vec1 { get; }

        public static BoundingBox Around(double halfSize) =>
            new BoundingBox(new Vector3d(-halfSize), new Vector3d(halfSize));
    }
}
