namespace TorveRia.Common.Utils;

/// <summary>
/// Решение о блокирующей компактирующей сборке после загрузки: она нужна, когда мусор составляет не меньше
/// <see cref="CompactingGarbageShare"/> кучи или доля мусора неизвестна.
/// </summary>
public readonly struct LoadGcPlan
{
    public const double CompactingGarbageShare = 0.5;

    public bool Compacting { get; }
    public string Reason { get; }

    private LoadGcPlan(bool compacting, string reason)
    {
        Compacting = compacting;
        Reason = reason;
    }

    /// <summary>Решение по размеру кучи и выжившему после последнего полного сбора объёму; forceCompacting — компактировать без условий.</summary>
    public static LoadGcPlan Decide(long heapBytes, long lastFullGcSurvivedBytes, bool forceCompacting)
    {
        if (forceCompacting)
            return new LoadGcPlan(true, "forced by LS_LOAD_COMPACTING_GC");

        // With no full collection during load, nothing is known about how much is garbage, so
        // compaction is chosen.
        if (lastFullGcSurvivedBytes <= 0 || heapBytes <= 0)
            return new LoadGcPlan(true, "no full GC during load — garbage unknown");

        // Surviving bytes can exceed the heap size, making garbage negative; the share then stays
        // below 0.5 and the MB shown is clamped to 0.
        var garbage = heapBytes - lastFullGcSurvivedBytes;
        var share = (double)garbage / heapBytes;
        // Example: heap 800 MB, survived 300 MB gives "~500MB of 800MB", a share of 0.625, so
        // compaction runs.
        var stats = $"~{Math.Max(0L, garbage) / 1048576L}MB of {heapBytes / 1048576L}MB is garbage";
        return share >= CompactingGarbageShare
            ? new LoadGcPlan(true, stats)
            : new LoadGcPlan(false, stats + " — not worth a blocking pass");
    }
}
