/*
 * Keeps the project's patch elements as the root nodes of TreeViewManager, and reads and writes
 * them in a "patch" element under the XML document root. Elements is a snapshot of those nodes'
 * tags, and most queries go through it. Structural edits take LockObject. Loading clears the
 * patch, rebuilds each element with ReadElement and adds them all to the tree. When the current
 * project has ArtNet data, LinkPorts then reattaches ports by converter uid and port index. Each
 * element's fixture definition is stored with it as JSON.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Xml;
using OpenTK.Mathematics;
using TorveRia.Common;
using TorveRia.Common.Interfaces;
using TorveRia.Common.Patch;
using NorraNia.Fixtures;

namespace NorraNia.Patch
{
    /// <summary>
    /// The project's patch: the fixtures and splines of the mapping field as the root nodes of a
    /// tree, and their load and save in the project XML ("patch" node). A fixture's port is stored
    /// as the converter's uid and the port's index, and linked again on load (the devices are read
    /// first; see <see cref="LinkPorts"/>).
    /// </summary>
    public partial class PatchManager : IPatchManager
    {
        public const string NodeName = "patch";

        public TreeViewItemManager TreeViewManager { get; } = new TreeViewItemManager();

        public object LockObject { get; } = new object();

        /// <summary>
        /// ToList makes a copy, so callers can iterate while the tree changes. Nodes whose Tag is
        /// not a fixture element are left out.
        /// </summary>
        public IEnumerable<BaseFixturePatchElement> Elements =>
            TreeViewManager.Root.Nodes.Select(n => n.Tag).OfType<BaseFixturePatchElement>().ToList();

        public void SetNewFixture(IFixture fixture, bool updateBeamSettings)
        {
            // Only concrete Fixture instances are applied; any other IFixture is ignored.
            if (fixture is not Fixture f) return;
            // Elements are matched by guid, so those holding another copy of the same definition
            // receive the new one.
            foreach (BaseFixturePatchElement el in Elements.Where(e => e.Fixture?.guid == f.guid))
            {
                BeamSettings beam = el.BeamSettings;
                el.SetFixture(f, el.PinnedFixture);
                // SetFixture replaces BeamSettings with a clone of the type's settings, so
                // restoring the saved reference keeps the element's own settings; the pin flag is
                // kept as it was.
                if (!updateBeamSettings) el.BeamSettings = beam;
            }
        }

        public void SetNewFixtures(ICollection<IFixture> fixtures, bool updateBeamSettings)
        {
            foreach (IFixture f in fixtures) SetNewFixture(f, updateBeamSettings);
        }

        /// <summary>Empties the patch; its fixtures leave their ports.</summary>
        public void Clear()
        {
            lock (LockObject)
            {
                // Each element is taken off its port's list before the tree is cleared, so ports
                // keep no removed elements.
                foreach (BaseFixturePatchElement el in Elements) el.Port?.FixturesList.Remove(el);
                TreeViewManager.Clear();
            }
        }

        public IEnumerable<BasePatchElementInfoHelper> GetAllFixturesInfo()
        {
            // Elements are numbered from 1 in tree order.
            int number = 1;
            foreach (BaseFixturePatchElement el in Elements)
                yield return new BasePatchElementInfoHelper(el, el.StartAddress, el.StartUniverse, number++, el.Enable);
        }

        public AddressUniverse GetLastUnlinkAddress()
        {
            // The search starts at address 0 of universe 1 and is returned unchanged when no
            // unlinked element exists.
            AddressUniverse last = new AddressUniverse(0, 1);
            // Only elements without a port count, compared with the > operator of AddressUniverse.
            foreach (BaseFixturePatchElement el in Elements.Where(e => e.Port == null))
                if (el.LastAddress > last) last = el.LastAddress;
            return last;
        }

        public void AddRange(IEnumerable<Node> nodes)
        {
            lock (LockObject)
                foreach (Node node in nodes) TreeViewManager.Root.Nodes.Add(node);
        }

        public void RemoveRange(IEnumerable<Node> nodes)
        {
            // The input is copied first, so it may be a live view of Root.Nodes itself.
            lock (LockObject)
                foreach (Node node in nodes.ToList()) TreeViewManager.Root.Nodes.Remove(node);
        }

        public void Remove(Node node) => RemoveRange(new[] { node });

        /// <summary>
        /// Sort is empty and SuspendSort's token does nothing, so the tree keeps insertion order.
        /// </summary>
        public void Sort()
        {
        }

        public IDisposable SuspendSort() => new SortSuspension();

        private sealed class SortSuspension : IDisposable
        {
            public void Dispose()
            {
            }
        }

        public IEnumerable<IBasePatchElement> GetUnlinkFixtures() => Elements.Where(e => e.Port == null);

        public List<Node> FindNode(Vector2d xy)
        {
            List<Node> found = new List<Node>();
            foreach (Node node in TreeViewManager.Root.Nodes)
            {
                if (node.Tag is not BaseFixturePatchElement el) continue;
                el.GetWorldBoundsXY(out double minX, out double minY, out double maxX, out double maxY);
                // The hit test checks only root nodes, with inclusive edges, against each
                // element's box. A point inside a curved spline's box counts as a hit even when no
                // pixel is under it.
                if (xy.X >= minX && xy.X <= maxX && xy.Y >= minY && xy.Y <= maxY) found.Add(node);
            }
            return found;
        }

        /// <summary>
        /// Matches with Equals on the fixture, unlike the guid match in SetNewFixture.
        /// </summary>
        public IEnumerable<IBasePatchElement> FindAll(IFixture fixture) => Elements.Where(e => Equals(e.Fixture, fixture));

        public void Dispose() => Clear();

        // ── Project XML ──

        public void LoadFromXml(XmlDocument document) => LoadFromXml(document, null);

        public void LoadFromXml(XmlDocument document, ILoadProgressReporter reporter)
        {
            // The patch is cleared even if the file has no patch node, which leaves the patch
            // empty.
            Clear();
            XmlNode patch = document.DocumentElement?.SelectSingleNode(NodeName);
            if (patch == null) return;
            List<INamedObject> elements = new List<INamedObject>();
            foreach (XmlElement e in patch.SelectNodes("element").OfType<XmlElement>())
            {
                // Elements join the tree only after the loop, so a cancellation here leaves the
                // patch empty.
                reporter?.ThrowIfCancellationRequested();
                BaseFixturePatchElement el = ReadElement(e);
                // A null result (a spline with fewer than two points) is skipped.
                if (el != null) elements.Add(el);
            }
            lock (LockObject) TreeViewManager.AddRange(elements);
            ILSProject project = (Prism.Ioc.ContainerLocator.Container?.Resolve(typeof(ICurrentLsProjectService)) as ICurrentLsProjectService)?.CurrentProject;
            // Without ArtNet data in the current project, every loaded element stays unlinked.
            if (project?.ArtNetProjectData != null) LinkPorts(document, project.ArtNetProjectData);
        }

        /// <summary>Puts each loaded fixture back on the port the file names (converter uid + port index).</summary>
        public void LinkPorts(XmlDocument document, IArtNetProjectData devices)
        {
            XmlNode patch = document.DocumentElement?.SelectSingleNode(NodeName);
            if (patch == null) return;
            // GroupBy keeps the first converter per uid, so duplicate uids cannot make
            // ToDictionary throw.
            Dictionary<Guid, IArtNetConverter> converters = devices.AllConverters().GroupBy(c => c.Uid).ToDictionary(g => g.Key, g => g.First());
            Dictionary<Guid, BaseFixturePatchElement> byGuid = Elements.ToDictionary(e => e.ElementGuid);
            foreach (XmlElement e in patch.SelectNodes("element").OfType<XmlElement>())
            {
                // Entries whose element was not loaded, or that name no known converter, are left
                // unlinked.
                if (!Guid.TryParse(e.GetAttribute("guid"), out Guid guid) || !byGuid.TryGetValue(guid, out BaseFixturePatchElement el)) continue;
                if (!Guid.TryParse(e.GetAttribute("converter"), out Guid uid) || !converters.TryGetValue(uid, out IArtNetConverter converter)) continue;
                // WriteElement always writes port together with converter; int.Parse throws if the
                // port attribute is absent or not numeric.
                int index = int.Parse(e.GetAttribute("port"), CultureInfo.InvariantCulture);
                // A port missing from PortList at save time was written as -1 and is skipped here.
                if (index < 0 || index >= converter.PortList.Count) continue;
                IPhysicalPort port = converter.PortList[index];
                el.Port = port;
                // Both sides of the link are set, and the Contains check prevents a duplicate list
                // entry.
                if (!port.FixturesList.Contains(el)) port.FixturesList.Add(el);
            }
        }

        public void SaveToXml(XmlDocument document)
        {
            // Creates a "project" root when the document is empty.
            XmlElement root = document.DocumentElement ?? (XmlElement)document.AppendChild(document.CreateElement("project"));
            // The previous patch node is replaced, so saving twice keeps one node.
            if (root.SelectSingleNode(NodeName) is XmlNode old) root.RemoveChild(old);
            XmlElement patch = document.CreateElement(NodeName);
            root.AppendChild(patch);
            foreach (BaseFixturePatchElement el in Elements) patch.AppendChild(WriteElement(document, el));
        }

        /// <summary>
        /// The "R" format round-trips the exact double; for example, 0.1 is written as "0.1".
        /// </summary>
        private static string D(double v) => v.ToString("R", CultureInfo.InvariantCulture);

        /// <summary>
        /// A missing or unparsable coordinate reads as 0.
        /// </summary>
        private static double P(XmlElement e, string name) =>
            double.TryParse(e.GetAttribute(name), NumberStyles.Float, CultureInfo.InvariantCulture, out double v) ? v : 0;

        private static XmlElement WriteElement(XmlDocument doc, BaseFixturePatchElement el)
        {
            XmlElement e = doc.CreateElement("element");
            e.SetAttribute("guid", el.ElementGuid.ToString("N"));
            e.SetAttribute("header", el.Header);
            e.SetAttribute("universe", el.StartUniverse.ToString(CultureInfo.InvariantCulture));
            e.SetAttribute("address", el.StartAddress.ToString(CultureInfo.InvariantCulture));
            // The local Position is written, and ReadElement sets it back the same way.
            e.SetAttribute("x", D(el.Transform.Position.X));
            e.SetAttribute("y", D(el.Transform.Position.Y));
            e.SetAttribute("z", D(el.Transform.Position.Z));
            e.SetAttribute("pinned", el.PinnedFixture ? "1" : "0");
            // Only ports whose Device is an IArtNetConverter are stored; any other port loads
            // unlinked.
            if (el.Port?.Device is IArtNetConverter converter)
            {
                e.SetAttribute("converter", converter.Uid.ToString("N"));
                e.SetAttribute("port", converter.PortList.IndexOf(el.Port).ToString(CultureInfo.InvariantCulture));
            }
            if (el is FixturePatchSpline spline)
            {
                e.SetAttribute("type", "spline");
                // In FixedPixels, CountFixtures is the point count, so that is the value saved.
                e.SetAttribute("count", spline.CountFixtures.ToString(CultureInfo.InvariantCulture));
                // Saved as an integer: Uniform (alias Pixels) is 0 and FixedPixels is 1.
                e.SetAttribute("distribution", ((int)spline.DistributionType).ToString(CultureInfo.InvariantCulture));
                e.SetAttribute("snap", spline.SnapToPixels ? "1" : "0");
                e.SetAttribute("reverse", spline.Spline.Reverse ? "1" : "0");
                foreach (Vector3d p in spline.Spline.WorldPoints())
                {
                    XmlElement point = doc.CreateElement("point");
                    point.SetAttribute("x", D(p.X));
                    point.SetAttribute("y", D(p.Y));
                    point.SetAttribute("z", D(p.Z));
                    e.AppendChild(point);
                }
            }
            else
                e.SetAttribute("type", "single");
            if (el.Fixture != null)
            {
                XmlElement fixture = doc.CreateElement("fixture");
                // The definition is embedded so the file carries the element's type with it.
                fixture.InnerText = el.Fixture.ToJson();
                e.AppendChild(fixture);
            }
            return e;
        }

        private static BaseFixturePatchElement ReadElement(XmlElement e)
        {
            // With no fixture child, the element gets Fixture.CreateRgbPixel.
            Fixture fixture = e.SelectSingleNode("fixture") is XmlNode f ? Fixture.FromJson(f.InnerText) : Fixture.CreateRgbPixel();
            bool pinned = e.GetAttribute("pinned") == "1";
            BaseFixturePatchElement el;
            if (e.GetAttribute("type") == "spline")
            {
                Vector3d[] points = e.SelectNodes("point").OfType<XmlElement>().Select(p => new Vector3d(P(p, "x"), P(p, "y"), P(p, "z"))).ToArray();
                // Splines with fewer than two points return null and are dropped.
                if (points.Length < 2) return null;
                // When the count is missing it falls back to the number of points.
                int count = int.TryParse(e.GetAttribute("count"), out int c) ? c : points.Length;
                FixturePatchSpline spline = new FixturePatchSpline(points, false, count);
                spline.SnapToPixels = e.GetAttribute("snap") == "1";
                spline.Spline.Reverse = e.GetAttribute("reverse") == "1";
                // The type is set before the distribution, so any pixels built by the
                // DistributionType setter already carry it.
                spline.SetFixture(fixture, pinned);
                // The setter rebuilds the pixels only when the value differs from Uniform.
                if (int.TryParse(e.GetAttribute("distribution"), out int d)) spline.DistributionType = (DistributionType)d;
                el = spline;
            }
            else
            {
                FixturePatch single = new FixturePatch();
                single.SetFixture(fixture, pinned);
                el = single;
            }
            el.Transform.Position = new Vector3d(P(e, "x"), P(e, "y"), P(e, "z"));
            if (Guid.TryParse(e.GetAttribute("guid"), out Guid guid)) el.ElementGuid = guid;
            el.Header = e.GetAttribute("header");
            // A missing or unparsable universe or address defaults to 1.
            el.StartUniverse = int.TryParse(e.GetAttribute("universe"), out int u) ? u : 1;
            el.StartAddress = int.TryParse(e.GetAttribute("address"), out int a) ? a : 1;
            // The final rebuild places the pixels at the loaded position and numbers them from the
            // loaded start address.
            if (el is FixturePatchSpline s) s.InitializeFixtures();
            return el;
        }
    }
}
