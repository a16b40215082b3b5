/*
 * Tests FixtureLibraryTools on the PatchTestHost user fixture library. A fixture is created, read
 * back through the tool and from disk via OfflineLibrary, then deleted. Moving a fixture to
 * another manufacturer relinks it in that manufacturer's folder. A GDTF archive is imported,
 * re-imported in place, skipped or refused depending on the import mode. OfflineLibrary.Folder is
 * pointed at the host folder before each disk read so Load sees what the tools saved.
 */
using System.IO.Compression;
using TorveRia.Mcp.Actions;
using TorveRia.Mcp.Permissions;
using TorveRia.Mcp.Tools;
using NorraNia.Fixtures;
using static TorveRia.Mcp.Tests.PatchTestHost;

namespace TorveRia.Mcp.Tests;

[Collection("McpContainer")]
public class FixtureLibraryToolsTests
{
    [Fact]
    public void User_fixture_is_created_saved_to_disk_read_back_and_deleted()
    {
        var host = Start();
        var tools = new FixtureLibraryTools();
        // Two by one pixels, with a red channel and a blue channel carrying its own 2 by 1 pixel
        // spec; the read-back checks that the second channel keeps its type.
        var spec = new FixtureSpec
        {
            Name = "Bar 2",
            Manufacturer = "Acme",
            Pixels = new PixelsSpec { X = 2, Y = 1 },
            Modes = new() { new FixtureModeSpec { Channels = new() { new ChannelSpec { Type = "red" }, new ChannelSpec { Type = "blue", Pixel = new PixelsSpec { X = 2, Y = 1 } } } } },
        };
        // fixture_ref is compared with guid.ToString() of the fixtures loaded from disk below.
        string id = Json(tools.Upsert(spec)).GetProperty("fixture").GetProperty("fixture_ref").GetString()!;

        var got = Json(tools.Get(id));
        Assert.Equal("Acme", got.GetProperty("manufacturer").GetProperty("title").GetString());
        Assert.Equal("blue", got.GetProperty("modes")[0].GetProperty("channels")[1].GetProperty("type").GetString());
        OfflineLibrary.Folder = host.Folder;
        Assert.Contains(OfflineLibrary.Load().UserFixtureLibrary.fixtures, f => f.guid.ToString() == id);

        tools.Delete(id);
        Assert.DoesNotContain(OfflineLibrary.Load().UserFixtureLibrary.fixtures, f => f.guid.ToString() == id);
        // After deletion, Get no longer knows the same id.
        Assert.Throws<McpToolException>(() => tools.Get(id));
    }

    [Fact]
    public void User_fixture_moved_to_another_manufacturer_is_linked_in_that_folder()
    {
        var host = Start();
        var tools = new FixtureLibraryTools();
        int acme = Json(tools.CreateManufacturer("Acme")).GetProperty("manufacturer_id").GetInt32();
        int beta = Json(tools.CreateManufacturer("Beta")).GetProperty("manufacturer_id").GetInt32();
        var mode = new FixtureModeSpec { Channels = new() { new ChannelSpec { Type = "red" } } };
        // Local helper that adds a fixture under Acme with the shared one-channel mode and returns
        // its fixture_ref.
        string Add(string name) => Json(tools.Upsert(new FixtureSpec { Name = name, Manufacturer = "Acme", Modes = new() { mode } })).GetProperty("fixture").GetProperty("fixture_ref").GetString()!;
        string kept = Add("Spot"), moved = Add("Bar");

        // Passing an existing ref with only a new manufacturer updates that fixture instead of
        // adding one.
        tools.Upsert(new FixtureSpec { Manufacturer = "Beta" }, moved);

        OfflineLibrary.Folder = host.Folder;
        // Flattens each manufacturer folder under the root into (fixture GUID, manufacturer id)
        // pairs in folder order. Spot must stay under Acme and Bar must appear under Beta.
        var links = OfflineLibrary.Load().UserFolders.Root.Children.SelectMany(f => f.Children.Select(c => (c.FixtureGuid.ToString(), f.ManufacturerId)));
        Assert.Equal(new[] { (kept, acme), (moved, beta) }, links);
    }

    [Fact]
    public void Gdtf_file_is_imported_and_a_second_import_replaces_it_in_place()
    {
        var host = Start();
        string path = Path.Combine(host.Folder, "spot.gdtf");
        // A GDTF file is a zip archive holding description.xml. The using blocks close the entry
        // and the archive before the import reads the file.
        using (var zip = ZipFile.Open(path, ZipArchiveMode.Create))
        using (var w = new StreamWriter(zip.CreateEntry("description.xml").Open()))
            w.Write("""
                <GDTF DataVersion="1.2"><FixtureType Name="Spot" Manufacturer="Acme" FixtureTypeID="0D4B8F2A-1111-4222-8333-444455556666">
                <DMXModes><DMXMode Name="Standard"><DMXChannels>
                <DMXChannel Offset="1"><LogicalChannel Attribute="Dimmer"/></DMXChannel>
                <DMXChannel Offset="2,3"><LogicalChannel Attribute="Pan"/></DMXChannel>
                </DMXChannels></DMXMode></DMXModes></FixtureType></GDTF>
                """);
        var tools = new FixtureLibraryTools();
        // Creates the Acme manufacturer named in the GDTF file, so the imported fixture's
        // manufacturer title reads Acme.
        tools.CreateManufacturer("Acme");
        var first = Json(tools.ImportGdtf(path)).GetProperty("fixture");
        Assert.Equal("Acme", first.GetProperty("manufacturer").GetProperty("title").GetString());
        var channels = first.GetProperty("modes")[0].GetProperty("channels");
        // The Pan channel spans offsets 2 and 3, so after dimmer it becomes two channels, pan and
        // pan_fine.
        Assert.Equal(new[] { "dimmer", "pan", "pan_fine" }, channels.EnumerateArray().Select(c => c.GetProperty("type").GetString()));
        Assert.True(first.GetProperty("has_gdtf").GetBoolean());

        // Importing the same FixtureTypeID again reports replaced and keeps the first fixture_ref.
        // The "skip" mode reports skipped, and "merge" is not an accepted mode.
        var second = Json(tools.ImportGdtf(path));
        Assert.True(second.GetProperty("replaced").GetBoolean());
        Assert.Equal(first.GetProperty("fixture_ref").GetString(), second.GetProperty("fixture").GetProperty("fixture_ref").GetString());
        Assert.True(Json(tools.ImportGdtf(path, "skip")).GetProperty("skipped").GetBoolean());
        Assert.Throws<McpToolException>(() => tools.ImportGdtf(path, "merge"));
    }
}
