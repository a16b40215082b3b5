using TorveRia.Common.Interfaces;

namespace TorveRia.Web.Services;

/// <summary>
/// Address builders for links the desktop shows that open in a phone or another device. These URLs
/// are embedded in a QR code, so they use the best address the web server is reachable on, and only
/// fall back to <c>localhost</c> when there is none.
/// </summary>
public static class WebAccessLinks
{
    /// <summary>
    /// The one-time QR login link as it should appear in a QR code. <c>/api/auth/qrlogin</c> is the
    /// endpoint that consumes the token and signs the device in.
    /// </summary>
    public static string QrLoginUrl(ISettingsService settings, string token)
        => QrLoginUrl(WebServerAddress.Best()?.ToString() ?? "localhost", settings.WebServerPort, token);

    public static string QrLoginUrl(string address, int port, string token)
        => port == 443
            ? $"https://{address}/api/auth/qrlogin?token={token}"
            : $"https://{address}:{port}/api/auth/qrlogin?token={token}";
}
