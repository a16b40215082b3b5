/*
 * Reads CPU and GPU temperatures every five seconds and publishes each result as a new snapshot
 * that other services read through Current. A single hardware reader is created when sampling
 * starts and disposed when it stops. Status is logged only when it changes.
 */
using TorveRia.Web.Services;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace TorveRia.HardwareMonitor;

internal sealed class TemperatureSampler(ILogger<TemperatureSampler> logger) : BackgroundService
{
    /// <summary>
    /// Until the first read completes, readers see Pending with no temperatures.
    /// </summary>
    private HardwareTemperatureSnapshot _current = new(null, null, CpuTemperatureStatus.Pending, DateTimeOffset.UtcNow);

    /// <summary>
    /// Paired with Volatile.Write, this publishes each new snapshot reference across threads
    /// without a lock.
    /// </summary>
    public HardwareTemperatureSnapshot Current => Volatile.Read(ref _current);

    /// <summary>
    /// Task.Run moves the synchronous hardware reads off the host's startup path.
    /// </summary>
    protected override Task ExecuteAsync(CancellationToken stoppingToken) =>
        Task.Run(() => SampleAsync(stoppingToken), stoppingToken);

    private async Task SampleAsync(CancellationToken token)
    {
        using var hardware = new HardwareTemperatureReader(logger);
        CpuTemperatureStatus? previousStatus = null;
        while (!token.IsCancellationRequested)
        {
            try
            {
                var (cpu, gpu, status) = hardware.Read();
                Volatile.Write(ref _current, new HardwareTemperatureSnapshot(cpu, gpu, status, DateTimeOffset.UtcNow));
                // previousStatus starts as null, so the first read always logs its status.
                if (previousStatus != status)
                {
                    logger.LogInformation("CPU temperature status: {Status}", status);
                    if (status is CpuTemperatureStatus.DriverUnavailable or CpuTemperatureStatus.AccessDenied)
                    {
                        logger.LogWarning(
                            "CPU driver unavailable: {Status}. Check PawnIO installation and service account",
                            status);
                    }

                    previousStatus = status;
                }
            }
            catch (Exception exception)
            {
                logger.LogWarning(exception, "Hardware temperature sampling failed");
                // previousStatus is left unchanged here, so the next successful read is logged
                // only if its status differs from the last one logged.
                Volatile.Write(ref _current, new HardwareTemperatureSnapshot(
                    null, null, CpuTemperatureStatus.SensorUnavailable, DateTimeOffset.UtcNow));
            }

            try
            {
                await Task.Delay(TimeSpan.FromSeconds(5), token);
            }
            catch (OperationCanceledException) when (token.IsCancellationRequested)
            {
                break;
            }
        }
    }
}
