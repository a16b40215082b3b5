using NLog;
using System.Collections.Concurrent;

namespace TorveRia.Common.PropertyValues;

/// <summary>
/// Отладочный учёт уведомлений об изменении свойств, поднятых не с UI-потока.
/// <para>
/// Счётчики ведутся по типу источника и имени свойства; раз в окно
/// измерения сводка пишется в лог, если уведомлений набралось не меньше порога.
/// </para>
/// <para>
/// Выключается переменной окружения LS_DISABLE_XTHREAD_NOTIFY_AUDIT=1.
/// </para>
/// </summary>
public static class CrossThreadNotifyAudit
{
    private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

    private static readonly bool Disabled =
        Environment.GetEnvironmentVariable("LS_DISABLE_XTHREAD_NOTIFY_AUDIT") == "1";

    /// <summary>
    /// An int array is used so the count can be changed in place with Interlocked without replacing
    /// the dictionary value.
    /// </summary>
    private static readonly ConcurrentDictionary<(string Owner, string Property), int[]> Counts = new();

    // Начало текущего окна измерения.
    private static long _windowStart = Environment.TickCount64;
    private static int _reporting;
    public const int ReportWindowMs = 10000;
    public const int ReportThreshold = 50;

    /// <summary>Текущий поток – UI-поток?</summary>
    public static bool OnUiThread => PropertyValueUiContext.OnUiThread;

    /// <summary>
    /// Регистрирует уведомление, поднятое не с UI-потока; ничего не делает,
    /// если учёт выключен, источник не задан или поток – UI-поток.
    /// </summary>
    public static void Note(object source, string? propertyName)
    {
        if (Disabled || source is null || OnUiThread)
            return;

        var key = (source.GetType().Name, propertyName ?? "*");
        // Each key's count is created once and then increased atomically from any thread.
        Interlocked.Increment(ref Counts.GetOrAdd(key, _ => new int[1])[0]);
        MaybeReport();
    }

    private static void MaybeReport()
    {
        long now = Environment.TickCount64;
        // Fast check without a lock; reporting happens at most about once per 10 s window.
        if (now - Interlocked.Read(ref _windowStart) < ReportWindowMs)
            return;
        // Отчёт формирует только один поток.
        if (Interlocked.Exchange(ref _reporting, 1) == 1)
            return;
        try
        {
            // The window restarts even when the total is under the threshold, so small counts are
            // dropped and not carried over.
            Interlocked.Exchange(ref _windowStart, now);
            var text = TakeReport();
            if (text is not null)
                Logger.Warn(text);
        }
        finally
        {
            // Released in finally so a throwing logger does not stop later reports.
            Volatile.Write(ref _reporting, 0);
        }
    }

    /// <summary>
    /// Снимает счётчики и возвращает сводку; если уведомлений меньше порога –
    /// null.
    /// </summary>
    public static string? TakeReport()
    {
        var top = Counts
            .Select(kv => (Id: kv.Key, Cnt: Interlocked.Exchange(ref kv.Value[0], 0)))
            .Where(x => x.Cnt > 0)
            .OrderByDescending(x => x.Cnt)
            .ToList();

        int total = top.Sum(x => x.Cnt);
        if (total < ReportThreshold)
            return null;

        var sb = new System.Text.StringBuilder("[XThreadNotify] уведомлений не с UI-потока за ")
            .Append(10).Append(" с: ").Append(total).Append(" — ");
        // Only the six largest counts are listed; the total still covers all of them.
        foreach (var (id, cnt) in top.Take(6))
            sb.Append(id.Owner).Append('.').Append(id.Property).Append(" x").Append(cnt).Append("; ");
        return sb.ToString().TrimEnd(' ', ';');
    }

    /// <summary>
    /// Сбрасывает счётчики и начинает новое окно измерения.
    /// </summary>
    public static void Reset()
    {
        // Counters are removed but not zeroed one by one, so a Note running at the same time can
        // add to a removed array.
        Counts.Clear();
        Interlocked.Exchange(ref _windowStart, Environment.TickCount64);
    }
}
