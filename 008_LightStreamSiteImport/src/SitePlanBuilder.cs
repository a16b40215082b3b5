/*
 * Builds a SitePlan either from a data folder or from an already loaded database. Tube assignments
 * are planned and validated against the montage layout, may be repacked or folded, and are then
 * placed into a network plan and sorted by console, switch, Lshu, controller, port and slot.
 * Universes, the atlas and the geometry are planned next, the whole plan is validated, and
 * per-console totals are summed. When zones are given, the zone-aware network drives the ordering
 * and the summaries, while a second zone-free network drives the atlas and, outside MachineFixed,
 * the universes. Describe turns a finished plan into a text report.
 */
namespace LightStreamSiteImport;

public static class SitePlanBuilder
{
    /// <summary>
    /// Reads the database, then runs the optional heights CSV and SHU catalog steps before
    /// planning. Each step is skipped when its config path is blank or whitespace. The heights
    /// report is attached after the inner Build returns, because that overload has no heights
    /// parameter.
    /// </summary>
    public static SitePlan Build(string dataFolder, SiteImportConfig config)
    {
        var db = WorkflowDataReader.Read(dataFolder);
        var heights = string.IsNullOrWhiteSpace(config.HeightsCsvPath)
            ? null : TubeHeightsCsv.Apply(db, config.HeightsCsvPath);
        var shuZones = string.IsNullOrWhiteSpace(config.ShuCatalogPath)
            ? null : ProjectCatalogReader.ReadShuZones(config.ShuCatalogPath);
        var plan = Build(db, config, shuZones);
        plan.HeightsCsv = heights;
        return plan;
    }

    public static SitePlan Build(SiteDatabase db, SiteImportConfig config,
        ShuZones? shuZones = null)
    {
        var assignments = AssignmentPlanner.Plan(db, config);
        // Repack replaces db; the plan keeps the montage DB that its «нет ни одной панели» checks report on.
        var montageDb = db;
        // Validation runs on the assignments as the montage DB lays them out, before any repack or
        // fold changes ports.
        PlanValidator.ValidateAssignments(db, assignments, config);
        // Repack returns both a new database and new assignments. Fold changes only the
        // assignments, and MachineFixed leaves both as they are.
        if (config.PortLayout == PortLayoutMode.Repack)
            (db, assignments) = PortRepacker.Repack(db, assignments, config);
        else if (config.PortLayout == PortLayoutMode.FoldDbPorts)
            assignments = PortFolder.Fold(assignments, config);

        // This zone-aware network is the one stored in the plan and used for ordering, final
        // validation and console summaries.
        var network = NetworkPlanner.Plan(db, assignments, config, shuZones);
        var ordered = OrderByNetwork(assignments, network);
        // Маппинг (юниверсы, 2D-атлас, геометрия) фиксируется ОДИН РАЗ — от
        // гео-порядка без зон ШУ. Каталог зон поменяется позже (консоли
        // 40/40/60) — адаптеры, прошитые адресами сборки цепочек, должны
        // остаться валидны без перезавершивания трубок.
        var networkFixed = shuZones == null ? network : NetworkPlanner.Plan(db, assignments, config, null);
        // With no zones, the zone-free network and order are the same objects as the zone-aware
        // ones, so no second planning pass runs.
        var orderedFixed = shuZones == null ? ordered : OrderByNetwork(assignments, networkFixed);
        // Only the MachineFixed layout takes universes from the zoned network. Repack and Fold use
        // the zone-free plan.
        var universes = UniversePlanner.Plan(assignments,
            config.PortLayout == PortLayoutMode.MachineFixed ? network : networkFixed, config);
        // The atlas is laid out from the zone-free order, so changing the SHU zones does not move
        // tubes in the 2D mapping.
        var atlas = AtlasPlanner.Plan(orderedFixed, config);
        // Geometry is planned from db, which after Repack is the repacked database rather than the
        // montage one.
        var geometry = GeometryPlanner.Plan(db, config, out var geometryReport);
        PlanValidator.ValidatePlan(db, ordered, network, universes, atlas, geometry, config);
        var consoles = BuildSummaries(ordered, network, universes, config);
        return new SitePlan
        {
            Config = config,
            Database = montageDb,
            OrderedAssignments = ordered,
            Network = network,
            Universes = universes,
            Atlas = atlas,
            Geometry = geometry,
            GeometryReport = geometryReport,
            Consoles = consoles,
            ShuZones = shuZones,
        };
    }

    /// <summary>
    /// Sorts assignments by console and switch from the network, then by the Lshu's first position
    /// in network.Controllers, then by controller number, port and slot. Every assignment's
    /// controller Id must be present in ByControllerId, otherwise the lookup throws.
    /// </summary>
    private static List<TubeAssignment> OrderByNetwork(
        IReadOnlyList<TubeAssignment> assignments,
        NetworkPlan network)
    {
        // Maps each Lshu Id to the index of its first controller in the network. For example,
        // controllers [c1 of L2, c2 of L1, c3 of L2] give L2→0 and L1→1.
        var lshuOrder = new Dictionary<string, int>();
        foreach (var (entry, index) in network.Controllers.Select((n, i) => (n, i)))
        {
            if (!lshuOrder.ContainsKey(entry.Lshu.Id))
                lshuOrder[entry.Lshu.Id] = index;
        }

        return assignments
            .OrderBy(a => network.ByControllerId[a.Controller.Id].ConsoleNumber)
            .ThenBy(a => network.ByControllerId[a.Controller.Id].SwitchNumber)
            .ThenBy(a => lshuOrder[a.Lshu.Id])
            .ThenBy(a => a.Controller.Number)
            .ThenBy(a => a.Port)
            .ThenBy(a => a.Slot)
            .ToList();
    }

    private static IReadOnlyList<ConsoleSummary> BuildSummaries(
        IReadOnlyList<TubeAssignment> ordered,
        NetworkPlan network,
        IReadOnlyDictionary<string, ControllerUniverses> universes,
        SiteImportConfig config)
    {
        var summaries = new List<ConsoleSummary>();
        // Consoles are numbered from 1 to ConsoleCount. A console with no assignments still gets a
        // summary, with zero counts and zero span, and assignments on consoles outside that range
        // are not counted.
        for (var console = 1; console <= config.ConsoleCount; console++)
        {
            var assignments = ordered
                .Where(a => network.ByControllerId[a.Controller.Id].ConsoleNumber == console)
                .ToList();
            var controllers = assignments.Select(a => a.Controller.Id).Distinct().ToList();
            // ActivePorts counts distinct (controller, port) pairs. UniverseSpan is the highest
            // StartUniverse + EffectivePortCount × UniverseCountPerPort, minus the lowest
            // StartUniverse. For example, starts 1 and 65 with 8 ports and 4 universes per port
            // give max(33, 97) − 1 = 96.
            summaries.Add(new ConsoleSummary
            {
                Number = console,
                LshuCount = assignments.Select(a => a.Lshu.Id).Distinct().Count(),
                ControllerCount = controllers.Count,
                TubeCount = assignments.Count,
                PixelCount = assignments.Sum(a => config.PixelsOf(a.Tube.LengthM)),
                ActivePorts = assignments
                    .Select(a => (a.Controller.Id, a.Port))
                    .Distinct()
                    .Count(),
                UniverseSpan = controllers.Count == 0
                    ? 0
                    : controllers.Max(id => universes[id].StartUniverse
                        + config.EffectivePortCount * universes[id].UniverseCountPerPort)
                        - controllers.Min(id => universes[id].StartUniverse),
                SwitchNumbers = assignments
                    .Select(a => network.ByControllerId[a.Controller.Id].SwitchNumber)
                    .Distinct()
                    .Order()
                    .ToList(),
            });
        }
        return summaries;
    }

    /// <summary>
    /// Groups controllers by universes per port and prints "perPort×controllers" in ascending
    /// order. For example, two controllers at 2 and three at 4 give "2×2, 4×3".
    /// </summary>
    private static string DescribeUniverses(SitePlan plan) =>
        string.Join(", ", plan.Universes.Values.GroupBy(u => u.UniverseCountPerPort)
            .OrderBy(g => g.Key).Select(g => $"{g.Key}×{g.Count()}"));

    /// <summary>
    /// Writes the totals line, then the heights and zone notes when they are present, then the
    /// geometry report when it has reanchored items or warnings, then the empty-controller warning,
    /// the layout line and one line per console.
    /// </summary>
    public static string Describe(SitePlan plan)
    {
        var sb = new System.Text.StringBuilder();
        sb.AppendLine($"Трубок: {plan.OrderedAssignments.Count}, пикселей: {plan.Consoles.Sum(c => c.PixelCount)}, " +
                      $"портов: {plan.Consoles.Sum(c => c.ActivePorts)}, атлас: {plan.Atlas.Width}×{plan.Atlas.Height}");
        if (plan.HeightsCsv != null) sb.AppendLine(plan.HeightsCsv.Describe());
        if (plan.ShuZones != null)
            sb.AppendLine($"Зоны ШУ — из каталога проекта: {plan.ShuZones.MaxShuNumber} зон, " +
                          $"ЛШУ сопоставлено: {plan.ShuZones.ShuByLshuId.Count}" +
                          (plan.ShuZones.Revision.Length > 0 ? " (ревизия " + plan.ShuZones.Revision + ")" : "") +
                          "; 2D-маппинг и юниверсы от зон не зависят (стабильный гео-порядок)");
        if (plan.GeometryReport.Reanchored.Count > 0 || plan.GeometryReport.Warnings.Count > 0)
            sb.AppendLine(plan.GeometryReport.Describe());
        // Looks at plan.Database, which is always the montage DB even after Repack, so the
        // controller Ids listed here are the montage ones.
        var emptyShkafs = plan.Database.Lshus.SelectMany(l => l.Controllers)
            .Where(c => c.Segments.Count == 0).Select(c => c.Id).ToList();
        if (emptyShkafs.Count > 0)
        {
            sb.AppendLine($"ВНИМАНИЕ: у {emptyShkafs.Count} контроллеров в монтажной БД нет ни одной панели " +
                          "(обычно панель из имени шкафа отсутствует в каталоге панелей БД) — их конвертеры создаются пустыми, без приборов; вопрос к исходной БД:");
            foreach (var id in emptyShkafs) sb.AppendLine($"  • {id}");
        }
        // The default branch covers MachineFixed, the layout that keeps the database ports as they
        // are.
        sb.AppendLine(plan.Config.PortLayout switch
        {
            PortLayoutMode.Repack =>
                $"Переупаковка: {plan.Network.Controllers.Count} конвертеров × {plan.Config.PortsPerConverter} портов, " +
                $"юнив./порт авто ≤{plan.Config.UniversesPerPort} ({DescribeUniverses(plan)}), " +
                $"до {plan.Config.MultiTubesPerPort} трубок на порт (адреса встык)",
            PortLayoutMode.FoldDbPorts =>
                $"Схлопывание портов БД {32}→{plan.Config.PortsPerConverter}: {plan.Network.Controllers.Count} контроллеров как в БД, цепочки до {plan.Config.MultiTubesPerPort} трубок " +
                $"минимальным числом юниверсов (юнив./порт авто ≤{plan.Config.UniversesPerPort}: {DescribeUniverses(plan)}), адреса встык",
            _ => $"Порты из монтажной БД: {plan.Network.Controllers.Count} контроллеров Converter 2 × {32} портов",
        });
        // Printed only for the layouts whose universes come from the zone-free network.
        // MachineFixed takes its universes from the zoned network, so the statement that mapping
        // does not depend on zones would not hold for it.
        if (plan.Config.PortLayout != PortLayoutMode.MachineFixed)
        {
            sb.AppendLine("Фиксация маппинга (трубки прошиваются адресами на монтаже):");
            sb.AppendLine("  • зафиксировано, от зон ШУ/IP/консолей НЕ зависит: цепочки портов (порт/слот/адрес), юниверсы, 2D-маппинг — совпадают со сборками до каталога зон");
            sb.AppendLine("  • менять безопасно в любой момент: IP/VLAN, зоны ШУ (ревизии каталога), нарезка консолей");
            sb.AppendLine("  • ВНИМАНИЕ: правки самой монтажной БД (трубки/панели/сегменты контроллеров) сдвигают цепочки и адреса ниже по порядку — после прошивки БД не менять");
        }
        foreach (var console in plan.Consoles) sb.AppendLine(console.ToString());
        return sb.ToString();
    }
}
