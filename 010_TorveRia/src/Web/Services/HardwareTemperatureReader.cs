/*
 * Reads CPU and GPU temperatures through a LibreHardwareMonitor Computer that is opened on the
 * first Read and reopened after a one-minute wait if opening fails. Every Read first opens a
 * kernel device by path to get a CPU status. CPU hardware is enabled and sampled only when that
 * status is SensorUnavailable, which is what the probe returns when the device opens. GPU enabling
 * is retried on its own one-minute timer. The hottest value of each kind across all hardware is
 * returned, and a device that keeps failing is logged once until it succeeds again.
 */
using LibreHardwareMonitor.Hardware;
using Microsoft.Win32.SafeHandles;
using System.Runtime.InteropServices;

namespace TorveRia.Web.Services;

internal sealed class HardwareTemperatureReader(Microsoft.Extensions.Logging.ILogger logger) : IDisposable
{
    /// <summary>
    /// Null until the first successful open, and again after a failed open or Dispose, so the next
    /// Read past _retryAt builds a new Computer.
    /// </summary>
    private Computer? _computer;
    /// <summary>
    /// Shared by the open back-off and the CPU-enable back-off, so a failure in either delays both.
    /// </summary>
    private DateTimeOffset _retryAt;
    private DateTimeOffset _gpuRetryAt;
    /// <summary>
    /// Identifiers of hardware whose last sample threw, so a repeating failure is logged only on
    /// its first occurrence.
    /// </summary>
    private readonly HashSet<string> _failedDevices = [];

    [DllImport("kernel32.dll", EntryPoint = "CreateFile", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern SafeFileHandle CreateFile(string name, uint access, uint share, nint security, uint creation, uint flags, nint template);

    /// <summary>
    /// CpuStatus becomes Available whenever any CPU value was read, and otherwise passes the probe
    /// result through.
    /// </summary>
    public (double? Cpu, double? Gpu, CpuTemperatureStatus CpuStatus) Read()
    {
        var driverStatus = ProbeCpuDriver();
        if (_computer is null)
        {
            if (DateTimeOffset.UtcNow < _retryAt) return (null, null, driverStatus);
            try
            {
                _computer = new Computer();
                _computer.Open();
            }
            catch (Exception exception)
            {
                logger.LogWarning(exception, "Hardware temperature monitor could not initialize; retrying in one minute");
                // Drops the half-opened Computer so a later call starts from a fresh instance.
                Close();
                _retryAt = DateTimeOffset.UtcNow.AddMinutes(1);
                return (null, null, driverStatus);
            }
        }

        try
        {
            if (driverStatus == CpuTemperatureStatus.SensorUnavailable && !_computer.IsCpuEnabled && DateTimeOffset.UtcNow >= _retryAt)
                _computer.IsCpuEnabled = true; // A kernel driver may legally become ready after logon.
        }
        catch (Exception exception)
        {
            logger.LogWarning(exception, "CPU sensors could not initialize; retrying in one minute");
            _retryAt = DateTimeOffset.UtcNow.AddMinutes(1);
        }

        try
        {
            if (!_computer.IsGpuEnabled && DateTimeOffset.UtcNow >= _gpuRetryAt)
                _computer.IsGpuEnabled = true; // NVML can finish initializing after startup or an update.
        }
        catch (Exception exception)
        {
            logger.LogWarning(exception, "GPU sensors could not initialize; retrying in one minute");
            _gpuRetryAt = DateTimeOffset.UtcNow.AddMinutes(1);
        }

        double? cpu = null, gpu = null;
        foreach (var hardware in _computer.Hardware)
        {
            var isCpu = hardware.HardwareType == HardwareType.Cpu;
            // When the probe did not report SensorUnavailable, CPU hardware is skipped even if it
            // was enabled earlier, so cpu stays null and the probe status is returned.
            if (isCpu && driverStatus != CpuTemperatureStatus.SensorUnavailable) continue;

            try
            {
                hardware.Update();
                var temperatures = hardware.Sensors
                    .Where(x => x.SensorType == SensorType.Temperature)
                    .Select(x => (x.Name, (double?)x.Value));
                var value = isCpu
                    ? TemperatureSensorSelection.Cpu(temperatures)
                    : TemperatureSensorSelection.Gpu(temperatures);
                if (isCpu) cpu = Max(cpu, value);
                else gpu = Max(gpu, value);
                // A success clears the failure mark, so a later failure of the same device is
                // logged again.
                _failedDevices.Remove(hardware.Identifier.ToString());
            }
            catch (Exception exception)
            {
                if (_failedDevices.Add(hardware.Identifier.ToString()))
                    logger.LogWarning(exception, "Temperature sampling failed for {Hardware}", hardware.Name);
            }
        }

        return (cpu, gpu, cpu.HasValue ? CpuTemperatureStatus.Available : driverStatus);
    }

    /// <summary>
    /// Ignores nulls: Max(null, 70) is 70, Max(60, 70) is 70, and two nulls give null.
    /// </summary>
    private static double? Max(double? first, double? second) =>
        first.HasValue && second.HasValue ? Math.Max(first.Value, second.Value) : first ?? second;

    private static CpuTemperatureStatus ProbeCpuDriver()
    {
        // The handle is opened only to test whether the device exists and can be opened with read
        // and write access; the using disposes it at once.
        using var handle = CreateFile(
            @"\\?\GLOBALROOT\Device\PawnIO",
            0x00000001 | 0x00000002, // FILE_READ_DATA | FILE_WRITE_DATA
            0x00000001 | 0x00000002, // FILE_SHARE_READ | FILE_SHARE_WRITE
            nint.Zero,
            3, // OPEN_EXISTING
            0x00000080, // FILE_ATTRIBUTE_NORMAL
            nint.Zero);
        if (!handle.IsInvalid) return CpuTemperatureStatus.SensorUnavailable;
        var error = Marshal.GetLastWin32Error();
        // Win32 error 2 or 3 (file or path not found) and any unlisted error map to
        // DriverUnavailable; only 5 (access denied) maps to AccessDenied.
        return error is 2 or 3
            ? CpuTemperatureStatus.DriverUnavailable
            : error == 5 ? CpuTemperatureStatus.AccessDenied : CpuTemperatureStatus.DriverUnavailable;
    }

    public void Dispose() => Close();

    /// <summary>
    /// Cleanup errors are only logged at debug level, and _computer is cleared even when Close
    /// throws.
    /// </summary>
    private void Close()
    {
        try { _computer?.Close(); }
        catch (Exception exception) { logger.LogDebug(exception, "Hardware monitor cleanup failed"); }
        _computer = null;
    }
}
