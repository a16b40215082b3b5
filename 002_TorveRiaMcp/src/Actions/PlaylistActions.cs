/*
 * Serves the playlist tools by running every public method's body through _dispatcher.Invoke, so
 * the playlist service, the Main window's view models and GlobalCommands.CommandsManager are only
 * touched inside the dispatcher. Reads build anonymous result objects from the Playlist instances.
 * Changes first resolve their target: FindPlaylist for a single playlist, or a match on the Main
 * window's playlist view models. They then build one command and execute it. Batch methods return
 * a zero count without running a command when their input is null or empty, and throw
 * McpToolException above 500 entries.
 */
using TorveRia.Common;
using TorveRia.Common.Calendar;
using TorveRia.Common.Interfaces;
using TorveRia.Mcp.Hosting;
using TorveRia.Mcp.Permissions;
using NorraNia.Commands;
using NorraNia.Manager;
using NorraNia.MediaItems;
using LightStreamWPFControls.Commands;
using LightStreamWPFControls.ViewModel;
using NorraNia.Factories;

namespace TorveRia.Mcp.Actions;

/// <summary>
/// Playlist tools. Reads go to the playlist service. Every change runs as an undoable command through
/// <see cref="CommandsManager"/> on the UI thread. Additions and removals work on the
/// <see cref="PlaylistViewModel"/> of <c>MainWindowViewModel.PlaylistManagerViewmodel</c>, which holds the
/// playlist's own <c>PlaylistItems</c>: <see cref="AddMediaItemsToPlaylistCommand"/> for additions and
/// <see cref="DeletePlaylistItemsCommand"/> for removals.
/// </summary>
public sealed class PlaylistActions : IPlaylistActions
{
    private readonly IMcpDispatcher _dispatcher;
    private readonly IPlaylistService _playlistService;
    private readonly ICalendarEventService _calendarEventService;
    private readonly IMediaItemsService _mediaItemsService;
    private readonly ICommandFactory _commandFactory;

    public PlaylistActions(IMcpDispatcher dispatcher, IPlaylistService playlistService,
        ICalendarEventService calendarEventService, IMediaItemsService mediaItemsService,
        ICommandFactory commandFactory)
    {
        _dispatcher = dispatcher;
        _playlistService = playlistService;
        _calendarEventService = calendarEventService;
        _mediaItemsService = mediaItemsService;
        _commandFactory = commandFactory;
    }

    public object List() => _dispatcher.Invoke(() =>
    {
        // A null Header becomes an empty name, and a null PlayListItems list counts as 0 items.
        var playlists = _playlistService.Playlists.Select(p => new
        {
            playlistId = p.ID,
            name = p.Header ?? string.Empty,
            itemCount = p.PlayListItems?.Count ?? 0,
            totalDurationSeconds = p.TotalDuration.TotalSeconds
        }).ToList<object>();
        // The cast makes the lambda return object, so Invoke is inferred with object. The methods
        // further down name Invoke<object> explicitly instead.
        return (object)new { playlists, count = playlists.Count };
    });

    public object Get(int playlistId) => _dispatcher.Invoke(() =>
    {
        Playlist playlist = FindPlaylist(playlistId);
        // index is the item's position in PlayListItems, and RemoveItems takes positions as well.
        // An item without a MediaItem reports mediaItemId -1 and an empty name.
        var items = playlist.PlayListItems.Select((pi, idx) => new
        {
            index = idx,
            mediaItemId = pi.MediaItem?.ID ?? -1,
            name = pi.MediaItem?.Header ?? string.Empty,
            repetitionCount = pi.RepetitionCount,
            timeStartSeconds = pi.TimeStart.TotalSeconds,
            timeEndSeconds = pi.TimeEnd.TotalSeconds
        }).ToList<object>();
        return (object)new
        {
            playlistId = playlist.ID,
            name = playlist.Header ?? string.Empty,
            random = playlist.Random,
            totalDurationSeconds = playlist.TotalDuration.TotalSeconds,
            items
        };
    });

    public object Create(string? name) => _dispatcher.Invoke(() =>
    {
        // A null, empty or whitespace-only name falls back to "Playlist".
        var playlist = new Playlist { Header = string.IsNullOrWhiteSpace(name) ? "Playlist" : name! };
        var command = new AddPlaylistCommand(playlist, _playlistService);
        GlobalCommands.CommandsManager.Execute(command);
        // ID and Header are read after the command has executed.
        return (object)new { playlistId = playlist.ID, name = playlist.Header };
    });

    public object Delete(int[] playlistIds) => _dispatcher.Invoke<object>(() =>
    {
        if (playlistIds is null || playlistIds.Length == 0) return new { deleted = 0 };
        if (playlistIds.Length > 500)
            throw new McpToolException("max 500 ids per call", "playlistIds");
        // Duplicate ids collapse, and ids with no matching view model are ignored. For example,
        // [3, 3, 9] with only playlist 3 present deletes one playlist and reports deleted 1.
        var ids = playlistIds.ToHashSet();
        var playlistViewModels = MainWindowViewModel.Instance.PlaylistManagerViewmodel.PlaylistViewModels
            .Where(vm => ids.Contains(vm.Playlist.ID)).ToList();
        // When nothing matches, no command is created or executed.
        if (playlistViewModels.Count == 0) return new { deleted = 0 };
        DeletePlaylistsCommand command = _commandFactory.CreateDeletePlaylistsCommand(playlistViewModels);
        GlobalCommands.CommandsManager.Execute(command);
        return new { deleted = playlistViewModels.Count };
    });

    public object AddItems(int playlistId, int[] mediaItemIds) => _dispatcher.Invoke<object>(() =>
    {
        if (mediaItemIds is null || mediaItemIds.Length == 0) return new { added = 0 };
        if (mediaItemIds.Length > 500)
            throw new McpToolException("max 500 mediaItemIds per call", "mediaItemIds");
        Playlist playlist = FindPlaylist(playlistId);
        // The view model is matched by reference to the Playlist instance returned from the
        // service, not by ID.
        var playlistViewModel = MainWindowViewModel.Instance.PlaylistManagerViewmodel.PlaylistViewModels
                .FirstOrDefault(vm => vm.Playlist == playlist)
            ?? throw new McpToolException($"PlaylistViewModel for playlist {playlistId} not found in MainWindowViewModel.");

        // Media items are taken in the order of _mediaItemsService.Items, not the order of
        // mediaItemIds. Entries without a MediaItem and ids that match nothing are skipped, so
        // added can be smaller than the input length.
        var idSet = mediaItemIds.ToHashSet();
        var mediaItems = _mediaItemsService.Items
            .Where(vm => vm.MediaItem is not null && idSet.Contains(vm.MediaItem.ID))
            .ToList();
        if (mediaItems.Count == 0) return new { added = 0 };

        // The insertion index is the current item count, so the new items are appended after the
        // existing ones.
        var command = new AddMediaItemsToPlaylistCommand(mediaItems, playlistViewModel,
            playlistViewModel.PlaylistItems.Count);
        GlobalCommands.CommandsManager.Execute(command);
        return new { added = mediaItems.Count };
    });

    public object RemoveItems(int playlistId, int[] indexes) => _dispatcher.Invoke<object>(() =>
    {
        if (indexes is null || indexes.Length == 0) return new { removed = 0 };
        if (indexes.Length > 500)
            throw new McpToolException("max 500 indexes per call", "indexes");
        Playlist playlist = FindPlaylist(playlistId);
        PlaylistViewModel playlistViewModel = MainWindowViewModel.Instance.PlaylistManagerViewmodel.PlaylistViewModels
                .FirstOrDefault(vm => vm.Playlist == playlist)
            ?? throw new McpToolException($"PlaylistViewModel for playlist {playlistId} not found.");

        var itemsToRemove = new List<PlaylistItemViewModel>();
        // Duplicates are dropped and indexes outside 0..Count-1 are skipped, so itemsToRemove runs
        // from the highest position to the lowest. For example, [1, 5, 1, -2] on a 3-item playlist
        // removes only index 1 and reports removed 1.
        foreach (int idx in indexes.Distinct().OrderByDescending(i => i))
        {
            if (idx < 0 || idx >= playlistViewModel.PlaylistItems.Count) continue;
            itemsToRemove.Add(playlistViewModel.PlaylistItems[idx]);
        }
        if (itemsToRemove.Count == 0) return new { removed = 0 };
        var command = new DeletePlaylistItemsCommand(itemsToRemove, playlistViewModel);
        GlobalCommands.CommandsManager.Execute(command);
        return new { removed = itemsToRemove.Count };
    });

    public object Rename(int playlistId, string newName) => _dispatcher.Invoke(() =>
    {
        // A blank name is rejected before the playlist lookup, so this error wins over "not
        // found".
        if (string.IsNullOrWhiteSpace(newName))
            throw new McpToolException("newName is required", "newName");
        var playlist = FindPlaylist(playlistId);
        var command = new SetNameCommand(playlist, newName);
        GlobalCommands.CommandsManager.Execute(command);
        // The returned name is the Header as it stands after SetNameCommand has run.
        return (object)new { playlistId = playlist.ID, name = playlist.Header };
    });

    /// <summary>
    /// The first playlist with a matching ID is used. If none matches, McpToolException is thrown,
    /// and it leaves the dispatcher call of the calling method.
    /// </summary>
    private Playlist FindPlaylist(int id) =>
        _playlistService.Playlists.FirstOrDefault(p => p.ID == id)
        ?? throw new McpToolException($"Playlist {id} not found");
}
