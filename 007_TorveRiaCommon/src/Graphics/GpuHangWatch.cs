namespace TorveRia.Common.Graphics;

/// <summary>
/// Tells a hung GPU from a slow one: fence waits that time out one after another, with no
/// finished work in between, count as a hang once there were <see cref="HangTimeouts"/> of them
/// over at least <see cref="HangMs"/>. Any progress starts the count again. Times are in
/// 100 ns ticks.
/// </summary>
public sealed class GpuHangWatch
{
    public const int HangTimeouts = 3;
    public const double HangMs = 10000d;

    private readonly object _lock = new();
    private long _firstTimeout = -1;
    private int _timeouts;

    /// <summary>Timeouts in a row since the last progress.</summary>
    public int Timeouts { get { lock (_lock) return _timeouts; } }

    /// <summary>Milliseconds since the first timeout of the current run; 0 while the GPU makes progress.</summary>
    public double StuckMs(long now)
    {
        lock (_lock) return _firstTimeout < 0 ? 0d : Math.Max(0L, now - _firstTimeout) / 10000d;
    }

    /// <summary>Notes a timed-out wait; true when the run of timeouts now counts as a hang.</summary>
    public bool NoteTimeout(long now)
    {
        lock (_lock)
        {
            if (_firstTimeout < 0) _firstTimeout = now;
            _timeouts++;
            return _timeouts >= HangTimeouts && (now - _firstTimeout) / 10000d >= HangMs;
        }
    }

    /// <summary>Notes finished GPU work, which ends any run of timeouts.</summary>
    public void NoteProgress()
    {
        lock (_lock) { _firstTimeout = -1; _timeouts = 0; }
    }
}
