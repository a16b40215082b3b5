/*
 * Throttles repeated log messages: a call logs when its signature differs from the last logged one
 * or when the interval has passed since the last log, and the very first call always logs.
 */
namespace TorveRia.Common.Utils;

public sealed class ChangeOrIntervalLogGate
{
    private readonly long _intervalMs;
    private bool _any;
    private int _lastSignature;
    private long _lastLogMs;

    public ChangeOrIntervalLogGate(TimeSpan interval) => _intervalMs = (long)interval.TotalMilliseconds;

    public bool ShouldLog(int signature) => ShouldLog(signature, Environment.TickCount64);

    public bool ShouldLog(int signature, long nowMs)
    {
        // Example with a 10 s interval: 5 at 0 ms logs, 5 at 4000 ms is suppressed, 6 at 4000 ms
        // logs, 6 at 14000 ms logs. Suppressed calls leave the state unchanged, so the interval
        // counts from the last logged call.
        if (_any && signature == _lastSignature && nowMs - _lastLogMs < _intervalMs)
            return false;

        _any = true;
        _lastSignature = signature;
        _lastLogMs = nowMs;
        return true;
    }
}
