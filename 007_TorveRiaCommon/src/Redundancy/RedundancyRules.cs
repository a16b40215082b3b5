using TorveRia.Common.Enums;

namespace TorveRia.Common.Redundancy;

/// <summary>
/// Pure decision logic for the two-node failover (PRD-17). Kept free of
/// I/O, threads and timers: every caller supplies the observed facts and
/// gets back a <see cref="Decision"/>, which makes the rules trivially
/// unit-testable and keeps the network code out of the hot paths.
/// </summary>
public static class RedundancyRules
{
    /// <summary>
    /// Are the facts about a peer recent enough to be trusted? <paramref name="peerKnown"/>
    /// is <b>remote liveness</b> only — after the first valid heartbeat it stays
    /// true per NODE for the whole session, so driving any decision with it alone
    /// would make an offline peer count as present forever. Always compare against
    /// the age it last reported in.
    /// </summary>
    public static bool IsOnline(bool peerKnown, int peerAgeMs, int failoverMs)
        => peerKnown && peerAgeMs < failoverMs;

    /// <summary>
    /// Order matters: disabled, then a live yield, then manual standby, then the role rules. A
    /// yield therefore overrides manual standby, and manual standby overrides the role logic.
    /// </summary>
    public static Decision Decide(Input i)
    {
        if (!i.Enabled)
            return new Decision(RedundancyNodeState.Disabled, Reason.Disabled);

        bool peerOnline = IsOnline(i.PeerKnown, i.PeerAgeMs, i.FailoverMs);
        // Peer state and sending count only while the peer is online, so a stale Active report
        // from a silent peer is ignored.
        bool peerActive = peerOnline && i.PeerState == RedundancyNodeState.Active;
        bool peerSending = peerActive && i.PeerSending;

        // A yield still in force pins this node standby. Check FIRST and on its
        // own, before either role branch and ahead of `ManualStandby`, so it
        // applies the same way to both roles.
        int holdWindowMs = i.FailoverMs + i.HeartbeatMs;
        // A yield holds for failover plus one heartbeat, e.g. 5000 + 1000 = 6000 ms with the
        // defaults. A null age means no yield has been seen.
        if (i.YieldAgeMs is { } yieldAgeMs && yieldAgeMs < holdWindowMs)
            return new Decision(RedundancyNodeState.Standby, Reason.YieldRequested);

        // Manual standby (PRD-17): stay silent while the peer is online; once it
        // is gone the standby is cleared so the system is not left off air.
        if (i.ManualStandby)
        {
            if (peerOnline)
                return new Decision(RedundancyNodeState.Standby, Reason.ReleasedManually);
            // A backup in manual standby whose peer is gone runs the normal backup rules but asks
            // for the manual flag to be cleared.
            if (i.Role != RedundancyRole.Primary)
                return DecideBackup(i, peerOnline, peerSending, clearManual: true);
            // Primary with the backup missing drops manual standby and takes the
            // air — otherwise the system would be stranded with neither node on it.
            return new Decision(RedundancyNodeState.Active, Reason.PeerOffline, ClearManualStandby: true);
        }

        return i.Role == RedundancyRole.Primary
            ? DecidePrimary(i, peerOnline, peerActive)
            : DecideBackup(i, peerOnline, peerSending, clearManual: false);
    }

    /// <summary>
    /// True while a node is forbidden from emitting — its working tick still
    /// runs so it keeps heartbeating, but suppresses every output. Starting
    /// counts as suppressed: a peer that has not been heard from yet is the
    /// very reason to wait.
    /// </summary>
    public static bool OutputSuppressed(RedundancyNodeState state)
        => state is RedundancyNodeState.Starting or RedundancyNodeState.Standby;

    private static Decision DecidePrimary(Input i, bool peerOnline, bool peerActive)
    {
        // An active primary keeps the air whatever the peer's state, except in the split-brain
        // case below.
        if (i.State == RedundancyNodeState.Active)
        {
            // Split-brain recovery: if the backup escalated while this node was
            // merely slow to hear it, this node — not actually sending — gives
            // way to the peer that holds the air and goes to manual standby.
            if (!i.LocalSending && peerActive && i.PeerSending)
                return new Decision(RedundancyNodeState.Standby, Reason.PeerTookOver, SetManualStandby: true);
            return new Decision(RedundancyNodeState.Active, Reason.PrimaryHolds);
        }

        // Passive.
        if (!peerOnline)
        {
            // Peer never seen: wait out the staggered boot grace instead of
            // colliding with a Backup that powered on a few seconds later.
            if (!i.PeerKnown && i.SinceStartMs < i.FailoverMs)
                return new Decision(RedundancyNodeState.Starting, Reason.WaitingPeer);
            // The primary also takes the air when a known peer has gone silent, with no boot
            // grace.
            return new Decision(RedundancyNodeState.Active, Reason.PeerOffline);
        }

        if (peerActive)
        {
            // StateAgeMs is how long this node has been passive while the backup holds the air.
            // Once it reaches the failback delay, the primary asks the backup to yield but stays
            // standby for now; it takes the air later, in the both-standby branch.
            if (i.AutoFailback && i.StateAgeMs >= i.FailbackDelayMs)
                return new Decision(RedundancyNodeState.Standby, Reason.FailbackPending, SendYield: true);
            return new Decision(RedundancyNodeState.Standby, Reason.PeerActive);
        }

        // Both standby: Primary always re-takes the air (restore, PRD-17).
        return new Decision(RedundancyNodeState.Active, Reason.PeerStandby);
    }

    private static Decision DecideBackup(Input i, bool peerOnline, bool peerSending, bool clearManual)
    {
        // The Primary holds the air — stand by unconditionally, even if our
        // own engine has already on-aired (normal failback).
        if (peerSending)
            return new Decision(RedundancyNodeState.Standby, Reason.PeerSending, ClearManualStandby: clearManual);

        if (peerOnline)
        {
            // An active backup keeps the air while the peer is online but not sending, which is
            // the case while the primary waits out its failback delay.
            if (i.State == RedundancyNodeState.Active)
                return new Decision(RedundancyNodeState.Active, Reason.KeepingAir, ClearManualStandby: clearManual);
            // An online peer that is not sending, or is not Active, only triggers a takeover after
            // failoverMs of not sending, e.g. 5000 ms by default.
            if (i.PeerNotSendingMs >= i.FailoverMs)
                return new Decision(RedundancyNodeState.Active, Reason.PeerNotSending, ClearManualStandby: clearManual);
            return new Decision(RedundancyNodeState.Standby, Reason.PeerNotSendingYet, ClearManualStandby: clearManual);
        }

        // This is the same boot grace as the primary's: an unseen peer gets failoverMs from start
        // before this node takes the air.
        if (!i.PeerKnown && i.SinceStartMs < i.FailoverMs)
            return new Decision(RedundancyNodeState.Starting, Reason.WaitingPeer, ClearManualStandby: clearManual);
        return new Decision(RedundancyNodeState.Active, Reason.PeerOffline, ClearManualStandby: clearManual);
    }

    public sealed record Input(
        bool Enabled,
        RedundancyRole Role,
        RedundancyNodeState State,
        int StateAgeMs,
        bool LocalSending,
        bool PeerKnown,
        int PeerAgeMs,
        RedundancyNodeState PeerState,
        bool PeerSending,
        int PeerNotSendingMs,
        int SinceStartMs,
        int? YieldAgeMs,
        bool ManualStandby,
        int HeartbeatMs,
        int FailoverMs,
        bool AutoFailback,
        int FailbackDelayMs);

    /// <summary>
    /// SendYield, SetManualStandby and ClearManualStandby are requests for the caller to act on.
    /// Decide itself changes no state.
    /// </summary>
    public sealed record Decision(
        RedundancyNodeState State,
        string Reason,
        bool SendYield = false,
        bool SetManualStandby = false,
        bool ClearManualStandby = false);

    /// <summary>
    /// These strings are the reported reason for a decision; renaming one changes what callers see.
    /// </summary>
    public static class Reason
    {
        public const string Disabled = "disabled";
        public const string WaitingPeer = "waiting-peer";
        public const string PeerOffline = "peer-offline";
        public const string PeerStandby = "peer-standby";
        public const string PeerActive = "peer-active";
        public const string PeerSending = "peer-sending";
        public const string PeerNotSending = "peer-not-sending";
        public const string PeerNotSendingYet = "peer-not-sending-yet";
        public const string PeerTookOver = "peer-took-over";
        public const string PrimaryHolds = "primary-holds";
        public const string FailbackPending = "failback-pending";
        public const string YieldRequested = "yield-requested";
        public const string ReleasedManually = "released-manually";
        public const string KeepingAir = "keeping-air";
    }
}
