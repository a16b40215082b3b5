/*
 * Exercises DeviceTools on the PatchTestHost host. In the first test a standalone converter is
 * created, given a patched fixture, reconfigured, moved into a player and deleted; the undo stack
 * is then walked back step by step. The second test sets a port of a player's built-in converter
 * to RS-485 and checks that its fixture is unlinked and that undo restores it. It also checks that
 * neither the built-in converter nor an unknown id can be deleted.
 */
using TorveRia.Common;
using TorveRia.Common.Enums;
using TorveRia.Mcp.Actions;
using TorveRia.Mcp.Permissions;
using TorveRia.Mcp.Tools;
using NorraNia.ArtNet;
using static TorveRia.Mcp.Tests.PatchTestHost;

namespace TorveRia.Mcp.Tests;

[Collection("McpContainer")]
public class DeviceToolsTests
{
    [Fact]
    public void Converter_is_created_configured_moved_into_a_player_and_deleted_with_undo()
    {
        var host = Start();
        var tools = new DeviceTools();
        var converter = Json(tools.CreateConverter(new ConverterSpec { Name = "Left", Model = "converter6", Ip = "127.0.0.2" })).GetProperty("converter");
        string id = converter.GetProperty("id").GetString()!;
        Assert.Equal(6, converter.GetProperty("portCount").GetInt32());
        var model = (ArtNetConverter)host.Devices.StandaloneConverters.Single();

        // Fixtures on a port move with the port's universes.
        string port = converter.GetProperty("ports")[0].GetProperty("id").GetString()!;
        // Patches one pixel fixture at the origin onto the converter's first port, so the
        // fixture's universe follows that port.
        new PatchTools().AddBatch(new[] { new PatchItemSpec { Xy = new[] { 0d, 0 }, FixtureRef = host.Pixel.guid.ToString() } }, port);
        var fixture = host.Elements[0];
        int before = fixture.StartUniverse;
        // Raising the converter's start universe by 10 shifts the patched fixture by the same 10
        // universes.
        tools.UpdateConverter(id, new ConverterSpec { StartUniverse = model.StartUniverse + 10, SendMode = "broadcast", Protocol = "sacn" });
        Assert.Equal(before + 10, fixture.StartUniverse);
        Assert.Equal((ArtNetInSendReceiveType.Broadcast, EthernetProtocol.sACN), (model.BroadcastMode, model.EthernetProtocol));
        // Changing the port count to 3 is refused. The four undos below assume this refusal pushed
        // no step.
        Assert.Throws<McpToolException>(() => tools.UpdateConverter(id, new ConverterSpec { PortCount = 3 }));

        string player = Json(new MappingTools().AddTorveRiaPlayer("Box", null)).GetProperty("playerGuid").GetString()!;
        tools.MoveConverter(id, "player:" + player, null);
        Assert.Empty(host.Devices.StandaloneConverters);
        Assert.Contains(model, host.Devices.TorveRiaPlayerCollection.Single().ArtNodeOutList);

        tools.DeleteConverter(id);
        Assert.Null(fixture.Port);
        // Undo runs in reverse call order: first the delete, which relinks the fixture to the
        // converter.
        GlobalCommands.Undo();
        Assert.Same(model, fixture.Port!.Device);
        // These two undo the move into the player and the player's creation, which returns the
        // converter to the standalone list.
        GlobalCommands.Undo();
        GlobalCommands.Undo();
        Assert.Same(model, host.Devices.StandaloneConverters.Single());
        // The last undo reverts the update, restoring the original start universe and unicast
        // mode.
        GlobalCommands.Undo();
        Assert.Equal(before, fixture.StartUniverse);
        Assert.Equal(ArtNetInSendReceiveType.Unicast, model.BroadcastMode);
    }

    [Fact]
    public void Port_mode_rs485_unlinks_its_fixtures_and_builtin_converter_is_protected()
    {
        var host = Start();
        var player = Json(new MappingTools().AddTorveRiaPlayer("Box", null));
        // The new player lists its built-in converter first, and that converter's first port
        // receives the fixture.
        var list = Json(new DeviceTools().List()).GetProperty("players")[0].GetProperty("converters")[0];
        string builtIn = list.GetProperty("id").GetString()!;
        string port = list.GetProperty("ports")[0].GetProperty("id").GetString()!;
        new PatchTools().AddBatch(new[] { new PatchItemSpec { Xy = new[] { 0d, 0 }, FixtureRef = host.Pixel.guid.ToString() } }, port);

        // Switching the port to RS-485 with universe override 40 moves its one fixture off and
        // reports start universe 40.
        var result = Json(new DeviceTools().UpdatePort(port, new PortSpec { Mode = "rs485", UniverseOverride = 40 }));
        Assert.Equal(1, result.GetProperty("fixturesMoved").GetInt32());
        Assert.Equal(40, result.GetProperty("startUniverse").GetInt32());
        Assert.Null(host.Elements[0].Port);
        GlobalCommands.Undo();
        Assert.NotNull(host.Elements[0].Port);
        // Undo relinks the fixture and restores the port's DMX mode.
        Assert.Equal(PhysicalPortMode.Dmx, host.Elements[0].Port!.PortMode);
        Assert.Throws<McpToolException>(() => new DeviceTools().DeleteConverter(builtIn));
        Assert.Throws<McpToolException>(() => new DeviceTools().DeleteConverter("conv:" + Guid.NewGuid().ToString("N")));
    }
}
