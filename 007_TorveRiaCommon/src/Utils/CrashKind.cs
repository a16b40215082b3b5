namespace TorveRia.Common.Utils;

/// <summary>
/// What ended (or froze) a run. Stored as a number by UnsentCrashStore.
/// </summary>
public enum CrashKind
{
    Crash = 0,
    Simulated = 1,
    Hang = 2,
    GpuLost = 3
}

/// <summary>What a device loss meant for this run (see GpuLossRecovery.NoteDeviceLost).</summary>
public enum GpuLossOutcome
{
    None,
    FirstLoss,
    RepeatedAfterRecovery
}
