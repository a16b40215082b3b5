/*
 * Keeps the patch panel's device tree as observable lists rebuilt from the current project on
 * demand. The project comes from a delegate on every access, so a project swap is picked up at the
 * next read. View models are cached per model object in a ConditionalWeakTable: Get returns the
 * cached one or creates and stores it. Sync walks the players, syncing each one's converters, then
 * the standalone converters and the portless root patch nodes. It replaces the public collections
 * only when their contents differ. The class also suggests an address and a universe for a new
 * standalone converter.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Net;
using System.Runtime.CompilerServices;
using Prism.Mvvm;
using TorveRia.Common;
using TorveRia.Common.Interfaces;
using NorraNia.ArtNet;
using NorraNia.Devices.DMX_USB;
using NorraNia.Patch;
using TorveRiaWPFControls.ViewModel.ArtNet;

namespace TorveRiaWPFControls.ViewModel
{
    /// <summary>
    /// The device tree of the patch panel: players (with their converters), standalone converters,
    /// their ports with the fixtures patched to them, and the unlinked fixtures. The tree follows
    /// the current project's model: each read brings it up to date, and a model object keeps the
    /// same view model for as long as it exists.
    /// </summary>
    public partial class FixturePatchViewModel : BindableBase
    {
        private readonly Func<ILSProject> _project;
        /// <summary>
        /// Keys are compared by reference and held weakly, so an entry does not keep its model
        /// alive and goes away with it.
        /// </summary>
        private readonly ConditionalWeakTable<object, object> _vms = new ConditionalWeakTable<object, object>();
        private readonly ObservableCollection<object> _items = new ObservableCollection<object>();
        private readonly ObservableCollection<IBasePatchElementViewModel> _unlink = new ObservableCollection<IBasePatchElementViewModel>();

        public FixturePatchViewModel(Func<ILSProject> project)
        {
            _project = project;
        }

        /// <summary>
        /// Invoked on every read and may return null, which Sync and the address helper handle.
        /// </summary>
        public ILSProject Project => _project();

        /// <summary>Players and standalone converters, in project order.</summary>
        public ObservableCollection<object> Items
        {
            get
            {
                // Every read runs a full Sync, including each player's own sync.
                Sync();
                return _items;
            }
        }

        /// <summary>Fixtures on no port, in patch order.</summary>
        public ObservableCollection<IBasePatchElementViewModel> UnlinkFixtures
        {
            get
            {
                Sync();
                return _unlink;
            }
        }

        public T Get<T>(object model, Func<T> create) where T : class
        {
            // The cast throws InvalidCastException if the cached view model for this model is of
            // another type than T.
            if (_vms.TryGetValue(model, out object vm)) return (T)vm;
            T created = create();
            _vms.AddOrUpdate(model, created);
            return created;
        }

        public TorveRiaPlayerViewModel PlayerVm(IBaseTorveRiaPlayer player) =>
            Get(player, () => new TorveRiaPlayerViewModel(player, this));

        public BaseArtNetConverterViewModel ConverterVm(IArtNetConverter converter, TorveRiaPlayerViewModel owner)
        {
            // The owner is reassigned on every call, so the view model reports the latest owner;
            // standalone converters pass null.
            BaseArtNetConverterViewModel vm = Get<BaseArtNetConverterViewModel>(converter, () => new ArtNetControllerViewModel(owner, converter, this));
            vm.TorveRiaPlayerViewModel = owner;
            return vm;
        }

        /// <summary>
        /// Overwrites any cached entry, so a factory-created view model replaces one made earlier
        /// by Get.
        /// </summary>
        public void Register(object model, object vm) => _vms.AddOrUpdate(model, vm);

        public IBasePatchElementViewModel Find(BaseFixturePatchElement element) =>
            element == null ? null : Get<IBasePatchElementViewModel>(element, () => new BasePatchElementViewModel(element, this));

        public IPortViewModel Find(IPhysicalPort port)
        {
            if (port == null) return null;
            // ArtNetPhysicalPort gets the specialized view model. The cache is shared, so
            // whichever type is created first is kept for that port.
            return port switch
            {
                ArtNetPhysicalPort art => Get<IPortViewModel>(port, () => new ArtNetPhysicalPortViewModel(art, this)),
                _ => Get<IPortViewModel>(port, () => new PortViewModel(port, this)),
            };
        }

        /// <summary>Rebuilds the tree's lists from the project.</summary>
        public void Sync()
        {
            ILSProject project = Project;
            List<object> items = new List<object>();
            List<IBasePatchElementViewModel> unlink = new List<IBasePatchElementViewModel>();
            // With no project or no Art-Net data the tree is emptied.
            if (project?.ArtNetProjectData != null)
            {
                foreach (IBaseTorveRiaPlayer player in project.ArtNetProjectData.TorveRiaPlayerCollection)
                {
                    TorveRiaPlayerViewModel pvm = PlayerVm(player);
                    pvm.Sync();
                    items.Add(pvm);
                }
                foreach (IArtNetConverter c in project.ArtNetProjectData.StandaloneConverters)
                    items.Add(ConverterVm(c, null));
            }
            // Walks the nodes under the patch's lock so that code taking the same lock cannot
            // change them meanwhile. Only the root's direct nodes are visited.
            if (project?.Patch != null)
                lock (project.Patch.LockObject)
                    foreach (Node node in project.Patch.TreeViewManager.Root.Nodes)
                        if (node.Tag is BaseFixturePatchElement el && el.Port == null)
                            unlink.Add(Find(el));
            Replace(_items, items);
            Replace(_unlink, unlink);
        }

        internal static void Replace<T>(ObservableCollection<T> target, IList<T> items)
        {
            // Default equality, which is reference equality for these view models, decides. An
            // equal sequence raises no event; otherwise the list is cleared and refilled, raising
            // a reset and one add per item.
            if (target.SequenceEqual(items)) return;
            target.Clear();
            foreach (T item in items) target.Add(item);
        }

        /// <summary>
        /// Where a new standalone converter goes: the address after the last standalone converter's
        /// (127.0.0.1 for the first), and the universe after the last one in use.
        /// </summary>
        public (IPAddress, int) GetIpAddressAndStartUniverseStandalone()
        {
            ILSProject project = Project;
            List<IArtNetConverter> standalone = project?.ArtNetProjectData?.StandaloneConverters.ToList() ?? new List<IArtNetConverter>();
            IPAddress ip = IPAddress.Loopback;
            // Only IPv4 addresses are considered; converters with a null or IPv6 address are
            // skipped.
            IArtNetConverter last = standalone.LastOrDefault(c => c.IPUnicast != null && c.IPUnicast.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork);
            if (last != null)
            {
                byte[] bytes = last.IPUnicast.GetAddressBytes();
                if (bytes[3] < 254) bytes[3]++;
                ip = new IPAddress(bytes);
            }
            // Takes the largest LastUniverse1 + 1 over every port of every converter, with 1 as
            // the minimum. Example: ports ending at 4 and 7 give 8, and no ports give 1.
            int universe = 1;
            foreach (IArtNetConverter c in project?.ArtNetProjectData?.AllConverters() ?? Enumerable.Empty<IArtNetConverter>())
                foreach (IPhysicalPort p in c.PortList)
                    universe = Math.Max(universe, p.LastUniverse1 + 1);
            return (ip, universe);
        }
    }

    /// <summary>Flattens the device tree to its converter view models.</summary>
    public static class PatchDeviceTree
    {
        /// <summary>
        /// Player entries are expanded through their Items, which re-syncs each player's
        /// converters.
        /// </summary>
        public static IEnumerable<BaseArtNetConverterViewModel> Converters(IEnumerable<object> items)
        {
            foreach (object item in items)
            {
                if (item is BaseArtNetConverterViewModel c) yield return c;
                else if (item is TorveRiaPlayerViewModel p)
                    foreach (BaseArtNetConverterViewModel pc in p.Items.OfType<BaseArtNetConverterViewModel>())
                        yield return pc;
            }
        }
    }

    /// <summary>A patched fixture in the device tree.</summary>
    public interface IBasePatchElementViewModel
    {
        BaseFixturePatchElement BasePatchElement { get; }

        IPortViewModel PortViewModel { get; }

        int StartUniverse { get; set; }

        int StartAddress { get; set; }

        void RaiseAll();
    }

    public partial class BasePatchElementViewModel : BindableBase, IBasePatchElementViewModel
    {
        private readonly FixturePatchViewModel _tree;

        public BasePatchElementViewModel(BaseFixturePatchElement element, FixturePatchViewModel tree)
        {
            BasePatchElement = element;
            _tree = tree;
        }

        public BaseFixturePatchElement BasePatchElement { get; }

        /// <summary>
        /// Looked up on every read; null when the element is on no port.
        /// </summary>
        public IPortViewModel PortViewModel => _tree.Find(BasePatchElement.Port);

        public string Header => BasePatchElement.Header;

        public int StartUniverse
        {
            get => BasePatchElement.StartUniverse;
            set
            {
                BasePatchElement.StartUniverse = value;
                RaisePropertyChanged();
            }
        }

        public int StartAddress
        {
            get => BasePatchElement.StartAddress;
            set
            {
                BasePatchElement.StartAddress = value;
                RaisePropertyChanged();
            }
        }

        public void RaiseAll() => RaisePropertyChanged(string.Empty);
    }
}
