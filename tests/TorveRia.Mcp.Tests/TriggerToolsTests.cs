/*
 * Drives the trigger tools through create, update, delete and list on a started media host, and
 * checks each change both in the runtime's trigger list and in the saved project XML. A scene with
 * one Strobe effect is made first so that actions can point at real ids. Trigger 0 plays the scene
 * on an OSC value; trigger 1 maps an Art-Net channel onto the effect's frequency. Updating trigger
 * 0 disables it and swaps its action for a group transport. Deleting it leaves one trigger. Bad
 * indexes and bad specs must raise McpToolException.
 */
using System.Xml;
using TorveRia.Mcp.Actions;
using TorveRia.Mcp.Permissions;
using TorveRia.Mcp.Tools;
using TorveRia.Triggers.Actions;
using Xunit;
using static TorveRia.Mcp.Tests.MediaTestHost;

namespace TorveRia.Mcp.Tests;

[Collection("McpContainer")]
public class TriggerToolsTests
{
    [Fact]
    public void Triggers_reach_the_runtime_and_the_project_file()
    {
        var host = Start();
        // The scene id comes back in the tool's JSON result and is reused for both play_scene
        // actions and the failing case below.
        int scene = Json(new CompositionTools().Add("Intro")).GetProperty("id").GetInt32();
        string strobe = Json(new CompositionTools().AddEffect(scene, "Strobe")).GetProperty("effectId").GetString()!;
        var tools = new TriggerTools();

        tools.Create(new TriggerSpec
        {
            Condition = new TriggerConditionSpec { Source = "osc", Address = "/go", Kind = "equals", Value = "1" },
            Action = new TriggerActionSpec { Kind = "play_scene", SceneId = scene },
        });
        // A set_property action with OutMin and OutMax is stored as a map_range action, so
        // outputType differs from the kind that was sent.
        var created = Json(tools.Create(new TriggerSpec
        {
            Condition = new TriggerConditionSpec { Source = "ARTNET", Address = "1.1", Kind = "change" },
            Action = new TriggerActionSpec { Kind = "set_property", EffectId = strobe, ParamKey = "frequency", OutMin = 0, OutMax = 20 },
        }));
        Assert.Equal("map_range", created.GetProperty("action").GetProperty("outputType").GetString());
        Assert.Equal("frequency", created.GetProperty("action").GetProperty("paramKey").GetString());

        // The verb "toggle" lands in the runtime as GroupTransportVerb.TogglePlay, and Enabled =
        // false reaches the runtime trigger as well.
        tools.Update(0, new TriggerSpec { Enabled = false, Action = new TriggerActionSpec { Kind = "group_transport", GroupId = "ungrouped", Verb = "toggle" } });
        Assert.False(host.Runtime.CurrentTriggers[0].Enabled);
        Assert.Equal(GroupTransportVerb.TogglePlay, ((NorraNia.Triggers.Actions.GroupTransportAction)host.Runtime.CurrentTriggers[0].Action).Verb);
        var file = new XmlDocument();
        file.Load(host.ProjectFile);
        // Still two Action elements after the update, one per trigger, so the file was rewritten
        // in place rather than gaining a copy.
        Assert.Equal(2, file.GetElementsByTagName("Action").Count);

        Assert.Equal(1, Json(tools.Delete(new[] { 0 })).GetProperty("count").GetInt32());
        // After the delete, the remaining trigger's action reports the scene's id as
        // compositionId.
        Assert.Equal(scene, Json(tools.List()).GetProperty("triggers")[0].GetProperty("action").GetProperty("compositionId").GetInt32());

        // Only one trigger is left at this point, so index 5 is out of range.
        Assert.Throws<McpToolException>(() => tools.Update(5, new TriggerSpec()));
        // DMX is refused as a condition source, while "osc" and "ARTNET" above are accepted.
        Assert.Throws<McpToolException>(() => tools.Create(new TriggerSpec
        {
            Condition = new TriggerConditionSpec { Source = "DMX", Address = "1" },
            Action = new TriggerActionSpec { Kind = "play_scene", SceneId = scene },
        }));
        // An OSC change condition paired with scene 42, an id this test never created, is refused.
        Assert.Throws<McpToolException>(() => tools.Create(new TriggerSpec
        {
            Condition = new TriggerConditionSpec { Source = "OSC", Address = "/x", Kind = "change" },
            Action = new TriggerActionSpec { Kind = "play_scene", SceneId = 42 },
        }));
    }
}
