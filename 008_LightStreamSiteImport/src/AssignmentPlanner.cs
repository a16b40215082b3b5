/*
 * Builds the ordered tube assignment list from the site database. Segments are grouped by panel
 * and sorted, then the panel's tubes are dealt out in order across each segment's ports, one or
 * several per port. The tube counter restarts at 1 for each panel, so PanelOrdinal is the tube's
 * position within its panel. Later stages consume this list in exactly this order.
 */
using System.Text.RegularExpressions;

namespace LightStreamSiteImport;

/// <summary>Раскладка трубок по контроллерам и разъёмам. Эту таблицу используют атлас,
/// маппинг, сеть и геометрия.</summary>
public static class AssignmentPlanner
{
    /// <summary>Упорядоченные назначения трубок. Сегменты панели сортируются по числовой части
    /// PanelSegment, затем по строке ЛШУ, номеру контроллера и PortStart; трубки идут по разъёмам
    /// сегмента PortStart..PortEnd, в мульти-режиме — по несколько на разъём.</summary>
    public static IReadOnlyList<TubeAssignment> Plan(SiteDatabase db, SiteImportConfig config)
    {
        // Groups every segment under its panel's full name and keeps the LSHU and controller it
        // came from. A group is created only when a segment is added, so every group is non-empty.
        var byPanel = new Dictionary<string, List<(SiteLshu Lshu, SiteController Controller, SiteSegment Segment)>>();
        foreach (var lshu in db.Lshus)
            foreach (var controller in lshu.Controllers)
                foreach (var segment in controller.Segments)
                {
                    if (!byPanel.TryGetValue(segment.PanelFullName, out var group))
                        byPanel[segment.PanelFullName] = group = new List<(SiteLshu, SiteController, SiteSegment)>();
                    group.Add((lshu, controller, segment));
                }

        // Sets capacity only. The result can be shorter when a panel's ports run out before all
        // its tubes are placed.
        var assignments = new List<TubeAssignment>(db.DeclaredFixtureCount);
        foreach (var (panelName, group) in byPanel)
        {
            var ordered = group
                .OrderBy(e => SegmentNumber(e.Segment.PanelSegment))
                .ThenBy(e => e.Lshu.SourceRow)
                .ThenBy(e => e.Controller.Number)
                .ThenBy(e => e.Segment.PortStart)
                .ToList();

            // The first ordered segment supplies the panel-wide values: fixture count, total
            // length and catalog key. The other segments' copies of these values are not read.
            var frame = ordered[0].Segment;
            var fixtureCount = frame.PanelFixtureCount;
            db.PanelsByKey.TryGetValue(frame.PanelKey, out var panel);
            // Трубки панели из каталога; без каталога длина = длина панели / число трубок,
            // округлённая до 0,1 м.
            var tubes = panel?.Tubes ?? Array.Empty<SiteTube>();
            // Example: 12.3 m over 7 tubes is 1.757 m; times 10 gives 17.57, which rounds to 18,
            // so the length is 1.8 m. A zero count or zero length gives 0.
            var fallbackLength = fixtureCount > 0 && frame.PanelTotalLengthM > 0
                ? Math.Round(frame.PanelTotalLengthM / fixtureCount * 10) / 10
                : 0;

            var globalNumber = 1;
            foreach (var (lshu, controller, segment) in ordered)
            {
                // In multi-tube mode, FoldDbPorts lets the segment's own limit override the global
                // tubes-per-port value. Every other layout uses the global value.
                int multi;
                if (segment.IsMultiTubeMode)
                    multi = config.PortLayout == PortLayoutMode.FoldDbPorts
                        ? segment.MultiTubeLimit ?? config.MultiTubesPerPort
                        : config.MultiTubesPerPort;
                else
                    multi = 1;

                // The counter is shared by all of the panel's segments. A later segment continues
                // where the previous one stopped, and placement ends once fixtureCount tubes are
                // placed; any ports left over stay empty.
                for (var port = segment.PortStart; port <= segment.PortEnd && globalNumber <= fixtureCount; port++)
                {
                    // Caps the last port. For example, with multi 3 and 2 tubes left, only slots 1
                    // and 2 are used.
                    var remaining = fixtureCount - globalNumber + 1;
                    var inPort = Math.Min(multi, remaining);
                    for (var slot = 1; slot <= inPort && globalNumber <= fixtureCount; globalNumber++, slot++)
                    {
                        // Catalog tubes are taken by position. Beyond the end of the catalog list,
                        // a synthetic tube with the fallback length is created.
                        var tube = globalNumber - 1 < tubes.Count
                            ? tubes[globalNumber - 1]
                            : new SiteTube { PanelFullName = panelName, Number = globalNumber, LengthM = fallbackLength };
                        // A panel missing from the catalog throws at its first added tube. A panel
                        // with fixture count 0 adds no tubes and so never throws.
                        assignments.Add(new TubeAssignment
                        {
                            Lshu = lshu,
                            Controller = controller,
                            Port = port,
                            Slot = slot,
                            Panel = panel ?? throw new InvalidDataException($"Панель «{panelName}» из сегментов не найдена в DXF-каталоге"),
                            Tube = tube,
                            PanelOrdinal = globalNumber
                        });
                    }
                }
            }
        }

        return assignments;
    }

    /// <summary>
    /// The sort key is the first run of digits in PanelSegment, so "S12a" gives 12. A null or
    /// digit-free value gives 9999 and sorts after lower numbers.
    /// </summary>
    private static int SegmentNumber(string? panelSegment)
    {
        var digits = Regex.Match(panelSegment ?? string.Empty, @"\d+");
        return digits.Success ? int.Parse(digits.Value) : 9999;
    }
}
