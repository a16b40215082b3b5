using TorveRia.Common.Enums;

namespace TorveRia.Common.Redundancy;

/// <summary>
/// Persisted configuration for the two-node redundancy (PRD-17). Disabled by
/// default so existing/standalone users see no behaviour change. The shared
/// key is stored in plain text.
/// </summary>
public sealed class RedundancySettings
{
    public const int DefaultPort = 6473;
    public const int DefaultHeartbeatMs = 1000;
    public const int DefaultFailoverMs = 5000;
    public const int DefaultFailbackDelayMs = 10_000;

    public const int MinHeartbeatMs = 200;
    public const int MaxHeartbeatMs = 10_000;
    public const int MinFailoverMs = 1000;
    public const int MaxFailoverMs = 120_000;
    public const int MaxFailbackDelayMs = 600_000;

    public bool Enabled { get; set; } = false;
    public RedundancyRole Role { get; set; } = RedundancyRole.Primary;

    /// <summary>Peer IP of the counterpart on the redundancy LAN.</summary>
    public string PeerAddress { get; set; } = string.Empty;

    public int Port { get; set; } = DefaultPort;

    /// <summary>Plain-text shared key; heartbeats carrying another key are ignored.</summary>
    public string SharedKey { get; set; } = string.Empty;

    public int HeartbeatMs { get; set; } = DefaultHeartbeatMs;

    /// <summary>Backup on-airs after this long without a peer heartbeat (PRD-17, default 5s).</summary>
    public int FailoverMs { get; set; } = DefaultFailoverMs;

    public bool AutoFailback { get; set; } = true;

    /// <summary>Primary returns only after the backup has held the air this long (restore delay).</summary>
    public int FailbackDelayMs { get; set; } = DefaultFailbackDelayMs;

    public RedundancySettings Clone() => (RedundancySettings)MemberwiseClone();

    /// <summary>Trims and clamps this instance in place and returns it. The failover
    /// timeout is kept at no less than two heartbeats, so failover is never allowed to
    /// fire faster than the link can possibly keep up.</summary>
    public RedundancySettings Normalize()
    {
        // A null or padded address becomes a trimmed string, so Validate's whitespace check and
        // later parsing see clean input.
        PeerAddress = (PeerAddress ?? string.Empty).Trim();
        SharedKey = SharedKey ?? string.Empty;
        // Any unknown role value falls back to Primary.
        if (Role is not RedundancyRole.Backup) Role = RedundancyRole.Primary;
        // Ports below 1024 and out-of-range values reset to the default rather than being clamped.
        if (Port is < 1024 or > 65535) Port = DefaultPort;
        HeartbeatMs = Math.Clamp(HeartbeatMs, MinHeartbeatMs, MaxHeartbeatMs);
        // The heartbeat is clamped first because the failover floor depends on it. For example, a
        // 3000 ms heartbeat raises the floor to 6000 ms.
        FailoverMs = Math.Clamp(FailoverMs, Math.Max(MinFailoverMs, HeartbeatMs * 2), MaxFailoverMs);
        // Zero is allowed, which makes failback as soon as the primary sees the backup holding the
        // air.
        FailbackDelayMs = Math.Clamp(FailbackDelayMs, 0, MaxFailbackDelayMs);
        return this;
    }

    /// <summary>Null when the config is usable; otherwise a resource key for the validation message.</summary>
    public string? Validate()
    {
        // A disabled config is always valid, so the peer address is only required once redundancy
        // is on.
        if (!Enabled) return null;
        if (string.IsNullOrWhiteSpace(PeerAddress)) return "peer-address";
        return null;
    }
}
