/*
 * Calls the default remote tool registry's tools directly, as a remote session would, and checks
 * the JSON each one answers. The calls run against the container that SupportTestBase builds.
 * Invoke parses the argument text, finds the tool with every scope allowed, and returns the parsed
 * JSON object. The project tests register faked project data before the call, and the tool reads
 * it back through the container. The Art-Net test sends real UDP packets over loopback to a free
 * port while the tool is listening.
 */
using System.Collections.ObjectModel;
using System.Net;
using System.Net.Sockets;
using System.Text.Json;
using System.Text.Json.Nodes;
using Prism.Ioc;
using TorveRia.Common;
using TorveRia.Common.Enums;
using TorveRia.Common.Interfaces;
using TorveRia.Support.Core;
using static TorveRia.Support.Tests.DeviceDiagnosticsTests;

namespace TorveRia.Support.Tests;

/// <summary>Each remote tool's answer, called as a session calls it.</summary>
public sealed class RemoteToolsTests : SupportTestBase
{
    /// <summary>
    /// A new registry for each test; it is also handed to the context, so a tool can reach the
    /// registry that called it.
    /// </summary>
    private readonly RemoteToolRegistry _tools = RemoteToolRegistry.CreateDefault();

    private async Task<JsonObject> Invoke(string tool, string args)
    {
        // The null arguments leave out the parts of the context that these tools are not expected
        // to need.
        var ctx = new RemoteToolContext(Container, null, _tools, null);
        // Every scope is allowed so no tool is held back by scope; the `!` means a misspelt tool
        // name fails as a null dereference rather than as an assertion.
        var result = await _tools.Find(tool, TorveRia.Common.Interfaces.Remote.RemoteScopes.All)!
            .InvokeAsync(JsonDocument.Parse(args).RootElement, ctx, CancellationToken.None);
        // Each tool tested here must answer JSON; the cast below also fails if the answer is an
        // array rather than an object.
        Assert.Equal("application/json", result.Mime);
        return (JsonObject)JsonNode.Parse(result.Content)!;
    }

    [Fact]
    public async Task AppInfo_reports_program_paths_and_licence_without_key()
    {
        // The variable is set for the whole process before the call, so the envLs section of the
        // answer can carry it.
        Environment.SetEnvironmentVariable("LS_TEST_MARK", "1");
        var j = await Invoke("app.info", "{}");
        // The logs folder follows the settings' documents folder, which the base class points at
        // its temp folder.
        Assert.Equal(Path.Combine(Docs, "logs"), (string?)j["logsDir"]);
        // The base class registers no licence source, so the licence reads as inactive.
        Assert.Equal(false, (bool?)j["license"]!["active"]);
        Assert.Equal("1", (string?)j["envLs"]!["LS_TEST_MARK"]);
        // The check runs over the whole serialized answer, so the key may not appear anywhere in
        // it.
        Assert.DoesNotContain("productKey", j.ToJsonString());
    }

    [Fact]
    public async Task ProjectSummary_counts_the_universes_of_each_DMX_port()
    {
        // Each fake converter reports a UniverseCount of 1, yet the expected total follows the DMX
        // ports: 2 on the first converter plus 3 on the second makes 5, and the Rs485 port adds
        // nothing.
        IArtNetConverter Converter(params PhysicalPortMode[] modes) => Fake.Of<IArtNetConverter>(("UniverseCount", 1),
            ("PortList", new FastObservableCollection<IPhysicalPort>(modes.Select(m => Fake.Of<IPhysicalPort>(("PortMode", m))))));
        // The project has no players, so only the standalone converters can add universes.
        var data = Fake.Of<IArtNetProjectData>(("TorveRiaPlayerCollection", Array.Empty<IBaseTorveRiaPlayer>()), ("StandaloneConverters", new[]
            { Converter(PhysicalPortMode.Dmx, PhysicalPortMode.Dmx), Converter(PhysicalPortMode.Dmx, PhysicalPortMode.Dmx, PhysicalPortMode.Dmx, PhysicalPortMode.Rs485) }));
        Container.RegisterInstance(Fake.Of<ICurrentLsProjectService>(("CurrentProject", Fake.Of<ILSProject>(("ArtNetProjectData", data)))));

        Assert.Equal(5, (int?)(await Invoke("project.summary", "{}"))["universes"]);
    }

    [Fact]
    public async Task ProjectSummary_leaves_out_the_internal_converter_of_a_player_that_does_not_use_it()
    {
        IArtNetConverter Converter(string header) => Fake.Of<IArtNetConverter>(("Header", header), ("UniverseCount", 1),
            ("PortList", new FastObservableCollection<IPhysicalPort>(new[] { Fake.Of<IPhysicalPort>(("PortMode", PhysicalPortMode.Dmx)) })));
        IArtNetConverter[] outs = [Converter("Internal"), Converter("Converter")];
        // This player has UseInternalConverter false, and both converters are among its outputs.
        var player = Fake.Of<IBaseTorveRiaPlayer>(("UseInternalConverter", false), ("ArtNodeOutList", new ObservableCollection<IArtNetConverter>(outs)));
        // There are no standalone converters, so universes can only come from the player's
        // outputs; the expected 1 leaves out the converter headed "Internal".
        var data = Fake.Of<IArtNetProjectData>(("AllConverters", outs), ("TorveRiaPlayerCollection", new[] { player }), ("StandaloneConverters", Array.Empty<IArtNetConverter>()));
        Container.RegisterInstance(Fake.Of<ICurrentLsProjectService>(("CurrentProject", Fake.Of<ILSProject>(("ArtNetProjectData", data)))));

        Assert.Equal(1, (int?)(await Invoke("project.summary", "{}"))["universes"]);
    }

    [Fact]
    public async Task AppState_reports_the_process()
    {
        var j = await Invoke("app.state", "{}");
        // The process running the test always has at least one thread, so any positive count
        // passes.
        Assert.True((long?)j["process"]!["threads"] > 0);
    }

    [Fact]
    public async Task SystemQuery_answers_a_kind_and_refuses_an_unknown_one()
    {
        // The kind is given as "OS" but the answer's section is keyed "os".
        var j = await Invoke("system.query", """{"kind":"OS"}""");
        Assert.Equal(Environment.MachineName, (string?)j["os"]!["machine"]);
        var network = await Invoke("system.query", """{"kind":"network"}""");
        // Only the type is checked, because the adapters differ from machine to machine.
        Assert.IsType<JsonArray>(network["network"]!["adapters"]);
        // An unknown kind reaches the caller as an InvalidOperationException raised through
        // Invoke.
        await Assert.ThrowsAsync<InvalidOperationException>(() => Invoke("system.query", """{"kind":"gpus"}"""));
    }

    [Fact]
    public async Task ArtNetListen_reports_senders_their_universes_and_our_poll()
    {
        var port = FreeUdpPort();
        // The call is not awaited yet, so the one-second listening window is open while the
        // packets below are sent.
        var listen = Invoke("artnet.listen", $$"""{"seconds":1,"port":{{port}}}""");
        // This gives the listener time to bind before the first packet arrives.
        await Task.Delay(300);
        using (var udp = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0)))
        {
            // 18 header bytes followed by 512 DMX slots.
            var dmx = new byte[18 + 512];
            "Art-Net\0"u8.CopyTo(dmx);
            // In the Art-Net header the opcode sits little-endian at bytes 8–9, so 0x50 at byte 9
            // makes this an ArtDmx packet (0x5000). Bytes 14 and 15 are the universe's low and
            // high bytes, which gives the 0x123 checked below. Byte 17 is the data length's low
            // byte.
            dmx[9] = 0x50; dmx[11] = 14; dmx[14] = 0x23; dmx[15] = 0x01; dmx[17] = 2;
            udp.Send(dmx, new IPEndPoint(IPAddress.Loopback, port));
            // The same packet is sent twice, which is why the sender's dmx count is expected to be
            // 2.
            udp.Send(dmx, new IPEndPoint(IPAddress.Loopback, port));
        }
        var j = await listen;

        Assert.Equal(port, (int?)j["port"]);
        var senders = j["senders"]!.AsArray().Select(s => s!.AsObject()).ToList();
        // The ArtPoll went to this machine's port and came back in (polls), the ArtDmx counted as data.
        Assert.Contains(senders, s => (long?)s["polls"] >= 1);
        // Exactly one sender has two data packets: the test's own socket.
        var dmxSender = Assert.Single(senders, s => (long?)s["dmx"] == 2);
        Assert.Equal(0x123, (int?)dmxSender["universes"]![0]);
    }

    /// <summary>
    /// Binding to port 0 lets the OS choose a free port. The probe is disposed on return, which
    /// frees that port for the listener.
    /// </summary>
    private static int FreeUdpPort()
    {
        using var probe = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
        return ((IPEndPoint)probe.Client.LocalEndPoint!).Port;
    }
}
