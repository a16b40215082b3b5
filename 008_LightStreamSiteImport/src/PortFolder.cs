namespace LightStreamSiteImport;

/// <summary>
/// Укладка в порты в стиле ручной укладки: заполнять порт до предела ёмкости,
/// а число нг на порт — минимально достаточное (≤ UniversesPerPort). Контроллеры и segment
/// остаются машинными; пересобирается только столбец «Порт» назначений.
/// </summary>
public static class PortFolder
{
    /// <summary>
    /// Присваивает каждой трубке новый номер порта (1…PortsPerConverter) и новое место в порту.
    /// Жадно набивает порт (до MultiTubesPerPort трубок и UniversesPerPort·512 каналов).
    /// Внутри контроллера нумерация портов начинается с 1 заново.
    /// Геометрия не меняется, меняется только раскладка.
    /// </summary>
    public static IReadOnlyList<TubeAssignment> Fold(IReadOnlyList<TubeAssignment> montage, SiteImportConfig config)
    {
        // Both limits are checked up front because a zero value would make every cut fail or
        // divide port capacity to nothing.
        if (config.PortsPerConverter < 1)
            throw new SitePlanValidationException($"Портов на конвертер: {config.PortsPerConverter} — минимум 1");
        if (config.UniversesPerPort < 1)
            throw new SitePlanValidationException($"Юниверсов на порт: {config.UniversesPerPort} — минимум 1");

        var result = new List<TubeAssignment>(montage.Count);
        // Controllers are processed in ordinal order of their ids so the output order is stable
        // regardless of input order.
        foreach (var g in montage.GroupBy(a => a.Controller.Id).OrderBy(g => g.Key, StringComparer.Ordinal))
        {
            // Трубки контроллера в машинном порядке (порт → слот), затем жадно набиваются по портам.
            var ordered = g.OrderBy(a => a.Port).ThenBy(a => a.Slot).ToList();
            // A null cut means the tubes fit neither per-port limit within PortsPerConverter
            // ports.
            var ports = CutMinimalUniverses(ordered, config)
                ?? throw new SitePlanValidationException(
                    $"Контроллер {g.Key}: {ordered.Count} трубок не укладываются в {config.PortsPerConverter} портов × {config.UniversesPerPort}×512 каналов");
            for (int port = 0; port < ports.Count; port++)
                for (int slot = 1; slot <= ports[port].Count; slot++)
                {
                    // Controller, panel and tube are carried over; only the port and slot are
                    // renumbered from 1.
                    var a = ports[port][slot - 1];
                    result.Add(new TubeAssignment
                    {
                        Lshu = a.Lshu, Controller = a.Controller, Port = port + 1, Slot = slot,
                        Panel = a.Panel, Tube = a.Tube, PanelOrdinal = a.PanelOrdinal,
                    });
                }
        }
        return result;
    }

    /// <summary>
    /// Минимальное число нг (1…UniversesPerPort): жадное заполнение по возрастанию нг до первого
    /// успешного раскроя. Если даже полный набор нг не укладывает — null (ошибка укладки).
    /// </summary>
    private static List<List<TubeAssignment>>? CutMinimalUniverses(List<TubeAssignment> tubes, SiteImportConfig config)
    {
        int tubeCap = Math.Max(1, config.MultiTubesPerPort);
        // The smallest universe count that fits wins, so ports use as few universes as possible;
        // e.g. 900 channels of tubes need u = 2 (1024 channels).
        for (int u = 1; u <= config.UniversesPerPort; u++)
        {
            var ports = CutGreedy(tubes, tubeCap, u * 512, config);
            if (ports != null && ports.Count <= config.PortsPerConverter) return ports;
        }
        // С мульти-лимитом не уложилось — пробуем без него, только по каналам.
        for (int u = 1; u <= config.UniversesPerPort; u++)
        {
            // This second pass drops the tube-count cap and packs by channels alone, so a port may
            // hold more than MultiTubesPerPort tubes.
            var ports = CutGreedy(tubes, int.MaxValue, u * 512, config);
            if (ports != null && ports.Count <= config.PortsPerConverter) return ports;
        }
        return null;
    }

    /// <summary>Жадно набивает порты: новый порт при достижении мульти-лимита или при переполнении каналов.</summary>
    private static List<List<TubeAssignment>>? CutGreedy(
        List<TubeAssignment> tubes, int tubeCap, int channelCap, SiteImportConfig config)
    {
        var ports = new List<List<TubeAssignment>>();
        List<TubeAssignment>? cur = null;
        int ch = 0;
        foreach (var t in tubes)
        {
            int need = config.ChannelsOf(t.Tube.LengthM);
            // A tube wider than a whole port can never fit at this universe count, so the caller
            // moves to the next one.
            if (need > channelCap) return null;    // одна трубка не помещается даже в пустой порт
            // A new port opens on the first tube, when the tube cap is reached, or when the next
            // tube would overflow channels; tube order is never changed.
            if (cur == null || cur.Count >= tubeCap || ch + need > channelCap)
            {
                cur = new List<TubeAssignment>();
                ports.Add(cur);
                ch = 0;
            }
            cur.Add(t);
            ch += need;
        }
        return ports;
    }
}
