/*
 * Exposes the application's stored settings through an authorized REST API. Get copies the
 * settings service into a SettingsDto, and Post writes one back and then notifies subscribers
 * through SettingsChangedEvent. Theme and language have their own narrower endpoints, and their
 * GET endpoints are open to anonymous callers. The event aggregator and the settings service are
 * resolved from Prism's ContainerLocator, while LocalizationService arrives through constructor
 * injection.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Localization;
using Prism.Ioc;
using TorveRia.Common.Events;
using Prism.Events;
using TorveRia.Common.Interfaces;
using TorveRia.Web.Services;

namespace TorveRia.Controllers;

[ApiController]
[Authorize]
[Route("api/[controller]")]
public class SettingsController : ControllerBase
{
    private readonly IEventAggregator _events;
    private readonly LocalizationService _loc;
    private readonly ISettingsService _settings;

    /// <summary>
    /// Resolving from ContainerLocator.Container requires the Prism container to exist before the
    /// first request builds this controller.
    /// </summary>
    public SettingsController(LocalizationService loc)
    {
        _events = ContainerLocator.Container.Resolve<IEventAggregator>();
        _settings = ContainerLocator.Container.Resolve<ISettingsService>();
        _loc = loc;
    }

    [HttpGet]
    public ActionResult<SettingsDto> Get()
    {
        // Two names differ between the DTO and the service: AutoLoadFile maps to
        // OpenProjectOnStartup, and AutoLoadFileName maps to ProjectStartupFilename.
        var dto = new SettingsDto
        {
            RunOnWindowsStart = _settings.RunOnWindowsStart,
            OpenProjectOnStartup = _settings.AutoLoadFile,
            ProjectStartupFilename = _settings.AutoLoadFileName,
            StartSchedulerOnStartup = _settings.StartSchedulerOnStartup,
            EnableArtNetOnStartup = _settings.EnableArtNetOnStartup,
            HideUiOnAutoLoadFile = _settings.HideUiOnAutoLoadFile,
            ShowFPS = _settings.ShowFPS,
            DarkTheme = _settings.DarkTheme
        };

        return Ok(dto);
    }

    [HttpPost]
    public IActionResult Post(SettingsDto dto)
    {
        _settings.RunOnWindowsStart = dto.RunOnWindowsStart;
        _settings.AutoLoadFile = dto.OpenProjectOnStartup;
        // A null filename from the client is stored as an empty string, so the settings service
        // never receives null here.
        _settings.AutoLoadFileName = dto.ProjectStartupFilename ?? string.Empty;
        _settings.StartSchedulerOnStartup = dto.StartSchedulerOnStartup;
        _settings.EnableArtNetOnStartup = dto.EnableArtNetOnStartup;
        _settings.HideUiOnAutoLoadFile = dto.HideUiOnAutoLoadFile;
        _settings.ShowFPS = dto.ShowFPS;
        _settings.DarkTheme = dto.DarkTheme;

        // The event is published only after all eight fields are assigned, so any subscriber that
        // reads the settings back sees the complete new state, because the event itself carries no
        // payload.
        _events.GetEvent<SettingsChangedEvent>().Publish();
        return NoContent();
    }

    /// <summary>
    /// Anonymous access lets a page choose its theme before the user has signed in.
    /// </summary>
    [HttpGet("theme"), AllowAnonymous]
    public ActionResult<ThemeDto> GetTheme() => new ThemeDto { DarkTheme = _settings.DarkTheme };

    [HttpPost("theme")]
    public IActionResult SetTheme(ThemeDto dto)
    {
        // Only this one flag is written, and no SettingsChangedEvent is published for it.
        _settings.DarkTheme = dto.DarkTheme;
        return NoContent();
    }

    [HttpGet("language"), AllowAnonymous]
    public ActionResult<LanguageDto> GetLanguage() => new LanguageDto { Culture = _loc.CurrentCulture.Name };

    [HttpPost("language")]
    public IActionResult SetLanguage(LanguageDto dto)
    {
        // An unsupported culture returns 400 before the localization service or the cookie is
        // touched.
        if (!WebLanguages.Supported(dto.Culture)) return BadRequest();
        // Also remembered as a browser cookie so each browser keeps showing its own last choice.
        _loc.SetLanguage(dto.Culture);
        // The cookie name and value format come from CookieRequestCultureProvider, so request
        // localization can read the choice back on later requests. It lasts one year, uses Lax
        // SameSite, and is marked essential so consent policies do not drop it.
        Response.Cookies.Append(
            CookieRequestCultureProvider.DefaultCookieName,
            CookieRequestCultureProvider.MakeCookieValue(new RequestCulture(dto.Culture)),
            new CookieOptions { Expires = DateTimeOffset.UtcNow.AddYears(1), SameSite = SameSiteMode.Lax, IsEssential = true });
        return NoContent();
    }

    public class SettingsDto
    {
        public bool RunOnWindowsStart { get; set; }
        public bool OpenProjectOnStartup { get; set; }
        public string? ProjectStartupFilename { get; set; }
        public bool StartSchedulerOnStartup { get; set; }
        public bool EnableArtNetOnStartup { get; set; }
        public bool HideUiOnAutoLoadFile { get; set; }
        public bool ShowFPS { get; set; }
        public bool DarkTheme { get; set; }
    }

    public class ThemeDto
    {
        public bool DarkTheme { get; set; }
    }

    public class LanguageDto
    {
        public string Culture { get; set; } = string.Empty;
    }
}
