/*
 * Runs remote support sessions against a SupportHubHost started for each test on a loopback port.
 * A HubClient for that host is registered in the container. Connect starts a session with the
 * given scopes, and waits until the hub holds that one session with its tool manifest. The hub's
 * operator API is then called over HTTP, or tool calls are pushed straight into the service. The
 * tests cover licence refusal, consent, chat, a session ended by the hub, a tool timeout, and an
 * unreachable hub.
 */
using Prism.Ioc;
using System.IO.Compression;
using System.Text.Json;
using System.Text.Json.Nodes;
using SupportHub;
using TorveRia.Common.Interfaces.Remote;
using TorveRia.Support.Core;

namespace TorveRia.Support.Tests;

/// <summary>A support session against the hub stand-in, on a free loopback port.</summary>
public sealed class RemoteSessionTests : SupportTestBase, IAsyncLifetime
{
    private SupportHubHost _hub = null!;

    /// <summary>
    /// xUnit runs this before each test. The HubClient must be registered before Service first
    /// resolves IRemoteSupportService, so that the service talks to this hub.
    /// </summary>
    public async Task InitializeAsync()
    {
        _hub = await SupportHubHost.StartAsync();
        Container.RegisterInstance(new HubClient(_hub.BaseAddress));
    }

    /// <summary>
    /// The service is disposed before the hub, so that it is not left polling a stopped host.
    /// </summary>
    public async Task DisposeAsync()
    {
        (Container.Resolve<IRemoteSupportService>() as IDisposable)?.Dispose();
        await _hub.DisposeAsync();
    }

    private RemoteSupportService Service => (RemoteSupportService)Container.Resolve<IRemoteSupportService>();

    /// <summary>
    /// The check waits for both Connected and a manifest, because the manifest reaches the hub
    /// after the state turns Connected.
    /// </summary>
    private async Task<HubState.Session> Connect(RemoteSupportService svc, params string[] scopes)
    {
        await svc.StartAsync(new RemoteSessionOptions { Contact = "test bench", Scopes = scopes }, CancellationToken.None);
        var session = Assert.Single(_hub.State.Sessions.Values);
        await Until(() => svc.State == RemoteSupportState.Connected && session.Manifest is not null);
        return session;
    }

    private static JsonElement Args(string json) => JsonDocument.Parse(json).RootElement;

    [Fact]
    public async Task Hub_tool_call_is_refused_without_a_licence()
    {
        var svc = Service;
        // Only the System scope is granted, and with no licence present HasActiveLicense is false.
        var session = await Connect(svc, RemoteScopes.System);
        Assert.False(svc.HasActiveLicense);

        using var http = new HttpClient { BaseAddress = _hub.BaseAddress };
        // The operator's call is sent through the hub's HTTP API. The answer carries ok = false
        // and a licence error.
        var answer = await http.PostAsync($"api/operator/sessions/{session.Id}/call",
            new StringContent("""{"tool":"app.info","args":{}}""", System.Text.Encoding.UTF8, "application/json"));
        var result = JsonNode.Parse(await answer.Content.ReadAsStringAsync())!;

        Assert.False((bool)result["ok"]!);
        Assert.Contains("лицензия", (string?)result["error"]);
        // A report outside a session needs the licence as well.
        await svc.StopAsync("done");
        var report = await svc.SendReportAsync(new SupportReportRequest(), null, CancellationToken.None);
        Assert.True(report.NoLicense);
    }

    [Fact]
    public async Task Tool_call_past_the_licence_check_runs_with_consent_and_is_declined_without()
    {
        var svc = Service;
        var session = await Connect(svc, RemoteScopes.System, RemoteScopes.Files, RemoteScopes.Logs, RemoteScopes.State);
        var manifest = session.Manifest!.AsArray().Select(t => (string?)t!["name"]).ToList();
        // The manifest lists exactly these four tools in this order. No network scope was granted,
        // so artnet.listen is not among them.
        Assert.Equal(["app.info", "app.state", "system.query", "diagnostics.bundle"], manifest);
        File.WriteAllText(Path.Combine(Docs, "logs", "log.txt"), "2026-12-13 10:00:00.0000 INFO started\n");

        // The handler takes one answer per consent request, so the first call is denied and the
        // second allowed. Swapping the two calls would swap the outcomes.
        var answers = new Queue<bool>([false, true]);
        svc.ConsentRequested += (_, request) => { if (answers.Dequeue()) request.Allow(); else request.Deny(); };

        // HandleLicensedCallAsync enters after the licence check, so these calls reach the consent
        // step even with no licence.
        await svc.HandleLicensedCallAsync("c1", "system.query", Args("""{"kind":"os"}"""), CancellationToken.None);
        await svc.HandleLicensedCallAsync("c2", "diagnostics.bundle", Args("{}"), CancellationToken.None);
        await Until(() => session.Results.Count == 2);

        var denied = session.Results[0];
        Assert.Equal("c1", (string?)denied["id"]);
        Assert.False((bool)denied["ok"]!);
        // The denied call is answered with the service's UserDeniedError text under its own call
        // id.
        Assert.Equal(RemoteSupportService.UserDeniedError, (string?)denied["error"]);

        var bundle = session.Results[1];
        Assert.True((bool)bundle["ok"]!);
        // The bundle result's content is JSON whose fileId names the zip uploaded to the hub as
        // kind "bundle".
        var upload = JsonNode.Parse((string)bundle["content"]!)!;
        var file = Assert.Single(session.Files);
        Assert.Equal((string?)upload["fileId"], file.FileId);
        Assert.Equal("bundle", file.Kind);
        using var zip = new ZipArchive(new MemoryStream(file.Content));
        var entries = zip.Entries.Select(e => e.FullName).ToList();
        Assert.Contains("app_info.json", entries);
        Assert.Contains("system/os.json", entries);
        Assert.Contains("logs/log.txt", entries);
        // The network scope was not granted, so the Art-Net section says there is no such tool.
        using (var art = new StreamReader(zip.GetEntry("artnet_listen.json")!.Open()))
            Assert.Contains("нет инструмента artnet.listen", art.ReadToEnd());

        // The journal records the two calls as Declined and then Ok, in call order.
        Assert.Equal([RemoteJournalOutcome.Declined, RemoteJournalOutcome.Ok],
            svc.Journal.Where(e => e.Tool is "system.query" or "diagnostics.bundle").Select(e => e.Outcome));
    }

    [Fact]
    public async Task Chat_message_goes_to_the_hub_and_the_reply_comes_back_by_polling()
    {
        var svc = Service;
        var session = await Connect(svc);
        using var watch = svc.WatchChat();

        // The text is sent trimmed, and the message is marked as coming from the client.
        var sent = await svc.SendChatMessageAsync("  нет сигнала на втором конвертере ", CancellationToken.None);
        Assert.Equal("нет сигнала на втором конвертере", sent.Text);
        Assert.True(sent.FromClient);
        await Until(() => svc.ChatStatus is { Live: true, State: "queued" });

        // The "Stop" button while the reply is awaited.
        Assert.True(await svc.CancelChatReplyAsync(CancellationToken.None));

        // The operator message is added under a lock on the hub's message list, and reaches the
        // client by polling.
        lock (session.Messages)
            session.Messages.Add(new HubState.Message { Id = _hub.State.NextMessageId(), Role = "operator", Author = "Анна", Text = "проверьте кабель" });
        await Until(() => svc.ChatMessages.Count == 2);
        Assert.Equal("проверьте кабель", svc.ChatMessages[1].Text);
        // ChatAfter gives the id of the last known message, which is the operator's reply here.
        Assert.Equal(svc.ChatMessages[1].Id, RemoteSupportService.ChatAfter(svc.ChatMessages));
    }

    [Fact]
    public async Task Session_ends_when_the_hub_ends_it()
    {
        var svc = Service;
        var session = await Connect(svc, RemoteScopes.State);

        using var http = new HttpClient { BaseAddress = _hub.BaseAddress };
        // The operator ends the session with a reason. The client must drop back to None, clear
        // SessionId, and log the reason.
        await http.PostAsync($"api/operator/sessions/{session.Id}/end",
            new StringContent("""{"reason":"resolved"}""", System.Text.Encoding.UTF8, "application/json"));

        await Until(() => svc.State == RemoteSupportState.None);
        Assert.Null(svc.SessionId);
        Assert.Contains(svc.Journal, e => e.Summary == "сеанс завершён поддержкой: resolved");
        await Until(() => svc.ChatStatus is { Live: false, State: "ended", EndReason: "resolved" });
    }

    [Fact]
    public async Task Tool_that_runs_out_of_time_is_answered_with_a_timeout()
    {
        // A registry holding only StuckTool, so the call below can only reach that tool.
        var svc = new RemoteSupportService(new RemoteToolRegistry([new StuckTool()]), Container.Resolve<HubClient>(), Container);
        try
        {
            var session = await Connect(svc, RemoteScopes.State);
            // The tool's OperationCanceledException is answered as a timeout. The hub gets the
            // timeout text, and the journal's last entry gets RemoteSupportText.ToolTimedOut.
            await svc.HandleLicensedCallAsync("t1", "stuck", Args("{}"), CancellationToken.None);
            await Until(() => session.Results.Count == 1);

            Assert.False((bool)session.Results[0]["ok"]!);
            Assert.Equal("инструмент не уложился в отведённое время", (string?)session.Results[0]["error"]);
            Assert.Equal(RemoteSupportText.ToolTimedOut, svc.Journal.Last().Error);
        }
        finally { svc.Dispose(); }
    }

    [Fact]
    public async Task Unreachable_hub_fails_the_start_and_the_link_check_names_the_step()
    {
        // Starting and then disposing a hub yields a loopback address on which nothing listens any
        // more.
        var gone = await SupportHubHost.StartAsync();
        var address = gone.BaseAddress;
        await gone.DisposeAsync();
        var hub = new HubClient(address);
        var svc = new RemoteSupportService(RemoteToolRegistry.CreateDefault(), hub, Container);

        // A failed start throws HubUnreachableException, leaves State at None, and sets LastError.
        // The link check then names Connect as the step that failed.
        await Assert.ThrowsAsync<HubUnreachableException>(() => svc.StartAsync(new RemoteSessionOptions(), CancellationToken.None));
        Assert.Equal(RemoteSupportState.None, svc.State);
        Assert.NotNull(svc.LastError);
        await Assert.ThrowsAsync<HubUnreachableException>(() => hub.ProbeAsync(CancellationToken.None));
        Assert.Equal(RemoteLinkStep.Connect, (await svc.CheckLinkAsync(CancellationToken.None)).Step);
    }

    /// <summary>A tool whose own time limit has run out (as the 5-minute limit does for a hung tool).</summary>
    private sealed class StuckTool : IRemoteTool
    {
        public string Name => "stuck";
        public string Description => "";
        public string Scope => RemoteScopes.State;
        public RemoteAccessLevel Level => RemoteAccessLevel.Read;
        public JsonObject Schema => JsonOut.Schema();
        public string ConsentDetails(JsonElement args) => "";

        /// <summary>
        /// Throws at once, without awaiting anything, so the call sees the same cancellation that
        /// an expired tool time limit would cause.
        /// </summary>
        public Task<RemoteToolResult> InvokeAsync(JsonElement args, RemoteToolContext ctx, CancellationToken ct)
            => throw new OperationCanceledException("the tool's time limit ran out");
    }
}
