/*
 * Starts the real MCP HTTP host from the Prism container on a free loopback port and sends it
 * JSON-RPC tools/call requests. One test checks that a wrong bearer token gets 401 Unauthorized
 * and changes nothing, while the right token adds a fixture. The other checks that
 * calendar_create_event accepts snake_case field names and maps them onto the stored event.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using Prism.Ioc;
using TorveRia.Common.Calendar;
using TorveRia.Common.Interfaces;
using TorveRia.Mcp.Hosting;
using static TorveRia.Mcp.Tests.PatchTestHost;

namespace TorveRia.Mcp.Tests;

[Collection("McpContainer")]
public class McpServerTests
{
    [Fact]
    public async Task Http_endpoint_refuses_a_wrong_token_and_answers_a_tool_call_that_changes_the_project()
    {
        var host = Start();
        // A JSON-RPC request calling mapping_add_single_fixture at x 3, y 4 with the host's pixel
        // fixture.
        string call = "{\"jsonrpc\":\"2.0\",\"id\":1,\"method\":\"tools/call\",\"params\":{\"name\":\"mapping_add_single_fixture\",\"arguments\":{\"xy\":[3,4],\"fixture_ref\":\"" + host.Pixel.guid + "\"}}}";
        await OnServer(async send =>
        {
            var refused = await send("wrong-token", call);
            Assert.Equal(HttpStatusCode.Unauthorized, refused.StatusCode);
            Assert.Empty(host.Elements);

            var answer = await send("test-token", call);
            string body = await answer.Content.ReadAsStringAsync();
            Assert.True(answer.IsSuccessStatusCode, body);
            Assert.Contains("elementGuid", body);
            // The reply must carry elementGuid, and exactly one element must exist, placed at x =
            // 3.
            Assert.Equal(3, Assert.Single(host.Elements).Transform.Position.X, 6);
        });
    }

    [Fact]
    public async Task Calendar_event_sent_with_the_documented_field_names_is_created()
    {
        var host = MediaTestHost.Start();
        string call = "{\"jsonrpc\":\"2.0\",\"id\":1,\"method\":\"tools/call\",\"params\":{\"name\":\"calendar_create_event\",\"arguments\":{\"spec\":" +
            "{\"title\":\"Show\",\"start_date\":\"2026-12-24\",\"from_time\":\"18:00\",\"freq\":\"weekly\",\"what_playing_type\":\"composition\",\"what_playing_id\":3}}}}";
        await OnServer(async send =>
        {
            string body = await (await send("test-token", call)).Content.ReadAsStringAsync();
            // The response body is the failure message, so a rejected argument shows up in the
            // test output.
            Assert.True(host.Events.Count == 1, body);
            var ev = host.Events[0];
            // freq "weekly" maps to Frequency.WEEKLY and what_playing_id to WhatPlaying.EntityId,
            // while the date and time compare as strings.
            Assert.Equal(("Show", "2026-12-24", "18:00", Frequency.WEEKLY, 3), (ev.Title, ev.StartDate, ev.FromTime, ev.Freq, ev.WhatPlaying.EntityId));
        });
    }

    /// <summary>The server as it runs once the licence check has passed, on a free port with the token "test-token".</summary>
    private static async Task OnServer(Func<Func<string, string, Task<HttpResponseMessage>>, Task> use)
    {
        // Binding to port 0 lets the OS pick a free port; the listener is then stopped so the
        // server can bind that port.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        int port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        // The server reads its port and token from these shared settings, so both are set before
        // StartHost.
        var settings = NorraNia.Properties.Settings.Default;
        settings.McpPort = port;
        settings.McpToken = "test-token";

        var server = (McpServerService)ContainerLocator.Container.Resolve<IMcpServerService>();
        server.StartHost();
        try
        {
            using var http = new HttpClient { BaseAddress = new Uri($"http://127.0.0.1:{port}/") };
            await use((token, json) =>
            {
                var request = new HttpRequestMessage(HttpMethod.Post, "") { Content = new StringContent(json, Encoding.UTF8, "application/json") };
                request.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", token);
                // The request accepts both JSON and event-stream replies.
                request.Headers.Accept.ParseAdd("application/json");
                request.Headers.Accept.ParseAdd("text/event-stream");
                return http.SendAsync(request);
            });
        }
        finally
        {
            // Stop runs even when an assertion fails, so the host does not stay up on that port
            // into later tests.
            server.Stop();
        }
    }
}
