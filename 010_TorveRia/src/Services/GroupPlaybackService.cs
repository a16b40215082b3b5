/*
 * Keeps per-target playback state for the project's fixture groups plus one ungrouped target, and
 * turns it into snapshots and pickable options. Targets() is recomputed from the current project
 * on each use, while each TargetState lives in _states, created on first touch by State() and kept
 * across calls. Every mutating call changes state under _gate and then bumps Stamp through Touch,
 * so a reader can poll Stamp and fetch Snapshot() only when it moved. Elapsed time is not stored
 * while playing: it is derived from StartedAt when a snapshot is built and frozen into
 * PausedElapsed on pause.
 */
using TorveRia.Common.Enums;
using TorveRia.Common.Interfaces;
using NorraNia.Manager;
using NorraNia.MediaItems;
using NorraNia.Models;
using NorraNia.Patch;

namespace TorveRia.Services;

/// <summary>
/// Playback per fixture group ("by groups" mode): each target keeps what is assigned to it (a
/// scene, playlist or colour), whether it plays or pauses, since when, and its brightness. The
/// targets are the project's fixture groups plus the ungrouped fixtures. Stand-in part: putting
/// the content on the group's pixels is the render engine's output, which does not run here.
/// </summary>
public sealed class GroupPlaybackService : IGroupPlaybackService
{
    /// <summary>The target that stands for the fixtures in no group.</summary>
    public static readonly Guid UngroupedId = GroupFixturesManager.UngroupedId;

    /// <summary>
    /// Read afresh by Targets, Composition and Options, so a project switch shows on the next call.
    /// </summary>
    private readonly ICurrentLsProjectService _current;
    private readonly IPlaylistService _playlists;
    /// <summary>
    /// Guards _states and the TargetState objects in it; Touch runs outside it.
    /// </summary>
    private readonly object _gate = new();
    /// <summary>
    /// Keyed by target id; entries are added lazily by State and not removed here, so an assignment
    /// stays as long as the id is asked for.
    /// </summary>
    private readonly Dictionary<Guid, TargetState> _states = new();
    /// <summary>
    /// Bumped by Touch without holding _gate, hence Interlocked for the write and Volatile for the
    /// read.
    /// </summary>
    private int _stamp;
    private bool _isGroupsMode;
    private bool _blackout;

    public GroupPlaybackService(ICurrentLsProjectService current, IPlaylistService playlists)
    {
        _current = current;
        _playlists = playlists;
    }

    /// <summary>
    /// Callers keep an earlier value and compare; any difference means some state or flag changed
    /// since.
    /// </summary>
    public int Stamp => Volatile.Read(ref _stamp);

    /// <summary>
    /// The mode and blackout flags are only stored here; setting either, even to its current value,
    /// advances Stamp.
    /// </summary>
    public bool IsGroupsMode
    {
        get => _isGroupsMode;
        set { _isGroupsMode = value; Touch(); }
    }

    public bool Blackout
    {
        get => _blackout;
        set { _blackout = value; Touch(); }
    }

    private void Touch() => Interlocked.Increment(ref _stamp);

    /// <summary>
    /// Kind None means nothing assigned; ItemId is read as a composition id for Scene and a
    /// playlist ID for Playlist. Brightness starts at full (1).
    /// </summary>
    private sealed class TargetState
    {
        public string? Name;
        public GroupPlaybackKind Kind;
        public int ItemId;
        public bool IsPlaying;
        public bool IsPaused;
        /// <summary>
        /// UTC; on resume it is shifted back by the paused time, so now minus StartedAt is always
        /// the play time so far.
        /// </summary>
        public DateTime StartedAt;
        public TimeSpan PausedElapsed;
        public float Brightness = 1f;
    }

    /// <summary>The project's groups as (id, name, colour, fixture count); the ungrouped target comes first.</summary>
    private IEnumerable<(Guid Id, string Name, string ColorHex, int FixtureCount, bool Ungrouped)> Targets()
    {
        ILSProject? project = _current.CurrentProject;
        List<GroupFixture> groups = project?.GroupFixturesManager?.Groups.OfType<GroupFixture>().ToList() ?? new();
        // Fixtures in several groups count once: with groups of 3 and 4 fixtures sharing one,
        // grouped is 6, and with 10 patched fixtures the ungrouped target reports 4.
        int grouped = groups.SelectMany(g => g.Fixtures).Distinct().Count();
        // Without a PatchManager the total falls back to the grouped count, so the ungrouped
        // target reports 0; Math.Max keeps it from going negative.
        int all = project?.Patch is PatchManager patch ? patch.Elements.Count() : grouped;
        yield return (UngroupedId, "Ungrouped", "#808080", Math.Max(0, all - grouped), true);
        foreach (GroupFixture group in groups)
            yield return (group.Id, group.Header, group.ColorHex, group.Fixtures.Count, false);
    }

    private TargetState State(Guid id)
    {
        if (!_states.TryGetValue(id, out TargetState? state))
            _states[id] = state = new TargetState();
        return state;
    }

    private IMediaItemComposition? Composition(int id) => _current.CurrentProject?.ProjectMediaLibrary?.FindMediaItem(id);

    public IReadOnlyList<GroupPlaybackSnapshot> Snapshot()
    {
        lock (_gate)
        {
            List<GroupPlaybackSnapshot> list = new();
            foreach (var target in Targets())
            {
                TargetState s = State(target.Id);
                // Only the lookup matching Kind is tried, so a Color target gets neither item nor
                // playlist and reports duration 0 and an empty header.
                IMediaItemComposition? item = s.Kind == GroupPlaybackKind.Scene ? Composition(s.ItemId) : null;
                Playlist? playlist = s.Kind == GroupPlaybackKind.Playlist ? _playlists.Playlists.FirstOrDefault(p => p.ID == s.ItemId) : null;
                TimeSpan duration = item?.TimeManagerContainer?.Duration ?? playlist?.TotalDuration ?? TimeSpan.Zero;
                // Paused shows the frozen time, playing the live time, anything else 0; a target
                // paused at 30 s keeps reporting 30 s until resumed.
                TimeSpan elapsed = s.IsPaused ? s.PausedElapsed : s.IsPlaying ? DateTime.UtcNow - s.StartedAt : TimeSpan.Zero;
                list.Add(new GroupPlaybackSnapshot(
                    target.Id, s.Name ?? target.Name, target.ColorHex, target.Ungrouped, target.FixtureCount,
                    s.Kind, s.ItemId, item?.Header ?? playlist?.Header ?? "", s.IsPlaying, s.IsPaused,
                    elapsed.TotalSeconds, duration.TotalSeconds, s.Kind == GroupPlaybackKind.Color, s.Brightness));
            }
            return list;
        }
    }

    public IReadOnlyList<GroupPlaybackOption> Options()
    {
        IProjectMediaLibrary? library = _current.CurrentProject?.ProjectMediaLibrary;
        // Null compositions are skipped; with no media library the scene list is empty rather than
        // null.
        IEnumerable<GroupPlaybackOption> scenes = library?.MediaItemCompositions
            .Where(c => c != null)
            .Select(c => new GroupPlaybackOption(GroupPlaybackKind.Scene, c.ID, c.Header, c.TimeManagerContainer?.Duration.TotalSeconds ?? 0)) ?? [];
        IEnumerable<GroupPlaybackOption> playlists = _playlists.Playlists
            .Select(p => new GroupPlaybackOption(GroupPlaybackKind.Playlist, p.ID, p.Header, p.TotalDuration.TotalSeconds, p.PlayListItems.Count));
        // Scenes come first, then playlists; this reads without _gate since it touches no target
        // state.
        return scenes.Concat(playlists).ToList();
    }

    public void Play(Guid targetId)
    {
        lock (_gate)
        {
            TargetState s = State(targetId);
            // With nothing assigned there is nothing to play, and no stamp change.
            if (s.Kind == GroupPlaybackKind.None) return;
            // Resuming after 30 s of play sets StartedAt to now minus 30 s, so elapsed continues
            // from 30 s; starting fresh sets it to now; an already playing target keeps its start.
            if (s.IsPaused) s.StartedAt = DateTime.UtcNow - s.PausedElapsed;
            else if (!s.IsPlaying) s.StartedAt = DateTime.UtcNow;
            s.IsPlaying = true;
            s.IsPaused = false;
        }
        Touch();
    }

    public void Pause(Guid targetId)
    {
        lock (_gate)
        {
            TargetState s = State(targetId);
            // Only a playing target can be paused; the time played so far is frozen here.
            if (!s.IsPlaying) return;
            s.PausedElapsed = DateTime.UtcNow - s.StartedAt;
            s.IsPlaying = false;
            s.IsPaused = true;
        }
        Touch();
    }

    public void TogglePlay(Guid targetId)
    {
        bool playing;
        // The flag is read under the lock, then Play or Pause takes the lock again on its own.
        lock (_gate) playing = State(targetId).IsPlaying;
        if (playing) Pause(targetId);
        else Play(targetId);
    }

    public void Stop(Guid targetId)
    {
        lock (_gate)
        {
            TargetState s = State(targetId);
            // Kind and ItemId are kept, so a later Play starts the same item from zero.
            s.IsPlaying = false;
            s.IsPaused = false;
            s.PausedElapsed = TimeSpan.Zero;
        }
        Touch();
    }

    public void StopAll()
    {
        lock (_gate)
        {
            // Only targets that already have state are stopped; keys are copied first, and the
            // nested lock in Stop is fine since the same thread holds it. Each Stop bumps Stamp
            // once.
            foreach (Guid id in _states.Keys.ToList()) Stop(id);
        }
    }

    public void SetBrightness(Guid targetId, float brightness)
    {
        // Out-of-range values are clamped: 1.5 becomes 1 and -0.2 becomes 0.
        lock (_gate) State(targetId).Brightness = Math.Clamp(brightness, 0f, 1f);
        Touch();
    }

    public bool Rename(Guid targetId, string name)
    {
        if (string.IsNullOrWhiteSpace(name)) return false;
        lock (_gate)
        {
            // Unlike the other calls, Rename accepts only ids of current targets; blank names are
            // refused and the stored name is trimmed.
            if (!Targets().Any(t => t.Id == targetId)) return false;
            State(targetId).Name = name.Trim();
        }
        Touch();
        return true;
    }

    public void Assign(Guid targetId, GroupPlaybackKind kind, int itemId, bool autoPlay = true)
    {
        lock (_gate)
        {
            TargetState s = State(targetId);
            // Both play flags are cleared, so an autoplay Play takes the not-playing path and
            // starts the new item at zero.
            s.Kind = kind;
            s.ItemId = itemId;
            s.IsPlaying = false;
            s.IsPaused = false;
        }
        if (autoPlay) Play(targetId);
        else Touch();
    }

    /// <summary>Thumbnails are drawn by the preview renderer, which does not run here.</summary>
    public byte[]? Thumbnail(GroupPlaybackKind kind, int itemId) => null;
}
