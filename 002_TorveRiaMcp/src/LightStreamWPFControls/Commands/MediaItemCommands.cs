/*
 * Undoable changes to the project's media library: adding one composition, and deleting several
 * together with every playlist entry that refers to them. The delete command records each removal
 * with its index, in the library and in the playlists alike. Undo replays these records backwards,
 * so every item returns to its former position.
 */
using NorraNia.Manager;
using NorraNia.MediaItems;
using LightStreamWPFControls.ViewModel;
using TorveRia.Common;
using TorveRia.Common.Interfaces;

namespace LightStreamWPFControls.Commands
{
    /// <summary>Adds a composition to the project's media library (undoable).</summary>
    public sealed class AddMediaItemCommand : GlobalUndoRelayCommand
    {
        private readonly IMediaItemComposition _item;
        private readonly IProjectMediaLibrary _library;

        public AddMediaItemCommand(IMediaItemComposition item, IProjectMediaLibrary library)
        {
            _item = item ?? throw new ArgumentNullException(nameof(item));
            _library = library ?? throw new ArgumentNullException(nameof(library));
        }

        public override string CommandName { get; set; } = "add composition";

        public override bool CanExecute(object? parameter) => true;

        protected override void ExecuteOverride(object? parameter) => _library.MediaItemCompositions.Add(_item);

        protected override void UnExecuteOverride(object? parameter) => _library.MediaItemCompositions.Remove(_item);
    }

    /// <summary>
    /// Deletes compositions from the media library together with their playlist entries; undo restores both
    /// at their places.
    /// </summary>
    public sealed class DeleteMediaItemsCommand : GlobalUndoRelayCommand
    {
        private readonly List<IMediaItemComposition> _items;
        private readonly IProjectMediaLibrary _library;
        private readonly IPlaylistService _playlists;
        private readonly List<(int Index, IMediaItemComposition Item)> _removed = new();
        private readonly List<(Playlist Playlist, int Index, PlaylistItem Item)> _removedEntries = new();

        /// <summary>
        /// View models without a MediaItem are dropped here, so CanExecute can be false even for a
        /// non-empty selection. A null playlist service is accepted; the playlist pass is then
        /// skipped.
        /// </summary>
        public DeleteMediaItemsCommand(IEnumerable<MediaItemViewModel> items, IProjectMediaLibrary library, IPlaylistService playlists)
        {
            _items = items?.Where(vm => vm.MediaItem != null).Select(vm => vm.MediaItem!).ToList()
                     ?? throw new ArgumentNullException(nameof(items));
            _library = library ?? throw new ArgumentNullException(nameof(library));
            _playlists = playlists;
        }

        public override string CommandName { get; set; } = "delete compositions";

        public override bool CanExecute(object? parameter) => _items.Count > 0;

        protected override void ExecuteOverride(object? parameter)
        {
            _removed.Clear();
            _removedEntries.Clear();
            foreach (var item in _items)
            {
                // A composition not in the library is skipped; otherwise it is stopped before
                // removal. The recorded index is its position after earlier removals, which is
                // what the reverse-order undo needs.
                int index = _library.MediaItemCompositions.IndexOf(item);
                if (index < 0) continue;
                item.Stop();
                _library.MediaItemCompositions.RemoveAt(index);
                _removed.Add((index, item));
            }
            // Each playlist is scanned from its last entry down, so removing an entry does not
            // shift the indexes still to be visited. An entry matches when its MediaItem is any of
            // the requested compositions, whether it was found in the library or not.
            foreach (var playlist in _playlists?.Playlists ?? Array.Empty<Playlist>())
            {
                for (int i = playlist.PlayListItems.Count - 1; i >= 0; i--)
                {
                    var entry = playlist.PlayListItems[i];
                    if (!_items.Contains(entry.MediaItem)) continue;
                    playlist.PlayListItems.RemoveAt(i);
                    _removedEntries.Add((playlist, i, entry));
                }
            }
        }

        protected override void UnExecuteOverride(object? parameter)
        {
            // Library items come back before playlist entries, each list in reverse order;
            // Math.Min appends when a recorded index is past the list's current end.
            for (int i = _removed.Count - 1; i >= 0; i--)
                _library.MediaItemCompositions.Insert(Math.Min(_removed[i].Index, _library.MediaItemCompositions.Count), _removed[i].Item);
            for (int i = _removedEntries.Count - 1; i >= 0; i--)
            {
                var (playlist, index, entry) = _removedEntries[i];
                playlist.PlayListItems.Insert(Math.Min(index, playlist.PlayListItems.Count), entry);
            }
            _removed.Clear();
            _removedEntries.Clear();
        }
    }
}
