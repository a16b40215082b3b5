/*
 * Checks a computed lighting plan for anomalies and stops at the first one by throwing
 * SitePlanValidationException, without returning warnings. ValidateAssignments compares
 * tube-to-port assignments with the counts declared in the database, then looks for tubes assigned
 * twice and for ports that hold too many tubes. ValidatePlan receives the outputs of the network,
 * universe, atlas and geometry stages. It checks that every database controller and every assigned
 * tube got its results, that IPs are unique, that universes fit the Art-Net range, that port
 * packing stays within limits, that no tube hangs below the floor and that atlas strips do not
 * overlap. Both methods read only their arguments and keep no state.
 */
namespace LightStreamSiteImport;

/// <summary>Проверки плана. Любая аномалия — ошибка: фатальные заметки в монтажном приложении недопустимы.</summary>
public static class PlanValidator
{
    /// <summary>Сверка с заявленным в БД: количество светильников, заполненные порты и дубликаты.</summary>
    public static void ValidateAssignments(SiteDatabase db, IReadOnlyList<TubeAssignment> assignments, SiteImportConfig config)
    {
        // The comparison is exact, so a single missing or extra assignment aborts the import.
        if (assignments.Count != db.DeclaredFixtureCount)
            throw new SitePlanValidationException(
                $"Назначений {assignments.Count}, а в БД заявлено светильников {db.DeclaredFixtureCount} — алгоритм разошёлся с монтажным приложением");

        // Число занятых портов из БД проверяется для классической модели (ШУ и мульти-нг/порт).
        int occupiedPorts = assignments.Select(a => (a.Controller.Id, a.Port)).Distinct().Count();
        // This check runs only when MultiTubesPerPort is exactly 3 or the layout is FoldDbPorts.
        // Occupied ports are distinct (controller Id, port) pairs, so port 1 used on two
        // controllers counts as 2.
        if ((config.MultiTubesPerPort == 3 || config.PortLayout == PortLayoutMode.FoldDbPorts)
            && occupiedPorts != db.DeclaredOccupiedPorts)
            throw new SitePlanValidationException($"Занятых портов {occupiedPorts}, а в БД заявлено {db.DeclaredOccupiedPorts}");

        // The duplicate key is the panel full name and tube number joined by "|", so the same tube
        // number on different panels is not a duplicate; at most five keys are reported.
        var duplicates = assignments
            .GroupBy(a => $"{a.Tube.PanelFullName}|{a.Tube.Number}")
            .Where(g => g.Count() > 1)
            .Select(g => g.Key)
            .Take(5)
            .ToList();
        if (duplicates.Count > 0)
            throw new SitePlanValidationException("Светильники назначены дважды: " + string.Join(", ", duplicates) + "…");

        // Лимит на порт: машинный, либо — для укладки в порты БД — из самой БД:
        // мульти-лимит сегментов вырос до фактического числа трубок на порту.
        int limit = Math.Max(1, config.MultiTubesPerPort);
        // In FoldDbPorts the limit becomes the largest segment MultiTubeLimit in the database,
        // with null counting as 1 and no segments giving 1. Example: MultiTubesPerPort 3 and
        // segment limits 2 and 5 give a limit of 5.
        if (config.PortLayout == PortLayoutMode.FoldDbPorts)
        {
            var dbLimit = db.Lshus.SelectMany(l => l.Controllers).SelectMany(c => c.Segments)
                                   .Select(s => s.MultiTubeLimit ?? 1).DefaultIfEmpty(1).Max();
            limit = Math.Max(limit, dbLimit);
        }
        // Groups are keyed by (controller Id, port), the same pairing used for occupied ports; up
        // to five groups above the limit are listed.
        var overfilled = assignments.GroupBy(a => (a.Controller.Id, a.Port))
                                    .Where(g => g.Count() > limit)
                                    .Select(g => $"{g.Key.Id} порт {g.Key.Port} ({g.Count()} шт.)")
                                    .Take(5).ToList();
        if (overfilled.Count > 0)
            throw new SitePlanValidationException($"Больше {limit} светильников на порту: {string.Join("; ", overfilled)}");
    }

    /// <summary>Финальная проверка всего плана перед записью.</summary>
    public static void ValidatePlan(
        SiteDatabase db,
        IReadOnlyList<TubeAssignment> ordered,
        NetworkPlan network,
        IReadOnlyDictionary<string, ControllerUniverses> universes,
        AtlasPlan atlas,
        IReadOnlyDictionary<string, TubeGeometry> geometry,
        SiteImportConfig config)
    {
        // The loop walks the database side, so entries in network or universes for controllers
        // absent from the database are not reported.
        foreach (var lshu in db.Lshus)
            foreach (var ctl in lshu.Controllers)
            {
                if (!network.ByControllerId.ContainsKey(ctl.Id))
                    throw new SitePlanValidationException($"Контроллер {ctl.Id} не получил сетевую привязку");
                if (!universes.ContainsKey(ctl.Id))
                    throw new SitePlanValidationException($"Контроллер {ctl.Id} не получил юниверсы");
            }

        // IPs are compared by their string form; up to three duplicates are listed.
        var duplicateIps = network.Controllers.GroupBy(n => n.Ip.ToString()).Where(g => g.Count() > 1).Select(g => g.Key).Take(3).ToList();
        if (duplicateIps.Count > 0) throw new SitePlanValidationException("Дубликаты IP: " + string.Join(", ", duplicateIps));

        // Юниверс в Art-Net адресуется 15-битно (0–32767). Сквозная нумерация консоли
        // не должна переползать за потолок — иначе юниверс уйдёт в чужую консоль или теряется.
        foreach (var byConsole in universes.Values.GroupBy(u => u.ConsoleNumber))
        {
            // Per console, the top is StartUniverse plus EffectivePortCount times
            // UniverseCountPerPort, taking the maximum over its controllers. Example: start 32700,
            // 8 ports and 3 universes per port give 32724, which passes. In MachineFixed,
            // EffectivePortCount is 32.
            var highest = byConsole.Max(u => u.StartUniverse + config.EffectivePortCount * u.UniverseCountPerPort);
            if (highest > 32768)
                throw new SitePlanValidationException(
                    $"Консоль {byConsole.Key}: юниверсы до {highest} — не помещается в Art-Net (32768)");
        }

        // Лимиты пакования синхронны с укладкой: не больше PortsPerConverter портов на контроллер,
        // UniversesPerPort·512 каналов на порт, а при перепаковке — и MultiTubesPerPort трубок на порт.
        if (config.PortLayout != PortLayoutMode.MachineFixed)
        {
            // With defaults, a port holds 3 × 512 = 1536 channels. A 2.5 m tube uses round(2.5 ×
            // 12) + 1 = 31 pixels × 4 = 124 channels.
            int portCapacity = config.UniversesPerPort * 512;
            // The tube count per port is limited only in Repack; FoldDbPorts is checked only on
            // channels and port number.
            int tubeLimit = config.PortLayout == PortLayoutMode.Repack
                ? Math.Max(1, config.MultiTubesPerPort) : int.MaxValue;
            var overPort = ordered.GroupBy(a => (a.Controller.Id, a.Port))
                .FirstOrDefault(g => g.Count() > tubeLimit
                                  || g.Sum(a => config.ChannelsOf(a.Tube.LengthM)) > portCapacity
                                  || g.Key.Port > config.PortsPerConverter);
            // Only the first offending group is reported, even if several break limits.
            if (overPort != null)
                throw new SitePlanValidationException(
                    $"Раскладка портов: {overPort.Key.Id} порт {overPort.Key.Port} нарушает лимиты " +
                    $"({overPort.Count()} трубок, {overPort.Sum(a => config.ChannelsOf(a.Tube.LengthM))} каналов " +
                    $"при ёмкости {portCapacity})");
        }

        // Трубка не должна уходить под пол — иначе неверна точка отсчёта высоты установки.
        int underFloor = 0; double worstBottom = double.MaxValue; string? worstId = null;
        // Each tube is looked up by AtlasPlanner.KeyOf. A missing atlas slot or geometry throws at
        // once, before the under-floor count finishes.
        foreach (var kv in ordered)
        {
            var id = AtlasPlanner.KeyOf(kv);
            if (!atlas.Slots.ContainsKey(id)) throw new SitePlanValidationException($"Трубка {id} не попала в атлас");
            if (!geometry.TryGetValue(id, out var g)) throw new SitePlanValidationException($"Трубка {id} не получила 3D-геометрию");
            // Only a strictly negative BottomZ counts; the lowest one is kept for the message.
            if (g.BottomZ < 0)
            {
                underFloor++;
                if (g.BottomZ < worstBottom) { worstBottom = g.BottomZ; worstId = id; }
            }
        }
        if (underFloor > 0)
        {
            // This label only names the height basis in the error text, and any unlisted basis is
            // shown as the tube top.
            var basis = config.HeightBasis switch
            {
                TubeHeightBasis.CableAnchor => "крепление троса",
                TubeHeightBasis.TubeBottom => "низ трубки",
                TubeHeightBasis.CommonAnchor => $"общая отметка {config.AnchorHeightM:F2} м",
                _ => "верх трубки",
            };
            throw new SitePlanValidationException(
                $"{underFloor} трубок опускаются ниже пола (худшая {worstId}: низ {worstBottom:F2} м) — " +
                $"проверьте точку отсчёта heightM (сейчас: {basis})");
        }

        // Полоски атласа не должны пересекаться.
        var dupCells = atlas.Slots.Values.GroupBy(s => (s.Column, s.RowTop)).Where(g => g.Count() > 1).Take(1).ToList();
        // Overlap means two slots with equal Column and RowTop, so strips that overlap at
        // different coordinates are not detected.
        if (dupCells.Count > 0) throw new SitePlanValidationException("Атлас: полоски пересекаются (дубликат колонки/ряда)");
    }
}
