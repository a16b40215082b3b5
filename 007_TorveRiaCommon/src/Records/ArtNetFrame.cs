/*
 * Immutable record pairing a universe number with a read-only list of changed channels.
 */
namespace TorveRia.Common.Records;

/// <summary>
/// Record equality compares ChangedChannels by list reference, so two frames holding separate but
/// identical lists are not equal.
/// </summary>
public sealed record ArtNetFrame(int Universe, IReadOnlyList<ChangedChannel> ChangedChannels);
