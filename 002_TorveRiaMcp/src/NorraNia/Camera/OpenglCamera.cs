// Stand-in: the cameras of the 3D view belong to the renderer, which this build does not have. These
// classes keep the camera state the MCP tools read and set (eye, target, up, field of view, viewport)
// and compute the view and projection matrices from it; nothing is drawn.
using System.Drawing;
using System.Xml;
using NorraNia.Splines;
using OpenTK.Mathematics;
using TorveRia.Common;
using TorveRia.Common.Interfaces;

namespace NorraNia.Camera
{
    /// <summary>A camera of the 3D view; ViewProjection = View * Projection (row vectors).</summary>
    public abstract class OpenglCamera : SceneItem, ICamera
    {
        public override SceneObjectType SceneObjectType => SceneObjectType.CameraView;

        public Matrix4d ViewMatrix { get; protected set; } = Matrix4d.Identity;

        public Matrix4d ProjectionMatrix { get; protected set; } = Matrix4d.Identity;

        public Matrix4d ViewProjection => ViewMatrix * ProjectionMatrix;

        public Size ViewportSize { get; set; } = new Size(1280, 720);

        public double Scale { get; set; } = 1;

        public double ScaleScreen => Scale;

        public Vector3d Position => Transform.WorldPosition;

        public abstract Vector3d Forward { get; }

        public abstract void UpdateViewProjection();

        public Vector2d ViewportToScreen(Vector4d worldPos)
        {
            Vector4d clip = Vector4d.TransformRow(worldPos, ViewProjection);
            if (clip.W == 0) return new Vector2d(double.NaN, double.NaN);
            return new Vector2d((clip.X / clip.W + 1) / 2 * ViewportSize.Width,
                (1 - clip.Y / clip.W) / 2 * ViewportSize.Height);
        }

        public Vector3d ConvertScreenToWorldCoords(Vector3d eLocation)
        {
            var ndc = new Vector4d(eLocation.X / ViewportSize.Width * 2 - 1, 1 - eLocation.Y / ViewportSize.Height * 2,
                eLocation.Z * 2 - 1, 1);
            Vector4d world = Vector4d.TransformRow(ndc, Matrix4d.Invert(ViewProjection));
            return new Vector3d(world.X / world.W, world.Y / world.W, world.Z / world.W);
        }

        public void SetViewPortSize(Size viewPortSize)
        {
            ViewportSize = viewPortSize;
            UpdateViewProjection();
        }

        public abstract void Reset();

        public void SaveToXml(XmlDocument document, XmlNode cameraNode, SaveOptions options)
        {
        }
    }

    /// <summary>The perspective camera of the 3D view: eye = Transform, target = TargetControlPoint.</summary>
    public class PerspectiveOpenglCamera : OpenglCamera
    {
        public PerspectiveOpenglCamera()
        {
            Header = "Perspective";
            Reset();
        }

        /// <summary>Vertical field of view in radians.</summary>
        public double FovY { get; set; } = MathHelper.DegreesToRadians(40);

        public Vector3d Up { get; set; } = Vector3d.UnitZ;

        public ControlPoint TargetControlPoint { get; } = new ControlPoint { Header = "Target" };

        public override Vector3d Forward
        {
            get
            {
                Vector3d d = TargetControlPoint.Transform.WorldPosition - Transform.WorldPosition;
                return d.LengthSquared > 0 ? d.Normalized() : Vector3d.UnitY;
            }
        }

        public override void Reset()
        {
            Transform.WorldPosition = new Vector3d(0, -10000, 5000);
            TargetControlPoint.Transform.WorldPosition = Vector3d.Zero;
            Up = Vector3d.UnitZ;
            UpdateViewProjection();
        }

        public override void UpdateViewProjection()
        {
            Vector3d eye = Transform.WorldPosition;
            Vector3d target = TargetControlPoint.Transform.WorldPosition;
            double distance = (target - eye).Length;
            double aspect = ViewportSize.Height > 0 ? (double)ViewportSize.Width / ViewportSize.Height : 1;
            ViewMatrix = Matrix4d.LookAt(eye, target, Up);
            ProjectionMatrix = Matrix4d.CreatePerspectiveFieldOfView(FovY, aspect,
                System.Math.Max(distance * 0.0001, 0.001), System.Math.Max(distance * 10000, 1e6));
        }
    }

    /// <summary>The camera the 3D view looks through.</summary>
    public interface ICurrentSceneCameraService
    {
        OpenglCamera CurrentSceneCamera { get; set; }
    }

    /// <summary>Holds the 3D view's camera; a perspective camera until the view switches it.</summary>
    public class CurrentSceneCameraService : ICurrentSceneCameraService
    {
        public OpenglCamera CurrentSceneCamera { get; set; } = new PerspectiveOpenglCamera();
    }
}
