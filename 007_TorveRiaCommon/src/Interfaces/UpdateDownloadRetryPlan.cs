using System;

namespace TorveRia.Common.Interfaces;

/// <summary>
/// Reiner, UI-freier Backoff-/Entscheidungskern des automatischen
/// Update-Downloads: 10 s, 20 s, 30 s, dann bei 60 s bleibend.
/// </summary>
public static class UpdateDownloadRetryPlan
{
	private static readonly int[] DelaysSeconds = [10, 20, 30, 60];

	public static TimeSpan DelayFor(int step)
	{
		// Clamping keeps any step valid: step -3 gives 10 s, step 2 gives 30 s, and step 9 stays
		// at 60 s.
		return TimeSpan.FromSeconds(DelaysSeconds[Math.Clamp(step, 0, DelaysSeconds.Length - 1)]);
	}

	/// <summary>
	/// Wiederholbar ist jedes Ergebnis außer "kein Fehler" und einem Disk-Fehler.
	/// </summary>
	public static bool IsRetryable(UpdateDownloadFailure failure)
	{
		// A disk error will not resolve on its own, so it is never retried automatically.
		return failure is not (UpdateDownloadFailure.None or UpdateDownloadFailure.DiskError);
	}

	/// <summary>
	/// Automatische Versuche erhöhen die Stufe; ein manueller Retry lässt sie unverändert.
	/// </summary>
	public static int NextStep(int pendingStep, bool attemptWasAutomatic)
	{
		if (!attemptWasAutomatic)
		{
			// A manual retry keeps the same step, so the next automatic wait is not lengthened.
			return pendingStep;
		}
		return pendingStep + 1;
	}
}
