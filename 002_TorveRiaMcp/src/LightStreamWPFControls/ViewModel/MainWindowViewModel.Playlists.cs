using Prism.Ioc;
using NorraNia.Manager;
using TorveRia.Common.Interfaces;
using TorveRiaWPFControls.ViewModel.Composition;

namespace LightStreamWPFControls.ViewModel
{
    public partial class MainWindowViewModel
    {
        private PlaylistManagerViewModel? _playlistManagerViewmodel;
        private ExportManagerViewModel? _exportManagerViewModel;

        /// <summary>The Playlists panel: one view model per playlist of the playlist service.</summary>
        public PlaylistManagerViewModel PlaylistManagerViewmodel
        {
            get
            {
                // Follows the container's playlist service (a new container brings a new one).
                var service = ContainerLocator.Container.Resolve<IPlaylistService>();
                if (_playlistManagerViewmodel?.Service != service)
                    _playlistManagerViewmodel = new PlaylistManagerViewModel(service);
                return _playlistManagerViewmodel;
            }
        }

        /// <summary>The composition open in the composition editor; null when none is open.</summary>
        public IMediaItemComposition? SelectedComposition { get; set; }

        /// <summary>The Export tab.</summary>
        public ExportManagerViewModel MyExportManagerViewModel
        {
            get
            {
                var projects = ContainerLocator.Container.Resolve<ICurrentLsProjectService>();
                if (_exportManagerViewModel?.Projects != projects)
                    _exportManagerViewModel = new ExportManagerViewModel(projects);
                return _exportManagerViewModel;
            }
        }
    }
}
