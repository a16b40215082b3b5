/*
 * Builds time windows around crash times and cuts log files down to the lines that fall inside
 * them. WindowsOf turns crash instants into local windows from Before ahead of each crash to After
 * past it. SelectFiles keeps the files whose time span overlaps those windows. Extract reads each
 * stream and carries the last parsed timestamp over to lines without one. It keeps the lines that
 * fall inside a window, up to a byte cap. TailLines trims a buffer to whole trailing lines.
 */
namespace TorveRia.Support.Diagnostics;

using System.Globalization;
using System.IO;
using System.Text;

public static class CrashLogWindow
{
	public static readonly TimeSpan Before = TimeSpan.FromMinutes(5.0);

	public static readonly TimeSpan After = TimeSpan.FromMinutes(2.0);

	public const long MaxFileBytes = 33_554_432L;

	public const long MaxTotalBytes = 15_728_640L;

	public const long FallbackTailBytes = 5_242_880L;

	/// <summary>
	/// Keeps at most max bytes from the end, starting after the first newline at or past the cut.
	/// For example, with 10 bytes and max 4 the search starts at index 6. Returns empty if no
	/// newline follows, or if the newline is the last byte.
	/// </summary>
	public static byte[] TailLines(byte[] data, long max)
	{
		if (max <= 0)
			return [];

		if (data.Length <= max)
			return data;

		int start = (int)(data.Length - max);
		int nl = Array.IndexOf(data, (byte)'\n', start);
		if (nl < 0 || nl + 1 >= data.Length)
			return [];

		return data.AsSpan(nl + 1).ToArray();
	}

	public static IReadOnlyList<(DateTime From, DateTime To)> WindowsOf(IEnumerable<DateTime> crashTimesUtc)
	{
		return
		[
			..crashTimesUtc
				.Select(ToLocal)
				.OrderBy(t => t)
				.Select(t => (From: t - Before, To: t + After))
		];
	}

	/// <summary>
	/// Unspecified kinds are treated as UTC before converting.
	/// </summary>
	static DateTime ToLocal(DateTime t) => t.Kind == DateTimeKind.Local ? t : DateTime.SpecifyKind(t, DateTimeKind.Utc).ToLocalTime();

	public static bool InAny(IReadOnlyList<(DateTime From, DateTime To)> windows, DateTime t)
	{
		foreach ((DateTime from, DateTime to) in windows)
		{
			if (t >= from && t <= to)
				return true;
		}

		return false;
	}

	public static IReadOnlyList<FileInfo> SelectFiles(
		IEnumerable<FileInfo> files,
		IReadOnlyList<(DateTime From, DateTime To)> windows
	)
	{
		if (windows.Count == 0)
			return [];

		// Only the overall span is used, so a file lying between two separate windows still
		// passes.
		DateTime from = windows.Min(w => w.From);
		DateTime to = windows.Max(w => w.To);
		return
		[
			..files
				.Where(f => f.LastWriteTime >= from && Min(f.CreationTime, f.LastWriteTime) <= to)
				.OrderBy(f => f.LastWriteTime)
		];
	}

	static DateTime Min(DateTime a, DateTime b) => a < b ? a : b;

	public static byte[]? Extract(Stream stream, DateTime fileCreatedLocal, IReadOnlyList<(DateTime From, DateTime To)> windows, long maxBytes = MaxFileBytes)
	{
		maxBytes = Math.Min(maxBytes, MaxFileBytes);
		StreamReader reader = new StreamReader(stream, Encoding.UTF8, detectEncodingFromByteOrderMarks: true, bufferSize: 65536);
		var kept = new List<string>();
		long keptBytes = 0;
		bool parsedAny = false;
		bool inWindow = false;
		DateTime? date = null;
		TimeSpan? lastTod = null;
		string? line;
		while ((line = reader.ReadLine()) != null)
		{
			// Lines without a timestamp keep the previous inWindow value, so they stay with the
			// entry above them.
			if (TryParseFull(line, 0, out DateTime full))
			{
				parsedAny = true;
				inWindow = InAny(windows, full);
				date = full.Date;
				lastTod = full.TimeOfDay;
			}
			else if (line.Contains("SESSION ", StringComparison.Ordinal) && TryParseFull(line, line.IndexOf("SESSION ", StringComparison.Ordinal) + 8, out DateTime session))
			{
				parsedAny = true;
				inWindow = InAny(windows, session);
				date = session.Date;
				lastTod = session.TimeOfDay;
			}
			else if (TryParseBracketTime(line, out TimeSpan tod))
			{
				date ??= fileCreatedLocal.Date;
				// A time over one hour earlier than the previous one counts as passing midnight:
				// 23:58 followed by 00:01 advances the date one day.
				if (lastTod is TimeSpan previous && tod < previous - TimeSpan.FromHours(1.0))
					date = date.Value.AddDays(1.0);

				lastTod = tod;
				parsedAny = true;
				inWindow = InAny(windows, date.Value + tod);
			}

			if (!inWindow)
				continue;

			kept.Add(line);
			// The byte count is an estimate: characters plus CRLF, not the encoded UTF-8 size.
			keptBytes += line.Length + 2;
			// Oldest lines are dropped first, and the newest line stays even if it alone exceeds
			// the cap.
			while (keptBytes > maxBytes && kept.Count > 1)
			{
				keptBytes -= kept[0].Length + 2;
				kept.RemoveAt(0);
			}
		}

		// Null means no line had a recognized timestamp, while empty means none of them fell in a
		// window.
		if (!parsedAny)
			return null;

		if (kept.Count == 0)
			return [];

		var sb = new StringBuilder((int)Math.Min(keptBytes, 1073741823L));
		foreach (string item in kept)
			sb.Append(item).Append("\r\n");

		return Encoding.UTF8.GetBytes(sb.ToString());
	}

	public static bool TryParseFull(string line, int at, out DateTime t)
	{
		t = default;
		// Needs 19 characters from at; the separators are checked before the exact parse.
		if (at < 0 || line.Length < at + 19)
			return false;

		ReadOnlySpan<char> span = line.AsSpan(at, 19);
		if (span[4] != '-' || span[7] != '-' || span[10] != ' ' || span[13] != ':' || span[16] != ':')
			return false;

		return DateTime.TryParseExact(span, "yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture, DateTimeStyles.None, out t);
	}

	public static bool TryParseBracketTime(string line, out TimeSpan tod)
	{
		tod = default;
		// Requires "[HH:MM:SS" at the start of the line; NumberStyles.None rejects signs and
		// spaces.
		if (line.Length < 9 || line[0] != '[' || line[3] != ':' || line[6] != ':')
			return false;

		if (!int.TryParse(line.AsSpan(1, 2), NumberStyles.None, CultureInfo.InvariantCulture, out int h) || !int.TryParse(line.AsSpan(4, 2), NumberStyles.None, CultureInfo.InvariantCulture, out int m) || !int.TryParse(line.AsSpan(7, 2), NumberStyles.None, CultureInfo.InvariantCulture, out int s))
			return false;

		if (h > 23 || m > 59 || s > 59)
			return false;

		tod = new TimeSpan(h, m, s);
		return true;
	}
}
