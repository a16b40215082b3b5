using NorraNia.Devices.ArtNet;

namespace TorveRia.Mcp.Rules;

/// <summary>
/// Turns an ArtNetStartBlock into a code that tools can branch on, plus an English sentence for the
/// user. Any value not listed maps to "unknown" or to the log hint.
/// </summary>
public static class ArtNetOutputRules
{
    /// <summary>Stable code for the block reason (do not localize — AI agents switch on it).</summary>
    public static string Code(ArtNetStartBlock block) => block switch
    {
        ArtNetStartBlock.SecondInstance => "second_instance",
        ArtNetStartBlock.MasterRole => "master_role",
        ArtNetStartBlock.RedundancyStandby => "redundancy_standby",
        _ => "unknown",
    };

    /// <summary>English sentence that keeps the UI wording (role names stay English).</summary>
    public static string Describe(ArtNetStartBlock block) => block switch
    {
        ArtNetStartBlock.SecondInstance =>
            "another copy of TorveRia is already running on this PC — only the first one sends Art-Net. Close the other copy (or work in it).",
        ArtNetStartBlock.MasterRole =>
            "this PC has the Master role of LS Link (Tools → Consoles): it only controls the consoles and outputs no DMX.",
        ArtNetStartBlock.RedundancyStandby =>
            "media-server redundancy keeps this PC off air: the partner server is sending (or this node is waiting for it). Take the output over on the Redundancy page first.",
        _ => "the engine refused to start and gave no reason — see log.txt.",
    };
}
