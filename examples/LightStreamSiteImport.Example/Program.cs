// Example caller of LightStreamSiteImport: the window/terminal side of the site import.
// Usage: dotnet run --project examples/LightStreamSiteImport.Example [dataFolder] [--layout MachineFixed|Repack|FoldDbPorts]
//        [--heights file.csv] [--catalog .lightstream-project.json] [--consoles N] [--out folder]
// Without a data folder it plans the small site shipped in data/ (with its heights CSV and zone catalog).
using LightStreamSiteImport;

var shipped = Path.Combine(AppContext.BaseDirectory, "data");
string? Option(string name) => Array.IndexOf(args, name) is var i and >= 0 && i + 1 < args.Length ? args[i + 1] : null;
var dataFolder = args.Length > 0 && !args[0].StartsWith("--") ? args[0] : shipped;
var config = new SiteImportConfig
{
    PortLayout = Enum.Parse<PortLayoutMode>(Option("--layout") ?? nameof(PortLayoutMode.Repack)),
    ConsoleCount = int.Parse(Option("--consoles") ?? "2"),
    SwitchCount = 2,
    HeightsCsvPath = Option("--heights") ?? (dataFolder == shipped ? Path.Combine(shipped, "heights.csv") : ""),
    ShuCatalogPath = Option("--catalog") ?? (dataFolder == shipped ? Path.Combine(shipped, ".lightstream-project.json") : ""),
};
var outDir = Option("--out") ?? Directory.CreateTempSubdirectory("site-import").FullName;
Directory.CreateDirectory(outDir);

SitePlan plan;
try
{
    plan = SitePlanBuilder.Build(dataFolder, config);
}
catch (SitePlanValidationException ex)
{
    Console.Error.WriteLine("План не рассчитан: " + ex.Message);
    return 2;
}

Console.WriteLine(SitePlanBuilder.Describe(plan));

var summary = SitePlanSummary.Build(plan);
Console.WriteLine(summary.Verdict);
Console.WriteLine(string.Join("  ", summary.Metrics.Select(m => $"{m.Label}: {m.Value}")));
foreach (var section in summary.Sections)
{
    Console.WriteLine($"{(section.IsWarning ? "!" : section.IsOk ? "+" : "·")} {section.Title}: {section.Verdict}");
    foreach (var detail in section.Details) Console.WriteLine($"    {(detail.IsWarning ? "! " : "")}{detail.Text}");
    if (section.HasMore) Console.WriteLine("    " + section.MoreText);
}
var h = summary.ConsoleHeader;
foreach (var row in summary.Consoles.Prepend(h))
    Console.WriteLine($"{row.Number,-8}{row.Lshu,5}{row.Controllers,8}{row.Tubes,8}{row.Pixels,10}{row.Ports,8}{row.Universes,7}  {row.Switches}");

var mapping = Path.Combine(outDir, "mapping.csv");
var network = Path.Combine(outDir, "network.csv");
MappingCsvWriter.Write(mapping, plan);
NetworkCsvWriter.Write(network, plan);
Console.WriteLine($"Таблицы: {mapping}, {network}");
return 0;
