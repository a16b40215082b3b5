/*
 * Exercises the UI tools on the shared container. Panel visibility, named layouts, per-workspace
 * tools, selection and the open composition are all set through the tools and read back through
 * State(). A second test replaces the media player with a recording fake, and checks that opening
 * a composition plays it once through the player's default fade item.
 */
using System.Text.Json;
using NorraNia;
using Prism.Ioc;
using TorveRia.Common.Interfaces;
using TorveRia.Common;
using TorveRia.Common.Enums;
using TorveRia.Mcp.Permissions;
using TorveRia.Mcp.Tools;
using Xunit;

namespace TorveRia.Mcp.Tests;

[Collection("McpContainer")]
public class UiToolsTests
{
    /// <summary>
    /// Tool results are serialised to a JsonElement so that their properties can be read by name,
    /// whatever the result's type.
    /// </summary>
    private static JsonElement Json(object o) => JsonSerializer.SerializeToElement(o);

    [Fact]
    public void Panel_layout_tool_and_selection_round_trip_through_ui_state()
    {
        var (_, scene) = SceneTestHost.Start();
        var tools = new UiTools();
        // The Group-tagged node gives ListObjects exactly one object, and that object's scene_id
        // is the value Select accepts.
        scene.Add(new Node { Tag = new Group("Truss") });
        var id = Json(new SceneTools().ListObjects()).GetProperty("objects")[0].GetProperty("scene_id").GetString()!;

        // The sequence is show, save as "mine", hide, then apply "mine". The check below finds the
        // panel visible, so applying the layout restored the saved state. "Calendar" and
        // "calendar" address the same panel.
        tools.Panel("Calendar", true, true);
        tools.Layout("save", "mine");
        tools.Panel("calendar", false, false);
        tools.Layout("apply", "mine");
        // The state below reports add_spline as the mapping workspace's tool and orbit as the
        // scene workspace's tool.
        tools.SetTool(null, "add_spline", "orbit");
        tools.Select("scene_objects", new[] { id });

        var state = Json(tools.State());
        var calendar = state.GetProperty("panels").EnumerateArray().Single(p => p.GetProperty("id").GetString() == "calendar");
        Assert.True(calendar.GetProperty("visible").GetBoolean());
        Assert.Equal("add_spline", state.GetProperty("mapping").GetProperty("tool").GetString());
        Assert.Equal("orbit", state.GetProperty("scene").GetProperty("tool").GetString());
        Assert.Equal(id, state.GetProperty("selection").GetProperty("sceneObjectIds")[0].GetString());

        var library = ContainerLocator.Container.Resolve<ICurrentLsProjectService>().CurrentProject!.ProjectMediaLibrary;
        var intro = library.AddMediaItemComposition("Intro");
        tools.OpenComposition(intro.ID);
        Assert.Equal(intro.ID, Json(tools.State()).GetProperty("openComposition").GetInt32());
        // Scheduler mode clears the open composition (it reads back as null), and opening a
        // composition in that mode throws. Mapping mode is restored so the refusals below are
        // tested in mapping.
        tools.SetWorkspaceMode("scheduler");
        Assert.Equal(JsonValueKind.Null, Json(tools.State()).GetProperty("openComposition").ValueKind);
        Assert.Throws<McpToolException>(() => tools.OpenComposition(intro.ID));
        tools.SetWorkspaceMode("mapping");

        // A floating "effects" panel, a tool set for "effects", and a selection of an unknown id
        // are each refused with McpToolException.
        Assert.Throws<McpToolException>(() => tools.Panel("effects", true, false, floating: true));
        Assert.Throws<McpToolException>(() => tools.SetTool("effects", "add_spline"));
        Assert.Throws<McpToolException>(() => tools.Select("scene_objects", new[] { "missing" }));
    }

    [Fact]
    public void Opening_a_scene_plays_it_through_the_players_default_fade()
    {
        // The player fake's DefaultFadeMediaItem wraps its argument in a fade item whose MediaItem
        // returns that argument. PlayMedia records the item and the play source.
        SceneTestHost.Start();
        var played = new List<(IFadeItem Item, PlaySource Source)>();
        ((IContainerRegistry)ContainerLocator.Container).RegisterInstance(MediaTestHost.Fake<IMediaPlayer>.Create(new()
        {
            ["DefaultFadeMediaItem"] = a => MediaTestHost.Fake<IFadeItem>.Create(new() { ["get_MediaItem"] = _ => a[0] }),
            ["PlayMedia"] = a => { played.Add(((IFadeItem)a[0]!, (PlaySource)a[1]!)); return null; },
        }));
        var intro = ContainerLocator.Container.Resolve<ICurrentLsProjectService>().CurrentProject!.ProjectMediaLibrary.AddMediaItemComposition("Intro");

        new UiTools().OpenComposition(intro.ID);
        // Exactly one play call: the composition itself, sent with the MediaLibraryComposition
        // source.
        var (item, source) = Assert.Single(played);
        Assert.Same(intro, item.MediaItem);
        Assert.Equal(PlaySource.MediaLibraryComposition, source);
    }
}
