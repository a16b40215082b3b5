/*
 * Declares remote support: a session-state enum; the service with its session properties, change
 * events and async methods for the session, chat, and crash or diagnostic reports; and a monitor
 * of other Art-Net senders.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using TorveRia.Common.Utils;

namespace TorveRia.Common.Interfaces.Remote
{
    /// <summary>Where the remote-support session stands.</summary>
    public enum RemoteSupportState
    {
        /// <summary>
        /// None is the enum's zero value, so a default-initialised state reads as no session.
        /// </summary>
        None,
        Connecting,
        Connected,
        Reconnecting
    }

    /// <summary>Remote support of this machine: the session with the support hub, its chat and the crash reports.</summary>
    public interface IRemoteSupportService
    {
        RemoteSupportState State { get; }
        string? Code { get; }
        string? TelegramUrl { get; }
        bool Automatic { get; }
        bool AppChat { get; }
        DateTime? ExpiresAt { get; }
        string? LastError { get; }
        IReadOnlyList<string> Scopes { get; }
        string? SessionId { get; }
        bool LiveAccess { get; }
        DateTime? LiveSince { get; }
        bool HasActiveLicense { get; }
        bool HasConsentHandler { get; }
        /// <summary>
        /// This is the only settable property; all the others are read-only through this interface.
        /// </summary>
        bool ConfirmReads { get; set; }
        string PermissionsMode { get; }
        string? ActiveTool { get; }
        RemoteSupportAvailability Availability { get; }
        RemoteChatStatus ChatStatus { get; }
        IReadOnlyList<RemoteJournalEntry> Journal { get; }
        IReadOnlyList<RemoteChatMessage> ChatMessages { get; }

        /// <summary>
        /// These three events carry no data, so handlers read the matching properties again. The
        /// events below hand over the entry, request, call or string they report.
        /// </summary>
        event EventHandler? StateChanged;
        event EventHandler? ChatChanged;
        event EventHandler? ActiveToolChanged;
        event EventHandler<RemoteJournalEntry>? JournalAppended;
        event EventHandler<RemoteConsentRequest>? ConsentRequested;
        event EventHandler<RemoteToolCallEvent>? ToolCallObserved;
        event EventHandler<string>? AccessRequested;

        Task StartAsync(RemoteSessionOptions options, CancellationToken ct);
        void GrantScopes(IReadOnlyList<string> scopes);
        /// <summary>
        /// StopAsync takes a reason and, unlike StartAsync, no cancellation token.
        /// </summary>
        Task StopAsync(string reason);
        Task RefreshAvailabilityAsync(CancellationToken ct);
        Task<RemoteLinkCheck> CheckLinkAsync(CancellationToken ct);
        Task SetPermissionsModeAsync(string mode, CancellationToken ct);
        Task<bool> SendEventAsync(string type, IReadOnlyDictionary<string, object?> fields, string note, CancellationToken ct);

        /// <summary>
        /// Returns an IDisposable that the caller keeps while it watches the chat and disposes
        /// afterwards.
        /// </summary>
        IDisposable WatchChat();
        Task<RemoteChatMessage> SendChatMessageAsync(string text, CancellationToken ct);
        Task<RemoteChatMessage> SendChatMessageAsync(string text, IReadOnlyList<RemoteChatAttachment> attachments, CancellationToken ct);
        Task<bool> CancelChatReplyAsync(CancellationToken ct);

        Task ProcessCrashReportsAtStartupAsync(CancellationToken ct);
        Task PrepareCrashReport(IReadOnlyList<UnsentCrash> crashes);
        void DiscardCrashReport(IReadOnlyList<UnsentCrash> crashes);
        /// <summary>
        /// The return type lets this method and EstimateReportAsync return null, so callers must
        /// check before reading the sizes.
        /// </summary>
        Task<IReadOnlyDictionary<string, long>?> CrashReportSizesAsync(IReadOnlyList<UnsentCrash> crashes);
        IReadOnlyList<UnsentCrashInfo> UnsentCrashInfos();
        /// <summary>
        /// Report progress comes as SupportReportProgress and diagnostics progress as plain
        /// strings. Both return a RemoteBundleResult, while BuildReportArchiveAsync returns a
        /// nullable string.
        /// </summary>
        Task<RemoteBundleResult> SendReportAsync(SupportReportRequest request, IProgress<SupportReportProgress>? progress, CancellationToken ct);
        Task<RemoteBundleResult> SendDiagnosticsAsync(string? contact, string? note, IProgress<string>? progress, CancellationToken ct);
        Task<IReadOnlyDictionary<string, long>?> EstimateReportAsync(CancellationToken ct);
        Task<string?> BuildReportArchiveAsync(SupportReportRequest request, IProgress<SupportReportProgress>? progress, CancellationToken ct);
    }

    /// <summary>Watches the Art-Net port for senders other than this program that drive a project universe.</summary>
    public interface IForeignArtNetSenderMonitor
    {
        void Start();
        void Stop();
        /// <summary>
        /// Snapshot returns the senders found as a read-only list.
        /// </summary>
        IReadOnlyList<ForeignArtNetSender> Snapshot();
    }
}
