using System.Net;

namespace LightStreamSiteImport;

/// <summary>
/// Switch = ШУ zone. The switch number selects the VLAN and the subnet/gateway templates.
/// Switch zones are split into exactly <see cref="SiteImportConfig.ConsoleCount"/> contiguous
/// groups, so a console's zone is the merge of its switches' zones.
/// </summary>
public static class NetworkPlanner
{
    public static NetworkPlan Plan(SiteDatabase db, IReadOnlyList<TubeAssignment> assignments,
        SiteImportConfig config, ShuZones? shuZones = null)
    {
        // Downstream load of each LSHU (assigned LED tubes only): ports and total pixels.
        var portsOf = new Dictionary<string, int>();
        var pixelsOf = new Dictionary<string, long>();
        var seenPorts = new HashSet<(string, int)>();
        foreach (var a in assignments)
        {
            pixelsOf[a.Lshu.Id] = pixelsOf.GetValueOrDefault(a.Lshu.Id) + config.PixelsOf(a.Tube.LengthM);
            // Port count is per (controller, port) pair, so several tubes sharing one port count
            // once; note the pair is keyed by controller while the count goes to the LSHU.
            if (seenPorts.Add((a.Controller.Id, a.Port))) portsOf[a.Lshu.Id] = portsOf.GetValueOrDefault(a.Lshu.Id) + 1;
        }

        // The balance weight is either total pixels (channels are pixels × ChannelsPerPixel, so they
        // split the same way) or distinct ports, chosen by config; an LSHU without assigned tubes weighs 0.
        double LoadOf(SiteLshu u) => config.BalanceMetric is ConsoleBalanceMetric.Pixels or ConsoleBalanceMetric.Channels
            ? pixelsOf.GetValueOrDefault(u.Id)
            : portsOf.GetValueOrDefault(u.Id);

        List<ControllerNetwork> controllers;
        IReadOnlyList<IReadOnlyList<SiteLshu>> zonesByNumber;
        int[] consoleOfSwitch;

        if (shuZones is not null)
        {
            // ЦЕХ-mode: ШУ zones are cut along the hardware. An LSHU the catalog does not know
            // must not be invented — fail fast instead.
            var unknown = db.Lshus.Where(u => !shuZones.ShuByLshuId.ContainsKey(u.Id)).Select(u => u.FullName).ToList();
            if (unknown.Count > 0)
                throw new SitePlanValidationException(
                    $"Каталог зон ШУ не знает {unknown.Count} ЛШУ из БД: {string.Join(", ", unknown.Take(5))}…");

            zonesByNumber = Enumerable.Range(1, shuZones.MaxShuNumber)
                .Select(n => (IReadOnlyList<SiteLshu>)db.Lshus.Where(u => shuZones.ShuByLshuId[u.Id] == n)
                    .OrderBy(u => u.PlanX).ThenBy(u => u.PlanY).ToList())
                .ToList();

            // Max-min balanced split into ConsoleCount contiguous groups: minimises the busiest
            // console's load.
            var groups = SplitContiguousMinMax(zonesByNumber, config.ConsoleCount, z => z.Sum(LoadOf));

            // Indexed by switch number from 1; slot 0 is unused, and switches are numbered in the
            // order groups list their zones.
            consoleOfSwitch = new int[shuZones.MaxShuNumber + 1];
            var n = 1;
            for (var c = 0; c < groups.Count; c++)
                foreach (var z in groups[c]) consoleOfSwitch[n++] = c + 1;
        }
        else
        {
            // Fallback: hardware line by line; switches also split into equal groups per console.
            if (config.SwitchCount % config.ConsoleCount != 0)
                throw new ArgumentException(
                    $"Число ШУ ({config.SwitchCount}) должно делиться на число консолей ({config.ConsoleCount})");

            var byLine = SplitBalanced(
                db.Lshus.OrderBy(u => u.PlanX).ThenBy(u => u.PlanY).ToList(), config.ConsoleCount, LoadOf);
            var perConsole = config.SwitchCount / config.ConsoleCount;

            var switchZones = new List<IReadOnlyList<SiteLshu>>();
            consoleOfSwitch = new int[config.SwitchCount + 1];
            for (var line = 0; line < byLine.Count; line++)
                foreach (var z in SplitBalanced(byLine[line], perConsole, u => u.Controllers.Count))
                {
                    switchZones.Add(z);
                    consoleOfSwitch[switchZones.Count] = line + 1;
                }

            zonesByNumber = switchZones;
        }

        controllers = new List<ControllerNetwork>();
        for (var sw = 1; sw <= zonesByNumber.Count; sw++)
        {
            var sub = ParseTemplate(config.SubnetTemplate, sw);
            var gw = ParseTemplate(config.GatewayTemplate, sw);
            var offset = config.FirstHostOffset;
            // Host offsets run from FirstHostOffset up to the last usable host; a /24 gives (1 <<
            // 8) - 2 = 254, excluding network and broadcast addresses.
            var maxHosts = (1 << (32 - config.SubnetPrefixLength)) - 2;
            foreach (var u in zonesByNumber[sw - 1])
                foreach (var c in u.Controllers)
                {
                    if (offset > maxHosts)
                        throw new InvalidOperationException(
                            $"ШУ{sw}: подсеть /{config.SubnetPrefixLength} исчерпана ({maxHosts} хостов)");
                    controllers.Add(new ControllerNetwork
                    {
                        Controller = c,
                        Lshu = u,
                        SwitchNumber = sw,
                        Vlan = config.VlanBase + sw,
                        Ip = OffsetIp(sub, offset++),
                        Gateway = gw,
                        PrefixLength = config.SubnetPrefixLength,
                        ConsoleNumber = consoleOfSwitch[sw],
                    });
                }
        }

        var consoles = consoleOfSwitch.Skip(1).DefaultIfEmpty(0).Max();
        // Always yields at least ConsoleCount entries, even for consoles that received no switch,
        // so their lists are empty rather than absent.
        var consoleLshus = Enumerable.Range(1, Math.Max(consoles, config.ConsoleCount))
            .Select(c => (IReadOnlyList<SiteLshu>)zonesByNumber
                .Where((_, i) => consoleOfSwitch[i + 1] == c).SelectMany(z => z).ToList())
            .ToList();

        return new NetworkPlan
        {
            Controllers = controllers,
            ByControllerId = controllers.ToDictionary(n => n.Controller.Id),
            ConsoleLshus = consoleLshus,
            ConsoleOfSwitch = consoleOfSwitch,
        };
    }

    /// <summary>
    /// Splits an ordered sequence into <paramref name="parts"/> contiguous groups, minimising
    /// the weight of the heaviest group (max–min DP), preserving order. The returned groups
    /// are contiguous in the original order by construction.
    /// </summary>
    internal static IReadOnlyList<IReadOnlyList<T>> SplitContiguousMinMax<T>(
        IReadOnlyList<T> items, int parts, Func<T, double> weight)
    {
        var n = items.Count;
        // With nothing to split or at most one part, everything goes in one group, padded with
        // empty groups up to parts so callers can index every console.
        if (n == 0 || parts <= 1)
        {
            var whole = new List<IReadOnlyList<T>> { items.ToList() };
            while (whole.Count < parts) whole.Add(new List<T>());
            return whole;
        }

        var prefix = new double[n + 1];
        for (var i = 0; i < n; i++) prefix[i + 1] = prefix[i] + weight(items[i]);
        double Range(int from, int to) => prefix[to] - prefix[from]; // items[from..to)

        var dp = new double[parts + 1, n + 1];
        var arg = new int[parts + 1, n + 1];
        for (var j = 0; j <= n; j++) dp[1, j] = Range(0, j);
        for (var i = 2; i <= parts; i++)
        for (var j = 0; j <= n; j++)
        {
            dp[i, j] = double.MaxValue;
            for (var k = 0; k <= j; k++)
            {
                // The heaviest group for i parts over items[0..j) is the worse of the best i-1
                // split of items[0..k) and the final group items[k..j); the strict less-than keeps
                // the smallest k on ties.
                var candidate = Math.Max(dp[i - 1, k], Range(k, j));
                if (candidate < dp[i, j])
                {
                    dp[i, j] = candidate;
                    arg[i, j] = k;
                }
            }
        }

        var cuts = new int[parts + 1];
        cuts[parts] = n;
        // Walks the stored cut points back from the end; cuts[0] stays 0, so the groups cover
        // items in order with no gap.
        for (var i = parts; i >= 2; i--) cuts[i - 1] = arg[i, cuts[i]];

        var result = new List<IReadOnlyList<T>>();
        for (var i = 0; i < parts; i++)
            result.Add(items.Skip(cuts[i]).Take(cuts[i + 1] - cuts[i]).ToList());
        return result;
    }

    /// <summary>
    /// Splits an ordered sequence into <paramref name="parts"/> contiguous groups with
    /// approximately equal total weight, preserving order.
    /// </summary>
    internal static IReadOnlyList<IReadOnlyList<T>> SplitBalanced<T>(
        IReadOnlyList<T> items, int parts, Func<T, double> weight)
    {
        var total = items.Sum(weight);
        var target = total / parts;
        var result = new List<IReadOnlyList<T>>();
        var current = new List<T>();
        double acc = 0;
        var groupIndex = 0;

        foreach (var item in items)
        {
            var w = weight(item);
            // Closes the group once the item's midpoint would cross the next cumulative target, so
            // an item lands on whichever side it mostly belongs to; the last group takes the
            // remainder, and a group never closes empty.
            if (groupIndex < parts - 1 && acc + w / 2 > target * (groupIndex + 1) && current.Count > 0)
            {
                result.Add(current);
                current = new List<T>();
                groupIndex++;
            }

            current.Add(item);
            acc += w;
        }

        result.Add(current);
        while (result.Count < parts) result.Add(new List<T>());
        return result;
    }

    private static IPAddress ParseTemplate(string template, int n)
        => IPAddress.Parse(template.Replace("{n}", n.ToString()));

    private static IPAddress OffsetIp(IPAddress baseIp, int offset)
    {
        var b = baseIp.GetAddressBytes();
        var value = (uint)((b[0] << 24) | (b[1] << 16) | (b[2] << 8) | b[3]);
        value += (uint)offset;
        return new IPAddress(new byte[] { (byte)(value >> 24), (byte)(value >> 16), (byte)(value >> 8), (byte)value });
    }
}
