using System.Net;
using System.Net.Sockets;
using System.Text;
using Prism.Ioc;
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
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        int port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        var settings = NorraNia.Properties.Settings.Default;
        settings.McpPort = port;
        settings.McpToken = "test-token";

        // The server as it runs once the licence check has passed.
        var server = (McpServerService)ContainerLocator.Container.Resolve<IMcpServerService>();
        server.StartHost();
        try
        {
            using var http = new HttpClient { BaseAddress = new Uri($"http://127.0.0.1:{port}/") };
            HttpRequestMessage Call(string token, string json)
            {
                var request = new HttpRequestMessage(HttpMethod.Post, "") { Content = new StringContent(json, Encoding.UTF8, "application/json") };
                request.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", token);
                request.Headers.Accept.ParseAdd("application/json");
                request.Headers.Accept.ParseAdd("text/event-stream");
                return request;
            }
            string call = "{\"jsonrpc\":\"2.0\",\"id\":1,\"method\":\"tools/call\",\"params\":{\"name\":\"mapping_add_single_fixture\",\"arguments\":{\"xy\":[3,4],\"fixture_ref\":\"" + host.Pixel.guid + "\"}}}";

            var refused = await http.SendAsync(Call("wrong-token", call));
            Assert.Equal(HttpStatusCode.Unauthorized, refused.StatusCode);
            Assert.Empty(host.Elements);

            var answer = await http.SendAsync(Call("test-token", call));
            string body = await answer.Content.ReadAsStringAsync();
            Assert.True(answer.IsSuccessStatusCode, body);
            Assert.Contains("elementGuid", body);
            Assert.Equal(3, Assert.Single(host.Elements).Transform.Position.X, 6);
        }
        finally
        {
            server.Stop();
        }
    }
}
