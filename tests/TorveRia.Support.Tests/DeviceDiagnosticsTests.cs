using System.Net;
using System.Net.Sockets;
using System.Reflection;
using Prism.Ioc;
using TorveRia.Common.Interfaces;
using TorveRia.Common.Interfaces.Diagnostics;
using TorveRia.Support.ArtNet;
using TorveRia.Support.Diagnostics;

namespace TorveRia.Support.Tests;

public sealed class DeviceDiagnosticsTests : SupportTestBase
{
    [Fact]
    public async Task Converter_answering_the_poll_is_online_and_can_be_located()
    {
        int port;
        // Binding port 0 and closing the socket picks a port that was free a moment ago, for both
        // the service and the node.
        using (var probe = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0))) port = ((IPEndPoint)probe.Client.LocalEndPoint!).Port;
        var uid = Guid.NewGuid();
        // The converter covers universes 1 and 2 (start 1, count 2), which the engine snapshot
        // reports as UniversesInProject = 2.
        var converter = Fake.Of<IArtNetConverter>(("Uid", uid), ("Header", "stage left"), ("IPUnicast", IPAddress.Parse("127.0.0.2")),
            ("Mac", ""), ("StartUniverse", 1), ("UniverseCount", 2));
        var data = Fake.Of<IArtNetProjectData>(("TorveRiaPlayerCollection", Array.Empty<IBaseTorveRiaPlayer>()),
            ("StandaloneConverters", new[] { converter }), ("AllConverters", new[] { converter }));
        Container.RegisterInstance(Fake.Of<ICurrentLsProjectService>(("CurrentProject", Fake.Of<ILSProject>(("ArtNetProjectData", data)))));

        // The node: answers ArtPoll with ArtPollReply, and records what else it is sent.
        using var node = new UdpClient(AddressFamily.InterNetwork);
        // ReuseAddress lets the node bind the same port number the service uses, on its own
        // loopback address.
        node.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
        node.Client.Bind(new IPEndPoint(IPAddress.Parse("127.0.0.2"), port));

        // Port must be set before Start, so that the service polls and listens on the test's port.
        using var service = new DeviceDiagnosticsService(Container) { Port = port };
        service.Start();
        // The first packet the node receives must be exactly the listener's poll packet.
        var poll = await node.ReceiveAsync().WaitAsync(TimeSpan.FromSeconds(10));
        Assert.Equal(ArtNetListener.ArtPollPacket(), poll.Buffer);
        // In the 239-byte reply, the text at offset 26 is read back as ReplyName. Bytes 16 and 17
        // (1 and 7) are read as firmware "1.7".
        var reply = new byte[239];
        "Art-Net\0"u8.CopyTo(reply);
        reply[9] = 0x21;
        "stage-left-node"u8.CopyTo(reply.AsSpan(26));
        reply[16] = 1; reply[17] = 7;
        // The reply goes back to the address the poll came from, on the shared port.
        await node.SendAsync(reply, new IPEndPoint(poll.RemoteEndPoint.Address, port));

        // Each try polls again, so a reply lost between polls is retried, until the only device is
        // Online.
        await Until(() => { service.PollNow(); return service.Snapshot().Devices is [{ Presence: DevicePresence.Online }]; });
        var snap = service.Snapshot();
        var device = snap.Devices[0];
        Assert.Equal(("stage left", "stage-left-node", "1.7"), (device.Name, device.ReplyName, device.Firmware));
        Assert.Contains(snap.Events, e => e.Kind == DiagnosticsEventKind.FirstSeen && e.Uid == uid);
        Assert.Equal(2, snap.Engine.UniversesInProject);
        Assert.Equal(0, snap.ProblemCount);

        Assert.True(service.Locate(uid));
        UdpReceiveResult locate;
        // Other packets such as repeated polls can arrive first. The loop skips them until a
        // 107-byte packet comes in.
        do locate = await node.ReceiveAsync().WaitAsync(TimeSpan.FromSeconds(10));
        while (locate.Buffer.Length != 107);
        Assert.Equal(0x04, locate.Buffer[106]);
        // An unknown uid matches no converter, so Locate returns false.
        Assert.False(service.Locate(Guid.NewGuid()));
    }

    /// <summary>An interface whose named members return the given values and all others their default.</summary>
    public class Fake : DispatchProxy
    {
        /// <summary>
        /// Holds the member name and value pairs. Of replaces this whole dictionary for each proxy
        /// it creates.
        /// </summary>
        private Dictionary<string, object?> _values = new();

        /// <summary>
        /// Duplicate member names make ToDictionary throw, so each name may appear once.
        /// </summary>
        public static T Of<T>(params (string Member, object? Value)[] values) where T : class
        {
            var proxy = Create<T, Fake>();
            ((Fake)(object)proxy)._values = values.ToDictionary(v => v.Member, v => v.Value);
            return proxy;
        }

        protected override object? Invoke(MethodInfo? method, object?[]? args)
        {
            // A property getter is looked up by the property's name without "get_". Any other
            // method, setters included, is looked up by its full method name.
            var name = method!.Name.StartsWith("get_") ? method.Name[4..] : method.Name;
            if (_values.TryGetValue(name, out var value)) return value;
            // Names with no entry return default(T) for value types, and null for reference types
            // and void.
            return method.ReturnType.IsValueType && method.ReturnType != typeof(void) ? Activator.CreateInstance(method.ReturnType) : null;
        }
    }
}
