using System;
using System.Threading;
using System.Threading.Tasks;

namespace TorveRia.Common.Interfaces;

/// <summary>
/// Versionsprüfung gegen den Update-Manifest-Endpunkt.
/// </summary>
public interface IUpdateCheckService
{
	/// <summary>Aktiver Update-Kanal.</summary>
	string Channel { get; }

	/// <summary>Laufende App-Version.</summary>
	Version CurrentVersion { get; }

	/// <summary>
	/// Fragt das Manifest ab und vergleicht die Version.
	/// </summary>
	Task<UpdateInfo?> CheckAsync(CancellationToken ct = default);

	/// <summary>true wenn das Manifest eine neuere Version liefert.</summary>
	bool IsNewer(UpdateInfo info);

	/// <summary>Ermittelt den Download-Link zu einem gefundenen Update.</summary>
	Task<string> ResolveDownloadHrefAsync(UpdateInfo info, CancellationToken ct = default);

	/// <summary>
	/// Wie <see cref="CheckAsync"/>, verpackt das Ergebnis aber in ein
	/// <see cref="UpdateCheckResult"/>; ohne Update-Info wird
	/// <see cref="UpdateCheckError.Unknown"/> gesetzt.
	/// </summary>
	public async Task<UpdateCheckResult> CheckDetailedAsync(CancellationToken ct = default)
	{
		// ConfigureAwait(false) means the code after the await need not run on the calling
		// context, which keeps this default interface method safe to await from the WPF UI thread.
		UpdateInfo? info = await this.CheckAsync(ct).ConfigureAwait(false);
		if (info == null)
		{
			// A null result reports only Unknown; the real cause of a failed check is not carried
			// into the result.
			return new UpdateCheckResult { Error = UpdateCheckError.Unknown};
		}
		// Both trailing arguments are passed as null, so the found result carries only the update
		// info.
		return UpdateCheckResult.Found(info, null, null);
	}
}
