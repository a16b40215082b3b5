/*
 * Undoable playlist edits: adding or deleting playlists through the playlist service, and adding
 * or removing entries of one playlist. Deletions record each removed object with the index it had
 * at that moment, and undo reinserts them in reverse order, which restores the original order. The
 * entry-adding command builds its PlaylistItem objects once, in the constructor, so execute and
 * undo work on the same instances.
 */
using NorraNia.Manager;
using NorraNia.MediaItems;
using LightStreamWPFControls.ViewModel;
using TorveRia.Common;

namespace LightStreamWPFControls.Commands
{
    /// <summary>Adds a playlist with the next free id (undoable).</summary>
    public sealed class AddPlaylistCommand : GlobalUndoRelayCommand
    {
        private readonly Playlist _playlist;
        private readonly IPlaylistService _service;

        public AddPlaylistCommand(Playlist playlist, IPlaylistService service)
        {
            _playlist = playlist ?? throw new ArgumentNullException(nameof(playlist));
            _service = service ?? throw new ArgumentNullException(nameof(service));
        }

        public override string CommandName { get; set; } = "add playlist";

        public override bool CanExecute(object? parameter) => true;

        protected override void ExecuteOverride(object? parameter)
        {
            // A playlist keeps its ID only if that ID is positive and unused; otherwise it gets
            // one above the largest ID, or 1 when the service is empty. With IDs 1, 2 and 5, a new
            // or clashing playlist becomes 6. Undo does not reset the assigned ID, and a redo
            // checks it again.
            if (_playlist.ID <= 0 || _service.Playlists.Any(p => p.ID == _playlist.ID))
                _playlist.ID = _service.Playlists.Count == 0 ? 1 : _service.Playlists.Max(p => p.ID) + 1;
            _service.Playlists.Add(_playlist);
        }

        protected override void UnExecuteOverride(object? parameter) => _service.Playlists.Remove(_playlist);
    }

    /// <summary>Deletes playlists; undo puts them back at their places (undoable).</summary>
    public sealed class DeletePlaylistsCommand : GlobalUndoRelayCommand
    {
        private readonly List<Playlist> _playlists;
        private readonly IPlaylistService _service;
        private readonly List<(int Index, Playlist Playlist)> _removed = new();

        public DeletePlaylistsCommand(IEnumerable<PlaylistViewModel> playlists, IPlaylistService service)
        {
            _playlists = playlists?.Select(vm => vm.Playlist).ToList() ?? throw new ArgumentNullException(nameof(playlists));
            _service = service ?? throw new ArgumentNullException(nameof(service));
        }

        public override string CommandName { get; set; } = "delete playlists";

        public override bool CanExecute(object? parameter) => _playlists.Count > 0;

        protected override void ExecuteOverride(object? parameter)
        {
            _removed.Clear();
            foreach (var playlist in _playlists)
            {
                // A playlist not in the service is skipped. Each index is taken after earlier
                // removals: deleting B then D from [A,B,C,D] records 1 and 2, and undo inserts D
                // at 2, then B at 1.
                int index = _service.Playlists.IndexOf(playlist);
                if (index < 0) continue;
                _service.Playlists.RemoveAt(index);
                _removed.Add((index, playlist));
            }
        }

        protected override void UnExecuteOverride(object? parameter)
        {
            for (int i = _removed.Count - 1; i >= 0; i--)
                _service.Playlists.Insert(Math.Min(_removed[i].Index, _service.Playlists.Count), _removed[i].Playlist);
            _removed.Clear();
        }
    }

    /// <summary>Inserts compositions into a playlist at an index, one entry each (undoable).</summary>
    public sealed class AddMediaItemsToPlaylistCommand : GlobalUndoRelayCommand
    {
        private readonly List<PlaylistItem> _items;
        private readonly PlaylistViewModel _playlist;
        private readonly int _index;

        public AddMediaItemsToPlaylistCommand(IEnumerable<MediaItemViewModel> mediaItems, PlaylistViewModel playlist, int index)
        {
            // Each composition gets a new PlaylistItem here; view models without a MediaItem are
            // left out.
            _items = mediaItems?.Where(m => m.MediaItem != null).Select(m => new PlaylistItem(m.MediaItem!)).ToList()
                     ?? throw new ArgumentNullException(nameof(mediaItems));
            _playlist = playlist ?? throw new ArgumentNullException(nameof(playlist));
            _index = index;
        }

        public override string CommandName { get; set; } = "add to playlist";

        public override bool CanExecute(object? parameter) => _items.Count > 0;

        protected override void ExecuteOverride(object? parameter)
        {
            var list = _playlist.Playlist.PlayListItems;
            // The index is clamped into 0..Count: -1 inserts at the start, and 10 with 4 entries
            // appends at the end.
            list.InsertRange(Math.Clamp(_index, 0, list.Count), _items);
        }

        protected override void UnExecuteOverride(object? parameter)
        {
            // Undo removes exactly the items inserted, the instances made in the constructor.
            foreach (var item in _items)
                _playlist.Playlist.PlayListItems.Remove(item);
        }
    }

    /// <summary>Removes entries of a playlist; undo puts them back at their places (undoable).</summary>
    public sealed class DeletePlaylistItemsCommand : GlobalUndoRelayCommand
    {
        private readonly List<PlaylistItem> _items;
        private readonly PlaylistViewModel _playlist;
        private readonly List<(int Index, PlaylistItem Item)> _removed = new();

        public DeletePlaylistItemsCommand(IEnumerable<PlaylistItemViewModel> items, PlaylistViewModel playlist)
        {
            _items = items?.Select(i => i.Item).ToList() ?? throw new ArgumentNullException(nameof(items));
            _playlist = playlist ?? throw new ArgumentNullException(nameof(playlist));
        }

        public override string CommandName { get; set; } = "remove from playlist";

        public override bool CanExecute(object? parameter) => _items.Count > 0;

        protected override void ExecuteOverride(object? parameter)
        {
            _removed.Clear();
            var list = _playlist.Playlist.PlayListItems;
            foreach (var item in _items)
            {
                // Entries no longer in the playlist are skipped and not recorded, so undo restores
                // only what this execute removed.
                int index = list.IndexOf(item);
                if (index < 0) continue;
                list.RemoveAt(index);
                _removed.Add((index, item));
            }
        }

        protected override void UnExecuteOverride(object? parameter)
        {
            var list = _playlist.Playlist.PlayListItems;
            // Reverse order restores the original positions; Math.Min appends when the list has
            // shrunk since.
            for (int i = _removed.Count - 1; i >= 0; i--)
                list.Insert(Math.Min(_removed[i].Index, list.Count), _removed[i].Item);
            _removed.Clear();
        }
    }
}
