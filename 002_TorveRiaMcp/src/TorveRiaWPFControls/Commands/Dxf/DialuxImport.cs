using System;
using System.Collections.Generic;
using System.Linq;
using NorraNia.UniverseLight.Patch;
using NorraNia;
using NorraNia.Services;
using OpenTK.Mathematics;
using TorveRia.Common;
using TorveRia.Common.Interfaces;

namespace TorveRiaWPFControls.Commands
{
    /// <summary>A luminaire of a DIALux export: its type (block name), place (drawing units) and turn.</summary>
    public sealed record DialuxLighter(string Type, Vector3d Position, double RotationDeg);

    /// <summary>An interior object of a DIALux export: its layer and its edges (pairs of points, drawing units).</summary>
    public sealed record DialuxObject(string Name, List<Vector3d> Edges);

    public sealed class DialuxReadResult
    {
        public List<DialuxLighter> Lighters { get; } = new();
        public List<DialuxObject> Objects { get; } = new();
    }

    /// <summary>
    /// A DIALux evo DXF: luminaires are block inserts, interior objects the faces and lines of the
    /// other layers (one object per layer).
    /// </summary>
    public sealed class DxfDialuxImportManager
    {
        public DialuxReadResult ImportAll(string file)
        {
            var doc = DxfDocument.Read(file);
            var result = new DialuxReadResult();
            foreach (var e in doc.Entities.Where(e => e.Type == "INSERT"))
                result.Lighters.Add(new DialuxLighter(e.Block, e.Points[0], e.Rotation));

            foreach (var layer in doc.Entities.Where(e => e.Type is "3DFACE" or "LINE" or "LWPOLYLINE" or "POLYLINE")
                         .GroupBy(e => e.Layer, StringComparer.OrdinalIgnoreCase))
            {
                var edges = new List<Vector3d>();
                foreach (var e in layer)
                {
                    for (int k = 1; k < e.Points.Count; k++) { edges.Add(e.Points[k - 1]); edges.Add(e.Points[k]); }
                    if (e.Closed && e.Points.Count > 2) { edges.Add(e.Points[^1]); edges.Add(e.Points[0]); }
                }

                if (edges.Count > 0) result.Objects.Add(new DialuxObject(layer.Key, edges));
            }

            return result;
        }
    }

    /// <summary>
    /// Builds the scene folder of a DIALux import: one subfolder per luminaire type holding placeholder
    /// fixtures, and one line object per interior layer.
    /// </summary>
    public static class DialuxSceneBuilder
    {
        public static Node BuildFolder(IScene scene, string name, DialuxReadResult read, double unitsPerMeter, ISceneItemFactory factory)
        {
            Vector3d ToScene(Vector3d p) => SceneUnits.ToUnits(p / unitsPerMeter);

            var root = new Node { Tag = new Group(SceneNodeNaming.UniqueInTree(scene.TreeViewManager.Root, name)) };
            foreach (var type in read.Lighters.GroupBy(l => string.IsNullOrWhiteSpace(l.Type) ? "Luminaire" : l.Type))
            {
                var folder = new Node { Tag = new Group(type.Key) };
                int index = 0;
                foreach (var lighter in type)
                {
                    var light = factory.CreateFixtureLight($"{type.Key} {++index}", null);
                    light.Transform.Position = ToScene(lighter.Position);
                    light.Transform.Rotation = new Vector3d(0, 0, lighter.RotationDeg);
                    folder.Nodes.Add(new Node { Tag = light });
                }

                root.Nodes.Add(folder);
            }

            foreach (var obj in read.Objects)
            {
                var mesh = factory.CreateMesh(SceneObjectType.Box, obj.Name);
                if (mesh is SceneMeshItem lines) lines.Lines.AddRange(obj.Edges.Select(ToScene));
                var pts = obj.Edges.Select(ToScene).ToList();
                mesh.BoundingBox = new BoundingBox(pts.Aggregate(Vector3d.ComponentMin), pts.Aggregate(Vector3d.ComponentMax));
                root.Nodes.Add(new Node { Tag = mesh });
            }

            return root;
        }
    }
}
