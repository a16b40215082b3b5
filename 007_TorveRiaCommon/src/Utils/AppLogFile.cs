using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using NLog;
using NLog.Config;

namespace TorveRia.Common.Utils;

/// <summary>
/// Reads the program's own NLog log for the in-window log view. The file is
/// opened with read/write sharing, so opening it here does not block writers.
/// </summary>
public static class AppLogFile
{
    /// Entries returned per refresh — only the view is bounded.
    public const int DefaultMaxEntries = 2000;

    /// <summary>The instance-keyed log.txt path in the logs directory under the given program documents directory.</summary>
    public static string PathIn(string programDocs)
        => InstanceLogNaming.ForInstance(System.IO.Path.Combine(programDocs, "logs", "log.txt"));

    /// <summary>A fresh shared (read/write) handle on the log.</summary>
    public static FileStream OpenRead(string path)
        => new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);

    /// <summary>
    /// A missing file yields an empty array instead of throwing.
    /// </summary>
    public static byte[] ReadBytes(string path)
    {
        if (!File.Exists(path)) return Array.Empty<byte>();
        using var inStream = OpenRead(path);
        using var outStream = new MemoryStream();
        inStream.CopyTo(outStream);
        return outStream.ToArray();
    }

    public static string[] ReadLines(string path)
    {
        if (!File.Exists(path)) return Array.Empty<string>();
        using var inStream = OpenRead(path);
        using var reader = new StreamReader(inStream);
        // Splitting on '\n' alone keeps any '\r' on each line; Parse strips it.
        return reader.ReadToEnd().Split('\n');
    }

    /// <summary>
    /// Read at most <paramref name="maxEntries"/> record-aware entries:
    /// continuation lines (exception tails) fold into their record, and
    /// entries are newest-first.
    /// </summary>
    public static AppLogRead Read(string path, int maxEntries = DefaultMaxEntries)
    {
        var all = Parse(ReadLines(path));
        // Parse returns newest first, so the first maxEntries are the most recent; Total still
        // counts all entries.
        var take = all.Count <= maxEntries ? all : all.GetRange(0, maxEntries);
        return new AppLogRead(all.Count, take);
    }

    /// <summary>
    /// Parse pipe-delimited records (<c>date|level|message</c>): a line
    /// whose first segment is a timestamp and that has at least three
    /// segments starts a record; every other line belongs to the record above it.
    /// </summary>
    public static List<AppLogEntry> Parse(IEnumerable<string> lines)
    {
        var entries = new List<AppLogEntry>();
        string date = null, level = null;
        var message = new StringBuilder();

        void Flush()
        {
            // Lines before the first record have no date and are dropped.
            if (date == null) return;
            entries.Add(new AppLogEntry(date, level ?? string.Empty, message.ToString().TrimEnd()));
            date = null;
            level = null;
            message.Clear();
        }

        foreach (var raw in lines)
        {
            var line = raw.TrimEnd('\r');
            var parts = line.Split('|');
            if (IsEntryStart(parts))
            {
                Flush();
                date = parts[0];
                level = parts[1];
                // parts[2..] plus any '|' inside the message re-join; a
                // trailing delimiter yields one empty last part that must
                // not survive as a trailing '|'.
                int end = parts.Length - 1;
                // Example: "2024-01-01|INFO|a|b|" splits into 5 parts, end becomes 3, and the
                // message is "a|b".
                if (parts[end].Length == 0) end--;
                message.Append(string.Join('|', parts.Skip(2).Take(end - 1)));
            }
            else if (date != null)
            {
                // A continuation line keeps its text and is joined to its record with a newline.
                message.Append('\n').Append(line);
            }
        }
        Flush();

        // The file is written oldest-first; reversing puts the newest entry first.
        entries.Reverse();
        return entries;
    }

    private static bool IsEntryStart(string[] parts)
        => parts.Length >= 3 && DateTime.TryParse(
            parts[0], CultureInfo.InvariantCulture, DateTimeStyles.None, out _);

    /// <summary>
    /// Truncate the shared log in place. The NLog configuration is detached
    /// while truncating and restored afterwards.
    /// </summary>
    public static void Clear(string path)
    {
        if (!File.Exists(path)) return;
        lock (ClearLock)
        {
            var saved = LogManager.Configuration;
            try
            {
                // Detaching the configuration closes NLog's file handles during truncation;
                // restoring it reopens the targets.
                if (saved != null) LogManager.Configuration = null;
                using var stream = new FileStream(path, FileMode.Open, FileAccess.Write, FileShare.ReadWrite);
                // Truncating in place keeps the same file, so readers holding shared handles are
                // unaffected.
                stream.SetLength(0);
            }
            finally
            {
                if (saved != null) LogManager.Configuration = saved;
            }
        }
    }

    private static readonly object ClearLock = new();
}
