// Stand-in: MIDI input needs a MIDI device and a platform MIDI driver, which this build does not carry. This
// source only holds the "MIDI" name that the trigger surface offers; it yields no events and ends when
// listening is cancelled.
using System.Runtime.CompilerServices;

namespace TorveRia.Triggers;

/// <summary>MIDI in (stand-in, no device): yields no events.</summary>
public sealed class MidiTriggerSource : ITriggerSource
{
    public string SourceId => "MIDI";

    public async IAsyncEnumerable<ITriggerEvent> ListenAsync([EnumeratorCancellation] CancellationToken ct)
    {
        try
        {
            await Task.Delay(Timeout.Infinite, ct).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
        }
        yield break;
    }

    public ValueTask DisposeAsync() => ValueTask.CompletedTask;
}
