namespace TorveRia.Web.Services;

using TorveRia.Common;

/// <summary>
/// Maps QR / account roles onto string role claims and enforces the panel-role
/// endpoint allowlist. A panel session is authorized at the HTTP-transport layer:
/// <see cref="PanelAllowedAttribute"/> gates the only HTTP controllers that role
/// may use, and <see cref="PanelMayRequest"/> limits Blazor/static transport
/// routes to panel markup plus the RPC APIs it needs.
/// </summary>
public static class WebRoles
{
	public const string Admin = "admin";
	public const string Panel = "panel";
	public const string PanelHome = "/trigger-ui";

	/// <summary>
	/// Everything except Panel maps to the admin claim, so a new WebRole value would be issued as
	/// admin.
	/// </summary>
	public static string Name(WebRole role) => role == WebRole.Panel ? Panel : Admin;

	/// <summary>
	/// Any value other than "panel", including null or an unknown string, parses as Admin.
	/// </summary>
	public static WebRole Parse(string? name) =>
		string.Equals(name, Panel, StringComparison.OrdinalIgnoreCase) ? WebRole.Panel : WebRole.Admin;

	/// <summary>
	/// Exact-match allow-list for panel sessions. Everything not on it is blocked.
	/// Kept in sync with the routes reachable from <c>Layout/TriggerUI.razor</c>.
	/// </summary>
	private static readonly string[] PanelExact =
	[
		"/", "/trigger-ui", "/login", "/invalid-qr", "/ping",
		"/api/triggers/board", "/api/triggers/status", "/api/triggers/set",
		"/api/triggers/master",
		"/api/groups", "/api/groups/stop-all",
		"/api/compositions/stop", "/api/compositions/current",
		"/api/calendar/status", "/api/calendar/start",
		"/api/assets/version",
		"/ws/scene", "/ws/preview", "/triggerHub"
	];

	/// <summary>Prefix-matched panel transport and dynamic routes.</summary>
	private static readonly string[] PanelPrefixes =
	[
		"/_blazor", "/_framework", "/_content/", "/triggerHub/",
		"/api/auth/", "/api/groups/toggle/", "/api/groups/stop/",
		"/api/groups/brightness/", "/api/groups/assign/", "/api/groups/thumb/",
		"/api/compositions/play/"
	];

	/// <summary>
	/// True when a panel session may even request a path. An empty path is allowed;
	/// any other path must be on the exact list or start with an allowed prefix.
	/// </summary>
	public static bool PanelMayRequest(string? path)
	{
		if (string.IsNullOrEmpty(path)) return true;
		// A trailing slash is dropped so "/api/groups/" matches the exact entry; a bare "/" is
		// kept so it still matches the root entry.
		string value = path.Length > 1 ? path.TrimEnd('/') : path;
		foreach (string exact in PanelExact)
			if (string.Equals(value, exact, StringComparison.OrdinalIgnoreCase)) return true;
		// Prefix entries mostly end in '/', so "/api/groups/toggle/5" passes but
		// "/api/groups/toggleX" does not; "/_blazor" and "/_framework" have none and also admit
		// siblings such as "/_blazorfoo".
		foreach (string prefix in PanelPrefixes)
			if (value.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)) return true;
		return false;
	}

	/// <summary>API and WebSocket request paths.</summary>
	public static bool IsApi(string? path) => path != null
	    && (path.StartsWith("/api/", StringComparison.OrdinalIgnoreCase)
	        || path.StartsWith("/ws/", StringComparison.OrdinalIgnoreCase));
}

/// <summary>
/// Authorizes a controller for panel-role sessions. Without it an authenticated
/// panel session is refused with 403 before the controller runs.
/// </summary>
[AttributeUsage(AttributeTargets.Class)]
public sealed class PanelAllowedAttribute : Attribute
{
}
