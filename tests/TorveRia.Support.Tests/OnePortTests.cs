using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using NorraNia;
using Prism.Ioc;
using TorveRia.Common;
using TorveRia.Common.Enums;
using TorveRia.Common.Interfaces;
using TorveRia.Common.Interfaces.Diagnostics;
using TorveRia.Support.ArtNet;
using TorveRia.Support.Diagnostics;
using TorveRia.Triggers;
using static TorveRia.Support.Tests.DeviceDiagnosticsTests;

namespace TorveRia.Support.Tests;

/// <summary>The program's Art-Net listeners on one port in one process.</summary>
public sealed class OnePortTests : SupportTestBase
{
    [Fact]
    public async Task Trigger_source_diagnostics_and_foreign_sender_watch_each_see_every_packet_of_one_port()
    {
        int port;
        using (var probe = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0))) port = ((IPEndPoint)probe.Client.LocalEndPoint!).Port;
        // The converter uses broadcast mode and has one physical port covering universe 1 only.
        // That is the universe the DMX packet below carries.
        var converter = Fake.Of<IArtNetConverter>(("Uid", Guid.NewGuid()), ("Header", "stage"), ("IPUnicast", IPAddress.Parse("127.0.0.2")),
            ("Mac", ""), ("StartUniverse", 1), ("UniverseCount", 1), ("BroadcastMode", ArtNetInSendReceiveType.Broadcast),
            ("PortList", new FastObservableCollection<IPhysicalPort> { Fake.Of<IPhysicalPort>(("StartUniverse1", 1), ("LastUniverse1", 1)) }));
        var data = Fake.Of<IArtNetProjectData>(("TorveRiaPlayerCollection", Array.Empty<IBaseTorveRiaPlayer>()),
            ("StandaloneConverters", new[] { converter }), ("AllConverters", new[] { converter }));
        Container.RegisterInstance(Fake.Of<ICurrentLsProjectService>(("CurrentProject", Fake.Of<ILSProject>(("ArtNetProjectData", data)))));
        // LSEngine.Instance is static and shared, so the old instance is kept and put back in the
        // finally block even if the wait fails.
        var engine = LSEngine.Instance;
        LSEngine.Instance = new LSEngine { ArtNetEngine = Fake.Of<IArtNetEngine>(("Status", RunStatus.Running)) };

        // The converter answers each ArtPoll; a console on this machine sends DMX to the port.
        using var node = new UdpClient(AddressFamily.InterNetwork);
        node.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
        node.Client.Bind(new IPEndPoint(IPAddress.Parse("127.0.0.2"), port));
        using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(30));
        // Answers every poll with the same bare reply until cts is cancelled, sending it back to
        // the poller on the shared port.
        _ = Task.Run(async () =>
        {
            var reply = new byte[239];
            "Art-Net\0"u8.CopyTo(reply);
            reply[9] = 0x21;
            while (!cts.IsCancellationRequested)
            {
                var poll = await node.ReceiveAsync(cts.Token);
                await node.SendAsync(reply, new IPEndPoint(poll.RemoteEndPoint.Address, port));
            }
        });
        using var console = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
        // The assertion below expects the trigger source to read this packet as universe 1,
        // channel 1, value 200.
        var dmx = new byte[19];
        "Art-Net\0"u8.CopyTo(dmx);
        dmx[9] = 0x50;
        dmx[14] = 1;
        dmx[17] = 1;
        dmx[18] = 200;

        await using var source = new ArtNetTriggerSource(port);
        var events = new ConcurrentQueue<ITriggerEvent>();
        // Drains trigger events into a concurrent queue on another thread until the token ends the
        // enumeration.
        var pump = Task.Run(async () => { await foreach (var e in source.ListenAsync(cts.Token)) events.Enqueue(e); });
        using var diagnostics = new DeviceDiagnosticsService(Container) { Port = port };
        using var watch = new ForeignArtNetSenderWatch(Container) { Port = port };
        try
        {
            diagnostics.Start();
            watch.Start();
            // Each try sends the DMX again and polls again. All three conditions must hold on the
            // same try; the second argument sets a longer limit.
            await Until(() =>
            {
                console.Send(dmx, new IPEndPoint(IPAddress.Loopback, port));
                diagnostics.PollNow();
                return events.Any(e => e.Address == "universe:1/ch:1" && (int)e.Value! == 200)
                    && diagnostics.Snapshot().Devices is [{ Presence: DevicePresence.Online }]
                    && watch.Snapshot().Any(s => s.Address == "127.0.0.1" && s.Universes.SequenceEqual([1]));
            }, 20000);
        }
        finally
        {
            // Cancelling stops both the responder loop and the event pump. Awaiting the pump after
            // the finally block lets the enumeration end before the source is disposed.
            cts.Cancel();
            LSEngine.Instance = engine;
        }
        await pump;
    }
}
