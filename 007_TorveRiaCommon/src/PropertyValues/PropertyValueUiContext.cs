using System;
using System.Collections.Concurrent;
using System.Threading;

namespace TorveRia.Common.PropertyValues;

/// <summary>
/// UI dispatcher capture for PropertyValue notifications.
/// Once a SynchronizationContext is captured, notifications raised off the
/// UI thread are queued and delivered through that context, with at most one
/// pending drain posted at a time.
///
/// Without a captured context notifications stay synchronous.
/// </summary>
public static class PropertyValueUiContext
{
    private static SynchronizationContext? _context;
    private static int _uiThreadId;
    private static int _scheduled;

    public static bool IsCaptured => Volatile.Read(ref _context) != null;

    /// <summary>
    /// Capture the host's dispatcher and remember the calling thread as the
    /// UI thread. A null context is ignored, so an existing capture is kept.
    /// </summary>
    public static void Capture(SynchronizationContext? context)
    {
        if (context == null) return;
        // The id of the calling thread is stored, so Capture must be called on the UI thread
        // itself.
        _uiThreadId = Thread.CurrentThread.ManagedThreadId;
        Volatile.Write(ref _context, context);
    }

    /// <summary>
    /// Drop the captured dispatcher and discard queued notifications.
    /// Without a capture every thread reads as OnUiThread.
    /// </summary>
    internal static void Reset()
    {
        Volatile.Write(ref _context, null);
        _uiThreadId = 0;
        // Queued items are discarded. A drain already posted still runs, but finds the queue
        // empty.
        while (Items.TryDequeue(out _)) { }
        Volatile.Write(ref _scheduled, 0);
    }

    /// <summary>
    /// True when notifications may be raised directly on the current thread:
    /// no context is captured, or this is the thread that captured it.
    /// </summary>
    internal static bool OnUiThread
        => !IsCaptured || Thread.CurrentThread.ManagedThreadId == _uiThreadId;

    /// <summary>
    /// Queue (target, propertyName) for delivery on the captured dispatcher.
    /// Posts a drain only when none is pending. Never blocks the caller.
    /// </summary>
    internal static void Enqueue(IQueuedNotification target, string propertyName)
    {
        Items.Enqueue(new PropertyValueUiContext.Item(target, propertyName));
        // Exchange returns the previous flag, so only the caller that moves it from 0 to 1 posts.
        // Concurrent callers share that drain.
        if (Interlocked.Exchange(ref _scheduled, 1) == 0)
        {
            // If the context was cleared after the check, nothing is posted and the item waits
            // until the next Enqueue after a new Capture.
            Volatile.Read(ref _context)?.Post(Drain, null);
        }
    }

    private static void Drain(object? _)
    {
        // The flag is cleared before dequeueing, so an Enqueue during this pass posts a fresh
        // drain instead of relying on this one.
        Volatile.Write(ref _scheduled, 0);
        // Drain only items present at wake; late arrivals schedule another (coalesced) drain.
        var pass = Items.Count;
        while (pass-- > 0 && Items.TryDequeue(out var item))
        {
            try
            {
                item.Target.Deliver(item.PropertyName);
            }
            catch (Exception)
            {
                // A misbehaving subscriber must not kill the UI thread.
            }
        }

        // Items left after this pass get another posted drain, unless one is
        // already scheduled.
        if (!Items.IsEmpty && Interlocked.Exchange(ref _scheduled, 1) == 0)
        {
            Volatile.Read(ref _context)?.Post(Drain, null);
        }
    }

    private static readonly ConcurrentQueue<Item> Items = new ConcurrentQueue<Item>();

    private readonly struct Item
    {
        public readonly IQueuedNotification Target;
        public readonly string PropertyName;

        public Item(IQueuedNotification target, string propertyName)
        {
            Target = target;
            PropertyName = propertyName;
        }
    }

    /// <summary>
    /// Implemented by objects that forward their queued PropertyChanged
    /// notifications to their subscribers on the captured thread.
    /// </summary>
    internal interface IQueuedNotification
    {
        void Deliver(string propertyName);
    }
}
