using TorveRia.Common.Redundancy;

namespace TorveRia.Common.Interfaces.Redundancy;

/// <summary>
/// The failover pair: this node's redundancy settings, its state against the peer, manual takeover
/// and release, and sending the project to the peer. Methods that can be refused return null when
/// done, or an error code.
/// </summary>
public interface IRedundancyService
{
    RedundancySettings Settings { get; }

    RedundancyStatus Status();

    string? Apply(RedundancySettings settings);

    Task<string?> TakeOverAsync();

    Task<string?> ReleaseAsync();

    string? StartProjectTransfer(bool includeMedia);
}
