/*
 * Checks the fixed-size temperature packet that TemperaturePipeProtocol encodes and decodes. The
 * first test encodes a snapshot and expects Decode to return an equal snapshot when given a time
 * one second later. The second starts from a valid packet and shows Decode returning null in four
 * cases: the packet is older than 15 s, the status is Available without a CPU reading, the version
 * byte has been changed, or the buffer is truncated.
 */
using TorveRia.Web.Services;

namespace TorveRia.HardwareMonitor.Tests;

public class TemperaturePipeProtocolTests
{
    /// <summary>
    /// The fixed clock lets the test choose the "now" passed to Decode, which the freshness check
    /// compares against the encoded time.
    /// </summary>
    private static readonly DateTimeOffset Now = DateTimeOffset.FromUnixTimeMilliseconds(1_800_000_000_000);

    [Fact]
    public void Snapshot_round_trips_through_the_packet()
    {
        var snapshot = new HardwareTemperatureSnapshot(61.5, null, CpuTemperatureStatus.Available, Now);

        var packet = TemperaturePipeProtocol.Encode(snapshot);

        Assert.Equal(TemperaturePipeProtocol.PacketSize, packet.Length);
        Assert.Equal(snapshot, TemperaturePipeProtocol.Decode(packet, Now.AddSeconds(1)));
    }

    [Fact]
    public void Decode_refuses_stale_inconsistent_or_foreign_packets()
    {
        var good = TemperaturePipeProtocol.Encode(new HardwareTemperatureSnapshot(null, 70, CpuTemperatureStatus.DriverUnavailable, Now));
        Assert.NotNull(TemperaturePipeProtocol.Decode(good, Now));

        // Older than 15 s.
        Assert.Null(TemperaturePipeProtocol.Decode(good, Now.AddSeconds(16)));
        // Available without a CPU reading.
        Assert.Null(TemperaturePipeProtocol.Decode(
            TemperaturePipeProtocol.Encode(new HardwareTemperatureSnapshot(null, null, CpuTemperatureStatus.Available, Now)), Now));
        // Another version.
        var otherVersion = (byte[])good.Clone();
        // This test treats index 4 as the version byte, so writing 2 there must make Decode reject
        // the packet as foreign.
        otherVersion[4] = 2;
        Assert.Null(TemperaturePipeProtocol.Decode(otherVersion, Now));
        // Short read.
        Assert.Null(TemperaturePipeProtocol.Decode(good.AsSpan(0, 35), Now));
    }
}
