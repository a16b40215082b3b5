/*
 * Plain data holders with init-only properties, fixed once an object initializer runs, describing
 * a loaded cue pack, a composition's per-group metadata, and one group's playback state; none of
 * them validates its values.
 */
using System.IO.MemoryMappedFiles;
using System.Text.Json;

namespace LightStreamCuePlayer;

/// <summary>Information about a loaded cue pack.</summary>
public sealed class LoadedCueInfo
{
    /// <summary>
    /// String ids default to empty rather than null, so an unset id still reads safely.
    /// </summary>
    public string CueId { get; init; } = string.Empty;
    public int FrameCount { get; init; }
    public double FrameRate { get; init; }
    public bool Loop { get; init; }
    public int UniverseCount { get; init; }
}

/// <summary>Information about a preloaded cue composition.</summary>
public sealed class CueCompositionInfo
{
    public string CompositionId { get; init; } = string.Empty;
    /// <summary>
    /// Defaults to an empty array, so callers can enumerate Groups without a null check.
    /// </summary>
    public IReadOnlyList<CueGroupInfo> Groups { get; init; } = Array.Empty<CueGroupInfo>();
}

/// <summary>Per-group metadata within a composition.</summary>
public sealed class CueGroupInfo
{
    public string GroupId { get; init; } = string.Empty;
    public int FrameCount { get; init; }
    public double FrameRate { get; init; }
    public bool Loop { get; init; }
    public int UniverseCount { get; init; }
    public int FixtureCount { get; init; }
    public int ChannelCount { get; init; }
}

/// <summary>Playback state of a single group.</summary>
public sealed class GroupPlaybackState
{
    public string GroupId { get; init; } = string.Empty;
    public string CueId { get; init; } = string.Empty;
    public bool IsPlaying { get; init; }
    public bool IsFadingOut { get; init; }
    public double Weight { get; init; }
    /// <summary>
    /// Nothing here keeps CurrentFrame within TotalFrames or Weight within any range; values are
    /// reported as set.
    /// </summary>
    public int CurrentFrame { get; init; }
    public int TotalFrames { get; init; }
    public double FrameRate { get; init; }
    public bool Loop { get; init; }
}
