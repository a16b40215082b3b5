/*
 * Guards every request with one bearer token: InvokeAsync requires the Authorization header to
 * start with "Bearer " and the rest to match the configured token. Otherwise it answers 401 with a
 * challenge header and never calls the next delegate.
 */
using Microsoft.AspNetCore.Http;

namespace TorveRia.Mcp.Hosting;

/// <summary>
/// Единая bearer-авторизация MCP-эндпоинтов.
/// Токен — секрет, поэтому сравнивается за постоянное время.
/// </summary>
public sealed class McpAuthMiddleware
{
    private readonly RequestDelegate _next;
    private readonly string _expectedToken;

    public McpAuthMiddleware(RequestDelegate next, string expectedToken)
    {
        _next = next;
        _expectedToken = expectedToken ?? throw new ArgumentNullException(nameof(expectedToken));
    }

    public async Task InvokeAsync(HttpContext ctx)
    {
        string header = ctx.Request.Headers["Authorization"].ToString();
        // The prefix check is ordinal and case-sensitive, so "bearer abc" or a missing header
        // fails.
        if (!header.StartsWith("Bearer ", StringComparison.Ordinal)
            || !TimingSafeEquals(header.AsSpan("Bearer ".Length), _expectedToken.AsSpan()))
        {
            ctx.Response.StatusCode = StatusCodes.Status401Unauthorized;
            ctx.Response.Headers["WWW-Authenticate"] = "Bearer realm=\"LightStream MCP\"";
            await ctx.Response.WriteAsync("Unauthorized");
            return;
        }
        await _next(ctx);
    }

    private static bool TimingSafeEquals(ReadOnlySpan<char> a, ReadOnlySpan<char> b)
    {
        if (a.Length != b.Length) return false;
        int diff = 0;
        // OR-ing every char difference visits all positions, so loop time does not depend on where
        // a mismatch occurs.
        for (int i = 0; i < a.Length; i++) diff |= a[i] ^ b[i];
        return diff == 0;
    }
}
