using System;
using System.Collections.Generic;
using System.Linq;
using NorraNia.UniverseLight.Patch;
using NorraNia.Enums;
using NorraNia.Patch;
using NorraNia.UniverseLight.Spline;
using OpenTK.Mathematics;
using TorveRia.Common;
using TorveRia.Common.Interfaces;

namespace NorraNia.Services.WebSceneView
{
    /// <summary>
    /// Lays patch elements of the 2D mapping into the 3D scene on a plane: the mapping canvas is
    /// stretched (or, with KeepAspect, scaled evenly) onto a width × height rectangle centred on the
    /// origin, mapping Y (downwards) becoming the plane's upward axis.
    /// </summary>
    public class PatchToSceneConverter
    {
        public TransferPlane Plane { get; set; } = TransferPlane.XY;

        public bool KeepAspect { get; set; } = true;

        /// <summary>The span of the whole patch on the mapping field (cells); at least 1 × 1.</summary>
        public Vector2d GetSceneSize(IPatchManager patch)
        {
            Vector2d min = default, max = default;
            Rectangle(patch.TreeViewManager.Root.Nodes, ref min, ref max);
            return new Vector2d(Math.Max(1, max.X - min.X), Math.Max(1, max.Y - min.Y));
        }

        /// <summary>The mapping extent of the patch elements held by the nodes (min stays 0,0 for none).</summary>
        public void Rectangle(IEnumerable<Node> nodes, ref Vector2d min, ref Vector2d max)
        {
            bool any = false;
            foreach (var node in nodes.ToList())
            {
                if (node.Tag is not BasePatchElement element) continue;
                element.GetWorldBoundsXY(out double x0, out double y0, out double x1, out double y1);
                if (!any)
                {
                    min = new Vector2d(x0, y0);
                    max = new Vector2d(x1, y1);
                    any = true;
                    continue;
                }

                min = new Vector2d(Math.Min(min.X, x0), Math.Min(min.Y, y0));
                max = new Vector2d(Math.Max(max.X, x1), Math.Max(max.Y, y1));
            }
        }

        /// <summary>One scene object per fixture or spline (other elements are skipped), linked to it.</summary>
        public List<SceneItem> Convert(List<Node> nodes, double width, double height, Vector2d canvasMin, Vector2d canvasMax)
        {
            double spanX = Math.Max(1e-9, canvasMax.X - canvasMin.X);
            double spanY = Math.Max(1e-9, canvasMax.Y - canvasMin.Y);
            double sx = width / spanX, sy = height / spanY;
            if (KeepAspect) sx = sy = Math.Min(sx, sy);
            var center = new Vector2d((canvasMin.X + canvasMax.X) / 2, (canvasMin.Y + canvasMax.Y) / 2);

            Vector3d ToScene(Vector3d p) => OnPlane((p.X - center.X) * sx, (center.Y - p.Y) * sy);

            var created = new List<SceneItem>();
            foreach (var node in nodes)
            {
                switch (node.Tag)
                {
                    case FixturePatchSpline spline:
                        Vector3d[] points = spline.Spline.WorldPoints().Select(ToScene).ToArray();
                        if (points.Length == 0) continue;
                        var item = new SceneSplineItem
                        {
                            Header = spline.Header,
                            PatchPointObject = spline,
                            Spline = new NorraNia.Splines.Spline(points.Select(p => p - points[0])) { Reverse = spline.Spline.Reverse }
                        };
                        item.Transform.Position = points[0];
                        created.Add(item);
                        break;
                    case FixturePatch fixture:
                        var light = new SceneFixtureLight { Header = fixture.Header, FixturePatch = fixture };
                        light.SetBeamSettings(fixture.BeamSettings);
                        light.Transform.Position = ToScene(fixture.Transform.WorldPosition);
                        created.Add(light);
                        break;
                }
            }

            return created;
        }

        private Vector3d OnPlane(double a, double b) => Plane switch
        {
            TransferPlane.XZ => new Vector3d(a, 0, b),
            TransferPlane.YZ => new Vector3d(0, a, b),
            _ => new Vector3d(a, b, 0)
        };
    }
}
