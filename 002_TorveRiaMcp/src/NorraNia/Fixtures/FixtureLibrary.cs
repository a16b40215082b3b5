/*
 * Holds fixture types in memory and moves them between JSON text, project XML and files on disk.
 * FixtureLibrary is one list of types and manufacturers serialized through its own JObject layout;
 * OfflineLibrary groups three of them (user, public, LED) with folder trees and reads or writes
 * them in Folder. FixtureLibraryService lets an editor work on a JSON-made copy from CloneLibrary,
 * then SaveLibrary copies the edited lists back into the live OfflineLibrary and writes only the
 * user files. A project's library is trimmed to the types its patch tree references by resolving
 * the current project from the Prism container.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using TorveRia.Common;
using TorveRia.Common.Interfaces;
using TorveRia.Common.Utils;

namespace NorraNia.Fixtures
{
    /// <summary>A list of fixture types and their manufacturers (the user, public or LED library, or a project's own copy).</summary>
    public partial class FixtureLibrary : IProjectFixtureLibrary
    {
        public List<IFixture> fixtures { get; set; } = new List<IFixture>();

        public List<IManufacturer> manufacturers { get; set; } = new List<IManufacturer>();

        /// <summary>
        /// Falls back to a new RGB pixel that is returned but not added to the list.
        /// </summary>
        public IFixture DefaultFixture => fixtures.FirstOrDefault() ?? Fixture.CreateRgbPixel();

        /// <summary>
        /// Works as insert-or-replace by guid: any entry with the same guid is removed first, so
        /// the new object ends up last and is never duplicated.
        /// </summary>
        public void Add(IFixture fix)
        {
            fixtures.RemoveAll(f => f.guid == fix.guid);
            fixtures.Add(fix);
        }

        public void Clear()
        {
            fixtures.Clear();
            manufacturers.Clear();
        }

        /// <summary>
        /// Deep copy through ToJson and FromJson, so the copy keeps only what ToJson writes.
        /// </summary>
        public FixtureLibrary Clone() => FromJson(ToJson());

        /// <summary>
        /// Only entries of the concrete Fixture and Manufacturer types are written; other IFixture
        /// implementations such as GdtfFixture are left out of the text.
        /// </summary>
        public string ToJson() => new JObject
        {
            ["fixtures"] = new JArray(fixtures.OfType<Fixture>().Select(f => JObject.FromObject(f))),
            ["manufacturers"] = new JArray(manufacturers.OfType<Manufacturer>().Select(m => JObject.FromObject(m))),
        }.ToString(Newtonsoft.Json.Formatting.Indented);

        /// <summary>
        /// Blank text gives an empty library, and a missing "fixtures" or "manufacturers" array is
        /// read as empty; malformed JSON throws from JObject.Parse.
        /// </summary>
        public static FixtureLibrary FromJson(string json)
        {
            FixtureLibrary lib = new FixtureLibrary();
            if (string.IsNullOrWhiteSpace(json)) return lib;
            JObject o = JObject.Parse(json);
            foreach (JToken t in (JArray)o["fixtures"] ?? new JArray()) lib.fixtures.Add(t.ToObject<Fixture>());
            foreach (JToken t in (JArray)o["manufacturers"] ?? new JArray()) lib.manufacturers.Add(t.ToObject<Manufacturer>());
            return lib;
        }

        /// <summary>
        /// Stores the whole library as indented JSON text inside one fixturelibrary element under
        /// the given node.
        /// </summary>
        public void SaveToXml(XmlDocument document, XmlNode publicNode)
        {
            XmlElement node = document.CreateElement("fixturelibrary");
            node.InnerText = ToJson();
            publicNode.AppendChild(node);
        }

        /// <summary>
        /// Clears first, so a node without usable text leaves the library empty instead of keeping
        /// old entries. The node may be the parent of the fixturelibrary element or that element
        /// itself.
        /// </summary>
        public void LoadFromXml(XmlDocument document, XmlNode node)
        {
            Clear();
            XmlNode lib = node?.SelectSingleNode("fixturelibrary") ?? node;
            if (lib == null || string.IsNullOrWhiteSpace(lib.InnerText)) return;
            FixtureLibrary loaded = FromJson(lib.InnerText);
            fixtures.AddRange(loaded.fixtures);
            manufacturers.AddRange(loaded.manufacturers);
        }

        // The project's copy of the types its patch uses.
        public void RemoveUnusedFixtures() => UpdateProjectLibraryFromPatch();

        /// <summary>
        /// Does nothing without a container, a current project or a patch. Otherwise replaces the
        /// list with the distinct fixtures tagged on the direct children of the patch tree's root;
        /// Fixture equality is by guid, so repeats of one type collapse to one entry. Manufacturers
        /// are left as they are.
        /// </summary>
        public void UpdateProjectLibraryFromPatch()
        {
            ILSProject project = Prism.Ioc.ContainerLocator.Container?.Resolve(typeof(ICurrentLsProjectService)) is ICurrentLsProjectService svc ? svc.CurrentProject : null;
            if (project?.Patch == null) return;
            List<IFixture> used = project.Patch.TreeViewManager.Root.Nodes.Select(n => (n.Tag as IBaseFixturePatchElement)?.Fixture).Where(f => f != null).Distinct().ToList();
            fixtures = used;
        }

        /// <summary>
        /// updateBeamSettings is not used; the fixture just replaces any entry with its guid.
        /// </summary>
        public void UpdateFixture(IFixture fixture, bool updateBeamSettings) => Add(fixture);
    }

    public enum LibraryNodeType
    {
        Folder,
        Manufacturer,
        Fixture,
    }

    /// <summary>A folder, manufacturer folder or fixture link of the Fixture Library's tree.</summary>
    public partial class LibraryNode
    {
        public string Id { get; set; } = Guid.NewGuid().ToString("N");

        public LibraryNodeType Type { get; set; }

        public string Title { get; set; } = string.Empty;

        public string Image { get; set; } = string.Empty;

        public int ManufacturerId { get; set; }

        public Guid FixtureGuid { get; set; }

        public List<LibraryNode> Children { get; set; } = new List<LibraryNode>();
    }

    public partial class LibraryTree
    {
        public LibraryNode Root { get; set; } = new LibraryNode { Type = LibraryNodeType.Folder, Title = "Root" };
    }

    public interface IOfflineLibrary
    {
        FixtureLibrary UserFixtureLibrary { get; }

        IFixture Get(Guid guid);

        FastObservableCollection<IFixture> GetAllFixtures();

        Manufacturer GetManufacturer(int id);
    }

    /// <summary>
    /// The fixture types on this machine: the user library (editable) and the public and LED
    /// libraries, each with its folder tree, kept as JSON files in <see cref="Folder"/>.
    /// </summary>
    public partial class OfflineLibrary : IOfflineLibrary
    {
        /// <summary>Where the library files are kept; a setting of the host (tests point it at a temporary folder).</summary>
        public static string Folder { get; set; } = Path.Combine(LsAppFolders.LocalRoot, "FixtureLibrary");

        public FixtureLibrary UserFixtureLibrary { get; set; } = new FixtureLibrary();

        public FixtureLibrary PublicFixtureLibrary { get; set; } = new FixtureLibrary();

        public FixtureLibrary LedFixtureLibrary { get; set; } = new FixtureLibrary();

        public LibraryTree UserFolders { get; set; } = new LibraryTree();

        public LibraryTree PublicFolders { get; set; } = new LibraryTree();

        public LibraryTree LedFolders { get; set; } = new LibraryTree();

        /// <summary>
        /// Fixed order user, public, LED: Get and GetManufacturer return the first match, so a user
        /// copy of a type shadows a public one with the same guid.
        /// </summary>
        public IEnumerable<FixtureLibrary> AllLibraries
        {
            get
            {
                yield return UserFixtureLibrary;
                yield return PublicFixtureLibrary;
                yield return LedFixtureLibrary;
            }
        }

        public IFixture Get(Guid guid) => AllLibraries.SelectMany(l => l.fixtures).FirstOrDefault(f => f.guid == guid);

        /// <summary>
        /// Builds a new collection on each call, so later changes to the libraries do not show in
        /// it.
        /// </summary>
        public FastObservableCollection<IFixture> GetAllFixtures() => new FastObservableCollection<IFixture>(AllLibraries.SelectMany(l => l.fixtures));

        public Manufacturer GetManufacturer(int id) => AllLibraries.SelectMany(l => l.manufacturers).OfType<Manufacturer>().FirstOrDefault(m => m.id == id);

        /// <summary>
        /// Libraries and folder trees are deep-copied through JSON, so edits to the copy leave this
        /// instance untouched until they are saved back.
        /// </summary>
        public OfflineLibrary Clone() => new OfflineLibrary
        {
            UserFixtureLibrary = UserFixtureLibrary.Clone(),
            PublicFixtureLibrary = PublicFixtureLibrary.Clone(),
            LedFixtureLibrary = LedFixtureLibrary.Clone(),
            UserFolders = JsonConvert.DeserializeObject<LibraryTree>(JsonConvert.SerializeObject(UserFolders)),
            PublicFolders = JsonConvert.DeserializeObject<LibraryTree>(JsonConvert.SerializeObject(PublicFolders)),
            LedFolders = JsonConvert.DeserializeObject<LibraryTree>(JsonConvert.SerializeObject(LedFolders)),
        };

        /// <summary>Reads the library files of <see cref="Folder"/> (missing files give empty libraries).</summary>
        public static OfflineLibrary Load()
        {
            // Only the user tree is read; PublicFolders and LedFolders keep their new single-root
            // trees.
            OfflineLibrary lib = new OfflineLibrary();
            lib.UserFixtureLibrary = FixtureLibrary.FromJson(Read("user.json"));
            lib.PublicFixtureLibrary = FixtureLibrary.FromJson(Read("public.json"));
            // Without the public library's file the RGB pixel is the one type there, so a patch can always be made.
            if (lib.PublicFixtureLibrary.fixtures.Count == 0) lib.PublicFixtureLibrary.Add(Fixture.CreateRgbPixel());
            lib.LedFixtureLibrary = FixtureLibrary.FromJson(Read("led.json"));
            // A missing file gives null, turned into "" for Json.NET, which returns null for it;
            // the ?? then supplies an empty tree.
            lib.UserFolders = JsonConvert.DeserializeObject<LibraryTree>(Read("user.tree.json") ?? "") ?? new LibraryTree();
            return lib;
        }

        /// <summary>Writes the user library and its folders (public and LED libraries are read-only).</summary>
        public void SaveUser()
        {
            Directory.CreateDirectory(Folder);
            File.WriteAllText(Path.Combine(Folder, "user.json"), UserFixtureLibrary.ToJson());
            File.WriteAllText(Path.Combine(Folder, "user.tree.json"), JsonConvert.SerializeObject(UserFolders, Newtonsoft.Json.Formatting.Indented));
        }

        /// <summary>
        /// Returns null rather than throwing when the file is absent; FromJson treats null as an
        /// empty library.
        /// </summary>
        private static string Read(string name)
        {
            string path = Path.Combine(Folder, name);
            return File.Exists(path) ? File.ReadAllText(path) : null;
        }
    }

    public interface IFixtureLibraryService
    {
        IOfflineLibrary CloneLibrary(IOfflineLibrary library);

        /// <summary>Makes the edited copy the live library and writes it to disk.</summary>
        void SaveLibrary(IOfflineLibrary edited);
    }

    public sealed class FixtureLibraryService : IFixtureLibraryService
    {
        private readonly IOfflineLibrary _live;

        public FixtureLibraryService(IOfflineLibrary live)
        {
            _live = live;
        }

        /// <summary>
        /// The cast ties both this and SaveLibrary to OfflineLibrary; any other implementation
        /// raises InvalidCastException.
        /// </summary>
        public IOfflineLibrary CloneLibrary(IOfflineLibrary library) => ((OfflineLibrary)library).Clone();

        /// <summary>
        /// Copies list contents into new lists on the live instance, so later adds and removes on
        /// the copy's lists do not reach it, though the fixture objects and the user folder tree
        /// are shared with the copy. Public and LED manufacturers are not copied, and only the user
        /// files are written.
        /// </summary>
        public void SaveLibrary(IOfflineLibrary edited)
        {
            OfflineLibrary source = (OfflineLibrary)edited;
            OfflineLibrary live = (OfflineLibrary)_live;
            live.UserFixtureLibrary.fixtures = source.UserFixtureLibrary.fixtures.ToList();
            live.UserFixtureLibrary.manufacturers = source.UserFixtureLibrary.manufacturers.ToList();
            live.PublicFixtureLibrary.fixtures = source.PublicFixtureLibrary.fixtures.ToList();
            live.LedFixtureLibrary.fixtures = source.LedFixtureLibrary.fixtures.ToList();
            live.UserFolders = source.UserFolders;
            live.SaveUser();
        }
    }

    /// <summary>Icon cache of the Fixture Library window; there are no icons without the window, so nothing is cached.</summary>
    public static class FixtureIconCache
    {
        /// <summary>
        /// Has no body, so calling it changes nothing.
        /// </summary>
        public static void Invalidate(Guid fixtureGuid)
        {
        }
    }
}
