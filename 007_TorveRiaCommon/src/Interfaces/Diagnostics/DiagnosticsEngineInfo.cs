using TorveRia.Common.Interfaces.Remote;

namespace TorveRia.Common.Interfaces.Diagnostics
{
    /// <summary>
    /// Read-only snapshot of the ArtNet engine's state for the Diagnostics panel's status
    /// row.
    /// </summary>
    public sealed record DiagnosticsEngineInfo(
        bool Running,
        string? SuppressedReason,
        bool Overloaded,
        int TicksPerSecond,
        int TargetFps,
        int Workers,
        int UniversesInProject,
        IReadOnlyList<ForeignArtNetSender> ForeignSenders,
        int PollIntervalSeconds,
        int OfflineAfterSeconds,
        DateTime? LastPollUtc,
        int PollsSent,
        string? PollError,
        string? ListenerError);
}
