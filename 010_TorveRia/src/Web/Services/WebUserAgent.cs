namespace TorveRia.Web.Services;

/// <summary>
/// Turns a raw HTTP <c>User-Agent</c> (a screenful of <c>Mozilla/5.0 … Chrome/120.0.0.0 …</c>
/// that helps nobody) into the short "Chrome · Windows" label the sessions list displays.
/// </summary>
/// <remarks>
/// Order matters — Edge reports Chrome, Opera/Yandex report Chrome too, and all of them include
/// "Safari", so the more specific token is tested first.
/// </remarks>
public static class WebUserAgent
{
    /// <summary>"Chrome · Windows", "Safari · iPhone", "curl" — or null when there is no UA at all.</summary>
    public static string? Describe(string? ua)
    {
        // Null, empty and whitespace-only headers give null so the caller can tell "no UA" from an
        // unrecognised one.
        if (string.IsNullOrWhiteSpace(ua)) return null;

        string? browser =
            Has(ua, "Edg/") || Has(ua, "EdgA/") || Has(ua, "EdgiOS/") ? "Edge"
            : Has(ua, "OPR/") || Has(ua, "Opera")                     ? "Opera"
            : Has(ua, "YaBrowser/")                                    ? "Yandex"
            : Has(ua, "SamsungBrowser/")                               ? "Samsung Internet"
            : Has(ua, "Firefox/") || Has(ua, "FxiOS/")                 ? "Firefox"
            : Has(ua, "Chrome/") || Has(ua, "CriOS/")                  ? "Chrome"
            : Has(ua, "Safari/")                                       ? "Safari"
            : Has(ua, "curl/")                                         ? "curl"
            : null;

        // iPhone and iPad are tested before "Mac OS X", since iOS user agents also contain that
        // text; Android before Linux for the same reason.
        string? platform =
            Has(ua, "iPhone")                  ? "iPhone"
            : Has(ua, "iPad")                  ? "iPad"
            : Has(ua, "Android")               ? "Android"
            : Has(ua, "Windows")               ? "Windows"
            : Has(ua, "Mac OS X") || Has(ua, "Macintosh") ? "macOS"
            : Has(ua, "Linux")                 ? "Linux"
            : null;

        // Matching either part alone is enough for a label, such as "curl" by itself or "Windows"
        // by itself.
        if (browser is null && platform is null)
        {
            // Unrecognised: show the UA itself, clipped so one exotic client cannot balloon a row.
            return ua.Length > 40 ? ua[..40] + "…" : ua;
        }

        return browser is not null
            ? platform is not null ? $"{browser} · {platform}" : browser
            : platform!;
    }

    /// <summary>
    /// Case-insensitive substring match, so the order of the chains above decides every overlap.
    /// </summary>
    private static bool Has(string ua, string part) => ua.Contains(part, StringComparison.OrdinalIgnoreCase);
}
