using System.Globalization;
using System.Threading.Channels;
using NLog;
using TorveRia.Common.PropertyValues;
using TorveRia.Triggers.Actions;

namespace TorveRia.Triggers;

/// <summary>
/// Runs the triggers: listens to every registered source, keeps the last value of each signal,
/// and runs the action of each enabled trigger whose condition matches an event.
/// </summary>
/// <remarks>
/// Events of all sources are funnelled into one queue and evaluated one at a time, in arrival
/// order, so actions never run concurrently.
/// </remarks>
public sealed class TriggerRuntime : ITriggerRuntime
{
    private static readonly Logger Log = LogManager.GetCurrentClassLogger();

    private readonly IReadOnlyList<ITriggerSource> _sources;
    private readonly IPropertyValueSearchService? _finder;
    private readonly SetPropertyValueInvoker? _invoker;
    private readonly Action<Action>? _marshal;
    private readonly string? _logFile;
    private readonly Channel<ITriggerEvent> _events = Channel.CreateUnbounded<ITriggerEvent>();
    private readonly Dictionary<(string SourceId, string Address), object?> _lastValues = new();
    private readonly object _logLock = new();
    private readonly CancellationTokenSource _cts = new();
    private readonly List<Task> _loops = [];
    private IReadOnlyList<Trigger> _triggers = Array.Empty<Trigger>();
    private bool _started;

    /// <param name="sources">The sources to listen to; the runtime disposes them when it is disposed.</param>
    /// <param name="finder">Finds the target properties of the set-property actions; without it those actions
    /// run their own ExecuteAsync.</param>
    /// <param name="logFile">The file that triggers with LogToFile append to; null writes no file.</param>
    /// <param name="marshal">Runs property writes on the thread that owns the properties; null writes them
    /// on the runtime's thread.</param>
    public TriggerRuntime(IEnumerable<ITriggerSource> sources, IPropertyValueSearchService? finder = null,
        string? logFile = null, Action<Action>? marshal = null)
    {
        _sources = sources.ToList();
        _finder = finder;
        _invoker = finder != null ? new SetPropertyValueInvoker(finder, marshal) : null;
        _logFile = logFile;
        _marshal = marshal;
    }

    public IReadOnlyList<Trigger> CurrentTriggers => Volatile.Read(ref _triggers);

    public event Action<ITriggerEvent>? EventObserved;
    public event Action? TriggersChanged;

    public void ReplaceTriggers(IEnumerable<Trigger> newSet)
    {
        Volatile.Write(ref _triggers, newSet.ToList().AsReadOnly());
        TriggersChanged?.Invoke();
    }

    /// <summary>
    /// Starts listening to every source; a second call does nothing. A source whose stream fails
    /// is logged and left stopped, and the others go on.
    /// </summary>
    public Task StartAsync()
    {
        lock (_loops)
        {
            if (_started)
                return Task.CompletedTask;
            _started = true;
            // Each pump runs synchronously up to its first wait, so a source that binds a socket
            // when its stream starts is listening once StartAsync returns.
            foreach (var source in _sources)
                _loops.Add(PumpAsync(source, _cts.Token));
            _loops.Add(Task.Run(() => DispatchAsync(_cts.Token)));
        }
        return Task.CompletedTask;
    }

    public bool TryGetLastValue(string sourceId, string address, out object? value)
    {
        lock (_lastValues)
            return _lastValues.TryGetValue((sourceId, address), out value);
    }

    public IReadOnlyList<(string SourceId, string Address, object? Value)> LastValues
    {
        get
        {
            lock (_lastValues)
                return _lastValues
                    .OrderBy(kv => kv.Key.SourceId, StringComparer.Ordinal)
                    .ThenBy(kv => kv.Key.Address, StringComparer.Ordinal)
                    .Select(kv => (kv.Key.SourceId, kv.Key.Address, kv.Value))
                    .ToList();
        }
    }

    private async Task PumpAsync(ITriggerSource source, CancellationToken ct)
    {
        try
        {
            await foreach (var ev in source.ListenAsync(ct).ConfigureAwait(false))
                _events.Writer.TryWrite(ev);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Trigger source {0} stopped", source.SourceId);
        }
    }

    private async Task DispatchAsync(CancellationToken ct)
    {
        try
        {
            await foreach (var ev in _events.Reader.ReadAllAsync(ct).ConfigureAwait(false))
                await ProcessAsync(ev, ct).ConfigureAwait(false);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
        }
    }

    /// <summary>
    /// Records the value, tells the observers, then runs the action of every enabled trigger
    /// that matches, in list order. A failing action is logged and does not stop the others.
    /// </summary>
    internal async Task ProcessAsync(ITriggerEvent ev, CancellationToken ct)
    {
        lock (_lastValues)
            _lastValues[(ev.SourceId, ev.Address)] = ev.Value;
        try
        {
            EventObserved?.Invoke(ev);
        }
        catch (Exception ex)
        {
            Log.Warn(ex, "EventObserved handler failed");
        }

        foreach (var trigger in CurrentTriggers)
        {
            if (!trigger.Enabled || !trigger.Condition.Match(ev))
                continue;
            try
            {
                await RunActionAsync(trigger, ev, ct).ConfigureAwait(false);
                if (trigger.LogToFile)
                    WriteLog(trigger, ev, null);
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                throw;
            }
            catch (Exception ex)
            {
                Log.Warn(ex, "Trigger action {0} failed", trigger.Action.Serialize());
                if (trigger.LogToFile)
                    WriteLog(trigger, ev, ex.Message);
            }
        }
    }

    /// <summary>
    /// The placeholders hold only settings: the set-property one runs through the invoker, and
    /// the text one through <see cref="SetPropertyValueTextAction"/> on its target, with this
    /// runtime's last values for the port tokens. Every other action runs itself.
    /// </summary>
    private ValueTask RunActionAsync(Trigger trigger, ITriggerEvent ev, CancellationToken ct)
    {
        switch (trigger.Action)
        {
            case SetPropertyValueActionPlaceholder placeholder when _invoker != null:
                return _invoker.InvokeAsync(placeholder, ev, ct, trigger.Condition);
            case SetPropertyValueTextActionPlaceholder text when _finder != null:
                if (_finder.Find(text.PropertyId) is not IPropertyValue<string> target)
                    throw new InvalidOperationException($"Text property {text.PropertyId} not found");
                return new SetPropertyValueTextAction(target, text.Snapshot(), _marshal, TryGetLastValue)
                    .ExecuteAsync(ev, ct);
            default:
                return trigger.Action.ExecuteAsync(ev, ct);
        }
    }

    private void WriteLog(Trigger trigger, ITriggerEvent ev, string? error)
    {
        if (string.IsNullOrEmpty(_logFile))
            return;
        var line = string.Join('\t',
            ev.Timestamp.ToLocalTime().ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture),
            ev.SourceId, ev.Address, Convert.ToString(ev.Value, CultureInfo.InvariantCulture) ?? string.Empty,
            trigger.Action.Serialize(), error == null ? "ok" : "error: " + error);
        try
        {
            lock (_logLock)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(_logFile))!);
                File.AppendAllText(_logFile, line + Environment.NewLine);
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            Log.Warn(ex, "Trigger log {0} not written", _logFile);
        }
    }

    /// <summary>Stops listening, waits for the loops and disposes the sources.</summary>
    public async ValueTask DisposeAsync()
    {
        _cts.Cancel();
        _events.Writer.TryComplete();
        Task[] loops;
        lock (_loops)
            loops = _loops.ToArray();
        try
        {
            await Task.WhenAll(loops).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            Log.Warn(ex, "Trigger runtime stopped with an error");
        }
        foreach (var source in _sources)
        {
            try
            {
                await source.DisposeAsync().ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                Log.Warn(ex, "Trigger source {0} not disposed", source.SourceId);
            }
        }
        _cts.Dispose();
    }
}
