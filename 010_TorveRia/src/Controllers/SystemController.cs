/*
 * Serves machine-level data and power actions to the authorized web UI. Live gauges come from the
 * cached sample in SystemMetricsService, and history comes from SystemMetricsHistory once it
 * signals that it is ready. The uptime, FPS and build information endpoints read injected
 * services. Reboot and shutdown launch the Windows shutdown command. The info endpoint combines
 * registry values from the current user hive with WMI hardware queries run through ReadHardware,
 * and each source falls back to an empty string or zero, so the response is still returned when a
 * source fails.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Win32;
using System.Diagnostics;
using System.Globalization;
using System.Management;
using System.Runtime.InteropServices;
using TorveRia.Common.Interfaces;
using TorveRia.Web.Services;

namespace TorveRia.Controllers;

[ApiController]
[Authorize]
[Route("api/[controller]")]
public class SystemController : ControllerBase
{
    private readonly IApplicationStatusService _appStatus;
    private readonly IWebServerService _webServer;
    private readonly ISystemInfoService _infoService;
    private readonly SystemMetricsService _metrics;

    public SystemController(
        IApplicationStatusService appStatus,
        IWebServerService webServer,
        ISystemInfoService infoService,
        SystemMetricsService metrics)
    {
        _appStatus = appStatus;
        _webServer = webServer;
        _infoService = infoService;
        _metrics = metrics;
    }

    // Live gauges: the latest cached sample.
    [HttpGet("metrics")]
    [ResponseCache(NoStore = true, Location = ResponseCacheLocation.None)]
    public ActionResult<SystemMetricsSnapshot> GetMetrics()
    {
        // The snapshot is read once, so the freshness checks and the returned value refer to the
        // same sample.
        var snapshot = _metrics.Current;
        // Never sampled yet or stale → treat as unavailable rather than zeros.
        if (snapshot.Timestamp == default
            || DateTimeOffset.UtcNow - snapshot.Timestamp > TimeSpan.FromSeconds(5))
            return StatusCode(StatusCodes.Status503ServiceUnavailable);
        return snapshot;
    }

    // Historical load for one metric (0..3), either for the last 1/6/24 hours or, with
    // `from`/`to` (unix seconds, passed together), for an explicit time range.
    [HttpGet("history")]
    [ResponseCache(NoStore = true, Location = ResponseCacheLocation.None)]
    public async Task<ActionResult<SystemLoadHistory>> GetHistory(
        [FromServices] SystemMetricsHistory history,
        [FromQuery] int metric = 0,
        [FromQuery] int hours = 24,
        [FromQuery] long? from = null,
        [FromQuery] long? to = null)
    {
        // Hours must be exactly 1, 6 or 24, so hours=12 returns 400 even when from and to are
        // supplied. For example, from=1000 with to=88401 spans 87401 seconds, which exceeds 86400,
        // and is rejected.
        if (metric is < 0 or > 3 || hours is not (1 or 6 or 24))
            return BadRequest();
        // `from`/`to` are passed together, `to` must be after `from`, the range is capped at
        // one day and may reach at most a moment into the future.
        if ((from == null) != (to == null) || from is { } rangeSeconds &&
            (rangeSeconds < 0 || to!.Value <= rangeSeconds
             || to.Value - rangeSeconds > 86400
             || to.Value > DateTimeOffset.UtcNow.ToUnixTimeSeconds() + 2))
            return BadRequest();
        // The request waits on history.Ready before reading, and that wait is cancelled if the
        // client disconnects.
        await history.Ready.WaitAsync(HttpContext.RequestAborted);
        // Supplying from and to selects ReadRange, and the hours value is ignored. Otherwise Read
        // returns the last 1, 6 or 24 hours.
        return from is { } fromUnix
            ? history.ReadRange(metric, fromUnix, to!.Value)
            : history.Read(metric, hours);
    }

    /// <summary>
    /// The /r switch restarts Windows, and /t 0 removes the delay.
    /// </summary>
    [HttpPost("reboot")]
    public IActionResult Reboot() => RunShutdown("/r /t 0");

    /// <summary>
    /// The /s switch powers off Windows, and /t 0 removes the delay.
    /// </summary>
    [HttpPost("shutdown")]
    public IActionResult Shutdown() => RunShutdown("/s /t 0");

    private IActionResult RunShutdown(string arguments)
    {
        try
        {
            // The process is started without a shell or window and is not awaited, so 204 means
            // only that the command was launched.
            Process.Start(new ProcessStartInfo("shutdown", arguments) { CreateNoWindow = true, UseShellExecute = false });
        }
        catch
        {
            // Any failure to start the process becomes a 500 response with no body.
            return StatusCode(StatusCodes.Status500InternalServerError);
        }
        return NoContent();
    }

    [HttpGet("uptime")]
    public ActionResult<SystemUptimeDto> GetUptime()
    {
        // Both start times are subtracted from UTC now, so they are expected to be UTC values.
        var now = DateTime.UtcNow;
        var app = now - _appStatus.ApplicationStartTime;
        // Server stays null while the web server has no StartTime.
        TimeSpan? server = _webServer.StartTime is { } s ? now - s : null;
        return new SystemUptimeDto { Application = app, Server = server };
    }

    [HttpGet("fps")]
    public ActionResult<FpsDto> GetFps()
    {
        var fps = _infoService.Fps;
        return new FpsDto { Fps = fps };
    }

    [HttpGet("info")]
    public ActionResult<SystemInfoDto> GetInfo()
    {
        var version = _infoService.Version?.ToString() ?? string.Empty;
        var key = string.Empty;
        var expired = string.Empty;
        var universes = 0;

        try
        {
            // The first registry key name is tried, and the second is used only when the first is
            // absent.
            using var reg = Registry.CurrentUser.OpenSubKey(@"SOFTWARE\LightStream")
                ?? Registry.CurrentUser.OpenSubKey(@"SOFTWARE\LightMaster");
            if (reg != null)
            {
                key = reg.GetValue("key")?.ToString() ?? string.Empty;
                expired = reg.GetValue("expired")?.ToString() ?? string.Empty;
                // A parsable expiry date is rewritten as dd-MM-yyyy using current-culture parsing.
                // Otherwise the raw registry text is returned unchanged.
                if (DateTime.TryParse(expired, out var expDate))
                    expired = expDate.ToString("dd-MM-yyyy");
                var universesString = reg.GetValue("universes")?.ToString();
                // Universes stays 0 when the value is missing or is not an invariant-culture
                // integer.
                if (!string.IsNullOrEmpty(universesString))
                    int.TryParse(universesString, NumberStyles.Integer, CultureInfo.InvariantCulture, out universes);
            }
        }
        catch
        {
            // best-effort: keep whatever was read so far
        }

        return new SystemInfoDto
        {
            BuildVersion = version,
            LicenseKey = key,
            LicenseExpires = expired,
            Universes = universes,
            Processor = GetProcessor(),
            Video = GetVideo(),
            Ram = GetRam(),
            WindowsVersion = RuntimeInformation.OSDescription
        };
    }

    private static string GetVideo() => ReadHardware("Win32_VideoController", "Name");

    private static string GetProcessor() => ReadHardware("Win32_Processor", "Name");

    private static string GetRam()
    {
        var totalRaw = ReadHardware("Win32_ComputerSystem", "TotalPhysicalMemory");
        if (!double.TryParse(totalRaw, NumberStyles.Float, CultureInfo.InvariantCulture, out var totalBytes))
            return string.Empty;
        // Dividing by 1048576 (2^20) converts bytes to megabytes, so 17179869184 becomes "RAM
        // 16384MB". An empty or unparsable WMI result yields an empty string instead.
        var megabytes = Math.Round(totalBytes / 1048576d);
        return "RAM " + megabytes.ToString(CultureInfo.InvariantCulture) + "MB";
    }

    private static string ReadHardware(string className, string property)
    {
        try
        {
            // This builds a WQL query such as SELECT Name FROM Win32_Processor. Every instance
            // with a non-blank value is joined with ", ", so two video adapters appear as "A, B".
            using var searcher = new ManagementObjectSearcher("SELECT " + property + " FROM " + className);
            // The two-second timeout limits how long a slow WMI query can hold up the info
            // request.
            searcher.Options.Timeout = TimeSpan.FromSeconds(2);
            using var items = searcher.Get();
            var values = new List<string>();
            foreach (ManagementObject item in items)
            {
                // Each ManagementObject is disposed right after its property is read.
                using var _ = item;
                var value = item[property]?.ToString();
                if (!string.IsNullOrWhiteSpace(value))
                    values.Add(value);
            }
            return string.Join(", ", values);
        }
        catch (Exception ex) when (ex is ManagementException or COMException or UnauthorizedAccessException or PlatformNotSupportedException)
        {
            // Only the listed WMI, COM, permission and platform exceptions become an empty string.
            // Any other exception propagates to the caller.
            return string.Empty;
        }
    }

    public class SystemUptimeDto
    {
        public TimeSpan Application { get; set; }
        public TimeSpan? Server { get; set; }
    }

    public class FpsDto
    {
        public int Fps { get; set; }
    }

    public class SystemInfoDto
    {
        public string BuildVersion { get; set; } = string.Empty;
        public string LicenseKey { get; set; } = string.Empty;
        public string LicenseExpires { get; set; } = string.Empty;
        public int Universes { get; set; }
        public string Processor { get; set; } = string.Empty;
        public string Video { get; set; } = string.Empty;
        public string Ram { get; set; } = string.Empty;
        public string WindowsVersion { get; set; } = string.Empty;
    }
}
