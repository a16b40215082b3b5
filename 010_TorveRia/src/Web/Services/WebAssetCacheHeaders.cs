using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.Headers;
using Microsoft.AspNetCore.StaticFiles;
using Microsoft.Net.Http.Headers;

namespace TorveRia.Web.Services;

/// <summary>
/// The caching policy for the static files, written down once so every host serving them applies
/// the same one.
/// </summary>
/// <remarks>
/// The files are <b>unversioned</b>, so scripts, styles and pages must revalidate on every load
/// (<c>no-cache</c>); <b>fonts</b> do not change when the app updates, so a client may reuse them
/// for <see cref="FontMaxAge"/>.
/// </remarks>
public static class WebAssetCacheHeaders
{
    /// <summary>How long a client may reuse a font before asking again.</summary>
    public static readonly TimeSpan FontMaxAge = TimeSpan.FromDays(30);

    /// <summary>
    /// Chosen by file name only; content type plays no part.
    /// </summary>
    public static void Apply(StaticFileResponseContext ctx)
    {
        ResponseHeaders headers = ctx.Context.Response.GetTypedHeaders();

        if (IsFont(ctx.File.Name))
        {
            // Public lets shared caches keep fonts as well, for up to 30 days.
            headers.CacheControl = new CacheControlHeaderValue { Public = true, MaxAge = FontMaxAge };
        }
        else
        {
            // "no-cache" does not forbid reuse; it requires revalidation before each reuse.
            headers.CacheControl = new CacheControlHeaderValue { NoCache = true };
        }
    }

    /// <summary>
    /// Extensions not listed here fall under no-cache, so any new font format has to be added to
    /// stay cacheable.
    /// </summary>
    public static bool IsFont(string name)
        => name.EndsWith(".woff2", StringComparison.OrdinalIgnoreCase)
           || name.EndsWith(".woff", StringComparison.OrdinalIgnoreCase)
           || name.EndsWith(".ttf", StringComparison.OrdinalIgnoreCase)
           || name.EndsWith(".otf", StringComparison.OrdinalIgnoreCase);
}
