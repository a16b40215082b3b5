using System.Text.Json.Nodes;
using TorveRia.Common.Interfaces.Remote;

namespace TorveRia.Support.Core;

/// <summary>Начало сеанса, выдача областей доступа, опрос переписки и состояния поддержки.</summary>
public sealed partial class RemoteSupportService
{
    /// <summary>
    /// Открывает сеанс на хабе и держит агентское соединение, пока сеанс жив. Прежний сеанс
    /// завершается. Хаб недоступен — <see cref="HubUnreachableException"/>, состояние остаётся None.
    /// </summary>
    public async Task StartAsync(RemoteSessionOptions options, CancellationToken ct)
    {
        if (_session is not null && SessionLive) await StopAsync("новый сеанс");

        HubClient.CreatedSession session;
        try
        {
            // The licence goes along only when there is one: a session (chat) opens without it,
            // tool calls check it on each call.
            var credentials = HasActiveLicense ? RemoteLicenseCredentials.Get(_services) : null;
            session = await _hub.CreateSessionAsync(options, RemoteClientInfo.Build(_services), credentials, ct);
        }
        catch (Exception e) when (e is not OperationCanceledException || !ct.IsCancellationRequested)
        {
            LastError = e.Message;
            Log.Info("Remote support: session not opened ({0})", e.Message);
            throw;
        }

        var cts = new CancellationTokenSource();
        lock (_lock)
        {
            _session = session;
            _scopes = options.Scopes.Where(RemoteScopes.All.Contains).Distinct().ToArray();
            _liveSince = _scopes.Length > 0 ? DateTime.Now : null;
            _endRequested = false;
            _endReason = "";
            _cts = cts;
        }
        AppChat = options.AppChat;
        LastError = null;
        _permissionsMode = options.Permissions is "full" or "auto" ? "auto" : "manual";
        Volatile.Write(ref _pendingLiveNote, null);
        ResetChat();

        State = RemoteSupportState.Connecting;
        Append(new RemoteJournalEntry { Tool = "session", Summary = $"сеанс открыт, код {session.Code}", Outcome = RemoteJournalOutcome.Info });

        // RunAsync gets exactly cts.Token: HandleMessage accepts "end" only for that token.
        _loop = Task.Run(() => RunAsync(session, cts.Token));
        EnsureChatPolling();
    }

    /// <summary>
    /// Клиент выдал (или снял) области доступа в живом сеансе. Агенту уходит заметка и новый
    /// перечень инструментов — сразу, если соединение есть, иначе при ближайшем подключении.
    /// </summary>
    public void GrantScopes(IReadOnlyList<string> scopes)
    {
        var granted = scopes.Where(RemoteScopes.All.Contains).Distinct().ToArray();
        lock (_lock)
        {
            if (granted.OrderBy(s => s).SequenceEqual(_scopes.OrderBy(s => s))) return;
            _scopes = granted;
            _liveSince = granted.Length == 0 ? null : _liveSince ?? DateTime.Now;
        }

        var note = granted.Length == 0
            ? "клиент закрыл доступ к программе"
            : "клиент выдал доступ к программе: " + string.Join(", ", granted);
        Append(new RemoteJournalEntry { Tool = "session", Summary = note, Outcome = RemoteJournalOutcome.Info });
        Volatile.Write(ref _pendingLiveNote, note);
        RaiseStateChanged();

        var cts = _cts;
        if (State != RemoteSupportState.Connected || cts is null) return;
        _ = Task.Run(async () =>
        {
            try
            {
                await SendAsync(new JsonObject { ["t"] = "hello", ["manifest"] = _tools.Manifest(_scopes) }, cts.Token);
                await FlushLiveNoteAsync(cts.Token);
            }
            catch (Exception e) { Log.Info("Remote support: access note waits for the next connection ({0})", e.Message); }
        });
    }

    /// <summary>Тянет с хаба реплики после последней прочитанной (не дальше первой недописанной) и состояние переписки.</summary>
    private async Task PollChatAsync(HubClient.CreatedSession session, CancellationToken ct)
    {
        await _chatPollLock.WaitAsync(ct);
        try
        {
            var (messages, status) = await _hub.GetMessagesAsync(session, ChatAfter(ChatMessages), ct);
            // Another session took over while the request ran: its chat is not this one.
            if (_session?.Id != session.Id) return;

            var changed = false;
            lock (_lock)
            {
                foreach (var m in messages)
                {
                    if (_chat.TryGetValue(m.Id, out var old) && old == m) continue;
                    _chat[m.Id] = m;
                    changed = true;
                }
            }
            // Once the session is over, MarkChatEnded owns the status.
            if (SessionLive && status != ChatStatus)
            {
                ChatStatus = status;
                changed = true;
            }
            if (changed) ChatChanged?.Invoke(this, EventArgs.Empty);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
        catch (Exception e)
        {
            Log.Info("Remote support: chat poll failed ({0})", e.Message);
        }
        finally
        {
            _chatPollLock.Release();
        }
    }

    /// <summary>Спрашивает хаб, работает ли поддержка и какое место в очереди; ошибка связи оставляет прежнее.</summary>
    public async Task RefreshAvailabilityAsync(CancellationToken ct)
    {
        await _statusLock.WaitAsync(ct);
        try
        {
            var (availability, _) = await _hub.GetStatusAsync(_session?.Id, ct);
            if (availability == Availability) return;
            Availability = availability;
            RaiseStateChanged();
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
        catch (Exception e)
        {
            Log.Info("Remote support: status unavailable ({0})", e.Message);
        }
        finally
        {
            _statusLock.Release();
        }
    }
}
