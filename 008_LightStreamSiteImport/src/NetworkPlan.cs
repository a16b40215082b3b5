/*
 * Result types of the network plan: per-controller addressing plus console and switch groupings.
 */
using System.Net;

namespace LightStreamSiteImport;

public sealed class ControllerNetwork
{
    public required SiteController Controller { get; init; }
    public required SiteLshu Lshu { get; init; }
    /// <summary>Номер шкафа управления (ШУ).</summary>
    public required int SwitchNumber { get; init; }
    public required int Vlan { get; init; }
    public required IPAddress Ip { get; init; }
    public required IPAddress Gateway { get; init; }
    public required int PrefixLength { get; init; }
    /// <summary>Номер консоли контроллера.</summary>
    public required int ConsoleNumber { get; init; }
}

public sealed class NetworkPlan
{
    public required IReadOnlyList<ControllerNetwork> Controllers { get; init; }
    /// <summary>
    /// Same entries as Controllers, keyed by controller id.
    /// </summary>
    public required IReadOnlyDictionary<string, ControllerNetwork> ByControllerId { get; init; }
    /// <summary>
    /// Entry 0 holds console 1's LSHUs.
    /// </summary>
    public required IReadOnlyList<IReadOnlyList<SiteLshu>> ConsoleLshus { get; init; }
    /// <summary>
    /// Indexed by switch number. Entry 0 is unused, and entries from 1 hold that switch's console
    /// number.
    /// </summary>
    public required IReadOnlyList<int> ConsoleOfSwitch { get; init; }
}
