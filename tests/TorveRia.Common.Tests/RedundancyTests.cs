/*
 * Tests the redundancy protocol and rules. Heartbeats are encoded with a key, and decoding fails
 * with a named error on a wrong key, changed bytes, a clock gap, a wrong version or non-JSON text.
 * RedundancyRules.Decide picks the node state from the facts built by Facts, which covers standby,
 * takeover, start-up, failback with yield and a disabled node.
 */
using System.Text;
using System.Text.Json.Nodes;
using TorveRia.Common.Enums;
using TorveRia.Common.Redundancy;

namespace TorveRia.Common.Tests;

public class RedundancyTests
{
    private static readonly DateTime Now = new(2025, 5, 1, 12, 0, 0, DateTimeKind.Utc);

    [Fact]
    public void Signed_heartbeat_decodes_only_with_the_same_key_unchanged_and_in_time()
    {
        var node = new RedundancyNodeInfo { InstanceId = "a", Host = "stage-pc", Role = RedundancyRole.Primary, State = RedundancyNodeState.Active };
        byte[] data = RedundancyProtocol.Encode(RedundancyProtocol.HeartbeatBody(node, Now), "key");

        // The decoded document owns the body, so the body is read only inside the using block.
        using (var doc = RedundancyProtocol.TryDecode(data, "key", Now.AddSeconds(2), out var body, out string error))
        {
            Assert.NotNull(doc);
            Assert.Equal(RedundancyProtocol.OpHeartbeat, RedundancyProtocol.Op(body));
            var parsed = RedundancyProtocol.ParseHeartbeat(body, "127.0.0.1");
            Assert.Equal((RedundancyRole.Primary, RedundancyNodeState.Active, "stage-pc"), (parsed.Role, parsed.State, parsed.Host));
        }

        AssertRefused(data, "other", Now, "signature");
        // Changing one word inside the signed message breaks the signature even with the right
        // key.
        AssertRefused(Encoding.UTF8.GetBytes(Encoding.UTF8.GetString(data).Replace("stage-pc", "evil-pc")), "key", Now, "signature");
        // A message read a minute after it was made is refused, while two seconds later it was
        // accepted.
        AssertRefused(data, "key", Now.AddMinutes(1), "clock-skew");
        AssertRefused(Encoding.UTF8.GetBytes("{\"v\":2,\"sig\":\"\",\"body\":{}}"), "key", Now, "version");
        AssertRefused(Encoding.UTF8.GetBytes("not json"), "key", Now, "json");
    }

    private static void AssertRefused(byte[] data, string key, DateTime now, string expected)
    {
        Assert.Null(RedundancyProtocol.TryDecode(data, key, now, out _, out string error));
        Assert.Equal(expected, error);
    }

    /// <summary>
    /// Builds the positional input record. Defaults describe a healthy backup-side view: the peer
    /// is known, recently heard, active and sending, a minute has passed since start, and nothing
    /// is manual. The trailing settings are fixed for all tests.
    /// </summary>
    private static RedundancyRules.Input Facts(RedundancyRole role, RedundancyNodeState state = RedundancyNodeState.Standby,
        bool peerKnown = true, int peerAgeMs = 100, RedundancyNodeState peerState = RedundancyNodeState.Active,
        bool peerSending = true, int peerNotSendingMs = 0, int sinceStartMs = 60_000, int? yieldAgeMs = null,
        bool manual = false, bool localSending = true, int stateAgeMs = 0) =>
        new(true, role, state, stateAgeMs, localSending, peerKnown, peerAgeMs, peerState, peerSending, peerNotSendingMs,
            sinceStartMs, yieldAgeMs, manual, 1000, 5000, true, 10_000);

    [Fact]
    public void Backup_stands_by_while_the_primary_sends_and_takes_over_when_it_goes_silent()
    {
        Assert.Equal(RedundancyNodeState.Standby, RedundancyRules.Decide(Facts(RedundancyRole.Backup)).State);

        // With the peer last heard 6000 ms ago the backup goes active and gives the peer being
        // offline as the reason.
        var silent = RedundancyRules.Decide(Facts(RedundancyRole.Backup, peerAgeMs: 6000));
        Assert.Equal((RedundancyNodeState.Active, RedundancyRules.Reason.PeerOffline), (silent.State, silent.Reason));

        // A peer that still talks but has not sent for 5000 ms is also taken over.
        var notSending = RedundancyRules.Decide(Facts(RedundancyRole.Backup, peerSending: false, peerNotSendingMs: 5000));
        Assert.Equal(RedundancyNodeState.Active, notSending.State);
    }

    [Fact]
    public void Primary_waits_for_an_unseen_peer_then_fails_back_with_a_yield()
    {
        // One second after start, with no peer seen yet, the primary stays in Starting and its
        // output is suppressed.
        var boot = RedundancyRules.Decide(Facts(RedundancyRole.Primary, peerKnown: false, sinceStartMs: 1000));
        Assert.Equal(RedundancyNodeState.Starting, boot.State);
        Assert.True(RedundancyRules.OutputSuppressed(boot.State));

        // A standby primary whose state is old enough, with an active peer, stays standby and asks
        // the peer to yield.
        var failback = RedundancyRules.Decide(Facts(RedundancyRole.Primary, stateAgeMs: 10_000));
        Assert.Equal((RedundancyNodeState.Standby, true), (failback.State, failback.SendYield));

        // The backup receiving that yield request names it as the reason for its decision.
        var yielded = RedundancyRules.Decide(Facts(RedundancyRole.Backup, state: RedundancyNodeState.Active, peerSending: false, yieldAgeMs: 2000));
        Assert.Equal(RedundancyRules.Reason.YieldRequested, yielded.Reason);
    }

    [Fact]
    public void Active_primary_that_is_not_sending_gives_way_to_a_sending_backup()
    {
        var d = RedundancyRules.Decide(Facts(RedundancyRole.Primary, state: RedundancyNodeState.Active, localSending: false));
        // The primary steps down and sets manual standby, so it does not take over again on its
        // own.
        Assert.Equal((RedundancyNodeState.Standby, true), (d.State, d.SetManualStandby));

        // The with-expression copies the default facts and turns only Enabled off, which gives
        // Disabled.
        Assert.Equal(RedundancyNodeState.Disabled, RedundancyRules.Decide(Facts(RedundancyRole.Primary) with { Enabled = false }).State);
    }
}
