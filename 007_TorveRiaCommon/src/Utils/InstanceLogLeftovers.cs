using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace TorveRia.Common.Utils
{
    /// <summary>
    /// Sweeps per-pid log files left by TorveRia.exe processes that are gone:
    /// non-empty ones are moved into an "archives" subfolder, empty ones deleted,
    /// and only the newest archives are kept.
    /// </summary>
    public static class InstanceLogLeftovers
    {
        /// <summary>
        /// How many archives are kept per log base name and extension.
        /// </summary>
        public const int MaxArchived = 20;

        /// <summary>
        /// Log base names recognised in files named <c>name.&lt;pid&gt;.txt</c> or
        /// <c>name.&lt;pid&gt;.log</c>; other files are never touched.
        /// </summary>
        internal static readonly string[] KnownNames =
        {
            "log",
            "ui_stall_diag",
            "selection_debug",
            "artnet_send_diag",
            "fatal_stderr",
            "cue_export_diag",
            "export_import_diag",
        };

        /// <summary>
        /// The pid part is 1–7 digits and the extension only .txt or .log, case-insensitive; the
        /// name must also be in KnownNames.
        /// </summary>
        private static readonly Regex Pattern = new Regex(
            @"^(?<name>[A-Za-z_]+)\.(?<pid>\d{1,7})(?<ext>\.(txt|log))$",
            RegexOptions.CultureInvariant | RegexOptions.IgnoreCase);

        /// <summary>
        /// Splits a recognised log file name into base name, pid and extension.
        /// </summary>
        public static bool TryParse(string fileName, out string name, out int processId, out string ext)
        {
            name = ext = "";
            processId = 0;
            var match = Pattern.Match(fileName ?? "");
            if (!match.Success)
            {
                return false;
            }
            name = match.Groups["name"].Value;
            if (!KnownNames.Contains(name, StringComparer.OrdinalIgnoreCase))
            {
                return false;
            }
            // Digits only, invariant culture.
            if (!int.TryParse(match.Groups["pid"].Value, NumberStyles.None,
                CultureInfo.InvariantCulture, out processId))
            {
                return false;
            }
            ext = match.Groups["ext"].Value;
            // A pid of 0 parses but is rejected; the out values keep what was parsed.
            return processId > 0;
        }

        /// <summary>
        /// Sweeps <paramref name="logsDir"/>, treating a pid as alive while a
        /// TorveRia process runs under it. Returns the number of files handled.
        /// </summary>
        public static int Collect(string logsDir)
        {
            return Collect(logsDir, IsLightStreamAlive);
        }

        /// <summary>
        /// Sweeps <paramref name="logsDir"/> with the given liveness check; files of the
        /// own process and of alive processes stay in place.
        /// </summary>
        internal static int Collect(string logsDir, Func<int, bool> isAlive)
        {
            int moved = 0;
            try
            {
                if (!Directory.Exists(logsDir))
                {
                    return 0;
                }
                string archives = Path.Combine(logsDir, "archives");
                // base+extension: each pair is pruned separately.
                var touched = new HashSet<(string Name, string Ext)>();

                foreach (string path in Directory.GetFiles(logsDir))
                {
                    string file = Path.GetFileName(path);
                    if (!TryParse(file, out string name, out int processId, out string ext))
                    {
                        continue;
                    }
                    // Logs of this process are never moved, even if the liveness check would say
                    // otherwise.
                    if (processId == Environment.ProcessId || isAlive(processId))
                    {
                        continue;
                    }
                    try
                    {
                        var info = new FileInfo(path);
                        if (info.Length == 0)
                        {
                            // Empty logs are not worth archiving.
                            info.Delete();
                        }
                        else
                        {
                            Directory.CreateDirectory(archives);
                            // Moved under a fresh name, so an archive from an earlier instance
                            // with the same pid is not overwritten.
                            info.MoveTo(FreeTarget(archives, file));
                            // Only pairs that got a new archive are pruned; deleting empty files
                            // triggers no pruning.
                            touched.Add((name, ext));
                        }
                        // Counts deletions as well as moves.
                        moved++;
                    }
                    catch
                    {
                        // Locked file — it will be swept next time.
                    }
                }

                foreach (var entry in touched)
                {
                    // Pruning runs after all moves so it sees this sweep's archives.
                    Prune(archives, entry.Name, entry.Ext);
                }
            }
            catch
            {
                // Clearing logs may never disturb startup.
            }
            return moved;
        }

        /// <summary>
        /// An archive name that does not collide with an existing one: a numeric
        /// suffix is added before the extension when needed.
        /// </summary>
        private static string FreeTarget(string archives, string file)
        {
            string target = Path.Combine(archives, file);
            if (!File.Exists(target))
            {
                return target;
            }
            string stem = Path.GetFileNameWithoutExtension(file);
            string ext = Path.GetExtension(file);
            // Example: log.42.txt taken gives log.42.1.txt, then log.42.2.txt; the loop ends at
            // the first free number.
            for (int n = 1; ; n++)
            {
                target = Path.Combine(archives, $"{stem}.{n}{ext}");
                if (!File.Exists(target))
                {
                    return target;
                }
            }
        }

        /// <summary>
        /// For one base name and extension keeps the newest <see cref="MaxArchived"/>
        /// archives by LastWriteTimeUtc and deletes the rest.
        /// </summary>
        private static void Prune(string archives, string name, string ext)
        {
            try
            {
                // Matches only name.pid[.n]ext, so unrelated files are never deleted.
                var rx = new Regex(
                    "^" + Regex.Escape(name) + @"\.\d{1,7}(\.\d+)?" + Regex.Escape(ext) + "$",
                    RegexOptions.CultureInvariant | RegexOptions.IgnoreCase);
                foreach (FileInfo archived in Directory.GetFiles(archives)
                    .Where(f => rx.IsMatch(Path.GetFileName(f)))
                    .Select(f => new FileInfo(f))
                    .OrderByDescending(f => f.LastWriteTimeUtc)
                    .Skip(MaxArchived))
                {
                    try
                    {
                        archived.Delete();
                    }
                    catch
                    {
                        // Deleted as far as possible.
                    }
                }
            }
            catch
            {
                // Pruning is best-effort.
            }
        }

        /// <summary>
        /// True while a process with this pid runs and its name starts with "TorveRia".
        /// </summary>
        private static bool IsLightStreamAlive(int pid)
        {
            try
            {
                using (var process = Process.GetProcessById(pid))
                {
                    // A reused pid that belongs to another program counts as dead, so its leftover
                    // logs are swept.
                    return !process.HasExited
                        && process.ProcessName.StartsWith("TorveRia", StringComparison.OrdinalIgnoreCase);
                }
            }
            catch
            {
                return false;   // no such process, no access and the like.
            }
        }
    }
}
