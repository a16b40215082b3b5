/*
 * Models fixture groups and stores them in a "groups" XML node. GroupFixture holds a header, an
 * optional colour and its patched fixtures, and derives ShortName from DisplayIndex.
 * GroupFixturesManager renumbers every GroupFixture on each change to its collection, so ShortName
 * follows the list position. SaveToXml replaces any old "groups" child with one "group" per
 * GroupFixture, each listing its members' element guids. LoadFromXml resolves those guids against
 * the current project's PatchManager, obtained from the Prism container, so the patch must already
 * be loaded when the groups are read.
 */
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Xml;
using Prism.Mvvm;
using TorveRia.Common;
using TorveRia.Common.Interfaces;
using NorraNia.Patch;

namespace NorraNia.Models
{
    /// <summary>A named set of patched fixtures (a group of the fixture-groups panel), with a colour and a short name.</summary>
    public partial class GroupFixture : BindableBase, IGroupFixture, INamedObject
    {
        private string _header = string.Empty;
        private string _colorHex;
        private int _displayIndex;

        /// <summary>
        /// Each new instance gets a fresh guid; LoadFromXml overwrites it when the file's id
        /// parses.
        /// </summary>
        public Guid Id { get; set; } = Guid.NewGuid();

        public string Header
        {
            get => _header;
            set
            {
                // A null header is stored as an empty string, and ShortName is notified only when
                // SetProperty reports a real change.
                if (SetProperty(ref _header, value ?? string.Empty)) RaisePropertyChanged(nameof(ShortName));
            }
        }

        /// <summary>"G" and the group's position (1-based), as the hotkeys name it.</summary>
        public string ShortName => "G" + (DisplayIndex + 1);

        /// <summary>#RRGGBB or #AARRGGBB; null for no colour.</summary>
        public string ColorHex
        {
            get => _colorHex;
            set => SetProperty(ref _colorHex, value);
        }

        /// <summary>0-based position in the group list.</summary>
        public int DisplayIndex
        {
            get => _displayIndex;
            set
            {
                // A changed index also notifies ShortName; for example, DisplayIndex 2 shows as
                // "G3".
                if (SetProperty(ref _displayIndex, value)) RaisePropertyChanged(nameof(ShortName));
            }
        }

        public ObservableCollection<BaseFixturePatchElement> Fixtures { get; } = new ObservableCollection<BaseFixturePatchElement>();

        public override string ToString() => Header;
    }

    /// <summary>The project's fixture groups; stored in the project XML as "groups" with the members' element guids.</summary>
    public partial class GroupFixturesManager : BindableBase, IGroupFixturesManager
    {
        public const string NodeName = "groups";

        /// <summary>The id that stands for "fixtures in no group".</summary>
        public static readonly Guid UngroupedId = Guid.Empty;

        public GroupFixturesManager()
        {
            // Every add, remove, move or clear triggers a renumber, so DisplayIndex stays equal to
            // the group's position in the list.
            Groups.CollectionChanged += (_, _) => Renumber();
        }

        public ObservableCollection<IGroupFixture> Groups { get; } = new ObservableCollection<IGroupFixture>();

        public void Clear() => Groups.Clear();

        public IGroupFixture CreateGroup(string header = null)
        {
            // With no header given, the name comes from HeaderHelper.GetUniqueName over the
            // existing group names, seeded with "Group 1".
            GroupFixture group = new GroupFixture
            {
                Header = header ?? HeaderHelper.GetUniqueName(Groups.OfType<INamedObject>(), "Group 1"),
            };
            // The CollectionChanged handler runs Renumber here, so the returned group already
            // carries its index.
            Groups.Add(group);
            return group;
        }

        private void Renumber()
        {
            int i = 0;
            // Only GroupFixture entries take numbers. For example, with A, another IGroupFixture
            // type, then B, A gets 0 and B gets 1.
            foreach (GroupFixture g in Groups.OfType<GroupFixture>()) g.DisplayIndex = i++;
        }

        public void SaveToXml(XmlDocument document, XmlNode node, SaveOptions options = null)
        {
            // Removing the old node first means repeated saves leave exactly one "groups" child.
            if (node.SelectSingleNode(NodeName) is XmlNode old) node.RemoveChild(old);
            XmlElement groups = document.CreateElement(NodeName);
            foreach (GroupFixture g in Groups.OfType<GroupFixture>())
            {
                XmlElement e = document.CreateElement("group");
                // The "N" format writes 32 hex digits without hyphens, which Guid.TryParse accepts
                // on load.
                e.SetAttribute("id", g.Id.ToString("N"));
                e.SetAttribute("header", g.Header);
                // A null colour writes no attribute, so a reload leaves ColorHex null.
                if (g.ColorHex != null) e.SetAttribute("color", g.ColorHex);
                foreach (BaseFixturePatchElement el in g.Fixtures)
                {
                    XmlElement m = document.CreateElement("member");
                    m.SetAttribute("guid", el.ElementGuid.ToString("N"));
                    e.AppendChild(m);
                }
                groups.AppendChild(e);
            }
            node.AppendChild(groups);
        }

        /// <summary>Reads the groups; members are looked up in the project's patch, so load the patch first.</summary>
        public void LoadFromXml(XmlDocument document, XmlNode node)
        {
            // Clearing fires Renumber on the now-empty list before the groups are read.
            Clear();
            XmlNode groups = node?.SelectSingleNode(NodeName);
            if (groups == null) return;
            // If the container or the current project is absent, the lookup dictionary ends up
            // empty and every member is dropped.
            ILSProject project = (Prism.Ioc.ContainerLocator.Container?.Resolve(typeof(ICurrentLsProjectService)) as ICurrentLsProjectService)?.CurrentProject;
            // The dictionary is keyed by ElementGuid; two patch elements sharing a guid would make
            // ToDictionary throw.
            var elements = (project?.Patch as PatchManager)?.Elements.ToDictionary(e => e.ElementGuid) ?? new System.Collections.Generic.Dictionary<Guid, BaseFixturePatchElement>();
            foreach (XmlElement e in groups.SelectNodes("group").OfType<XmlElement>())
            {
                GroupFixture g = new GroupFixture { Header = e.GetAttribute("header") };
                // An unparsable id keeps the new guid from the constructor.
                if (Guid.TryParse(e.GetAttribute("id"), out Guid id)) g.Id = id;
                if (e.HasAttribute("color")) g.ColorHex = e.GetAttribute("color");
                // Members whose guid does not parse, or is not found in the patch, are skipped
                // without error.
                foreach (XmlElement m in e.SelectNodes("member").OfType<XmlElement>())
                    if (Guid.TryParse(m.GetAttribute("guid"), out Guid guid) && elements.TryGetValue(guid, out BaseFixturePatchElement el))
                        g.Fixtures.Add(el);
                // Groups are added after their members are filled, and Renumber gives them indices
                // in file order.
                Groups.Add(g);
            }
        }
    }
}
