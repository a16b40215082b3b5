using System.Runtime.CompilerServices;
using NorraNia.Manager;
using NorraNia.MediaItems;

namespace LightStreamWPFControls.ViewModel
{
    /// <summary>The Playlists panel: one view model per playlist, in the service's order.</summary>
    public class PlaylistManagerViewModel
    {
        private readonly IPlaylistService _service;
        private readonly ConditionalWeakTable<Playlist, PlaylistViewModel> _viewModels = new();

        public PlaylistManagerViewModel(IPlaylistService service) => _service = service;

        public IPlaylistService Service => _service;

        public IReadOnlyList<PlaylistViewModel> PlaylistViewModels
            => _service.Playlists.Select(p => _viewModels.GetValue(p, x => new PlaylistViewModel(x))).ToList();
    }

    /// <summary>A playlist in the panel; its items follow the playlist's entries.</summary>
    public class PlaylistViewModel
    {
        private readonly ConditionalWeakTable<PlaylistItem, PlaylistItemViewModel> _items = new();

        public PlaylistViewModel(Playlist playlist) => Playlist = playlist;

        public Playlist Playlist { get; }

        public IReadOnlyList<PlaylistItemViewModel> PlaylistItems
            => Playlist.PlayListItems.Select(i => _items.GetValue(i, x => new PlaylistItemViewModel(x))).ToList();
    }

    /// <summary>One entry of a playlist in the panel.</summary>
    public class PlaylistItemViewModel
    {
        public PlaylistItemViewModel(PlaylistItem item) => Item = item;

        public PlaylistItem Item { get; }
    }
}
