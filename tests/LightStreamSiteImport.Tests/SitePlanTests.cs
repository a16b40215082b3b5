/*
 * Tests that turn two small data scripts in a temp folder (cabinets with their controllers and
 * port segments, and panel layouts with their tubes) into a site plan through
 * SitePlanBuilder.Build, then check the summary, description and CSV writers built from that plan.
 * DataFolder and Catalog make the inputs; each test builds its own folder, so no state is shared
 * between tests. The cases cover the three port layouts, a zone catalog and a heights CSV added on
 * top of a plain build, and inputs that disagree with each other.
 */
using LightStreamSiteImport;

namespace LightStreamSiteImport.Tests;

public class SitePlanTests
{
    // Two cabinets (ЛШУ), one controller each: P1's two tubes share port 1 ("мульти до 3"), P2's sit on ports 1-2.
    const string LshuData = """
        window.LSHU_DATA = {"source":{"sourceFixtures":4,"occupiedPorts":3},
         "lshus":[
          {"id":"L1","fullName":"ЛШУ-1","rBlock":"R1","cBlock":"C1","planPosition":{"x":0,"y":0},"sourceRow":1,
           "controllers":[{"id":"L1-K1","number":1,"segments":[{"portStart":1,"portEnd":1,"mode":"мульти до 3","panelSegment":"1",
             "panel":{"fullPanel":"P1","axes":"A","rows":"1","coordinate":"c","fixtureCount":2,"totalLengthM":3}}]}]},
          {"id":"L2","fullName":"ЛШУ-2","planPosition":{"x":10,"y":0},"sourceRow":2,
           "controllers":[{"id":"L2-K1","number":1,"segments":[{"portStart":1,"portEnd":2,"mode":"одиночный","panelSegment":"1",
             "panel":{"fullPanel":"P2","axes":"B","rows":"1","coordinate":"c","fixtureCount":2,"totalLengthM":2}}]}]},
         ]};
        """;

    /// <summary>
    /// Fixture numbers are listed out of order for P1, so ordering by number must come from the
    /// builder. P2 is rotated 90 degrees and its box sits 2000 mm to the right of P1.
    /// </summary>
    const string PanelData = """
        window.PANEL_LAYOUT = {"panels":[
         {"fullPanel":"P1","axes":"A","rows":"1","coordinate":"c","widthMm":1000,"heightMm":1000,"rotationDeg":0,
          "cadBox":{"minX":0,"minY":0,"maxX":1000,"maxY":1000},
          "fixtures":[{"number":2,"lengthM":1.5,"heightM":3,"xMm":750,"yMm":500},{"number":1,"lengthM":1.5,"heightM":3,"xMm":250,"yMm":500}]},
         {"fullPanel":"P2","axes":"B","rows":"1","coordinate":"c","widthMm":1000,"heightMm":1000,"rotationDeg":90,
          "cadBox":{"minX":2000,"minY":0,"maxX":3000,"maxY":1000},
          "fixtures":[{"number":1,"lengthM":1,"heightM":4,"xMm":250,"yMm":500},{"number":2,"lengthM":1,"heightM":4,"xMm":750,"yMm":500}]}]};
        """;

    /// <summary>
    /// Writes both data scripts under a fresh temp folder's data subfolder, the layout Build reads.
    /// The cabinet script can be swapped to feed inconsistent input.
    /// </summary>
    static string DataFolder(string lshuData = LshuData)
    {
        var dir = Directory.CreateTempSubdirectory("site").FullName;
        Directory.CreateDirectory(Path.Combine(dir, "data"));
        File.WriteAllText(Path.Combine(dir, "data", "lshu-data.js"), lshuData);
        File.WriteAllText(Path.Combine(dir, "data", "panel-layout-data.js"), PanelData);
        return dir;
    }

    /// <summary>
    /// Writes a zone catalog next to the data folder. The caller passes the JSON body of the
    /// cabinet array, and the source block always carries revision r7.
    /// </summary>
    static string Catalog(string dir, string lshus)
    {
        var path = Path.Combine(dir, ".lightstream-project.json");
        File.WriteAllText(path, "{\"lshu\":{\"lshus\":[" + lshus + "],\"source\":{\"shuMapping\":{\"revisionId\":\"r7\"}}}}");
        return path;
    }

    /// <summary>
    /// The first controller's id and the network model text depend on the layout: Repack renames
    /// controllers and, like FoldDbPorts, reports the 8-port converter.
    /// </summary>
    [Theory]
    [InlineData(PortLayoutMode.MachineFixed, "L1-K1", "Converter 2 Rev 2")]
    [InlineData(PortLayoutMode.Repack, "ЛШУ-1-К01", "Converter 8 ports")]
    [InlineData(PortLayoutMode.FoldDbPorts, "L1-K1", "Converter 8 ports")]
    public void Build_WritesMappingNetworkAndSummary(PortLayoutMode layout, string firstController, string model)
    {
        var dir = DataFolder();
        var config = new SiteImportConfig { PortLayout = layout, ConsoleCount = 2, SwitchCount = 2 };
        var plan = SitePlanBuilder.Build(dir, config);

        Assert.Equal(4, plan.OrderedAssignments.Count);
        Assert.Equal(firstController, plan.Network.Controllers[0].Controller.Id);
        Assert.Equal("10.1.1.11", plan.Network.Controllers[0].Ip.ToString());   // FirstHostOffset 267 in 10.1.0.0/23
        Assert.Equal(101, plan.Network.Controllers[0].Vlan);
        // Maps each console to its number only when it holds two tubes, so {1, 2} means each of
        // the two consoles carries exactly two tubes.
        Assert.Equal(new[] { 1, 2 }, plan.Consoles.Select(c => c.TubeCount == 2 ? c.Number : 0));
        Assert.Equal(4, plan.Atlas.Slots.Count);
        Assert.Equal(4, plan.Geometry.Count);

        var summary = SitePlanSummary.Build(plan);
        Assert.False(summary.HasWarnings, string.Join("; ", summary.Sections.Where(s => s.IsWarning).Select(s => s.Verdict)));
        // A section with this title must appear only for the two layouts that move tubes off their
        // source ports.
        Assert.Equal(layout != PortLayoutMode.MachineFixed, summary.Sections.Any(s => s.Title == "Фиксация маппинга"));
        Assert.Equal(2, summary.Consoles.Count);
        Assert.DoesNotContain("нет ни одной панели", SitePlanBuilder.Describe(plan));

        var mapping = Path.Combine(dir, "mapping.csv");
        MappingCsvWriter.Write(mapping, plan);
        var rows = File.ReadAllLines(mapping).Skip(1).Select(l => l.Split(';')).ToList();
        var ports = plan.OrderedAssignments.Select(a => (a.Controller.Id, a.Port)).Distinct().Count();
        // Every tube gets a row and every port with no tube gets one more. P1's two tubes share
        // one port and P2's use two, so 3 ports are taken out of all controller ports.
        Assert.Equal(4 + plan.Network.Controllers.Count * config.EffectivePortCount - ports, rows.Count);
        Assert.All(rows, r => Assert.Equal(19, r.Length));
        // Column 1 holds the panel name and column 0 the tube label, and P1's rows come out
        // ordered by tube number even though the layout lists fixture 2 first.
        var p1 = rows.Where(r => r[1] == "P1").ToList();
        Assert.Equal(new[] { "P1-1", "P1-2" }, p1.Select(r => r[0]));
        // Two tubes of 19 pixels × 4 channels run end to end on one port: the second starts at channel 77.
        Assert.Equal(new[] { "1", "77" }, p1.Select(r => r[14]));

        var network = Path.Combine(dir, "network.csv");
        NetworkCsvWriter.Write(network, plan);
        var net = File.ReadAllLines(network);
        // One header line, then one line per controller. The first controller's line names its
        // model and ends with its console.
        Assert.Equal(1 + plan.Network.Controllers.Count, net.Length);
        Assert.Contains(";" + model + ";", net[1]);
        Assert.EndsWith("консоль 1", net[1]);
    }

    /// <summary>
    /// Builds the same site twice, first plain and then with a catalog and heights, so the zone
    /// effects can be compared against the zone-free plan.
    /// </summary>
    [Fact]
    public void Build_WithZoneCatalogAndHeights_KeepsMappingFromZoneFreePlan()
    {
        var dir = DataFolder();
        var heights = Path.Combine(dir, "heights.csv");
        // Two semicolon-separated rows keyed by panel and tube number. Only two of the four tubes
        // get a height, so two stay without one.
        File.WriteAllText(heights, "P1;1;x;x;500;1.5;3000;3250;в40;x\nP2;2;x;x;0;1;4000;4000;у;x\n");
        var config = new SiteImportConfig { PortLayout = PortLayoutMode.Repack, ConsoleCount = 2, SwitchCount = 2 };
        var plain = SitePlanBuilder.Build(dir, config);

        // The catalog swaps the order: L1 goes to zone 2 and L2 to zone 1, which puts L2's
        // controller first and L1's on switch 2.
        config.ShuCatalogPath = Catalog(dir, """{"id":"L1","shuId":"ШУ2"},{"id":"L2","shuId":"ШУ1"}""");
        config.HeightsCsvPath = heights;
        var zoned = SitePlanBuilder.Build(dir, config);

        // Zones from the catalog set switch, VLAN and console, but not the universes.
        Assert.Equal(2, zoned.Network.ByControllerId["ЛШУ-1-К01"].SwitchNumber);
        Assert.Equal("ЛШУ-2-К01", zoned.Network.Controllers[0].Controller.Id);
        Assert.Equal(plain.Universes.ToDictionary(u => u.Key, u => u.Value.StartUniverse),
                     zoned.Universes.ToDictionary(u => u.Key, u => u.Value.StartUniverse));
        Assert.Contains("ревизия r7", SitePlanBuilder.Describe(zoned));

        // Both rows matched a tube by key, one of them changed that tube's position, and the two
        // unmatched tubes make the heights section a warning.
        Assert.Equal(2, zoned.HeightsCsv.AppliedByKey);
        Assert.Equal(1, zoned.HeightsCsv.MovedTubes);
        Assert.Equal(2, zoned.HeightsCsv.TubesWithoutHeight.Count);
        Assert.True(SitePlanSummary.Build(zoned).Sections.Single(s => s.Title == "Высоты трубок").IsWarning);
    }

    /// <summary>
    /// Each input mistake must throw before any plan is returned. Disagreeing data or catalog
    /// throws the validation exception, bad counts throw ArgumentException, and a missing folder
    /// throws FileNotFoundException.
    /// </summary>
    [Fact]
    public void Build_RejectsInputsThatDisagree()
    {
        var dir = DataFolder(LshuData.Replace("\"sourceFixtures\":4", "\"sourceFixtures\":5"));
        Assert.Throws<SitePlanValidationException>(() => SitePlanBuilder.Build(dir, new SiteImportConfig { ConsoleCount = 2, SwitchCount = 2 }));

        dir = DataFolder();
        // The catalog names only L1, so L2 has no zone.
        var unknownCabinet = new SiteImportConfig { ConsoleCount = 2, ShuCatalogPath = Catalog(dir, """{"id":"L1","shuId":"ШУ1"}""") };
        Assert.Throws<SitePlanValidationException>(() => SitePlanBuilder.Build(dir, unknownCabinet));
        // Every cabinet is listed, but one zone id is not in the expected form.
        var badShu = new SiteImportConfig { ShuCatalogPath = Catalog(dir, """{"id":"L1","shuId":"ШУ1"},{"id":"L2","shuId":"zone"}""") };
        Assert.Throws<SitePlanValidationException>(() => SitePlanBuilder.Build(dir, badShu));

        // Three consoles over sixteen switches is refused as an argument error, not a validation
        // error.
        Assert.Throws<ArgumentException>(() => SitePlanBuilder.Build(dir, new SiteImportConfig { ConsoleCount = 3, SwitchCount = 16 }));
        Assert.Throws<FileNotFoundException>(() => SitePlanBuilder.Build(Path.GetTempPath() + "/no-such-site", new SiteImportConfig()));
        // A tube longer than a whole port cannot be repacked.
        var tinyPorts = new SiteImportConfig { PortLayout = PortLayoutMode.Repack, UniversesPerPort = 1, PixelsPerMeter = 200, ConsoleCount = 2, SwitchCount = 2 };
        Assert.Throws<SitePlanValidationException>(() => SitePlanBuilder.Build(dir, tinyPorts));
    }
}
