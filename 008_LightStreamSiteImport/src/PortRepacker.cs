namespace LightStreamSiteImport;

/// <summary>
/// Перепаковка по инженерному виду (снять машинные ограничения): по каждому ШУ заново создаются
/// контроллеры — до PortsPerConverter портов на контроллер, без сегментов. Юниверсы и сетевые
/// адреса здесь не создаются. Ёмкость порта: UniversesPerPort·512 каналов и лимит трубок на
/// порту (MultiTubesPerPort). Порядок трубок внутри ШУ: контроллер → порт → слот;
/// порт не смешивает трубки разных панелей.
/// </summary>
public static class PortRepacker
{
    public static (SiteDatabase Db, IReadOnlyList<TubeAssignment> Montage) Repack(
        SiteDatabase db, IReadOnlyList<TubeAssignment> montage, SiteImportConfig config)
    {
        if (config.PortsPerConverter < 1)
            throw new SitePlanValidationException($"Портов на конвертер: {config.PortsPerConverter} — минимум 1");
        if (config.UniversesPerPort < 1)
            throw new SitePlanValidationException($"Юниверсов на порт: {config.UniversesPerPort} — минимум 1");

        int tubeCap = Math.Max(1, config.MultiTubesPerPort);
        int channelCap = config.UniversesPerPort * 512;

        // Tubes are ordered by controller number, port and slot within each ЛШУ so repacking keeps
        // the machine order.
        var montageByLshu = montage.GroupBy(a => a.Lshu.Id)
                                   .ToDictionary(g => g.Key, g => (IReadOnlyList<TubeAssignment>)g
                                       .OrderBy(a => a.Controller.Number).ThenBy(a => a.Port).ThenBy(a => a.Slot)
                                       .ToList());

        var lshus = new List<SiteLshu>(db.Lshus.Count);
        var newMontage = new List<TubeAssignment>(montage.Count);

        foreach (var l in db.Lshus)
        {
            // A ЛШУ with no tubes still gets an entry, but with no ports and no controllers.
            montageByLshu.TryGetValue(l.Id, out var ordered);
            // 1) Раскладка трубок по портам ШУ: новый порт при достижении лимита трубок,
            //    при переполнении каналов или при смене панели.
            var ports = new List<List<TubeAssignment>>();
            List<TubeAssignment>? port = null;
            int ch = 0;
            foreach (var t in ordered ?? Array.Empty<TubeAssignment>())
            {
                int need = config.ChannelsOf(t.Tube.LengthM);
                // A single tube larger than a full port cannot be placed anywhere, so the whole
                // repack fails.
                if (need > channelCap)
                    throw new SitePlanValidationException(
                        $"Трубка {t.Tube.DisplayName}: {need} каналов не помещается в порт " +
                        $"({config.UniversesPerPort}×{512})");
                // Besides the tube and channel limits, a port is closed whenever the panel
                // changes, so a port never mixes panels.
                if (port is null || port.Count >= tubeCap || ch + need > channelCap
                    || port[0].Tube.PanelFullName != t.Tube.PanelFullName)
                {
                    port = new List<TubeAssignment>(tubeCap);
                    ports.Add(port);
                    ch = 0;
                }
                port.Add(t);
                ch += need;
            }

            // 2) Контроллеры: до PortsPerConverter портов; сегменты не создаются.
            var controllers = new List<SiteController>((ports.Count + config.PortsPerConverter - 1) / config.PortsPerConverter);
            for (int ci = 0; ci * config.PortsPerConverter < ports.Count; ci++)
                controllers.Add(new SiteController { Id = $"{l.FullName}-К{ci + 1:D2}", Number = ci + 1, Segments = Array.Empty<SiteSegment>() });

            var newLshu = new SiteLshu
            {
                Id = l.Id, FullName = l.FullName, RBlock = l.RBlock, CBlock = l.CBlock,
                PlanX = l.PlanX, PlanY = l.PlanY, SourceRow = l.SourceRow, Controllers = controllers,
            };
            lshus.Add(newLshu);

            // 3) Машинное присваивание: контроллер и порт внутри контроллера — от порта.
            for (int pi = 0; pi < ports.Count; pi++)
            {
                // Port index pi maps to controller pi / PortsPerConverter and local port pi %
                // PortsPerConverter + 1; with 8 ports, pi 9 is controller 2, port 2.
                var ctl = controllers[pi / config.PortsPerConverter];
                int portNo = pi % config.PortsPerConverter + 1;
                for (int slot = 1; slot <= ports[pi].Count; slot++)
                {
                    var a = ports[pi][slot - 1];
                    newMontage.Add(new TubeAssignment
                    {
                        Lshu = newLshu, Controller = ctl, Port = portNo, Slot = slot,
                        Panel = a.Panel, Tube = a.Tube, PanelOrdinal = a.PanelOrdinal,
                    });
                }
            }
        }

        // Declared counts are copied unchanged, so validation still checks the fixture total
        // against the original database.
        var newDb = new SiteDatabase
        {
            Lshus = lshus,
            Panels = db.Panels,
            DeclaredFixtureCount = db.DeclaredFixtureCount,
            DeclaredOccupiedPorts = db.DeclaredOccupiedPorts,
            PanelsByKey = db.PanelsByKey,
        };
        return (newDb, newMontage);
    }
}
