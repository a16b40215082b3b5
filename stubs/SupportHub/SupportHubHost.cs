// Stand-in for the remote-support hub server that TorveRia.Support's HubClient talks to. It does for the
// client what the hub does: support status and probe, sessions with a code and an agent token, the session
// chat (client messages, operator replies, the "Stop" cancel), file uploads into a session, diagnostics
// bundles under a licence, and the agent WebSocket (Bearer token; hello/call/result/note/permissions/end).
// The operator's side (asking the agent to call a tool, replying in the chat, ending a session) is a few
// plain HTTP endpoints under api/operator/, which tests and a person with curl use. State lives in memory.
using System.Net.WebSockets;
using System.Text;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace SupportHub;

public sealed class SupportHubHost : IAsyncDisposable
{
    public const string DefaultUrl = "http://127.0.0.1:5380";

    private readonly WebApplication _app;

    private SupportHubHost(WebApplication app, HubState state)
    {
        _app = app;
        State = state;
    }

    public HubState State { get; }

    /// <summary>Where the hub listens, with a trailing slash (what HubClient takes as its base address).</summary>
    public Uri BaseAddress => new(_app.Services.GetRequiredService<IServer>().Features.Get<IServerAddressesFeature>()!.Addresses.First() + "/");

    /// <summary>Starts the hub in this process; port 0 picks a free loopback port.</summary>
    public static async Task<SupportHubHost> StartAsync(string url = "http://127.0.0.1:0")
    {
        var host = Build([], url);
        await host._app.StartAsync();
        return host;
    }

    /// <summary>
    /// Runs the hub as a program until it is stopped. It prints the address it listens on, so a parent
    /// process that passed --urls http://127.0.0.1:0 learns the free port it got.
    /// </summary>
    public static async Task RunAsync(string[] args)
    {
        var host = Build(args, args.Any(a => a.StartsWith("--urls", StringComparison.Ordinal)) ? null : DefaultUrl);
        await host._app.StartAsync();
        Console.WriteLine("SupportHub listening on " + host.BaseAddress);
        await host._app.WaitForShutdownAsync();
    }

    public async ValueTask DisposeAsync()
    {
        await _app.StopAsync();
        await _app.DisposeAsync();
    }

    private static SupportHubHost Build(string[] args, string? url)
    {
        var builder = WebApplication.CreateSlimBuilder(args);
        builder.Logging.SetMinimumLevel(LogLevel.Warning);
        builder.WebHost.ConfigureKestrel(k => k.Limits.MaxRequestBodySize = 1L << 30);
        if (url is not null) builder.WebHost.UseUrls(url);
        var app = builder.Build();
        var state = new HubState();
        app.UseWebSockets();
        HubEndpoints.Map(app, state);
        return new SupportHubHost(app, state);
    }
}
