using System.Threading;

namespace ValdeZa.Vulkan.VkBackend;

/// <summary>
/// Состояние построения структур ускорения рейтрейсинга для текущей сцены:
/// число сборок в очереди и общее число завершённых сборок.
/// </summary>
public static class SceneRayTracingBuildStatus
{
    private static long _queued;
    private static long _built;

    /// <summary>Число сборок, ожидающих построения.</summary>
    public static long Queued => Interlocked.Read(ref _queued);

    /// <summary>Общее число завершённых сборок.</summary>
    public static long Built => Interlocked.Read(ref _built);

    /// <summary>
    /// Публикация состояния одним вызовом: добавляет завершённые сборки и
    /// заменяет размер очереди.
    /// </summary>
    internal static void Publish(int queued, int builtNow)
    {
        // Built accumulates across calls, while Queued is overwritten. The two updates are
        // separate atomic operations, so a reader may see one without the other.
        if (builtNow > 0) Interlocked.Add(ref _built, builtNow);
        Interlocked.Exchange(ref _queued, queued);
    }
}
