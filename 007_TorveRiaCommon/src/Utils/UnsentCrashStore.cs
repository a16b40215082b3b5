/*
 * Persists crash records keyed by process id in a pipe-delimited text file and notifies listeners
 * through Changed. Each operation reads the whole file under Gate, edits the list and writes it
 * back through a temp file. Changed is raised after the lock is released. Reading drops malformed
 * lines and entries older than MaxAge, and keeps the newest MaxCount. If a read fails on a thread,
 * the next write from that thread is skipped.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;

namespace TorveRia.Common.Utils
{
    public sealed record UnsentCrash(
        int ProcessId,
        DateTime CrashTimeUtc,
        string Project,
        CrashKind Kind = CrashKind.Crash,
        bool AutoSend = false,
        bool OfflineNotified = false);

    public static class UnsentCrashStore
    {
        public const int MaxCount = 20;
        public const int MaxPerReport = 5;
        public const long MaxStoredBytes = 1024L * 1024 * 1024;
        public static readonly TimeSpan MaxAge = TimeSpan.FromDays(30);

        static readonly object Gate = new object();

        /// <summary>
        /// When set, this replaces the clock used by the age filter, only on the setting thread.
        /// </summary>
        [ThreadStatic]
        public static DateTime? NowOverride;

        [ThreadStatic]
        public static string DirectoryOverride;

        static DateTime NowUtc => NowOverride ?? DateTime.UtcNow;

        /// <summary>
        /// ReadFile keeps an entry while now minus CrashTimeUtc is at most MaxAge, so the entry is
        /// still listed exactly at this time.
        /// </summary>
        public static DateTime ExpiresUtc(UnsentCrash crash) => crash.CrashTimeUtc + MaxAge;

        public static string FilePath => Path.Combine(
            DirectoryOverride ?? Path.Combine(LsAppFolders.LocalRoot, "Support"),
            "unsent-crashes.txt");

        public static event EventHandler Changed;

        public static IReadOnlyList<UnsentCrash> List()
        {
            lock (Gate)
                return Read();
        }

        public static UnsentCrash Find(int processId) =>
            List().FirstOrDefault(c => c.ProcessId == processId);

        /// <summary>
        /// Runs change under Gate on entries with this processId. The first result that equals its
        /// input, by record value equality, stops the loop. If nothing changed, nothing is written
        /// and Changed is not raised.
        /// </summary>
        public static void Update(int processId, Func<UnsentCrash, UnsentCrash> change)
        {
            var changed = false;
            lock (Gate)
            {
                var list = Read();
                for (var i = 0; i < list.Count; i++)
                {
                    if (list[i].ProcessId != processId)
                        continue;
                    var next = change(list[i]);
                    if (next == list[i])
                        break;
                    list[i] = next;
                    changed = true;
                }
                if (changed)
                    Write(list);
            }
            if (changed)
                Raise();
        }

        public static void Remove(IEnumerable<int> processIds) => MarkSent(processIds);

        public static void Add(UnsentCrash crash)
        {
            if (crash == null)
                return;
            lock (Gate)
                AddLocked(crash);
            Raise();
        }

        /// <summary>
        /// Replaces any entry with the same ProcessId. AutoSend and OfflineNotified are ORed with
        /// the stored flags, so re-adding never clears them. The caller must hold Gate. Write keeps
        /// only the newest MaxCount, so an entry older than all of them is dropped.
        /// </summary>
        static void AddLocked(UnsentCrash crash)
        {
            var list = Read();
            var existing = list.FirstOrDefault(c => c.ProcessId == crash.ProcessId);
            if (existing != null)
                crash = crash with
                {
                    AutoSend = crash.AutoSend || existing.AutoSend,
                    OfflineNotified = crash.OfflineNotified || existing.OfflineNotified
                };
            var next = list.Where(c => c.ProcessId != crash.ProcessId).ToList();
            next.Add(crash);
            Write(next);
        }

        public static UnsentCrash AddFromJournal(UnsentCrash crash)
        {
            lock (Gate)
            {
                // An entry already stored wins over the journal copy, except a GpuLost entry,
                // which the journal entry replaces. Changed is raised after Gate is released.
                if (Read().FirstOrDefault(c => c.ProcessId == crash.ProcessId) is { } existing
                    && existing.Kind != CrashKind.GpuLost)
                    return existing;
                AddLocked(crash);
            }
            Raise();
            return crash;
        }

        /// <summary>
        /// Null or empty ids do nothing. Changed is raised only when at least one entry was
        /// removed.
        /// </summary>
        public static void MarkSent(IEnumerable<int> processIds)
        {
            var ids = new HashSet<int>(processIds ?? Array.Empty<int>());
            if (ids.Count == 0)
                return;
            lock (Gate)
            {
                var list = Read();
                var next = list.Where(c => !ids.Contains(c.ProcessId)).ToList();
                if (next.Count == list.Count)
                    return;
                Write(next);
            }
            Raise();
        }

        /// <summary>
        /// Handler exceptions are swallowed, so a failing subscriber does not surface from an
        /// operation that has already written. The sender is null.
        /// </summary>
        static void Raise()
        {
            try
            {
                Changed?.Invoke(null, EventArgs.Empty);
            }
            catch
            {
            }
        }

        static List<UnsentCrash> Read() => ReadFile(FilePath);

        /// <summary>
        /// Each ReadFile sets this flag on the calling thread. Write checks the value left by the
        /// Read just before it under Gate.
        /// </summary>
        [ThreadStatic]
        static bool lastReadFailed;

        static void Write(List<UnsentCrash> list)
        {
            if (!lastReadFailed)
                WriteFile(FilePath, list);
        }

        /// <summary>
        /// The line format is pid|ticks|project|kind|flags. A line is skipped if it has fewer than
        /// two fields, or a pid or ticks that won't parse or is out of range. A missing or
        /// undefined kind becomes Crash. In flags, bit 1 is AutoSend and bit 2 is OfflineNotified,
        /// so 3 sets both.
        /// </summary>
        internal static List<UnsentCrash> ReadFile(string path)
        {
            var list = new List<UnsentCrash>();
            lastReadFailed = false;
            try
            {
                if (!File.Exists(path))
                    return list;
                foreach (var line in File.ReadAllLines(path))
                {
                    var parts = line.Split('|');
                    if (parts.Length < 2)
                        continue;
                    if (!int.TryParse(parts[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out var pid))
                        continue;
                    if (!long.TryParse(parts[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out var ticks))
                        continue;
                    if (ticks < DateTime.MinValue.Ticks || ticks > DateTime.MaxValue.Ticks)
                        continue;
                    var kind = parts.Length > 3
                               && int.TryParse(parts[3], NumberStyles.Integer, CultureInfo.InvariantCulture, out var k)
                               && Enum.IsDefined(typeof(CrashKind), k)
                        ? (CrashKind)k
                        : CrashKind.Crash;
                    var flags = parts.Length > 4
                                && int.TryParse(parts[4], NumberStyles.Integer, CultureInfo.InvariantCulture, out var f)
                        ? f
                        : 0;
                    list.Add(new UnsentCrash(pid, new DateTime(ticks, DateTimeKind.Utc),
                        parts.Length > 2 ? parts[2] : "", kind, (flags & 1) != 0, (flags & 2) != 0));
                }
            }
            catch (Exception)
            {
                // Entries parsed before the exception are still returned, filtered as usual.
                lastReadFailed = true;
            }
            var now = NowUtc;
            return list.Where(c => now - c.CrashTimeUtc <= MaxAge)
                .OrderByDescending(c => c.CrashTimeUtc).Take(MaxCount).ToList();
        }

        internal static void WriteFile(string path, List<UnsentCrash> list)
        {
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                // In Project, CR, LF and '|' become spaces so the text cannot split a line or a
                // field when read back.
                var lines = list.OrderByDescending(c => c.CrashTimeUtc).Take(MaxCount).Select(c => string.Join("|",
                    new[]
                    {
                        c.ProcessId.ToString(CultureInfo.InvariantCulture),
                        c.CrashTimeUtc.Ticks.ToString(CultureInfo.InvariantCulture),
                        (c.Project ?? "").Replace('\r', ' ').Replace('\n', ' ').Replace('|', ' '),
                        ((int)c.Kind).ToString(CultureInfo.InvariantCulture),
                        (((c.AutoSend ? 1 : 0) | (c.OfflineNotified ? 2 : 0)).ToString(CultureInfo.InvariantCulture))
                    }));
                // The target is replaced only after the whole list has been written to the .tmp
                // file. Any failure is swallowed and leaves the previous file.
                var tmp = path + ".tmp";
                File.WriteAllLines(tmp, lines);
                File.Move(tmp, path, true);
            }
            catch (Exception)
            {
            }
        }
    }
}
