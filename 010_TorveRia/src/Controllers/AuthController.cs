using TorveRia.Common;
using TorveRia.Common.Interfaces;
using TorveRia.Web.Services;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Authentication.Cookies;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Prism.Ioc;

namespace TorveRia.Controllers;

/// <summary>
/// Endpoints qui émettent le cookie de session pour le visiteur connecté.
/// <list type="bullet">
/// <item><c>POST /api/auth/login</c> — identifiants (mot de passe) → session <see cref="WebSessionOrigin.Password"/>.</item>
/// <item><c>GET /api/auth/qrlogin?token=...</c> — jeton à usage unique → session <see cref="WebSessionOrigin.QrCode"/>.</item>
/// <item><c>POST /api/auth/logout</c> — révoque la session de l'appelant.</item>
/// </list>
/// </summary>
[ApiController]
[Route("api/[controller]")]
public class AuthController : ControllerBase
{
    private readonly ISettingsService _settings;

    /// <summary>
    /// The settings service is taken from the Prism container, not from ASP.NET Core dependency
    /// injection.
    /// </summary>
    public AuthController()
    {
        _settings = ContainerLocator.Container.Resolve<ISettingsService>();
    }

    [HttpPost("login")]
    [AllowAnonymous]
    public async Task<IActionResult> Login(LoginDto dto)
    {
        var login = _settings.WebServerLogin;
        var password = _settings.WebServerPassword;

        // Both values are read from settings on each request, so a changed login or password
        // applies to the next attempt.
        if (dto.Username == login && dto.Password == password)
        {
            await WebSessionAuth.SignInAsync(HttpContext, _settings, dto.Username, WebSessionOrigin.Password, null);
            return NoContent();
        }
        else
        {
            return Unauthorized();
        }
    }

    [HttpGet("qrlogin")]
    [AllowAnonymous]
    public async Task<IActionResult> LoginViaToken([FromQuery] string? token)
    {
        // The token is consumed before the login check, so a token whose login no longer matches
        // the configured one is still used up.
        if (!QrLoginTokenStore.TryUse(token, out var login, out var info) || login != _settings.WebServerLogin)
            return Redirect("/invalid-qr");

        await WebSessionAuth.SignInAsync(HttpContext, _settings, login, WebSessionOrigin.QrCode, info);
        // Only a Panel role goes to the trigger page; a null info or any other role lands on the
        // root.
        return Redirect(info?.Role == (int)WebRole.Panel ? "/trigger-ui" : "/");
    }

    [HttpPost("logout")]
    public async Task<IActionResult> Logout()
    {
        await SignOutInternal();
        return NoContent();
    }

    /// <summary>
    /// Anonymous so an expired or missing session can still reach the redirect to the login page.
    /// </summary>
    [HttpGet("logout")]
    [AllowAnonymous]
    public async Task<IActionResult> LogoutGet()
    {
        await SignOutInternal();
        return Redirect("/login");
    }

    private async Task SignOutInternal()
    {
        var sid = WebSessionAuth.SessionOf(HttpContext.User);
        // Requests without a session id skip revocation but still have their cookie cleared.
        if (sid != null) WebSessionStore.Revoke(sid);
        // Révoque la session métier, puis efface le ticket et le cookie d'authentification.
        await HttpContext.SignOutAsync(CookieAuthenticationDefaults.AuthenticationScheme);
        // Deletes the cookie by the default scheme name as well, in case the sign-out call leaves
        // it on the client.
        HttpContext.Response.Cookies.Delete(CookieAuthenticationDefaults.CookiePrefix + CookieAuthenticationDefaults.AuthenticationScheme);
    }

    public record LoginDto(string Username, string Password);
}
