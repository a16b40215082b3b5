/*
 * Plays pre-rendered lighting cues into 512-channel universe buffers and mixes several groups into
 * each frame. Cue files are decoded once into a flat frame-by-universe buffer held by CueData,
 * either in a memory-mapped temp file or, as a fallback, in an array. GroupPlayback ties a cue to
 * a group id and tracks a start time and a linear fade weight. A patch parsed from JSON says which
 * channel ranges of which universes each group writes. RenderFrame picks each playback's frame
 * from elapsed time and writes its ranges into shared per-universe buffers, with every public
 * member serialised by one lock.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.MemoryMappedFiles;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;

namespace LightStreamCuePlayer;

/// <summary>
/// Keeps playbacks from two sources. Groups loaded per composition own their cue and dispose it.
/// Cues in a pool keyed by id are borrowed by groups without ownership. A playback sits in _groups
/// while active and moves to _fadingOut when turned off with a fade, where it stays until its
/// weight reaches zero.
/// </summary>
public sealed class CueRuntime : ICueRuntime, IDisposable
{
    private const int UniverseSize = 512;
    /// <summary>
    /// Each stored packet is 18 header bytes followed by the 512 channel bytes; decoding keeps only
    /// the last 512.
    /// </summary>
    private const int ArtNetPacketSize = 530;
    private const int CueHeaderSize = 1024;
    /// <summary>
    /// Group id given highest-takes-precedence mixing in RenderAllGroups; every comparison against
    /// it ignores case.
    /// </summary>
    private const string AllGroupId = "all";

    private readonly object _sync = new();
    /// <summary>
    /// Active playbacks, at most one per group id, with keys compared ignoring case.
    /// </summary>
    private readonly Dictionary<string, GroupPlayback> _groups = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, GroupPatchMap> _patchMapByGroup = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Cues registered by LoadCue; PlayCueOnGroup plays them without taking ownership, so only the
    /// pool's unload and Dispose paths dispose them.
    /// </summary>
    private readonly Dictionary<string, CueData> _cuePool = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Playbacks no longer in _groups that are still fading; RenderFrame drops each one once its
    /// weight is zero.
    /// </summary>
    private readonly List<GroupPlayback> _fadingOut = new();
    /// <summary>
    /// Universe id mapped to a 512-byte channel buffer, created lazily by RenderPlayback, zeroed at
    /// the start of every frame and handed directly to the caller of RenderFrame.
    /// </summary>
    private readonly Dictionary<int, byte[]> _outputBuffers = new();

    private bool _blackout;

    /// <summary>
    /// Decodes one cue file per group of the track and installs a playback for each group that owns
    /// its cue; the new playbacks stay silent until GroupOn.
    /// </summary>
    public void LoadComposition(string compositionId, CueTrack cueTrack)
    {
        if (string.IsNullOrWhiteSpace(compositionId))
            throw new ArgumentException("compositionId is required");

        if (cueTrack == null)
            throw new ArgumentNullException(nameof(cueTrack));

        if (cueTrack.FrameRate <= 0)
            throw new ArgumentOutOfRangeException("FrameRate");

        // Decoding runs inside the lock, so rendering waits until every file is read; if one file
        // throws, groups handled before it have already been replaced.
        lock (_sync)
        {
            foreach (var (groupId, cuePath) in cueTrack.GroupCueFiles)
            {
                var cue = CueFileDecoder.ReadCueFile(cuePath, cueTrack.FrameRate, cueTrack.Loop);

                // A group that is already loaded is replaced without a fade, and its old cue is
                // disposed only when the playback owned it, since a pooled cue must stay usable in
                // the pool.
                if (_groups.TryGetValue(groupId, out var existing) && existing.OwnsCue)
                    existing.Cue.Dispose();

                _groups[groupId] = new GroupPlayback(compositionId, groupId, cue, ownsCue: true);
            }
        }
    }

    /// <summary>
    /// Parses a FixturesExport json (patch contains Fixtures, Groups).
    /// For each Fixture builds a precomputed map: universeId → list of channel ranges (0-based, offset by -1 from Address).
    /// Adjacent ranges within the same universe are merged to minimize memcpy calls.
    /// </summary>
    public void SetPatch(string json)
    {
        if (string.IsNullOrWhiteSpace(json))
            throw new ArgumentException("Patch json is empty", nameof(json));

        // Parsing and map building happen outside the lock, and the live maps are swapped only at
        // the end, so a parse failure leaves the previous patch in place.
        var exportModel = JsonSerializer.Deserialize<FixturesExportModel>(json)
                          ?? throw new InvalidOperationException("Patch json parse failed");

        // ToDictionary throws on duplicate fixture ids (compared ignoring case), which aborts the
        // whole patch.
        var fixtureById = exportModel.Fixtures.ToDictionary(f => f.Id, StringComparer.OrdinalIgnoreCase);
        var patchMapByGroup = new Dictionary<string, GroupPatchMap>(StringComparer.OrdinalIgnoreCase);

        foreach (var groupModel in exportModel.Groups)
        {
            var rangesPerUniverse = new Dictionary<int, List<Range512>>();

            foreach (var fixtureId in groupModel.Fixtures)
            {
                // Group entries naming a fixture that is absent from the export are ignored.
                if (!fixtureById.TryGetValue(fixtureId, out var fixture)) continue;
                foreach (var assignment in fixture.Patch)
                {
                    // Assignments with a negative universe, a non-positive address or a
                    // non-positive channel count contribute nothing.
                    if (assignment.Universe < 0 || assignment.Address <= 0 || assignment.Channels <= 0)
                        continue;

                    var start = assignment.Address - 1; // shift from 1-based to 0-based
                    var endEx = start + assignment.Channels;
                    if (endEx <= 0 || start >= UniverseSize)
                        continue;

                    if (start < 0) start = 0;
                    // Clips at the universe end: Address 510 with 6 channels gives start 509 and
                    // endEx 515, clipped to 512, so the range is 509..511 with length 3.
                    if (endEx > UniverseSize) endEx = UniverseSize;
                    if (endEx <= start) continue;

                    if (!rangesPerUniverse.TryGetValue(assignment.Universe, out var ranges))
                    {
                        ranges = new List<Range512>(capacity: 8);
                        rangesPerUniverse[assignment.Universe] = ranges;
                    }
                    ranges.Add(new Range512(start, endEx - start));
                }
            }

            // Merge adjacent ranges per universe and assemble final map
            var universes = new UniversePatch[rangesPerUniverse.Count];
            var idx = 0;
            foreach (var (universeId, ranges) in rangesPerUniverse)
            {
                // Overlapping or touching fixture ranges collapse into one range, which also keeps
                // ChannelCount from counting shared channels twice.
                var merged = MergeRanges(ranges);
                universes[idx++] = new UniversePatch(universeId, merged);
            }
            // Sorting by universe id fixes the order in which a group's universes are written.
            Array.Sort(universes, (a, b) => a.UniverseId.CompareTo(b.UniverseId));

            // Counts group entries whose id exists in the export, so a fixture id repeated in the
            // group is counted once per entry.
            var fixtureCount = groupModel.Fixtures.Count(fId => fixtureById.ContainsKey(fId));
            // A later group with the same id (ignoring case) replaces an earlier one in the map.
            patchMapByGroup[groupModel.Id] = new GroupPatchMap(groupModel.Id, universes, fixtureCount);
        }

        lock (_sync)
        {
            // The whole patch is replaced: groups missing from the new export get no map and
            // render nothing.
            _patchMapByGroup.Clear();
            foreach (var (groupId, map) in patchMapByGroup)
                _patchMapByGroup[groupId] = map;
            // Clearing also drops universes that are no longer patched from the dictionary
            // RenderFrame returns.
            _outputBuffers.Clear(); // Buffers will be recreated with new universe IDs
        }
    }

    /// <summary>
    /// Removes every patch map, so playbacks keep running but write nothing, and the next
    /// RenderFrame returns an empty dictionary.
    /// </summary>
    public void ClearPatch()
    {
        lock (_sync)
        {
            _patchMapByGroup.Clear();
            _outputBuffers.Clear();
        }
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private static Range512[] MergeRanges(List<Range512> ranges)
    {
        if (ranges.Count == 0)
            return Array.Empty<Range512>();

        // Sorts the caller's list in place, which is harmless here because SetPatch builds a fresh
        // list per universe.
        ranges.Sort(static (a, b) => a.Start.CompareTo(b.Start));

        var merged = new List<Range512>(ranges.Count);
        var curStart = ranges[0].Start;
        var curEndEx = ranges[0].Start + ranges[0].Length;

        for (var i = 1; i < ranges.Count; i++)
        {
            var r = ranges[i];
            var rStart = r.Start;
            var rEndEx = r.Start + r.Length;
            // Using "<=" merges touching ranges as well as overlapping ones: (0,5),(5,3),(20,2)
            // become (0,8),(20,2).
            if (rStart <= curEndEx)
            {
                if (rEndEx > curEndEx) curEndEx = rEndEx;
            }
            else
            {
                merged.Add(new Range512(curStart, curEndEx - curStart));
                curStart = rStart;
                curEndEx = rEndEx;
            }
        }

        // Adds the range still open when the loop ends.
        merged.Add(new Range512(curStart, curEndEx - curStart));
        return merged.ToArray();
    }

    /// <summary>
    /// Does nothing for a blank id or a group absent from _groups.
    /// </summary>
    public void GroupOn(string groupId, TimeSpan? fadeIn = null)
    {
        if (string.IsNullOrWhiteSpace(groupId))
            return;

        lock (_sync)
        {
            if (!_groups.TryGetValue(groupId, out var playback))
                return;

            var now = DateTime.UtcNow;
            // StartPlayback keeps the first start time, so turning a running group on again
            // continues its frames instead of restarting them, while SetTarget fades from the
            // current weight.
            playback.StartPlayback(now);
            playback.SetTarget(on: true, now, fadeIn ?? TimeSpan.Zero);
        }
    }

    public void GroupOff(string groupId, TimeSpan? fadeOut = null)
    {
        if (string.IsNullOrWhiteSpace(groupId))
            return;

        lock (_sync)
        {
            if (!_groups.TryGetValue(groupId, out var playback))
                return;

            var now = DateTime.UtcNow;
            var fd = fadeOut ?? TimeSpan.Zero;

            // Fades only when a duration is given and the group is audible; otherwise the group is
            // removed at once.
            if (fd > TimeSpan.Zero && playback.GetWeight(now) > 0)
            {
                playback.SetTarget(on: false, now, fd);
                _fadingOut.Add(playback);
                // Removed from _groups in both branches, so a later GroupOn for this id finds
                // nothing until the group is loaded or a cue is played on it again.
                _groups.Remove(groupId);
            }
            else
            {
                playback.SetTarget(on: false, now, TimeSpan.Zero);
                _groups.Remove(groupId);
                // A borrowed pooled cue is left alone; only a cue the playback owns is disposed
                // here.
                if (playback.OwnsCue)
                    playback.Cue.Dispose();
            }
        }
    }

    public void StopAll(TimeSpan? fadeOut = null)
    {
        lock (_sync)
        {
            var now = DateTime.UtcNow;
            var fd = fadeOut ?? TimeSpan.Zero;

            // Applies GroupOff's rules to every group, then clears the dictionary after the loop
            // so it is not modified while enumerated.
            foreach (var (_, playback) in _groups)
            {
                if (fd > TimeSpan.Zero && playback.GetWeight(now) > 0)
                {
                    playback.SetTarget(on: false, now, fd);
                    _fadingOut.Add(playback);
                }
                else if (playback.OwnsCue)
                {
                    // Pooled cues are only dropped from playback and remain in the pool.
                    playback.Cue.Dispose();
                }
            }
            _groups.Clear();
        }
    }

    public void SetBlackout(bool enabled)
    {
        lock (_sync)
        {
            _blackout = enabled;
        }
    }

    public bool IsBlackout
    {
        get
        {
            lock (_sync)
            {
                return _blackout;
            }
        }
    }

    /// <summary>
    /// Returns the live buffer dictionary itself, so its contents change on the next call and
    /// universes appear only after a patched group first renders into them.
    /// </summary>
    public IReadOnlyDictionary<int, byte[]> RenderFrame(DateTime now)
    {
        lock (_sync)
        {
            // Existing buffers are zeroed in place rather than replaced, so channels no group
            // writes this frame read as 0.
            foreach (var arr in _outputBuffers.Values)
                arr.AsSpan().Clear();

            // Blackout skips rendering but still lets fade-outs expire below, since their weight
            // depends only on time.
            if (!_blackout)
                RenderAllGroups(now);

            // Walks backwards so RemoveAt does not shift entries that are still to be checked.
            for (var i = _fadingOut.Count - 1; i >= 0; i--)
            {
                var p = _fadingOut[i];
                if (p.GetWeight(now) <= 0)
                {
                    if (p.OwnsCue) p.Cue.Dispose();
                    _fadingOut.RemoveAt(i);
                }
            }

            return _outputBuffers;
        }
    }

    /// <summary>
    /// first the "all" group, then the rest. Different rules for "all" and the others
    /// because they must not interfere (Non-all may only interfere with All).
    /// </summary>
    private void RenderAllGroups(DateTime now)
    {
        // "all" playbacks use max mixing onto zeroed buffers. Other groups then crossfade: at full
        // weight they overwrite their ranges, at partial weight they mix toward their own cue.
        // Among non-"all" groups sharing channels, the last one written wins, following dictionary
        // enumeration order and then fade-out list order.
        if (_groups.TryGetValue(AllGroupId, out var allPlayback))
            RenderPlayback(allPlayback, now, _outputBuffers, crossfade: false);
        foreach (var playback in _fadingOut)
            if (string.Equals(playback.GroupId, AllGroupId, StringComparison.OrdinalIgnoreCase))
                RenderPlayback(playback, now, _outputBuffers, crossfade: false);

        foreach (var (id, playback) in _groups)
            if (!string.Equals(id, AllGroupId, StringComparison.OrdinalIgnoreCase))
                RenderPlayback(playback, now, _outputBuffers, crossfade: true);
        foreach (var playback in _fadingOut)
            if (!string.Equals(playback.GroupId, AllGroupId, StringComparison.OrdinalIgnoreCase))
                RenderPlayback(playback, now, _outputBuffers, crossfade: true);
    }

    private void RenderPlayback(GroupPlayback playback, DateTime now, Dictionary<int, byte[]> output, bool crossfade)
    {
        // The weight is turned into an integer 0..256 so the mixers use fixed-point arithmetic;
        // zero weight skips all work.
        var w256 = ToWeight256(playback.GetWeight(now));
        if (w256 <= 0)
            return;

        // A group without a patch map produces no output at all.
        if (!_patchMapByGroup.TryGetValue(playback.GroupId, out var patch) || patch.Universes.Length == 0)
            return;

        // GetFrameIndex gives -1 for a playback that never started or a cue with no frames.
        var frameIdx = playback.GetFrameIndex(now);
        if (frameIdx < 0)
            return;

        var cue = playback.Cue;

        foreach (var up in patch.Universes)
        {
            // Patched universes that the cue does not contain are skipped and get no buffer.
            if (!cue.UniverseIndexMap.TryGetValue(up.UniverseId, out var uIdx))
                continue;

            // Takes a reference to the dictionary slot, adding a null entry if absent, so the
            // buffer is created and stored without a second lookup.
            ref var buf = ref CollectionsMarshal.GetValueRefOrAddDefault(output, up.UniverseId, out var exists);
            if (!exists || buf == null)
                buf = new byte[UniverseSize];

            var outSpan = buf.AsSpan(0, UniverseSize);
            var srcSpan = cue.GetUniverseSpan(frameIdx, uIdx);

            if (crossfade)
            {
                // At exactly 256 the copy and plain-max paths give the same bytes as the weighted
                // formulas: (s*256+128)>>8 equals s.
                if (w256 == 256) CopyRanges(srcSpan, outSpan, up.Ranges);
                else BlendRanges(srcSpan, outSpan, up.Ranges, w256);
            }
            else
            {
                if (w256 == 256) HtpMaxRanges(srcSpan, outSpan, up.Ranges);
                else HtpMaxScaledRanges(srcSpan, outSpan, up.Ranges, w256);
            }
        }
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private static int ToWeight256(double weight)
    {
        // Rounds to nearest: 0.5 gives 128.5 and so 128, 0.999 gives 256, and negative weights
        // give 0.
        var w = (int)(weight * 256.0 + 0.5);
        if (w <= 0) return 0;
        if (w >= 256) return 256;
        return w;
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private static void CopyRanges(ReadOnlySpan<byte> src, Span<byte> dst, Range512[] ranges)
    {
        foreach (var r in ranges)
            src.Slice(r.Start, r.Length).CopyTo(dst.Slice(r.Start, r.Length));
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private static void BlendRanges(ReadOnlySpan<byte> src, Span<byte> dst, Range512[] ranges, int w256)
    {
        // Fixed-point lerp: with d=200, s=100, w=128 the result is (25600+12800+128)>>8 = 150; the
        // +128 rounds half up.
        var invW = 256 - w256;
        // The loop indexes without bounds checks; SetPatch keeps every range within 0..512 and
        // both spans are 512 bytes long.
        ref var srcRef = ref MemoryMarshal.GetReference(src);
        ref var dstRef = ref MemoryMarshal.GetReference(dst);

        foreach (var r in ranges)
        {
            var start = r.Start;
            var end = start + r.Length;
            for (var i = start; i < end; i++)
            {
                ref var s = ref Unsafe.Add(ref srcRef, i);
                ref var d = ref Unsafe.Add(ref dstRef, i);
                int sInt = s;
                int dInt = d;
                d = (byte)((dInt * invW + sInt * w256 + 128) >> 8);
            }
        }
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private static void HtpMaxRanges(ReadOnlySpan<byte> src, Span<byte> dst, Range512[] ranges)
    {
        ref var srcRef = ref MemoryMarshal.GetReference(src);
        ref var dstRef = ref MemoryMarshal.GetReference(dst);

        foreach (var r in ranges)
        {
            var start = r.Start;
            var end = start + r.Length;
            for (var i = start; i < end; i++)
            {
                var s = Unsafe.Add(ref srcRef, i);
                ref var d = ref Unsafe.Add(ref dstRef, i);
                // Highest takes precedence: a channel only rises, so overlapping "all" playbacks
                // keep the brighter value.
                if (s > d)
                    d = s;
            }
        }
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private static void HtpMaxScaledRanges(ReadOnlySpan<byte> src, Span<byte> dst, Range512[] ranges, int w256)
    {
        ref var srcRef = ref MemoryMarshal.GetReference(src);
        ref var dstRef = ref MemoryMarshal.GetReference(dst);

        foreach (var r in ranges)
        {
            var start = r.Start;
            var end = start + r.Length;
            for (var i = start; i < end; i++)
            {
                // The source is scaled before comparison: s=200 with w=64 gives (12800+128)>>8 =
                // 50, so only channels below 50 rise.
                var scaled = (Unsafe.Add(ref srcRef, i) * w256 + 128) >> 8;
                ref var d = ref Unsafe.Add(ref dstRef, i);
                if (scaled > d)
                    d = (byte)scaled;
            }
        }
    }

    public IReadOnlyList<CueCompositionInfo> GetLoadedCompositions()
    {
        lock (_sync)
        {
            // Groups active playbacks by composition id; playbacks started by PlayCueOnGroup
            // report their cue id here, and fading-out playbacks are not listed.
            return _groups.Values
                .GroupBy(g => g.CompositionId, StringComparer.OrdinalIgnoreCase)
                .Select(comp => new CueCompositionInfo
                {
                    CompositionId = comp.Key,
                    Groups = comp
                        .Select(gp =>
                        {
                            var fixtureCount = 0;
                            var channelCount = 0;
                            // A group without a patch map reports zero fixtures and channels.
                            if (_patchMapByGroup.TryGetValue(gp.GroupId, out var patch))
                            {
                                fixtureCount = patch.FixtureCount;
                                channelCount = patch.ChannelCount;
                            }
                            return new CueGroupInfo
                            {
                                GroupId = gp.GroupId,
                                FrameCount = gp.Cue.FrameCount,
                                FrameRate = gp.Cue.FrameRate,
                                Loop = gp.Cue.Loop,
                                UniverseCount = gp.Cue.UniverseCount,
                                FixtureCount = fixtureCount,
                                ChannelCount = channelCount
                            };
                        })
                        .ToList()
                })
                .ToList();
        }
    }

    /// <summary>
    /// Decodes outside the lock, so a slow read does not block rendering, unlike LoadComposition.
    /// </summary>
    public void LoadCue(string cueId, string path, double frameRate, bool loop)
    {
        if (string.IsNullOrWhiteSpace(cueId))
            throw new ArgumentException("cueId is required");

        if (string.IsNullOrWhiteSpace(path))
            throw new ArgumentException("path is required");

        if (frameRate <= 0)
            throw new ArgumentOutOfRangeException(nameof(frameRate));

        var cueData = CueFileDecoder.ReadCueFile(path, frameRate, loop);

        lock (_sync)
        {
            // Replacing a pooled cue disposes the old data and stops the groups that played it.
            if (_cuePool.TryGetValue(cueId, out var existing))
                DisposePooled(existing);

            _cuePool[cueId] = cueData;
        }
    }

    /// <summary>
    /// Silently returns for a blank group or cue id, or for a cue id that is not in the pool.
    /// </summary>
    public void PlayCueOnGroup(string groupId, string cueId, TimeSpan? fadeIn = null, TimeSpan? fadeOut = null)
    {
        if (string.IsNullOrWhiteSpace(groupId))
            return;

        if (string.IsNullOrWhiteSpace(cueId))
            return; // cueId is required

        lock (_sync)
        {
            if (!_cuePool.TryGetValue(cueId, out var cueData))
                return; // Cue is not registered

            var now = DateTime.UtcNow;

            // An audible playback on the group fades out (a zero fadeOut makes its weight 0 at
            // once, and the next frame removes it); a silent one is dropped, and disposed only if
            // it owned its cue.
            if (_groups.TryGetValue(groupId, out var existing))
            {
                if (existing.GetWeight(now) > 0)
                {
                    existing.SetTarget(on: false, now, fadeOut ?? TimeSpan.Zero);
                    _fadingOut.Add(existing);
                }
                else if (existing.OwnsCue)
                    existing.Cue.Dispose();
            }

            // The new playback borrows the pooled cue and stores the cue id as its composition id;
            // its fresh start time means the cue begins at frame 0.
            var playback = new GroupPlayback(cueId, groupId, cueData, ownsCue: false);
            _groups[groupId] = playback;
            playback.StartPlayback(now);
            playback.SetTarget(on: true, now, fadeIn ?? TimeSpan.Zero);
        }
    }

    public IReadOnlyList<LoadedCueInfo> GetLoadedCues()
    {
        lock (_sync)
        {
            return _cuePool.Select(kv => new LoadedCueInfo
            {
                CueId = kv.Key,
                FrameCount = kv.Value.FrameCount,
                FrameRate = kv.Value.FrameRate,
                Loop = kv.Value.Loop,
                UniverseCount = kv.Value.UniverseCount
            }).ToList();
        }
    }

    /// <summary>
    /// Returns false for a blank or unknown id, true after the cue and every playback using it are
    /// gone.
    /// </summary>
    public bool UnloadCue(string cueId)
    {
        if (string.IsNullOrWhiteSpace(cueId))
            return false;

        lock (_sync)
        {
            if (!_cuePool.TryGetValue(cueId, out var cueData))
                return false;

            _cuePool.Remove(cueId);
            // Groups still playing the cue stop with it.
            DisposePooled(cueData);
            return true;
        }
    }

    public void UnloadAllCues()
    {
        lock (_sync)
        {
            foreach (var cueData in _cuePool.Values)
                DisposePooled(cueData);
            _cuePool.Clear();
        }
    }

    /// <summary>Disposes a pooled cue and drops the playbacks (playing or fading out) that read it.</summary>
    private void DisposePooled(CueData cueData)
    {
        // Matches playbacks by reference to the cue, and materialises the keys with ToList before
        // removing so the dictionary is not changed during enumeration.
        foreach (var groupId in _groups.Where(kv => kv.Value.Cue == cueData).Select(kv => kv.Key).ToList())
            _groups.Remove(groupId);
        _fadingOut.RemoveAll(p => p.Cue == cueData);
        cueData.Dispose();
    }

    public bool IsGroupPlaying(string groupId)
    {
        if (string.IsNullOrWhiteSpace(groupId))
            return false;

        lock (_sync)
        {
            // A group that is on and still fading in counts as playing; fading-out groups are no
            // longer in _groups and give false.
            return _groups.TryGetValue(groupId, out var playback)
                   && playback.GetWeight(DateTime.UtcNow) > 0;
        }
    }

    public IReadOnlyList<GroupPlaybackState> GetPlaybackState()
    {
        lock (_sync)
        {
            var now = DateTime.UtcNow;
            var states = new List<GroupPlaybackState>(_groups.Count + _fadingOut.Count);

            foreach (var (_, gp) in _groups)
                states.Add(BuildPlaybackState(gp, now, isFadingOut: false));

            foreach (var gp in _fadingOut)
                states.Add(BuildPlaybackState(gp, now, isFadingOut: true));

            return states;
        }
    }

    /// <summary>
    /// A playback that has not started reports frame 0 instead of -1.
    /// </summary>
    private static GroupPlaybackState BuildPlaybackState(GroupPlayback gp, DateTime now, bool isFadingOut)
    {
        var weight = gp.GetWeight(now);
        var frameIdx = gp.GetFrameIndex(now);
        return new GroupPlaybackState
        {
            GroupId = gp.GroupId,
            CueId = gp.CompositionId,
            IsPlaying = weight > 0,
            IsFadingOut = isFadingOut,
            Weight = weight,
            CurrentFrame = frameIdx >= 0 ? frameIdx : 0,
            TotalFrames = gp.Cue.FrameCount,
            FrameRate = gp.Cue.FrameRate,
            Loop = gp.Cue.Loop
        };
    }

    public void Dispose()
    {
        lock (_sync)
        {
            // Pooled cues are disposed first; the OwnsCue checks below keep borrowed cues from
            // being disposed a second time.
            foreach (var cue in _cuePool.Values)
                cue.Dispose();
            _cuePool.Clear();

            foreach (var playback in _groups.Values)
                if (playback.OwnsCue)
                    playback.Cue.Dispose();
            _groups.Clear();

            foreach (var p in _fadingOut)
                if (p.OwnsCue) p.Cue.Dispose();
            _fadingOut.Clear();

            _outputBuffers.Clear();
        }
    }

    /// <summary>Channel range within a 512-byte universe (0-based, Start is shifted from ArtNetAddress by -1).</summary>
    private readonly record struct Range512(int Start, int Length);

    /// <summary>Single universe publication: list of ranges to copy/blend.</summary>
    private readonly record struct UniversePatch(int UniverseId, Range512[] Ranges);

    /// <summary>Precomputed map for a Group: published universes plus aggregates for status reporting.</summary>
    private sealed record GroupPatchMap(string GroupId, UniversePatch[] Universes, int FixtureCount)
    {
        /// <summary>
        /// Recomputed on each read from the merged ranges.
        /// </summary>
        public int ChannelCount
        {
            get
            {
                var count = 0;
                foreach (var up in Universes)
                    foreach (var r in up.Ranges)
                        count += r.Length;
                return count;
            }
        }
    }

    /// <summary>
    /// Layout: frame f, universe index u starts at _dataOffset + f*FrameStride + u*512, with
    /// FrameStride = universe count * 512.
    /// </summary>
    private sealed class CueData : IDisposable
    {
        private readonly MemoryMappedFile _mmf;
        private readonly MemoryMappedViewAccessor _accessor;
        private readonly string _tempFilePath;

        private readonly byte[] _inMemoryData;
        private readonly long _dataOffset;

        /// <summary>
        /// Raw pointer into the mapped view, acquired once in the constructor and held until
        /// Dispose so each read avoids accessor calls.
        /// </summary>
        private unsafe byte* _mmBasePtr;
        private bool _mmPtrAcquired;

        public CueData(
            double frameRate,
            bool loop,
            int frameCount,
            int[] universeIds,
            Dictionary<int, int> universeIndexMap,
            int frameStride,
            MemoryMappedFile mmf,
            MemoryMappedViewAccessor accessor,
            long dataOffset,
            string tempFilePath)
        {
            FrameRate = frameRate;
            Loop = loop;
            FrameCount = frameCount;
            UniverseIds = universeIds;
            UniverseIndexMap = universeIndexMap;
            FrameStride = frameStride;
            _mmf = mmf;
            _accessor = accessor;
            _dataOffset = dataOffset;
            _tempFilePath = tempFilePath;

            unsafe
            {
                byte* p = null;
                accessor.SafeMemoryMappedViewHandle.AcquirePointer(ref p);
                // AcquirePointer yields the start of the underlying mapping; adding PointerOffset
                // moves the pointer to where this view begins.
                _mmBasePtr = p + accessor.PointerOffset;
                _mmPtrAcquired = true;
            }
        }

        public CueData(
            double frameRate,
            bool loop,
            int frameCount,
            int[] universeIds,
            Dictionary<int, int> universeIndexMap,
            int frameStride,
            byte[] inMemoryData,
            long dataOffset)
        {
            FrameRate = frameRate;
            Loop = loop;
            FrameCount = frameCount;
            UniverseIds = universeIds;
            UniverseIndexMap = universeIndexMap;
            FrameStride = frameStride;
            _inMemoryData = inMemoryData;
            _dataOffset = dataOffset;
        }

        public double FrameRate { get; }
        public bool Loop { get; }
        public int FrameCount { get; }
        public int UniverseCount => UniverseIds.Length;
        public int[] UniverseIds { get; }
        public Dictionary<int, int> UniverseIndexMap { get; }

        public int FrameStride { get; }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public unsafe ReadOnlySpan<byte> GetUniverseSpan(int frameIndex, int universeIdx)
        {
            // With 3 universes the stride is 1536, so frame 2, universe 1 starts at 3072+512 =
            // 3584. The mapped path has no bounds check, so frameIndex must lie within FrameCount
            // and universeIdx within UniverseCount.
            var offset = _dataOffset
                         + ((long)frameIndex * FrameStride)
                         + (long)universeIdx * UniverseSize;

            // A non-null accessor marks a mapped cue; otherwise the array constructor was used.
            if (_accessor != null)
                return new ReadOnlySpan<byte>(_mmBasePtr + offset, UniverseSize);

            return new ReadOnlySpan<byte>(_inMemoryData, (int)offset, UniverseSize);
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public unsafe byte ReadChannelValue(int frameIndex, int universeIdx, int channel)
        {
            var offset = _dataOffset
                         + ((long)frameIndex * FrameStride)
                         + (long)universeIdx * UniverseSize + channel;

            if (_accessor != null)
                return *(_mmBasePtr + offset);

            return _inMemoryData[(int)offset];
        }

        public void Dispose()
        {
            // Releases the pointer before disposing the accessor; clearing the flag stops a second
            // Dispose from releasing it again.
            if (_mmPtrAcquired && _accessor != null)
            {
                try { _accessor.SafeMemoryMappedViewHandle.ReleasePointer(); }
                catch { /* best effort */ }
                _mmPtrAcquired = false;
            }

            _accessor?.Dispose();
            _mmf?.Dispose();

            // The temp file is deleted after the mapping is closed; cues held in memory have no
            // temp path.
            if (_tempFilePath != null)
            {
                try { File.Delete(_tempFilePath); } catch { /* best effort */ }
            }
        }
    }

    private sealed class GroupPlayback
    {
        /// <summary>
        /// Null until StartPlayback or SetTarget with on; frame indices are counted from this time.
        /// </summary>
        private DateTime? _startedAt;
        private DateTime _fadeStartedAt;
        private TimeSpan _fadeDuration;
        /// <summary>
        /// Weight moves linearly from _fadeFrom to _fadeTo over _fadeDuration from _fadeStartedAt;
        /// default values give weight 0.
        /// </summary>
        private double _fadeFrom;
        private double _fadeTo;

        public GroupPlayback(string compositionId, string groupId, CueData cue, bool ownsCue = false)
        {
            CompositionId = compositionId;
            GroupId = groupId;
            Cue = cue;
            OwnsCue = ownsCue;
        }

        public string CompositionId { get; }
        public string GroupId { get; }
        public CueData Cue { get; }
        public bool OwnsCue { get; }

        public void StartPlayback(DateTime now)
        {
            if (_startedAt == null)
                _startedAt = now;
        }

        public void SetTarget(bool on, DateTime now, TimeSpan fade)
        {
            var current = GetWeight(now);
            // Starting from the current weight lets a reversal continue smoothly: at 0.4 mid
            // fade-out, turning on with a 1 s fade goes from 0.4 to 1.
            _fadeFrom = current;
            _fadeTo = on ? 1.0 : 0.0;
            _fadeStartedAt = now;
            _fadeDuration = fade < TimeSpan.Zero ? TimeSpan.Zero : fade;

            if (on && _startedAt == null)
                _startedAt = now;
        }

        public double GetWeight(DateTime now)
        {
            // A zero duration jumps straight to the target.
            if (_fadeDuration <= TimeSpan.Zero)
                return _fadeTo;

            // Fading 0 to 1 over 2 s, 500 ms in gives t = 0.25 and weight 0.25.
            var t = (now - _fadeStartedAt).TotalMilliseconds / _fadeDuration.TotalMilliseconds;
            if (t <= 0)
                return _fadeFrom;
            if (t >= 1)
                return _fadeTo;

            return _fadeFrom + ((_fadeTo - _fadeFrom) * t);
        }

        public int GetFrameIndex(DateTime now)
        {
            if (_startedAt == null)
                return -1;

            var elapsed = now - _startedAt.Value;
            // Truncates: 30 fps after 2.5 s gives frame 75; with 60 frames a looping cue shows
            // frame 15 and a non-looping cue holds at frame 59.
            var frameIndex = (long)(elapsed.TotalSeconds * Cue.FrameRate);
            if (Cue.FrameCount == 0 || frameIndex < 0)
                return -1;

            if (Cue.Loop)
                frameIndex %= Cue.FrameCount;
            else if (frameIndex >= Cue.FrameCount)
                frameIndex = Cue.FrameCount - 1;

            return (int)frameIndex;
        }
    }

    private static class CueFileDecoder
    {
        public static CueData ReadCueFile(string path, double frameRate, bool loop)
        {
            if (!File.Exists(path))
                throw new FileNotFoundException("Cue file not found", path);

            using var stream = File.OpenRead(path);
            if (stream.Length < CueHeaderSize)
                throw new InvalidDataException("Cue file too small");

            var header = new byte[CueHeaderSize];
            stream.ReadExactly(header);

            // The first 11 header bytes must equal the literal marker, read as ASCII.
            var headerText = Encoding.ASCII.GetString(header, 0, 11);
            if (!string.Equals(headerText, "MediaMaster", StringComparison.Ordinal))
                throw new InvalidDataException("Expected decrypted cue payload that starts with MediaMaster header");

            // Byte 11 is the version and the counts sit at offsets 12 and 16, read by BitConverter
            // in the machine's byte order.
            var minimumVersion = header[11];
            var framesCount = BitConverter.ToInt32(header, 12);
            var universeCount = BitConverter.ToInt32(header, 16);

            if (framesCount <= 0 || universeCount <= 0)
                throw new InvalidDataException("Cue header has invalid frame/universe count");

            // Keeps universeCount * 530, the size of the first-frame buffer, within int range.
            if (universeCount > int.MaxValue / ArtNetPacketSize)
                throw new InvalidDataException("Cue header has invalid frame/universe count");

            long userDataOffset = CueHeaderSize;
            // Versions above 1 store a 4-byte length followed by a block that is skipped; frame
            // data starts right after it.
            if (minimumVersion > 1)
            {
                var sizeInfo = new byte[4];
                stream.ReadExactly(sizeInfo);
                var userInfoSize = BitConverter.ToInt32(sizeInfo, 0);
                if (userInfoSize < 0) throw new InvalidDataException("Invalid universe info size");
                stream.Seek(userInfoSize, SeekOrigin.Current);
                userDataOffset = stream.Position;
            }

            // Long arithmetic keeps the size product from overflowing; the file must hold every
            // packet of every frame.
            var requiredDataBytes = (long)framesCount * universeCount * ArtNetPacketSize;
            if (stream.Length - userDataOffset < requiredDataBytes)
                throw new InvalidDataException("Payload does not contain expected ArtNet frame data");

            // Reads the first frame's packets to learn universe ids from bytes 14 (low) and 15
            // (high) of each packet. The position in that frame becomes the universe index, so an
            // id seen twice maps to its last position.
            var firstFrame = new byte[universeCount * ArtNetPacketSize];
            stream.ReadExactly(firstFrame);

            var universeIds = new int[universeCount];
            var universeIndexMap = new Dictionary<int, int>(universeCount);
            for (int i = 0; i < universeCount; i++)
            {
                var offset = i * ArtNetPacketSize;
                var universeId = firstFrame[offset + 14] | (firstFrame[offset + 15] << 8);
                universeIds[i] = universeId;
                universeIndexMap[universeId] = i;
            }

            // Rewinds so flattening starts at frame 0.
            stream.Seek(userDataOffset, SeekOrigin.Begin);

            var frameStride = universeCount * UniverseSize;

            var tempPath = Path.Combine(Path.GetTempPath(), $"ls_cue_{Guid.NewGuid():N}.dmx");
            try
            {
                WriteFlatBuffer(stream, tempPath, framesCount, universeCount);
                var mmf = MemoryMappedFile.CreateFromFile(tempPath, FileMode.Open, mapName: null, capacity: 0, access: MemoryMappedFileAccess.Read);
                var accessor = mmf.CreateViewAccessor(0, (long)framesCount * frameStride, MemoryMappedFileAccess.Read);
                return new CueData(frameRate, loop, framesCount, universeIds, universeIndexMap, frameStride, mmf, accessor, 0, tempPath);
            }
            catch
            {
                if (File.Exists(tempPath))
                    try { File.Delete(tempPath); } catch { /* best effort */ }

                stream.Seek(userDataOffset, SeekOrigin.Begin);
                var data = BuildFlatBufferInMemory(stream, framesCount, universeCount);
                return new CueData(frameRate, loop, framesCount, universeIds, universeIndexMap, frameStride, data, 0);
            }
        }

        private static void WriteFlatBuffer(Stream source, string destPath, int framesCount, int universeCount)
        {
            // source(ArtNet interleaved) (frame0: u0,u1,u2..., frame1: u0,u1,...) dest (frame0: u0,u1,u2,..., frame1: u0,u1,u2 ...)
            var packet = new byte[ArtNetPacketSize];
            using var dest = new FileStream(destPath, FileMode.Create, FileAccess.Write, FileShare.None, bufferSize: 64 * 1024);

            for (int f = 0; f < framesCount; f++)
            {
                for (int u = 0; u < universeCount; u++)
                {
                    source.ReadExactly(packet);
                    // Drops the 18-byte packet header and keeps packet order, which matches the
                    // offsets CueData computes.
                    dest.Write(packet, ArtNetPacketSize - UniverseSize, UniverseSize);
                }
            }
            dest.Flush();
        }

        private static byte[] BuildFlatBufferInMemory(Stream source, int framesCount, int universeCount)
        {
            var totalBytes = (long)framesCount * universeCount * UniverseSize;
            // The fallback needs a single array, so its total size must fit in an int.
            if (totalBytes > int.MaxValue)
                throw new InvalidDataException("Cue is too large for in-memory fallback; mmap required");

            var data = new byte[(int)totalBytes];
            var packet = new byte[ArtNetPacketSize];
            var dst = 0;

            for (var frame = 0; frame < framesCount; frame++)
            {
                for (var u = 0; u < universeCount; u++)
                {
                    source.ReadExactly(packet);
                    Buffer.BlockCopy(packet, ArtNetPacketSize - UniverseSize, data, dst, UniverseSize);
                    dst += UniverseSize;
                }
            }

            return data;
        }

    }
}
