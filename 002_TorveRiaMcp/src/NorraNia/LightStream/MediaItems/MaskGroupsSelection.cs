/*
 * Keeps a layer's on/off flag and a set of chosen fixture-group ids, and offers them as one option
 * per group of the current project. Options and TotalCount look up the current project through the
 * container on every read, so they follow whatever groups exist at that moment. The selected ids
 * are stored apart from those groups. Each MaskGroupOption reads and writes the owner's set by
 * group id. CopyTo, SaveToXml and LoadFromXml move the flag and the ids to another instance or to
 * XML attributes.
 */
using System.Xml;
using NorraNia.Models;
using Prism.Ioc;
using TorveRia.Common.Interfaces;

namespace NorraNia.LightStream.MediaItems
{
    /// <summary>
    /// Which fixture groups of the project a 2D layer is limited to. The options follow the project's current
    /// groups; the engine applies the masks only while IsEnable is on.
    /// </summary>
    public class MaskGroupsSelection
    {
        /// <summary>
        /// An id stays here even when no current group has it, because nothing prunes the set
        /// against the project's groups.
        /// </summary>
        private readonly HashSet<Guid> _selected = new();

        public bool IsEnable { get; set; }

        /// <summary>One option per fixture group of the current project.</summary>
        public IReadOnlyList<MaskGroupOption> Options => Groups().Select(g => new MaskGroupOption(this, g)).ToList();

        /// <summary>
        /// Counts the project's groups, not the selected ones; it is 0 when no project can be
        /// resolved.
        /// </summary>
        public int TotalCount => Groups().Count;

        internal bool IsSelected(Guid id) => _selected.Contains(id);

        internal void Select(Guid id, bool on)
        {
            // Adding an id already present, or removing one that is absent, leaves the set as it
            // was.
            if (on) _selected.Add(id); else _selected.Remove(id);
        }

        public void CopyTo(MaskGroupsSelection? target)
        {
            // A null target is ignored.
            if (target == null) return;
            target.IsEnable = IsEnable;
            // Clear and then UnionWith replace the target's selection with an equal copy instead
            // of merging into it; the target keeps its own set instance.
            target._selected.Clear();
            target._selected.UnionWith(_selected);
        }

        public void SaveToXml(XmlElement node)
        {
            node.SetAttribute("enable", IsEnable ? "1" : "0");
            // Ids are written in "N" format (32 hex digits, no dashes) and joined with commas; an
            // empty selection writes an empty attribute.
            node.SetAttribute("groups", string.Join(",", _selected.Select(g => g.ToString("N"))));
        }

        public void LoadFromXml(XmlElement node)
        {
            // Only "1" turns masking on, so a missing attribute (read as "") leaves it off.
            IsEnable = node.GetAttribute("enable") == "1";
            _selected.Clear();
            // RemoveEmptyEntries turns an empty attribute into no ids, and entries that fail
            // Guid.TryParse are skipped.
            foreach (var s in node.GetAttribute("groups").Split(',', StringSplitOptions.RemoveEmptyEntries))
                if (Guid.TryParse(s, out var g)) _selected.Add(g);
        }

        private static List<GroupFixture> Groups()
        {
            var container = ContainerLocator.Container;
            // Returns an empty list when there is no container, the service is not registered, or
            // the project or its manager is null.
            var project = container != null && container.IsRegistered<ICurrentLsProjectService>()
                ? container.Resolve<ICurrentLsProjectService>().CurrentProject
                : null;
            return project?.GroupFixturesManager?.Groups.OfType<GroupFixture>().ToList() ?? new List<GroupFixture>();
        }
    }

    /// <summary>One fixture group of a layer's mask selection.</summary>
    public sealed class MaskGroupOption
    {
        private readonly MaskGroupsSelection _owner;

        internal MaskGroupOption(MaskGroupsSelection owner, GroupFixture group)
        {
            _owner = owner;
            Group = group;
        }

        public GroupFixture Group { get; }

        public string Header => Group.Header;

        /// <summary>
        /// The option keeps no state of its own, so options built at different times agree.
        /// </summary>
        public bool IsSelected
        {
            get => _owner.IsSelected(Group.Id);
            set => _owner.Select(Group.Id, value);
        }
    }
}
