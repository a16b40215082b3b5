/*
 * Prepares crash-report zip archives for unsent crashes, compresses each crash's raw dump into a
 * .dmp.7z file in the reports folder, and deletes files once reports are sent or storage grows too
 * large. Prepare merges concurrent requests for the same crash list by a key of mode plus sorted
 * PIDs, reuses a fresh report found on disk, or starts RunAsync, which calls the injected build
 * delegate on a .tmp file and renames it into place. Dump work is shared per PID through
 * EnsureDumpAsync: it waits for the raw dump in AwaitRawDumpAsync and then packs it on a dedicated
 * thread. Both the build table and the dump table are guarded by one lock. MarkSent later removes
 * the sent report, the full reports it covers, and its dumps, and it drops their cached tasks so
 * later calls start again.
 */
using System.Diagnostics;
using System.Globalization;
using System.IO.Compression;
using System.Text.RegularExpressions;
using TorveRia.Common.Interfaces.Remote;
using TorveRia.Common.Utils;

namespace TorveRia.Support.Diagnostics;

public sealed partial class CrashReportPreparer
{
    /// <summary>
    /// The delegate writes the archive to zipPath; the dumps callback may be called by it with a
    /// progress sink, and RunAsync passes a local function that caches its list, so a second call
    /// returns the same outcomes.
    /// </summary>
    public delegate Task BuildDelegate( string zipPath, IReadOnlyList<UnsentCrash> crashes,
                                        Func<IProgress<SupportReportProgress>, Task<IReadOnlyList<DumpOutcome>>> dumps,
                                        bool dumpOnly, IProgress<SupportReportProgress> progress, CancellationToken ct );

    public const int    Keep              = 20;
    /// <summary>
    /// ReadReport also uses this suffix to tell which entries under crashes/&lt;pid&gt;/ in an
    /// archive are dumps.
    /// </summary>
    public const string DumpArchiveSuffix = ".dmp.7z";
    public const string InfoSuffix        = ".info";
    /// <summary>
    /// A file is written under its final path plus this suffix and renamed only after writing
    /// succeeds, so a final name never holds a half-written file; UniquePath also treats an
    /// existing .tmp as taking the name.
    /// </summary>
    public const string TmpSuffix         = ".tmp";

    private static readonly NLog.Logger Log = NLog.LogManager.GetCurrentClassLogger();

    /// <summary>
    /// Default for DumpWait.
    /// </summary>
    public static readonly TimeSpan DumpWaitMax = TimeSpan.FromSeconds(90);

    /// <summary>
    /// Matches names ending in "-dump.zip" or "-dump-&lt;n&gt;.zip", such as "x-dump-2.zip", the
    /// names UniquePath gives dump-only reports; ReadReport uses it to recover the DumpOnly flag
    /// from a file on disk.
    /// </summary>
    private static readonly Regex DumpOnlyName = new(@"-dump(-\d+)?\.zip$", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    /// <summary>
    /// Writes the archive contents; RunAsync calls it with the temp path, never the final one.
    /// </summary>
    private readonly BuildDelegate  _build;
    /// <summary>
    /// Returns a raw dump path for a PID or null; every use here goes through FindRawDump, which
    /// turns an exception into null.
    /// </summary>
    private readonly Func<int, string> _findDump;
    /// <summary>
    /// Prepare, Discard, MarkSent and EnsureDumpAsync take this lock before touching _builds or
    /// _dumps.
    /// </summary>
    private readonly object _gate  = new();
    /// <summary>
    /// A completed entry stays here until Prepare finds it stale or MarkSent removes it, so
    /// repeated Prepare calls return the finished build.
    /// </summary>
    private readonly Dictionary<string, Build> _builds = new();
    /// <summary>
    /// Incremented once per attempt in RunAsync, retries included, and never decremented.
    /// </summary>
    private int _buildCount;
    /// <summary>
    /// Incremented when MergeAsync starts and decremented in its finally block, so it counts merges
    /// in progress.
    /// </summary>
    private int _merging;

    // Дампы: каждый процесс укладывается один раз, все отчёты берут один и тот же файл.
    private readonly Dictionary<int, Task<DumpOutcome>> _dumps = new();
    /// <summary>
    /// Compression level passed to SevenZipWriter.Write in CompressDump.
    /// </summary>
    public SevenZipWriter.Level DumpLevel { get; set; } = SevenZipWriter.Level.Fast;
    /// <summary>
    /// 1 GiB: a larger raw dump is skipped with a note instead of being compressed, and IsFresh
    /// ignores raw dumps over this size.
    /// </summary>
    public long MaxDumpBytes { get; set; } = 1L << 30;

    /// <summary>
    /// PID неотправленных крашей — их файлы чистка не трогает.
    /// </summary>
    public Func<IReadOnlyCollection<int>> LiveCrashes { get; set; } = () => UnsentCrashStore.List().Select(c => c.ProcessId).ToHashSet();

    /// <summary>
    /// Неотправленные краши — из них вычищаются старые, когда не влезли в хранилище.
    /// </summary>
    public Func<IReadOnlyList<UnsentCrash>> Unsent     { get; set; } = UnsentCrashStore.List;

    /// <summary>
    /// EnforceSizeLimit passes the PIDs whose files it deleted; an exception from this call is
    /// swallowed.
    /// </summary>
    public Action<IReadOnlyCollection<int>> DropUnsent { get; set; } = ids => UnsentCrashStore.Remove(ids);
    /// <summary>
    /// Dumps of this process are written here, and the cleanup methods scan this folder; an empty
    /// value turns both off.
    /// </summary>
    public string RawDumpsDir    { get; set; } = LsAppFolders.CrashDumps;   // папка сырых *.dmp
    /// <summary>
    /// EnforceSizeLimit compares the sum of dump sizes and report zip sizes against this.
    /// </summary>
    public long   MaxStoredBytes { get; set; } = 1L << 30;                   // 1 GiB; больше — вычищаются неотправленные

    /// <summary>
    /// Сколько ждать, пока дамп допишется.
    /// </summary>
    public TimeSpan DumpWait { get; set; } = DumpWaitMax;
    /// <summary>
    /// Pause between checks in AwaitRawDumpAsync; with the defaults that is about 180 checks before
    /// the 90-second limit.
    /// </summary>
    public TimeSpan DumpPoll { get; set; } = TimeSpan.FromMilliseconds(500);

    /// <summary>
    /// Жив ли процесс краша; по умолчанию — Process.GetProcessById + имя.
    /// </summary>
    public Func<int, DateTime, bool>    CrashProcessAlive { get; set; } = IsCrashedProcessAlive;
    /// <summary>
    /// Default IsBeingWritten; these settable checks can be replaced, for example to run without
    /// real processes or files.
    /// </summary>
    public Func<string, bool>           DumpBeingWritten  { get; set; } = IsBeingWritten;
    public Func<UnsentCrash, bool>      IsOwnCrash        { get; set; } = IsCurrentProcessCrash;
    /// <summary>
    /// Receives the target path and returns whether the dump was written; AwaitRawDumpAsync calls
    /// it only for a crash of this process.
    /// </summary>
    public Func<string, bool>           WriteOwnDump      { get; set; } = HangDumpWriter.WriteCrashDump;

    public CrashReportPreparer(string reportsDir, BuildDelegate build, Func<int, string>? findDump = null)
    {
        ReportsDir = reportsDir;
        _build     = build;
        // Without a lookup, CrashDumpStorage.FindProcessDump is used.
        _findDump  = findDump ?? (pid => CrashDumpStorage.FindProcessDump(pid));
    }

    /// <summary>
    /// Holds report zips, their .info companions and compressed dumps; it is created on demand
    /// before writing.
    /// </summary>
    public string ReportsDir { get; }

    /// <summary>
    /// Volatile.Read sees increments made on worker threads.
    /// </summary>
    public int BuildCount => Volatile.Read(ref _buildCount);

    /// <summary>Ключ сборки: режим и отсортированные PID крашей.</summary>
    public static string KeyOf( IEnumerable<UnsentCrash> crashes, bool dumpOnly )
    {
        // Duplicates collapse and order doesn't matter: PIDs 7, 3, 7 in full mode give "full:3,7",
        // the same key as 3, 7.
        return (dumpOnly ? "dump:" : "full:") + string.Join(",", crashes.Select(c => c.ProcessId).Distinct().OrderBy(p => p));
    }

    /// <summary>
    /// Сборки одного списка объединяются; свежий готовый отчёт с диска берётся как есть.
    /// </summary>
    public Build Prepare( IReadOnlyList<UnsentCrash> crashes, bool dumpOnly = false )
    {
        string key = KeyOf(crashes, dumpOnly);

        lock (_gate)
        {
            // A build still running is shared; a finished one is reused only if it succeeded, its
            // file still exists and no dump has appeared since. A faulted, cancelled or stale
            // build is dropped and replaced.
            if (_builds.TryGetValue(key, out Build? running))
            {
                Task<PreparedReport> t = running.Task;
                if (!t.IsCompleted) return running;

                if (t.IsCompletedSuccessfully && File.Exists(t.Result.Path) && IsFresh(t.Result))
                    return running;

                _builds.Remove(key);                                         // завершилась, но устарела или файла уже нет
            }

            Build build = new();
            // Looked up after the in-memory check, so a report built in an earlier run can still
            // be reused.
            PreparedReport? ready = FindOnDisk(crashes, dumpOnly);

            if (ready != null && IsFresh(ready))
            {
                build.Task = Task.FromResult(ready);
                // The task is already complete, so a single progress value at the end of the
                // compress range marks it done; Subscribe replays it to later listeners.
                build.Report(new SupportReportProgress(SupportReport.RangeOf("compress").Item2, "compress", 0, 0));
            }
            else
            {
                // A stale report is handed to RunAsync so that it can add only the missing dumps
                // instead of rebuilding everything.
                PreparedReport? stale = ready;
                // The crash list is copied so later changes by the caller don't reach the running
                // build.
                build.Task = Task.Run(() => RunAsync(crashes.ToArray(), dumpOnly, build, stale));
            }

            // Stored while the lock is held, so a concurrent Prepare with the same key gets this
            // build rather than starting a second one.
            _builds[key] = build;
            return build;
        }
    }

    /// <summary>
    /// Отменить идущую сборку полного отчёта по этому списку и недолго подождать её; готовые дампы остаются.
    /// </summary>
    public void Discard( IReadOnlyList<UnsentCrash> crashes )
    {
        // Only the full-report key is looked up; a dump-only build of the same list keeps running.
        string key = KeyOf(crashes, false);
        Build? build = null;

        lock (_gate)
        {
            // A finished build is left in place; only a running one is removed, so the next
            // Prepare starts afresh.
            if (_builds.TryGetValue(key, out Build? running) && !running.Task.IsCompleted)
            {
                build = running;
                _builds.Remove(key);
            }
        }

        if (build == null) return;

        // Cancellation and the wait happen outside the lock so other callers aren't blocked for up
        // to five seconds.
        try
        { build.Cts.Cancel(); }
        catch (Exception ex)
        { _ = ex.Message; }

        // The wait is bounded at five seconds, and the exception from a cancelled or failed task
        // is swallowed. Dump tasks are not tied to this token, so dump compression goes on.
        try
        { build.Task.Wait(TimeSpan.FromSeconds(5)); }
        catch (Exception ex)
        { _ = ex.Message; }

        Log.Info("Crash report: sending cancelled — build stopped, a finished report (if any) stays for «Поддержка → Сбои»");
    }

    /// <summary>
    /// Склеить готовые отчёты в один файл — через временный, переименование.
    /// </summary>
    public async Task<PreparedReport> MergeAsync( IReadOnlyList<UnsentCrash> crashes, IReadOnlyList<PreparedReport> parts, CancellationToken ct )
    {
        Directory.CreateDirectory(ReportsDir);
        // The name comes from BundleName with the current time; UniquePath adds -2, -3 and so on
        // if it is taken.
        string final = UniquePath(SupportReport.BundleName(DateTime.Now, crashes), dumpOnly: false);
        string tmp   = final + TmpSuffix;

        Interlocked.Increment(ref _merging);

        try
        {
            Stopwatch sw = Stopwatch.StartNew();

            // Отчёт с самым свежим крашем — первым.
            List<(string path, int telemetryPid)> sources = parts.Select(p => ( p, last: crashes
                                                                                        .Where(c => p.ProcessIds.Contains(c.ProcessId))
                                                                                        .Select(c => c.CrashTimeUtc)
                                                                                        .DefaultIfEmpty(DateTime.MinValue).Max() ))
                                                                 .OrderByDescending(x => x.last)
                                                                 .Select(x => ( x.p.Path, telemetryPid: x.p.ProcessIds.FirstOrDefault() ))
                                                                 .ToList();

            await SupportReport.MergeCrashFilesAsync(tmp, crashes, sources, ct);
            // The final name appears only after the merge has been written in full.
            File.Move(tmp, final, overwrite: true);

            Log.Info("Crash reports merged into one: {0} ({1} KB, {2} crashes, {3} ms)",
                     Path.GetFileName(final), new FileInfo(final).Length / 1024, parts.Count, sw.ElapsedMilliseconds);

            // PIDs and dump IDs are joined without duplicates and sorted, while the dump outcomes
            // are concatenated as they are.
            return new PreparedReport(final,
                                      parts.SelectMany(p => p.ProcessIds).Distinct().OrderBy(p => p).ToArray(),
                                      parts.SelectMany(p => p.DumpIds).Distinct().OrderBy(p => p).ToArray(),
                                      parts.SelectMany(p => p.Dumps).ToArray(), DumpOnly: false);
        }
        catch
        {
            // Any failure, cancellation included, removes the partial file and passes the
            // exception on.
            TryDelete(tmp);
            throw;
        }
        finally
        {
            Interlocked.Decrement(ref _merging);
        }
    }

    /// <summary>Удалить объединённый отчёт.</summary>
    public void DiscardMerged( PreparedReport merged ) => DeleteReport(merged.Path);

    /// <summary>
    /// Отчёт свеж, если для крашей без дампа в архиве дампа так и не появилось: ни сжатого, ни сырого в пределах размера.
    /// </summary>
    private bool IsFresh( PreparedReport r )
    {
        // Only PIDs without a dump in the report are checked. A current-session outcome that isn't
        // Missing (a skipped oversized dump, or a dump left out after a build error) is trusted.
        // Otherwise the report is stale if a compressed archive now exists, or a raw dump within
        // MaxDumpBytes. Example: a report read from disk for PID 5 with no dump, while
        // TorveRia.exe.5.dmp.7z now exists, returns false.
        foreach (int pid in r.ProcessIds)
        {
            if (r.DumpIds.Contains(pid)) continue;

            DumpOutcome? o = r.Dumps.FirstOrDefault(d => d.ProcessId == pid);
            if (o is { Missing: false } && !r.FromDisk) continue;

            if (File.Exists(DumpArchivePath(pid))) return false;

            string? raw = FindRawDump(pid);
            if (raw != null && SizeOf(raw) <= MaxDumpBytes) return false;
        }

        return true;
    }

    private static long SizeOf( string path )
    {
        try
        {
            FileInfo f = new(path);
            // A missing file or an I/O error counts as size 0.
            return f.Exists ? f.Length : 0;
        }   // дамп может исчезнуть между поиском и вызовом
        catch (Exception ex)
        {
            _ = ex.Message;
            return 0;
        }
    }

    private string? FindRawDump( int pid )
    {
        try
        {
            // An exception from the lookup is treated as "no raw dump".
            return _findDump(pid);
        }
        catch (Exception ex)
        {
            _ = ex.Message;
            return null;
        }
    }

    private async Task<PreparedReport> RunAsync( UnsentCrash[] crashes, bool dumpOnly, Build build, PreparedReport? stale )
    {
        Directory.CreateDirectory(ReportsDir);
        Exception? last = null;

        // Up to three attempts, each with a new unique name from the current time. The first two
        // include dumps; the third builds without them and puts the previous error message into
        // each crash's note.
        for (int attempt = 1; attempt <= 3; attempt++)
        {
            bool    withDumps = attempt <= 2;                                  // третья попытка — без дампов
            string  final      = UniquePath(SupportReport.BundleName(DateTime.Now, crashes), dumpOnly);
            string  tmp       = final + TmpSuffix;

            try
            {
                // Counted before the work, so failed attempts are counted too.
                Interlocked.Increment(ref _buildCount);

                // The cache lets the build delegate and this method both call Dumps without
                // awaiting the dumps twice.
                IReadOnlyList<DumpOutcome>? got = null;
                string?                     error = last?.Message;

                async Task<IReadOnlyList<DumpOutcome>> Dumps( IProgress<SupportReportProgress> p )
                {
                    if (got != null) return got;

                    List<DumpOutcome> list = new();
                    // Dumps are awaited one crash after another, in the order of the crash list.
                    foreach (UnsentCrash c in crashes)
                        list.Add(withDumps
                                     ? await EnsureDumpAsync(c, p)
                                     : new DumpOutcome(c.ProcessId, null, "дамп не вошёл: ошибка сборки — " + error));

                    got = list;
                    return list;
                }

                // Отчёт прошлой сборки дополняется только недостающими дампами.
                if (stale is { DumpOnly: false } && withDumps && File.Exists(stale.Path))
                {
                    IReadOnlyList<DumpOutcome> fresh = await Dumps(build);

                    List<DumpOutcome> augment = fresh.Where(d => d.Included && !stale.DumpIds.Contains(d.ProcessId)).ToList();
                    await SupportReport.AugmentCrashFileAsync(stale.Path, tmp, crashes, augment, build.Cts.Token);

                    // A dump already in the old report but not available now is listed with an
                    // empty path, the same form ReadReport gives a dump found inside an archive,
                    // so it still counts for the new report.
                    got = fresh.Select(d => stale.DumpIds.Contains(d.ProcessId) && !d.Included
                                                ? new DumpOutcome(d.ProcessId, "", "дамп в отчёте с прошлой сборки")
                                                : d).ToList();
                }
                else
                {
                    // The delegate may call Dumps itself; the call afterwards returns that cached
                    // list, or collects the dumps if the delegate never asked.
                    await _build(tmp, crashes, Dumps, dumpOnly, build, build.Cts.Token);
                    got = await Dumps(build);
                }

                // Checked before the rename, so a build cancelled during its last step never
                // publishes a final file.
                build.Cts.Token.ThrowIfCancellationRequested();

                File.Move(tmp, final, overwrite: true);

                // All crash PIDs are listed, but only outcomes marked Included go into the dump
                // IDs.
                PreparedReport created = new(final,
                                             crashes.Select(c => c.ProcessId).ToArray(),
                                             got.Where(d => d.Included).Select(d => d.ProcessId).ToArray(),
                                             got, dumpOnly);

                // The older report is deleted only when the new one has a different path, compared
                // without case.
                if (stale != null && !string.Equals(stale.Path, final, StringComparison.OrdinalIgnoreCase))
                    DeleteReport(stale.Path);

                Log.Info("Crash report ready: {0} ({1} KB, dumps: {2})",
                         Path.GetFileName(final), new FileInfo(final).Length / 1024,
                         string.Join("; ", got.Select(d => $"{d.ProcessId} {d.Note}")));

                // Runs only after a successful build.
                Cleanup();
                return created;
            }
            catch (OperationCanceledException) when (build.Cts.IsCancellationRequested)
            {
                TryDelete(tmp);
                Log.Info("Crash report build cancelled: {0}", Path.GetFileName(final));
                throw;
            }
            catch (Exception ex)
            {
                last = ex;
                Log.Warn(ex, "Crash report build failed (attempt {0}{1})", attempt, withDumps ? "" : ", without dumps");
                TryDelete(tmp);
                // After the third attempt, which runs without dumps, the error is passed to the
                // caller; earlier failures move on to the next attempt.
                if (!withDumps) throw;                                      // и без дампов не вышло — повторять не станем
            }
        }

        throw last ?? new InvalidOperationException("crash report");
    }

    private string UniquePath( string bundleName, bool dumpOnly )
    {
        // Dump-only reports get "-dump" before the extension. If "a.zip" or "a.zip.tmp" exists,
        // "a-2.zip" is tried, then "a-3.zip", and so on.
        string name = Path.GetFileNameWithoutExtension(bundleName) + (dumpOnly ? "-dump" : "");
        string path = Path.Combine(ReportsDir, name + ".zip");
        int    n    = 2;

        while (File.Exists(path) || File.Exists(path + TmpSuffix))
        {
            path = Path.Combine(ReportsDir, $"{name}-{n}.zip");
            n++;
        }

        return path;
    }

    // Сжатый дамп лежит в папке отчётов.
    public string DumpArchivePath( int pid ) => Path.Combine(ReportsDir, "TorveRia.exe." + pid.ToString(CultureInfo.InvariantCulture) + DumpArchiveSuffix);

    /// <summary>
    /// Одна задача на краш: обе сборки (полная и «только с дампом» — это разные отчёты) ждут один результат.
    /// Упавшая задача заменяется новой.
    /// </summary>
    public Task<DumpOutcome> EnsureDumpAsync( UnsentCrash crash, IProgress<SupportReportProgress>? progress = null )
    {
        // An existing task is reused unless it faulted or finished with Missing. A running task, a
        // compressed dump, or a skip note for an oversized dump are shared, while "no dump" is
        // searched for again on the next call. When a task is shared, only the first caller's
        // progress sink receives updates.
        lock (_gate)
        {
            if (_dumps.TryGetValue(crash.ProcessId, out Task<DumpOutcome>? running)
                && !running.IsFaulted
                && (!running.IsCompletedSuccessfully || !running.Result.Missing))              // «дампа нет» не кэшируется — файл мог появиться позже
                return running;

            // Started through Task.Run so the lock is released at once; the task itself is stored,
            // so later callers await the same work.
            Task<DumpOutcome> task = Task.Run(() => CompressDump(crash, progress));
            _dumps[crash.ProcessId] = task;
            return task;
        }
    }

    private async Task<DumpOutcome> CompressDump( UnsentCrash crash, IProgress<SupportReportProgress>? progress )
    {
        int    pid    = crash.ProcessId;
        string target = DumpArchivePath(pid);

        // A compressed dump from an earlier call or run is reused without looking for the raw
        // file.
        if (File.Exists(target))                                            // сжатый уже есть
            return new DumpOutcome(pid, target, "дамп: " + Path.GetFileName(target));

        // Waits while the dump is being written or the crashed process is still alive, at most
        // DumpWait.
        string? raw = await AwaitRawDumpAsync(crash).ConfigureAwait(false);
        if (raw == null)
            return new DumpOutcome(pid, null, "дампа нет") { Missing = true };

        long size = new FileInfo(raw).Length;
        if (size > MaxDumpBytes)
        {
            // Shown in GiB with one decimal: a dump of 1.5 × 2^30 bytes gives "1.5".
            string gb = (size / (double) (1L << 30)).ToString("0.0", CultureInfo.InvariantCulture);
            return new DumpOutcome(pid, null, $"дамп пропущен: {gb} ГБ");
        }

        // RunContinuationsAsynchronously keeps awaiting code from running on the packing thread
        // inside SetResult.
        var tcs = new TaskCompletionSource<DumpOutcome>(TaskCreationOptions.RunContinuationsAsynchronously);

        // Упаковка долгая — отдельный поток, а не пул.
        var worker = new Thread( () =>
        {
            // Packed under the .tmp name and renamed afterwards, so a half-written archive never
            // takes the name that CompressDump and IsFresh check for.
            string partial = target + TmpSuffix;
            try
            {
                Directory.CreateDirectory(ReportsDir);

                Stopwatch sw = Stopwatch.StartNew();
                (double from, double to) = SupportReport.RangeOf("crash");

                using (FileStream file = new(partial, FileMode.Create, FileAccess.ReadWrite, FileShare.None))
                {
                    // Progress fills 90% of the "crash" range in proportion to bytes done. For a
                    // range of 0.2 to 0.6, halfway gives 0.2 + 0.4 × 0.9 × 0.5 = 0.38.
                    SevenZipWriter.Write(file, new[] { new SevenZipWriter.Entry(Path.GetFileName(raw), raw) }, DumpLevel,
                                          done => progress?.Report(new SupportReportProgress(from + ( to - from ) * 0.9 * done / size, "crash", done, size)));
                }

                File.Move(partial, target, overwrite: true);

                Log.Info("Crash dump compressed: {0} {1} MB → {2} MB in {3:0.0} s",
                         Path.GetFileName(raw), size >> 20, new FileInfo(target).Length / 1048576d, sw.Elapsed.TotalSeconds);

                // The raw dump is deleted only after the rename succeeds; if packing fails, it
                // stays for the next try.
                TryDelete(raw);                                              // сырой больше не нужен
                tcs.SetResult(new DumpOutcome(pid, target, "дамп: " + Path.GetFileName(target)));
            }
            catch (Exception ex)
            {
                // The faulted task makes EnsureDumpAsync start a new one on the next call.
                TryDelete(partial);
                tcs.SetException(ex);
            }
        })
        { IsBackground = true, Priority = ThreadPriority.BelowNormal, Name = "Crash dump 7z" };

        worker.Start();
        return await tcs.Task.ConfigureAwait(false);
    }

    /// <summary>
    /// Найти сырой дамп краша: пока он пишется или упавший процесс ещё жив — ждать, но не дольше <see cref="DumpWait"/>.
    /// Для краша этого же процесса дамп пишется сразу.
    /// </summary>
    private async Task<string?> AwaitRawDumpAsync( UnsentCrash crash )
    {
        int pid = crash.ProcessId;

        // For this process's own crash there is nothing to wait for: an existing raw dump is used,
        // or one is written now.
        if (IsOwnCrash(crash))
            return FindRawDump(pid) ?? WriteOwnProcessDump(pid);

        Stopwatch sw      = Stopwatch.StartNew();
        bool      waited  = false;

        while (true)
        {
            string? raw = FindRawDump(pid);

            bool pending;
            try
            {
                // Once a raw file exists, the question is whether it is still being written;
                // before that, whether the crashed process is still alive and may yet get a dump.
                // If a check throws, there is nothing left to wait for.
                pending = raw != null ? DumpBeingWritten(raw) : CrashProcessAlive(pid, crash.CrashTimeUtc);
            }
            catch (Exception ex)
            {
                _ = ex.Message;
                pending = false;
            }

            // процесс уже завершился, а дамп мог появиться только что — проверить ещё раз
            if (!pending && raw == null && waited && FindRawDump(pid) != null) continue;

            if (!pending)
            {
                // Logged only if at least one wait happened.
                if (waited) Log.Info("Crash dump {0}: {1} after {2:0.0} s of waiting",
                                     pid, raw == null ? "not written" : "ready", sw.Elapsed.TotalSeconds);
                return raw;
            }

            // At the limit the report goes without a dump, even if a raw file exists but is still
            // being written.
            if (sw.Elapsed >= DumpWait)
            {
                Log.Info("Crash dump {0}: still being written after {1:0} s — the report goes without it", pid, sw.Elapsed.TotalSeconds);
                return null;
            }

            // Logged on the first wait only.
            if (!waited)
            {
                waited = true;
                Log.Info("Crash dump {0}: {1} — waiting up to {2:0} s", pid,
                         raw == null ? "the crashed process is still alive (Windows may be writing its dump)" : "the dump is being written",
                         DumpWait.TotalSeconds);
            }

            await Task.Delay(DumpPoll).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Записать дамп своего процесса в <see cref="RawDumpsDir"/>; null, если не вышло.
    /// </summary>
    private string? WriteOwnProcessDump( int pid )
    {
        // Without a writer or a dump folder, this returns null.
        Func<string, bool>? writer = WriteOwnDump;
        if (writer == null || string.IsNullOrEmpty(RawDumpsDir)) return null;

        // Same TorveRia.exe.<pid>.dmp pattern the cleanup methods scan for.
        string path = Path.Combine(RawDumpsDir, $"TorveRia.exe.{pid.ToString(CultureInfo.InvariantCulture)}.dmp");
        try
        {
            Directory.CreateDirectory(RawDumpsDir);
            // The path is returned only if the writer reports success and the file is actually
            // there.
            return writer(path) && File.Exists(path) ? path : null;
        }
        catch (Exception ex)
        {
            Log.Info("Crash dump {0}: own dump not written — {1}", pid, ex.Message);
            return null;
        }
    }

    /// <summary>
    /// PID свой, и краш — из этого запуска. Время старта с допуском на округление.
    /// </summary>
    private static bool IsCurrentProcessCrash( UnsentCrash crash )
    {
        // A crash logged more than two seconds before this process started belongs to an earlier
        // process that had the same PID.
        if (crash.ProcessId != Environment.ProcessId) return false;

        try
        {
            using Process self = Process.GetCurrentProcess();
            return crash.CrashTimeUtc >= self.StartTime.ToUniversalTime().AddSeconds(-2);
        }
        catch (Exception ex)
        {
            _ = ex.Message;
            return true;                                                    // PID совпал — этого достаточно; время взять не с чего
        }
    }

    /// <summary>
    /// Жив ли ещё упавший процесс: тот же PID, то же имя программы и запущен не позже краша.
    /// </summary>
    internal static bool IsCrashedProcessAlive( int pid, DateTime crashTimeUtc )
    {
        // A non-positive PID or this process's own PID never counts as a crashed process still
        // running.
        if (pid <= 0 || pid == Environment.ProcessId) return false;

        try
        {
            using Process p = Process.GetProcessById(pid);
            if (p.HasExited) return false;

            // Compared with "TorveRia", the name without extension, ignoring case.
            if (!string.Equals(p.ProcessName, Path.GetFileNameWithoutExtension("TorveRia.exe"),
                                StringComparison.OrdinalIgnoreCase))
                return false;                                                // тот же PID, но уже другая программа — чужой

            try
            {
                // A process started more than two seconds after the crash reuses the PID, so it
                // isn't the crashed one.
                return p.StartTime.ToUniversalTime() <= crashTimeUtc.AddSeconds(2);
            }
            catch (Exception ex)
            {
                _ = ex.Message;
                return true;                                                // время старта недоступно — имя совпало
            }
        }
        catch (Exception ex)
        {
            _ = ex.Message;
            return false;                                                    // процесса уже нет
        }
    }

    /// <summary>
    /// Пишется ли файл: открыть его на чтение с разделением чтения нельзя, пока кто-то в него пишет.
    /// </summary>
    internal static bool IsBeingWritten( string path )
    {
        // Opening with FileShare.Read fails while another handle holds the file for writing. A
        // missing file or folder counts as not being written; a sharing or access error counts as
        // being written.
        try
        {
            using FileStream fs = new(path, FileMode.Open, FileAccess.Read, FileShare.Read);
            return false;
        }
        catch (FileNotFoundException) { return false; }
        catch (DirectoryNotFoundException) { return false; }
        catch (IOException) { return true; }
        catch (UnauthorizedAccessException) { return true; }
    }

    /// <summary>
    /// Newest write first, so the most recent matching report wins in FindOnDisk.
    /// </summary>
    private IEnumerable<FileInfo> ReportFiles() => new DirectoryInfo(ReportsDir).GetFiles("ls-report-*.zip").OrderByDescending(f => f.LastWriteTimeUtc);

    /// <summary>Готовый отчёт на диске с тем же составом.</summary>
    public PreparedReport? FindOnDisk( IReadOnlyList<UnsentCrash> crashes, bool dumpOnly )
    {
        if (!Directory.Exists(ReportsDir)) return null;

        string key = KeyOf(crashes, dumpOnly);

        try
        {
            foreach (FileInfo info in ReportFiles())                                 // свежие первыми
            {
                PreparedReport? report = ReadReport(info.FullName);
                if (report == null) continue;

                // The key is rebuilt from the PIDs read from the archive; the dummy crashes carry
                // only the PID, and the mode comes from the file name. An unreadable archive is
                // skipped.
                if (KeyOf(report.ProcessIds.Select(p => new UnsentCrash(p, default, "", default, false, false)), report.DumpOnly) == key)
                    return report;
            }
        }
        catch (Exception ex)
        { _ = ex.Message; }

        return null;
    }

    /// <summary>Состав отчёта читается из архива: PID крашей и те из них, чей дамп внутри.</summary>
    internal PreparedReport? ReadReport( string zipPath )
    {
        try
        {
            SortedSet<int> pids  = new();
            SortedSet<int> dumps = new();

            using (ZipArchive zip = ZipFile.OpenRead(zipPath))
            {
                foreach (ZipArchiveEntry e in zip.Entries)
                {
                    string name = e.FullName;
                    // Only entries of the form crashes/<pid>/... count.
                    // "crashes/1234/TorveRia.exe.1234.dmp.7z" adds 1234 as both crash and dump;
                    // "crashes/1234/log.txt" adds it as a crash only; "crashes/x" or a non-numeric
                    // folder is skipped.
                    if (!name.StartsWith("crashes/", StringComparison.Ordinal)) continue;

                    string rest = name.Substring("crashes/".Length);
                    int    slash = rest.IndexOf('/');
                    if (slash <= 0) continue;

                    if (!int.TryParse(rest.Substring(0, slash), NumberStyles.Integer, CultureInfo.InvariantCulture, out int pid)) continue;
                    pids.Add(pid);

                    if (name.EndsWith(DumpArchiveSuffix, StringComparison.OrdinalIgnoreCase))
                        dumps.Add(pid);
                }
            }

            // Без дампа в архиве Missing ставится, только если дампа нет и на диске.
            DumpOutcome[] outcomes = pids.Select(p => new DumpOutcome(p, dumps.Contains(p) ? "" : null, "")
                                                      { Missing = !dumps.Contains(p) && !File.Exists(DumpArchivePath(p)) && FindRawDump(p) == null })
                                         .ToArray();

            // FromDisk makes IsFresh check for dumps again instead of trusting these outcomes.
            return new PreparedReport(zipPath, pids.ToArray(), dumps.ToArray(), outcomes, DumpOnlyName.IsMatch(zipPath))
            {
                FromDisk = true
            };
        }
        catch (Exception ex)
        {
            // A corrupt or unreadable archive returns null and is ignored by the callers.
            _ = ex.Message;
            return null;
        }
    }

    /// <summary>
    /// Отчёт отправлен: удалить его файл, полные отчёты, целиком покрытые им, его дампы и слепки состояния.
    /// Отчёт «только с дампом» другие отчёты не покрывает.
    /// </summary>
    public void MarkSent( PreparedReport report )
    {
        var     pids     = report.ProcessIds.ToHashSet();
        // Only a full report covers others; for a dump-only report, just its own file is deleted.
        var     covered  = report.DumpOnly ? new List<PreparedReport>() : CoveredReports(pids, report.Path);
        HashSet<string> paths = covered.Select(r => r.Path).Append(report.Path).ToHashSet(StringComparer.OrdinalIgnoreCase);

        lock (_gate)
        {
            // Finished builds that point at the deleted files are dropped, so Prepare won't return
            // a path that no longer exists.
            foreach (string p in _builds.Where(kv => kv.Value.Task.IsCompletedSuccessfully && paths.Contains(kv.Value.Task.Result.Path))
                                        .Select(kv => kv.Key).ToList())
                _builds.Remove(p);

            // Cached dump tasks are dropped, so a later EnsureDumpAsync doesn't return an archive
            // that is deleted below.
            foreach (int pid in report.DumpIds)
                _dumps.Remove(pid);
        }

        foreach (string p in paths) DeleteReport(p);

        foreach (int pid in report.DumpIds) TryDelete(DumpArchivePath(pid));

        // State snapshots belong to full reports only; a dump-only report leaves them.
        if (!report.DumpOnly)
            foreach (int pid in report.ProcessIds)
                DeleteStateSnapshots(pid);

        // Raw dumps are removed too, for each PID whose dump was in the report.
        foreach (int pid in report.DumpIds)
        {
            string? raw = FindRawDump(pid);
            if (raw != null) TryDelete(raw);
        }

        if (covered.Count > 0)
            Log.Info("Crash reports already sent removed: {0}", string.Join(", ", covered.Select(r => Path.GetFileName(r.Path))));
    }

    /// <summary>Другие полные отчёты, все краши которых уже отправлены.</summary>
    private List<PreparedReport> CoveredReports( IReadOnlySet<int> sent, string except )
    {
        var result = new List<PreparedReport>();
        if (!Directory.Exists(ReportsDir)) return result;

        try
        {
            foreach (FileInfo info in ReportFiles())
            {
                PreparedReport? report = ReadReport(info.FullName);
                // With sent PIDs {3, 7}, reports holding {3} or {3, 7} are covered, while {3, 8}
                // isn't; a report with no PIDs, dump-only reports and the sent report itself are
                // never included.
                if (report is { DumpOnly: false } && report.ProcessIds.Count > 0
                    && !string.Equals(report.Path, except, StringComparison.OrdinalIgnoreCase)
                    && report.ProcessIds.All(sent.Contains))
                    result.Add(report);
            }
        }
        catch (Exception ex)
        {
            _ = ex.Message;
        }

        return result;
    }

    private static void DeleteReport( string path )
    {
        // Deletes the zip and its .info companion.
        TryDelete(path);
        TryDelete(path + InfoSuffix);
    }

    /// <summary>Сырые дампы старше срока хранения, кроме дампов живых крашей.</summary>
    private void DeleteExpiredRawDumps( IReadOnlyCollection<int> live )
    {
        if (string.IsNullOrEmpty(RawDumpsDir) || !Directory.Exists(RawDumpsDir)) return;

        // Raw dumps older than UnsentCrashStore.MaxAge are removed.
        DateTime cutoff = DateTime.UtcNow - UnsentCrashStore.MaxAge;

        foreach (FileInfo info in new DirectoryInfo(RawDumpsDir).GetFiles("TorveRia.exe.*.dmp"))
        {
            if (info.LastWriteTimeUtc >= cutoff) continue;
            // The PID comes from a name such as TorveRia.exe.1234.dmp; dumps of crashes still
            // unsent are kept whatever their age.
            if (live.Contains(PidOfDumpArchive(info.Name))) continue;

            TryDelete(info.FullName);
        }
    }

    /// <summary>
    /// Слепки состояния старше часа, кроме слепков живых крашей; недописанные .json.tmp, когда программа не работает;
    /// недописанные дампы старше 10 минут.
    /// </summary>
    private void DeleteStaleStateSnapshots( IReadOnlyCollection<int> live, bool running )
    {
        if (string.IsNullOrEmpty(RawDumpsDir) || !Directory.Exists(RawDumpsDir)) return;

        DirectoryInfo dir = new(RawDumpsDir);
        DateTime      old = DateTime.UtcNow - TimeSpan.FromHours(1);

        foreach (FileInfo info in dir.GetFiles("TorveRia.exe.*.json"))
        {
            if (info.LastWriteTimeUtc >= old) continue;
            if (live.Contains(PidOfDumpArchive(info.Name))) continue;

            TryDelete(info.FullName);
        }

        // Partial .json.tmp files are deleted regardless of age, but only when running is false.
        if (!running)                                                     // пока программа работает, .tmp может писаться прямо сейчас
            foreach (FileInfo info in dir.GetFiles("TorveRia.exe.*.json.tmp"))
                TryDelete(info.FullName);

        // Partial dump files count as left over after ten minutes without a change.
        DateTime shortOld = DateTime.UtcNow - TimeSpan.FromMinutes(10);      // наполовину написанный дамп без процесса — мусор
        foreach (FileInfo info in dir.GetFiles("TorveRia.exe.*.dmp.tmp*"))
            if (info.LastWriteTimeUtc < shortOld)
                TryDelete(info.FullName);
    }

    private void DeleteStateSnapshots( int pid )
    {
        if (string.IsNullOrEmpty(RawDumpsDir)) return;

        // One snapshot path per part listed in StateSnapshotParts.
        foreach ( ( string process, _ ) in SupportReport.StateSnapshotParts )
            TryDelete(SupportReport.StateSnapshotPath(RawDumpsDir, pid, process));
    }

    /// <summary>Занятое на диске крашем: сжатый и сырой дамп плюс отчёты, в которые он входит.</summary>
    public long StoredBytes( int pid )
    {
        // A report holding several crashes counts in full for each of them; an error while listing
        // returns what was summed so far.
        long total = DumpBytes(pid);
        try
        {
            if (Directory.Exists(ReportsDir))
                foreach (FileInfo info in ReportFiles())
                {
                    PreparedReport? report = ReadReport(info.FullName);
                    if (report != null && report.ProcessIds.Contains(pid)) total += info.Length;
                }
        }
        catch (Exception ex)
        { _ = ex.Message; }

        return total;
    }

    private long DumpBytes( int pid )
    {
        long bytes = SizeOf(DumpArchivePath(pid));
        string? raw = FindRawDump(pid);
        if (raw != null) bytes += SizeOf(raw);
        return bytes;
    }

    /// <summary>
    /// При превышении <see cref="MaxStoredBytes"/> удалить файлы неотправленных крашей, начиная со старейших,
    /// пока всё не поместится. Последний краш и краши с дампом в работе не трогаются.
    /// </summary>
    private void EnforceSizeLimit( IReadOnlySet<int> busyDumps )
    {
        List<UnsentCrash> oldestFirst;
        try
        {
            // If the unsent list can't be read, nothing is deleted.
            oldestFirst = Unsent().OrderBy(c => c.CrashTimeUtc).ToList();
        }
        catch (Exception ex)
        {
            _ = ex.Message;
            return;
        }

        // With fewer than two unsent crashes, nothing can be deleted, since the newest crash is
        // always kept.
        if (oldestFirst.Count < 2) return;                                  // последний не удаляется никогда

        // Reports that can't be read are left out of both the total and the deletion.
        List<(FileInfo info, PreparedReport report)> reports = ReportFiles()
                                                               .Select(f => ( f, ReadReport(f.FullName) ))
                                                               .Where(x => x.Item2 != null)
                                                               .ToList()!;

        long total = oldestFirst.Sum(c => DumpBytes(c.ProcessId)) + reports.Sum(x => x.info.Length);
        if (total <= MaxStoredBytes) return;

        var removed = new List<int>();

        // Oldest first, stopping before the newest crash or once the total fits. With a 1024 MB
        // limit and crashes of 600, 500 and 300 MB, the total of 1400 MB drops to 800 MB after the
        // oldest is removed, and the loop stops.
        for (int i = 0; i < oldestFirst.Count - 1 && total > MaxStoredBytes; i++)
        {
            int pid = oldestFirst[i].ProcessId;
            // Skipped crashes stay, so the loop may end still over the limit.
            if (busyDumps.Contains(pid)) continue;           // дамп сейчас в работе — не трогать

            // The size is subtracted before the files go, since DumpBytes reads the files on disk.
            total -= DumpBytes(pid);
            TryDelete(DumpArchivePath(pid));
            string? raw = FindRawDump(pid);
            if (raw != null) TryDelete(raw);
            DeleteStateSnapshots(pid);

            // Every report containing this crash is deleted, even one that also holds newer
            // crashes; it is removed from the list so its size isn't subtracted twice.
            foreach ((FileInfo info, PreparedReport report) in reports.Where(x => x.report.ProcessIds.Contains(pid)).ToList())
            {
                total -= info.Length;
                DeleteReport(info.FullName);
                reports.Remove(( info, report ));
            }

            removed.Add(pid);
        }

        // The unsent store is told only about crashes whose files were actually removed.
        if (removed.Count == 0) return;

        try
        { DropUnsent(removed); }
        catch (Exception ex)
        { _ = ex.Message; }

        Log.Info("Unsent crashes over {0} MB removed, oldest first: {1}", MaxStoredBytes >> 20, string.Join(", ", removed));
    }

    /// <summary>Номер процесса, записавшего дамп: первое число после TorveRia.exe.</summary>
    internal static int PidOfDumpArchive( string name )
    {
        // The text after "TorveRia.exe." is read up to the next dot. For example,
        // "TorveRia.exe.1234.dmp" gives 1234. A name with no number gives 0, which matches no live
        // crash.
        string rest = name[( "TorveRia.exe".Length + 1 )..];
        int    dot  = rest.IndexOf('.');
        // dot > 0 requires at least one character before the dot, so the same parse works for
        // .dmp, .json and .dmp.tmp names.
        return dot > 0 && int.TryParse(rest[..dot], out int pid) ? pid : 0;
    }

    private static void TryDelete( string path )
    {
        try
        {
            // A missing file is ignored, and a failed delete is swallowed.
            if (File.Exists(path)) File.Delete(path);
        }
        catch (Exception ex)
        { _ = ex.Message; }
    }

    /// <summary>Сборка отчёта: задача и её прогресс; новый подписчик сразу получает последнее значение.</summary>
    public sealed class Build : IProgress<SupportReportProgress>
    {
        /// <summary>
        /// A separate lock for this build's listeners, independent of the preparer's lock.
        /// </summary>
        private readonly object _gate = new();
        private readonly List<IProgress<SupportReportProgress>> _listeners = new();
        /// <summary>
        /// The last value reported, replayed to each new subscriber.
        /// </summary>
        private SupportReportProgress? _last;

        /// <summary>
        /// Set by Prepare before the build is stored or returned.
        /// </summary>
        public Task<PreparedReport> Task { get; internal set; } = null!;
        /// <summary>
        /// Cancelled by Discard; RunAsync passes its token to the build and merge steps.
        /// </summary>
        internal CancellationTokenSource Cts { get; } = new();

        public IDisposable Subscribe( IProgress<SupportReportProgress>? listener )
        {
            // A null listener gets a handle that does nothing.
            if (listener == null) return new Unsub(() => { });

            SupportReportProgress? last;
            // The listener is added and the last value read under the lock, and the replay call
            // happens outside it.
            lock (_gate) { _listeners.Add(listener); last = _last; }
            if (last != null) Safe(listener, last);

            return new Unsub(() => { lock (_gate) _listeners.Remove(listener); });
        }

        public void Report( SupportReportProgress value )
        {
            IProgress<SupportReportProgress>[] snapshot;
            // Listeners are called from a copy outside the lock, so one can unsubscribe during its
            // own callback without changing the list being iterated.
            lock (_gate) { _last = value; snapshot = _listeners.ToArray(); }

            foreach (IProgress<SupportReportProgress> l in snapshot) Safe(l, value);
        }

        private static void Safe( IProgress<SupportReportProgress> l, SupportReportProgress v )
        {
            // An exception from one listener doesn't stop the others or the build that reports
            // progress.
            try
            { l.Report(v); }
            catch (Exception ex)
            { _ = ex.Message; }
        }

        private sealed class Unsub : IDisposable
        {
            private Action auf;
            public Unsub( Action a ) { auf = a; }
            /// <summary>
            /// Each Dispose runs the removal; a repeated call finds nothing to remove.
            /// </summary>
            public void Dispose() { auf(); }
        }
    }
}
