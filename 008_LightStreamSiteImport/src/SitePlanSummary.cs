/*
 * Turns a computed SitePlan into display-ready text: headline metrics, a fixed sequence of titled
 * sections and one row per console. SitePlanSummary.Build is the only entry point. It asks each
 * section helper to inspect one part of the plan and return a SummarySection through the Ok,
 * Warning or Info factory. The factory sorts the details so warnings come first and cuts them down
 * to MaxDetails. The summary's warning count and verdict are worked out again from those section
 * flags each time they are read, so they never drift from the sections.
 */
using System.Globalization;

namespace LightStreamSiteImport;

/// <summary>
/// Итог расчёта плана — человеческий текст поверх <see cref="SitePlan"/> для окна и для
/// терминала. Разделы с замечаниями помечены флагом, поэтому готовить итог нужно из плана, а не дублировать в окне.
/// </summary>
public sealed class SitePlanSummary
{
    /// <summary>
    /// Сколько строк показывает раздел: дальше — «…и ещё N», иначе итог едет за экран.
    /// </summary>
    public const int MaxDetails = 2;

    /// <summary>
    /// Filled once by Build and never changed; each metric value is already formatted text, for
    /// example a pixel total of 1234567 becomes "1 234 567" with non-breaking spaces.
    /// </summary>
    public required IReadOnlyList<SummaryMetric> Metrics { get; init; }
    public required IReadOnlyList<SummarySection> Sections { get; init; }
    /// <summary>
    /// One row per plan console, in the plan's order, with columns in the same order as
    /// ConsoleHeader.
    /// </summary>
    public required IReadOnlyList<SummaryConsoleRow> Consoles { get; init; }

    /// <summary>Человеческая шапка таблицы консолей.</summary>
    public SummaryConsoleRow ConsoleHeader { get; } = new("Консоль", "ЛШУ", "Контр.", "Трубок",
        "Пикселей", "Портов", "Юнив.", "ШУ");

    /// <summary>
    /// Counts sections flagged as warnings, not individual warning details; a section that holds
    /// three warning lines adds one.
    /// </summary>
    public int WarningCount => Sections.Count(s => s.IsWarning);
    public bool HasWarnings => WarningCount > 0;
    /// <summary>Вердикт расчёта — короткая строка.</summary>
    public string Verdict => HasWarnings
        ? $"План рассчитан, есть замечания в разделах: {WarningCount}"
        : "План рассчитан, замечаний нет";

    /// <summary>
    /// The five core sections always appear in this order, and a sixth is appended only under one
    /// port-layout condition, so Sections has either five or six entries.
    /// </summary>
    public static SitePlanSummary Build(SitePlan plan)
    {
        var sections = new List<SummarySection>
        {
            Heights(plan),
            Zones(plan),
            Geometry(plan),
            Controllers(plan),
            Ports(plan)
        };
        // The fixation note is added for every layout except MachineFixed.
        if (plan.Config.PortLayout != PortLayoutMode.MachineFixed) sections.Add(Fixation());

        return new SitePlanSummary
        {
            Metrics =
            [
                new("Трубок", Num(plan.OrderedAssignments.Count)),
                new("Пикселей", Num(plan.Consoles.Sum(c => c.PixelCount))),
                new("Контроллеров", Num(plan.Network.Controllers.Count)),
                new("Портов", Num(plan.Consoles.Sum(c => c.ActivePorts))),
                new("Атлас", $"{plan.Atlas.Width}×{plan.Atlas.Height}")
            ],
            Sections = sections,
            Consoles = plan.Consoles.Select(c => new SummaryConsoleRow(
                c.Number.ToString(CultureInfo.InvariantCulture),
                Num(c.LshuCount), Num(c.ControllerCount), Num(c.TubeCount), Num(c.PixelCount),
                Num(c.ActivePorts), Num(c.UniverseSpan), Ranges(c.SwitchNumbers))).ToList()
        };
    }

    /// <summary>
    /// Without a heights report the section is only informational; otherwise it becomes a warning
    /// only for revision mismatches, CSV rows with no tube, or tubes with no CSV row.
    /// </summary>
    private static SummarySection Heights(SitePlan plan)
    {
        var report = plan.HeightsCsv;
        if (report is null)
            return SummarySection.Info("Высоты трубок", "Из монтажной БД — CSV «Нити» не задан");

        var details = new List<SummaryDetail>
        {
            new($"По ключу «панель + номер»: {Num(report.AppliedByKey)} из {Num(report.RowCount)} строк CSV")
        };
        // Signature-based matches and moved tubes are plain details and never turn the section
        // into a warning.
        if (report.RescuedBySignature > 0)
            details.Add(new SummaryDetail("На стыках панелей подобрано по длине, тросу и типоразмеру: " +
                                          Num(report.RescuedBySignature)));
        if (report.MovedTubes > 0)
            details.Add(new SummaryDetail("Перевешено после выпуска БД (больше 6 см): " +
                                          Num(report.MovedTubes) + " — взята отметка из CSV"));
        if (report.RevisionMismatches > 0)
            details.Add(SummaryDetail.Warn("У " + Num(report.RevisionMismatches) +
                                           " строк старая отметка расходится с БД — CSV от другой ревизии?"));
        if (report.UnmatchedCsvRows.Count > 0)
            details.Add(SummaryDetail.Warn(
                $"Строк CSV без трубки в БД: {Num(report.UnmatchedCsvRows.Count)} ({Sample(report.UnmatchedCsvRows)})"));
        if (report.TubesWithoutHeight.Count > 0)
            details.Add(SummaryDetail.Warn(
                $"Трубок без строки в CSV (высота из БД): {Num(report.TubesWithoutHeight.Count)} ({Sample(report.TubesWithoutHeight)})"));

        // Repeats the three conditions that added Warn details, so the section flag agrees with
        // its details.
        var warning = report.RevisionMismatches > 0 || report.UnmatchedCsvRows.Count > 0 ||
                      report.TubesWithoutHeight.Count > 0;
        var verdict = $"Из CSV «Нити», низ трубок от {report.MinHeightM:F2} до {report.MaxHeightM:F2} м";
        return warning
            ? SummarySection.Warning("Высоты трубок", verdict, details)
            : SummarySection.Ok("Высоты трубок", verdict, details);
    }

    private static SummarySection Zones(SitePlan plan)
    {
        // Distinct switch numbers across all consoles, so a switch shared by two consoles is
        // counted once.
        var shuCount = plan.Consoles.SelectMany(c => c.SwitchNumbers).Distinct().Count();
        var zones = plan.ShuZones;
        if (zones is null)
            return SummarySection.Info("Зоны ШУ", $"Автоматически по географии: {shuCount} ШУ");
        var details = new List<SummaryDetail>();
        // The revision line is skipped when the revision string is empty.
        if (zones.Revision.Length > 0) details.Add(new SummaryDetail("Ревизия каталога: " + zones.Revision));
        details.Add(new SummaryDetail("2D-маппинг и юниверсы от зон не зависят"));
        return SummarySection.Ok("Зоны ШУ",
            $"Из каталога проекта: {zones.MaxShuNumber} зон, ЛШУ сопоставлено {Num(zones.ShuByLshuId.Count)}",
            details);
    }

    private static SummarySection Geometry(SitePlan plan)
    {
        var report = plan.GeometryReport;
        // Only when there are no re-anchored entries and no warnings does the section report every
        // tube as on its panel.
        if (report.Reanchored.Count == 0 && report.Warnings.Count == 0)
            return SummarySection.Ok("Геометрия", "Все трубки на своих панелях");

        var details = new List<SummaryDetail>();
        // Geometry warnings are plain strings turned into warning details; re-anchor entries
        // follow as ordinary details.
        details.AddRange(report.Warnings.Select(SummaryDetail.Warn));
        details.AddRange(report.Reanchored.Select(r => new SummaryDetail(
            $"{r.Panel}, трубки {string.Join(", ", r.TubeNumbers)} → край панели {r.Anchor} (сдвиг {r.ShiftM:F2} м)")));
        var tubeCount = report.Reanchored.Sum(r => r.TubeNumbers.Count);
        // With warnings but no re-anchored tubes, the verdict falls back to a generic
        // doubtful-placement line.
        var verdict = tubeCount > 0
            ? $"Поправлено трубок на стыках ячеек: {Num(tubeCount)} (записей БД: {report.Reanchored.Count})"
            : "Сомнительное размещение трубок";
        // Re-anchoring by itself leaves the section Ok; only geometry warnings make it a warning.
        return report.Warnings.Count > 0
            ? SummarySection.Warning("Геометрия", verdict, details)
            : SummarySection.Ok("Геометрия", verdict, details);
    }

    /// <summary>Контроллеры монтажной БД, у которых нет ни одной панели: их конвертеры создаются пустыми.</summary>
    private static SummarySection Controllers(SitePlan plan)
    {
        // Collects controllers of every LSHU in the installation database; the following line
        // keeps the IDs of those with no segments.
        var empty = plan.Database.Lshus.SelectMany(l => l.Controllers).ToList();
        var without = empty.Where(c => c.Segments.Count == 0).Select(c => c.Id).ToList();
        if (without.Count == 0)
            return SummarySection.Ok("Контроллеры", "У всех " + Num(empty.Count) + " контроллеров есть панели");

        var details = new List<SummaryDetail>
        {
            SummaryDetail.Warn("Их конвертеры создаются пустыми. Обычно панели из имени шкафа нет в каталоге БД")
        };
        // Each controller ID becomes its own plain detail, so past MaxDetails the rest are counted
        // in HiddenCount.
        details.AddRange(without.Select(id => new SummaryDetail(id)));
        return SummarySection.Warning("Контроллеры",
            "Без единой панели в монтажной БД: " + Num(without.Count) + " из " + Num(empty.Count), details);
    }

    private static SummarySection Ports(SitePlan plan)
    {
        var config = plan.Config;
        var controllers = Num(plan.Network.Controllers.Count);
        // Groups universe entries by universes per port, in ascending order; counts 2, 2 and 3
        // give "2 юнив. × 1" then "3 юнив. × 1" pieces with their group sizes, for example "2
        // юнив. × 2, 3 юнив. × 1".
        var splits = string.Join(", ", plan.Universes.Values
            .GroupBy(u => u.UniverseCountPerPort).OrderBy(g => g.Key)
            .Select(g => $"{g.Key} юнив. × {Num(g.Count())}"));
        // Repack and FoldDbPorts get two details each; every other layout, MachineFixed included,
        // gets a detail-less info section.
        return config.PortLayout switch
        {
            PortLayoutMode.Repack => SummarySection.Info("Порты и юниверсы",
                $"Переупаковка: {controllers} конвертеров × {config.PortsPerConverter} портов", new List<SummaryDetail>
                {
                    new SummaryDetail($"Юниверсов на порт (авто, до {config.UniversesPerPort}): {splits}"),
                    new SummaryDetail(
                        $"До {config.MultiTubesPerPort} трубок на порт, адреса встык")
                }),
            PortLayoutMode.FoldDbPorts => SummarySection.Info("Порты и юниверсы",
                $"Схлопывание портов БД {32}→{config.PortsPerConverter}: " +
                $"{controllers} контроллеров как в БД", new List<SummaryDetail>
                {
                    new SummaryDetail($"Юниверсов на порт (авто, до {config.UniversesPerPort}): {splits}"),
                    new SummaryDetail($"Цепочки до {config.MultiTubesPerPort} трубок, адреса встык")
                }),
            _ => SummarySection.Info("Порты и юниверсы",
                $"Как в монтажной БД: {controllers} контроллеров Converter 2 × {32} портов")
        };
    }

    /// <summary>«Фиксация маппинга»: что можно менять после расчёта, а что нет.</summary>
    private static SummarySection Fixation() => SummarySection.Info("Фиксация маппинга",
        "Цепочки портов, юниверсы и 2D-маппинг не зависят от зон ШУ, IP и консолей",
        new List<SummaryDetail>
        {
            new SummaryDetail("Менять безопасно в любой момент: IP/VLAN, зоны ШУ, нарезку консолей"),
            SummaryDetail.Warn("После прошивки трубок монтажную БД не менять — правки сдвигают адреса")
        });

    /// <summary>
    /// Groups digits in threes with a non-breaking space so a number is never split across lines.
    /// </summary>
    private static readonly NumberFormatInfo Grouped = new()
    {
        NumberGroupSeparator = "\u00A0",
        NumberGroupSizes = [3]
    };

    /// <summary>
    /// The "#,0" pattern drops decimals and applies the grouping above; 0 prints as "0".
    /// </summary>
    internal static string Num(long value) => value.ToString("#,0", Grouped);

    /// <summary>Первые два названия, дальше многоточие: длинный список нечитаем.</summary>
    private static string Sample(IReadOnlyList<string> items) =>
        string.Join(", ", items.Take(2)) + (items.Count > 2 ? ", …" : "");

    /// <summary>[1, 5, 9, 10, 11] → «1, 5, 9–11».</summary>
    internal static string Ranges(IReadOnlyList<int> numbers)
    {
        // Duplicates are removed and values sorted first, so [3, 2, 3] becomes [2, 3] and prints
        // "2–3"; an empty list gives an empty string.
        var ordered = numbers.Distinct().Order().ToList();
        var parts = new List<string>();
        for (var i = 0; i < ordered.Count;)
        {
            var end = i;
            // Extends the run while the next value is exactly one greater than the current one.
            while (end + 1 < ordered.Count && ordered[end + 1] == ordered[end] + 1)
                end++;
            parts.Add(end > i ? $"{ordered[i]}–{ordered[end]}" : ordered[i].ToString(CultureInfo.InvariantCulture));
            // Jumps past the whole run, so each value is emitted once; a single value is printed
            // without a dash.
            i = end + 1;
        }
        return string.Join(", ", parts);
    }
}

public sealed record SummaryMetric(string Label, string Value);
/// <summary>
/// IsWarning defaults to false, so a detail created with the constructor alone is neutral.
/// </summary>
public sealed record SummaryDetail(string Text, bool IsWarning = false)
{
    public static SummaryDetail Warn(string text) => new(text, IsWarning: true);
}
/// <summary>
/// Every field is preformatted text so the window and the terminal can print rows unchanged.
/// </summary>
public sealed record SummaryConsoleRow(string Number, string Lshu, string Controllers, string Tubes,
    string Pixels, string Ports, string Universes, string Switches);

/// <summary>
/// Раздел итога: что это, какой вердикт и подробности. Раздел бывает успешным, с замечанием
/// или нейтральным. «…и ещё N» вместо простыни — показываются только первые строки.
/// </summary>
public sealed class SummarySection
{
    public required string Title { get; init; }
    public required string Verdict { get; init; }
    /// <summary>
    /// IsOk and IsWarning are set only by Make through the three factories, which never set both,
    /// so a section is in exactly one of three states.
    /// </summary>
    public bool IsOk { get; private init; }
    /// <summary>Настоящее замечание.</summary>
    public bool IsWarning { get; private init; }
    /// <summary>Нейтральный факт — не успех и не замечание, а данные к сведению.</summary>
    public bool IsInfo => !IsOk && !IsWarning;
    /// <summary>
    /// Holds at most MaxDetails entries, with warnings placed first.
    /// </summary>
    public IReadOnlyList<SummaryDetail> Details { get; private init; } = [];
    public int HiddenCount { get; private init; }
    public bool HasMore => HiddenCount > 0;
    /// <summary>
    /// For example, five details with MaxDetails 2 show two and give "…и ещё 3".
    /// </summary>
    public string MoreText => "…и ещё " + SitePlanSummary.Num(HiddenCount);

    public static SummarySection Ok(string title, string verdict, IReadOnlyList<SummaryDetail>? details = null) =>
        Make(title, verdict, details, ok: true, warning: false);
    public static SummarySection Warning(string title, string verdict, IReadOnlyList<SummaryDetail>? details = null) =>
        Make(title, verdict, details, ok: false, warning: true);
    public static SummarySection Info(string title, string verdict, IReadOnlyList<SummaryDetail>? details = null) =>
        Make(title, verdict, details, ok: false, warning: false);

    private static SummarySection Make(string title, string verdict, IReadOnlyList<SummaryDetail>? details,
        bool ok, bool warning)
    {
        // Замечания показываем первыми, иначе «…и ещё» может скрыть именно их.
        var all = (details ?? []).OrderByDescending(d => d.IsWarning).ToList();
        var shown = all.Take(SitePlanSummary.MaxDetails).ToList();
        // Null details are treated as empty, leaving HiddenCount at zero; the sort keeps the
        // original order among warnings and among plain details.
        return new SummarySection
        {
            Title = title,
            Verdict = verdict,
            IsOk = ok,
            IsWarning = warning,
            Details = shown,
            HiddenCount = Math.Max(0, all.Count - shown.Count)
        };
    }
}
