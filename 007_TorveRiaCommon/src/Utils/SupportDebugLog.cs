/*
 * Appends redacted, single-line debug records to a text file, but only while at least one Watch
 * handle is undisposed. A shared counter tracks open handles, and the first Watch and the last
 * Dispose each write a marker line. Write checks the counter before doing any work, and every
 * append happens under one lock.
 */
using System.IO;
using System.Text;
using System.Text.RegularExpressions;

namespace TorveRia.Common.Utils;

/// <summary>
/// Отладочный лог поддержки. Пишет, только пока открыто хотя бы одно окно поддержки
/// (<see cref="Watch"/>); токены, пароли и ключи в тексте заменяются на <c>***</c>.
/// </summary>
public static class SupportDebugLog
{
    /// <summary>
    /// Count of undisposed Watch handles, changed only through Interlocked.
    /// </summary>
    private static int _watchers;
    private static string? _pathOverride;

    public static string? PathOverride
    {
        get { return _pathOverride; }
        set { _pathOverride = value; }
    }

    public static string FilePath => _pathOverride ?? Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments),
        "TorveRia Apps", "TorveRia 4", "logs", "support_log.txt");

    public static bool Enabled => Volatile.Read(ref _watchers) > 0;

    /// <summary>Включает лог до освобождения возвращённого объекта.</summary>
    public static IDisposable Watch()
    {
        if (Interlocked.Increment(ref _watchers) == 1)
            Write("log", "окно поддержки открыто — лог включён");
        return new Watcher();
    }

    public static string Redact(string text)
    {
        if (string.IsNullOrEmpty(text))
            return "";

        // Groups 1 and 2 keep the quotes of a JSON secret field around ***, group 3 keeps the
        // Bearer prefix and group 4 the query parameter, so only the value is replaced; Bearer
        // abc.def becomes Bearer ***.
        return Secrets.Replace(text, m => m.Groups[1].Success
            ? m.Groups[1].Value + "***" + m.Groups[2].Value
            : m.Groups[3].Success
                ? m.Groups[3].Value + "***"
                : m.Groups[4].Value + "***");
    }

    public static void Write(string kind, string text)
    {
        if (!Enabled)
            return;

        try
        {
            string line = Redact(text);
            // Cutting happens after redaction, and the suffix gives the full length: a
            // 5000-character text keeps 4000 characters and reports 5000.
            if (line.Length > 4000)
                line = line.Substring(0, 4000) + $"… ({line.Length} знаков)";
            // Line breaks become a literal \n so each call stays one line in the file.
            line = line.Replace("\r", "").Replace("\n", "\\n");

            string path = FilePath;
            lock (Gate)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(path)!);
                File.AppendAllText(path, $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} [{kind}] {line}{Environment.NewLine}", Encoding.UTF8);
            }
        }
        catch (Exception)
        {
        }
    }

    private static readonly object Gate = new object();

    private static readonly Regex Secrets = new Regex(
        "(\"(?:token|password|pass|secret|apiKey|key|authorization|signature)\"\\s*:\\s*\")[^\"]*(\")|(Bearer\\s+)[A-Za-z0-9._\\-]+|([?&](?:token|key|password)=)[^&\\s]+",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    private sealed class Watcher : IDisposable
    {
        private int _done;

        public void Dispose()
        {
            // Exchange lets only the first Dispose call lower the counter.
            if (Interlocked.Exchange(ref _done, 1) != 0)
                return;

            if (Interlocked.Decrement(ref _watchers) == 0)
            {
                // The counter is raised again for a moment because Write returns early once
                // Enabled is false; this lets the closing marker be written before logging stops.
                Interlocked.Increment(ref _watchers);
                Write("log", "окна поддержки закрыты — лог выключен");
                Interlocked.Decrement(ref _watchers);
            }
        }
    }
}
