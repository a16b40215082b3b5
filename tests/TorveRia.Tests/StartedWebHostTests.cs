/*
 * Starts the program itself, not only the web host, and checks that the diagnostics API and page
 * first report a converter's subnet warning and then show output held back by redundancy. Setup
 * sets two environment variables, starts the host and points ContainerLocator at its container. It
 * then writes a project with one converter tied to a real network card by the card's hardware
 * address, and passes that project to Program.StartAsync. Teardown stops the program before
 * cancelling its token and disposing the host. The machine needs a non-loopback card with an IPv4
 * address and a hardware address, or First throws and setup fails.
 */
using System.Net;
using System.Net.Http.Json;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text.Json;
using Prism.Ioc;
using TorveRia.Common.Enums;
using TorveRia.Common.Interfaces.Diagnostics;
using TorveRia.Common.Interfaces.Redundancy;
using TorveRia.Common.Redundancy;
using TorveRia.Services;

namespace TorveRia.Tests;

/// <summary>The web host over a container that the program's start (Program.StartAsync) has set going.</summary>
public sealed class StartedWebHostTests : IAsyncLifetime
{
    /// <summary>
    /// A private fixture rather than the shared web collection, so this class gets its own host,
    /// container and documents folder.
    /// </summary>
    private readonly WebHostFixture _web = new();
    private readonly CancellationTokenSource _stopping = new();
    private NetworkInterface _card = null!;
    private UnicastIPAddressInformation _cardV4 = null!;

    public async Task InitializeAsync()
    {
        Environment.SetEnvironmentVariable("LS_ARTNET_POLL_ADDRESS", "127.0.0.1");
        Environment.SetEnvironmentVariable("LS_DISABLE_FOREIGN_ARTNET_WATCH", "1");
        await _web.InitializeAsync();
        ContainerLocator.SetContainerExtension(_web.Container);
        // a converter at 127.0.0.5 that sends on a card of this machine with another subnet
        (_card, _cardV4) = NetworkInterface.GetAllNetworkInterfaces()
            .Select(n => (n, n.GetIPProperties().UnicastAddresses.FirstOrDefault(u => u.Address.AddressFamily == AddressFamily.InterNetwork)!))
            .First(c => c.Item2 != null && c.n.NetworkInterfaceType != NetworkInterfaceType.Loopback && c.n.GetPhysicalAddress().GetAddressBytes().Length > 0);
        string project = Path.Combine(_web.Docs, "show.ls");
        File.WriteAllText(project, $"""<project version="1.0"><artnet><converter header="Stage left" ip="127.0.0.5" customnic="1" nic="{_card.GetPhysicalAddress()}" /></artnet></project>""");
        await Program.StartAsync(_web.Container, project, _stopping.Token);
    }

    public async Task DisposeAsync()
    {
        await Program.StopAsync(_web.Container);
        _stopping.Cancel();
        await _web.DisposeAsync();
    }

    [Fact]
    public async Task The_diagnostics_page_answers_with_the_subnet_warning_and_the_output_held_back_by_redundancy()
    {
        (HttpClient client, _) = await _web.SignedInAsync();
        string warning = $"127.0.0.5 is outside the subnet of {_card.Name} ({_cardV4.Address}/{_cardV4.PrefixLength})";

        JsonElement device = default;
        // Polls up to 50 times, 100 ms apart, so about five seconds, until a device appears;
        // FirstOrDefault on an empty array gives a default element of kind Undefined, which keeps
        // the loop going.
        for (int i = 0; i < 50 && device.ValueKind != JsonValueKind.Object; i++, await Task.Delay(100))
            device = (await client.GetFromJsonAsync<JsonElement>("api/diagnostics/status")).GetProperty("devices").EnumerateArray().FirstOrDefault();
        Assert.Equal(warning, device.GetProperty("subnetWarning").GetString());
        string page = await client.GetStringAsync("diagnostics");
        Assert.Contains(warning, page);
        Assert.Contains("dg-engine-state off", page);

        // a backup that has not heard its peer yet holds the output back
        RedundancyService redundancy = (RedundancyService)_web.Container.Resolve<IRedundancyService>();
        redundancy.LocalAddress = IPAddress.Loopback;
        // A FailoverMs of 60000 keeps the backup waiting for its peer for the whole test; Apply is
        // expected to return null for these settings.
        Assert.Null(redundancy.Apply(new RedundancySettings
        { Enabled = true, Role = RedundancyRole.Backup, PeerAddress = "127.0.0.2", Port = 17320, SharedKey = "k", HeartbeatMs = 100, FailoverMs = 60000 }));
        IDeviceDiagnosticsService diagnostics = _web.Container.Resolve<IDeviceDiagnosticsService>();
        // PollNow refreshes the snapshot on each round, again for up to about five seconds.
        for (int i = 0; i < 50 && diagnostics.Snapshot().Engine.SuppressedReason != RedundancyRules.Reason.WaitingPeer; i++, await Task.Delay(100))
            diagnostics.PollNow();
        Assert.Contains("dg-engine-state suppressed", await client.GetStringAsync("diagnostics"));
    }
}
