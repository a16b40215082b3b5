using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace TorveRia.Common.Interfaces.Remote
{
    /// <summary>One message in the remote support chat.</summary>
    /// <param name="At">When the message arrived.</param>
    /// <param name="Role">Who wrote it, e.g. "customer".</param>
    /// <param name="Author">Display name.</param>
    /// <param name="Text">The message itself.</param>
    /// <param name="Done">The message is <b>finished</b>, not merely one still being written.</param>
    public sealed record RemoteChatMessage(
        long Id, DateTime At, string Role, string Author, string Text, bool Done)
    {
        /// <summary>True for a message the customer wrote.</summary>
        public bool FromClient => Role == "customer";
    }

    /// <summary>
    /// Where a remote support chat with this machine's own assistant stands.
    ///
    /// <para>The client must be able to tell a chat that is <i>being handled</i>, one that is
    /// <i>waiting for a human's sign-off</i>, and one that has <i>ended</i> apart.</para>
    /// </summary>
    /// <param name="Live">The chat is open on the far side.</param>
    /// <param name="Automatic">This one is answered by the assistant.</param>
    /// <param name="State">
    /// Where the chat is, e.g. "queued", "analyzing", "approval", "writing", "stalled" or "unavailable".
    /// </param>
    /// <param name="QueuePosition">1-based position while queued, else 0.</param>
    /// <param name="EndReason">
    /// One of <see cref="DeclinedReason"/> or <see cref="IdleReason"/> once the chat has ended;
    /// empty while it is live.
    /// </param>
    public sealed record RemoteChatStatus(bool Live, bool Automatic, string State, int QueuePosition,
                                          string EndReason = "")
    {
        /// <summary>The assistant has gone as far as it may and is waiting for an operator.</summary>
        public const string ApprovalState = "approval";

        /// <summary>Ended because an operator <b>declined</b> it.</summary>
        public const string DeclinedReason = "declined";

        /// <summary>Ended because nobody had spoken for a while.</summary>
        public const string IdleReason = "idle";

        /// <summary>Nobody is party to it, so the customer's client falls back on its preset menu.</summary>
        public static readonly RemoteChatStatus None = new(false, false, "", 0);

        /// <summary>True when the chat is live and waiting for a person's approval.</summary>
        public bool AwaitingApproval => Live && State == ApprovalState;

        /// <summary>True when the chat <b>ended because an operator declined it</b>.</summary>
        public bool Declined => !Live && EndReason == DeclinedReason;

        /// <summary>True when the chat <b>closed itself for inactivity</b>.</summary>
        public bool ClosedIdle => !Live && EndReason == IdleReason;

        /// <summary>True while there is somebody — or something — actually attending to the customer.</summary>
        public bool Busy => Live && State is "queued" or "analyzing" or "writing" or "stalled" or "unavailable";
    }

    /// <summary>What a remote session may see.</summary>
    public static class RemoteScopes
    {
        /// <summary>
        /// These strings are what compares equal against a session's Scopes, so renaming one
        /// changes what an existing scope list grants.
        /// </summary>
        public const string Logs = "logs", Settings = "settings", System = "system", Project = "project";
        public const string State = "state", Network = "network", Files = "files";
        /// <summary>
        /// Each new scope also has to be added to All, which is the only list of them and is also
        /// what Default hands out.
        /// </summary>
        public const string Screenshot = "screenshot", Actions = "actions";

        /// <summary>Every scope there is.</summary>
        public static readonly IReadOnlyList<string> All =
            [Logs, Settings, System, Project, State, Network, Files, Screenshot, Actions];

        /// <summary>What a session scoped by <i>nobody</i> gets: the full set.</summary>
        public static readonly IReadOnlyList<string> Default = All;
    }

    /// <summary>
    /// Every property has an initializer, so a bare new RemoteSessionOptions() means a 120-minute
    /// session over every scope, with "manual" permissions and no contact or note.
    /// </summary>
    public sealed class RemoteSessionOptions
    {
        /// <summary>A name for this device, so the history reads sensibly.</summary>
        public string Contact { get; init; } = "";

        /// <summary>Why they connected — shown to the user when the request arrives.</summary>
        public string Note { get; init; } = "";

        /// <summary>A support chat with this machine's own assistant.</summary>
        public bool AppChat { get; init; }

        /// <summary>What this device may see. Defaults to the broadest set.</summary>
        public IReadOnlyList<string> Scopes { get; init; } = RemoteScopes.Default;

        /// <summary>How long, in minutes. Defaults to <b>120</b>.</summary>
        public int TtlMinutes { get; init; } = 120;

        /// <summary>
        /// <c>"manual"</c> or <c>"full"</c> — whether the client asks before any tool call that
        /// would change something here, or runs it straight away.
        /// </summary>
        public string Permissions { get; init; } = "manual";
    }

    // ------------------------------------------------------------------ journal

    /// <summary>One thing the remote client asked the assistant to do, as recorded on this machine.</summary>
    public sealed class RemoteJournalEntry
    {
        /// <summary>
        /// DateTime.Now gives local time, unlike RemoteToolCallEvent.AtUtc, so the two records must
        /// not be compared without converting one.
        /// </summary>
        public DateTime At { get; init; } = DateTime.Now;
        /// <summary>
        /// Holds the name of the tool that was asked for; empty unless the creator sets it.
        /// </summary>
        public string Tool { get; init; } = "";

        /// <summary>A short, already-redacted description — never a file body or a message.</summary>
        public string Summary { get; init; } = "";

        /// <summary>What it returned, and how big that was. The <i>bytes</i> are not kept.</summary>
        public RemoteJournalOutcome Outcome { get; init; }

        /// <summary>
        /// No initializer, so Error stays null unless it is set.
        /// </summary>
        public string Error { get; init; }
        /// <summary>
        /// Size of what the tool returned, counted in bytes; only this count is kept, not the
        /// content.
        /// </summary>
        public int Bytes { get; init; }
    }

    /// <summary>
    /// One tool invocation the remote assistant made on this device — every call, allowed or refused.
    ///
    /// <para>Distinct from <see cref="RemoteJournalEntry"/>: this is a live feed of every tool the
    /// assistant invokes, so a slow or odd session can be traced to the exact call that is
    /// misbehaving.</para>
    /// </summary>
    /// <param name="Id">The call id; pairs the start with its finish.</param>
    /// <param name="Tool">The tool's name.</param>
    /// <param name="Args">A short, already-redacted rendering of the arguments — never a file body.</param>
    /// <param name="Finished">False while the call is still running.</param>
    /// <param name="Ok">Whether it finished without error.</param>
    /// <param name="AtUtc">When the event happened.</param>
    /// <param name="Declined">The call needed consent and did not get it. Distinct from <c>!Ok</c>, which is a tool that ran and <i>failed</i>.</param>
    public sealed record RemoteToolCallEvent(
        string Id, string Tool, string Args, bool Finished, bool Ok, DateTime AtUtc, bool Declined = false);

    /// <summary>
    /// A remote action awaiting acceptance, shown <b>on the machine itself</b>.
    /// </summary>
    public sealed class RemoteConsentRequest
    {
        /// <summary>
        /// Continuations run asynchronously, so an await on Decision does not resume inside Allow,
        /// Deny or Expire on the caller's thread, which may be the UI thread that handled the
        /// click.
        /// </summary>
        private readonly TaskCompletionSource<bool> _decision = new(TaskCreationOptions.RunContinuationsAsynchronously);

        /// <summary>
        /// The values are stored exactly as given and can never change after construction, so what
        /// the operator reads in Details is what they accept or refuse.
        /// </summary>
        public RemoteConsentRequest(string tool, RemoteAccessLevel level, string details)
        {
            // Tool is the name of the tool that wants to run, shown to the operator.
            Tool    = tool;
            // Level is the access level the action requires, checked against what the session has
            // been granted.
            Level   = level;
            // Details is not checked or shortened, so an empty string reaches the operator as it
            // is.
            Details = details;
        }

        /// <summary>
        /// Read-only, set once in the constructor.
        /// </summary>
        public string Tool { get; }

        /// <summary>
        /// Read-only, set once in the constructor.
        /// </summary>
        public RemoteAccessLevel Level { get; }

        /// <summary>What the action would do — enough for the operator's own judgement, so detailed.</summary>
        public string Details { get; }

        /// <summary>Completes when the operator accepts or rejects; false if it expires unanswered.</summary>
        public Task<bool> Decision => _decision.Task;

        /// <summary>
        /// TrySetResult makes the first answer final: a later Allow, Deny or Expire is ignored
        /// instead of throwing, and repeated clicks do no harm.
        /// </summary>
        public void Allow() => _decision.TrySetResult(true);
        /// <summary>
        /// A denial also completes Decision with false, the same value an expiry gives; only
        /// TimedOut tells the two apart.
        /// </summary>
        public void Deny()  => _decision.TrySetResult(false);

        /// <summary>
        /// True when the decision came from the <b>clock</b> rather than from a click — the action was
        /// refused because nobody accepted it in time, so <b>rejected</b> and <b>timed out</b> can be
        /// reported as different things.
        /// </summary>
        public bool TimedOut { get; private set; }

        /// <summary>Marks the request as having lapsed, and settles it as refused.</summary>
        public void Expire()
        {
            // Once a decision exists, expiry leaves it alone, so an Allow or Deny that won the
            // race keeps its result and TimedOut stays false.
            if (_decision.Task.IsCompleted) return;
            // TimedOut is set before the result is completed, so anything awaiting Decision
            // already sees it as true when it resumes after a lapse.
            TimedOut = true;
            _decision.TrySetResult(false);
        }
    }

    /// <summary>The outcome of anything the runtime can hand back to a remote client.</summary>
    public sealed record RemoteBundleResult(
        bool Ok, string Code, string Error, long Bytes, bool Unreachable = false,
        RemoteSendFailure Failure = RemoteSendFailure.None)
    {
        /// <summary>True when the failure was about the customer's <b>licence</b>.</summary>
        public bool NoLicense => Failure == RemoteSendFailure.NoLicense;
    }

    /// <summary>
    /// One step of reaching the diagnostics server — the result of a connectivity probe.
    /// </summary>
    /// <param name="Step">Which step this result describes.</param>
    /// <param name="Host">The host the step targeted; empty where the step has none.</param>
    /// <param name="Detail">A human-readable outcome — the error text when the step failed.</param>
    /// <param name="ElapsedMs">How long the step took.</param>
    /// <param name="Addresses">
    /// What <paramref name="Host"/> resolved to, or an empty string when the name did not resolve.
    /// </param>
    public sealed record RemoteLinkCheck(
        RemoteLinkStep Step, string Host, string Detail, long ElapsedMs, string Addresses = "");
}
