using LightStreamWPFControls.Commands;
using LightStreamWPFControls.ViewModel;
using TorveRia.Common;
using TorveRia.Common.Interfaces;

namespace NorraNia.Factories
{
    public partial interface ICommandFactory
    {
        /// <summary>Adds a composition to the current project's media library.</summary>
        GlobalUndoRelayCommand CreateAddMediaItemCommand(IMediaItemComposition mediaItem, bool redraw);

        /// <summary>Deletes compositions (and their playlist entries) from the current project.</summary>
        GlobalUndoRelayCommand CreateDeleteMediaItemsCommand(IEnumerable<MediaItemViewModel> mediaItems);

        DeletePlaylistsCommand CreateDeletePlaylistsCommand(IEnumerable<PlaylistViewModel> playlists);
    }
}
