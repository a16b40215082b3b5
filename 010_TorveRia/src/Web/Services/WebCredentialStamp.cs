namespace TorveRia.Web.Services;

using System.Security.Cryptography;
using System.Text;
using TorveRia.Common.Interfaces;

/// <summary>
/// Identifies the WebUI credential generation embedded in the authentication cookie.
/// Changing the user or password changes the stamp and invalidates all prior logins.
/// </summary>
internal static class WebCredentialStamp {
	internal const string Claim = "ls-credentials";

	internal static string Current(ISettingsService settings) {
		// The NUL separator keeps login "ab" + password "c" from hashing the same as "a" + "bc";
		// the hex digest goes into the cookie, never the password itself.
		byte[] value = Encoding.UTF8.GetBytes(settings.WebServerLogin + '\0' + settings.WebServerPassword);
		return Convert.ToHexString(SHA256.HashData(value));
	}
}
