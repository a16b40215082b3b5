/*
 * Fakes a project with one player and no converters, then builds a report archive without the
 * listening tool. It opens the project, settings and players sections and checks their fields.
 * Each section is JSON, and any section carrying an "error" key fails the test.
 */
using System.Collections.ObjectModel;
using System.IO.Compression;
using System.Net;
using System.Text.Json.Nodes;
using Prism.Ioc;
using TorveRia.Common.Interfaces;
using TorveRia.Common.Interfaces.Remote;
using TorveRia.Support.Core;
using static TorveRia.Support.Tests.DeviceDiagnosticsTests;

namespace TorveRia.Support.Tests;

/// <summary>The report archive's sections written by the project, settings and players tools.</summary>
public sealed class BundleSectionsTests : SupportTestBase
{
    [Fact]
    public async Task Report_archive_holds_the_project_settings_and_players_sections()
    {
        var player = Fake.Of<IBaseTorveRiaPlayer>(("Uid", Guid.NewGuid()), ("Header", "foyer player"),
            ("IpEndPoint", new IPEndPoint(IPAddress.Parse("127.0.0.3"), 80)), ("ArtNodeOutList", new ObservableCollection<IArtNetConverter>()));
        // One player and an empty AllConverters are the source of the project section's players =
        // 1 and converters = 0.
        var data = Fake.Of<IArtNetProjectData>(("TorveRiaPlayerCollection", new[] { player }), ("AllConverters", Array.Empty<IArtNetConverter>()));
        Container.RegisterInstance(Fake.Of<ICurrentLsProjectService>(("CurrentProject",
            Fake.Of<ILSProject>(("Filename", "/shows/foyer.ls"), ("ArtNetProjectData", data)))));

        // Without artnet.listen, which would hold the Art-Net port for 10 s.
        using var svc = new RemoteSupportService(new RemoteToolRegistry(RemoteToolRegistry.CreateDefault().All.Where(t => t.Name != "artnet.listen")),
            Container.Resolve<HubClient>(), Container);
        // The report is built from a request holding only a note. The call returns the path of the
        // written zip.
        var path = await svc.BuildReportArchiveAsync(new SupportReportRequest { Note = "sections" }, null, CancellationToken.None);

        using var zip = ZipFile.OpenRead(path!);
        // Reads one entry as a JSON object. The assertion message holds the entry's name and its
        // full JSON, so a failing tool's error shows up in the test output.
        JsonObject Section(string entry)
        {
            using var reader = new StreamReader(zip.GetEntry(entry)!.Open());
            var section = JsonNode.Parse(reader.ReadToEnd())!.AsObject();
            Assert.False(section.ContainsKey("error"), entry + ": " + section.ToJsonString());
            return section;
        }
        var project = Section("project.json");
        // The project section gives the project file name and the counts of players and
        // converters.
        Assert.Equal(("/shows/foyer.ls", 1, 0), ((string?)project["file"], (int?)project["players"], (int?)project["converters"]));
        // The settings section reports the test base's Docs folder as programDocs.
        Assert.Equal(Docs, (string?)Section("settings.json")["programDocs"]);
        var players = Section("players.json");
        Assert.Equal(("foyer player", "127.0.0.3:80", "Unknown"),
            ((string?)players["players"]![0]!["name"], (string?)players["players"]![0]!["ip"], (string?)players["players"]![0]!["presence"]));
    }
}
