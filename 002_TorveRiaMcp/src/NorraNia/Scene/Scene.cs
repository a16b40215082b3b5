/*
 * Keeps a project's 3D scene as a tree of Nodes under TreeViewManager.Root, each Tag being a Group
 * folder or a SceneItem, and writes that tree with the environment settings into a <Scene> element
 * under the document element. Saving replaces any existing <Scene>; loading clears the tree and
 * rebuilds it recursively from <Folder> and <Item> elements. Fixtures and splines refer to patch
 * elements by guid text in the file; on load these go into _pendingLinks and LinkPatch resolves
 * them, straight away when Patch is set or later when the patch is handed in. The Find methods
 * walk the whole tree and match the linked patch element by reference.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Xml;
using NorraNia.UniverseLight.Patch;
using NorraNia.Patch;
using NorraNia.Splines;
using NorraNia.UniverseLight.Spline;
using OpenTK.Mathematics;
using TorveRia.Common;
using TorveRia.Common.Interfaces;
using TorveRia.Common.Utils;
using TorveRiaWPFControls.Commands;

namespace NorraNia
{
    /// <summary>
    /// The 3D scene of a project: a tree of folders and scene objects, the environment settings, and
    /// the links from scene objects to patch elements. Saved into the project file as the element
    /// &lt;Scene&gt; under the document element.
    /// </summary>
    public class Scene : IScene
    {
        /// <summary>
        /// Keys are the loaded SceneItem instances compared by reference, and values are the guid
        /// text from their "Patch" attribute. Resolved entries are removed; unresolved ones stay
        /// until the next load clears them, so a later LinkPatch call can still link them.
        /// </summary>
        private readonly Dictionary<object, string> _pendingLinks = new(ReferenceEqualityComparer.Instance);

        /// <param name="patch">The project's patch; links are resolved against it after a load.</param>
        public Scene(IPatchManager patch = null)
        {
            Patch = patch;
        }

        /// <summary>The patch the scene's fixtures and splines link to (element guids in the file).</summary>
        public IPatchManager Patch { get; set; }

        public TreeViewItemManager TreeViewManager { get; set; } = new TreeViewItemManager();

        public IEnvironmentSettings EnvironmentSettings { get; set; } = new EnvironmentSettings();

        public object LockTreeViewObject { get; set; } = new object();

        /// <summary>The renderer's light mesh; there is no renderer in this build.</summary>
        public ILightMesh AllLightMesh2 => null;

        public IEnumerable<ICamera> DefaultSceneCameraList { get; set; } = Array.Empty<ICamera>();

        /// <summary>Raised after objects were added, removed or relinked.</summary>
        public event EventHandler LightMeshChanged;

        /// <summary>
        /// The top-level list is copied before it is flattened, so the walk does not run over the
        /// live root collection.
        /// </summary>
        private IEnumerable<Node> AllNodes() => TreeViewManager.Root.Nodes.ToList().SelectMany(n => n.Enumerate());

        /// <summary>
        /// Only fixtures and splines have a link; folders, meshes and models give null and so never
        /// match a search below.
        /// </summary>
        private static object LinkOf(INamedObject tag) => tag switch
        {
            SceneFixtureLight light => light.FixturePatch,
            SceneSplineItem spline => spline.PatchPointObject,
            _ => null
        };

        /// <summary>
        /// The null check matters: unlinked nodes have a null link, and ReferenceEquals(null, null)
        /// would otherwise make a null argument match the first unlinked node.
        /// </summary>
        public Node FindByFixture(IBaseFixturePatchElement fix) =>
            AllNodes().FirstOrDefault(n => fix is not null && ReferenceEquals(LinkOf(n.Tag), fix));

        /// <summary>
        /// Returns an empty list for a null argument, for the same reason as FindByFixture.
        /// </summary>
        public IEnumerable<Node> FindSceneItem(IBasePatchElement fixturePatch) =>
            AllNodes().Where(n => fixturePatch is not null && ReferenceEquals(LinkOf(n.Tag), fixturePatch)).ToList();

        /// <summary>
        /// Take stops the lazy tree walk once maxResults matches are found.
        /// </summary>
        public IReadOnlyList<Node> FindSceneItems(ISet<IBasePatchElement> patchElements, int maxResults = int.MaxValue) =>
            AllNodes().Where(n => LinkOf(n.Tag) is IBasePatchElement e && patchElements.Contains(e)).Take(maxResults).ToList();

        /// <summary>
        /// Always adds at the top level of the tree.
        /// </summary>
        public Node Add(Node node)
        {
            TreeViewManager.Root.Nodes.Add(node);
            return node;
        }

        public void Remove(Node node) => node?.Remove();

        public void UpdateMoveLightRotation()
        {
        }

        public void Resize(Size size)
        {
        }

        public void UpdateAddressAndFixtureText()
        {
        }

        public IDisposable SuspendUpdateAddressAndFixtureText() => new Suspension();

        private sealed class Suspension : IDisposable
        {
            public void Dispose()
            {
            }
        }

        /// <summary>
        /// Raises LightMeshChanged and does nothing else.
        /// </summary>
        public void UpdateLightMesh() => LightMeshChanged?.Invoke(this, EventArgs.Empty);

        public void Dispose()
        {
            TreeViewManager.Dispose();
            EnvironmentSettings.Dispose();
        }

        // ------------------------------------------------------------------ save

        public void SaveToXml(XmlDocument document, SaveOptions options)
        {
            // Uses the existing document element, or creates a <Project> root when the document is
            // empty.
            var root = document.DocumentElement ?? (XmlElement)document.AppendChild(document.CreateElement("Project"));
            // Removes the previous <Scene> so that saving twice into the same document does not
            // leave two.
            if (root.SelectSingleNode("Scene") is XmlNode old) root.RemoveChild(old);

            var scene = document.CreateElement("Scene");
            // Must run before any node is saved: the collector step below takes scene.LastChild to
            // be the environment element, which only holds while nothing else has been appended.
            EnvironmentSettings.SaveToXml(document, scene);
            // A collect writes the background image and the model files as its collector returns them.
            var collector = options?.Collector;
            // When collecting, the stored background path is replaced with the one the collector
            // returns.
            if (collector is not null && scene.LastChild is XmlElement environment)
                environment.SetAttribute(nameof(IEnvironmentSettings.BackgroundTexturePath),
                    collector.CollectFile(environment.GetAttribute(nameof(IEnvironmentSettings.BackgroundTexturePath))));
            foreach (var node in TreeViewManager.Root.Nodes.ToList()) SaveNode(document, scene, node, collector);
            root.AppendChild(scene);
        }

        private static void SaveNode(XmlDocument document, XmlNode parent, Node node, ProjectCollector collector)
        {
            // Any tag that is not a Group is written as "Item"; unsupported tags are dropped again
            // in the switch below.
            var e = document.CreateElement(node.Tag is Group ? "Folder" : "Item");
            switch (node.Tag)
            {
                case Group g:
                    e.SetAttribute("Id", g.Id.ToString());
                    e.SetAttribute("Header", g.Header);
                    if (g.Color is not null) e.SetAttribute("Color", g.Color);
                    e.SetAttribute("Visible", Bool(g.Visible));
                    e.SetAttribute("Locked", Bool(g.Locked));
                    break;
                // Control points, OpenGL cameras and any tag that is neither a Group nor a
                // SceneItem are skipped together with all their children, because the method
                // returns before the recursion.
                case SceneItem item when node.Tag is not ControlPoint and not Camera.OpenglCamera:
                    SaveItem(e, item, collector);
                    break;
                default:
                    return;
            }

            // Children are written inside this element before it is attached, so the file nests
            // exactly as the tree does.
            foreach (var child in node.Nodes.ToList()) SaveNode(document, e, child, collector);
            parent.AppendChild(e);
        }

        private static void SaveItem(XmlElement e, SceneItem item, ProjectCollector collector)
        {
            // Kind chooses the class LoadItem constructs; the first matching pattern wins, so
            // custom splines are written as custom_spline, and anything unlisted loads back as a
            // mesh.
            e.SetAttribute("Kind", item switch
            {
                SceneFixtureLight => "fixture",
                SceneSplineCustom => "custom_spline",
                SceneSplineItem => "spline",
                SceneImportedModel => "model",
                _ => "mesh"
            });
            e.SetAttribute("Type", item.SceneObjectType.ToString());
            e.SetAttribute("Id", item.Id.ToString());
            e.SetAttribute("Header", item.Header);
            e.SetAttribute("Visible", Bool(item.Visible));
            e.SetAttribute("Locked", Bool(item.Locked));
            e.SetAttribute("Position", Vec(item.Transform.Position));
            e.SetAttribute("Rotation", Vec(item.Transform.Rotation));
            e.SetAttribute("Scale", Vec(item.Transform.Scale));
            // Two corners joined by ";", e.g. "0,0,0;1,2,3"; LoadItem accepts the box only with
            // exactly two vectors.
            if (item.BoundingBox is { } box) e.SetAttribute("Box", Vec(box.Vec0) + ";" + Vec(box.Vec1));

            switch (item)
            {
                case SceneFixtureLight light:
                    if (light.FixturePatch is not null) e.SetAttribute("Patch", light.FixturePatch.ElementGuid.ToString());
                    break;
                case SceneSplineItem spline:
                    if (spline.PatchPointObject is not null) e.SetAttribute("Patch", spline.PatchPointObject.ElementGuid.ToString());
                    if (spline.Spline is not null)
                        e.SetAttribute("Points", string.Join(";", spline.Spline.SplinePointsList.Select(p => Vec(p.Transform.Position))));
                    if (spline is SceneSplineCustom { PreferredPixelCount: { } pixels })
                        e.SetAttribute("Pixels", pixels.ToString(CultureInfo.InvariantCulture));
                    break;
                case SceneImportedModel model:
                    var file = model.FilePath ?? string.Empty;
                    // When collecting, the path the collector returns is stored instead of the
                    // model's own path.
                    e.SetAttribute("File", collector?.CollectFile(file) ?? file);
                    e.SetAttribute("Normals", model.NormalsMode.ToString());
                    e.SetAttribute("SmoothAngle", model.SmoothAngle.ToString(CultureInfo.InvariantCulture));
                    break;
                case SceneMeshItem mesh:
                    if (mesh.Text is not null) e.SetAttribute("Text", mesh.Text);
                    if (mesh.Lines.Count > 0) e.SetAttribute("Lines", string.Join(";", mesh.Lines.Select(Vec)));
                    break;
            }
        }

        // ------------------------------------------------------------------ load

        public void LoadFromXml(XmlDocument document) => LoadFromXml(document, null);

        /// <summary>
        /// The tree and pending links are cleared before &lt;Scene&gt; is looked up, so a document
        /// without one leaves an empty scene while the environment settings stay as they were.
        /// </summary>
        public void LoadFromXml(XmlDocument document, ILoadProgressReporter reporter)
        {
            TreeViewManager.Clear();
            _pendingLinks.Clear();
            var scene = document.DocumentElement?.SelectSingleNode("Scene");
            if (scene is null) return;

            EnvironmentSettings.LoadFromXml(document, scene);
            // The <Environment> child is also visited here; LoadNode returns null for it, as for
            // any element that is not Folder or Item, so it is skipped.
            foreach (var child in scene.ChildNodes.OfType<XmlElement>())
                if (LoadNode(child) is { } node) TreeViewManager.Root.Nodes.Add(node);

            // Without a patch, links stay pending until LinkPatch is called.
            if (Patch is not null) LinkPatch(Patch);
        }

        /// <summary>
        /// Returns null for unknown element names, and their whole subtree is dropped.
        /// </summary>
        private Node LoadNode(XmlElement e)
        {
            INamedObject tag;
            if (e.Name == "Folder")
            {
                // Color is taken only when present, so a missing attribute means no colour, as on
                // save. A missing Visible counts as visible and a missing Locked as unlocked.
                tag = new Group(e.GetAttribute("Header"), e.HasAttribute("Color") ? e.GetAttribute("Color") : null)
                {
                    Id = Guid.TryParse(e.GetAttribute("Id"), out var id) ? id : Guid.NewGuid(),
                    Visible = e.GetAttribute("Visible") != "0",
                    Locked = e.GetAttribute("Locked") == "1"
                };
            }
            else if (e.Name == "Item")
            {
                tag = LoadItem(e);
            }
            else
            {
                return null;
            }

            var node = new Node { Tag = tag };
            foreach (var child in e.ChildNodes.OfType<XmlElement>())
                if (LoadNode(child) is { } c) node.Nodes.Add(c);
            return node;
        }

        private SceneItem LoadItem(XmlElement e)
        {
            // A missing or unknown Type falls back to Box.
            var type = Enum.TryParse<SceneObjectType>(e.GetAttribute("Type"), out var t) ? t : SceneObjectType.Box;
            SceneItem item;
            switch (e.GetAttribute("Kind"))
            {
                case "fixture":
                    item = new SceneFixtureLight();
                    break;
                case "spline":
                case "custom_spline":
                    // A missing or non-integer Pixels attribute leaves PreferredPixelCount null.
                    var spline = e.GetAttribute("Kind") == "spline" ? new SceneSplineItem(type)
                        : new SceneSplineCustom { PreferredPixelCount = int.TryParse(e.GetAttribute("Pixels"), out var px) ? px : null };
                    if (e.HasAttribute("Points"))
                        spline.Spline = new NorraNia.Splines.Spline(Vecs(e.GetAttribute("Points")));
                    item = spline;
                    break;
                case "model":
                    var model = new SceneImportedModel { FilePath = e.GetAttribute("File") };
                    if (Enum.TryParse<ImportedModelNormalsMode>(e.GetAttribute("Normals"), out var normals)) model.NormalsMode = normals;
                    if (double.TryParse(e.GetAttribute("SmoothAngle"), NumberStyles.Float, CultureInfo.InvariantCulture, out var angle)) model.SmoothAngle = angle;
                    item = model;
                    break;
                // Covers "mesh" and any other or missing Kind.
                default:
                    var mesh = new SceneMeshItem(type) { Text = e.HasAttribute("Text") ? e.GetAttribute("Text") : null };
                    if (e.HasAttribute("Lines")) mesh.Lines.AddRange(Vecs(e.GetAttribute("Lines")));
                    item = mesh;
                    break;
            }

            // A missing or invalid Id gets a new guid on every load.
            item.Id = Guid.TryParse(e.GetAttribute("Id"), out var id) ? id : Guid.NewGuid();
            item.Header = e.GetAttribute("Header");
            item.Visible = e.GetAttribute("Visible") != "0";
            item.Locked = e.GetAttribute("Locked") == "1";
            // A missing Position or Rotation gives an empty list, and FirstOrDefault then yields
            // the zero vector.
            item.Transform.Position = Vecs(e.GetAttribute("Position")).FirstOrDefault();
            item.Transform.Rotation = Vecs(e.GetAttribute("Rotation")).FirstOrDefault();
            // Scale is set only when present, so the item's own default stays otherwise; an
            // attribute holding no valid three-part vector makes First throw.
            if (e.HasAttribute("Scale")) item.Transform.Scale = Vecs(e.GetAttribute("Scale")).First();
            if (e.HasAttribute("Box") && Vecs(e.GetAttribute("Box")) is { Count: 2 } box) item.BoundingBox = new BoundingBox(box[0], box[1]);
            // The link is resolved later by LinkPatch, once the patch is known.
            if (e.HasAttribute("Patch")) _pendingLinks[item] = e.GetAttribute("Patch");
            return item;
        }

        /// <summary>
        /// Links the loaded fixtures and splines to the patch elements named in the file. The program
        /// calls it after the patch is loaded when the scene was made without one.
        /// </summary>
        public void LinkPatch(IPatchManager patch)
        {
            // Builds a map from guid text to patch element over the whole patch tree, adding the
            // fixtures held by patch splines too; TryAdd lets an element already found in the tree
            // keep its entry.
            Patch = patch;
            var elements = new Dictionary<string, BaseFixturePatchElement>();
            foreach (var node in patch.TreeViewManager.Root.Nodes.ToList().SelectMany(n => n.Enumerate()))
            {
                if (node.Tag is not BaseFixturePatchElement element) continue;
                elements[element.ElementGuid.ToString()] = element;
                if (element is FixturePatchSpline s)
                    foreach (var f in s.FixturePatches) elements.TryAdd(f.ElementGuid.ToString(), f);
            }

            // The pending links are copied first because entries are removed inside the loop.
            foreach (var (item, guid) in _pendingLinks.ToList())
            {
                if (!elements.TryGetValue(guid, out var element)) continue;
                // Only a fixture to FixturePatch or a spline to FixturePatchSpline pair is linked;
                // a guid that is found but belongs to the other kind is still removed from the
                // pending links, unlinked.
                if (item is SceneFixtureLight light && element is FixturePatch fixture) light.FixturePatch = fixture;
                else if (item is SceneSplineItem spline && element is FixturePatchSpline ps) spline.PatchPointObject = ps;
                _pendingLinks.Remove(item);
            }
        }

        // ------------------------------------------------------------------ text

        private static string Bool(bool value) => value ? "1" : "0";

        /// <summary>
        /// Invariant culture keeps "." as the decimal mark, so the "," between X, Y and Z never
        /// clashes with it, e.g. "1.5,0,-2".
        /// </summary>
        private static string Vec(Vector3d v) => string.Create(CultureInfo.InvariantCulture, $"{v.X},{v.Y},{v.Z}");

        /// <summary>
        /// Splits on ";" without empty parts, then on ","; parts that do not hold exactly three
        /// numbers are dropped, e.g. "1,2,3;;4,5" gives only (1, 2, 3), while text that is not a
        /// number throws.
        /// </summary>
        private static List<Vector3d> Vecs(string text) => text.Split(';', StringSplitOptions.RemoveEmptyEntries)
            .Select(p => p.Split(',').Select(x => double.Parse(x, CultureInfo.InvariantCulture)).ToArray())
            .Where(a => a.Length == 3).Select(a => new Vector3d(a[0], a[1], a[2])).ToList();
    }
}
