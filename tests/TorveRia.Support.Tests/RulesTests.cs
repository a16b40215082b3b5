/*
 * Tests the pure rule functions on their own, without a container. DevicePresenceRules is checked
 * for how it builds a device key, decides a device's presence and lists its issues.
 * ForeignArtNetSenderWatch.Select is checked for how it picks foreign senders out of listener
 * records.
 */
using TorveRia.Common.Interfaces.Diagnostics;
using TorveRia.Support.ArtNet;
using TorveRia.Support.Diagnostics;

namespace TorveRia.Support.Tests;

public sealed class RulesTests
{
    [Fact]
    public void Device_presence_follows_key_polls_and_last_sighting()
    {
        var now = new DateTime(2026, 12, 13, 12, 0, 0, DateTimeKind.Utc);
        var after = TimeSpan.FromSeconds(10);
        // A full six-byte MAC becomes an upper-case hex key without separators, while a MAC that
        // is too short falls back to a key built from the IP.
        Assert.Equal("mac:AABBCCDDEEFF", DevicePresenceRules.KeyOf("aa:bb:cc:dd:ee:ff", "127.0.0.2"));
        Assert.Equal("ip:127.0.0.2", DevicePresenceRules.KeyOf("aa:bb", "127.0.0.2"));

        // Worked cases: not polled gives NotPolled; an empty key gives Unlinked; a count of 1
        // against 2 gives Unknown, while 2 of 2 with no sighting gives Offline.
        Assert.Equal(DevicePresence.NotPolled, DevicePresenceRules.Decide("", false, null, now, after, 0, 2));
        Assert.Equal(DevicePresence.Unlinked, DevicePresenceRules.Decide("", true, null, now, after, 5, 2));
        Assert.Equal(DevicePresence.Unknown, DevicePresenceRules.Decide("ip:x", true, null, now, after, 1, 2));
        Assert.Equal(DevicePresence.Offline, DevicePresenceRules.Decide("ip:x", true, null, now, after, 2, 2));
        // The boundary is inclusive: a sighting exactly 10 s old is Online, and one 1 ms older is
        // Offline.
        Assert.Equal(DevicePresence.Online, DevicePresenceRules.Decide("ip:x", true, now - after, now, after, 9, 2));
        Assert.Equal(DevicePresence.Offline, DevicePresenceRules.Decide("ip:x", true, now - after - TimeSpan.FromMilliseconds(1), now, after, 9, 2));

        var issues = DevicePresenceRules.Issues(DevicePresence.Unlinked, true, true, true);
        // With every flag raised the issues come in this order, with the presence's Unlinked
        // placed second.
        Assert.Equal(["send-error", DeviceIssue.Unlinked, "duplicate-ip", "subnet"], issues);
        // An online device with only the middle flag raised does not count as a problem.
        Assert.False(DevicePresenceRules.CountsAsProblem(DevicePresenceRules.Issues(DevicePresence.Online, false, true, false)));
    }

    [Fact]
    public void Foreign_senders_are_the_recent_data_senders_on_project_universes()
    {
        var now = DateTime.Now;
        var nowMs = 1_000_000L;
        // Builds a sender that has counted ten ArtDmx packets, spaced 400 ms apart and ending at
        // nowMs.
        ArtNetListener.Sender Sender(string ip, bool self, int universe, DateTime last)
        {
            var s = new ArtNetListener.Sender(ip, self, last);
            var dmx = new byte[18];
            "Art-Net\0"u8.CopyTo(dmx);
            // Only byte 14 carries the universe here, so this helper can express universes 0–255
            // only.
            dmx[9] = 0x50; dmx[14] = (byte)universe;
            for (var i = 0; i < 10; i++) s.Count(dmx, last, nowMs - i * 400);
            return s;
        }

        // Only the first sender passes: the others are the program itself, a sender on a universe
        // outside the project, and a sender last seen 6 s ago.
        var picked = ForeignArtNetSenderWatch.Select(
        [
            Sender("127.0.0.2", false, 3, now),                          // foreign, on a project universe
            Sender("127.0.0.3", true, 3, now),                           // ourselves
            Sender("127.0.0.4", false, 9, now),                          // not a project universe
            Sender("127.0.0.5", false, 3, now.AddSeconds(-6)),           // went quiet
        ], new HashSet<int> { 3, 4 }, now, nowMs);

        var one = Assert.Single(picked);
        Assert.Equal("127.0.0.2", one.Address);
        Assert.Equal([3], one.Universes);
        // The rate for the ten packets counted by the helper is expected to come out at exactly
        // 2.0 per second.
        Assert.Equal(2.0, one.PacketsPerSecond);
    }
}
