using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Text.RegularExpressions;

namespace TorveRia.Common.Utils;

/// <summary>
/// Crash detection across runs. Each session writes a marker file and keeps it up to date; a clean shutdown removes it, so a marker left behind by a run
/// that is no longer alive identifies a run that did not end cleanly. At the next start the surviving markers are read, deleted, and the newest crash is
/// reported. Every failure here is swallowed: this is purely diagnostic and must never take the process down.
/// </summary>
public sealed class CrashSessionJournal
{
    public const string Extension = ".session";

    /// <summary>How often the heartbeat rewrites the marker.</summary>
    public static readonly TimeSpan HeartbeatInterval = TimeSpan.FromSeconds(15);

    public static CrashSessionJournal? Current { get; private set; }

    /// <summary>
    /// The file name is the pid alone, so a recycled pid overwrites an older marker; the stored
    /// start time is what tells the runs apart.
    /// </summary>
    public string MarkerPath => Path.Combine(_dir, _pid.ToString(CultureInfo.InvariantCulture) + Extension);
    /// <summary>
    /// Read under the lock because MarkReported and ReportFailed change it from other threads.
    /// </summary>
    public bool Reported { get { lock (_gate) return _reported; } }

    private readonly string _dir;
    private readonly int _pid;
    private readonly DateTime _processStartUtc;
    private readonly object _gate = new();

    private string? _project;
    private bool _fatalNoted;
    private DateTime _fatalUtc;
    private bool _simulated;
    private DateTime? _hangSinceUtc;
    private bool _reported;
    private bool _ended;

    public CrashSessionJournal(string dir, int processId, DateTime processStartUtc)
    {
        _dir = dir;
        _pid = processId;
        _processStartUtc = processStartUtc;
    }

    // -------- Start-up probe --------

    public static CrashSessionJournal? StartForCurrentProcess(string? dir = null)
    {
        try
        {
            using var self = Process.GetCurrentProcess();
            // StartTime is local time; converting here keeps it comparable with the UTC start that
            // IsProcessAlive checks against.
            var journal = new CrashSessionJournal(dir ?? LsAppFolders.Sessions, self.Id, self.StartTime.ToUniversalTime());
            journal.Begin(null);
            Current = journal;
            return journal;
        }
        catch
        {
            // Without a journal the app still runs; callers must allow for a null Current.
            return null;
        }
    }

    /// <summary>Record this session's marker.</summary>
    public void Begin(string? project) => Heartbeat(project);

    /// <summary>Rewrite the marker with a fresh heartbeat (and the last known project).</summary>
    public void Heartbeat(string? project) => Write(DateTime.UtcNow, project);

    /// <summary>
    /// Record that this session reached the fatal path at <paramref name="whenUtc"/>: the marker is now a crash candidate and keeps that time from then on.
    /// </summary>
    public void NoteFatal(DateTime whenUtc, string? project) => Write(whenUtc, project, fatal: true);

    /// <summary>
    /// The fatal report could not be shown after all: bring the marker back, with the fatal time, so the next start still reports this run.
    /// </summary>
    public void ReportFailed()
    {
        DateTime seenUtc;
        lock (_gate)
        {
            // Only a run that reached the fatal path has a crash time to restore; otherwise there
            // is nothing to bring back.
            if (!_fatalNoted) return;
            _reported = false;
            // Write returns early once _ended is set, so it must be cleared before the marker can
            // be rewritten.
            _ended = false;
            seenUtc = _fatalUtc;
        }

        // The seen time passed here is overridden by _fatalUtc inside Write anyway, because
        // _fatalNoted is set.
        Write(seenUtc, null);
    }

    /// <summary>Mark this session's crash as simulated, so the marker reads as a simulated crash.</summary>
    public void NoteSimulated()
    {
        lock (_gate) _simulated = true;
        // The fresh time applies only before a fatal is noted; after that Write keeps the fatal
        // time.
        Write(DateTime.UtcNow, null);
    }

    /// <summary>Record that this session has been hanging since <paramref name="sinceUtc"/>, so the marker reads as a hang.</summary>
    public void NoteHang(DateTime sinceUtc)
    {
        lock (_gate) _hangSinceUtc = sinceUtc;
        Write(DateTime.UtcNow, null);
    }

    /// <summary>Undo NoteHang.</summary>
    public void ClearHang()
    {
        lock (_gate)
        {
            // No hang recorded means there is nothing to undo, so the marker is not rewritten.
            if (_hangSinceUtc == null) return;
            _hangSinceUtc = null;
        }

        Write(DateTime.UtcNow, null);
    }

    /// <summary>The fatal screen came up. Remove the marker so the next start reports nothing.</summary>
    public void MarkReported()
    {
        lock (_gate)
        {
            // Setting _ended under the same lock as Write stops a late heartbeat from recreating
            // the deleted marker.
            _reported = true;
            _ended = true;
            TryDelete(MarkerPath);
        }
    }

    /// <summary>The session ends normally: release the marker, unless a crash has been noted and not yet reported.</summary>
    public void EndClean()
    {
        lock (_gate)
        {
            // Deleting now would lose the crash if the fatal screen never comes up; ReportFailed
            // or MarkReported decides later.
            if (_fatalNoted && !_reported) return; // a crash being processed: keep the marker
            _ended = true;
            TryDelete(MarkerPath);
        }
    }

    private void Write(DateTime seenUtc, string? project, bool? fatal = null)
    {
        lock (_gate)
        {
            // After the marker is released no write may bring it back, except through
            // ReportFailed.
            if (_ended) return;
            if (project != null) _project = project;
            // Only the first fatal counts: a second NoteFatal cannot move the crash time forward.
            if (fatal == true && !_fatalNoted)
            {
                _fatalNoted = true;
                _fatalUtc = seenUtc;
            }
            // For example, a fatal noted at 10:00:00 followed by a heartbeat at 10:00:15 still
            // writes seen=10:00:00.
            if (_fatalNoted) seenUtc = _fatalUtc; // keep the fatal time once it has been noted

            try
            {
                Directory.CreateDirectory(_dir);
                var content = string.Join("\n",
                    "pid=" + _pid.ToString(CultureInfo.InvariantCulture),
                    "start=" + _processStartUtc.Ticks.ToString(CultureInfo.InvariantCulture),
                    "seen=" + seenUtc.Ticks.ToString(CultureInfo.InvariantCulture),
                    "fatal=" + (_fatalNoted ? "1" : "0"),
                    "sim=" + (_simulated ? "1" : "0"),
                    "hang=" + _hangSinceUtc?.Ticks.ToString(CultureInfo.InvariantCulture),
                    "project=" + (_project ?? "").Replace('\n', ' ').Replace('\r', ' '));
                // Writing a temporary file and then moving it over the marker means a reader never
                // sees a half-written marker.
                var tmp = MarkerPath + ".tmp";
                File.WriteAllText(tmp, content);
                File.Move(tmp, MarkerPath, overwrite: true);
            }
            catch
            {
                // diagnostic only
            }
        }
    }

    // -------- Next start: find the previous run --------

    /// <summary>
    /// The newest crash among the markers left by runs that are no longer alive. Every such marker is deleted, as is every unreadable one.
    /// </summary>
    public static CrashRecord? TakeLastCrash(string dir, int selfPid, Func<int, DateTime, bool> isAlive)
    {
        if (string.IsNullOrEmpty(dir) || !Directory.Exists(dir)) return null;

        var candidates = new List<CrashRecord>();
        string[] files;
        try { files = Directory.GetFiles(dir, "*" + Extension); }
        catch { return null; }

        foreach (var file in files)
        {
            if (!TryRead(file, out var pid, out var start, out var seen, out var project, out var kind, out var hangSince))
            {
                TryDelete(file);
                continue;
            }
            // Markers from live runs, including this one, are left in place; only dead runs are
            // reported and deleted.
            if (pid == selfPid || isAlive(pid, start)) continue;

            candidates.Add(kind == CrashKind.Hang && hangSince is DateTime hung
                ? new CrashRecord(pid, hung, project, kind)
                : new CrashRecord(pid, seen, project, kind));
            // Deleting after reading means each crash is reported by at most one later start.
            TryDelete(file);
        }

        return candidates.OrderByDescending(r => r.CrashTimeUtc).FirstOrDefault();
    }

    /// <summary>
    /// The newest crash among the markers left by runs that are no longer alive; every such marker is deleted. Runs that ended only because the machine
    /// restarted are returned in <paramref name="restarted"/> instead.
    /// </summary>
    public static CrashRecord? TakeLastCrash(string dir, int selfPid, Func<int, DateTime, bool> isAlive, DateTime systemBootUtc, Func<int, bool> hasProcessDump,
        out IReadOnlyList<CrashRecord> restarted)
        => TakeLastCrash(dir, selfPid, isAlive, systemBootUtc, hasProcessDump, out restarted, out _);

    /// <summary>
    /// As the shorter form, plus the runs an installer ended: an ordinary (non-fatal) crash marker with an installer kill mark stamped no earlier than
    /// two seconds before the run's start is returned in <paramref name="killedByInstaller"/> rather than as a crash.
    /// </summary>
    public static CrashRecord? TakeLastCrash(string dir, int selfPid, Func<int, DateTime, bool> isAlive, DateTime systemBootUtc, Func<int, bool> hasProcessDump,
        out IReadOnlyList<CrashRecord> restarted, out IReadOnlyList<InstallerKill> killedByInstaller)
    {
        var restartedList = new List<CrashRecord>();
        // The out lists are assigned before any early return so callers always get non-null,
        // possibly empty lists.
        restarted = restartedList;
        var installerList = new List<InstallerKill>();
        killedByInstaller = installerList;
        if (string.IsNullOrEmpty(dir) || !Directory.Exists(dir)) return null;

        var candidates = new List<CrashRecord>();
        string[] files;
        try { files = Directory.GetFiles(dir, "*" + Extension); }
        catch { return null; }

        foreach (var file in files)
        {
            if (!TryRead(file, out var pid, out var start, out var seen, out var project, out var kind, out var hangSince, out var fatal))
            {
                // An unreadable marker has nothing to report: remove it so it cannot confuse a later start.
                TryDelete(file);
                continue;
            }
            // Unlike the shorter form, a live run's marker is neither reported nor deleted, and
            // neither is its kill mark.
            if (pid == selfPid) continue;
            if (!isAlive(pid, start))
            {
                // A hang is reported from the time the hang began.
                var record = kind == CrashKind.Hang && hangSince is DateTime hung
                    ? new CrashRecord(pid, hung, project, kind)
                    : new CrashRecord(pid, seen, project, kind);
                TryDelete(file);

                // The mark is taken, and so deleted, for every dead run, even when it is not used
                // for classification.
                var kill = InstallerKillMark.Take(dir, pid);
                // The two-second slack matches the rounding in IsProcessAlive; a mark older than
                // that belongs to an earlier run that had the same pid.
                if (!fatal && kind == CrashKind.Crash && kill != null && kill.KilledUtc >= start.AddSeconds(-2))
                {
                    installerList.Add(new InstallerKill(record, kill.KilledUtc, kill.Version));
                }
                else if (!fatal && EndedBySystemRestart(seen, systemBootUtc, kind, () => hasProcessDump?.Invoke(pid) == true))
                {
                    // The run ended because the machine went down.
                    restartedList.Add(record);
                }
                else
                {
                    candidates.Add(record);
                }
            }
        }

        // Marks whose session marker was never found (such as a pid that had no marker) would
        // otherwise pile up.
        InstallerKillMark.RemoveOrphans(dir);

        return candidates.OrderByDescending(r => r.CrashTimeUtc).FirstOrDefault();
    }

    /// <summary>
    /// True when nothing but the machine ended this run: an ordinary crash marker, both times known, the system booted after the run's last known moment
    /// <paramref name="seenUtc"/>, and no process dump.
    /// </summary>
    public static bool EndedBySystemRestart(DateTime seenUtc, DateTime systemBootUtc, CrashKind kind, Func<bool> hasProcessDump)
        => kind == CrashKind.Crash && systemBootUtc > default(DateTime) && seenUtc > default(DateTime) && systemBootUtc > seenUtc && hasProcessDump?.Invoke() != true;

    /// <summary>
    /// The current boot time in UTC, computed as "now - uptime" from the 64-bit tick count.
    /// </summary>
    public static DateTime SystemBootUtc()
    {
        // Rounding in TickCount64 and UtcNow makes this approximate, which matters only when a
        // heartbeat lands within milliseconds of boot.
        try { return DateTime.UtcNow - TimeSpan.FromMilliseconds(Environment.TickCount64); }
        catch { return default; }
    }

    /// <summary>
    /// True if the pid exists and its start time matches the recorded one (within a couple of seconds, to allow for rounding). A fallback check by image
    /// name covers the rare case where the start time cannot be read: a different image means the pid was recycled.
    /// </summary>
    public static bool IsProcessAlive(int pid, DateTime startUtc)
    {
        Process process;
        try { process = Process.GetProcessById(pid); }
        catch { return false; } // exited
        using (process)
        {
            try
            {
                if (process.HasExited) return false;
                // Start times can differ by sub-second rounding between capture and lookup; beyond
                // two seconds the pid is treated as reused.
                return Math.Abs((process.StartTime.ToUniversalTime() - startUtc).TotalSeconds) < 2;
            }
            catch
            {
                try
                {
                    using var self = Process.GetCurrentProcess();
                    // The same image name counts as alive, so a pid reused by another instance of
                    // this app is not reported.
                    return string.Equals(process.ProcessName, self.ProcessName, StringComparison.OrdinalIgnoreCase) == true;
                }
                catch
                {
                    return true; // cannot tell: treat the run as still there rather than report it
                }
            }
        }
    }

    internal static bool TryRead(string file, out int pid, out DateTime startUtc, out DateTime seenUtc, out string? project)
        => TryRead(file, out pid, out startUtc, out seenUtc, out project, out _, out _);

    internal static bool TryRead(string file, out int pid, out DateTime startUtc, out DateTime seenUtc, out string? project, out CrashKind kind, out DateTime? hangSinceUtc)
        => TryRead(file, out pid, out startUtc, out seenUtc, out project, out kind, out hangSinceUtc, out _);

    /// <summary>
    /// <paramref name="fatal"/>: the session had reached the fatal path. An absent field reads as false.
    /// </summary>
    internal static bool TryRead(string file, out int pid, out DateTime startUtc, out DateTime seenUtc, out string? project, out CrashKind kind, out DateTime? hangSinceUtc, out bool fatal)
    {
        fatal = false;
        pid = 0;
        startUtc = default;
        seenUtc = default;
        project = null;
        kind = CrashKind.Crash;
        hangSinceUtc = null;
        try
        {
            // Duplicate keys collapse to the LAST occurrence.
            var lines = File.ReadAllLines(file)
                .Select(l => l.Split('=', 2))
                .Where(p => p.Length == 2)
                .GroupBy(p => p[0], StringComparer.Ordinal)
                .ToDictionary(g => g.Key, g => g.Last()[1], StringComparer.Ordinal);
            // pid, start and seen are required; a marker lacking any of them is unreadable and
            // gets deleted by the caller.
            if (!lines.TryGetValue("pid", out var p1) || !int.TryParse(p1, NumberStyles.Integer, CultureInfo.InvariantCulture, out pid)) return false;
            if (!lines.TryGetValue("start", out var p2) || !long.TryParse(p2, NumberStyles.Integer, CultureInfo.InvariantCulture, out var startTicks)) return false;
            if (!lines.TryGetValue("seen", out var p3) || !long.TryParse(p3, NumberStyles.Integer, CultureInfo.InvariantCulture, out var seenTicks)) return false;
            startUtc = new DateTime(startTicks, DateTimeKind.Utc);
            seenUtc = new DateTime(seenTicks, DateTimeKind.Utc);
            lines.TryGetValue("project", out project);
            fatal = lines.TryGetValue("fatal", out var f) && f == "1";
            // A simulated crash takes precedence over a recorded hang.
            if (lines.TryGetValue("sim", out var s) && s == "1") kind = CrashKind.Simulated;
            // A valid hang time marks the run as a hang.
            else if (lines.TryGetValue("hang", out var h)
                     && long.TryParse(h, NumberStyles.Integer, CultureInfo.InvariantCulture, out var hangTicks)
                     && hangTicks > 0 && hangTicks <= DateTime.MaxValue.Ticks)
            {
                kind = CrashKind.Hang;
                hangSinceUtc = new DateTime(hangTicks, DateTimeKind.Utc);
            }
            // A blank project reads as null, matching a session that never recorded one.
            if (string.IsNullOrWhiteSpace(project)) project = null;
            return true;
        }
        catch
        {
            return false;
        }
    }

    private static void TryDelete(string path)
    {
        try { if (File.Exists(path)) File.Delete(path); } catch { }
    }
}

/// <summary>One run ended by an installer: its crash record, plus when the installer stamped its kill mark.</summary>
public sealed class InstallerKill(CrashRecord session, DateTime killedUtc, string version)
{
    public CrashRecord Session { get; } = session;
    public DateTime KilledUtc { get; } = killedUtc;

    /// <summary>The installer's version as stamped in the mark ("" when the mark carries none).</summary>
    public string Version { get; } = version;
}

/// <summary>
/// The mark an installer leaves beside the session marker of a run it killed. The time is written as Windows FILETIME ticks; a mark without a readable
/// time falls back to the file's own last write.
/// </summary>
public sealed class InstallerKillMark
{
    public const string Extension = ".killed";

    /// <summary>The time the installer stamped, falling back to the file's own last write for a mark that lost its content.</summary>
    public DateTime KilledUtc { get; }

    /// <summary>
    /// The installer's version as stamped in the mark; "" when the mark carries none.
    /// </summary>
    public string Version { get; }

    private InstallerKillMark(DateTime killedUtc, string version)
    {
        KilledUtc = killedUtc;
        Version = version;
    }

    public static string PathFor(string dir, int pid) => System.IO.Path.Combine(dir, pid.ToString(CultureInfo.InvariantCulture) + Extension);

    /// <summary>Read the pid's mark if there is one and delete it: a mark belongs to the one run it was written beside.</summary>
    public static InstallerKillMark? Take(string dir, int pid)
    {
        var path = PathFor(dir, pid);
        if (!File.Exists(path)) return null;
        try { return Read(path, pid); }
        finally { TryDelete(path); }
    }

    internal static InstallerKillMark? Read(string path, int pid)
    {
        try
        {
            var lines = File.ReadAllLines(path)
                .Select(l => l.Trim().Split('=', 2))
                .Where(p => p.Length == 2)
                .GroupBy(p => p[0].Trim(), StringComparer.Ordinal)
                .ToDictionary(g => g.Key, g => g.Last()[1].Trim(), StringComparer.Ordinal);
            // An absent pid field is accepted; a present one must match, or the mark belongs to
            // another run and is ignored.
            if (lines.TryGetValue("pid", out var p) && (!int.TryParse(p, NumberStyles.Integer, CultureInfo.InvariantCulture, out var markPid) || markPid != pid)) return null;
            var killedUtc = lines.TryGetValue("time", out var t)
                            && long.TryParse(t, NumberStyles.Integer, CultureInfo.InvariantCulture, out var ticks) && ticks > 0 && ticks <= DateTime.MaxValue.ToFileTimeUtc()
                ? DateTime.FromFileTimeUtc(ticks)
                : File.GetLastWriteTimeUtc(path);
            lines.TryGetValue("version", out var version);
            return new InstallerKillMark(killedUtc, string.IsNullOrWhiteSpace(version) ? "" : version);
        }
        catch
        {
            return null;
        }
    }

    /// <summary>Remove marks whose session marker is gone.</summary>
    public static void RemoveOrphans(string dir)
    {
        try
        {
            foreach (var mark in Directory.GetFiles(dir, "*" + Extension))
            {
                // A mark "123.killed" maps to "123.session"; RemoveOrphans runs after
                // TakeLastCrash has deleted dead runs' markers.
                var sessionPath = System.IO.Path.ChangeExtension(mark, CrashSessionJournal.Extension)!;
                if (!File.Exists(sessionPath)) TryDelete(mark);
            }
        }
        catch
        {
        }
    }

    private static void TryDelete(string path)
    {
        try { if (File.Exists(path)) File.Delete(path); } catch { }
    }
}

/// <summary>
/// The files belonging to one crashed run, identified by its process id anywhere in their NAME (not adjoined by other digits), so dumps and the logs
/// written beside them are found whatever their naming scheme.
/// </summary>
public static class CrashFiles
{
    /// <summary>
    /// Last-write time of the newest file among them, <c>null</c> when there is none.
    /// </summary>
    public static DateTime? LatestWriteUtc(IEnumerable<string> files)
    {
        DateTime? latest = null;
        foreach (var file in files)
        {
            try
            {
                var written = File.GetLastWriteTimeUtc(file);
                // Files that cannot be read are skipped rather than ending the scan.
                if (latest is not DateTime so_far || written > so_far) latest = written;
            }
            catch
            {
            }
        }

        return latest;
    }

    public static IReadOnlyList<string> For(string dir, int pid)
    {
        if (pid <= 0 || string.IsNullOrEmpty(dir) || !Directory.Exists(dir)) return Array.Empty<string>();
        // The lookarounds stop pid 12 from matching "123" or "512"; "dump_12_x.dmp" and "12.log"
        // both match.
        var token = new Regex(@"(?<!\d)" + pid.ToString(CultureInfo.InvariantCulture) + @"(?!\d)");
        try
        {
            return Directory.GetFiles(dir)
                .Where(f => token.IsMatch(Path.GetFileName(f)))
                // Never anything still being written.
                .Where(f => !f.EndsWith(".tmp", StringComparison.OrdinalIgnoreCase))
                .Where(f => !f.EndsWith(".part", StringComparison.OrdinalIgnoreCase))
                .OrderBy(f => f, StringComparer.OrdinalIgnoreCase)
                .ToList();
        }
        catch
        {
            return Array.Empty<string>();
        }
    }
}
