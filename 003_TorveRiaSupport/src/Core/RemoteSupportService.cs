/*
 * Runs the client side of a remote support session, reports crashes and sends diagnostic packages.
 * RunAsync keeps an outgoing WebSocket to a hub open until the session ends or expires,
 * reconnecting after drops. It sends a hello with the tool manifest, then passes each incoming
 * frame to HandleMessage. A "call" frame goes through a license check, the stop flag, a scope
 * lookup and the consent check before the tool runs; the result goes back as a "result" frame and
 * the outcome is added to a bounded journal. Chat is polled only while WatchChat subscriptions
 * exist and the session is live. Crash packages come from one lazily created preparer and are
 * measured, merged or sent through the hub. _lock guards state, chat and journal, and _sendLock
 * serializes writes to the socket.
 */
using System.Net.WebSockets;
using System.Text.Json;
using System.Text.Json.Nodes;
using TorveRia.Common.Interfaces.Remote;
using TorveRia.Common.Utils;
using TorveRia.Support.Diagnostics;
using Prism.Ioc;

namespace TorveRia.Support.Core;

/// <summary>
/// Удалённая поддержка клиента: исходящее WebSocket-соединение с хабом, переписка сеанса
/// и отчёты о сбоях.
/// </summary>
public sealed partial class RemoteSupportService : IRemoteSupportService, IDisposable
{
    /// <summary>Пауза между переподключениями, если связь оборвалась (хаб перезапустился).</summary>
    private static readonly TimeSpan ReconnectDelay = TimeSpan.FromSeconds(5);
    /// <summary>Период опроса переписки, пока вкладку чата кто-то смотрит.</summary>
    public static readonly TimeSpan ChatPollInterval = TimeSpan.FromSeconds(2);

    private static readonly NLog.Logger Log = NLog.LogManager.GetCurrentClassLogger();

    /// <summary>Потолок времени на один вызов инструмента: дольше — значит что-то зависло, а клиент ждёт.</summary>
    public static readonly TimeSpan ToolTimeout = TimeSpan.FromMinutes(5);

    public const int ChatTtlMinutes = 480;

    // Потолки вложений в одну реплику.
    public const int MaxAttachments = 5;
    /// <summary>
    /// 10 × 1024 × 1024 = 10,485,760 bytes; SendChatMessageAsync skips larger attachments without
    /// an error.
    /// </summary>
    public const long MaxAttachmentBytes = 10 * 1024 * 1024;

    /// <summary>
    /// Builds the manifest for the granted scopes and looks tools up by name within a scope set.
    /// </summary>
    private readonly RemoteToolRegistry _tools;
    private readonly HubClient _hub;
    /// <summary>
    /// Passed to tools, license checks and report builders.
    /// </summary>
    private readonly IContainerProvider _services;

    /// <summary>
    /// Guards _state, _chat, _journal and the start of the chat loop.
    /// </summary>
    private readonly object _lock = new();
    /// <summary>
    /// Keyed by message id, so ChatMessages lists messages in id order and a message that arrives
    /// again replaces the stored copy.
    /// </summary>
    private readonly SortedDictionary<long, RemoteChatMessage> _chat = new();

    private readonly SemaphoreSlim _chatPollLock = new(1, 1);
    private readonly List<RemoteJournalEntry> _journal = new();
    /// <summary>
    /// ClientWebSocket allows only one outstanding send, and tool calls run concurrently on
    /// Task.Run, so every write waits here.
    /// </summary>
    private readonly SemaphoreSlim _sendLock = new(1, 1);
    /// <summary>
    /// Separate from _lock, so the slow creation of the crash preparer never holds up state or chat
    /// readers.
    /// </summary>
    private readonly object _crashGate = new();
    /// <summary>
    /// Cancels the current connection loop; HandleMessage compares its token with the loop's token
    /// before it accepts an "end" frame.
    /// </summary>
    private CancellationTokenSource? _cts;
    private Task? _loop;
    private HubClient.CreatedSession? _session;
    /// <summary>
    /// Non-null only while a connected socket is in use; SendAsync(message) reads it, and RunAsync
    /// clears it before disposing the socket.
    /// </summary>
    private ClientWebSocket? _ws;
    /// <summary>
    /// Granted access scopes. An empty array means no live access, and HandleAllowedCallAsync uses
    /// that to tell "not yet granted" apart from "not allowed".
    /// </summary>
    private string[] _scopes = [];
    private RemoteSupportState _state;
    /// <summary>
    /// Written by StopAsync, Dispose and the hub's "end" frame, and read by loops on other threads,
    /// hence volatile.
    /// </summary>
    private volatile bool _endRequested;
    private readonly SemaphoreSlim _statusLock = new(1, 1);
    private Diagnostics.CrashReportPreparer? _crashReports;
    /// <summary>
    /// Replaced only by a non-empty reason; MarkChatEnded copies it into ChatStatus.
    /// </summary>
    private volatile string _endReason = "";
    public RemoteSupportAvailability Availability { get; private set; } = new(null, "", 0);

    /// <summary>
    /// Holds only "auto" or "manual", because SetPermissionsModeAsync normalizes any other input to
    /// "manual".
    /// </summary>
    private volatile string _permissionsMode = "manual";

    public RemoteSupportService(RemoteToolRegistry tools, HubClient hub, IContainerProvider services)
    {
        _tools = tools;
        _hub   = hub;
        _services = services;
    }

    /// <summary>
    /// Reads and writes go through _lock. Setting the current value again does nothing, so it
    /// writes no debug line and raises no event.
    /// </summary>
    public RemoteSupportState State
    {
        get { lock (_lock) { return _state; } }
        private set
        {
            lock (_lock)
            {
                if (_state == value) return;
                SupportDebugLog.Write("state", $"сеанс {_session?.Id}: {_state} → {value}");
                _state = value;
            }
            // Raised after the lock is released, so handlers do not run while other threads wait
            // on _lock.
            StateChanged?.Invoke(this, EventArgs.Empty);
        }
    }

    public string? Code          => _session?.Code;
    public string? TelegramUrl   => _session?.TelegramUrl;
    public bool    Automatic     => _session?.Automatic ?? false;
    public bool AppChat { get; private set; }
    /// <summary>
    /// Converted to local time for display only; RunAsync compares the raw value with
    /// DateTime.UtcNow.
    /// </summary>
    public DateTime? ExpiresAt   => _session is null ? null : _session.ExpiresAt.ToLocalTime();
    public string? LastError     { get; private set; }
    public IReadOnlyList<string> Scopes => _scopes;

    /// <summary>
    /// Copies the list under the lock, so callers can enumerate the result while new entries are
    /// appended.
    /// </summary>
    public IReadOnlyList<RemoteJournalEntry> Journal { get { lock (_lock) return _journal.ToArray(); } }

    public IReadOnlyList<RemoteChatMessage> ChatMessages { get { lock (_lock) return _chat.Values.ToArray(); } }

    public event EventHandler? StateChanged;
    public event EventHandler? ChatChanged;
    public event EventHandler<RemoteJournalEntry>? JournalAppended;
    public event EventHandler<RemoteConsentRequest>? ConsentRequested;
    public RemoteChatStatus ChatStatus { get; private set; } = RemoteChatStatus.None;
    /// <summary>
    /// With no handler, AskConsentAsync refuses, so tools that change things never run; read-only
    /// tools skip consent unless ConfirmReads is set and a handler exists.
    /// </summary>
    public bool HasConsentHandler => ConsentRequested is not null;

    /// <summary>
    /// Number of undisposed ChatWatcher objects, changed only through Interlocked.
    /// </summary>
    private int _chatWatchers;
    private Task? _chatLoop;
    private CancellationTokenSource? _chatCts;

    // Инструмент, который выполняется прямо сейчас.
    private volatile string? _activeTool;

    public event EventHandler? ActiveToolChanged;

    /// <summary>
    /// Клиент остановил ответ кнопкой «Стоп»: новые действия не начинаем.
    /// Сбрасывается в ResetChat.
    /// </summary>
    internal bool ReplyStopped => _replyStopped;

    internal const string UserDeniedError = "пользователь отклонил";

    /// <summary>
    /// Sent to the hub as the error text of every call refused after the client pressed Stop.
    /// </summary>
    internal const string ReplyStoppedError = "клиент остановил этот ответ кнопкой «Стоп»: не продолжай действия, коротко ответь и жди нового вопроса";

    /// <summary>Сеанс жив: подключается, подключён или переподключается.</summary>
    private bool SessionLive
    {
        get
        {
            // Reads State once, so all three comparisons see the same value.
            var s = State;
            return s is RemoteSupportState.Connecting or RemoteSupportState.Connected or RemoteSupportState.Reconnecting;
        }
    }

    /// <summary>Подписка на опрос переписки: пока подписка жива, переписка тянется с хаба.</summary>
    public IDisposable WatchChat()
    {
        // Increments before EnsureChatPolling so its watcher check counts this subscriber;
        // disposing the returned object decrements, and the loop stops at its next check.
        Interlocked.Increment(ref _chatWatchers);
        EnsureChatPolling();
        return new ChatWatcher(this);
    }

    /// <summary>Реплика клиента в переписку сеанса: уходит на хаб, затем переписка перечитывается.</summary>
    public async Task<RemoteChatMessage> SendChatMessageAsync(string text,
        CancellationToken ct)
    {
        // Captures the session once, so a concurrent replacement cannot mix two sessions within
        // one send.
        var session = _session;
        if (session is null || !SessionLive) throw new InvalidOperationException("сеанс не открыт");

        // Whitespace-only text trims to empty and is rejected before any hub request.
        text = text.Trim();
        if (text.Length == 0) throw new ArgumentException("пустая реплика", nameof(text));

        var message = await _hub.SendMessageAsync(session, text, ct);

        // Stores the hub's copy under its id; a later poll that returns the same id overwrites it.
        lock (_lock)
            _chat[message.Id] = message;
        ChatChanged?.Invoke(this, EventArgs.Empty);

        // Не ждём опроса: ответ может прийти нескоро.
        _ = PollChatAsync(session, CancellationToken.None);
        return message;
    }
    public string? ActiveTool => _activeTool;

    private void SetActiveTool(string? tool)
    {
        // A repeated value raises no event, so clearing an already empty tool stays silent.
        if (_activeTool == tool) return;
        _activeTool = tool;
        ActiveToolChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Volatile because tool-call tasks on other threads read it through ReplyStopped.
    /// </summary>
    private volatile bool _replyStopped;

    /// <summary>Кнопка «Стоп» в чате: останавливает текущий ответ на хабе.</summary>
    public async Task<bool> CancelChatReplyAsync(CancellationToken ct)
    {
        var session = _session;
        // No live session: returns false and leaves the stop flag untouched.
        if (session is null || !SessionLive) return false;

        // Флаг ставим до запроса: вызовы в очереди уже не должны начаться.
        _replyStopped = true;
        // The flag stays set even if the hub request fails, so queued calls are still refused.
        try { return await _hub.CancelReplyAsync(session, ct); }
        catch (Exception e) when (e is HttpRequestException or OperationCanceledException && !ct.IsCancellationRequested)
        {
            Log.Info("Remote support: reply cancel failed ({0})", e.Message);
            return false;
        }
    }

    /// <summary>Новый сеанс: прежняя переписка не нужна.</summary>
    private void ResetChat()
    {
        // Chat, status and the stop flag are reset first, and then a single ChatChanged is raised.
        lock (_lock) _chat.Clear();
        ChatStatus = RemoteChatStatus.None;
        _replyStopped = false;
        ChatChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>Запускает опрос переписки, если его ещё нет, есть наблюдатели и сеанс жив.</summary>
    private void EnsureChatPolling()
    {
        HubClient.CreatedSession session;
        CancellationToken ct;

        lock (_lock)
        {
            // A loop that is still running is kept; a finished one may be replaced.
            if (_chatLoop is { IsCompleted: false }) return;

            if (_chatWatchers <= 0 || !SessionLive || _session is null) return;

            // Safe to dispose at this point because the check above proved the loop that used this
            // source has completed.
            _chatCts?.Dispose();

            _chatCts = new CancellationTokenSource();
            session = _session;
            ct = _chatCts.Token;
            // The session and token are captured inside the lock, so this loop stays tied to this
            // session even if _session changes later.
            _chatLoop = Task.Run(() => ChatLoopAsync(session, ct), ct);
        }
    }

    /// <summary>Тянет переписку с хаба, пока вкладку смотрят и сеанс жив.</summary>
    private async Task ChatLoopAsync(HubClient.CreatedSession session, CancellationToken ct)
    {
        try
        {
            // Stops on cancellation, when no watchers remain, when the session is no longer live,
            // or when another session has replaced this one.
            while (!ct.IsCancellationRequested
                   && _chatWatchers > 0
                   && SessionLive
                   && _session?.Id == session.Id)
            {
                await PollChatAsync(session, ct);
                // On cancellation Task.Delay throws OperationCanceledException; it is caught below
                // so that MarkChatEnded still runs.
                await Task.Delay(ChatPollInterval, ct);
            }
        }
        catch (OperationCanceledException) { }

        // Also runs after a normal exit; it does nothing unless this session is still current and
        // no longer live.
        MarkChatEnded(session);
    }

    /// <summary>Помечает переписку завершённой, когда сеанс закончился.</summary>
    private void MarkChatEnded(HubClient.CreatedSession session)
    {
        // Leaves the status alone if the session was replaced or is still live, because an ended
        // chat must only reflect the current session.
        if (_session?.Id != session.Id || SessionLive) return;
        // Already marked ended with the same reason: skip, so repeated calls raise no duplicate
        // ChatChanged.
        if (!ChatStatus.Live && ChatStatus.State == "ended" && ChatStatus.EndReason == _endReason) return;

        ChatStatus = ChatStatus with { Live = false, State = "ended", EndReason = _endReason };
        ChatChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>Номер, после которого спрашивать переписку: не дальше первой неотвеченной реплики.</summary>
    public static long ChatAfter(IEnumerable<RemoteChatMessage> messages)
    {
        long read = 0, unanswered = long.MaxValue;
        foreach (var m in messages)
        {
            if (m.Id > read) read = m.Id;
            if (!m.Done && m.Id < unanswered) unanswered = m.Id;
        }
        return unanswered == long.MaxValue ? read : Math.Min(read, unanswered - 1);
    }

    /// <summary>Папка пакетов отчётов в логах.</summary>
    public static string ReportsDir() => Path.Combine(RemotePaths.LogsDir(), "reports");

    /// <summary>Сборщик пакетов о сбоях, создаётся при первом обращении.</summary>
    internal Diagnostics.CrashReportPreparer CrashReports
    {
        get
        {
            lock (_crashGate)
            {
                // ??= under _crashGate creates the preparer once. Its builder delegate closes over
                // _tools and _services.
                return _crashReports ??= new Diagnostics.CrashReportPreparer(
                    ReportsDir(),
                    (path, crashes, dumps, dumpOnly, progress, ct)
                        => Diagnostics.SupportReport.BuildCrashFileAsync(
                            path, _tools, _services, crashes, dumps, dumpOnly, progress, ct, null),
                    null);
            }
        }
    }

    /// <summary>Готовит пакет о сбое заранее, пока показан экран отправки.</summary>
    public Task PrepareCrashReport(IReadOnlyList<UnsentCrash> crashes)
    {
        if (crashes is null || crashes.Count == 0) return Task.CompletedTask;
        try
        {
            // The continuation completes normally however the prepare ends, so callers never see
            // its failure or cancellation.
            return CrashReports.Prepare(crashes, false).Task.ContinueWith(_ => { }, TaskScheduler.Default);
        }
        catch (Exception e)
        {
            Log.Warn(e, "Crash report: prepare failed to start");
            return Task.CompletedTask;
        }
    }

    /// <summary>Клиент отказался отправлять: пакет больше не нужен.</summary>
    public void DiscardCrashReport(IReadOnlyList<UnsentCrash> crashes)
    {
        if (crashes is null || crashes.Count == 0) return;
        try { CrashReports.Discard(crashes); }
        catch (Exception e) { Log.Warn(e, "Crash report: discard failed"); }
    }

    /// <summary>Размеры пакета о сбое по разделам.</summary>
    public async Task<IReadOnlyDictionary<string, long>?> CrashReportSizesAsync(
        IReadOnlyList<UnsentCrash> crashes)
    {
        if (crashes is null || crashes.Count == 0) return null;
        try
        {
            // Раздел system у всех сбоев общий: считаем его один раз, по максимуму.
            var sum = new Dictionary<string, long>();
            long systemMax = 0;
            foreach (var c in crashes)
            {
                // Each crash is prepared on its own and awaited one at a time, so its package can
                // be measured separately.
                var report = await CrashReports.Prepare([c], false).Task.ConfigureAwait(false);
                // MeasureZip runs on the thread pool, off the caller's context.
                var parts = await Task.Run(() => Diagnostics.SupportReport.MeasureZip(report.Path)).ConfigureAwait(false);
                foreach (var (name, bytes) in parts) sum[name] = (sum.TryGetValue(name, out var v) ? v : 0) + bytes;
                if (parts.TryGetValue("system", out var s)) systemMax = Math.Max(systemMax, s);
            }
            // Two crashes with system parts of 300 and 320 add up to 620; system is set to 320,
            // and total drops by 300 if a "total" entry exists.
            if (crashes.Count > 1 && sum.TryGetValue("system", out var total) && total > systemMax)
            {
                sum["system"] = systemMax;
                // Math.Max keeps the adjusted total from going below zero.
                if (sum.TryGetValue("total", out var fattened)) sum["total"] = Math.Max(0L, fattened - (total - systemMax));
            }
            return sum;
        }
        catch (Exception e)
        {
            // Any failure while measuring returns null instead of partial sizes.
            Log.Info("Crash report sizes unavailable: {0}", e.Message);
            return null;
        }
    }

    /// <summary>Пакет отправлен: сборщик может его убрать.</summary>
    private void OnPreparedSent(Diagnostics.PreparedReport prepared)
    {
        try { CrashReports.MarkSent(prepared); }
        catch (Exception e) { Log.Warn(e, "Crash report: post-send cleanup failed"); }
    }

    /// <summary>При запуске готовит пакеты для неотправленных сбоев.</summary>
    public async Task ProcessCrashReportsAtStartupAsync(CancellationToken ct)
    {
        var preparer = CrashReports;
        // Cleanup runs both before and after the preparation pass.
        preparer.Cleanup();

        // The count of deleted legacy pending dumps is only logged.
        var dropped = PendingDumpStore.DeleteLegacy();
        if (dropped > 0) Log.Info("Crash dumps: {0} pending dump follow-up(s) from an older version dropped — no follow-ups anymore", dropped);

        foreach (var crash in UnsentCrashStore.List())
        {
            ct.ThrowIfCancellationRequested();
            try
            {
                // WaitAsync(ct) only stops the wait; Prepare itself receives no token here.
                await preparer.Prepare([crash], false).Task.WaitAsync(ct);
            }
            catch (OperationCanceledException) { throw; }
            catch (Exception e)
            {
                Log.Warn(e, "Crash report for unsent crash {0} failed", crash.ProcessId);
            }
        }

        preparer.Cleanup();
    }

    /// <summary>Неотправленные сбои с размером готового пакета и сроком хранения.</summary>
    public IReadOnlyList<UnsentCrashInfo> UnsentCrashInfos()
    {
        var preparer = CrashReports;
        // Builds one info per stored crash, with the preparer's stored size for its process id and
        // the store's expiry time.
        return UnsentCrashStore.List()
            .Select(c => new UnsentCrashInfo(c, preparer.StoredBytes(c.ProcessId), UnsentCrashStore.ExpiresUtc(c)))
            .ToArray();
    }

    public bool HasActiveLicense => RemoteLicenseCredentials.IsActive(_services);

    public async Task<RemoteLinkCheck> CheckLinkAsync(CancellationToken ct)
    {
        var check = await _hub.CheckLinkAsync(ct);
        // The step is logged as its integer value.
        Log.Info("Support link check: {0} host={1} addresses={2} {3} ms — {4}",
            (int)check.Step, check.Host, check.Addresses, check.ElapsedMs, check.Detail);
        return check;
    }

    private async Task MonitorAvailabilityAsync(CancellationToken ct)
    {
        // Re-checks availability every 5 seconds. Cancellation surfaces from Task.Delay as
        // OperationCanceledException, which RunAsync swallows when it awaits this task.
        while (!ct.IsCancellationRequested)
        {
            await RefreshAvailabilityAsync(ct);
            await Task.Delay(TimeSpan.FromSeconds(5), ct);
        }
    }

    /// <summary>Завершает сеанс: хабу уходит «end», соединение закрывается.</summary>
    public Task StopAsync(string reason)
    {
        // Fields are captured first because the state change below and the loops may clear or
        // replace them.
        var session = _session;
        var cts = _cts;
        var loop = _loop;
        var ws = _ws;

        // The end flag is set before State becomes None, so loops that see the state change also
        // see the end request.
        _endRequested = true;
        // An empty reason keeps any earlier reason.
        if (reason.Length > 0) _endReason = reason;
        _liveSince = null;
        // State must no longer be live before MarkChatEnded, which does nothing for a live
        // session.
        State = RemoteSupportState.None;
        if (session is not null) MarkChatEnded(session);

        // State is already None when this returns; the task covers only the notification and the
        // wait for the loop to end.
        return NotifyHubOfStopAsync(session, cts, loop, ws, reason);
    }

    private async Task NotifyHubOfStopAsync(HubClient.CreatedSession? session,
        CancellationTokenSource? cts, Task? loop, ClientWebSocket? ws, string? reason)
    {
        // The "end" frame is attempted only on an open socket and is limited to 2 seconds; send
        // errors are ignored because the HTTP end below also informs the hub.
        if (ws is { State: WebSocketState.Open })
        {
            using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(2));
            try
            {
                await SendAsync(ws, new JsonObject
                {
                    ["t"] = "end",
                    ["reason"] = reason,
                }, timeout.Token);
            }
            catch (Exception) { }
        }

        // Cancelled only after the frame is sent, because ending the connection loop makes
        // RunAsync dispose the socket.
        cts?.Cancel();

        if (session is not null)
        {
            // Uses CancellationToken.None so the HTTP end is not cut short by the cancellation
            // above.
            try { await _hub.EndSessionAsync(session, CancellationToken.None); }
            catch (Exception e) { Log.Info("Remote support: could not notify hub of stop ({0})", e.Message); }
        }

        if (loop is not null)
        {
            // Awaits the connection loop and ignores its exceptions, so the returned task
            // completes only once the loop has finished.
            try { await loop; } catch (Exception) { }
        }
    }

    /// <summary>
    /// Держит соединение с хабом, пока сеанс жив; при обрыве переподключается.
    /// </summary>
    private async Task RunAsync(HubClient.CreatedSession session, CancellationToken ct)
    {
        // The linked source stops monitoring either with ct or in the finally block below.
        using var monitoring = CancellationTokenSource.CreateLinkedTokenSource(ct);
        var monitor = MonitorAvailabilityAsync(monitoring.Token);
        var uri = _hub.AgentSocketUri(session.WsPath);
        // 64 KiB receive buffer, reused across reconnects; longer messages arrive in several
        // reads.
        var buffer = new byte[64 * 1024];

        try
        {
        // Runs until cancellation, an end request, or session expiry, with the expiry compared
        // against UTC.
        while (!ct.IsCancellationRequested && !_endRequested && DateTime.UtcNow < session.ExpiresAt)
        {
            var ws = new ClientWebSocket();
            // Each new socket carries the session token as a bearer header; keep-alive pings are
            // sent every 20 seconds.
            ws.Options.SetRequestHeader("Authorization", "Bearer " + session.Token);
            ws.Options.KeepAliveInterval = TimeSpan.FromSeconds(20);

            try
            {
                using var connectTimeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
                // Connecting is limited to 20 seconds. That timeout throws
                // OperationCanceledException while ct is not cancelled, so the second catch
                // handles it as a reconnect.
                connectTimeout.CancelAfter(TimeSpan.FromSeconds(20));
                await ws.ConnectAsync(uri, connectTimeout.Token);
                // Published only after the connect succeeds, so SendAsync(message) finds a usable
                // socket.
                _ws = ws;

                // Сеанс завершили или заменили, пока шло подключение: hello не шлём.
                if (_endRequested || _session?.Id != session.Id)
                {
                    // Returning still runs both finally blocks: the socket is disposed, and the
                    // state is reset only if this session is still current.
                    return;
                }

                State = RemoteSupportState.Connected;
                // The hello carries the manifest filtered by the current scopes and uses the
                // socket just published in _ws.
                await SendAsync(new JsonObject { ["t"] = "hello", ["manifest"] = _tools.Manifest(_scopes) }, ct);
                await FlushLiveNoteAsync(ct);

                // Returns when the hub closes or the socket is no longer open, and throws on
                // socket errors.
                await ReceiveLoopAsync(ws, buffer, ct);
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                break;
            }
            catch (Exception e) when (e is WebSocketException or OperationCanceledException or IOException or InvalidOperationException)
            {
                if (_endRequested) break;
                LastError = e.Message;
                Log.Info("Remote support: connection lost ({0}), reconnecting", e.Message);
            }
            finally
            {
                // _ws is cleared before the socket is disposed, so concurrent senders get "no
                // connection" rather than a disposed socket.
                _ws = null;
                ws.Dispose();
            }

            if (_endRequested || ct.IsCancellationRequested) break;

            // Сеанс уже заменён новым: его состоянием ведает его собственный цикл.
            if (_session?.Id != session.Id) break;

            // The journal entry is written only on the first drop of a series; repeated failed
            // reconnects add nothing.
            if (State != RemoteSupportState.Reconnecting)
            {
                State = RemoteSupportState.Reconnecting;
                Append(new RemoteJournalEntry { Tool = "session", Summary = "связь с хабом потеряна, переподключение", Outcome = RemoteJournalOutcome.Info });
            }

            // A cancelled delay ends the loop.
            try { await Task.Delay(ReconnectDelay, ct); } catch (OperationCanceledException) { break; }
        }
        }
        finally
        {
            monitoring.Cancel();
            // The monitor is stopped and awaited; its cancellation is swallowed.
            try { await monitor; } catch (OperationCanceledException) { }

            // "Expired" is journaled only if nobody asked to end the session.
            if (!_endRequested && DateTime.UtcNow >= session.ExpiresAt)
                Append(new RemoteJournalEntry { Tool = "session", Summary = "срок сеанса истёк", Outcome = RemoteJournalOutcome.Info });

            // Only the current session's state is reset, so a replaced session does not clear its
            // successor's state.
            if (_session?.Id == session.Id) State = RemoteSupportState.None;
            MarkChatEnded(session);
        }
    }

    private async Task ReceiveLoopAsync(ClientWebSocket ws, byte[] buffer, CancellationToken ct)
    {
        using var ms = new MemoryStream();

        while (ws.State == WebSocketState.Open && !ct.IsCancellationRequested)
        {
            // The stream is reset for each message; frames of one message are appended until
            // EndOfMessage.
            ms.SetLength(0);
            WebSocketReceiveResult r;
            do
            {
                r = await ws.ReceiveAsync(new ArraySegment<byte>(buffer), ct);
                if (r.MessageType == WebSocketMessageType.Close)
                {
                    // A close frame is recorded as an error only if nobody asked to end.
                    if (!_endRequested) LastError = RemoteSupportText.HubClosed;
                    return;
                }
                ms.Write(buffer, 0, r.Count);
                // A message above 4 MiB throws WebSocketException, which RunAsync treats as a lost
                // connection.
                if (ms.Length > 4 * 1024 * 1024) throw new WebSocketException("message too large");
            } while (!r.EndOfMessage);

            // GetBuffer avoids a copy; the length argument limits decoding to the bytes actually
            // written.
            var text = System.Text.Encoding.UTF8.GetString(ms.GetBuffer(), 0, (int)ms.Length);
            SupportDebugLog.Write("ws-in", text);
            // Runs on the receive loop; calls are handed off to tasks, so reading continues while
            // tools run.
            HandleMessage(text, ct);
        }
    }

    /// <summary>
    /// Sent as the error text when a tool exists but no scopes have been granted yet.
    /// </summary>
    internal const string NoLiveSessionError = "области доступа агента ещё не выданы (программа подключается): этот инструмент сейчас недоступен. Повторите remote_tools позже. Не просите клиента ставить галочки или открывать окно «Удалённая поддержка» — их нет: смотреть программу можно всегда, действия клиент подтверждает кнопкой «Разрешить» в чате.";

    // Заметка о смене областей доступа: уходит при ближайшем соединении с хабом.
    private string? _pendingLiveNote;

    private void HandleMessage(string message, CancellationToken ct)
    {
        JsonDocument doc;
        // Text that is not valid JSON is dropped silently.
        try { doc = JsonDocument.Parse(message); }
        catch (JsonException) { return; }

        using (doc)
        {
            var root = doc.RootElement;
            // Frames with an unknown or missing "t" fall through and are ignored.
            switch (JsonOut.Str(root, "t", ""))
            {
                case "call":
                {
                    var id = JsonOut.Str(root, "id", "");
                    var tool = JsonOut.Str(root, "tool", "");
                    // args are cloned because the document is disposed when this block ends while
                    // the call task still runs; a missing or non-object value becomes an empty
                    // object.
                    var args = root.TryGetProperty("args", out var a) && a.ValueKind == JsonValueKind.Object
                        ? a.Clone()
                        : JsonDocument.Parse("{}").RootElement;
                    // Each call runs on its own task with the connection token, so several calls
                    // can be in flight at once.
                    _ = Task.Run(() => HandleCallAsync(id, tool, args, ct), ct);
                    break;
                }

                case "end":
                    // Конец принимаем только для текущего соединения.
                    if (_cts is null || _cts.Token != ct) break;
                    var reason = JsonOut.Str(root, "reason", "");
                    // The reason is stored only if it is non-empty.
                    if (reason is { Length: > 0 }) _endReason = reason!;
                    _endRequested = true;
                    Append(new RemoteJournalEntry { Tool = "session", Summary = "сеанс завершён поддержкой: " + JsonOut.Str(root, "reason", ""), Outcome = RemoteJournalOutcome.Info });
                    // Cancels the connection loop; RunAsync then breaks out without reconnecting.
                    _cts?.Cancel();
                    break;
            }
        }
    }

    internal async Task HandleCallAsync(string id, string toolName, JsonElement args, CancellationToken ct)
    {
        // The license is checked before everything else, including the stop flag.
        if (!HasActiveLicense)
        {
            await ReplyErrorAsync(id, "Для удалённой поддержки нужна активная лицензия.", ct);
            return;
        }

        await HandleLicensedCallAsync(id, toolName, args, ct);
    }

    /// <summary>Вызов инструмента после проверки лицензии.</summary>
    internal async Task HandleLicensedCallAsync(string id, string toolName, JsonElement args, CancellationToken ct)
    {
        // The journal summary holds at most 160 characters of the arguments, and the observer copy
        // holds at most 2000.
        var summary = toolName + " " + JsonOut.Cap(args.GetRawText(), 160);
        var observed = new ObservedCall(this, id, toolName, JsonOut.Cap(args.GetRawText(), 2000));
        bool ok = false;

        try
        {
            ok = await HandleObservedCallAsync(observed, summary, args, ct);
        }
        finally
        {
            // Finish runs in finally, so observers get a finished event even when the call throws;
            // ok is false in that case.
            observed.Finish(ok);
        }
    }

    public event EventHandler<RemoteToolCallEvent>? ToolCallObserved;

    private void RaiseCall(string id, string tool, string args, bool finished, bool ok, bool declined = false)
    {
        // Observer exceptions are logged rather than thrown, so a failing handler cannot abort the
        // tool call.
        try { ToolCallObserved?.Invoke(this, new RemoteToolCallEvent(id, tool, args, finished, ok, DateTime.UtcNow, declined)); }
        catch (Exception e) { Log.Warn(e, "Remote support: call observer failed"); }
    }

    private async Task<bool> HandleObservedCallAsync(ObservedCall call, string summary, JsonElement args, CancellationToken ct)
    {
        var id = call.Id;
        var toolName = call.Tool;

        // Ответ остановлен клиентом: новые вызовы не выполняем.
        if (ReplyStopped)
        {
            // A stopped reply refuses the call before the active tool is set and before any
            // consent prompt.
            await ReplyErrorAsync(id, ReplyStoppedError, ct);
            Append(new RemoteJournalEntry { Tool = toolName, Summary = summary, Outcome = RemoteJournalOutcome.Declined, Error = "ответ остановлен клиентом" });
            return false;
        }

        // The active tool is set around the whole call, including the consent wait, and cleared in
        // finally.
        SetActiveTool(toolName);
        try
        {
            return await HandleAllowedCallAsync(call, summary, args, ct);
        }
        finally
        {
            SetActiveTool(null);
        }
    }

    private async Task<bool> HandleAllowedCallAsync(ObservedCall call, string summary, JsonElement args, CancellationToken ct)
    {
        var id = call.Id;
        var toolName = call.Tool;
        var tool = _tools.Find(toolName, _scopes);

        // The tool is missing from the granted scopes, none are granted, and it exists among all
        // scopes: the hub is told to retry later and AccessRequested is raised.
        if (tool is null && _scopes.Length == 0
            && _tools.Find(toolName, RemoteScopes.All) is not null)
        {
            await ReplyErrorAsync(id, NoLiveSessionError, ct);
            Append(new RemoteJournalEntry { Tool = toolName, Summary = summary, Outcome = RemoteJournalOutcome.Declined, Error = "живой сеанс не начат" });
            RaiseAccessRequested(toolName);
            return false;
        }

        // Otherwise the name is either unknown or outside the granted scopes, and both give the
        // same error.
        if (tool is null)
        {
            await ReplyErrorAsync(id, "инструмент недоступен: нет такого или клиент не разрешил эту область", ct);
            Append(new RemoteJournalEntry { Tool = toolName, Summary = summary, Outcome = RemoteJournalOutcome.Declined, Error = "область не разрешена" });
            return false;
        }

        // Изменения — только с подтверждения клиента; чтение — если включено ConfirmReads и есть кому спросить.
        if (tool.Level != RemoteAccessLevel.Read || ConfirmReads && HasConsentHandler)
        {
            if (!await AskConsentAsync(tool, args, ct))
            {
                // Declined is passed on to the observer through Finish.
                call.Declined = true;
                await ReplyErrorAsync(id, UserDeniedError, ct);
                Append(new RemoteJournalEntry { Tool = toolName, Summary = summary, Outcome = RemoteJournalOutcome.Declined, Error = "отклонено клиентом" });
                return false;
            }
        }

        // The observer's start event fires only after consent, so refused calls produce a finished
        // event without a start.
        call.Start();
        try
        {
            using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
            // The linked source adds the 5-minute ToolTimeout to the connection token.
            timeout.CancelAfter(ToolTimeout);

            var result = await tool.InvokeAsync(args, NewContext(), timeout.Token);
            // The result is sent with the connection token, not the timeout, so a slow tool does
            // not cancel its own reply.
            await SendAsync(new JsonObject
            {
                ["t"] = "result",
                ["id"] = id,
                ["ok"] = true,
                ["content"] = result.Content,
                ["mime"] = result.Mime,
            }, ct);

            Append(new RemoteJournalEntry { Tool = toolName, Summary = summary, Outcome = RemoteJournalOutcome.Ok, Bytes = System.Text.Encoding.UTF8.GetByteCount(result.Content) });
            return true;
        }
        catch (Exception e) when (e is not OperationCanceledException || !ct.IsCancellationRequested)
        {
            // The hub receives one wording of the error and the journal another.
            var error = e is OperationCanceledException ? "инструмент не уложился в отведённое время" : e.Message;
            Log.Warn(e, "Remote support: tool {0} failed", toolName);
            await ReplyErrorAsync(id, error, ct);
            var journalError = e is OperationCanceledException ? RemoteSupportText.ToolTimedOut : e.Message;
            Append(new RemoteJournalEntry { Tool = toolName, Summary = summary, Outcome = RemoteJournalOutcome.Error, Error = journalError });
            return false;
        }
    }

    /// <summary>Передаёт запрос подтверждения в интерфейс и ждёт ответа; отмена → отказ (fail-closed).</summary>
    private async Task<bool> AskConsentAsync(IRemoteTool tool, JsonElement args, CancellationToken ct)
    {
        // The handler is read once; with no subscriber the call is refused.
        var handler = ConsentRequested;
        if (handler is null) return false;

        string details;
        // If building the details throws, the exception text is shown as the details.
        try { details = tool.ConsentDetails(args); }
        catch (Exception e) { details = e.Message; }

        var request = new RemoteConsentRequest(tool.Name, tool.Level, details);
        // A handler that throws means refusal, so the method fails closed.
        try { handler(this, request); }
        catch (Exception e)
        {
            Log.Warn(e, "Remote support: consent handler failed");
            return false;
        }

        // On cancellation the request is expired and the call refused. Otherwise the completed
        // decision is awaited again for its value.
        try { await request.Decision.WaitAsync(ct); }
        catch (OperationCanceledException) { request.Expire(); return false; }
        return await request.Decision;
    }

    private RemoteToolContext NewContext()
    {
        // The upload callback is bound to the session captured here; with no session the context
        // gets null.
        var session = _session;
        return new RemoteToolContext(_services, session is null ? null
            : (stream, name, kind, mime, token) => _hub.UploadSessionFileAsync(
                session.Id, session.Token, stream, name, kind, mime, token), _tools, _scopes);
    }

    private Task ReplyErrorAsync(string id, string error, CancellationToken ct) => SendAsync(new JsonObject
    {
        ["t"] = "result",
        ["id"] = id,
        ["ok"] = false,
        ["error"] = error,
    }, ct);

    private Task SendAsync(JsonObject message, CancellationToken ct)
        => SendAsync(_ws, message, ct);

    private async Task SendAsync(ClientWebSocket? ws, JsonObject message, CancellationToken ct)
    {
        // Throws InvalidOperationException when there is no open socket; callers such as RunAsync
        // and SendEventAsync catch that type.
        if (ws is null || ws.State != WebSocketState.Open) throw new InvalidOperationException("соединения с хабом нет");

        // The message is serialized before waiting on the lock, so only the socket write is
        // serialized.
        var text = message.ToJsonString(JsonOut.Options);
        SupportDebugLog.Write("ws-out", text);
        var bytes = System.Text.Encoding.UTF8.GetBytes(text);

        await _sendLock.WaitAsync(ct);
        try { await ws.SendAsync(new ArraySegment<byte>(bytes), WebSocketMessageType.Text, true, ct); }
        finally { _sendLock.Release(); }
    }

    private void Append(RemoteJournalEntry entry)
    {
        lock (_lock)
        {
            _journal.Add(entry);
            // Keeps the 2000 newest entries; on the 2001st add, the oldest one is removed.
            if (_journal.Count > 2000) _journal.RemoveRange(0, _journal.Count - 2000);
        }

        // Raised outside the lock, after the entry is stored.
        JournalAppended?.Invoke(this, entry);
    }

    public Task<RemoteBundleResult> SendDiagnosticsAsync(string? contact, string? note, IProgress<string>? progress, CancellationToken ct)
        => Diagnostics.DiagnosticsBundle.BuildAndSendAsync(_tools, _hub, _services, contact, note, progress, ct);

    public void Dispose()
    {
        // Signals and cancels the loops but does not wait for them to finish.
        _endRequested = true;
        _cts?.Cancel();
        _chatCts?.Cancel();

        _ws?.Dispose();
    }

    /// <summary>Активный сеанс, как его показывают другим частям программы; нет сеанса — null.</summary>
    public string? SessionId => SessionLive ? _session?.Id : null;

    /// <summary>Сеанс жив и клиент выдал хотя бы одну область доступа.</summary>
    public bool LiveAccess => SessionLive && _scopes.Length > 0;

    /// <summary>Когда выдан живой доступ Люми.</summary>
    public DateTime? LiveSince => LiveAccess ? _liveSince : null;

    private DateTime? _liveSince;

    /// <summary>Отправляет отложенную заметку о доступе, если она есть.</summary>
    private async Task FlushLiveNoteAsync(CancellationToken ct)
    {
        // Read with a volatile read because the note may be replaced from another thread.
        var note = Volatile.Read(ref _pendingLiveNote);
        if (note is null) return;

        await SendAsync(new JsonObject { ["t"] = "note", ["text"] = note }, ct);

        // Снимаем, только если за это время заметку не заменили.
        Interlocked.CompareExchange(ref _pendingLiveNote, null, note);
    }

    private void RaiseStateChanged() => StateChanged?.Invoke(this, EventArgs.Empty);

    private void RaiseAccessRequested(string tool)
    {
        // Handler exceptions are logged and do not reach the tool call.
        try { AccessRequested?.Invoke(this, tool); }
        catch (Exception e) { Log.Warn(e, "Remote support: access-request handler failed"); }
    }
    public async Task<RemoteChatMessage> SendChatMessageAsync(string text, IReadOnlyList<RemoteChatAttachment> attachments, CancellationToken ct)
    {
        var session = _session;
        if (session is null || !SessionLive) throw new InvalidOperationException("сеанс не открыт");

        var sent = new List<string>();
        // Take runs before the size check, so an oversized file still uses one of the 5 slots. Six
        // files with the second over the limit upload the first, third, fourth and fifth.
        foreach (var att in attachments.Take(MaxAttachments))
        {
            if (att.Size > MaxAttachmentBytes) continue;

            // The share flags let other processes keep writing to or deleting the file while it is
            // read.
            await using var fs = new FileStream(att.Path, FileMode.Open, FileAccess.Read,
                FileShare.ReadWrite | FileShare.Delete);
            // An upload failure throws, and the chat message is then not sent; files uploaded
            // before it stay on the hub.
            await _hub.UploadSessionFileAsync(session.Id, session.Token, fs, att.Name,
                "attachment", string.IsNullOrEmpty(att.Mime)
                    ? "application/octet-stream" : att.Mime, ct);
            sent.Add(att.Name);
            Append(new RemoteJournalEntry
            {
                Tool = "attachment",
                Summary = $"клиент приложил файл {att.Name} ({att.Size / 1024} КБ)",
                Outcome = RemoteJournalOutcome.Info,
                Bytes = (int)Math.Min(int.MaxValue, att.Size),
            });
        }

        var line = AttachmentLine.Compose(text, sent);
        // Fails if both the text and the list of uploaded names are empty; the text overload then
        // checks the session and trims again.
        if (line.Length == 0) throw new ArgumentException("пустая реплика", nameof(text));
        return await SendChatMessageAsync(line, ct);
    }

    public async Task<RemoteBundleResult> SendReportAsync(SupportReportRequest request, IProgress<SupportReportProgress>? progress, CancellationToken ct)
    {
        // Either a live session or an active license is enough to send.
        if (!SessionLive && !HasActiveLicense)
            return SupportReport.NoLicenseResult();

        try
        {
            // The hub is probed before anything is built, so an unreachable hub returns a failure
            // result with no package work done.
            await _hub.ProbeAsync(ct);
        }
        catch (HubUnreachableException e)
        {
            Log.Warn("Support report: хаб не отвечает ({0})", e.Message);
            return new RemoteBundleResult(false, null, e.Message, 0L, true, RemoteSendFailure.HubUnreachable);
        }

        if (request.Crashes.Count == 0)
            return await SendPreparedAsync(request, null, progress, ct);

        // Wrap returns null when progress is null, and everything below accepts null.
        var shown = CrashSendProgress.Wrap(progress);

        if (request.Crashes.Count == 1)
        {
            var build = CrashReports.Prepare(request.Crashes, false);
            Diagnostics.PreparedReport one;
            // The progress subscription lasts only for the build; sending then reports through the
            // same wrapper.
            using (build.Subscribe(shown))
                one = await build.Task.WaitAsync(ct);
            return await SendPreparedAsync(request, one, shown, ct);
        }

        // Несколько сбоев: каждый собирается отдельно, затем части сливаются в один пакет.
        var crashes = request.Crashes.OrderByDescending(c => c.CrashTimeUtc).ToList();
        var parts = new List<Diagnostics.PreparedReport>();
        for (var i = 0; i < crashes.Count; i++)
        {
            ct.ThrowIfCancellationRequested();
            var build = CrashReports.Prepare([crashes[i]], false);
            // Each part reports within its share of the range before upload, so the bar rises
            // steadily across all parts.
            using (build.Subscribe(PreparePhaseProgress(shown, i, crashes.Count)))
                parts.Add(await build.Task.WaitAsync(ct));
        }

        // Moves the bar to the second bound RangeOf returns for "compress" before the merge.
        shown?.Report(new SupportReportProgress(SupportReport.RangeOf("compress").Item2,
            "compress", 0, 0));
        var merged = await CrashReports.MergeAsync(crashes, parts, ct);

        var sent = false;
        try
        {
            // Only Crashes, now newest first, and Note are carried into the new request.
            var result = await SendPreparedAsync(new SupportReportRequest
            {
                Crashes = crashes,
                Note = request.Note,
            }, merged, shown, ct);
            sent = result.Ok;
            return result;
        }
        finally
        {
            // The merged package is discarded unless the send succeeded, and this includes
            // exceptions and cancellation.
            if (!sent) CrashReports.DiscardMerged(merged);
        }
    }
    /// <summary>Прогресс одного из нескольких пакетов — внутри его доли шкалы.</summary>
    internal static IProgress<SupportReportProgress>? ScaledProgress(IProgress<SupportReportProgress>? progress, int index, int count)
    {
        // With no progress or a single package, the caller's progress is returned unchanged.
        if (progress is null || count <= 1) return progress;
        return new ScaledReportProgress(progress, index, count);
    }

    /// <summary>Сборка частей одного из нескольких сбоев — внутри его доли шкалы до загрузки.</summary>
    internal static IProgress<SupportReportProgress>? PreparePhaseProgress(IProgress<SupportReportProgress>? progress, int index, int count)
    {
        if (progress is null || count <= 1) return progress;
        return new PreparePhase(progress, index, count);
    }

    private async Task<RemoteBundleResult> SendPreparedAsync(SupportReportRequest request,
        Diagnostics.PreparedReport? prepared, IProgress<SupportReportProgress>? progress, CancellationToken ct)
    {
        // The session is used only when it is live; with it, files go to the session upload and
        // the session code travels with the report.
        var session = SessionLive ? _session : null;
        var result = await SupportReport.SendAsync(_tools, _hub, _services, request, progress, ct,
            session is null ? null : new SupportReport.SessionUpload(
                (stream, name, kind, mime, token) => _hub.UploadSessionFileAsync(
                    session.Id, session.Token, stream, name, kind, mime, token)),
            prepared, session?.Code);

        if (result.Ok)
        {
            // Crashes are marked sent only on success, so failed ones stay in the unsent store.
            UnsentCrashStore.MarkSent(request.Crashes.Select(c => c.ProcessId));
            if (prepared is not null) OnPreparedSent(prepared);
            if (request.Crashes.Count > 1)
                Log.Info("Support report: {0} crashes sent as one package {1} ({2} KB)",
                    request.Crashes.Count, result.Code, result.Bytes / 1024);

            // A journal entry is written only during a live session.
            if (session is not null)
            {
                var split = request.Crashes.Count > 0 ? "клиент отправил отчёт о сбое" : "клиент отправил логи и сведения о системе";
                Append(new RemoteJournalEntry
                {
                    Tool = "report",
                    Summary = split + (result.Code is null ? "" : $", пакет {result.Code}"),
                    Outcome = RemoteJournalOutcome.Ok,
                    Bytes = (int)Math.Min(int.MaxValue, result.Bytes),
                });
            }
        }

        return result;
    }

    /// <summary>
    /// Measuring runs on the thread pool.
    /// </summary>
    public Task<IReadOnlyDictionary<string, long>?> EstimateReportAsync(CancellationToken ct)
        => Task.Run(() => Diagnostics.DiagnosticsBundle.MeasureAsync(_tools, _services, ct), ct);

    public async Task<string?> BuildReportArchiveAsync(SupportReportRequest request,
        IProgress<SupportReportProgress>? progress, CancellationToken ct)
    {
        // Builds the archive locally only: there is no license check and no hub probe. Without
        // crashes it is the plain diagnostics archive.
        if (request.Crashes.Count == 0)
            return await SupportReport.BuildArchiveAsync(_tools, _services, request, progress, ct);
        string? path = null;
        var crashes = request.Crashes;
        var parts = new List<Diagnostics.PreparedReport>();
        for (var i = 0; i < crashes.Count; i++)
        {
            var build = CrashReports.Prepare([crashes[i]], false);
            using (build.Subscribe(ScaledProgress(progress, i, crashes.Count)))
                parts.Add(await build.Task.WaitAsync(ct));
        }
        // A single crash returns its prepared path, and several are merged into one file.
        path = parts.Count > 1
            ? (await CrashReports.MergeAsync(crashes, parts, ct)).Path
            : parts[0].Path;

        progress?.Report(new SupportReportProgress(100, "done", 0, 0));
        return path;
    }

    public bool ConfirmReads { get; set; }

    public string PermissionsMode => _permissionsMode;

    public async Task SetPermissionsModeAsync(string mode, CancellationToken ct)
    {
        // Anything other than "auto" becomes "manual".
        mode = mode == "auto" ? "auto" : "manual";
        if (_permissionsMode == mode) return;

        // The mode is stored even without a live session; it is only sent to the hub while the
        // session is live, and the send result is ignored.
        _permissionsMode = mode;
        if (!SessionLive) return;

        await SendEventAsync("permissions", new Dictionary<string, object?>
        {
            ["mode"] = mode,
        }, mode == "auto"
            ? "разрешения Люми: «Авто» — читает программу сама, изменения только с подтверждения клиента"
            : "разрешения Люми: «Вручную» — каждое чтение и изменение только с подтверждения клиента", ct);
    }

    public async Task<bool> SendEventAsync(string type, IReadOnlyDictionary<string, object?> fields, string note, CancellationToken ct)
    {
        var message = new JsonObject { ["t"] = type };
        // Values of known types map to JSON values, string sequences become arrays, and anything
        // else becomes its ToString text.
        foreach (var (key, value) in fields) message[key] = value switch
        {
            null => null,
            string s => s,
            bool b => b,
            int i => i,
            long l => l,
            IEnumerable<string> list => JsonOut.Arr(list),
            _ => value.ToString(),
        };

        // The note is journaled before sending, so it appears in the journal even when delivery
        // fails.
        if (note.Length > 0)
            Append(new RemoteJournalEntry { Tool = "session", Summary = note, Outcome = RemoteJournalOutcome.Info });

        try
        {
            // The event goes first and then the note; listed send errors return false, while any
            // other exception propagates.
            await SendAsync(message, ct);
            if (note.Length > 0) await SendAsync(new JsonObject { ["t"] = "note", ["text"] = note }, ct);
            return true;
        }
        catch (Exception e) when (e is InvalidOperationException or WebSocketException or OperationCanceledException)
        {
            Log.Info("Remote support: event {0} not delivered ({1})", type, e.Message);
            return false;
        }
    }

    public event EventHandler<string>? AccessRequested;

    private sealed class ChatWatcher : IDisposable
    {
        private readonly RemoteSupportService _owner;
        private int _disposed;

        public ChatWatcher(RemoteSupportService owner)
        {
            _owner = owner;
        }

        public void Dispose()
        {
            // Exchange makes Dispose idempotent, so disposing twice decrements the counter only
            // once.
            if (Interlocked.Exchange(ref _disposed, 1) == 0)
                Interlocked.Decrement(ref _owner._chatWatchers);
        }
    }

    /// <summary>
    /// Carries one call's id, tool and capped arguments to the observer events.
    /// </summary>
    private sealed class ObservedCall
    {
        private readonly RemoteSupportService _owner;
        private bool _started;

        public ObservedCall(RemoteSupportService owner, string id, string tool, string args)
        {
            _owner = owner;
            Id = id;
            Tool = tool;
            Args = args;
        }

        public string Id { get; }
        public string Tool { get; }
        public string Args { get; }
        public bool Declined { get; set; }

        public void Start()
        {
            // Start raises its event at most once per call.
            if (_started) return;
            _started = true;
            _owner.RaiseCall(Id, Tool, Args, false, false);
        }

        public void Finish(bool ok) => _owner.RaiseCall(Id, Tool, Args, true, ok, Declined);
    }

    private sealed class ScaledReportProgress(IProgress<SupportReportProgress> inner, int index, int count)
        : IProgress<SupportReportProgress>
    {
        /// <summary>
        /// Index 1 of 3 at an inner 50% reports (100 + 50) / 3 = 50%, and inner values are clamped
        /// to 0–100 first.
        /// </summary>
        public void Report(SupportReportProgress value)
            => inner.Report(value with { Percent = (index * 100 + Math.Clamp(value.Percent, 0d, 100d)) / count });
    }

    private sealed class PreparePhase(IProgress<SupportReportProgress> inner, int index, int count)
        : IProgress<SupportReportProgress>
    {
        public void Report(SupportReportProgress value)
        {
            // cap is the start of the upload range. If cap were 80, index 1 of 2 at 40% would
            // report (80 + 40) / 2 = 60%, and inner values above cap are clamped to cap.
            var cap = SupportReport.RangeOf("upload").Item1;
            inner.Report(value with { Percent = (index * cap + Math.Clamp(value.Percent, 0d, cap)) / count });
        }
    }

    /// <summary>
    /// Прогресс отправки пакета о сбое: пока ни одна часть не собиралась здесь,
    /// сжатие идёт с нуля, а загрузка считается по переданным байтам.
    /// </summary>
    internal sealed class CrashSendProgress : IProgress<SupportReportProgress>
    {
        private readonly IProgress<SupportReportProgress> _inner;
        /// <summary>
        /// Becomes true once any part-building stage reports through this wrapper.
        /// </summary>
        private bool _built;

        private CrashSendProgress(IProgress<SupportReportProgress> inner)
        {
            _inner = inner;
        }

        public static IProgress<SupportReportProgress>? Wrap(IProgress<SupportReportProgress>? inner)
            => inner is null ? null : new CrashSendProgress(inner);

        public void Report(SupportReportProgress value)
        {
            switch (value.Stage)
            {
                case "upload":
                    if (!_built)
                        value = value with { Percent = value.Total > 0 ? Math.Min(100d, 100d * value.Sent / value.Total) : 0d };
                    break;
                case "compress":
                    if (!_built)
                        value = value with { Percent = 0d };
                    break;
                case "system":
                case "artnet":
                case "settings":
                case "project":
                case "logs":
                case "crash":
                    // Any part-building stage switches off the recalculation, and from then on
                    // values pass through unchanged.
                    _built = true;
                    break;
            }

            _inner.Report(value);
        }
    }
}
