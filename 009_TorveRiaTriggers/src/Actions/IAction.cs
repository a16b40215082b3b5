/*
 * A trigger action runs asynchronously for an event, can be cloned, and serialises to text.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace TorveRia.Triggers.Actions;

public interface IAction : ICloneable
{
    ValueTask ExecuteAsync(ITriggerEvent ev, CancellationToken ct);

    // Serialisation
    string Serialize();
}
