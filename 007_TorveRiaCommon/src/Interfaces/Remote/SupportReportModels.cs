using System;
using System.Collections.Generic;
using System.Globalization;
using TorveRia.Common.Utils;

namespace TorveRia.Common.Interfaces.Remote;

/// <summary>
/// A stored crash report that has not been sent yet, with its stored
/// size and expiry time.
/// </summary>
public sealed record UnsentCrashInfo
(
	UnsentCrash Crash,
	long StoredBytes,
	DateTime ExpiresUtc
);

/// <summary>
/// One attached file on a remote-chat line.
/// </summary>
public sealed record RemoteChatAttachment
(
	string Name,
	string Path,
	long Size,
	string Mime
);

public sealed class SupportReportRequest
{
	/// <summary>
	/// Defaults to an empty list so that readers never have to deal with a null crash list.
	/// </summary>
	public IReadOnlyList<UnsentCrash> Crashes { get; init; } = Array.Empty<UnsentCrash>();
	public string Note { get; init; } = "";
}

public sealed record SupportReportProgress
(
	double Percent, string Stage, long Sent = 0, long Total = 0
);

public static class SupportReportStages
{
	/// <summary>
	/// These names are plain string stage keys, so any consumer that compares them depends on their
	/// exact spelling.
	/// </summary>
	public const string Logs = "logs", Settings = "settings", System = "system",
		Project = "project", ArtNet = "artnet", Crash = "crash",
		Compress = "compress", Upload = "upload", Done = "done",
		Total = "total";

	// Je Absturz ein eigener Stufenname (z.B. "crash:4242").
	public static string CrashOf(int processId) {
		// The invariant culture keeps the name free of culture-specific digits, so 4242 always
		// becomes "crash:4242".
		return $"crash:{processId.ToString(CultureInfo.InvariantCulture)}";
	}
}
