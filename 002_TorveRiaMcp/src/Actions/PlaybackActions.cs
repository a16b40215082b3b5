/*
 * Exposes playback as tool operations that each run their body through the dispatcher and return
 * an anonymous object describing the resulting state. Play and Stop drive the single media player,
 * GroupControl works on per-group playback through the group service and reads a fresh snapshot
 * after acting, and SetArtNetOutput talks to the engine singleton instead of an injected service.
 * Brightness values move between a control's own Minimum–Maximum range and a 0–100 percent scale
 * through the stored range arithmetic and FromRange. Bad input stops with an McpToolException
 * whose message names the problem.
 */
using TorveRia.Common.Enums;
using TorveRia.Common.Interfaces;
using TorveRia.Common.PropertyValues;
using TorveRia.Mcp.Hosting;
using TorveRia.Mcp.Permissions;
using TorveRia.Mcp.Rules;
using NorraNia;
using NorraNia.Manager;
using NorraNia.MediaItems;
using NorraNia.Models;
using NorraNia.Devices.ArtNet;
using Math = System.Math;

namespace TorveRia.Mcp.Actions
{
    /// <summary>
    /// Runs playback - the Player drive (scenes, playlists, stop), the master
    /// brightness and the group playback - on the UI thread through the
    /// dispatcher.
    /// </summary>
    public sealed class PlaybackActions : IPlaybackActions
    {
        /// <summary>
        /// Every public method wraps its work in this dispatcher's Invoke, so the player, group and
        /// project services below are only touched inside it.
        /// </summary>
        private readonly IMcpDispatcher _dispatcher;
        private readonly IMediaPlayer _player;
        private readonly IGroupPlaybackService _groups;
        private readonly ICurrentLsProjectService _projectSvc;
        private readonly IPlaylistService _playlists;
        private readonly IPropertyValueSearchService _finder;

        public PlaybackActions(IMcpDispatcher dispatcher, IMediaPlayer player,
            IGroupPlaybackService groups, ICurrentLsProjectService projectSvc,
            IPlaylistService playlists, IPropertyValueSearchService finder)
        {
            _dispatcher = dispatcher;
            _player = player;
            _groups = groups;
            _projectSvc = projectSvc;
            _playlists = playlists;
            _finder = finder;
        }

        /// <summary>The project's global brightness control, if there is one.</summary>
        private DoublePropertyValue MasterProp => _finder.FindGlobalControl("brightness")
            as DoublePropertyValue;

        /// <summary>
        /// The result carries zeros for elapsed and duration when the item has no time manager, and
        /// a null master brightness when no usable global control exists.
        /// </summary>
        public object Status() => _dispatcher.Invoke(() =>
        {
            // During blackout the current item is reported as null even if the player still holds
            // one.
            var item = _player.IsBlackout ? null : _player.GetFirstMediaItem();
            var tm = item?.TimeManagerContainer;
            var master = MasterProp;
            return new
            {
                channel = _groups.IsGroupsMode ? "by_groups" : "all_fixtures", blackout = _player.IsBlackout,
                run_status = _player.Status,
                current_item = item == null ? null
                    : new { id = item.ID, header = item.Header,
                        elapsed_seconds = tm?.Elapsed.TotalSeconds ?? 0d, duration_seconds = tm?.Duration.TotalSeconds ?? 0d },
                playlist_header = string.IsNullOrEmpty(_player.PlaylistHeader) ? null : _player.PlaylistHeader,
                master_brightness_percent = master is null ? (double?) null : FromRange(master, master.Value),
                group_blackout = _groups.Blackout,
                groups = _groups.Snapshot().Select(DescribeGroup).ToList()
            };
        });

        /// <summary>Plays a scene (by media item id) or a playlist (by id) - the
        /// Player drive buttons. A playlist plays through the player's default
        /// fade.</summary>
        public object Play(int? sceneId, int? playlistId) => _dispatcher.Invoke(() =>
        {
            // Comparing the two HasValue flags rejects both the case where neither id is given and
            // the case where both are.
            if (sceneId.HasValue == playlistId.HasValue)
                throw new McpToolException("pass exactly one of scene_id or playlist_id");
            // The project check comes before the branch, so a playlist play also fails when no
            // project is loaded, even though playlists come from the playlist service.
            var project = _projectSvc.CurrentProject
                ?? throw new McpToolException("No project loaded");
            if (sceneId.HasValue)
            {
                var item = project.ProjectMediaLibrary.FindMediaItem(sceneId.Value)
                    ?? throw new McpToolException($"Scene {sceneId.Value} not found");
                // The item is wrapped through the player's default fade before playing;
                // PlaySource.MediaLibraryComposition is passed here, while the playlist path uses PlaySource.PlaylistManager.
                _player.PlayMedia(_player.DefaultFadeMediaItem(item), PlaySource.MediaLibraryComposition, DateTime.Now);
                return new
                {
                    kind = "scene", item_id = item.ID, header = item.Header,
                    channel = _groups.IsGroupsMode ? "by_groups" : "all_fixtures"
                };
            }
            // playlistId.Value cannot throw here because the exclusive check above guarantees it
            // has a value whenever sceneId does not.
            var playlist = _playlists.Playlists.FirstOrDefault(p => p.ID == playlistId.Value)
                ?? throw new McpToolException($"Playlist {playlistId.Value} not found");
            // An empty playlist is refused before any fade wrapper is built or playback is
            // started.
            if (playlist.PlayListItems.Count == 0)
                throw new McpToolException("the playlist is empty");
            var fadePlaylist = new FadePlaylist(playlist, (Fade)_player.DefaultFade) { TimeStart = DateTime.Now };
            _player.PlayMedia(fadePlaylist, PlaySource.PlaylistManager, DateTime.Now);
            return new
            {
                kind = "playlist", item_id = playlist.ID, header = playlist.Header,
                channel = _groups.IsGroupsMode ? "by_groups" : "all_fixtures"
            };
        });

        /// <summary>Stops the Player drive output - not the group channel.</summary>
        public object Stop() => _dispatcher.Invoke(() =>
        {
            // The second argument is null, and the blackout flag in the result is read right after
            // the call returns.
            _player.StopPlay(PlaySource.PlaylistManager, null);
            return new { stopped = true, blackout = _player.IsBlackout };
        });

        /// <summary>Starts or stops the Art-Net/sACN output. Starting can fail:
        /// the reason is returned as an error instead of a started-but-dark
        /// "success".</summary>
        public object SetArtNetOutput(bool enabled) => _dispatcher.Invoke(() =>
        {
            // The engine comes from the global instance, not from the constructor's services.
            var engine = NorraNia.LSEngine.Instance.ArtNetEngine;
            // The state before the change is kept so the result can report whether the call
            // changed anything; enabling an already running output gives changed = false.
            var wasRunning = engine.Status == RunStatus.Running;
            bool running;
            if (enabled)
            {
                if (!wasRunning)
                    engine.Start();
                // The status is re-read after Start; if it is still not running, the current start
                // block from ArtNetStartRules is turned into an error code and description.
                running = engine.Status == RunStatus.Running;
                if (!running)
                {
                    var block = ArtNetStartRules.Current();
                    throw new McpToolException("Art-Net output did not start (" +
                        ArtNetOutputRules.Code(block) + "): " + ArtNetOutputRules.Describe(block));
                }
            }
            else
            {
                // Disabling mirrors enabling: Stop is only called when the engine was running, and
                // the status is read again afterwards.
                if (wasRunning)
                    engine.Stop();
                running = engine.Status == RunStatus.Running;
            }

            return new
            {
                art_net_running = running, changed = running != wasRunning,
                status = engine.Status.ToString().ToLowerInvariant(),
                universe_streams = NorraNia.ArtNet.ArtNodeOutSacn.GetTotalUniverses(),
                note = running
                    ? "DMX is going out to the converters of the project. verify_artnet_status shows the send rate, the license quota and network card issues."
                    : "Art-Net output is off: nothing is sent to the converters."
            };
        });

        /// <summary>Sets the master brightness control in 0-100 of its own
        /// range.</summary>
        public object SetMasterBrightness(double percent) => _dispatcher.Invoke(() =>
        {
            // Fails when there is no global "brightness" control or when it is not a
            // DoublePropertyValue.
            var prop = MasterProp ?? throw new McpToolException("the master brightness control is not available");
            var pct = LayerRules.ClampPercent(percent);
            // Maps the percent linearly into the control's range; with Minimum 0 and Maximum 255,
            // 50 gives 127.5.
            prop.Value = prop.Minimum + (prop.Maximum - prop.Minimum) * pct / 100d;
            // Reads the stored value back through FromRange, so 127.5 in that range reports as 50.
            return new { master_brightness_percent = FromRange(prop, prop.Value) };
        });

        /// <summary>Puts the operator surfaces on the group channel (true) or the
        /// standard Player drive (false).</summary>
        public object SetGroupMode(bool byGroups) => _dispatcher.Invoke(() =>
        {
            // The returned channel is read back from the service, not echoed from the argument.
            _groups.IsGroupsMode = byGroups;
            return new { channel = _groups.IsGroupsMode ? "by_groups" : "all_fixtures" };
        });

        /// <summary>play/pause/toggle/stop one group's playback, line up a scene
        /// or playlist, or set the group's brightness 0-100.</summary>
        public object GroupControl(string groupId, string action, string assignKind,
            int? itemId, double? brightnessPercent) => _dispatcher.Invoke<object>(() =>
        {
            // Normalising makes " Set-Brightness " match "set_brightness"; a null action becomes
            // "" and ends in the default error, unless the group id check fails first.
            var normalized = (action ?? "").Trim().ToLowerInvariant().Replace('-', '_');
            switch (normalized)
            {
                // stop_all is handled before the group id is parsed, so it needs no group_id.
                case "stop_all":
                    _groups.StopAll();
                    return new { action = normalized, groups = _groups.Snapshot().Select(DescribeGroup).ToList() };
            }

            var id = ParseGroupId(groupId);
            // The group must appear in the current playback snapshot, not just exist as a fixture
            // group.
            var group = _groups.Snapshot().FirstOrDefault(g => g.Id == id)
                ?? throw new McpToolException($"group '{groupId}' is not a playback target (fixture_group_list / playback_status list them)");
            switch (normalized)
            {
                case "play": _groups.Play(id); break;
                case "pause": _groups.Pause(id); break;
                case "toggle": _groups.TogglePlay(id); break;
                case "stop": _groups.Stop(id); break;
                case "set_brightness":
                    if (!brightnessPercent.HasValue)
                        throw new McpToolException("brightness_percent is required for set_brightness");
                    // The clamped percent is scaled to a 0–1 float, so 75 is passed as 0.75.
                    _groups.SetBrightness(id, (float)(LayerRules.ClampPercent(brightnessPercent.Value) / 100.0));
                    break;
                case "assign":
                    // Kind None clears the assignment without an item id; GetValueOrDefault then
                    // passes 0.
                    var kind = TriggerRules.ParseAssignKind(assignKind);
                    if (kind != GroupPlaybackKind.None && itemId is null)
                        throw new McpToolException("item_id (scene or playlist id) is required for assign");
                    // The item must be offered by the service's Options list with the same kind
                    // and id.
                    if (kind != GroupPlaybackKind.None && !_groups.Options()
                        .Any(o => o.Kind == kind && o.ItemId == itemId.Value))
                        throw new McpToolException($"{TriggerRules.AssignKindName(kind)} {itemId} is not available for assignment");
                    _groups.Assign(id, kind, itemId.GetValueOrDefault(), true);
                    break;
                default:
                    throw new McpToolException("action must be one of: play, pause, toggle, stop, stop_all, assign, set_brightness");
            }

            // A fresh snapshot shows the effect of the action; if the group is no longer listed,
            // the pre-action snapshot is returned.
            var refreshed = _groups.Snapshot().FirstOrDefault(g => g.Id == id) ?? group;
            return new { action = normalized, group = DescribeGroup(refreshed) };
        });

        /// <summary>The group id a tool refers to: "ungrouped" or a group's id.</summary>
        internal static Guid ParseGroupId(string groupId)
        {
            // Null, empty and whitespace ids are all rejected here.
            if (string.IsNullOrWhiteSpace(groupId))
                throw new McpToolException("group_id is required");
            // The word "ungrouped" is matched after trimming and without regard to case.
            if (string.Equals(groupId.Trim(), "ungrouped", StringComparison.OrdinalIgnoreCase))
                return GroupFixturesManager.UngroupedId;
            // Any other text must parse as a Guid after trimming; the "N" form written by
            // DescribeGroup parses back.
            if (!Guid.TryParse(groupId.Trim(), out var id))
                throw new McpToolException("group_id must be a group id from fixture_group_list or 'ungrouped'");
            return id;
        }

        /// <summary>
        /// Ids are written in "N" form, 32 hex digits without hyphens; the item id is null when
        /// nothing is assigned, the duration is null for infinite playback, and a brightness of
        /// 0.756 reports as 75.6.
        /// </summary>
        private static object DescribeGroup(GroupPlaybackSnapshot g) => new
        {
            id = g.Id.ToString("N"), name = g.Name, ungrouped = g.IsUngrouped, fixtures = g.FixtureCount,
            assigned = TriggerRules.AssignKindName(g.Kind),
            assigned_item_id = g.Kind == GroupPlaybackKind.None ? (int?) null : g.ItemId,
            assigned_header = g.ItemHeader, playing = g.IsPlaying, paused = g.IsPaused,
            elapsed_seconds = g.ElapsedSeconds,
            duration_seconds = g.Infinite ? (double?) null : g.DurationSeconds,
            brightness_percent = Math.Round(g.Brightness * 100.0, 1)
        };

        /// <summary>The 0-100 value of a control's own range.</summary>
        private static double FromRange(DoublePropertyValue prop, double value)
        {
            // A zero or negative range returns the raw value unscaled; otherwise Minimum 0,
            // Maximum 2 and value 1.5 give 75.
            var range = prop.Maximum - prop.Minimum;
            return range <= 0 ? value : Math.Round((value - prop.Minimum) / range * 100.0, 3);
        }
    }
}
