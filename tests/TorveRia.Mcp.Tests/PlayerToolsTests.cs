/*
 * Checks PlayerTools.Transfer against a player added at the loopback address: the four named
 * sections are accepted, but the call fails with an "offline:" message, while an unrecognised
 * section fails with "unknown_section:".
 */
using TorveRia.Mcp.Permissions;
using TorveRia.Mcp.Tools;
using static TorveRia.Mcp.Tests.PatchTestHost;

namespace TorveRia.Mcp.Tests;

[Collection("McpContainer")]
public class PlayerToolsTests
{
    [Fact]
    public async Task Transfer_takes_the_documented_sections_and_reports_the_player_unreachable()
    {
        Start();
        var player = Json(new MappingTools().AddTorveRiaPlayer("Stage", "127.0.0.1"));
        string id = "player:" + player.GetProperty("playerGuid").GetString();
        var tools = new PlayerTools();

        var offline = await Assert.ThrowsAsync<McpToolException>(() =>
            tools.Transfer(id, new[] { "universes_and_devices", "fixtures_and_groups", "playlists", "calendar" }));
        Assert.StartsWith("offline:", offline.Message);
        var unknown = await Assert.ThrowsAsync<McpToolException>(() => tools.Transfer(id, new[] { "patch" }));
        Assert.StartsWith("unknown_section:", unknown.Message);
    }
}
