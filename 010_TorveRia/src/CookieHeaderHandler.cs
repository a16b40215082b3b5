/*
 * Forwards the Cookie header of the current incoming request onto each outgoing HttpClient request
 * that passes through this handler.
 */
using Microsoft.AspNetCore.Http;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

public class CookieHeaderHandler(IHttpContextAccessor accessor) : DelegatingHandler
{
    private readonly IHttpContextAccessor _accessor = accessor;

    protected override Task<HttpResponseMessage> SendAsync(
        HttpRequestMessage request, CancellationToken cancellationToken)
    {
        // читаем сырой заголовок "Cookie" из входящего HTTP-запроса
        var cookieHeader = _accessor.HttpContext?.Request.Headers["Cookie"].ToString();

        // With no current HttpContext or no cookies sent by the caller, the request goes out
        // unchanged.
        if (!string.IsNullOrEmpty(cookieHeader))
            request.Headers.Add("Cookie", cookieHeader);

        return base.SendAsync(request, cancellationToken);
    }
}
