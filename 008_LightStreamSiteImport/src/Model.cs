/*
 * Holds the imported site data and the results planned from it. A SiteDatabase holds Lshu entries,
 * their controllers and the port-range segments of those controllers, along with panels and the
 * declared totals. A TubeAssignment ties one tube of one panel to an Lshu, a controller, a port
 * and a slot. SitePlan gathers the database, the ordered assignments and the network, universe,
 * atlas and geometry results together with the config, and ConsoleSummary holds the per-console
 * totals that are computed from them.
 */
using System.Text.RegularExpressions;

namespace LightStreamSiteImport;

/// <summary>
/// One span of controller ports, from PortStart to PortEnd, taken up by a panel, with a free-text
/// Mode that decides how tubes are chained on those ports.
/// </summary>
public sealed class SiteSegment
{
    public required string PanelFullName { get; init; }
    public required string PanelKey { get; init; }
    public required int PortStart { get; init; }
    public required int PortEnd { get; init; }
    public required string Mode { get; init; }
    public required string PanelSegment { get; init; }
    public int PanelFixtureCount { get; init; }
    public double PanelTotalLengthM { get; init; }

    /// "до N" в режиме — общий список на сегмент контроллера: N задаёт
    /// максимум трубок в одной цепочке. Иначе — одна трубка на адрес.
    public bool IsMultiTubeMode => Regex.IsMatch(Mode, @"до\s*\d", RegexOptions.IgnoreCase);

    /// <summary>
    /// Reads the first number after "до" in Mode. For example, "до 4 трубок" gives 4, and a Mode
    /// with no such number gives null. The pattern is close to the one in IsMultiTubeMode, but this
    /// one captures every digit of the number.
    /// </summary>
    public int? MultiTubeLimit
    {
        get
        {
            // The `?? ""` turns a null Mode into an empty string, so the match fails and the
            // property returns null instead of throwing.
            var m = Regex.Match(Mode ?? "", @"до\s*(\d+)", RegexOptions.IgnoreCase);
            return m.Success ? int.Parse(m.Groups[1].Value) : null;
        }
    }
}

public sealed class SiteController
{
    public required string Id { get; init; }
    public required int Number { get; init; }
    public required IReadOnlyList<SiteSegment> Segments { get; init; }
}

public sealed class SiteLshu
{
    public required string Id { get; init; }
    public required string FullName { get; init; }
    public required string RBlock { get; init; }
    public required string CBlock { get; init; }
    public double PlanX { get; init; }
    public double PlanY { get; init; }
    public int SourceRow { get; init; }
    public required IReadOnlyList<SiteController> Controllers { get; init; }
}

public sealed class SiteDatabase
{
    public required IReadOnlyList<SiteLshu> Lshus { get; init; }
    public required IReadOnlyList<SitePanel> Panels { get; init; }
    public required int DeclaredFixtureCount { get; init; }
    public required int DeclaredOccupiedPorts { get; init; }

    /// <summary>
    /// If this is not set, it is an empty dictionary rather than null, so lookups find nothing
    /// instead of throwing.
    /// </summary>
    public IReadOnlyDictionary<string, SitePanel> PanelsByKey { get; init; } =
        new Dictionary<string, SitePanel>();
}

public sealed class TubeAssignment
{
    public required SiteLshu Lshu { get; init; }
    public required SiteController Controller { get; init; }
    public required int Port { get; init; }
    public required int Slot { get; init; }
    public required SitePanel Panel { get; init; }
    public required SiteTube Tube { get; init; }
    public required int PanelOrdinal { get; init; }
}

public sealed class SitePlan
{
    public required SiteImportConfig Config { get; init; }
    public required SiteDatabase Database { get; init; }
    public required IReadOnlyList<TubeAssignment> OrderedAssignments { get; init; }
    public required NetworkPlan Network { get; init; }
    public required IReadOnlyDictionary<string, ControllerUniverses> Universes { get; init; }
    public required AtlasPlan Atlas { get; init; }
    public required IReadOnlyDictionary<string, TubeGeometry> Geometry { get; init; }
    public required GeometryPlanReport GeometryReport { get; init; }
    public required IReadOnlyList<ConsoleSummary> Consoles { get; init; }
    /// <summary>
    /// These two are settable after construction because they are attached after the plan is built.
    /// The folder overload of Build sets HeightsCsv once the database overload has returned.
    /// </summary>
    public TubeHeightsCsvReport? HeightsCsv { get; set; }
    public ShuZones? ShuZones { get; set; }
}

public sealed class ConsoleSummary
{
    public required int Number { get; init; }
    public required int LshuCount { get; init; }
    public required int ControllerCount { get; init; }
    public required int TubeCount { get; init; }
    public required long PixelCount { get; init; }
    public required int ActivePorts { get; init; }
    /// <summary>
    /// Difference between the highest controller end universe and the lowest start universe on this
    /// console; BuildSummaries computes it.
    /// </summary>
    public required int UniverseSpan { get; init; }
    public required IReadOnlyList<int> SwitchNumbers { get; init; }

    /// <summary>
    /// Describe prints this line once for each console.
    /// </summary>
    public override string ToString() =>
        $"Консоль {Number}: ЛШУ={LshuCount} контроллеров={ControllerCount} трубок={TubeCount} " +
        $"пикселей={PixelCount} портов={ActivePorts} юниверсов={UniverseSpan} ШУ=[{string.Join(",", SwitchNumbers)}]";
}
