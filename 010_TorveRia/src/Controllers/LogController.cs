/*
 * Serves the application log file over an authorized API as a parsed page of entries, as raw bytes
 * for download, or clears it. Each request builds the file path anew from the settings service's
 * PathProgrammDocs. Any exception from AppLogFile comes back as a 500 that carries only the
 * exception message.
 */
using TorveRia.Common.Interfaces;
using TorveRia.Common.Utils;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Prism.Ioc;

namespace TorveRia.Controllers;

/// <summary>
/// The application log (log.txt in the program's documents folder): the latest entries and the
/// whole file on demand, read on every request.
/// </summary>
[ApiController]
[Authorize]
[Route("api/[controller]")]
public class LogController : ControllerBase
{
    /// <summary>
    /// Resolved from the Prism container when the controller is constructed, not injected through
    /// the constructor.
    /// </summary>
    private readonly ISettingsService _settings = ContainerLocator.Container.Resolve<ISettingsService>();

    [HttpGet]
    public ActionResult<LogPageDto> Get()
    {
        try
        {
            var read = AppLogFile.Read(AppLogFile.PathIn(_settings.PathProgrammDocs), 2000);
            // The page reports read.Total next to the entries, so callers can compare it with the
            // number of entries they received.
            return Ok(new LogPageDto(read.Total, read.Entries));
        }
        catch (Exception exc)
        {
            return StatusCode(500, exc.Message);
        }
    }

    [HttpGet("download")]
    [ResponseCache(NoStore = true, Location = ResponseCacheLocation.None)]
    public IActionResult Download()
    {
        try
        {
            var bytes = AppLogFile.ReadBytes(AppLogFile.PathIn(_settings.PathProgrammDocs));
            // Sent as a UTF-8 text attachment named log.txt.
            return File(bytes, "text/plain; charset=utf-8", "log.txt");
        }
        catch (Exception exc)
        {
            return StatusCode(500, exc.Message);
        }
    }

    [HttpPost("clear")]
    public IActionResult Clear()
    {
        try
        {
            AppLogFile.Clear(AppLogFile.PathIn(_settings.PathProgrammDocs));
        }
        catch (Exception exc)
        {
            return StatusCode(500, exc.Message);
        }

        // Reached only when Clear did not throw.
        return NoContent();
    }

    public record LogPageDto(int Total, IReadOnlyList<AppLogEntry> Entries);
}
