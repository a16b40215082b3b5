/*
 * Immutable record describing one playable item a group can run; ItemCount defaults to zero.
 */
using TorveRia.Common.Enums;

namespace TorveRia.Common.Interfaces;

public sealed record GroupPlaybackOption(
    GroupPlaybackKind Kind,
    int ItemId,
    string Header,
    double DurationSeconds,
    int ItemCount = 0);
