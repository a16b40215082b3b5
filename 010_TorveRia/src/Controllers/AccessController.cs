/*
 * Exposes authenticated JSON endpoints under api/access for managing web sessions and QR login
 * tokens, with response caching turned off. Handlers hand the work to the static WebSessionStore
 * and QrLoginTokenStore. They use WebSessionAuth.SessionOf to find the caller's own session: Read
 * flags it as current, EndOthers passes it to the store and SetRole refuses to change it. QR
 * tokens are issued for the configured web server login, described by ToDto with their login URL,
 * and drawn as PNG on request. When the remote settings cannot be read, new tokens default to 5
 * minutes.
 */
using System.ComponentModel.DataAnnotations;
using TorveRia.Common;
using TorveRia.Common.Interfaces;
using TorveRia.Web.Services;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Prism.Ioc;
using QRCoder;

namespace TorveRia.Controllers;

///<summary>Telas WebAccess/WebSessions — sessões e tokens de login por QR.</summary>
[ApiController]
[Authorize]
[Route("api/access")]
[ResponseCache(NoStore = true, Location = ResponseCacheLocation.None)]
public sealed class AccessController : ControllerBase
{
    /// <summary>
    /// Both services are resolved from the Prism container when each controller instance is
    /// created, not injected through the constructor.
    /// </summary>
    private readonly ISettingsService _settings = ContainerLocator.Container.Resolve<ISettingsService>();
    private readonly IRemoteSettingsService _remote = ContainerLocator.Container.Resolve<IRemoteSettingsService>();

    /// <summary>
    /// Returned by Read: every listed session, the active QR tokens, and the lifetime a new token
    /// gets when the request gives none.
    /// </summary>
    public sealed record AccessSnapshot(List<SessionDto> Sessions, List<QrDto> Tokens, int DefaultLifetimeMinutes);
    /// <summary>
    /// Device holds WebUserAgent.Describe of the stored user agent. Current is true only for the
    /// session whose id matches the caller's.
    /// </summary>
    public sealed record SessionDto(string Id,
                                    string User,
                                    int Origin,
                                    string TokenId,
                                    int TokenSource,
                                    DateTime CreatedUtc,
                                    DateTime LastSeenUtc,
                                    string? Address,
                                    string? Device,
                                    bool Current,
                                    int Role);
    public sealed record QrDto(string Token,
                               string ShortId,
                               int Source,
                               DateTime? CreatedUtc,
                               DateTime ExpiresUtc,
                               int LifetimeMinutes,
                               bool Used,
                               int UseCount,
                               DateTime? LastUsedUtc,
                               string Url,
                               int Role);
    public sealed class CreateQrRequest
    {
        /// <summary>
        /// Null means DefaultLifetimeMinutes is used. A value outside 1 to 10080 minutes (seven
        /// days) fails model validation, which ApiController turns into a 400 before the action
        /// runs.
        /// </summary>
        [Range(1, 10080)] public int? LifetimeMinutes { get; set; }
        public int Role { get; set; }          // valor de WebRole — 0 = Operator
    }
    public sealed class RoleRequest
    {
        public int Role { get; set; }
    }
    public sealed record ErrorDto(string Code);
    public sealed record CountDto(int Count);

    [HttpGet]
    public IActionResult Read()
    {
        // Id of the caller's own session, compared with each session id to set the Current flag.
        var current = WebSessionAuth.SessionOf(User);
        var sessions = WebSessionStore.List()
            .Select(s => new SessionDto(s.Id,
                                        s.User,
                                        s.Origin,
                                        s.TokenId,
                                        s.TokenSource,
                                        s.CreatedUtc,
                                        s.LastSeenUtc,
                                        s.Address,
                                        WebUserAgent.Describe(s.UserAgent),
                                        s.Id == current,
                                        s.Role))
            .ToList();
        var tokens = QrLoginTokenStore.ListActive().Select(ToDto).ToList();
        return Ok(new AccessSnapshot(sessions, tokens, DefaultLifetimeMinutes()));
    }

    [HttpDelete("sessions/{id}")]
    public IActionResult EndSession(string id)
        => WebSessionStore.Revoke(id) ? NoContent() : NotFound();

    /// <summary>
    /// The caller's session id is passed to RevokeAll, and the count it returns is sent back.
    /// </summary>
    [HttpPost("sessions/end-others")]
    public IActionResult EndOthers()
        => Ok(new CountDto(WebSessionStore.RevokeAll(WebSessionAuth.SessionOf(User))));

    /// <summary>Muda o nível de acesso de uma sessão. Não é possível alterar o nível da própria.</summary>
    [HttpPost("sessions/{id}/role")]
    public IActionResult SetRole(string id, RoleRequest request)
    {
        // Checked before the role is validated, so a request on the caller's own session gets
        // OwnRole even when the role value is invalid.
        if (id == WebSessionAuth.SessionOf(User))
        {
            return BadRequest(new ErrorDto("OwnRole"));
        }
        if (!Enum.IsDefined(typeof(WebRole), request.Role))
        {
            return BadRequest(new ErrorDto("InvalidValues"));
        }
        // False from the store, for example for an unknown id, becomes 404.
        return WebSessionStore.SetRole(id, (WebRole)request.Role) ? NoContent() : NotFound();
    }

    [HttpPost("qr")]
    public IActionResult CreateQr(CreateQrRequest request)
    {
        var lifetime = request.LifetimeMinutes ?? DefaultLifetimeMinutes();
        // An undefined role number falls back to WebRole.Admin instead of being rejected.
        var role = Enum.IsDefined(typeof(WebRole), request.Role) ? (WebRole)request.Role : WebRole.Admin;
        var value = QrLoginTokenStore.Generate(_settings.WebServerLogin,
                                               TimeSpan.FromMinutes(lifetime),
                                               QrTokenSource.WebQr,
                                               role);
        // Generate returns only the token string, so its details are looked up again. If that
        // lookup finds nothing, the client gets a generic Problem response.
        var info = QrLoginTokenStore.Find(value);
        return info is null ? Problem() : Ok(ToDto(info));
    }

    [HttpDelete("qr/{token}")]
    public IActionResult RevokeQr(string token)
        => QrLoginTokenStore.Revoke(token) ? NoContent() : NotFound();

    [HttpPost("qr/revoke-all")]
    public IActionResult RevokeAllQr()
    {
        // Counted before revoking, because after RevokeAll the active list would be empty and the
        // count would be zero.
        var removed = QrLoginTokenStore.ListActive().Count;
        QrLoginTokenStore.RevokeAll();
        return Ok(new CountDto(removed));
    }

    /// <summary>PNG do QR Code — montado no servidor.</summary>
    [HttpGet("qr/{token}/image")]
    public IActionResult QrImage(string token)
    {
        // Unknown tokens get 404, so no image is produced for them.
        if (QrLoginTokenStore.Find(token) is null)
        {
            return NotFound();
        }
        using var generator = new QRCodeGenerator();
        // The image encodes the same login URL that ToDto returns, at error correction level Q.
        using var data = generator.CreateQrCode(WebAccessLinks.QrLoginUrl(_settings, token),
                                                QRCodeGenerator.ECCLevel.Q);
        using var qr = new PngByteQRCode(data);
        // 10 pixels per QR module.
        return File(qr.GetGraphic(10, true), "image/png");
    }

    /// <summary>Validade padrão dos tokens.</summary>
    private int DefaultLifetimeMinutes()
    {
        try
        {
            // Any exception while reading the remote settings yields the fixed 5-minute default.
            return _remote.Read(false).Access.TokenLifetimeMinutes;
        }
        catch
        {
            return 5;
        }
    }

    /// <summary>
    /// Url is built from the current settings on each call rather than stored with the token.
    /// </summary>
    private QrDto ToDto(QrTokenInfo t) => new(t.Token,
                                              t.ShortId,
                                              t.Source,
                                              t.CreatedUtc,
                                              t.ExpiresUtc,
                                              t.LifetimeMinutes,
                                              t.Used,
                                              t.UseCount,
                                              t.LastUsedUtc,
                                              WebAccessLinks.QrLoginUrl(_settings, t.Token),
                                              t.Role);
}
