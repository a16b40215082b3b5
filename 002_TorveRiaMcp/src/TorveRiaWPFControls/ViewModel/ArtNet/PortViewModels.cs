/*
 * View models for the device tree's ports and converters. They share the FixturePatchViewModel and
 * get child view models through its Find, so each model object keeps one view model while the
 * Fixtures and Items lists are rebuilt from the model on each read. A converter keeps two flags.
 * Out of range is set when any port reports fixture errors, and the same check is pushed down to
 * each port. Universe duplicates is set when the converter's universes overlap those of another
 * converter in the project. The factory creates converter and player view models and registers
 * them with the main window's tree.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Net;
using System.Windows.Input;
using Prism.Mvvm;
using TorveRia.Common;
using TorveRia.Common.Enums;
using TorveRia.Common.Interfaces;
using NorraNia.ArtNet;
using NorraNia.Patch;

using NorraNia.ArtNet;

namespace TorveRiaWPFControls.ViewModel.ArtNet
{
    /// <summary>A port in the device tree and the fixtures patched to it.</summary>
    public interface IPortViewModel
    {
        IPhysicalPort Port { get; }

        ObservableCollection<IBasePatchElementViewModel> Fixtures { get; }

        BaseArtNetConverterViewModel DeviceViewModel { get; }

        /// <summary>Redraws the port's DMX occupancy strip (a WPF bitmap; nothing to draw headless).</summary>
        void UpdateBitmap();

        void RaiseAll();
    }

    public partial class PortViewModel : BindableBase, IPortViewModel
    {
        protected readonly FixturePatchViewModel Tree;
        private readonly ObservableCollection<IBasePatchElementViewModel> _fixtures = new ObservableCollection<IBasePatchElementViewModel>();

        public PortViewModel(IPhysicalPort port, FixturePatchViewModel tree)
        {
            Port = port;
            Tree = tree;
        }

        public IPhysicalPort Port { get; }

        public ObservableCollection<IBasePatchElementViewModel> Fixtures
        {
            get
            {
                // Entries that are not BaseFixturePatchElement are dropped. The rest map through
                // Tree.Find, and Replace leaves the collection alone when nothing changed.
                FixturePatchViewModel.Replace(_fixtures, Port.FixturesList.OfType<BaseFixturePatchElement>().Select(Tree.Find).ToList());
                return _fixtures;
            }
        }

        /// <summary>
        /// Searches the standalone and player converters for the one holding this device by
        /// reference. Reading Tree.Items runs a full tree Sync first. The result is null when the
        /// device is not an IArtNetConverter or no view model matches.
        /// </summary>
        public BaseArtNetConverterViewModel DeviceViewModel =>
            Port.Device is IArtNetConverter c ? PatchDeviceTree.Converters(Tree.Items).FirstOrDefault(vm => ReferenceEquals(vm.ArtNodeOut, c)) : null;

        public bool IsOutOfRange { get; private set; }

        public void UpdateIsOutOfRange()
        {
            IsOutOfRange = Port.GetFixtureErrors().Any();
            RaisePropertyChanged(nameof(IsOutOfRange));
        }

        public void UpdateBitmap()
        {
        }

        /// <summary>
        /// An empty property name tells WPF bindings that every property may have changed.
        /// </summary>
        public void RaiseAll() => RaisePropertyChanged(string.Empty);
    }

    public partial class ArtNetPhysicalPortViewModel : PortViewModel
    {
        public ArtNetPhysicalPortViewModel(ArtNetPhysicalPort port, FixturePatchViewModel tree) : base(port, tree)
        {
        }

        /// <summary>
        /// Valid because the constructor only accepts an ArtNetPhysicalPort.
        /// </summary>
        public ArtNetPhysicalPort ArtNetPort => (ArtNetPhysicalPort)Port;
    }

    /// <summary>A converter in the device tree (standalone, or one of a player's).</summary>
    public partial class BaseArtNetConverterViewModel : BindableBase, INamedObject
    {
        protected readonly FixturePatchViewModel Tree;

        public BaseArtNetConverterViewModel(TorveRiaPlayerViewModel owner, IArtNetConverter converter, FixturePatchViewModel tree)
        {
            TorveRiaPlayerViewModel = owner;
            ArtNodeOut = converter;
            Tree = tree;
        }

        public IArtNetConverter ArtNodeOut { get; }

        /// <summary>The player that owns the converter; null for a standalone one.</summary>
        public TorveRiaPlayerViewModel TorveRiaPlayerViewModel { get; set; }

        public string Header
        {
            get => ArtNodeOut.Header;
            set
            {
                ArtNodeOut.Header = value;
                RaisePropertyChanged();
            }
        }

        public bool IsOpen { get; set; }

        public bool HasUniverseDuplicates { get; private set; }

        public bool IsOutOfRange { get; private set; }

        /// <summary>
        /// Builds a new collection on every read. The port view models inside are still the cached
        /// ones from Tree.Find.
        /// </summary>
        public ObservableCollection<IPortViewModel> Items => new ObservableCollection<IPortViewModel>(ArtNodeOut.PortList.Select(Tree.Find));

        /// <summary>Marks the converter when one of its ports holds fixtures that do not fit the port's universes.</summary>
        public void UpdateIsOutOfRange()
        {
            // The converter's flag is computed from the model directly. The loop then refreshes
            // each port view model's own flag from the same errors.
            IsOutOfRange = ArtNodeOut.PortList.Any(p => p.GetFixtureErrors().Any());
            foreach (PortViewModel p in Items.OfType<PortViewModel>()) p.UpdateIsOutOfRange();
            RaisePropertyChanged(nameof(IsOutOfRange));
        }

        /// <summary>Marks the converter when a universe of its ports is also sent by another converter.</summary>
        public void UpdateUniverseDuplicates()
        {
            // Example: a port covering universes 3 to 5 adds {3, 4, 5}. LastUniverse1 must be at
            // least StartUniverse1 - 1, because Enumerable.Range rejects a negative count.
            var mine = ArtNodeOut.PortList.SelectMany(p => Enumerable.Range(p.StartUniverse1, p.LastUniverse1 - p.StartUniverse1 + 1)).ToHashSet();
            // The converter itself is excluded by reference, and a single shared universe is
            // enough. Example: mine is {3, 4, 5} and another converter's port covers 5 to 6, so
            // the flag is true. Without a project or Art-Net data the flag is false.
            HasUniverseDuplicates = Tree.Project?.ArtNetProjectData?.AllConverters()
                .Where(c => !ReferenceEquals(c, ArtNodeOut))
                .SelectMany(c => c.PortList)
                .Any(p => Enumerable.Range(p.StartUniverse1, p.LastUniverse1 - p.StartUniverse1 + 1).Any(mine.Contains)) ?? false;
            RaisePropertyChanged(nameof(HasUniverseDuplicates));
        }

        public void RaiseAll() => RaisePropertyChanged(string.Empty);
    }

    /// <summary>Makes the view models of new devices (registered with the tree, so Find returns them).</summary>
    public interface IControllerViewModelFactory
    {
        ArtNetControllerViewModel CreateArtNetControllerViewModel(TorveRiaPlayerViewModel owner, IArtNetConverter converter);

        BaseArtNetConverterViewModel CreateBaseArtNetConverterViewModel(TorveRiaPlayerViewModel owner, IArtNetConverter converter);

        TorveRiaPlayerViewModel CreateTorveRiaPlayerViewModel(IBaseTorveRiaPlayer player);
    }

    public sealed class ControllerViewModelFactory : IControllerViewModelFactory
    {
        /// <summary>
        /// Read from the main window each time, so the factory always registers with that window's
        /// current tree.
        /// </summary>
        private static FixturePatchViewModel Tree => LightStreamWPFControls.ViewModel.MainWindowViewModel.Instance.FixturePatchViewModel;

        public ArtNetControllerViewModel CreateArtNetControllerViewModel(TorveRiaPlayerViewModel owner, IArtNetConverter converter)
        {
            ArtNetControllerViewModel vm = new ArtNetControllerViewModel(owner, converter, Tree);
            // Registering right after construction makes later Find and Get calls return this
            // instance instead of creating a second one.
            Tree.Register(converter, vm);
            return vm;
        }

        /// <summary>
        /// Base converters are also created as the controller subclass, so every converter gets the
        /// settings panel properties.
        /// </summary>
        public BaseArtNetConverterViewModel CreateBaseArtNetConverterViewModel(TorveRiaPlayerViewModel owner, IArtNetConverter converter) =>
            CreateArtNetControllerViewModel(owner, converter);

        public TorveRiaPlayerViewModel CreateTorveRiaPlayerViewModel(IBaseTorveRiaPlayer player)
        {
            TorveRiaPlayerViewModel vm = new TorveRiaPlayerViewModel(player, Tree);
            Tree.Register(player, vm);
            return vm;
        }
    }
}
