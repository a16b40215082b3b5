using TorveRia.Common.Enums;

namespace TorveRia.Common.Interfaces.Diagnostics
{
    /// <summary>
    /// One device row in the Diagnostics grid. Built by the panel from an ArtNet settings
    /// entry cross-referenced with the runtime poll table. Immutable so rows can be
    /// refreshed safely while ticks continue.
    /// </summary>
    public sealed record DiagnosedDevice(
        Guid Uid,
        DiagnosedDeviceKind Kind,
        string Name,
        string? Owner,
        string? Ip,
        string? Mac,
        int StartUniverse,
        int UniverseCount,
        int Ports,
        DevicePresence Presence,
        DateTime? LastSeenUtc,
        DateTime? OfflineSinceUtc,
        string? ReplyName,
        string? Firmware,
        string? NodeReport,
        bool SendError,
        string? SubnetWarning,
        IReadOnlyList<string> Issues)
    {
        /// <summary>Runtime-only SPI-8 receiver knowledge; null for standard Nodes.</summary>
        public Spi8ReceiverInfo? Receiver { get; init; }

        /// <summary>Icon lookup key, decided by device type. Defaults to "artnet".</summary>
        public string IconKey { get; init; } = "artnet";

        /// <summary>How the device is being driven; Spi8 rows report their receiver worker status.</summary>
        public RunStatus OutputStatus { get; init; } = RunStatus.Stopped;
    }

    /// <summary>
    /// Issue tags the panel applies, kept in one canonical place. A device may carry
    /// several at once.
    /// </summary>
    public static class DeviceIssue
    {
        /// <summary>
        /// Tag values are plain strings stored in DiagnosedDevice.Issues, so renaming one changes
        /// what the panel matches and filters on; keep each value distinct.
        /// </summary>
        public const string ReceiverSafe = "receiver-safe";
        /// <summary>
        /// Separate from Presence: a row carries this tag only when the panel adds it to Issues.
        /// </summary>
        public const string Offline = "offline";
        public const string SendError = "send-error";
        public const string Subnet = "subnet";
        public const string Unlinked = "unlinked";
        /// <summary>
        /// Several devices can carry this tag at once, one for each row sharing the address.
        /// </summary>
        public const string DuplicateIp = "duplicate-ip";

        /// <summary>The full set, for the panel's filter dropdown.</summary>
        public static readonly IReadOnlyList<string> All = new[]
        {
            Offline, SendError, Subnet, Unlinked, DuplicateIp, ReceiverSafe
        };
    }
}
