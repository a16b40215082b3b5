/*
 * Samples machine load once a second in a hosted loop and publishes each sample both as Current
 * and into the history. On Windows, when the performance query collects, CPU, GPU, disk and
 * per-drive rates come from it; otherwise CPU comes from /proc/stat. Memory, temperatures, network
 * throughput, drives, frame figures and uptimes are read on every sample. CPU and network rates
 * need two readings, so the previous ones are kept in fields, and the first sample reports those
 * rates as null.
 */
using System.Globalization;
using System.Net.NetworkInformation;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using TorveRia.Common.Interfaces;

namespace TorveRia.Web.Services;

/// <summary>
/// Samples the machine once a second for the system page and the metrics API: CPU, GPU, RAM and
/// disk load, temperatures (from the hardware-monitor service, NVML as GPU fallback), network
/// throughput, drives, the render rate and the uptimes. Each sample becomes <see cref="Current"/>
/// and goes into <see cref="SystemMetricsHistory"/>. On Windows the loads come from performance
/// counters; elsewhere CPU and RAM are read from /proc and the other loads stay unknown (null).
/// </summary>
public sealed class SystemMetricsService : BackgroundService
{
    private static readonly TimeSpan Interval = TimeSpan.FromSeconds(1);

    private readonly ILogger<SystemMetricsService> _logger;
    private readonly SystemMetricsHistory _history;
    private readonly ISystemInfoService _info;
    private readonly IApplicationStatusService _appStatus;
    private readonly IWebServerService _webServer;

    /// <summary>
    /// The previous /proc/stat busy and total counts, used for the delta in ReadProcCpu.
    /// </summary>
    private (long Busy, long Total)? _lastCpu;
    /// <summary>
    /// The previous byte totals and their time, used for the rate in ReadNetwork.
    /// </summary>
    private (long Received, long Sent, DateTime At)? _lastNetwork;

    public SystemMetricsService(
        ILogger<SystemMetricsService> logger,
        SystemMetricsHistory history,
        ISystemInfoService info,
        IApplicationStatusService appStatus,
        IWebServerService webServer)
    {
        _logger = logger;
        _history = history;
        _info = info;
        _appStatus = appStatus;
        _webServer = webServer;
    }

    /// <summary>The latest sample; its Timestamp is default until the first one is taken.</summary>
    public SystemMetricsSnapshot Current { get; private set; } = new();

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        using WindowsPerformanceQuery? counters = OperatingSystem.IsWindows() ? new WindowsPerformanceQuery() : null;
        using NvidiaTemperatureReader? nvidia = OperatingSystem.IsWindows() ? new NvidiaTemperatureReader() : null;
        TemperatureServiceClient temperatures = new(_logger);
        using PeriodicTimer timer = new(Interval);
        // The do-while takes the first sample at once rather than after the first tick.
        do
        {
            try
            {
                Current = await SampleAsync(counters, nvidia, temperatures, stoppingToken);
                _history.Add(Current);
            }
            catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested)
            {
                // Cancellation ends the loop quietly; other failures are logged at debug level,
                // and the next tick samples again.
                return;
            }
            catch (Exception ex)
            {
                _logger.LogDebug(ex, "System metrics sample failed");
            }
        }
        while (await timer.WaitForNextTickAsync(stoppingToken).ConfigureAwait(false));
    }

    private async Task<SystemMetricsSnapshot> SampleAsync(WindowsPerformanceQuery? counters, NvidiaTemperatureReader? nvidia,
        TemperatureServiceClient temperatures, CancellationToken ct)
    {
        DateTime now = DateTime.UtcNow;
        double? cpu = null, gpu = null, disk = null;
        Dictionary<string, double> driveIo = new(StringComparer.OrdinalIgnoreCase);
        // When Collect fails on Windows, CPU also falls back to /proc/stat, which gives null where
        // that file is absent.
        if (counters != null && counters.Collect())
        {
            if (counters.Read("cpu").TryGetValue("_Total", out double c)) cpu = Math.Min(100, c);
            Dictionary<string, double> engines = counters.Read("gpu");
            // GPU load is the sum over the engine instances, capped at 100.
            if (engines.Count > 0) gpu = Math.Min(100, engines.Values.Sum());
            // Disk load is the complement of idle time, kept within 0 to 100; 87.5 idle gives
            // 12.5.
            if (counters.Read("diskIdle").TryGetValue("_Total", out double idle)) disk = Math.Clamp(100 - idle, 0, 100);
            driveIo = counters.Read("driveIo");
        }
        else
        {
            cpu = ReadProcCpu();
        }

        (long? used, long? total) = ReadMemory();
        HardwareTemperatureSnapshot? temps = await temperatures.ReadAsync(ct);
        // The hardware-monitor service's GPU reading wins; NVML is asked only when that reading is
        // null.
        double? gpuTemperature = temps?.Gpu ?? nvidia?.Read();
        (double? receive, double? send) = ReadNetwork(now);

        // RAM percent is null without a positive total; 6 GiB used of 16 GiB gives 37.5.
        // ServerUptime is null while the web server has no start time.
        return new SystemMetricsSnapshot
        {
            Timestamp = DateTimeOffset.UtcNow,
            CpuPercent = cpu,
            GpuPercent = gpu,
            RamPercent = used is { } u && total is > 0 ? 100.0 * u / total.Value : null,
            MemoryUsedBytes = used,
            MemoryTotalBytes = total,
            DiskPercent = disk,
            CpuTemperature = temps?.Cpu,
            CpuTemperatureStatus = temps?.Status ?? CpuTemperatureStatus.ServiceUnavailable,
            GpuTemperature = gpuTemperature,
            NetworkReceiveMbps = receive,
            NetworkSendMbps = send,
            Fps = _info.Fps,
            TargetFps = _info.TargetFps,
            DroppedFrames = _info.DroppedFrames,
            ApplicationUptime = now - _appStatus.ApplicationStartTime,
            ServerUptime = _webServer.StartTime is { } started ? now - started : null,
            Drives = ReadDrives(driveIo),
        };
    }

    /// <summary>CPU load from the first line of /proc/stat, against the previous sample.</summary>
    private double? ReadProcCpu()
    {
        const string path = "/proc/stat";
        if (!File.Exists(path)) return null;
        // The first line totals all CPUs: a label, then user, nice, system, idle, iowait and
        // further counters.
        string[] fields = File.ReadLines(path).First().Split(' ', StringSplitOptions.RemoveEmptyEntries);
        long[] values = fields.Skip(1).Select(f => long.Parse(f, CultureInfo.InvariantCulture)).ToArray();
        // Idle means idle plus iowait where present; everything else on the line counts as busy.
        long idle = values[3] + (values.Length > 4 ? values[4] : 0);
        long total = values.Sum();
        (long Busy, long Total) current = (total - idle, total);
        (long Busy, long Total)? last = _lastCpu;
        _lastCpu = current;
        // The first call only records. A total that did not grow also yields null rather than a
        // division by zero.
        if (last is not { } previous || current.Total <= previous.Total) return null;
        // Load is the busy share of the interval; busy going from 1000 to 1300 while total goes
        // from 5000 to 6000 gives 30.
        return Math.Clamp(100.0 * (current.Busy - previous.Busy) / (current.Total - previous.Total), 0, 100);
    }

    /// <summary>Used and total physical memory: /proc/meminfo where it exists, else the runtime's view of the machine.</summary>
    private static (long? Used, long? Total) ReadMemory()
    {
        const string path = "/proc/meminfo";
        if (File.Exists(path))
        {
            Dictionary<string, long> info = new();
            foreach (string line in File.ReadLines(path))
            {
                string[] parts = line.Split(':', 2);
                // Values are given in kB and stored as bytes; lines without a leading number are
                // skipped.
                if (parts.Length == 2 && long.TryParse(parts[1].Trim().Split(' ')[0], out long kb)) info[parts[0]] = kb * 1024;
            }
            // Used is MemTotal minus MemAvailable, so reclaimable memory counts as free.
            if (info.TryGetValue("MemTotal", out long total) && info.TryGetValue("MemAvailable", out long available))
                return (total - available, total);
        }
        GCMemoryInfo gc = GC.GetGCMemoryInfo();
        // The fallback takes the GC's view of machine memory, and yields nulls when it reports no
        // total.
        return gc.TotalAvailableMemoryBytes > 0 ? (gc.MemoryLoadBytes, gc.TotalAvailableMemoryBytes) : (null, null);
    }

    private (double? Receive, double? Send) ReadNetwork(DateTime now)
    {
        long received = 0, sent = 0;
        foreach (NetworkInterface nic in NetworkInterface.GetAllNetworkInterfaces())
        {
            // Only interfaces that are up and not loopback add to the totals.
            if (nic.OperationalStatus != OperationalStatus.Up || nic.NetworkInterfaceType == NetworkInterfaceType.Loopback) continue;
            IPInterfaceStatistics stats = nic.GetIPStatistics();
            received += stats.BytesReceived;
            sent += stats.BytesSent;
        }
        var last = _lastNetwork;
        _lastNetwork = (received, sent, now);
        if (last is not { } previous) return (null, null);
        double seconds = (now - previous.At).TotalSeconds;
        if (seconds <= 0) return (null, null);
        // Converts bytes to megabits per second; 2,500,000 bytes over 2 s gives 10. A total that
        // shrank, as when an interface goes down, counts as 0.
        return (Math.Max(0, received - previous.Received) * 8 / seconds / 1_000_000, Math.Max(0, sent - previous.Sent) * 8 / seconds / 1_000_000);
    }

    private static IReadOnlyList<SystemDriveSnapshot> ReadDrives(Dictionary<string, double> driveIo)
    {
        List<SystemDriveSnapshot> drives = new();
        foreach (DriveInfo drive in DriveInfo.GetDrives())
        {
            try
            {
                // Only ready fixed drives with a size are listed; a drive that throws while it is
                // read is skipped.
                if (!drive.IsReady || drive.DriveType != DriveType.Fixed || drive.TotalSize <= 0) continue;
                // The drive name without its trailing separator (C:\ becomes C:) is the key the
                // per-drive rates are looked up by.
                string key = drive.Name.TrimEnd('\\', '/');
                drives.Add(new SystemDriveSnapshot(drive.Name, drive.VolumeLabel, drive.TotalSize - drive.TotalFreeSpace, drive.TotalSize,
                    driveIo.TryGetValue(key, out double rate) ? rate : null));
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
            }
        }
        return drives;
    }
}
