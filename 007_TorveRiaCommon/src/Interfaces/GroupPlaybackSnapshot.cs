/*
 * Immutable record holding one group's playback state: identity, colour, fixture count, chosen
 * item, play and pause flags, elapsed versus total seconds, an infinite flag and brightness;
 * record equality compares every field.
 */
using TorveRia.Common.Enums;

namespace TorveRia.Common.Interfaces;

public sealed record GroupPlaybackSnapshot(
    Guid Id,
    string Name,
    string ColorHex,
    bool IsUngrouped,
    int FixtureCount,
    GroupPlaybackKind Kind,
    int ItemId,
    string ItemHeader,
    bool IsPlaying,
    bool IsPaused,
    double ElapsedSeconds,
    double DurationSeconds,
    bool Infinite,
    float Brightness);
