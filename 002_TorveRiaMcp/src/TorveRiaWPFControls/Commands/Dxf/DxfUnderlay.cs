/*
 * Reads an ASCII DXF drawing and flattens its block inserts into entities in drawing coordinates.
 * It then turns the chosen layers into locked scene objects under one new folder, added as a
 * single undoable command. ImportAsync parses the file on the thread pool and filters by layer.
 * Build converts points through meters per unit and flattens them onto Z = 0, moving the drawing
 * to the origin when it lies far away. A static flag lets only one import run at a time.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using NorraNia;
using OpenTK.Mathematics;
using Prism.Events;
using Prism.Ioc;
using TorveRia.Common;
using TorveRia.Common.Interfaces;
using TorveRia.Common.Roles;

namespace TorveRiaWPFControls.Commands
{
    /// <summary>A drawing read for the 3D underlay: its entities with the blocks' inserts expanded.</summary>
    public sealed class DxfUnderlayDrawing
    {
        /// <summary>
        /// Inserts nested deeper than this are dropped, which also ends the recursion of a block
        /// that inserts itself.
        /// </summary>
        private const int MaxInsertDepth = 8;

        public DxfUnderlayDrawing(DxfDocument document)
        {
            Document = document;
            // Each top-level entity starts with the identity transform, its own layer as the
            // fallback layer, and depth 0.
            foreach (var e in document.Entities) Expand(e, Matrix4d.Identity, e.Layer, 0);
        }

        public DxfDocument Document { get; }

        /// <summary>Every drawable entity in drawing coordinates (inserts resolved).</summary>
        public List<DxfEntity> Entities { get; } = new();

        public List<DxfLayerSummary> CountLayers() => DxfLayerSummary.Count(Document, Entities, expandBlocks: true);

        private void Expand(DxfEntity e, Matrix4d m, string layer, int depth)
        {
            if (e.Type != "INSERT")
            {
                // Entities on layer "0" take the fallback layer passed down from the enclosing
                // insert. The radius is multiplied by the length of the matrix's first row, the X
                // scale factor, so a non-uniform insert scale still yields one radius.
                var copy = new DxfEntity
                {
                    Type = e.Type, Layer = e.Layer == "0" ? layer : e.Layer, Closed = e.Closed, Radius = e.Radius * Scale(m),
                    StartAngle = e.StartAngle, EndAngle = e.EndAngle, Text = e.Text, Rotation = e.Rotation
                };
                // Every point is mapped through the accumulated matrix into drawing coordinates.
                copy.Points.AddRange(e.Points.Select(p => Vector3d.TransformPosition(p, m)));
                Entities.Add(copy);
                return;
            }

            // An insert naming no block, or a block absent from the table, is skipped without a
            // report.
            if (depth >= MaxInsertDepth || !Document.Blocks.TryGetValue(e.Block ?? "", out var block)) return;
            // OpenTK multiplies row vectors left to right: a child point is shifted so the block
            // base is the origin, scaled, rotated about Z, moved to the insert point, then taken
            // through the parent's matrix. Example: base (1,0,0), scale 2, rotation 90°, insert at
            // (10,0,0): (2,0,0) → (1,0,0) → (2,0,0) → (0,2,0) → (10,2,0).
            var insert = Matrix4d.CreateTranslation(-block.Base)
                         * Matrix4d.CreateScale(e.Scale.X, e.Scale.Y, e.Scale.Z)
                         * Matrix4d.CreateRotationZ(MathHelper.DegreesToRadians(e.Rotation))
                         * Matrix4d.CreateTranslation(e.Points[0]) * m;
            // Children get this insert's layer as their fallback for layer "0".
            foreach (var child in block.Entities) Expand(child, insert, e.Layer, depth + 1);
        }

        private static double Scale(Matrix4d m) => new Vector3d(m.Row0.X, m.Row0.Y, m.Row0.Z).Length;
    }

    public static class DxfUnderlayReader
    {
        /// <summary>The drawing, or null when the file is a binary DXF.</summary>
        public static DxfUnderlayDrawing TryParse(string file) =>
            DxfDocument.IsBinary(file) ? null : new DxfUnderlayDrawing(DxfDocument.Read(file));
    }

    /// <summary>
    /// Puts a drawing into the 3D scene as an underlay: a locked line object per layer on the floor
    /// in the folder 'DXF — name', texts as scene texts, units from $INSUNITS, a drawing far from the
    /// origin moved to it. One undo step. Reports through the callback (message, failed); does not call
    /// back when the project role may not edit the scene.
    /// </summary>
    public static class DxfUnderlayImporter
    {
        /// <summary>A drawing farther than this (meters) from the origin is moved to it.</summary>
        public const double FarFromOriginM = 1000;

        /// <summary>
        /// 0 while idle, 1 while an import runs; it is only changed through Interlocked.
        /// </summary>
        private static int _busy;

        public static bool IsBusy => _busy != 0;

        public static async Task ImportAsync(string file, Action<string, bool> done, string[] layers)
        {
            if (!ProjectRoles.Has(ProjectCapability.EditScene)) return;
            // Claims the flag atomically. A second call while one runs reports an error and leaves
            // the flag alone, so the running import's finally still frees it.
            if (System.Threading.Interlocked.CompareExchange(ref _busy, 1, 0) != 0)
            {
                done?.Invoke("Another DXF underlay import is running.", true);
                return;
            }

            try
            {
                // Parsing runs on the thread pool; the remaining steps continue after the await.
                var drawing = await Task.Run(() => DxfUnderlayReader.TryParse(file));
                if (drawing is null)
                {
                    done?.Invoke("A binary DXF cannot be read as an underlay. Save the drawing as ASCII DXF.", true);
                    return;
                }

                // A null or empty layer list means every layer; names match case-insensitively,
                // like the grouping in Build.
                var wanted = new HashSet<string>(layers ?? Array.Empty<string>(), StringComparer.OrdinalIgnoreCase);
                var entities = drawing.Entities.Where(e => wanted.Count == 0 || wanted.Contains(e.Layer)).ToList();
                // Build needs at least one entity to compute the drawing's bounds.
                if (entities.Count == 0)
                {
                    done?.Invoke("Nothing to draw: the chosen layers hold no lines or texts.", true);
                    return;
                }

                var container = ContainerLocator.Container;
                var scene = container.Resolve<ICurrentLsProjectService>().CurrentProject.Scene;
                var root = Build(scene, Path.GetFileNameWithoutExtension(file), entities, drawing.Document.MetersPerUnit);
                GlobalCommands.CommandsManager.Execute(new ImportSceneObjectsCommand(scene, root, container.Resolve<IEventAggregator>())
                {
                    CommandName = "Import DXF underlay"
                });
                // Counts the folder's direct children: one per layer that produced lines, plus one
                // per text.
                int objects = root.Nodes.Count;
                done?.Invoke($"DXF underlay imported: {objects} object(s) in '{root.Header}'.", false);
            }
            catch (Exception e)
            {
                // Any exception, including one from parsing, becomes a failed report; the finally
                // still releases the flag.
                done?.Invoke(e.Message, true);
            }
            finally
            {
                System.Threading.Interlocked.Exchange(ref _busy, 0);
            }
        }

        private static Node Build(IScene scene, string name, List<DxfEntity> entities, double metersPerUnit)
        {
            // Bounds in drawing units over every point of the chosen entities.
            var all = entities.SelectMany(e => e.Points).ToList();
            var min = all.Aggregate(Vector3d.ComponentMin);
            var max = all.Aggregate(Vector3d.ComponentMax);
            // The distance test uses the full 3D centre, but only X and Y are shifted. Example:
            // millimetre units (0.001) with the centre at (2 000 000, 0) give 2000 m > 1000, so
            // every point moves by (−2 000 000, 0).
            var shift = ((min + max) / 2).Length * metersPerUnit > FarFromOriginM ? -new Vector3d((min.X + max.X) / 2, (min.Y + max.Y) / 2, 0) : Vector3d.Zero;
            // Every point lands on the floor (Z = 0) in meters, then in scene units.
            Vector3d ToScene(Vector3d p) => SceneUnits.ToUnits(new Vector3d(p.X + shift.X, p.Y + shift.Y, 0) * metersPerUnit);

            // The folder name is made unique within the scene tree.
            var root = new Node { Tag = new Group(SceneNodeNaming.UniqueInTree(scene.TreeViewManager.Root, "DXF — " + name)) };
            // Grouping ignores case, so "Walls" and "WALLS" share one object headed by the first
            // key met.
            foreach (var layer in entities.GroupBy(e => e.Layer, StringComparer.OrdinalIgnoreCase))
            {
                var lines = new SceneMeshItem(SceneObjectType.Screen) { Header = layer.Key, Locked = true };
                foreach (var e in layer)
                {
                    // Circles and arcs are replaced by the point list from DxfDocument.Arc; other
                    // types keep their own points.
                    List<Vector3d> pts = e.Type is "CIRCLE" or "ARC" ? DxfDocument.Arc(e) : e.Points;
                    if (e.Type is "TEXT" or "MTEXT")
                    {
                        // Texts become separate nodes directly under the folder, not under the
                        // layer's line object.
                        var text = new SceneMeshItem(SceneObjectType.MSDFText) { Header = e.Text ?? "", Text = e.Text, Locked = true };
                        text.Transform.Position = ToScene(e.Points[0]);
                        text.Transform.Rotation = new Vector3d(0, 0, e.Rotation);
                        root.Nodes.Add(new Node { Tag = text });
                        continue;
                    }

                    if (e.Type == "POINT" || pts.Count < 2) continue;
                    // Lines holds pairs of segment endpoints, so a polyline of n points adds
                    // 2(n−1) entries.
                    for (int k = 1; k < pts.Count; k++) { lines.Lines.Add(ToScene(pts[k - 1])); lines.Lines.Add(ToScene(pts[k])); }
                    // A closed entity adds one more segment from its last point back to its first.
                    if (e.Closed) { lines.Lines.Add(ToScene(pts[^1])); lines.Lines.Add(ToScene(pts[0])); }
                }

                // A layer holding only texts or points gets no line object.
                if (lines.Lines.Count == 0) continue;
                lines.BoundingBox = new BoundingBox(lines.Lines.Aggregate(Vector3d.ComponentMin), lines.Lines.Aggregate(Vector3d.ComponentMax));
                root.Nodes.Add(new Node { Tag = lines });
            }

            return root;
        }
    }
}
