using System;

namespace ValdeZa.Vulkan.VkBackend;

/// <summary>
/// Правило бюджета видеопамяти по кучам устройства: давление считается выше 95%
/// бюджета, рост допускается до 85%. Учитываются кучи DEVICE_LOCAL, а на
/// интегрированном GPU – все кучи.
/// </summary>
public static class VideoMemoryBudgetRule
{
    /// <summary> Доля бюджета, выше которой память считается под давлением. </summary>
    public const double PressureFraction = 0.95;
    /// <summary>
    /// Доля бюджета, до которой допускается рост занятой памяти.
    /// </summary>
    public const double GrowthFraction = 0.85;

    /// <summary>
    /// Учитывается ли куча: DEVICE_LOCAL или любая куча интегрированного GPU.
    /// </summary>
    public static bool CountsHeap(bool heapIsDeviceLocal, bool integratedGpu)
        => heapIsDeviceLocal || integratedGpu;

    /// <summary>
    /// Сумма занятого и бюджета по учитываемым кучам.
    /// </summary>
    public static void Sum(bool[] heapIsDeviceLocal, ulong[] heapUsage, ulong[] heapBudget,
        bool integratedGpu, out long usedBytes, out long budgetBytes)
    {
        // Sums are in ulong, then cast to long.
        ulong used = 0, budget = 0;
        // Heap count comes from the flags array; a null array gives 0 and 0. The usage and budget
        // arrays must be at least this long.
        int heaps = heapIsDeviceLocal?.Length ?? 0;
        for (int i = 0; i < heaps; i++)
        {
            if (!CountsHeap(heapIsDeviceLocal[i], integratedGpu)) continue;
            used += heapUsage[i];
            budget += heapBudget[i];
        }
        usedBytes = (long)used;
        budgetBytes = (long)budget;
    }

    /// <summary> Занято больше <see cref="PressureFraction"/> бюджета.</summary>
    public static bool IsUnderPressure(long usedBytes, long budgetBytes)
        => budgetBytes > 0 && usedBytes > budgetBytes * PressureFraction;

    /// <summary>
    /// Помещается ли прирост в <see cref="GrowthFraction"/> бюджета; без бюджета – всегда.
    /// </summary>
    public static bool FitsGrowth(long usedBytes, long budgetBytes, long incomingBytes)
        => budgetBytes <= 0 || usedBytes + incomingBytes <= budgetBytes * GrowthFraction;

    /// <summary>
    /// Сколько байт освободить, чтобы занятое опустилось до <see cref="GrowthFraction"/> бюджета.
    /// </summary>
    public static long BytesToFree(long usedBytes, long budgetBytes)
    {
        // No budget reported means nothing to free, matching FitsGrowth, which then allows any
        // growth.
        if (budgetBytes <= 0) return 0;
        // Example: budget 1000, used 900 → 900 − 850 = 50. With used 800 the result is clamped to
        // 0.
        return Math.Max(0, usedBytes - (long)(budgetBytes * GrowthFraction));
    }

    /// <summary>
    /// Раздельный учёт занятого и бюджета: кучи DEVICE_LOCAL и остальные (общая память).
    /// </summary>
    public static void Split(bool[] heapIsDeviceLocal, ulong[] heapUsage, ulong[] heapBudget,
        out long vramUsed, out long vramBudget, out long sharedUsed, out long sharedBudget)
    {
        ulong vu = 0, vb = 0, su = 0, sb = 0;
        int heaps = heapIsDeviceLocal?.Length ?? 0;
        for (int i = 0; i < heaps; i++)
        {
            // Unlike Sum, the integrated-GPU flag is ignored here; only DEVICE_LOCAL decides the
            // side.
            if (heapIsDeviceLocal[i]) { vu += heapUsage[i]; vb += heapBudget[i]; }
            else { su += heapUsage[i]; sb += heapBudget[i]; }
        }
        vramUsed = (long)vu; vramBudget = (long)vb;
        sharedUsed = (long)su; sharedBudget = (long)sb;
    }
}
