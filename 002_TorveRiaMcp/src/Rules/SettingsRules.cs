using TorveRia.Common;
using TorveRia.Mcp.Permissions;

namespace TorveRia.Mcp.Rules;

/// <summary>
/// Guardrails for the settings an AI is allowed to change: ranges that keep
/// the program responsive and the project consistent, plus readable messages
/// for submit codes. Pure, so limits are testable without the WPF settings
/// state.
/// </summary>
public static class SettingsRules
{
    /// <summary>Render rate limits (frames per second).</summary>
    public const int MinRenderFps = 1;

    public const int MaxRenderFps = 240;

    public const int MinWebPort = 1;
    public const int MaxWebPort = 65535;

    /// <summary>
    /// Readable message for a settings submit code; unknown codes are passed
    /// through.
    /// </summary>
    public static string Describe(string code) => code switch
    {
        "ProjectMissing" => "project_filename must be an absolute path of an existing .ls file when open_project_on_startup is true",
        "BackupFolderMissing" => "backup_custom_folder must be an existing folder when backup_use_custom_folder is true",
        "RequestFailed" => "Windows refused to change the autorun entry (run_on_windows_start)",
        "AdapterMissing" => "physical_address is not a network adapter of this PC — pick one from device_list_network_adapters",
        "ProjectChanged" => "the project changed while the settings were being prepared — read settings_get again and retry",
        "ArtNetStartFailed" => "settings were saved, but Art-Net output did not start — see verify_artnet_status",
        "InvalidValues" => "latitude/longitude are not finite numbers",
        "InvalidIp" => "feedback_ip must be an IPv4 address",
        "OscStartFailed" => "OSC did not start on these ports (port in use?); the previous values were restored",
        "TimecodeStartFailed" => "settings were saved, but the timecode receiver/sender did not start",
        _ => "settings were not applied: " + code
    };

    /// <summary>MAC address as 12 upper-case hex digits, separators dropped.</summary>
    public static string NormalizeMac(string? text)
    {
        // Non-hex characters are discarded before counting. Any separators are accepted, and
        // "00:1a:2b:3c:4d:5e" becomes "001A2B3C4D5E".
        var hex = new string((text ?? "").Where(Uri.IsHexDigit).ToArray()).ToUpperInvariant();
        if (hex.Length != 12)
            throw new McpToolException("physical_address must be a MAC address like 00-1A-2B-3C-4D-5E");
        return System.Net.NetworkInformation.PhysicalAddress.Parse(hex).ToString();
    }

    /// <summary>
    /// Render rate is clamped, not rejected. The web port is rejected when out of range.
    /// </summary>
    public static int ClampRenderFps(int fps) => Math.Clamp(fps, MinRenderFps, MaxRenderFps);

    public static int ClampUndoSteps(int steps) => CommandsManager.ClampHistorySteps(steps);

    /// <summary>
    /// A negative threshold becomes 0. There is no upper bound.
    /// </summary>
    public static int ClampPatchCacheThreshold(int points) => Math.Max(0, points);

    public static int RequireWebPort(int port)
        => port is < MinWebPort or > MaxWebPort
            ? throw new McpToolException($"port must be {MinWebPort}..{MaxWebPort}")
            : port;

    /// <summary>Allowed tiers in order from safest to most invasive.</summary>
    public static IReadOnlyList<string> McpTiers(bool read, bool content, bool infra)
    {
        // The list follows the fixed read, content, infrastructure order whatever order the flags
        // are set in.
        var list = new List<string>(3);
        if (read) list.Add("read");
        if (content) list.Add("content");
        if (infra) list.Add("infrastructure");
        return list;
    }
}
