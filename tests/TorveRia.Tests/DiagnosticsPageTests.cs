/*
 * Checks the Diagnostics page's texts in two ways. The first test builds every resource key the
 * page can form from a service code and asserts that each one resolves. The codes cover presences,
 * issues, failure codes for IOException and for every SocketError, event kinds, and the
 * controller's error answers. The second test starts the full program on a project whose one
 * converter never answers. It polls until that device is offline, then checks the rendered page's
 * words and problem count next to a stubbed foreign sender.
 */
using System.Net.Sockets;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Localization;
using Prism.Ioc;
using TorveRia.Common.Interfaces.Diagnostics;
using TorveRia.Common.Interfaces.Remote;
using TorveRia.Support.Diagnostics;

namespace TorveRia.Tests;

/// <summary>The diagnostics page's texts for the codes the services hand, and its problem count.</summary>
public sealed class DiagnosticsPageTests
{
    [Fact]
    public void Every_key_the_page_builds_from_a_code_is_in_its_resx()
    {
        // ResourceNotFound on this localizer is what marks a missing key.
        IStringLocalizer L = new ServiceCollection().AddLogging().AddLocalization().BuildServiceProvider().GetRequiredService<IStringLocalizer<Web.Pages.Diagnostics>>();
        // A controller over an empty container is enough to get Locate's error answers.
        Controllers.DiagnosticsController controller = new(new DeviceDiagnosticsService(new ContainerExtension()));
        string Error(IActionResult result) => ((Controllers.DiagnosticsController.ErrorDto)((ObjectResult)result).Value!).Error;
        // Failure codes for an IOException and for one SocketException per SocketError value.
        string[] failures = [DeviceDiagnosticsService.FailureCode(new IOException()),
            .. Enum.GetValues<SocketError>().Select(e => DeviceDiagnosticsService.FailureCode(new SocketException((int)e)))];

        string[] keys =
        [
            // the page's lookups, each with every code that reaches it (the presence cast back from the controller's number)
            .. Enum.GetValues<DevicePresence>().Select(p => "Presence_" + p),
            .. DevicePresenceRules.Issues(DevicePresence.Offline, true, true, true).Select(i => "Issue_" + i), "Issue_unlinked",
            .. failures.Select(f => "PollError_" + f), .. failures.Select(f => "ListenerError_" + f),
            .. DiagnosticsEventKind.All.Select(k => "Event_" + k),
            "Err_request-failed", "Err_" + Error(controller.Locate("x")), "Err_" + Error(controller.Locate(Guid.NewGuid().ToString())),
        ];

        Assert.DoesNotContain(keys, k => L[k].ResourceNotFound);
    }

    [Fact]
    public async Task The_page_shows_an_offline_device_in_words_and_counts_it_beside_a_foreign_sender()
    {
        WebHostFixture web = new();
        // Set before the host starts, so Art-Net polls go to this machine.
        Environment.SetEnvironmentVariable("LS_ARTNET_POLL_ADDRESS", "127.0.0.1");
        await web.InitializeAsync();
        try
        {
            ContainerLocator.SetContainerExtension(web.Container);
            // Replaces the real monitor with a stub that reports one foreign sender.
            web.Container.RegisterInstance<IForeignArtNetSenderMonitor>(new OneForeignSender());
            string project = Path.Combine(web.Docs, "show.ls");
            File.WriteAllText(project, """<project version="1.0"><artnet><converter header="Stage left" ip="127.0.0.9" /></artnet></project>""");
            await Program.StartAsync(web.Container, project, CancellationToken.None);
            IDeviceDiagnosticsService diagnostics = web.Container.Resolve<IDeviceDiagnosticsService>();
            // Polls up to 50 times at 100 ms until the snapshot holds exactly one device, and that
            // device is Offline.
            for (int i = 0; i < 50 && diagnostics.Snapshot().Devices is not [{ Presence: DevicePresence.Offline }]; i++, await Task.Delay(100))
                diagnostics.PollNow();

            string page = await (await web.SignedInAsync()).Client.GetStringAsync("diagnostics");
            // The presence appears as its localized word, not as a resource key.
            Assert.Contains("<span>Offline</span>", page);
            // the problems filter counts the devices: the summary's count less the foreign sender
            Assert.Contains("""Problems <span class="dg-n">1</span>""", page);
            Assert.DoesNotContain("Presence_", page);
        }
        finally
        {
            // The program is stopped before the fixture is disposed.
            await Program.StopAsync(web.Container);
            await web.DisposeAsync();
        }
    }

    /// <summary>
    /// Start and Stop do nothing; Snapshot always returns the same single sender at 127.0.0.7.
    /// </summary>
    private sealed class OneForeignSender : IForeignArtNetSenderMonitor
    {
        public void Start() { }
        public void Stop() { }
        public IReadOnlyList<ForeignArtNetSender> Snapshot() => [new ForeignArtNetSender("127.0.0.7", "", [1], 30)];
    }
}
