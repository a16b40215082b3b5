/*
 * Adds the media and playlist commands to the command factory. Both the media library and the
 * playlist service are resolved from the Prism container at each call, so every command acts on
 * the project that is loaded when it is created.
 */
using LightStreamWPFControls.Commands;
using LightStreamWPFControls.ViewModel;
using NorraNia.Manager;
using Prism.Ioc;
using TorveRia.Common;
using TorveRia.Common.Interfaces;

namespace NorraNia.Factories
{
    public partial class CommandFactory
    {
        public GlobalUndoRelayCommand CreateAddMediaItemCommand(IMediaItemComposition mediaItem, bool redraw)
            => new AddMediaItemCommand(mediaItem, CurrentMediaLibrary());

        /// <summary>
        /// The playlist service is passed in with the library, so the command can work on the
        /// playlists as well.
        /// </summary>
        public GlobalUndoRelayCommand CreateDeleteMediaItemsCommand(IEnumerable<MediaItemViewModel> mediaItems)
            => new DeleteMediaItemsCommand(mediaItems, CurrentMediaLibrary(), ContainerLocator.Container.Resolve<IPlaylistService>());

        public DeletePlaylistsCommand CreateDeletePlaylistsCommand(IEnumerable<PlaylistViewModel> playlists)
            => new DeletePlaylistsCommand(playlists, ContainerLocator.Container.Resolve<IPlaylistService>());

        /// <summary>
        /// Throws InvalidOperationException when no project is loaded, so no media command is built
        /// without a library.
        /// </summary>
        private static IProjectMediaLibrary CurrentMediaLibrary()
            => ContainerLocator.Container.Resolve<ICurrentLsProjectService>().CurrentProject?.ProjectMediaLibrary
               ?? throw new InvalidOperationException("No project loaded");
    }
}
