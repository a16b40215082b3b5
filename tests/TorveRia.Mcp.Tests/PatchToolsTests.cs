/*
 * Drives the patch and device tools against PatchTestHost's project: batch adding to a converter
 * port with a new group, moving, readdressing, autopatching, spline edits, and refused ports. Each
 * edit is checked on the host's patch, groups and devices, then unwound with GlobalCommands.Undo,
 * counting on Start having cleared the undo stack.
 */
using TorveRia.Common;
using TorveRia.Mcp.Actions;
using TorveRia.Mcp.Commands;
using TorveRia.Mcp.Permissions;
using TorveRia.Mcp.Tools;
using NorraNia.Models;
using NorraNia.Patch;
using static TorveRia.Mcp.Tests.PatchTestHost;

namespace TorveRia.Mcp.Tests;

/// <summary>
/// xUnit never runs tests of one collection in parallel, which these need because the container and
/// settings are global.
/// </summary>
[Collection("McpContainer")]
public class PatchToolsTests
{
    [Fact]
    public void Batch_goes_to_a_port_and_a_new_group_in_one_undo_step_then_moves_and_readdresses()
    {
        var host = Start();
        string type = host.Pixel.guid.ToString();
        // Two ports starting at universe 5; the batch goes to the first one.
        var converter = Json(new DeviceTools().CreateConverter(new ConverterSpec { PortCount = 2, StartUniverse = 5 })).GetProperty("converter");
        string port = converter.GetProperty("ports")[0].GetProperty("id").GetString()!;

        var items = new[]
        {
            new PatchItemSpec { Kind = "spline", Points = new[] { new[] { 0d, 0 }, new[] { 0d, 9 } }, FixtureRef = type, PixelCount = 200 },
            new PatchItemSpec { Kind = "single", Xy = new[] { 5d, 5 }, FixtureRef = type, Name = "Spot" },
        };
        var tools = new PatchTools();
        // "Front" is the name of the new group that takes both items.
        var added = Json(tools.AddBatch(items, port, null, "Front"));
        Assert.Equal(2, added.GetProperty("dragged").GetInt32());
        var spline = Assert.IsType<FixturePatchSpline>(host.Elements[0]);
        var spot = host.Elements[1];
        // 200 RGB pixels fill universe 5 with 170 pixels (510 channels) and go on in 6; the spot follows.
        Assert.Equal((5, 1), (spline.StartUniverse, spline.StartAddress));
        Assert.Equal(6, spline.LastAddress.Universe);
        // The spot starts one address after the spline's last channel.
        Assert.Equal(spline.LastAddress + 1, new AddressUniverse(spot.StartAddress, spot.StartUniverse));
        var group = Assert.IsType<GroupFixture>(Assert.Single(host.Groups.Groups));
        Assert.Equal(2, group.Fixtures.Count);

        string spotId = added.GetProperty("items")[1].GetProperty("element_id").GetString()!;
        // Moving by (2, -1) takes the spot from X 5 to X 7.
        tools.Move(new[] { spotId }, 2, -1);
        Assert.Equal(7, spot.Transform.Position.X, 6);
        tools.SetAddress(new[] { spotId }, 9, 100);
        Assert.Equal((9, 100), (spot.StartUniverse, spot.StartAddress));
        // Autopatching packs the port again, so the spot again follows the spline.
        tools.AutopatchPort(port);
        Assert.Equal(spline.LastAddress + 1, new AddressUniverse(spot.StartAddress, spot.StartUniverse));

        // The first Undo reverts the autopatch, the next two the address and the move, and the
        // last one removes elements, group and port links together, showing the batch was a single
        // step.
        GlobalCommands.Undo();
        Assert.Equal((9, 100), (spot.StartUniverse, spot.StartAddress));
        GlobalCommands.Undo();
        GlobalCommands.Undo();
        Assert.Equal(5, spot.Transform.Position.X, 6);
        GlobalCommands.Undo();
        Assert.Empty(host.Elements);
        Assert.Empty(host.Groups.Groups);
        Assert.All(host.Devices.StandaloneConverters.Single().PortList, p => Assert.Empty(p.FixturesList));
    }

    [Fact]
    public void Spline_geometry_and_settings_change_and_undo()
    {
        var host = Start();
        var tools = new PatchTools();
        // Eleven pixels spread from X 0 to X 10.
        var id = Json(tools.AddBatch(new[] { new PatchItemSpec { Kind = "spline", Points = new[] { new[] { 0d, 0 }, new[] { 10d, 0 } }, FixtureRef = host.Pixel.guid.ToString(), PixelCount = 11 } }, null, null, null))
            .GetProperty("items")[0].GetProperty("element_id").GetString()!;
        var spline = (FixturePatchSpline)host.Elements[0];

        tools.SetGeometry(id, new GeometrySpec { Points = new[] { new[] { 0d, 0 }, new[] { 0d, 20 } } });
        Assert.Equal(20, spline.FixturePatches[^1].Transform.WorldPosition.Y, 6);
        // Reversed, the last pixel sits at the spline's start, Y 0.
        tools.UpdateSpline(new[] { id }, new SplineSettingsSpec { PixelCount = 21, Reversed = true });
        Assert.Equal(21, spline.FixturePatches.Count);
        Assert.Equal(0, spline.FixturePatches[^1].Transform.WorldPosition.Y, 6);

        // Undo reverts the settings first, then the geometry.
        GlobalCommands.Undo();
        Assert.Equal(11, spline.FixturePatches.Count);
        Assert.False(spline.Spline.Reverse);
        GlobalCommands.Undo();
        Assert.Equal(10, spline.FixturePatches[^1].Transform.WorldPosition.X, 6);
        // Distribution "fixed" together with a pixel count is refused.
        Assert.Throws<McpToolException>(() => tools.UpdateSpline(new[] { id }, new SplineSettingsSpec { Distribution = "fixed", PixelCount = 5 }));
    }

    [Fact]
    public void Fixtures_cannot_go_to_an_rs485_port_or_an_unknown_one()
    {
        var host = Start();
        var converter = Json(new DeviceTools().CreateConverter(new ConverterSpec { PortCount = 1 })).GetProperty("converter");
        string port = converter.GetProperty("ports")[0].GetProperty("id").GetString()!;
        new DeviceTools().UpdatePort(port, new PortSpec { Mode = "rs485" });
        var item = new[] { new PatchItemSpec { Xy = new[] { 0d, 0 }, FixtureRef = host.Pixel.guid.ToString() } };
        Assert.Contains("RS485", Assert.Throws<McpToolException>(() => new PatchTools().AddBatch(item, port)).Message);
        // A port id in the usual form but with an unknown converter is refused as well, and
        // neither call added any element.
        Assert.Throws<McpToolException>(() => new PatchTools().AddBatch(item, "conv:" + Guid.NewGuid().ToString("N") + ":1"));
        Assert.Empty(host.Elements);
    }
}
