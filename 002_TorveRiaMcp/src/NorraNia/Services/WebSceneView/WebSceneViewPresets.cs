using System;
using System.Collections.Generic;
using System.Linq;
using NorraNia.Camera;
using NorraNia.UniverseLight.Spline;
using OpenTK.Mathematics;
using TorveRia.Common;

namespace NorraNia.Services.WebSceneView
{
    /// <summary>The standard views of the 3D view: a camera direction, framed around given objects.</summary>
    public static class WebSceneViewPresets
    {
        /// <summary>The bounding sphere (centre, radius in scene units) of the objects under the nodes; a 1 m sphere at the origin for none.</summary>
        public static (Vector3d Center, double Radius) SceneBounds(IEnumerable<Node> roots)
        {
            bool any = false;
            Vector3d min = Vector3d.Zero, max = Vector3d.Zero;
            foreach (var node in roots.SelectMany(n => n.Enumerate()))
            {
                if (node.Tag is not SceneItem item || item is OpenglCamera || item is NorraNia.Splines.ControlPoint) continue;
                foreach (var p in Corners(item))
                {
                    min = any ? Vector3d.ComponentMin(min, p) : p;
                    max = any ? Vector3d.ComponentMax(max, p) : p;
                    any = true;
                }
            }

            if (!any) return (Vector3d.Zero, SceneUnits.ToUnits(1));
            return ((min + max) / 2, Math.Max((max - min).Length / 2, SceneUnits.ToUnits(0.1)));
        }

        private static IEnumerable<Vector3d> Corners(SceneItem item)
        {
            Matrix4d world = item.Transform.WorldModelMatrix;
            if (item is SceneSplineItem { Spline: { } spline } && spline.SplinePointsList.Count > 0)
                return spline.WorldPoints().Select(p => Vector3d.TransformPosition(p, world));
            if (item.BoundingBox is not { } box) return new[] { item.Transform.WorldPosition };
            return Enumerable.Range(0, 8).Select(i => Vector3d.TransformPosition(new Vector3d(
                (i & 1) == 0 ? box.Vec0.X : box.Vec1.X,
                (i & 2) == 0 ? box.Vec0.Y : box.Vec1.Y,
                (i & 4) == 0 ? box.Vec0.Z : box.Vec1.Z), world));
        }

        /// <summary>
        /// Puts the camera on the preset's side of the sphere, far enough for it to fill the view:
        /// persp, top, bottom, front (from -Y), back, left (from -X), right, fit (keep the direction).
        /// False for an unknown preset.
        /// </summary>
        public static bool Apply(PerspectiveOpenglCamera camera, string preset, Vector3d center, double radius)
        {
            Vector3d from;
            Vector3d up = Vector3d.UnitZ;
            switch (preset)
            {
                case "persp": from = new Vector3d(-1, -1.5, 1); break;
                case "top": from = Vector3d.UnitZ; up = Vector3d.UnitY; break;
                case "bottom": from = -Vector3d.UnitZ; up = Vector3d.UnitY; break;
                case "front": from = -Vector3d.UnitY; break;
                case "back": from = Vector3d.UnitY; break;
                case "left": from = -Vector3d.UnitX; break;
                case "right": from = Vector3d.UnitX; break;
                case "fit":
                    from = -camera.Forward;
                    up = camera.Up;
                    break;
                default:
                    return false;
            }

            double fov = camera.FovY > 0.01 ? camera.FovY : MathHelper.DegreesToRadians(40);
            double distance = radius / Math.Sin(fov / 2) * 1.1;
            camera.TargetControlPoint.Transform.WorldPosition = center;
            camera.Transform.WorldPosition = center + from.Normalized() * distance;
            camera.Up = up;
            return true;
        }
    }
}
