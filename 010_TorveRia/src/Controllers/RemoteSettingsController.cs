/*
 * Reads and updates remotely configurable settings through an authenticated, uncached HTTP API.
 * Every action except the LTC read goes through Execute, which runs work one request at a time
 * behind a process-wide semaphore, on the thread pool. Apply calls a service apply function, then
 * returns either the matching section of a fresh snapshot or a 400 with the error code. Access
 * also checks the current password, and revokes sessions and QR login tokens when credentials
 * change.
 */
using System.ComponentModel.DataAnnotations;
using TorveRia.Common;
using TorveRia.Common.Interfaces;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Prism.Ioc;

namespace TorveRia.Controllers;

[ApiController]
[Authorize]
[Route("api/settings")]
[ResponseCache(NoStore = true, Location = ResponseCacheLocation.None)]
public sealed class RemoteSettingsController : ControllerBase
{
    /// <summary>
    /// Services come from the Prism container locator when the controller is constructed, not
    /// through constructor injection.
    /// </summary>
    private readonly IRemoteSettingsService _remote = ContainerLocator.Container.Resolve<IRemoteSettingsService>();
    private readonly ISettingsService _settings = ContainerLocator.Container.Resolve<ISettingsService>();
    /// <summary>
    /// Static, because ASP.NET Core creates a controller per request; one shared semaphore
    /// serializes work across all of them.
    /// </summary>
    private static readonly SemaphoreSlim Gate = new(1, 1);

    [HttpGet("remote")]
    public Task<IActionResult> Read() => Execute(() => Ok(_remote.Read(true)));

    [HttpPost("startup")]
    public Task<IActionResult> Startup(StartupOptions options) =>
        Apply(() => _remote.Apply(options), s => s.Startup);

    [HttpPost("artnet")]
    public Task<IActionResult> ArtNet(ArtNetOptions options) =>
        Apply(() => _remote.Apply(options), s => s.ArtNet);

    [HttpPost("location")]
    public Task<IActionResult> Location(LocationOptions options) =>
        Apply(() => _remote.Apply(options), s => s.Location);

    [HttpPost("cache")]
    public Task<IActionResult> Cache(CacheOptions options) =>
        Apply(() => _remote.Apply(options), s => s.Cache, true);

    [HttpPost("osc")]
    public Task<IActionResult> Osc(OscOptions options) =>
        Apply(() => _remote.Apply(options), s => s.Osc);

    [HttpPost("timecode")]
    public Task<IActionResult> Timecode(TimecodeOptions options) =>
        Apply(() => _remote.Apply(options), s => s.Timecode);

    /// <summary>
    /// Not wrapped in Execute, so it neither waits on Gate nor gets the logged 500 mapping.
    /// </summary>
    [HttpGet("ltc")]
    public IActionResult Ltc() => Ok(_remote.ReadLtcStatus());

    [HttpPost("cache/clear")]
    public Task<IActionResult> ClearCache(ClearRequest request) => Execute(() =>
    {
        if (!request.Confirmed) return BadRequest(new ErrorDto("ConfirmationRequired"));
        _remote.ClearCache();
        return Ok(_remote.Read(true).Cache);
    });

    [HttpPost("access")]
    public Task<IActionResult> Access(AccessRequest request) => Execute(() =>
    {
        // A changed login or any non-empty new password counts as a credential change. Same login
        // with NewPassword null updates only the other access options and needs no current
        // password.
        var secretChanged = request.Login != _settings.WebServerLogin || !string.IsNullOrEmpty(request.NewPassword);
        if (secretChanged && request.CurrentPassword != _settings.WebServerPassword)
            return BadRequest(new ErrorDto("CurrentPasswordIncorrect"));
        if (string.IsNullOrWhiteSpace(request.Login))
            return BadRequest(new ErrorDto("InvalidValues"));

        if (secretChanged)
        {
            // Revocation happens before the new values are stored and only when credentials
            // change.
            QrLoginTokenStore.RevokeAll();
            WebSessionStore.RevokeAll();
        }

        _remote.Apply(request, request.NewPassword);
        return Ok(new AccessResult(_remote.Read(false).Access, secretChanged));
    });

    private Task<IActionResult> Apply<T>(Func<string?> apply, Func<RemoteSettingsSnapshot, T> select, bool readCache = false) => Execute(() =>
    {
        var error = apply();
        return error is null ? Ok(select(_remote.Read(readCache))) : BadRequest(new ErrorDto(error));
    });

    private async Task<IActionResult> Execute(Func<IActionResult> action)
    {
        // If the request aborts while waiting, WaitAsync throws before the try, so Release is
        // never called for a slot that was not taken.
        await Gate.WaitAsync(HttpContext.RequestAborted);
        // Cancellations propagate to the caller; any other exception is logged and answered with
        // 500 and RequestFailed.
        try { return await Task.Run(action, HttpContext.RequestAborted); }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            HttpContext.RequestServices.GetRequiredService<ILogger<RemoteSettingsController>>()
                .LogWarning(ex, "Remote settings operation failed");
            return StatusCode(500, new ErrorDto("RequestFailed"));
        }
        finally { Gate.Release(); }
    }

    public record ErrorDto(string Code);
    public record ClearRequest(bool Confirmed);
    public sealed class AccessRequest : AccessOptions
    {
        [StringLength(256)]
        public string? CurrentPassword { get; set; }

        /// <summary>
        /// An empty string fails model validation and gets an automatic 400, so null is the only
        /// way to leave the password unchanged.
        /// </summary>
        [StringLength(256, MinimumLength = 1)]
        public string? NewPassword { get; set; }
    }

    public record AccessResult(AccessOptions Settings, bool CredentialsChanged);
}
