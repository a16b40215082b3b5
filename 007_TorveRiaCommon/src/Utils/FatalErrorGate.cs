namespace TorveRia.Common.Utils;

/// <summary>
/// Single-entry guard for the fatal-error path.
/// </summary>
public sealed class FatalErrorGate
{
    private int _entered;

    /// <summary>
    /// Exchange sets the flag and returns the old value in one step, so exactly one caller ever
    /// gets true.
    /// </summary>
    public bool TryEnter() => Interlocked.Exchange(ref _entered, 1) == 0;

    public bool Entered => Volatile.Read(ref _entered) != 0;
}
