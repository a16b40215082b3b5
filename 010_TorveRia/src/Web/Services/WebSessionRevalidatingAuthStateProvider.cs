namespace TorveRia.Web.Services;

using TorveRia.Common;
using TorveRia.Common.Interfaces;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.AspNetCore.Components.Server;
using Microsoft.Extensions.Logging;
using Prism.Ioc;

/// <summary>
/// Revokes an active Blazor circuit shortly after its HTTP session is revoked.
/// MVC and SignalR use cookie principal validation; this covers interactive
/// components, including every panel client.
/// </summary>
internal sealed class WebSessionRevalidatingAuthStateProvider : RevalidatingServerAuthenticationStateProvider
{
	private readonly ISettingsService _settings = ContainerLocator.Container.Resolve<ISettingsService>();

	public WebSessionRevalidatingAuthStateProvider(ILoggerFactory loggerFactory) : base(loggerFactory)
	{
	}

	/// <summary>
	/// A revoked or role-changed session can keep its circuit for up to about 10 seconds.
	/// </summary>
	protected override TimeSpan RevalidationInterval => TimeSpan.FromSeconds(10);

	protected override Task<bool> ValidateAuthenticationStateAsync(AuthenticationState state, CancellationToken token)
	{
		System.Security.Claims.ClaimsPrincipal user = state.User;
		// Anonymous circuits have nothing to revoke and stay valid.
		if (user.Identity?.IsAuthenticated != true) return Task.FromResult(true);

		WebRole? stored = WebSessionStore.RoleOf(WebSessionAuth.SessionOf(user));
		// A role changed in the store ends the circuit instead of updating it, because a circuit
		// cannot reissue its cookie; a session absent from the store also fails because stored has
		// no value.
		bool valid = user.FindFirst(WebCredentialStamp.Claim)?.Value == WebCredentialStamp.Current(_settings)
		             && stored.HasValue && stored == WebSessionAuth.RoleOf(user);
		return Task.FromResult(valid);
	}
}
