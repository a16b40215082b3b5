/*
 * Wraps a player model for the device tree. Header writes through to the model and raises a
 * change. Items rebuilds the converter list on every read by mapping the player's non-null
 * converters through the tree's ConverterVm. That call reuses one view model per converter and
 * records this player as its owner. The collection is only replaced when the sequence differs.
 */
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows.Input;
using Prism.Mvvm;
using TorveRia.Common;
using TorveRia.Common.Interfaces;
using TorveRiaWPFControls.ViewModel;
using TorveRiaWPFControls.ViewModel.ArtNet;

namespace TorveRiaWPFControls
{
    /// <summary>A player in the device tree, with its converters as children.</summary>
    public partial class TorveRiaPlayerViewModel : BindableBase, INamedObject
    {
        private readonly FixturePatchViewModel _tree;
        private readonly ObservableCollection<BaseArtNetConverterViewModel> _items = new ObservableCollection<BaseArtNetConverterViewModel>();

        public TorveRiaPlayerViewModel(IBaseTorveRiaPlayer player, FixturePatchViewModel tree)
        {
            TorveRiaPlayer = player;
            _tree = tree;
            SelectCommand = new RelayCommand(_ => IsSelected = true, _ => { });
        }

        public IBaseTorveRiaPlayer TorveRiaPlayer { get; }

        public string Header
        {
            get => TorveRiaPlayer.Header;
            set
            {
                TorveRiaPlayer.Header = value;
                RaisePropertyChanged();
            }
        }

        public bool IsOpen { get; set; }

        public bool IsSelected { get; set; }

        public ICommand SelectCommand { get; }

        /// <summary>The player's converters in output order.</summary>
        public ObservableCollection<BaseArtNetConverterViewModel> Items
        {
            get
            {
                // Syncing on each read keeps the list current without the model having to notify.
                // Replace leaves an unchanged list untouched, so repeated reads raise no
                // collection events.
                Sync();
                return _items;
            }
        }

        /// <summary>
        /// Null entries in the converter list are skipped and keep their output order otherwise.
        /// </summary>
        internal void Sync() =>
            FixturePatchViewModel.Replace(_items, TorveRiaPlayer.ArtNodeOutList.Where(c => c != null).Select(c => _tree.ConverterVm(c, this)).ToList());
    }
}
