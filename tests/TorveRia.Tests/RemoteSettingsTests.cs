/*
 * Checks that settings changed through the MCP settings tools or the remote settings service reach
 * the services that use them. It covers the web server port, the Art-Net rate seen by device
 * diagnostics, and sun times computed from a location. It also covers an OSC input that starts,
 * moves ports, refuses a busy port and stops while the trigger runtime runs. The tools are given
 * no container, so each test builds one first, which becomes the static container.
 */
using System.Globalization;
using System.Net;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using Prism.Ioc;
using TorveRia.Common.Interfaces;
using TorveRia.Common.Interfaces.Diagnostics;
using TorveRia.Mcp.Actions;
using TorveRia.Mcp.Tools;
using TorveRia.Services;
using TorveRia.Triggers;

namespace TorveRia.Tests;

/// <summary>Remote settings (MCP tools, the web's settings service) reaching the parts that read them.</summary>
public sealed class RemoteSettingsTests : IDisposable
{
    private readonly string _docs = Path.Combine(Path.GetTempPath(), "torveria-remote-" + Guid.NewGuid().ToString("N"));

    /// <summary>The engine settings (user.settings.json) of every test of this assembly go to a temp file.</summary>
    [ModuleInitializer]
    internal static void EngineSettingsInTemp()
    {
        // A [ModuleInitializer] runs once when the assembly loads, before any test; the random
        // file name keeps concurrent test runs apart.
        NorraNia.Properties.Settings.FilePath = Path.Combine(Path.GetTempPath(), "torveria-tests-" + Guid.NewGuid().ToString("N") + ".json");
        NorraNia.Properties.Settings.Reload();
    }

    public RemoteSettingsTests()
    {
        // xUnit builds a new instance for each test, so every test here starts with this flag on.
        // Because the flag lives on static settings, it also stays on afterwards.
        NorraNia.Properties.Settings.Default.McpAllowInfra = true;
    }

    public void Dispose()
    {
        if (Directory.Exists(_docs)) Directory.Delete(_docs, true);
    }

    private IContainerExtension Container() => Program.CreateContainer(new SettingsService(_docs));

    [Fact]
    public void A_web_server_port_set_by_the_MCP_tool_is_the_port_the_server_binds()
    {
        IContainerExtension c = Container();

        new SettingsTools().UpdateWebServer(new WebServerSpec { Port = 17120, AllowHttp = true });

        Assert.Equal(17120, c.Resolve<IWebServerService>().Port);
        Assert.True(c.Resolve<ISettingsService>().WebServerAllowHttp);
    }

    [Fact]
    public async Task Device_diagnostics_report_the_Art_Net_rate_set_by_the_MCP_tool()
    {
        IContainerExtension c = Container();
        new SettingsTools().UpdateArtNet(new ArtNetSpec { Fps = 55, PhysicalAddress = "02:00:00:00:00:01" });

        IDeviceDiagnosticsService diagnostics = c.Resolve<IDeviceDiagnosticsService>();
        diagnostics.Start();
        try
        {
            // Waits up to 5 s for a first snapshot, one with a non-zero Stamp.
            for (int i = 0; i < 100 && diagnostics.Snapshot().Stamp == 0; i++) await Task.Delay(50);
            Assert.Equal(55, diagnostics.Snapshot().Engine.TargetFps);
            Assert.Equal(55, c.Resolve<IRemoteSettingsService>().Read(false).ArtNet.Fps);
        }
        finally
        {
            diagnostics.Stop();
        }
    }

    [Fact]
    public void A_set_location_gives_its_sunrise_sunset_and_time_zone()
    {
        IContainerExtension c = Container();
        new SettingsTools().UpdateLocation(new LocationSpec { Latitude = 51.5, Longitude = -0.13 });   // London

        LocationOptions location = c.Resolve<IRemoteSettingsService>().Read(false).Location;
        TimeSpan offset = TimeZoneInfo.Local.GetUtcOffset(DateTime.UtcNow);
        // Turns an hh:mm local time into a UTC time of day. It subtracts the current offset, adds
        // a day and keeps the remainder of a day, so the result stays within 0–24 h. With an
        // offset of +02:00, 01:30 gives 23:30.
        TimeSpan Utc(string local) => TimeSpan.FromTicks((TimeSpan.ParseExact(local, @"hh\:mm", CultureInfo.InvariantCulture) - offset + TimeSpan.FromDays(1)).Ticks % TimeSpan.TicksPerDay);
        // The bounds are bands of hours because the real sunrise and sunset move with the date the
        // test runs.
        Assert.InRange(Utc(location.Sunrise), new TimeSpan(3, 40, 0), new TimeSpan(8, 10, 0));
        Assert.InRange(Utc(location.Sunset), new TimeSpan(15, 45, 0), new TimeSpan(21, 25, 0));
        Assert.Equal(TimeZoneInfo.Local.Id, location.TimeZone);
    }

    [Fact]
    public async Task OSC_enabled_at_run_time_listens_rebinds_keeps_a_busy_port_out_and_stops()
    {
        IContainerExtension c = Container();
        ITriggerRuntime runtime = c.Resolve<ITriggerRuntime>();
        await runtime.StartAsync();
        IRemoteSettingsService remote = c.Resolve<IRemoteSettingsService>();
        try
        {
            Assert.False(remote.Read(false).Osc.Running);

            // Apply returns null on success and an error code otherwise, as the busy port below
            // shows.
            Assert.Null(remote.Apply(new OscOptions { Enabled = true, InputPort = 17150 }));
            Assert.True(remote.Read(false).Osc.Running);
            await SendAndSeeAsync(runtime, 17150, 7);

            Assert.Null(remote.Apply(new OscOptions { Enabled = true, InputPort = 17151 }));
            await SendAndSeeAsync(runtime, 17151, 8);

            // Binding the port first makes the runtime's bind fail. The old port 17151 stays
            // configured and keeps receiving.
            using (UdpClient busy = new(new IPEndPoint(IPAddress.Any, 17152)))
                Assert.Equal("OscStartFailed", remote.Apply(new OscOptions { Enabled = true, InputPort = 17152 }));
            Assert.Equal(17151, remote.Read(false).Osc.InputPort);
            await SendAndSeeAsync(runtime, 17151, 9);

            Assert.Null(remote.Apply(new OscOptions { Enabled = false, InputPort = 17151 }));
            Assert.False(remote.Read(false).Osc.Running);
        }
        finally
        {
            await runtime.DisposeAsync();
        }
    }

    /// <summary>Sends "/fader/1 ,i value" to the port and waits until the runtime has seen it.</summary>
    private static async Task SendAndSeeAsync(ITriggerRuntime runtime, int port, int value)
    {
        // An OSC message: the address padded with nulls to 12 bytes, the type tag ,i padded to 4
        // bytes, then a big-endian int32 whose low byte is value. Value must therefore fit in
        // 0–255.
        byte[] packet = [.. "/fader/1\0\0\0\0,i\0\0"u8, 0, 0, 0, (byte)value];
        using UdpClient udp = new();
        // Resends every 50 ms for up to 5 s, since a UDP packet sent before the listener is bound
        // is lost.
        for (int i = 0; i < 100; i++)
        {
            await udp.SendAsync(packet, new IPEndPoint(IPAddress.Loopback, port));
            await Task.Delay(50);
            // Each step sends a new value, so a value left over from the previous port cannot
            // pass. Equals compares against a boxed int, so the runtime must store the value as an
            // int.
            if (runtime.TryGetLastValue("OSC", "/fader/1", out object? seen) && Equals(seen, value)) return;
        }
        Assert.Fail($"OSC value {value} on port {port} not seen");
    }
}
