namespace TorveRia.Web.Services;

using System.Security.Claims;
using TorveRia.Common;
using TorveRia.Common.Interfaces;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Authentication.Cookies;
using Microsoft.AspNetCore.Http;

/// <summary>
/// Cookie sign-in and revalidation for the WebUI. Every cookie is bound to a
/// server-side session so logins are visible to (and revocable by) the server.
/// </summary>
internal static class WebSessionAuth
{
	/// <summary>Signs a client in, recording the session and its origin.</summary>
	public static async Task SignInAsync(HttpContext http, ISettingsService settings, string user,
		WebSessionOrigin origin, QrTokenInfo? token)
	{
		// Role is decided once here and frozen into the session.
		WebRole role = (WebRole?)token?.Role ?? WebRole.Admin;
		string sessionId = WebSessionStore.Create(user, origin, token, AddressOf(http), UserAgentOf(http), role: role);

		Claim[] claims =
		[
			new Claim(ClaimTypes.Name, user),
			new Claim(WebCredentialStamp.Claim, WebCredentialStamp.Current(settings)),
			new Claim("ls-session", sessionId),
			new Claim(ClaimTypes.Role, WebRoles.Name(role))
		];
		var identity = new ClaimsIdentity(claims, "Cookies");
		await http.SignInAsync("Cookies", new ClaimsPrincipal(identity));
	}

	public static WebRole RoleOf(ClaimsPrincipal? principal) =>
		WebRoles.Parse(principal?.FindFirst(ClaimTypes.Role)?.Value);

	/// <summary>True when the signed-in client is a panel (read-only) client.</summary>
	public static bool IsPanel(ClaimsPrincipal? principal) =>
		principal?.Identity?.IsAuthenticated == true && RoleOf(principal) == WebRole.Panel;

	/// <summary>
	/// Replaces the session and role claims on the cookie principal.
	/// </summary>
	private static ClaimsPrincipal WithSession(ClaimsPrincipal principal, string sessionId, WebRole role)
	{
		IEnumerable<Claim> claims = principal.Claims
		    .Where(c => c.Type != "ls-session" && c.Type != ClaimTypes.Role)
		    .Append(new Claim("ls-session", sessionId))
		    .Append(new Claim(ClaimTypes.Role, WebRoles.Name(role)));
		return new ClaimsPrincipal(new ClaimsIdentity(claims, "Cookies"));
	}

	/// <summary>The session id carried by the cookie, or null.</summary>
	public static string? SessionOf(ClaimsPrincipal? principal) => principal?.FindFirst("ls-session")?.Value;

	public static async Task ValidateAsync(CookieValidatePrincipalContext context, ISettingsService settings)
	{
		ClaimsPrincipal? principal = context.Principal;
		// A missing stamp claim compares as null, never equal to a hex digest, so such cookies are
		// also rejected.
		if (principal?.FindFirst(WebCredentialStamp.Claim)?.Value != WebCredentialStamp.Current(settings))
		{
			// The server's credentials changed: revoke the session the cookie carried.
			string? stale = SessionOf(principal);
			// Revoking before signing out keeps another copy of the same cookie from reviving the
			// session.
			if (stale != null) WebSessionStore.Revoke(stale);
			await RejectAsync(context);
			return;
		}

		HttpContext http = context.HttpContext;
		string? sessionId = SessionOf(principal);

		// Migration: a cookie issued before session tracking has no session claim.
		// Adopt it by recording a session for it, then it behaves like any other.
		if (sessionId == null)
		{
			string? raw = http.Request.Cookies[CookieAuthenticationDefaults.CookiePrefix + "Cookies"];
			// The raw cookie value is passed so the store can recognise the same legacy cookie on
			// later requests; the configured login stands in when the identity has no name.
			sessionId = WebSessionStore.AdoptLegacy(principal!.Identity?.Name ?? settings.WebServerLogin,
			                                        raw, AddressOf(http), UserAgentOf(http));
			// Returning here skips Touch for this request; the adopted session is checked from the
			// next request on.
			context.ReplacePrincipal(WithSession(principal, sessionId, WebSessionStore.RoleOf(sessionId) ?? WebRole.Admin));
			// Renewal reissues the cookie with the new session claim so adoption happens once per
			// cookie.
			context.ShouldRenew = true;
			return;
		}

		// A false return means the session is unknown or revoked, and the cookie is rejected.
		if (!WebSessionStore.Touch(sessionId, AddressOf(http), UserAgentOf(http)))
		{
			await RejectAsync(context);
			return;
		}

		// The authoritative role lives in the session; keep the principal's claim in step with it.
		WebRole role = WebSessionStore.RoleOf(sessionId) ?? WebRole.Admin;
		// The null check catches cookies with no role claim, which Parse would otherwise read as
		// Admin and treat as matching.
		if (RoleOf(principal) != role || principal.FindFirst(ClaimTypes.Role) == null)
		{
			context.ReplacePrincipal(WithSession(principal, sessionId, role));
			context.ShouldRenew = true;
		}
	}

	private static async Task RejectAsync(CookieValidatePrincipalContext context)
	{
		context.RejectPrincipal();
		// Signing out also clears the cookie on the client, so the browser stops sending a
		// rejected cookie.
		await context.HttpContext.SignOutAsync("Cookies");
	}

	/// <summary>The remote address, or null when it cannot be determined.</summary>
	public static string? AddressOf(HttpContext http)
	{
		var address = http.Connection.RemoteIpAddress;
		if (address == null) return null;
		// Dual-stack sockets report IPv4 clients as ::ffff:a.b.c.d; mapping stores the plain form
		// so the same client keeps one address.
		if (address.IsIPv4MappedToIPv6) address = address.MapToIPv4();
		return address.ToString();
	}

	public static string? UserAgentOf(HttpContext http)
	{
		string value = http.Request.Headers.UserAgent.ToString();
		// A missing header yields an empty string, stored as null so absent and blank agents look
		// the same.
		return string.IsNullOrWhiteSpace(value) ? null : value;
	}
}
