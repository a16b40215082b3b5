// Stand-in: comparing and writing settings of a TorveRia Player box speaks the player's device protocol over the
// network, which this build does not include. The check reports the player as not reachable; a transfer is refused.
namespace TorveRiaWPFControls.Services.Sync
{
    public static class PlayerSyncHeadless
    {
        /// <summary>The sections a transfer can write.</summary>
        public static IReadOnlyList<string> AllSections { get; } = new[] { "universes_and_devices", "fixtures_and_groups", "playlists", "calendar" };

        /// <summary>
        /// Returns an already completed task. Reachable and LoggedIn stay false and Sections stays
        /// empty. The address is the player's Header, or empty for a null player, and FailureReason
        /// explains the outcome, so every check reads as an unreachable player.
        /// </summary>
        public static Task<PlayerSyncCheck> CheckAsync(TorveRiaPlayerViewModel player)
            => Task.FromResult(new PlayerSyncCheck
            {
                Address = player?.Header ?? string.Empty,
                FailureReason = "the player protocol is not part of this build",
            });

        /// <summary>
        /// Every transfer is refused; attachGuideLayers and ignoreWarnings do not change the
        /// result. The section names are checked first. For example, ["Playlists", "cues"] passes
        /// "Playlists" because case is ignored, then reports "cues" as unknown_section together
        /// with the valid names. When all names are valid, the code is offline.
        /// </summary>
        public static Task<PlayerSyncTransfer> TransferAsync(TorveRiaPlayerViewModel player, string[] sections, bool attachGuideLayers, bool ignoreWarnings)
        {
            // sections must not be null, because FirstOrDefault throws on a null source. An empty
            // array finds no unknown name and yields offline.
            var unknown = sections.FirstOrDefault(s => !AllSections.Contains(s, StringComparer.OrdinalIgnoreCase));
            return Task.FromResult(new PlayerSyncTransfer
            {
                Refused = true,
                ErrorCode = unknown != null ? "unknown_section" : "offline",
                Error = unknown != null ? $"'{unknown}' is not a section ({string.Join(", ", AllSections)})." : "the player protocol is not part of this build",
            });
        }
    }

    /// <summary>
    /// Result of a check. FailureReason, SoftwareVersion and the section list describe whatever the
    /// check could establish.
    /// </summary>
    public sealed class PlayerSyncCheck
    {
        public string Address { get; set; } = string.Empty;
        public bool Reachable { get; set; }
        public bool LoggedIn { get; set; }
        public bool LoginRejected { get; set; }
        public string? FailureReason { get; set; }
        public string? SoftwareVersion { get; set; }
        public List<PlayerSyncSection> Sections { get; } = new();
        public List<KeyValuePair<string, string>> DeviceInfo { get; } = new();
    }

    public sealed class PlayerSyncSection
    {
        public string Key { get; set; } = string.Empty;
        public string? ProjectValue { get; set; }
        public string? DeviceValue { get; set; }
        /// <summary>
        /// Stays "unknown" until a comparison assigns a state.
        /// </summary>
        public string State { get; set; } = "unknown";
        public string? RequiredVersion { get; set; }
    }

    /// <summary>
    /// Result of a transfer: Refused with ErrorCode and Error gives the reason, and Steps holds one
    /// outcome per section written.
    /// </summary>
    public sealed class PlayerSyncTransfer
    {
        public bool Refused { get; set; }
        public string ErrorCode { get; set; } = string.Empty;
        public string Error { get; set; } = string.Empty;
        public List<string> Warnings { get; } = new();
        public List<PlayerSyncStep> Steps { get; } = new();
        public bool GuideLayersAttached { get; set; }
    }

    public sealed class PlayerSyncStep
    {
        public string Section { get; set; } = string.Empty;
        public bool Ok { get; set; }
        public string? Error { get; set; }
    }
}
