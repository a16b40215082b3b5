using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using NorraNia.Fixtures;
using NorraNia.Patch;
using OpenTK.Mathematics;

namespace TorveRiaWPFControls.Commands
{
    /// <summary>What a layer of a drawing holds, as the import dialog lists it.</summary>
    public sealed class DxfLayerSummary
    {
        public string Name { get; init; }
        public int Lines { get; set; }
        public int Texts { get; set; }
        public int Points { get; set; }
        public bool Hidden { get; init; }
        public Vector3? Color { get; init; }

        /// <summary>The layers of the drawing (table order, then layers only entities name), with their counts.</summary>
        public static List<DxfLayerSummary> Of(DxfDocument raw) => Count(raw, raw.Entities, expandBlocks: false);

        /// <summary>The drawing with only the entities of the layers that pass.</summary>
        public static DxfDocument Filter(DxfDocument raw, Func<string, bool> keep)
        {
            var copy = new DxfDocument { InsUnits = raw.InsUnits };
            foreach (var (name, layer) in raw.Layers) copy.Layers[name] = layer;
            foreach (var (name, block) in raw.Blocks) copy.Blocks[name] = block;
            copy.Entities.AddRange(raw.Entities.Where(e => keep(e.Layer)));
            return copy;
        }

        internal static List<DxfLayerSummary> Count(DxfDocument raw, IEnumerable<DxfEntity> entities, bool expandBlocks)
        {
            var result = new Dictionary<string, DxfLayerSummary>(StringComparer.OrdinalIgnoreCase);
            DxfLayerSummary Layer(string name)
            {
                if (!result.TryGetValue(name, out var s))
                {
                    var known = raw.Layers.TryGetValue(name, out var l);
                    result[name] = s = new DxfLayerSummary
                    {
                        Name = name,
                        Hidden = known && l.Hidden,
                        Color = DxfDocument.AciColor(known ? l.Color : 7)
                    };
                }

                return s;
            }

            foreach (var name in raw.Layers.Keys) Layer(name);
            foreach (var e in entities)
            {
                var s = Layer(e.Layer);
                switch (e.Type)
                {
                    case "LINE" or "LWPOLYLINE" or "POLYLINE":
                        s.Lines++;
                        break;
                    case "ARC" or "3DFACE" when expandBlocks:
                        s.Lines++;
                        break;
                    case "CIRCLE":
                        if (expandBlocks) s.Lines++; else s.Points++;
                        break;
                    case "POINT":
                        s.Points++;
                        break;
                    case "TEXT" or "MTEXT":
                        s.Texts++;
                        break;
                }
            }

            return result.Values.ToList();
        }
    }

    /// <summary>A shape of the drawing on its way to the mapping: a single point or a polyline (a spline).</summary>
    public sealed class DxfShape
    {
        public string Layer { get; init; }
        public List<Vector3d> Points { get; init; } = new();
        public bool IsPoint { get; init; }
        /// <summary>Circles drawn on the curve's points: that many pixels for the spline (0 = one per cell of length).</summary>
        public int Pixels { get; set; }
    }

    /// <summary>
    /// File → Import → Dxf of the mapping: reads the drawing, joins segments meeting end to end into
    /// curves, fits everything into the mapping field with one scale (Y flipped), and builds single
    /// fixtures (points, circles) and fixture splines (curves).
    /// </summary>
    public static class DxfImportManager
    {
        private const double JoinTolerance = 1e-6;

        /// <summary>
        /// Reads the drawing with the streaming reader. This build has no complete ("full") DXF reader,
        /// so <paramref name="usedFull"/> is always false.
        /// </summary>
        public static DxfDocument ReadRaw(string file, Action<double> progress, bool forceFull, out bool usedFull)
        {
            usedFull = false;
            var doc = DxfDocument.Read(file);
            progress?.Invoke(1);
            return doc;
        }

        public static List<DxfShape> Assemble(DxfDocument raw)
        {
            var curves = new List<DxfShape>();
            var points = new List<DxfShape>();
            foreach (var e in raw.Entities)
            {
                switch (e.Type)
                {
                    case "LINE" or "LWPOLYLINE" or "POLYLINE" when e.Points.Count >= 2:
                        var pts = new List<Vector3d>(e.Points);
                        if (e.Closed) pts.Add(pts[0]);
                        curves.Add(new DxfShape { Layer = e.Layer, Points = pts });
                        break;
                    case "POINT" or "CIRCLE":
                        points.Add(new DxfShape { Layer = e.Layer, Points = { e.Points[0] }, IsPoint = true });
                        break;
                }
            }

            var joined = Join(curves);
            // A circle sitting on a point of a curve is a pixel of that curve, not a fixture of its own.
            foreach (var point in points.ToList())
            {
                var owner = joined.FirstOrDefault(c => c.Points.Any(p => Near(p, point.Points[0])));
                if (owner is null) continue;
                owner.Pixels++;
                points.Remove(point);
            }

            return joined.Concat(points).ToList();
        }

        /// <summary>Chains curves whose ends meet (reversing one where needed) into one curve.</summary>
        private static List<DxfShape> Join(List<DxfShape> curves)
        {
            var open = new List<DxfShape>(curves);
            var result = new List<DxfShape>();
            while (open.Count > 0)
            {
                var chain = new List<Vector3d>(open[0].Points);
                var layer = open[0].Layer;
                open.RemoveAt(0);
                bool grown = true;
                while (grown && !Near(chain[0], chain[^1]))
                {
                    grown = false;
                    for (int i = 0; i < open.Count; i++)
                    {
                        var p = open[i].Points;
                        if (Near(chain[^1], p[0])) chain.AddRange(p.Skip(1));
                        else if (Near(chain[^1], p[^1])) chain.AddRange(Enumerable.Reverse(p).Skip(1));
                        else if (Near(chain[0], p[^1])) chain.InsertRange(0, p.Take(p.Count - 1));
                        else if (Near(chain[0], p[0])) chain.InsertRange(0, Enumerable.Reverse(p).Take(p.Count - 1));
                        else continue;
                        open.RemoveAt(i);
                        grown = true;
                        break;
                    }
                }

                result.Add(new DxfShape { Layer = layer, Points = chain });
            }

            return result;
        }

        private static bool Near(Vector3d a, Vector3d b) => (a - b).LengthSquared <= JoinTolerance * JoinTolerance;

        /// <summary>Scales the whole drawing evenly into the field (size in cells), Y pointing down.</summary>
        public static List<DxfShape> FitToGrid(List<DxfShape> shapes, Vector2d size)
        {
            var all = shapes.SelectMany(s => s.Points).ToList();
            if (all.Count == 0) return shapes;
            double minX = all.Min(p => p.X), maxX = all.Max(p => p.X), minY = all.Min(p => p.Y), maxY = all.Max(p => p.Y);
            double spanX = maxX - minX, spanY = maxY - minY;
            double scale = spanX <= 0 && spanY <= 0 ? 1
                : Math.Min(spanX > 0 ? (size.X - 1) / spanX : double.MaxValue, spanY > 0 ? (size.Y - 1) / spanY : double.MaxValue);
            return shapes.Select(s => new DxfShape
            {
                Layer = s.Layer,
                IsPoint = s.IsPoint,
                Pixels = s.Pixels,
                Points = s.Points.Select(p => new Vector3d((p.X - minX) * scale, (maxY - p.Y) * scale, 0)).ToList()
            }).ToList();
        }

        /// <summary>Builds the patch elements; <paramref name="progress"/> is awaited every <paramref name="step"/> elements.</summary>
        public static async Task<List<BaseFixturePatchElement>> BuildAsync(List<DxfShape> shapes, Fixture pointFixture,
            Fixture splineFixture, Func<double, Task> progress, int step)
        {
            var result = new List<BaseFixturePatchElement>(shapes.Count);
            int fixtures = 0, splines = 0;
            for (int i = 0; i < shapes.Count; i++)
            {
                var shape = shapes[i];
                if (shape.IsPoint)
                {
                    var patch = new FixturePatch { Header = $"{shape.Layer} {++fixtures}" };
                    if (pointFixture is not null) patch.SetFixture(pointFixture);
                    patch.Transform.Position = shape.Points[0];
                    result.Add(patch);
                }
                else
                {
                    double length = 0;
                    for (int k = 1; k < shape.Points.Count; k++) length += (shape.Points[k] - shape.Points[k - 1]).Length;
                    int pixels = shape.Pixels > 0 ? shape.Pixels : Math.Clamp((int)Math.Round(length), 2, 4096);
                    var spline = new FixturePatchSpline(shape.Points.ToArray(), createFixtures: false, numFixtures: pixels)
                    {
                        Header = $"{shape.Layer} spline {++splines}"
                    };
                    if (splineFixture is not null) spline.SetFixture(splineFixture);
                    spline.InitializeFixtures();
                    result.Add(spline);
                }

                if (step > 0 && (i + 1) % step == 0 && progress is not null) await progress((double)(i + 1) / shapes.Count);
            }

            return result;
        }
    }
}
