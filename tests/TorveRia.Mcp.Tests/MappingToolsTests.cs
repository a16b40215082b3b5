/*
 * Drives MappingTools and MappingViewTools against a freshly started PatchTestHost. Fixtures are
 * added along a spline and singly, then listed, renamed and deleted. Players and Art-Net
 * converters are created, and fixtures are assigned to their ports. Refusals come back as
 * McpToolException, and undo runs through GlobalCommands. It also checks that the dispatcher runs
 * mapping work while holding the patch's LockObject, and that turning McpAllowInfra off blocks a
 * delete.
 */
using Prism.Ioc;
using TorveRia.Common;
using TorveRia.Mcp.Hosting;
using TorveRia.Mcp.Permissions;
using TorveRia.Mcp.Tools;
using NorraNia.Patch;
using static TorveRia.Mcp.Tests.PatchTestHost;

namespace TorveRia.Mcp.Tests;

[Collection("McpContainer")]
public class MappingToolsTests
{
    [Fact]
    public void Spline_and_single_fixture_are_patched_listed_renamed_deleted_and_undone()
    {
        var host = Start();
        var tools = new MappingTools();
        // The type guid goes in here as 32 hex digits without hyphens and later in the hyphenated
        // form; both are accepted.
        string type = host.Pixel.guid.ToString("N");

        // Ten fixtures go along the line from (0, 0) to (9, 0), and the last one sits on the end
        // point.
        string spline = Json(tools.AddSpline(new[] { 0d, 0 }, new[] { 9d, 0 }, type, 10)).GetProperty("elementGuid").GetString()!;
        tools.AddSingleFixture(new[] { 20d, 5 }, type);
        var line = Assert.IsType<FixturePatchSpline>(host.Elements[0]);
        Assert.Equal(10, line.FixturePatches.Count);
        Assert.Equal(9, line.FixturePatches[^1].Transform.WorldPosition.X, 6);
        // 10 RGB pixels from U1.1: the last channel is 30.
        Assert.Equal(30, line.LastAddress.Address);

        var list = Json(tools.ListFixtures(null, null, null));
        Assert.Equal(2, list.GetProperty("total").GetInt32());
        // The spline, added first, leads the list.
        Assert.Equal("spline", list.GetProperty("fixtures")[0].GetProperty("type").GetString());

        tools.RenameFixture(spline, "Roof");
        Assert.Equal("Roof", line.Header);
        // The unparseable id is skipped, so only one deletion is counted.
        Assert.Equal(1, Json(tools.DeleteFixtures(new[] { spline, "not-a-guid" })).GetProperty("deleted").GetInt32());
        Assert.Single(host.Elements);

        // The first undo restores the deleted spline, and the second reverts its rename.
        GlobalCommands.Undo();
        GlobalCommands.Undo();
        Assert.Equal(2, host.Elements.Count);
        Assert.NotEqual("Roof", host.Elements[0].Header);
    }

    [Fact]
    public void Mapping_work_runs_while_holding_the_patch_lock()
    {
        var host = Start();
        var dispatcher = ContainerLocator.Container.Resolve<IMcpDispatcher>();
        // Monitor.IsEntered is true only for the thread that holds the lock, so the delegate's
        // result shows it ran under LockObject.
        Assert.True(dispatcher.InvokeMapping(() => Monitor.IsEntered(host.Patch.LockObject)));
    }

    [Fact]
    public void Player_with_converter_takes_fixtures_and_delete_unlinks_them()
    {
        var host = Start();
        var tools = new MappingTools();
        var player = Json(tools.AddTorveRiaPlayer("Stage", "127.0.0.1"));
        string deviceId = player.GetProperty("deviceId").GetString()!;
        var added = Json(tools.AddArtNetConverter(deviceId, 2));
        Assert.Equal(2, added.GetProperty("newPortIds").GetArrayLength());
        string fixture = Json(tools.AddSingleFixture(new[] { 1d, 1 }, host.Pixel.guid.ToString())).GetProperty("elementGuid").GetString()!;

        string port = added.GetProperty("newPortIds")[1].GetString()!;
        // The fixture goes to the converter's second port and takes that port's first universe and
        // address 1.
        Assert.Equal(1, Json(tools.AssignFixturesToPort(new[] { fixture }, port)).GetProperty("assigned").GetInt32());
        var el = host.Elements[0];
        Assert.NotNull(el.Port);
        Assert.Equal(el.Port!.StartUniverse1, el.StartUniverse);
        Assert.Equal(1, el.StartAddress);

        // Deleting the player clears the fixture's Port. Undo brings back both the player and the
        // link, with the fixture as the port's only entry.
        tools.DeletePlayer(deviceId);
        Assert.Empty(host.Devices.TorveRiaPlayerCollection);
        Assert.Null(el.Port);
        GlobalCommands.Undo();
        Assert.Single(host.Devices.TorveRiaPlayerCollection);
        Assert.Same(el, Assert.Single(el.Port!.FixturesList));
    }

    [Fact]
    public void Unknown_fixture_type_and_port_are_refused_and_tier_gate_blocks()
    {
        var host = Start();
        var tools = new MappingTools();
        Assert.Throws<McpToolException>(() => tools.AddSingleFixture(new[] { 0d, 0 }, Guid.NewGuid().ToString()));
        string fixture = Json(tools.AddSingleFixture(new[] { 0d, 0 }, host.Pixel.guid.ToString())).GetProperty("elementGuid").GetString()!;
        // With no player behind the port id, the refusal names the tool that creates one.
        var ex = Assert.Throws<McpToolException>(() => tools.AssignFixturesToPort(new[] { fixture }, "artnet:0:0"));
        Assert.Contains("mapping_add_torveria_player", ex.Message);

        // With infra tools disallowed, the delete is refused and the fixture stays.
        NorraNia.Properties.Settings.Default.McpAllowInfra = false;
        Assert.Throws<McpToolException>(() => tools.DeleteFixtures(new[] { fixture }));
        Assert.Single(host.Elements);
    }

    [Fact]
    public void Field_size_is_one_undo_step()
    {
        var host = Start();
        var view = new MappingViewTools();
        // One undo reverts the whole size change to NorraNia.Grid.DefaultSize.
        view.SetFieldSize(64, 32);
        Assert.Equal(new System.Drawing.Size(64, 32), host.Grid.SizeXY);
        GlobalCommands.Undo();
        Assert.Equal(NorraNia.Grid.DefaultSize, host.Grid.SizeXY);
    }
}
