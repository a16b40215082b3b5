using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using NorraNia.UniverseLight.Patch;
using NorraNia.Fixtures;
using NorraNia.Patch;
using NorraNia.UniverseLight.Spline;
using OpenTK.Mathematics;
using TorveRiaWPFControls.ControlsOpengl.Tools;

namespace NorraNia.Services.WebSceneView
{
    /// <summary>
    /// Makes patch elements for scene fixtures and splines: fixtures seen from above (1 mapping cell = 10
    /// scene units, scene +Y up the field, the scene origin at the field centre), splines as columns; or
    /// all of them through a camera's view-projection onto the field.
    /// </summary>
    public class SceneToPatchConverter
    {
        public const double UnitsPerCell = 10;

        public int PixelsPerSpline { get; set; } = 100;

        /// <summary>The library fixture of single fixtures; the 'Add fixture' choice by default.</summary>
        public Fixture PointFixture { get; set; } = AddFixtureChoice.CurrentFixture(false);

        /// <summary>The library fixture of each spline; the 'Add spline' choice by default.</summary>
        public Func<SceneSplineItem, Fixture> SplineFixture { get; set; } = _ => AddFixtureChoice.CurrentFixture(true);

        /// <summary>The mapping field's size in cells (the centre of the top view); the engine's grid by default.</summary>
        public Vector2d FieldSize { get; set; } = LSEngine.Instance?.Grid?.Size ?? new Vector2d(1000, 1000);

        /// <summary>A spline with at least two points of its own (a cloner copy has none).</summary>
        public static bool IsTransferable(SceneSplineItem spline) => spline?.Spline?.SplinePointsList.Count >= 2;

        public List<BaseFixturePatchElement> Convert(List<SceneFixtureLight> fixtures) =>
            fixtures.Select(f => (BaseFixturePatchElement)MakeFixture(f, TopView(f.Transform.WorldPosition))).ToList();

        /// <summary>
        /// Without a camera every spline becomes a vertical column, one cell apart, its points at their
        /// distance along the spline, scaled so that the longest spline fills the field height.
        /// </summary>
        public List<BaseFixturePatchElement> Convert(List<SceneSplineItem> splines)
        {
            var lengths = splines.Select(s => Along(WorldPoints(s).ToArray())).ToList();
            double longest = lengths.Count == 0 ? 0 : lengths.Max(l => l[^1]);
            double scale = longest > 0 ? (FieldSize.Y - 1) / longest : 1;
            return splines.Select((s, i) => (BaseFixturePatchElement)MakeSpline(s,
                lengths[i].Select(d => new Vector3d(i, d * scale, 0)).ToArray())).ToList();
        }

        /// <summary>The distance along the polyline at each of its points.</summary>
        private static double[] Along(Vector3d[] points)
        {
            var result = new double[Math.Max(1, points.Length)];
            for (int k = 1; k < points.Length; k++) result[k] = result[k - 1] + (points[k] - points[k - 1]).Length;
            return result;
        }

        /// <summary>Through the camera: the viewport is laid over the field. A point behind the camera gets NaN.</summary>
        public (List<BaseFixturePatchElement> Splines, List<BaseFixturePatchElement> Fixtures) ConvertSceneObjects(
            List<SceneSplineItem> splines, List<SceneFixtureLight> fixtures, Matrix4d viewProjection, Size viewport)
        {
            double scale = Math.Min(FieldSize.X / viewport.Width, FieldSize.Y / viewport.Height);

            Vector3d Project(Vector3d world)
            {
                Vector4d clip = Vector4d.TransformRow(new Vector4d(world.X, world.Y, world.Z, 1), viewProjection);
                if (!(clip.W > 0)) return new Vector3d(double.NaN);
                double x = (clip.X / clip.W + 1) / 2 * viewport.Width;
                double y = (1 - clip.Y / clip.W) / 2 * viewport.Height;
                return new Vector3d(x * scale, y * scale, 0);
            }

            var s = splines.Select(sp => (BaseFixturePatchElement)MakeSpline(sp, WorldPoints(sp).Select(Project).ToArray())).ToList();
            var f = fixtures.Select(fx => (BaseFixturePatchElement)MakeFixture(fx, Project(fx.Transform.WorldPosition))).ToList();
            return (s, f);
        }

        private Vector3d TopView(Vector3d world) =>
            new Vector3d(FieldSize.X / 2 + world.X / UnitsPerCell, FieldSize.Y / 2 - world.Y / UnitsPerCell, 0);

        private static IEnumerable<Vector3d> WorldPoints(SceneSplineItem spline)
        {
            Matrix4d world = spline.Transform.WorldModelMatrix;
            return spline.Spline.WorldPoints().Select(p => Vector3d.TransformPosition(p, world));
        }

        private FixturePatch MakeFixture(SceneFixtureLight light, Vector3d position)
        {
            var patch = new FixturePatch { Header = light.Header };
            var fixture = light.Fixture ?? PointFixture;
            if (fixture is not null) patch.SetFixture(fixture);
            if (light.BeamSettings is not null) patch.BeamSettings = light.BeamSettings;
            patch.Transform.Position = position;
            return patch;
        }

        private FixturePatchSpline MakeSpline(SceneSplineItem spline, Vector3d[] points)
        {
            int pixels = spline is SceneSplineCustom { PreferredPixelCount: > 0 } custom ? custom.PreferredPixelCount.Value : PixelsPerSpline;
            var patch = new FixturePatchSpline(points, createFixtures: false, numFixtures: pixels) { Header = spline.Header };
            patch.Spline.Reverse = spline.Spline.Reverse;
            if (SplineFixture(spline) is { } fixture) patch.SetFixture(fixture);
            patch.InitializeFixtures();
            return patch;
        }
    }
}
