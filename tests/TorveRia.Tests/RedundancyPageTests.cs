/*
 * Checks the redundancy page's resource texts against the codes the redundancy service reports.
 * One test looks up a text for every SocketError name and for a transfer error key. The others
 * drive the service into a taken UDP port, a transfer to a partner that is not listening, and an
 * oversized heartbeat, then read its status and the rendered page. The fixture's service is shared
 * by the web collection, so each live test resets it in finally with settings that name only the
 * peer.
 */
using System.Net;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Resources;
using Prism.Ioc;
using TorveRia.Common;
using TorveRia.Common.Interfaces;
using TorveRia.Common.Interfaces.Redundancy;
using TorveRia.Common.Redundancy;
using TorveRia.Services;
using TorveRia.Services.Project;
using TorveRia.Web.Pages;

namespace TorveRia.Tests;

/// <summary>The redundancy page's texts for the codes the redundancy service hands.</summary>
[Collection("web")]
public sealed class RedundancyPageTests
{
    /// <summary>
    /// These are the texts of the Redundancy page's resources. GetString returns null for a missing
    /// key, which is what the first test catches.
    /// </summary>
    private static readonly ResourceManager Texts = new(typeof(Redundancy));
    private readonly WebHostFixture _web;

    public RedundancyPageTests(WebHostFixture web)
    {
        _web = web;
        ContainerLocator.SetContainerExtension(web.Container);
    }

    [Fact]
    public void Every_socket_error_and_transfer_code_has_its_text() =>
        Assert.All(Enum.GetNames<SocketError>().Select(n => "Socket_" + n).Append("Err_send-failed"), key => Assert.NotNull(Texts.GetString(key)));

    [Fact]
    public async Task A_taken_port_and_a_transfer_to_an_offline_partner_show_texts_on_the_page()
    {
        (HttpClient client, _) = await _web.SignedInAsync();
        ICurrentLsProjectService current = _web.Container.Resolve<ICurrentLsProjectService>();
        current.BeginLoad(new LsProject());
        current.EndLoad();
        string file = Path.Combine(_web.Docs, "offline.ls");
        await _web.Container.Resolve<IProjectIoService>().SaveAsync(file, new SaveOptions());
        // The project is saved to a file and opened through the API first, so the web host holds a
        // project with a file name when the transfer starts.
        Assert.Equal(HttpStatusCode.NoContent, (await client.PostAsJsonAsync("api/projects/open", new { filename = file })).StatusCode);
        int port = WebHostFixture.FreePort();
        using UdpClient taken = new(new IPEndPoint(IPAddress.Loopback, port));
        RedundancyService service = (RedundancyService)_web.Container.Resolve<IRedundancyService>();
        service.LocalAddress = IPAddress.Loopback;
        try
        {
            // Apply still returns null, meaning no error, while the socket failure shows up in
            // Status.
            Assert.Null(service.Apply(new RedundancySettings { Enabled = true, PeerAddress = "127.0.0.1", Port = port, SharedKey = "k" }));
            Assert.Equal(nameof(SocketError.AddressAlreadyInUse), service.Status().SocketError);

            // nothing listens on the partner's TCP port
            Assert.Null(service.StartProjectTransfer(false));
            // Up to 50 tries of 100 ms for the transfer to finish.
            for (int i = 0; i < 50 && service.Status().Transfer.FinishedUtc == null; i++) await Task.Delay(100);
            RedundancyStatus status = service.Status();
            Assert.Equal("peer-offline", status.Transfer.Error);
            Assert.Equal(("error", "transfer:peer-offline"), (status.Events[0].Kind, status.Events[0].Detail));

            // Decoded because the page HTML-encodes characters in the texts. The last assert
            // checks that no raw resource key prefix is left on the page.
            string html = WebUtility.HtmlDecode(await client.GetStringAsync("redundancy"));
            Assert.Contains(Texts.GetString("Socket_AddressAlreadyInUse")!, html);
            Assert.Contains(string.Format(Texts.GetString("Transfer_Failed")!, Texts.GetString("Err_peer-offline")), html);
            Assert.DoesNotMatch("Socket_|Err_|Event_", html);
        }
        finally
        {
            service.Apply(new RedundancySettings { PeerAddress = "127.0.0.1" });
        }
    }

    [Fact]
    public async Task A_heartbeat_that_goes_through_after_a_failed_one_clears_the_socket_error()
    {
        ICurrentLsProjectService current = _web.Container.Resolve<ICurrentLsProjectService>();
        current.BeginLoad(new LsProject { Filename = new string('x', 40_000) }); // a heartbeat too big for one datagram
        current.EndLoad();
        RedundancyService service = (RedundancyService)_web.Container.Resolve<IRedundancyService>();
        service.LocalAddress = IPAddress.Loopback;
        try
        {
            Assert.Null(service.Apply(new RedundancySettings { Enabled = true, PeerAddress = "127.0.0.1", Port = WebHostFixture.FreePort(), SharedKey = "k", HeartbeatMs = 200 }));
            // Waits while the error is still empty, until a heartbeat fails; a HeartbeatMs of 200
            // keeps the attempts quick.
            for (int i = 0; i < 50 && service.Status().SocketError == ""; i++) await Task.Delay(100);
            Assert.Equal(nameof(SocketError.MessageSize), service.Status().SocketError);
            // Shrinking the live project's file name makes the next heartbeat fit.
            current.CurrentProject!.Filename = "small.ls";
            for (int i = 0; i < 50 && service.Status().SocketError != ""; i++) await Task.Delay(100);
            Assert.Equal("", service.Status().SocketError);
        }
        finally
        {
            service.Apply(new RedundancySettings { PeerAddress = "127.0.0.1" });
        }
    }
}
