/*
 * Runs queued actions one at a time, in the order they were added, on a single background thread.
 * Invoke blocks until its action has run there and rethrows any exception; BeginInvoke only
 * queues. The thread installs a SynchronizationContext that posts back into the same queue, so
 * awaits that start on it resume there.
 */
using System.Collections.Concurrent;
using System.Runtime.ExceptionServices;
using TorveRia.Common.Interfaces;

namespace TorveRia.Services;

/// <summary>
/// The program's "UI thread": one dispatcher thread that runs queued work in order. The parts marshal
/// project work onto it through IUIDispatcher and IUIService, as they did onto the WPF shell's thread.
/// </summary>
public sealed class UiDispatcher : IUIDispatcher, IUIService, IDisposable
{
    private static readonly NLog.Logger Log = NLog.LogManager.GetCurrentClassLogger();

    private readonly BlockingCollection<Action> _queue = new();
    private readonly Thread _thread;

    public UiDispatcher()
    {
        UiContext = new DispatcherSynchronizationContext(this);
        _thread = new Thread(Run) { IsBackground = true, Name = "UI dispatcher" };
        _thread.Start();
    }

    public SynchronizationContext? UiContext { get; }

    private void Run()
    {
        SynchronizationContext.SetSynchronizationContext(UiContext);
        // Loops until Dispose completes the queue and the remaining items have run.
        foreach (Action action in _queue.GetConsumingEnumerable())
            RunOne(action);
    }

    private static void RunOne(Action action)
    {
        try
        {
            // Failures are logged and swallowed, so one bad action does not end the loop.
            action();
        }
        catch (Exception ex)
        {
            Log.Error(ex, "UI dispatcher: queued work failed");
        }
    }

    public bool CheckAccess() => Thread.CurrentThread == _thread;

    public void Invoke(Action action)
    {
        if (CheckAccess())
        {
            // Runs inline on the dispatcher thread, because queuing and waiting there would block
            // forever.
            action();
            return;
        }

        ExceptionDispatchInfo? failure = null;
        using ManualResetEventSlim done = new();
        _queue.Add(() =>
        {
            try { action(); }
            catch (Exception ex) { failure = ExceptionDispatchInfo.Capture(ex); }
            finally { done.Set(); }
        });
        done.Wait();
        // Rethrows on the caller's thread with the original stack trace.
        failure?.Throw();
    }

    public void BeginInvoke(Action action) => _queue.Add(action);

    /// <summary>Runs what is queued now, when called on the dispatcher thread.</summary>
    public void PumpMessages()
    {
        if (!CheckAccess()) return;
        // Lets code already running on the dispatcher thread drain pending work before it returns,
        // for example during a long action.
        while (_queue.TryTake(out Action? action))
            RunOne(action);
    }

    public void InvokeIfNeeded(Action action) => Invoke(action);

    public void BeginInvokeIfNeeded(Action action)
    {
        if (CheckAccess()) action();
        else BeginInvoke(action);
    }

    /// <summary>
    /// After this, Add throws, so Invoke and BeginInvoke fail, while work already queued still
    /// runs.
    /// </summary>
    public void Dispose() => _queue.CompleteAdding();

    private sealed class DispatcherSynchronizationContext(UiDispatcher dispatcher) : SynchronizationContext
    {
        public override void Post(SendOrPostCallback d, object? state) => dispatcher.BeginInvoke(() => d(state));

        public override void Send(SendOrPostCallback d, object? state) => dispatcher.Invoke(() => d(state));

        public override SynchronizationContext CreateCopy() => this;
    }
}
