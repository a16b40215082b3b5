/*
 * Checks that LightingTools' Preset and Set each add one undo step, how Set normalises its input,
 * and that unknown preset and source names are refused.
 */
using System.Text.Json;
using TorveRia.Common;
using TorveRia.Mcp.Actions;
using TorveRia.Mcp.Permissions;
using TorveRia.Mcp.Tools;
using Xunit;

namespace TorveRia.Mcp.Tests;

[Collection("McpContainer")]
public class LightingToolsTests
{
    private static JsonElement Json(object o) => JsonSerializer.SerializeToElement(o);

    [Fact]
    public void Preset_and_set_change_the_lighting_in_one_undo_step_each()
    {
        SceneTestHost.Start();
        var tools = new LightingTools();

        var night = Json(tools.Preset("night"));
        Assert.Equal("realistic", night.GetProperty("mode").GetString());
        Assert.Equal("moon", night.GetProperty("source").GetString());

        var set = Json(tools.Set(new SceneLightingSpec { sun_elevation_deg = 120, tone_mapping = "AgX" }));
        // An elevation of 120 is clamped to 90, the tone mapping is reported in lower case, and a
        // manual change clears the preset name.
        Assert.Equal(90, set.GetProperty("sun_elevation_deg").GetDouble());
        Assert.Equal("agx", set.GetProperty("tone_mapping").GetString());
        Assert.Equal(JsonValueKind.Null, set.GetProperty("preset").ValueKind);

        // The first undo returns to the night preset, and the second to the standard mode that
        // preceded it.
        GlobalCommands.Undo();
        Assert.Equal("night", Json(tools.Get()).GetProperty("preset").GetString());
        GlobalCommands.Undo();
        Assert.Equal("standard", Json(tools.Get()).GetProperty("mode").GetString());

        Assert.Throws<McpToolException>(() => tools.Preset("noon"));
        Assert.Throws<McpToolException>(() => tools.Set(new SceneLightingSpec { source = "lamp" }));
    }
}
