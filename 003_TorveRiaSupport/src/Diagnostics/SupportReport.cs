using System.Diagnostics;
using System.Globalization;
using System.IO.Compression;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using TorveRia.Common.Interfaces.Remote;
using TorveRia.Common.Utils;
using TorveRia.Support.Core;
using NLog;
using Prism.Ioc;
using Timer = System.Threading.Timer;

namespace TorveRia.Support.Diagnostics;

/// <summary>Support report: builds the diagnostics and crash archives, their names and notes, and the progress of building and sending them.</summary>
public static class SupportReport
{
    private static readonly NLog.Logger Log = LogManager.GetCurrentClassLogger();

    /// <summary>Archives made by the app itself are named like this — so they can be told apart from anything else in TorveRia's folders.</summary>
    public const string ArchivePrefix = "ls-report-";

    /// <summary>Crash files larger than this are left out of the report (the name and size are kept in crash.txt): a crash is supposed to produce a small note and a dump, not gigabytes of telemetry.</summary>
    public const long MaxCrashBytes = 150L << 20;

    /// <summary>Upper estimate (seconds) of each stage for the ticking fallback of <see cref="StageTicker"/> — when the stage gives no real bytes count, the bar still moves.</summary>
    private static readonly (string Stage, double From, double To, double Secs)[] Plan =
    [
        ("project", 0, 8, 2),
        ("settings", 8, 12, 1),
        ("system", 12, 24, 6),
        ("artnet", 24, 50, 11),
        ("logs", 50, 60, 3),
        ("crash", 60, 72, 4),
        ("compress", 72, 78, 2),
        ("upload", 78, 100, 10),
    ];

    /// <summary>Percent range of a stage inside the general report — for mapping it into a wider progress (except for the archive). All zero for an unknown stage and for the stage “done”.</summary>
    public static (double From, double To) RangeOf(string stage) => RangeOf(stage, Plan);

    private static (double From, double To) RangeOf(string stage, (string Stage, double From, double To, double Secs)[] plan)
    {
        foreach (var s in plan)
            if (s.Stage == stage) return (s.From, s.To);
        return (0, 0);
    }

    /// <summary>Percent range of a stage inside the crash-file build. All zero for an unknown stage.</summary>
    public static (double From, double To) CrashRangeOf(string stage) => RangeOf(stage, CrashPlan);

    /// <summary>Stages of the crash-file build, on the same 0–100% scale as the general report: both finish the archive at 78%, so the “upload” stage matches.</summary>
    private static readonly (string Stage, double From, double To, double Secs)[] CrashPlan =
    [
        ("project", 0, 6, 1),
        ("system", 6, 22, 4),
        ("logs", 22, 58, 2),
        ("crash", 58, 75, 2),
        ("compress", 75, 78, 1),
        ("upload", 78, 100, 10),
    ];

    /// <summary>The name of one report entry → its stage: logs/ is “logs”, system/ is “system”, settings.json is “settings”, artnet_listen.json and players.json are “artnet”, the rest is “project”.</summary>
    public static string StageOfEntry(string entry)
    {
        if (entry.StartsWith("logs/", StringComparison.Ordinal)) return "logs";
        if (entry.StartsWith("system/", StringComparison.Ordinal)) return "system";
        if (entry == "settings.json") return "settings";
        return entry is "artnet_listen.json" or "players.json"
            ? "artnet"
            : "project";
    }

    /// <summary>Sizes of a local report archive: file total, user-facing sections, and crash files total/per process.</summary>
    public static IReadOnlyDictionary<string, long> MeasureZip(string path)
    {
        var sizes = new Dictionary<string, long>
        {
            ["logs"] = 0, ["settings"] = 0, ["system"] = 0,
            ["project"] = 0, ["artnet"] = 0, ["crash"] = 0,
        };
        // Keys not listed above, such as the per-crash keys, start from 0 here.
        void Add(string key, long bytes) => sizes[key] = sizes.GetValueOrDefault(key) + bytes;

        using (var archive = ZipFile.OpenRead(path))
        {
            foreach (var e in archive.Entries)
            {
                var name = e.FullName;
                if (name.StartsWith("crashes/", StringComparison.Ordinal))
                {
                    Add("crash", e.CompressedLength);
                    // Files of one process live under crashes/<pid>/…: a report of several crashes breaks the per-crash files down.
                    var rest = name["crashes/".Length..];
                    var slash = rest.IndexOf('/');
                    // Only a numeric folder name directly under crashes/ counts as a pid. Its
                    // bytes are added both to "crash" and to that process's own key.
                    if (slash > 0 && int.TryParse(rest[..slash], NumberStyles.Integer, CultureInfo.InvariantCulture, out var pid))
                        Add(SupportReportStages.CrashOf(pid), e.CompressedLength);
                    continue;
                }
                Add(StageOfEntry(name), e.CompressedLength);
            }
        }
        // "total" is the archive file size on disk, headers included. It is therefore larger than
        // the sum of the sections, which count compressed entry bytes.
        sizes["total"] = new FileInfo(path).Length;
        return sizes;
    }

    /// <summary>The license chat does not support sessions — the user was warned about that (if they came in from a session). The error is internal.</summary>
    private sealed class SupportDisabledException : Exception
    {
        public SupportDisabledException() : base("Удалённая поддержка выключена.") { }
    }

    /// <summary>No active license: nothing is sent. The reason goes to the log only — the caller offers the archive instead.</summary>
    public static RemoteBundleResult NoLicenseResult()
    {
        Log.Warn("Support report: нет активной лицензии — отправка в поддержку недоступна, предлагается архив");
        return new RemoteBundleResult(false, null, "no active license", 0, false, RemoteSendFailure.NoLicense);
    }

    /// <summary>Site errors: no server, 5xx code and time-out — everything that happened before the upload, the fallback goes into the archive. 4xx code (not logged in, no support) — answers, not a failure: they are not masked by the fallback.</summary>
    internal static bool IsUnreachable(Exception e) => e switch
    {
        HubUnreachableException or OperationCanceledException or TimeoutException => true,
        HttpRequestException h => h.StatusCode is not { } c || (int)c >= 500,
        _ => false
    };

    /// <summary>Note with the session code appended (“сеанс …”); without a code the note stays as it is.</summary>
    public static string SessionNote(string? note, string? sessionCode)
    {
        // A blank code leaves the note as it is, and a null note becomes an empty string.
        if (string.IsNullOrWhiteSpace(sessionCode))
            return note ?? "";
        var session = "сеанс " + sessionCode;
        return string.IsNullOrWhiteSpace(note) ? session : note + " · " + session;
    }

    /// <summary>Crash files of a crash as zip entries under crashes/&lt;pid&gt;/: the packed dump (stored as is), the files of the crash folder except raw .dmp files (a file over <see cref="MaxCrashBytes"/> is only named), and crash.txt describing what was added.</summary>
    public static async Task AddCrashesAsync(ZipArchive zip, IReadOnlyList<UnsentCrash> crashes,
        IReadOnlyList<DumpOutcome> dumps, CancellationToken ct, string? crashDir = null)
    {
        foreach (var crash in crashes)
        {
            var dir = $"crashes/{crash.ProcessId}/";
            var info = new StringBuilder()
                .AppendLine($"pid: {crash.ProcessId}")
                .AppendLine($"time: {crash.CrashTimeUtc.ToLocalTime():yyyy-MM-dd HH:mm:ss} (UTC {crash.CrashTimeUtc:yyyy-MM-dd HH:mm:ss})")
                .AppendLine($"project: {crash.Project}")
                .AppendLine($"kind: {KindText(crash.Kind)}");

            var outcome = dumps.FirstOrDefault(d => d.ProcessId == crash.ProcessId);
            var dump = outcome?.ArchivePath;
            // A missing, empty or vanished dump path falls through to a note in crash.txt instead
            // of failing the crash.
            if (dump is not null && dump.Length > 0 && File.Exists(dump))
            {
                var len = new FileInfo(dump).Length;
                // The packed dump is already 7z-compressed, so it is stored without compression.
                var entry = zip.CreateEntry(dir + Path.GetFileName(dump), CompressionLevel.NoCompression);
                await using (var es = entry.Open())
                await using (var fs = new FileStream(dump, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Write | FileShare.Delete))
                    await fs.CopyToAsync(es, ct);
                info.AppendLine($"dump: {Path.GetFileName(dump)} ({len} bytes, 7z)");
            }
            else info.AppendLine(outcome is { Missing: true }
                ? "dump: нет — дамп процесса не записан"
                : $"dump: {(string.IsNullOrEmpty(outcome?.Note) ? "нет" : outcome.Note)}");

            IReadOnlyList<string> files;
            // If the crash folder cannot be listed, the crash still gets its crash.txt with no
            // files.
            try { files = CrashFiles.For(crashDir ?? LsAppFolders.CrashDumps, crash.ProcessId); }
            catch (Exception) { files = Array.Empty<string>(); }
            // Raw .dmp files are left out.
            foreach (var file in files
                .Where(f => !f.EndsWith(".dmp", StringComparison.OrdinalIgnoreCase)))
            {
                ct.ThrowIfCancellationRequested();
                try
                {
                    var len = new FileInfo(file).Length;
                    // Here the limit applies to each file separately, not as a shared budget. The
                    // size in MB is whole mebibytes rounded down, e.g. 200,000,000 bytes shows as
                    // 190 MB.
                    if (len > MaxCrashBytes) { info.AppendLine($"skipped: {Path.GetFileName(file)} ({len / 1048576} MB)"); continue; }
                    var entry = zip.CreateEntry(dir + Path.GetFileName(file), CompressionLevel.Optimal);
                    await using var es = entry.Open();
                    // The share flags let the file be read while another process still writes or
                    // deletes it.
                    await using var fs = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Write | FileShare.Delete);
                    await fs.CopyToAsync(es, ct);
                    info.AppendLine($"file: {Path.GetFileName(file)} ({len} bytes)");
                }
                catch (OperationCanceledException) { throw; }
                catch (Exception e) { info.AppendLine($"error: {Path.GetFileName(file)} — {e.Message}"); }
            }

            // crash.txt is written last, after the dump and files, so it can record what was
            // added, skipped or failed.
            var text = zip.CreateEntry(dir + "crash.txt", CompressionLevel.Optimal);
            await using var ts = text.Open();
            await ts.WriteAsync(Encoding.UTF8.GetBytes(info.ToString()), ct);
        }
    }

    /// <summary>Crash files of a crash as zip entries under crashes/&lt;pid&gt;/ within a shared budget of <see cref="MaxCrashBytes"/>: a file that does not fit is only named in crash.txt.</summary>
    public static async Task AddCrashesAsync(ZipArchive zip, IReadOnlyList<UnsentCrash> crashes, CancellationToken ct)
    {
        var budget = MaxCrashBytes;
        foreach (var crash in crashes)
        {
            var dir = $"crashes/{crash.ProcessId}/";
            var info = new StringBuilder()
                .AppendLine($"pid: {crash.ProcessId}")
                .AppendLine($"time: {crash.CrashTimeUtc.ToLocalTime():yyyy-MM-dd HH:mm:ss} (UTC {crash.CrashTimeUtc:yyyy-MM-dd HH:mm:ss})")
                .AppendLine($"project: {crash.Project}")
                .AppendLine($"kind: {KindText(crash.Kind)}");

            IReadOnlyList<string> files;
            try { files = CrashFiles.For(LsAppFolders.CrashDumps, crash.ProcessId); }
            catch (Exception e) { files = Array.Empty<string>(); info.AppendLine("files: " + e.Message); }
            foreach (var file in files)
            {
                ct.ThrowIfCancellationRequested();
                long len;
                try { len = new FileInfo(file).Length; }
                catch (Exception) { continue; }
                // A file is named and skipped when it does not fit the remaining budget. Smaller
                // files after it can still be added.
                if (len > budget) { info.AppendLine($"skipped: {Path.GetFileName(file)} ({len / 1024 / 1024} MB) — не влез в отчёт"); continue; }
                try
                {
                    var entry = zip.CreateEntry(dir + Path.GetFileName(file), CompressionLevel.Optimal);
                    await using var es = entry.Open();
                    await using var fs = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Write | FileShare.Delete);
                    await fs.CopyToAsync(es, ct);
                    // The budget shrinks only after a copy succeeds, so a failed file does not use
                    // up room. The budget is shared across all crashes in the list: 150 MiB =
                    // 157,286,400 bytes in total.
                    budget -= len;
                    info.AppendLine($"file: {Path.GetFileName(file)} ({len} bytes)");
                }
                catch (OperationCanceledException) { throw; }
                catch (Exception e) { info.AppendLine($"error: {Path.GetFileName(file)} — {e.Message}"); }
            }

            var text = zip.CreateEntry(dir + "crash.txt", CompressionLevel.Optimal);
            await using var ts = text.Open();
            await ts.WriteAsync(Encoding.UTF8.GetBytes(info.ToString()), ct);
        }
    }


    /// <summary>Crash fields of the report's client block: crash times and kinds, newest first, plus flags for simulated crashes, hangs and GPU loss.</summary>
    public static void AddCrashInfo(JsonObject client, IReadOnlyList<UnsentCrash> crashes)
    {
        // An empty or null list adds no crash fields, so "crash" is then absent rather than false.
        if (crashes == null || crashes.Count == 0) return;
        var times = new JsonArray();
        var kinds = new JsonArray();
        foreach (var c in crashes.OrderByDescending(c => c.CrashTimeUtc))
        {
            times.Add(c.CrashTimeUtc.ToString("yyyy-MM-ddTHH:mm:ssZ", CultureInfo.InvariantCulture));
            kinds.Add(KindText(c.Kind));
        }
        client["crash"] = true;
        client["crash_at"] = times;
        client["crash_kind"] = kinds;
        if (crashes.Any(c => c.Kind == CrashKind.Simulated)) client["crash_simulated"] = true;
        if (crashes.Any(c => c.Kind == CrashKind.Hang)) client["hang"] = true;
        if (crashes.Any(c => c.Kind == CrashKind.GpuLost)) client["gpu_lost"] = true;
    }

    /// <summary>Crash kind as a text: "crash", "hang", "gpu_lost", "simulated". Unknown values are treated as "crash".</summary>
    public static string KindText(CrashKind kind) => kind switch
    {
        CrashKind.Simulated => "simulated",
        CrashKind.Hang => "hang",
        CrashKind.GpuLost => "gpu_lost",
        _ => "crash",
    };

    /// <summary>Noun for the crash kind in notes and the readme.</summary>
    public static string KindWord(CrashKind kind) => kind switch
    {
        CrashKind.Hang => "зависание",
        CrashKind.GpuLost => "сбой видеокарты (TDR)",
        _ => "сбой",
    };

    private static UnsentCrash? LatestCrash(IReadOnlyList<UnsentCrash>? crashes) =>
        crashes != null && crashes.Count != 0 ? crashes.OrderByDescending(c => c.CrashTimeUtc).First() : null;

    /// <summary>The archive name with the time of the latest crash: "ls-report-…-crash-….zip", plus the number of crashes if there are several.</summary>
    public static string BundleName(DateTime nowLocal, IReadOnlyList<UnsentCrash> crashes)
    {
        var name = $"{ArchivePrefix}{nowLocal:yyyy-MM-dd_HH-mm}";
        UnsentCrash? c = LatestCrash(crashes);
        if (c is not null)
            name += $"-crash-{c.CrashTimeUtc.ToLocalTime():yyyy-MM-dd_HH-mm}" + (crashes.Count > 1 ? $"-x{crashes.Count}" : "");
        return name + ".zip";
    }

    /// <summary>msg of the report about the crash: when it happened and why the dialog appeared ("сбой 18.05.2025 10:03" / "зависание …").</summary>
    public static string BundleNote(string note, IReadOnlyList<UnsentCrash> crashes)
    {
        UnsentCrash? c = LatestCrash(crashes);
        if (c is null)
            return note ?? "";
        var what = KindWord(c.Kind);
        var head = crashes.Count <= 1
            ? $"{what} {c.CrashTimeUtc.ToLocalTime():dd.MM.yyyy HH:mm}"
            : $"сбоев: {crashes.Count} — {string.Join(", ", crashes.OrderByDescending(x => x.CrashTimeUtc).Select(x => $"{x.CrashTimeUtc.ToLocalTime():dd.MM.yyyy HH:mm}" + (x.Kind is CrashKind.Hang or CrashKind.GpuLost ? " (" + KindWord(x.Kind) + ")" : "")))}";
        if (crashes.Any(x => x.Kind == CrashKind.Simulated)) head += " · имитация";
        return string.IsNullOrWhiteSpace(note) ? head : head + " · " + note;
    }

    /// <summary>Sends a report to support: the prepared crash package as it is, or a freshly built diagnostics archive; into the live session when there is one (the note carries the session code), else as a bundle with the license. Unreachable hub — the result says so, and the caller keeps the archive locally instead.</summary>
    public static async Task<RemoteBundleResult> SendAsync(RemoteToolRegistry tools, HubClient hub, IContainerProvider services,
        SupportReportRequest request, IProgress<SupportReportProgress>? progress, CancellationToken ct,
        SessionUpload? upload = null, PreparedReport? prepared = null, string? sessionCode = null)
    {
        using var ticker = new StageTicker(progress);
        var name = prepared is null ? BundleName(DateTime.Now, request.Crashes) : Path.GetFileName(prepared.Path);
        var path = prepared?.Path ?? Path.Combine(Path.GetTempPath(), name);
        try
        {
            // Without a session the bundle goes in under the license, and only while the hub has
            // support switched on.
            RemoteLicenseCredentials? credentials = null;
            if (upload is null)
            {
                credentials = RemoteLicenseCredentials.Get(services);
                if ((await hub.GetStatusAsync(null, ct)).Item1.Enabled != true) throw new SupportDisabledException();
            }

            if (prepared is null)
            {
                if (File.Exists(path)) File.Delete(path);
                await BuildAsync(path, tools, services, request, ticker, ct);
            }

            var note = SessionNote(BundleNote(request.Note, request.Crashes), sessionCode);
            var total = new FileInfo(path).Length;
            ticker.Enter("upload");
            using var stall = new UploadStall(ct);
            var content = new ProgressStream(
                new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Delete),
                sent => { stall.Touch(); ticker.Bytes(sent, total); });

            string? code;
            if (upload is not null)
            {
                var answer = await stall.Run(upload(content, name, "report", "application/zip", stall.Token));
                code = (string?)answer["code"] ?? sessionCode;
            }
            else
            {
                var client = RemoteClientInfo.Build(services);
                AddCrashInfo(client, request.Crashes);
                code = (await stall.Run(hub.UploadBundleAsync(content, name, null, note, client.ToJsonString(JsonOut.Options),
                    stall.Token, credentials))).Item1;
            }

            ticker.Done();
            Log.Info("Support report sent: {0} ({1} KB){2}", name, total / 1024, upload is null ? "" : " into session " + sessionCode);
            return new RemoteBundleResult(true, code, null, total);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
        catch (Exception e) when (IsUnreachable(e))
        {
            Log.Warn("Support report: хаб недоступен ({0})", e.Message);
            return new RemoteBundleResult(false, null, e.Message, 0L, true, RemoteSendFailure.HubUnreachable);
        }
        catch (Exception e)
        {
            Log.Warn(e, "Support report failed");
            return new RemoteBundleResult(false, null, e.Message, 0L);
        }
        finally
        {
            // Only the archive built here is temporary; a prepared package belongs to the preparer.
            if (prepared is null)
                try { File.Delete(path); } catch (Exception) { }
        }
    }

    /// <summary>Builds the report archive in the logs folder: logs, settings, system, the project's context and the crash files of the request. A partly written archive is deleted on failure.</summary>
    public static async Task<string> BuildArchiveAsync(RemoteToolRegistry tools, IContainerProvider services,
        SupportReportRequest request, IProgress<SupportReportProgress>? progress, CancellationToken ct)
    {
        var dir = RemotePaths.LogsDir();
        Directory.CreateDirectory(dir);
        var path = Path.Combine(dir, $"{ArchivePrefix}{DateTime.Now:yyyy-MM-dd_HH-mm}.zip");
        // Numbered names start at -2 so an archive made in the same minute does not overwrite an
        // earlier one.
        for (var i = 2; File.Exists(path); i++)
            path = Path.Combine(dir, $"{ArchivePrefix}{DateTime.Now:yyyy-MM-dd_HH-mm}-{i}.zip");

        using var ticker = new StageTicker(progress);
        try
        {
            await BuildAsync(path, tools, services, request, ticker, ct);
            ticker.Done();
            return path;
        }
        catch
        {
            // The partial archive is deleted on any failure, cancellation included. A failed
            // delete is ignored so the original exception is what surfaces.
            try { File.Delete(path); } catch (Exception) { }
            throw;
        }
    }

    private static Task BuildAsync(string path, RemoteToolRegistry tools, IContainerProvider services,
        SupportReportRequest request, StageTicker ticker, CancellationToken ct)
        => DiagnosticsBundle.BuildAsync(path, tools, services,
            new InlineProgress(e => ticker.Enter(StageOfEntry(e))),
            ct,
            null,
            async zip => { ticker.Enter("crash"); await AddCrashesAsync(zip, request.Crashes, ct); ticker.Enter("compress"); },
            CrashTimes(request.Crashes),
            f => ticker.Part("logs", f));

    /// <summary>Single-file crash archive: state snapshots of the current process, the crash content (logs, system), the crash files and the dumps.</summary>
    public static async Task BuildCrashFileAsync(string path, RemoteToolRegistry tools, IContainerProvider services,
        IReadOnlyList<UnsentCrash> crashes, Func<IProgress<SupportReportProgress>, Task<IReadOnlyList<DumpOutcome>>> dumps,
        bool dumpOnly, IProgress<SupportReportProgress>? progress, CancellationToken ct, string? crashDir = null)
    {
        using var ticker = new StageTicker(progress, CrashPlan);
        var dumpProgress = new InlineProgress<SupportReportProgress>(p => ticker.Fraction(p.Stage, p.Percent, p.Sent, p.Total));
        ticker.Enter("project");
        // State snapshots are only possible for crashes reported by this running process.
        foreach (var crash in crashes.Where(c => c.ProcessId == Environment.ProcessId))
            await SnapshotStateAsync(tools, services, crash.ProcessId, crashDir ?? LsAppFolders.CrashDumps, ct);
        using var zip = ZipFile.Open(path, ZipArchiveMode.Create);
        await DiagnosticsBundle.AddCrashContentAsync(zip, CrashTimes(crashes),
            new InlineProgress(e => ticker.Enter(StageOfEntry(e))),
            f => ticker.Part("logs", f), ct);
        ticker.Enter("crash");
        // The dumps are made after the crash content is in the archive, and their progress goes
        // through the "crash" stage of the ticker.
        var outcomes = await dumps(dumpProgress);
        await AddCrashesAsync(zip, crashes, outcomes, ct, crashDir);
        ticker.Enter("compress");
    }

    /// <summary>Path of a per-process state snapshot: &lt;exe&gt;.&lt;pid&gt;.&lt;kind&gt;.json in the given folder.</summary>
    public static string StateSnapshotPath(string dir, int pid, string kind) =>
        Path.Combine(dir, $"{"TorveRia.exe"}.{pid.ToString(CultureInfo.InvariantCulture)}.{kind}.json");

    public static readonly (string Kind, string Entry)[] StateSnapshotParts =
    [
        ("app_info", "app.info"),
        ("app_state", "app.state"),
        ("project", "project.summary"),
    ];

    /// <summary>Saves the app and project state of a process into the crash folder, once per kind; a part that fails is logged and skipped.</summary>
    public static async Task SnapshotStateAsync(RemoteToolRegistry tools, IContainerProvider services, int pid,
        string dir, CancellationToken ct)
    {
        try { Directory.CreateDirectory(dir); }
        catch (Exception e) { Log.Info("Crash state snapshot: folder unavailable — {0}", e.Message); return; }
        var context = new RemoteToolContext(services, null, null, null);
        var empty = JsonDocument.Parse("{}").RootElement;
        foreach (var (kind, tool) in StateSnapshotParts)
        {
            ct.ThrowIfCancellationRequested();
            var target = StateSnapshotPath(dir, pid, kind);
            // A snapshot is written once per process and kind, and an existing file is never
            // replaced. The data is written to a .tmp file and then moved, so a half-written file
            // never takes the final name.
            if (File.Exists(target)) continue;
            var tmp = target + ".tmp";
            try
            {
                var json = await DiagnosticsBundle.ToolTextAsync(tools, tool, empty, context, ct);
                await File.WriteAllTextAsync(tmp, json, Encoding.UTF8, ct);
                File.Move(tmp, target, overwrite: true);
            }
            catch (OperationCanceledException)
            {
                // The temporary file is removed on cancel and on failure alike. Only cancellation
                // propagates; other errors just skip this part.
                try { File.Delete(tmp); } catch (Exception) { }
                throw;
            }
            catch (Exception e)
            {
                try { File.Delete(tmp); } catch (Exception) { }
                Log.Info("Crash state snapshot {0}: {1}", kind, e.Message);
            }
        }
    }

    /// <summary>Event times of a set of crashes, for a log crop.</summary>
    public static IReadOnlyList<DateTime>? CrashTimes(IReadOnlyList<UnsentCrash>? crashes) =>
        crashes is { Count: > 0 } ? crashes.Select(c => c.CrashTimeUtc).ToList() : null;

    /// <summary>Copies an old archive into a new one, except the crashes/&lt;pid&gt;/ folders of the crashes whose dump is now included, and adds those crashes again together with their dumps.</summary>
    public static async Task AugmentCrashFileAsync(string oldPath, string newPath,
        IReadOnlyList<UnsentCrash> crashes, IReadOnlyList<DumpOutcome> dumps, CancellationToken ct)
    {
        // Only crashes with an included dump are rebuilt. Every other entry of the old archive is
        // copied over unchanged.
        var redo = crashes.Where(c => dumps.Any(d => d.ProcessId == c.ProcessId && d.Included)).ToList();
        var redoDirs = redo.Select(c => $"crashes/{c.ProcessId}/").ToList();
        using (var src = ZipFile.OpenRead(oldPath))
        using (var dst = ZipFile.Open(newPath, ZipArchiveMode.Create))
        {
            foreach (var e in src.Entries)
            {
                ct.ThrowIfCancellationRequested();
                // Crashes whose dump is now included are dropped here and written again below with
                // their dumps, so no crashes/<pid>/ entry appears twice.
                if (redoDirs.Any(d => e.FullName.StartsWith(d, StringComparison.Ordinal))) continue;
                // 7z is already compressed — stored, as in the first archive.
                var entry = dst.CreateEntry(e.FullName, e.FullName.EndsWith(".7z", StringComparison.OrdinalIgnoreCase)
                    ? CompressionLevel.NoCompression : CompressionLevel.Optimal);
                entry.LastWriteTime = e.LastWriteTime;
                await using var es = e.Open();
                await using var cs = entry.Open();
                await es.CopyToAsync(cs, ct);
            }
            await AddCrashesAsync(dst, redo, dumps, ct);
        }
    }

    /// <summary>Merges the per-crash archives into ONE file: a README listing the crashes, crashes/&lt;pid&gt;/ as each crash had it, the logs of each part under logs/&lt;pid&gt;/, and system/ once, from the first part that has it.</summary>
    public static async Task MergeCrashFilesAsync(string path,
        IReadOnlyList<UnsentCrash> crashes, IReadOnlyList<(string Archive, int Pid)> parts, CancellationToken ct)
    {
        using var dst = ZipFile.Open(path, ZipArchiveMode.Create);
        var readme = new StringBuilder(MergedReadme);
        foreach (var c in crashes.OrderByDescending(c => c.CrashTimeUtc))
            readme.AppendLine($"  {c.ProcessId}: {KindWord(c.Kind)} {c.CrashTimeUtc.ToLocalTime():dd.MM.yyyy HH:mm:ss}"
                + (c.Kind == CrashKind.Simulated ? " (имитация)" : "")
                + (string.IsNullOrEmpty(c.Project) ? "" : " · " + c.Project));
        await WriteEntryAsync(dst, "README.txt", readme.ToString(), ct);

        var systemTaken = false;
        foreach (var (archive, pid) in parts)
        {
            ct.ThrowIfCancellationRequested();
            var hasSystem = false;
            using (var src = ZipFile.OpenRead(archive))
                foreach (var e in src.Entries)
                {
                    ct.ThrowIfCancellationRequested();
                    var name = e.FullName;
                    // Zip folder entries end in "/" and carry no data.
                    if (name.EndsWith("/", StringComparison.Ordinal)) continue;   // folder entries
                    // Only crashes/, logs/ and the first system/ are carried over; other entries
                    // of a part are dropped. Logs are moved under logs/<pid>/ so parts with the
                    // same file names do not clash.
                    var target = name.StartsWith("crashes/", StringComparison.Ordinal) ? name
                        : name.StartsWith("logs/", StringComparison.Ordinal) ? $"logs/{pid.ToString(CultureInfo.InvariantCulture)}/{name["logs/".Length..]}"
                        : name.StartsWith("system/", StringComparison.Ordinal) && !systemTaken ? name
                        : null;
                    if (target is null) continue;
                    if (target.StartsWith("system/", StringComparison.Ordinal)) hasSystem = true;
                    var entry = dst.CreateEntry(target, name.EndsWith(".7z", StringComparison.OrdinalIgnoreCase)
                        ? CompressionLevel.NoCompression : CompressionLevel.Optimal);
                    entry.LastWriteTime = e.LastWriteTime;
                    await using var es = e.Open();
                    await using var cs = entry.Open();
                    await es.CopyToAsync(cs, ct);
                }
            // systemTaken is set only after the whole part is copied, so every system/ entry of
            // the first part that has any is kept, not just its first one.
            systemTaken |= hasSystem;
        }
    }

    private static async Task WriteEntryAsync(ZipArchive zip, string name, string text, CancellationToken ct)
    {
        var entry = zip.CreateEntry(name, CompressionLevel.Optimal);
        await using var s = entry.Open();
        await s.WriteAsync(Encoding.UTF8.GetBytes(text), ct);
    }

    /// <summary>The README of the merged file.</summary>
    private static readonly string MergedReadme =
        "Отчёт о нескольких сбоях TorveRia одним пакетом — у каждого сбоя только то, "
        + "что снято в момент сбоя. crashes/<pid>/ — crash.txt, дамп процесса (7z), "
        + "состояние программы и проекта на момент сбоя (если успели снять); "
        + $"logs/<pid>/ — строки логов вокруг ЭТОГО сбоя (от {(int)CrashLogWindow.Before.TotalMinutes} мин до сбоя и до конца записи); "
        + "system/ — сведения о системе (один раз, из отчёта последнего сбоя).\n" + "Сбои:\n";

    /// <summary>Sizes of a crash and its files — for the report UI («если снять галочку, меньше чем…MB»).</summary>
    public static long CrashBytes(UnsentCrash crash)
    {
        // Any error listing or measuring the files gives 0 instead of failing the UI.
        try { return CrashFiles.For(LsAppFolders.CrashDumps, crash.ProcessId).Sum(f => new FileInfo(f).Length); }
        catch { return 0; }
    }

    /// <summary>An HTTP connection that went silent: the timer cancels the upload as soon as the progress callback goes quiet for <see cref="HubClient.UploadStallTimeout"/> — while bytes flow, or while the last asynchronous step (finishing the comm, the sweep) is running, the deadline does not count. Fired — <see cref="OperationCanceledException"/> turns into <see cref="HubUnreachableException"/>, so the caller sees the ordinary unreachable and saves the fallback into the archive.</summary>
    internal sealed class UploadStall : IDisposable
    {
        private readonly CancellationTokenSource _cts;
        private readonly CancellationToken _outer;
        private readonly Timer _timer;
        private long _lastTicks;
        private volatile bool _fired;

        public UploadStall(CancellationToken outer, TimeSpan? limit = null)
        {
            _lastTicks = DateTime.UtcNow.Ticks;
            _outer = outer;
            // The token is linked, so both the outer cancel and the stall timer cancel the same
            // upload.
            _cts = CancellationTokenSource.CreateLinkedTokenSource(outer);
            var max = limit ?? HubClient.UploadStallTimeout;
            _timer = new Timer(_ =>
            {
                // The deadline counts from the last Touch. Ticks are read with Interlocked because
                // Touch runs on the upload's progress thread and this check runs on the timer
                // thread.
                if (DateTime.UtcNow.Ticks - Interlocked.Read(ref _lastTicks) <= max.Ticks) return;
                _fired = true;
                // Cancel can race with Dispose when the timer fires during shutdown. In that case
                // the disposed source is ignored.
                try { _cts.Cancel(); } catch (ObjectDisposedException) { }
            }, null, TimeSpan.FromMilliseconds(250), TimeSpan.FromMilliseconds(250));
        }

        public CancellationToken Token => _cts.Token;
        public bool Fired => _fired;

        /// <summary>A progress report of the upload — something is happening, the deadline runs from now.</summary>
        public void Touch() => Interlocked.Exchange(ref _lastTicks, DateTime.UtcNow.Ticks);

        public async Task<T> Run<T>(Task<T> upload)
        {
            try { return await upload.ConfigureAwait(false); }
            catch (OperationCanceledException) when (_fired && !_outer.IsCancellationRequested)
            { throw new HubUnreachableException($"сервер не отвечает {HubClient.UploadStallTimeout.TotalSeconds:0} с"); }
        }

        public void Dispose() { _timer.Dispose(); _cts.Dispose(); }
    }

    /// <summary>Progress of building and sending a report on a 0–100 scale. Stages that know their progress report it directly; the others tick along a curve towards 95% of their range by the plan's estimate, so the bar keeps moving. All access goes under <see cref="_gate"/>: the timer and the callbacks run on background threads.</summary>
    private sealed class StageTicker : IDisposable
    {
        private readonly IProgress<SupportReportProgress>? _progress;
        private readonly (string Stage, double From, double To, double Secs)[] _plan;
        private readonly Timer _timer;
        private readonly object _gate = new();
        private string _stage = "";
        private readonly Stopwatch _clock = new();
        private double _last;
        private bool _bytes;

        public StageTicker(IProgress<SupportReportProgress>? progress,
            (string Stage, double From, double To, double Secs)[]? plan = null)
        {
            _progress = progress;
            _plan = plan ?? Plan;
            // The ticker fires every 200 ms from the start, but it does nothing until the first
            // stage is entered.
            _timer = new Timer(_ => Tick(), null, 200, 200);
        }

        /// <summary>Moves into a stage (from <see cref="DiagnosticsBundle"/> entries and archive parts). A shift back or to an unknown stage is ignored: the final 100% is not to be lost.</summary>
        public void Enter(string stage)
        {
            lock (_gate)
            {
                if (stage == _stage) return;
                var (from, _) = RangeOf(stage, _plan);
                // An unknown stage maps to (0,0), so once any progress has been shown it is
                // dropped here along with earlier stages. This keeps a late entry name from
                // pulling the bar or the stage label backwards.
                if (from < _last) return;   // a shift to an earlier stage and to an unknown one (0,0)
                _stage = stage;
                _bytes = false;
                _clock.Restart();
                Report(from, 0, 0);
            }
        }

        /// <summary>Real progress of <paramref name="stage"/>: percentages of that stage shifted inside its part by the active scale (if <paramref name="stage"/> is the current one) + bytes. Percentages of a stage that has not been entered yet are not interpreted.</summary>
        public void Fraction(string stage, double percent, long sent, long total)
        {
            lock (_gate)
            {
                // Entering first means progress for a later stage moves the bar into it. Progress
                // for an earlier or unknown stage is then rejected by the check below.
                Enter(stage);
                if (_stage != stage) return;
                _bytes = true;
                // The source of this progress reports on the general Plan scale. It is remapped
                // only when the ticker runs another plan. Example with CrashPlan "logs": 55% on
                // Plan's 50–60 gives k = 0.5, which becomes 22 + 36 × 0.5 = 40%.
                if (_plan != Plan)
                {
                    var (from, to) = RangeOf(stage, Plan);
                    var (f, t) = RangeOf(stage, _plan);
                    // A zero-width or unknown range in Plan gives k = 0, so the value falls to the
                    // start of the stage instead of dividing by zero.
                    var k = to > from ? Math.Clamp((percent - from) / (to - from), 0, 1) : 0;
                    percent = f + (t - f) * k;
                }
                Report(percent, sent, total);
            }
        }

        /// <summary>The share of the stage's own part that is over (logs, system, Art-Net) — mapped into the stage's range, so the whole bar grows smoothly.</summary>
        public void Part(string stage, double fraction)
        {
            lock (_gate)
            {
                Enter(stage);
                if (_stage != stage) return;
                _bytes = true;
                var (from, to) = RangeOf(stage, _plan);
                Report(from + (to - from) * Math.Clamp(fraction, 0, 1), 0, 0);
            }
        }

        /// <summary>Real upload progress → filler of the “upload” stage of the big bar.</summary>
        public void Bytes(long sent, long total)
        {
            lock (_gate)
            {
                _bytes = true;
                var (from, to) = RangeOf("upload", _plan);
                Report(from + (to - from) * (total > 0 ? Math.Min(1.0, (double)sent / total) : 0), sent, total);
            }
        }

        /// <summary>The operation ended — "done", 100%, the timer is stopped.</summary>
        public void Done()
        {
            lock (_gate)
            {
                _stage = "done";
                _timer.Change(Timeout.Infinite, Timeout.Infinite);
                // _last is cleared before the final Report, so the 100% always goes out even if an
                // earlier report had already passed it.
                _last = 0;
                Report(100, 0, 0);
            }
        }

        private void Tick()
        {
            lock (_gate)
            {
                // Once a stage has reported real progress, the timer stops guessing for it until
                // the next Enter resets _bytes.
                if (_bytes || _stage.Length == 0 || _stage == "done") return;
                foreach (var s in _plan)
                    if (s.Stage == _stage)
                    {
                        // The curve approaches 95% of the stage range and never reaches its end.
                        // Example for "artnet" (24–50, 11 s): after 11 s, k ≈ 0.632, so the bar
                        // shows 24 + 26 × 0.95 × 0.632 ≈ 39.6%. Secs is held at 0.5 or more, so a
                        // zero estimate cannot divide by zero.
                        var k = 1 - Math.Exp(-_clock.Elapsed.TotalSeconds / Math.Max(0.5, s.Secs));
                        Report(s.From + (s.To - s.From) * 0.95 * k, 0, 0);   // asymptote of the range, overshot — absorbed by Report()
                        return;
                    }
            }
        }

        private void Report(double percent, long sent, long total)
        {
            // The bar never moves backwards: a lower value is raised to the last one reported.
            // Only "done" may pass a value through unchanged, which is why Done() can reset _last
            // and still report 100.
            if (percent < _last && _stage != "done") percent = _last;   // the bar does not move backwards
            _last = percent;
            // Exceptions from the progress handler are swallowed so a UI fault cannot break the
            // build or the timer.
            try { _progress?.Report(new SupportReportProgress(Math.Round(percent, 1), _stage, sent, total)); }
            catch { }
        }

        public void Dispose() => _timer.Dispose();
    }

    /// <summary>IProgress of entry names that reports inline.</summary>
    private sealed class InlineProgress(Action<string> report) : IProgress<string>
    {
        public void Report(string value) => report(value);
    }

    /// <summary>IProgress that works inline: the ones from the progress module report to their SynchronizationContext via Post — a UI handler then arrives after the archive is completed, bypassing it.</summary>
    private sealed class InlineProgress<T>(Action<T> report) : IProgress<T>
    {
        public void Report(T value) => report(value);
    }

    /// <summary>Counts the read bytes and reports the total to a callback.</summary>
    private sealed class ProgressStream(Stream inner, Action<long> onRead) : Stream
    {
        private long _read;
        public override bool CanRead => true;
        public override bool CanSeek => inner.CanSeek;
        public override bool CanWrite => false;
        public override long Length => inner.Length;
        public override long Position { get => inner.Position; set => inner.Position = value; }
        public override void Flush() { }
        public override int Read(byte[] buffer, int offset, int count) => Count(inner.Read(buffer, offset, count));
        public override async ValueTask<int> ReadAsync(Memory<byte> buffer, CancellationToken ct = default)
            => Count(await inner.ReadAsync(buffer, ct).ConfigureAwait(false));
        public override async Task<int> ReadAsync(byte[] buffer, int offset, int count, CancellationToken ct) =>
            Count(await inner.ReadAsync(buffer.AsMemory(offset, count), ct).ConfigureAwait(false));
        public override long Seek(long offset, SeekOrigin origin) => inner.Seek(offset, origin);
        public override void SetLength(long value) => throw new NotSupportedException();
        public override void Write(byte[] buffer, int offset, int count) => throw new NotSupportedException();
        /// <summary>
        /// onRead gets the running total, not the size of this read. End of stream (0) is not
        /// reported.
        /// </summary>
        private int Count(int n) { if (n > 0) onRead(_read += n); return n; }
        protected override void Dispose(bool disposing) { if (disposing) inner.Dispose(); base.Dispose(disposing); }
    }

    /// <summary>Uploads a report file into the support session and returns the site's answer.</summary>
    public delegate Task<JsonObject> SessionUpload(Stream content, string name, string kind, string mime, CancellationToken ct);
}
