/*
 * Builds a small patch on PatchTestHost with a one-port converter, a single pixel fixture at (500,
 * 500), and a 200-pixel spline moved onto that port. It checks that VerifyMapping returns ok =
 * false along with the findings this layout causes. A second test checks that Screenshot is
 * refused without a licence.
 */
using TorveRia.Mcp.Permissions;
using TorveRia.Mcp.Tools;
using static TorveRia.Mcp.Tests.PatchTestHost;

namespace TorveRia.Mcp.Tests;

[Collection("McpContainer")]
public class VerifyToolsTests
{
    [Fact]
    public void Verify_reports_unlinked_and_outside_fixtures_and_an_over_full_port()
    {
        var host = Start();
        // PortCount = 1 gives the converter one port, whose id becomes the target of MoveToPort.
        var device = Json(new DeviceTools().CreateConverter(new TorveRia.Mcp.Actions.ConverterSpec { PortCount = 1 })).GetProperty("converter");
        string port = device.GetProperty("ports")[0].GetProperty("id").GetString()!;
        var mapping = new MappingTools();
        mapping.AddSingleFixture(new[] { 500d, 500 }, host.Pixel.guid.ToString());
        string spline = Json(mapping.AddSpline(new[] { 0d, 0 }, new[] { 50d, 0 }, host.Pixel.guid.ToString(), 200)).GetProperty("elementGuid").GetString()!;
        // Moving the spline onto the single port is what makes its 200 pixels count against that
        // port's capacity.
        new PatchTools().MoveToPort(new[] { spline }, port);

        var result = Json(new VerifyTools().VerifyMapping());
        var codes = result.GetProperty("findings").EnumerateArray().Select(f => f.GetProperty("code").GetString()).ToList();
        Assert.False(result.GetProperty("ok").GetBoolean());
        Assert.Contains("unlinked_fixtures", codes);
        Assert.Contains("outside_grid", codes);
        // 200 RGB pixels need two universes; the port has one.
        Assert.Contains("address_overflow", codes);
        // Without a licence no universe is allowed, so the converter's universe is not sent.
        Assert.Contains("universe_quota", codes);
    }

    [Fact]
    public async Task Screenshot_is_refused_without_a_licence()
    {
        Start();
        // The refusal is raised as McpToolException, and its message must name the licence.
        var ex = await Assert.ThrowsAsync<McpToolException>(() => new VerifyTools().Screenshot("scene", null, null));
        Assert.Contains("license", ex.Message);
    }
}
