using System;

namespace TorveRia.Common.Utils;

/// <summary>Снимок процесса: запуск, окно, память, число потоков.</summary>
public sealed class LsProcessInfo
{
    public LsProcessInfo(int id, DateTime? startTime, bool hasWindow, long memoryBytes, int threads = -1)
    {
        Id = id;
        StartTime = startTime;
        HasWindow = hasWindow;
        MemoryBytes = memoryBytes;
        Threads = threads;
    }

    /// <summary>Число потоков процесса: 0 — процесс есть, но потоков у него нет; -1 — измерить не вышло. <see cref="IsHungInSystem"/> — признак нуля потоков.</summary>
    public int Threads { get; }

    /// <summary>
    /// Only exactly 0 counts; −1 (not measured) is never reported as hung.
    /// </summary>
    public bool IsHungInSystem => Threads == 0;

    public int Id { get; }
    public DateTime? StartTime { get; }
    public bool HasWindow { get; }
    public long MemoryBytes { get; }
}
