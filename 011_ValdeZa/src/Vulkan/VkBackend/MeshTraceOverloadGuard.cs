namespace ValdeZa.Vulkan.VkBackend;

/// <summary>
/// Keeps the mesh pipeline on its variant without reflection rays while the scene frame is too
/// heavy for the GPU: the hold starts at <see cref="HoldMs"/> of GPU time and ends below
/// <see cref="ReleaseMs"/>. Until a frame has been measured after the trace was wanted, and while
/// the scene settles (for at most <see cref="SettleMaxMs"/>), the guard holds as well.
/// LS_DISABLE_MESH_TRACE_OVERLOAD_GUARD=1 switches it off.
/// </summary>
internal sealed class MeshTraceOverloadGuard
{
    public const double HoldMs = 150d;
    public const double ReleaseMs = 75d;
    public const long SettleMaxMs = 10000;
    public const long MeasureWaitMs = 10000;

    public static bool Disabled { get; } = Environment.GetEnvironmentVariable("LS_DISABLE_MESH_TRACE_OVERLOAD_GUARD") == "1";

    private bool _wanted;
    private long _settleStart = -1;
    private long _waitStart;

    /// <summary>True once a measured frame showed the scene light enough for the trace.</summary>
    public bool Proven { get; private set; }
    public bool Holding { get; private set; }
    public bool WaitingForMeasure { get; private set; }

    /// <summary>Notes whether the reflection trace is wanted; sets <paramref name="newlyWanted"/> when it has just become wanted.</summary>
    public void NoteWanted(bool wanted, long now, ref bool newlyWanted)
    {
        if (wanted && !_wanted)
        {
            newlyWanted = true;
            Proven = false;
            WaitingForMeasure = true;
            _waitStart = now;
        }
        _wanted = wanted;
    }

    /// <summary>Decides at once from the last heaviest frame time when there is one; true when it did.</summary>
    public bool OnWantedAgain(double lastFrameMs)
    {
        if (!(lastFrameMs > 0d)) return false;
        WaitingForMeasure = false;
        Holding = lastFrameMs >= HoldMs;
        Proven = !Holding;
        return true;
    }

    public bool SettlingExpired(long now) => _settleStart >= 0 && now - _settleStart >= SettleMaxMs;

    /// <summary>The hold decision for this evaluation; <paramref name="holdChanged"/> is set when it flips.</summary>
    public bool Update(double frameMs, long now, bool settling, ref bool holdChanged)
    {
        bool hold;
        if (settling && !SettlingExpired(now))
        {
            // Settling holds without counting as an overload hold.
            if (_settleStart < 0) _settleStart = now;
            return true;
        }
        else
        {
            if (!settling) _settleStart = -1;
            if (frameMs > 0d)
            {
                WaitingForMeasure = false;
                hold = Holding ? frameMs > ReleaseMs : frameMs >= HoldMs;
                Proven = !hold;
            }
            else if (WaitingForMeasure && now - _waitStart < MeasureWaitMs)
            {
                hold = true;
            }
            else
            {
                WaitingForMeasure = false;
                hold = Holding;
            }
        }
        if (hold != Holding) holdChanged = true;
        Holding = hold;
        return hold;
    }
}
