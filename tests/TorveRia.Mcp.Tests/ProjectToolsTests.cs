/*
 * Builds a patch, a converter, a group and a field size through the tools, saves them to one XML
 * document, loads them back into the same stores, and checks that elements, addresses, positions,
 * spline settings, port links and group members match what was saved.
 */
using System.Xml;
using TorveRia.Mcp.Actions;
using TorveRia.Mcp.Tools;
using NorraNia.Models;
using NorraNia.Patch;
using static TorveRia.Mcp.Tests.PatchTestHost;

namespace TorveRia.Mcp.Tests;

[Collection("McpContainer")]
public class ProjectToolsTests
{
    [Fact]
    public void Patch_devices_groups_and_field_are_written_to_the_project_xml_and_read_back()
    {
        var host = Start();
        var converter = Json(new DeviceTools().CreateConverter(new ConverterSpec { PortCount = 2, StartUniverse = 3 })).GetProperty("converter");
        // The second port of the converter, which starts at universe 3.
        string port = converter.GetProperty("ports")[1].GetProperty("id").GetString()!;
        var items = new[]
        {
            new PatchItemSpec { Kind = "spline", Points = new[] { new[] { 2d, 1 }, new[] { 4d, 4 }, new[] { 8d, 0 } }, FixtureRef = host.Pixel.guid.ToString(), PixelCount = 7 },
            new PatchItemSpec { Xy = new[] { 9d, 9 }, FixtureRef = host.Pixel.guid.ToString(), Name = "Spot" },
        };
        new PatchTools().AddBatch(items, port, null, "Front");
        new PatchTools().UpdateSpline(new[] { host.Elements[0].ElementGuid.ToString() }, new SplineSettingsSpec { Reversed = true });
        new MappingViewTools().SetFieldSize(40, 20);

        var doc = new XmlDocument();
        doc.AppendChild(doc.CreateElement("project"));
        host.Grid.SaveToXML(doc);
        host.Devices.SaveToXml(doc);
        host.Patch.SaveToXml(doc);
        host.Groups.SaveToXml(doc, doc.DocumentElement!);
        // Snapshot of identity, name, address and position to compare after loading.
        var before = host.Elements.Select(e => (e.ElementGuid, e.Header, e.StartUniverse, e.StartAddress, e.Transform.Position)).ToList();

        // Load in the project's order: field, devices, patch (linked to the ports), groups (members by guid).
        host.Grid.Default();
        // Resetting the field first means the size checked below can only have come from the XML.
        host.Grid.LoadFromFile(doc);
        host.Devices.LoadFromXml(doc);
        host.Patch.LoadFromXml(doc);
        host.Groups.LoadFromXml(doc, doc.DocumentElement!);

        Assert.Equal(new System.Drawing.Size(40, 20), host.Grid.SizeXY);
        Assert.Equal(before, host.Elements.Select(e => (e.ElementGuid, e.Header, e.StartUniverse, e.StartAddress, e.Transform.Position)).ToList());
        var spline = Assert.IsType<FixturePatchSpline>(host.Elements[0]);
        Assert.True(spline.Spline.Reverse);
        Assert.Equal(7, spline.FixturePatches.Count);
        var loadedPort = host.Devices.StandaloneConverters.Single().PortList[1];
        // The loaded port lists the loaded elements themselves, so the links were restored and not
        // copied.
        Assert.Equal(host.Elements, loadedPort.FixturesList.Cast<BaseFixturePatchElement>());
        Assert.Equal(host.Elements, Assert.IsType<GroupFixture>(Assert.Single(host.Groups.Groups)).Fixtures);
    }
}
