using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text.RegularExpressions;

using TorveRia.Common.Interfaces;
using Prism.Ioc;

namespace TorveRia.Web;

/// <summary>
/// Chooses the IPv4 address the web panel listens on and advertises, ranking adapters by score and
/// letting a saved operator address jump to the front.
/// </summary>
public static class WebServerAddress
{
    private static readonly Regex TunnelDescription = new Regex(
        @"WireGuard|Amnezia|TAP-Windows|OpenVPN|Tailscale|ZeroTier|Wintun",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);
    private static readonly Regex VirtualHostDescription = new Regex(
        @"VMware|VirtualBox|Hyper-V|vEthernet|Npcap|Wi-Fi Direct|Bluetooth",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    // null when the machine has no usable IPv4 interface.
    public static IPAddress? Best()
        => Order(Enumerate(), Preferred()).FirstOrDefault()?.Address;

    public static IReadOnlyList<IPAddress> All()
        => Order(Enumerate(), Preferred()).Select(c => c.Address).ToList();

    // The operator override is applied after scoring, so VPNs, absent gateways and other
    // defaults cannot displace an explicit network choice from the produced list.
    public static IReadOnlyList<Candidate> Order(IEnumerable<Candidate> candidates,
                                                 string? preferred)
    {
        IReadOnlyList<Candidate> ranked = Rank(candidates);
        if (!TryParsePreferred(preferred, out var ip))
            return ranked;

        // An index of 0 means the override already leads, and -1 means it is not among the usable
        // candidates; both return the ranked list unchanged.
        var index = ranked.ToList().FindIndex(c => c.Address.Equals(ip));
        if (index <= 0)
            return ranked;

        // Promotion but not isolation - every other address is kept as a fallback.
        var promoted = ranked.ToList();
        var candidate = promoted[index];
        promoted.RemoveAt(index);
        promoted.Insert(0, candidate);
        return promoted;
    }

    // Whether the operator's address matches a current usable interface.
    public static bool IsPresent(IEnumerable<Candidate> candidates, string? preferred)
        => TryParsePreferred(preferred, out var ip) && Rank(candidates).Any(c => c.Address.Equals(ip));

    // An unusable value (not an IPv4 literal) is treated as no override rather than as an
    // error, so a damaged settings row degrades to automatic detection instead of failing.
    public static bool TryParsePreferred(string? preferred, out IPAddress address)
    {
        // IPAddress.None is only a placeholder for the out parameter; callers must rely on the
        // return value, never on this address.
        address = IPAddress.None;
        if (string.IsNullOrWhiteSpace(preferred))
            return false;

        if (!IPAddress.TryParse(preferred.Trim(), out var parsed))
            return false;

        // Only IPv4 is accepted because IsUsable drops every other address family, so an IPv6
        // override could never match a candidate.
        if (parsed.AddressFamily != AddressFamily.InterNetwork)
            return false;

        address = parsed;
        return true;
    }

    private static string? Preferred()
    {
        try
        {
            // Settings are read through the Prism container on every call, so a changed override
            // applies without a restart; a missing container or service yields null.
            return ContainerLocator.Container?.Resolve<ISettingsService>()?.WebServerAddress;
        }
        catch
        {
            // A failure reading the settings degrades to automatic detection.
            return null;
        }
    }

    /// <summary>
    /// The original position breaks ties, so adapters with equal scores keep the operating system's
    /// enumeration order and the result is stable.
    /// </summary>
    public static IReadOnlyList<Candidate> Rank(IEnumerable<Candidate> candidates)
        => candidates.Where(IsUsable)
                     .Select((c, i) => (c, i, score: Score(c)))
                     .OrderByDescending(t => t.score)
                     .ThenBy(t => t.i)
                     .Select(t => t.c)
                     .ToList();

    public static bool IsUsable(Candidate c)
    {
        if (c.Status != OperationalStatus.Up) return false;
        if (c.Type == NetworkInterfaceType.Loopback) return false;
        if (c.Address.AddressFamily != AddressFamily.InterNetwork) return false;
        if (IPAddress.IsLoopback(c.Address)) return false;

        var b = c.Address.GetAddressBytes();
        // 169.254.x.x is the IPv4 link-local range, assigned when no DHCP server answered, so
        // other hosts usually cannot reach it.
        if (b[0] == 169 && b[1] == 254) return false;

        return true;
    }

    // Carrier evidence first: an adapter with a gateway belongs to the network the host
    // operator uses. Virtual, tunnel and single-address adapters rank down rather than out.
    public static int Score(Candidate c)
    {
        var s = 0;

        // The gateway bonus equals the tunnel penalty, so a tunnel with a gateway (score 0) still
        // ranks below a plain LAN adapter with one (8, or 10 on Ethernet).
        if (c.HasGateway) s += 8;

        // A tunnel is recognised by its interface type, an unknown type, a single-address
        // prefix or a known tunnel adapter name.
        bool tunnel = c.Type is NetworkInterfaceType.Ppp or NetworkInterfaceType.Tunnel
            || !Enum.IsDefined(c.Type)
            || c.PrefixLength >= 32
            || TunnelDescription.IsMatch(c.Description);
        if (tunnel) s -= 8;

        // Example: a vEthernet adapter with a gateway and Ethernet type scores 8 - 4 + 2 = 6,
        // below a physical adapter's 10.
        if (VirtualHostDescription.IsMatch(c.Description)) s -= 4;

        // This adapter's own unicast list is the authority on whether this host may answer on
        // the address - anything short of Preferred is second class.
        if (c.Dad is { } dad && dad != DuplicateAddressDetectionState.Preferred)
            s -= 4;

        // Wired and Wi-Fi types get a small bonus that only breaks ties and never outweighs a
        // gateway or tunnel verdict.
        if (c.Type is NetworkInterfaceType.Ethernet or NetworkInterfaceType.FastEthernetT
            or NetworkInterfaceType.FastEthernetFx or NetworkInterfaceType.Wireless80211
            or NetworkInterfaceType.GigabitEthernet)
            s += 2;

        return s;
    }

    public sealed record Candidate(
        IPAddress Address,
        string Name,
        string Description,
        NetworkInterfaceType Type,
        OperationalStatus Status,
        int PrefixLength,
        bool HasGateway,
        // Null where the attached address state is unreadable. A read failure stays neutral
        // (no penalty); only a positively non-preferred state is penalised.
        DuplicateAddressDetectionState? Dad);

    public static IReadOnlyList<Candidate> Enumerate()
    {
        var list = new List<Candidate>();

        NetworkInterface[] adapters;
        try
        {
            // If the adapter list cannot be read, an empty list is returned, which makes Best()
            // return null instead of throwing.
            adapters = NetworkInterface.GetAllNetworkInterfaces();
        }
        catch
        {
            return list;
        }

        foreach (var nic in adapters)
        {
            IPInterfaceProperties props;
            try
            {
                props = nic.GetIPProperties();
            }
            catch
            {
                // One adapter whose properties cannot be read is skipped without dropping the
                // others.
                continue;
            }

            bool hasGateway = props.GatewayAddresses.Any(g =>
                g.Address.AddressFamily == AddressFamily.InterNetwork &&
                !g.Address.Equals(IPAddress.Any));

            foreach (var u in props.UnicastAddresses)
            {
                if (u.Address.AddressFamily != AddressFamily.InterNetwork) continue;

                DuplicateAddressDetectionState? dad = null;
                try { dad = u.DuplicateAddressDetectionState; }
                catch { }

                int prefix;
                // A prefix of 0 on read failure keeps the candidate out of the single-address
                // tunnel check, which needs 32 or more.
                try { prefix = u.PrefixLength; }
                catch { prefix = 0; }

                list.Add(new Candidate(
                    u.Address,
                    nic.Name,
                    nic.Description ?? string.Empty,
                    nic.NetworkInterfaceType,
                    nic.OperationalStatus,
                    prefix,
                    hasGateway,
                    dad));
            }
        }

        return list;
    }
}
