/*
 * Tests VbanSender against a loopback UdpClient acting as the receiving host: a block sent to a
 * target is split into packets with rising frame counters that decode back to the block, and with
 * no target or an unsupported rate nothing is sent while the peak meter still updates.
 */
using System.Net;
using System.Net.Sockets;
using NorraNia.Audio.Network;

namespace BririTro.Tests;

public class VbanSenderTests
{
    [Fact]
    public void Block_is_cut_into_numbered_packets_for_the_zone()
    {
        using var host = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
        // A two-second timeout makes a missing packet fail the test instead of hanging it.
        host.Client.ReceiveTimeout = 2000;
        using var sender = new VbanSender { Play = true };
        sender.SetTarget(IPAddress.Loopback, ((IPEndPoint)host.Client.LocalEndPoint!).Port, "hall");
        // 400 stereo frames split at the 179-frame Float32 limit give packets of 179, 179 and 42;
        // values cycle from 0 to 0.99, so the peak is 0.99.
        var block = Enumerable.Range(0, 400 * 2).Select(i => (i % 100) / 100f).ToArray();

        sender.Send(block, 2, 48000);

        var received = new List<float>();
        var from = new IPEndPoint(IPAddress.Any, 0);
        int[] expectedFrames = [179, 179, 42];
        for (uint i = 0; i < expectedFrames.Length; i++)
        {
            var packet = host.Receive(ref from);
            Assert.True(VbanPacket.TryParse(packet, out var header));
            Assert.Equal((expectedFrames[i], 2, 48000, "hall", i, true),
                (header.Frames, header.Channels, header.SampleRate, header.StreamName, header.FrameCounter, header.Play));
            var samples = new float[header.Frames * header.Channels];
            VbanPacket.Decode(packet, header, samples);
            received.AddRange(samples);
        }
        Assert.Equal(block, received);
        Assert.Equal(3, sender.Packets);
        // TakePeak returns the largest magnitude since the last call and resets it, so the second
        // call gives 0.
        Assert.Equal(0.99f, sender.TakePeak());
        Assert.Equal(0f, sender.TakePeak());
    }

    [Fact]
    public void Without_target_or_with_an_unknown_rate_it_only_meters()
    {
        using var host = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
        using var sender = new VbanSender();
        float[] block = [0.1f, -0.6f];

        sender.Send(block, 2, 48000);
        Assert.Equal(0.6f, sender.TakePeak());

        sender.SetTarget(IPAddress.Loopback, ((IPEndPoint)host.Client.LocalEndPoint!).Port, "hall");
        // 44000 is no rate the header can carry, so nothing is sent despite the target.
        sender.Send(block, 2, 44000);
        sender.SetTarget(null, 0, string.Empty);
        sender.Send(block, 2, 48000);

        Assert.Equal(0, sender.Packets);
        Assert.Equal(0, host.Available);
    }
}
