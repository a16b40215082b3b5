namespace TorveRia.Web.Services;

/// <summary>
/// Captures the client's cookie header so it can be forwarded on outgoing self-API requests.
/// </summary>
public sealed class SelfApiCookie
{
    /// <summary>The captured cookie header, or null when there is none.</summary>
    public string? Value { get; }

    public SelfApiCookie(IHttpContextAccessor accessor)
    {
        string? header = null;
        // Read failures are ignored and leave the cookie unset.
        try { header = accessor.HttpContext?.Request.Headers.Cookie.ToString(); }
        catch { }
        Value = string.IsNullOrEmpty(header) ? null : header;
    }

    /// <summary>Forwards the cookie on an outgoing self-API request.</summary>
    public void Apply(HttpClient client)
    {
        // Adds to DefaultRequestHeaders, so every later request on this client carries the cookie,
        // and calling Apply twice adds it twice.
        if (Value != null) client.DefaultRequestHeaders.Add("Cookie", Value);
    }
}
