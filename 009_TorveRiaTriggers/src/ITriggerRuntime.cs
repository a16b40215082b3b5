using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace TorveRia.Triggers;

public interface ITriggerRuntime : IAsyncDisposable
{
    IReadOnlyList<Trigger> CurrentTriggers { get; }
    /// <summary>
    /// Subscribers learn of the new set through TriggersChanged.
    /// </summary>
    void                   ReplaceTriggers(IEnumerable<Trigger> newSet);
    Task                   StartAsync();

    event Action<ITriggerEvent>? EventObserved;
    event Action?                TriggersChanged;

    /// <summary>Last evaluated value of a signal (Signals tab): sourceId + the address from the event.</summary>
    bool TryGetLastValue(string sourceId, string address, out object? value);

    /// <summary>Snapshot: (sourceId, address, value), sorted by source and address; Signals tab.</summary>
    IReadOnlyList<(string SourceId, string Address, object? Value)> LastValues { get; }
}
