using System.Security.Cryptography;

namespace TorveRia.Mcp.Hosting;

/// <summary>
/// Настройки MCP-подключения, хранятся в пользовательских настройках ядра
/// <c>NorraNia.Properties.Settings.Default</c>.
/// Токен — секрет, генерируется при первом старте.
/// </summary>
public sealed class McpServerOptions
{
    public int Port { get; init; }
    public string Token { get; init; } = string.Empty;

    public bool AllowRead { get; init; }
    public bool AllowContent { get; init; }
    public bool AllowInfra { get; init; }

    /// <summary>
    /// Читает настройки; если токена еще нет, генерирует и сохраняет его.
    /// Порт по умолчанию — 7333.
    /// </summary>
    public static McpServerOptions LoadOrCreate()
    {
        var s = NorraNia.Properties.Settings.Default;
        var token = s.McpToken;
        // A blank stored token is treated as missing, so an empty token is never used as the
        // expected bearer.
        if (string.IsNullOrWhiteSpace(token))
        {
            token = GenerateToken();
            s.McpToken = token;
            // The token is saved at once so it stays the same across restarts.
            s.Save();
        }
        return new McpServerOptions
        {
            Port = s.McpPort > 0 ? s.McpPort : 7333,
            Token = token,
            AllowRead = s.McpAllowRead,
            AllowContent = s.McpAllowContent,
            AllowInfra = s.McpAllowInfra,
        };
    }

    /// <summary>
    /// Ротация токена: новый bearer генерируется, сохраняется в настройках
    /// и возвращается.
    /// </summary>
    public static string RotateToken()
    {
        var token = GenerateToken();
        var s = NorraNia.Properties.Settings.Default;
        s.McpToken = token;
        // Middleware already built keeps the token it was created with; this only changes the
        // stored value.
        s.Save();
        return token;
    }

    private static string GenerateToken()
    {
        Span<byte> bytes = stackalloc byte[32];
        RandomNumberGenerator.Fill(bytes);
        // 32 random bytes give 44 Base64 characters with one '=' pad; with '+' and '/' swapped for
        // URL-safe characters and the pad removed, 43 are left.
        return Convert.ToBase64String(bytes).Replace('+', '-').Replace('/', '_').TrimEnd('=');
    }
}
