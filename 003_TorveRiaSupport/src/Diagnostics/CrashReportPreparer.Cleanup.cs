using TorveRia.Common.Utils;

namespace TorveRia.Support.Diagnostics;

public sealed partial class CrashReportPreparer
{
    /// <summary>
    /// Уборка папки отчётов и сырых дампов: отчёты и сжатые дампы крашей, которых больше нет
    /// среди неотправленных, — удаляются; из отчётов неотправленных остаются <see cref="Keep"/>
    /// самых свежих; сырые дампы старше срока, старые слепки состояния и недописанные файлы —
    /// прочь; затем хранилище подрезается до <see cref="MaxStoredBytes"/>. Идущие сборки,
    /// склейка и упаковка дампов не трогаются.
    /// </summary>
    public void Cleanup()
    {
        try
        {
            IReadOnlyCollection<int> live = LiveCrashes();
            HashSet<int> busyDumps;
            bool building;
            lock (_gate)
            {
                busyDumps = _dumps.Where(kv => !kv.Value.IsCompleted).Select(kv => kv.Key).ToHashSet();
                building = _builds.Values.Any(b => !b.Task.IsCompleted);
            }
            bool merging = Volatile.Read(ref _merging) > 0;

            // A merge reads finished reports, so none is deleted while it runs.
            if (!merging && Directory.Exists(ReportsDir))
            {
                int kept = 0;
                foreach (FileInfo info in ReportFiles())                       // свежие первыми
                {
                    PreparedReport? report = ReadReport(info.FullName);
                    bool wanted = report != null && report.ProcessIds.Any(live.Contains);
                    if (wanted && kept++ < Keep) continue;
                    DeleteReport(info.FullName);
                }

                foreach (FileInfo info in new DirectoryInfo(ReportsDir).GetFiles("TorveRia.exe.*" + DumpArchiveSuffix))
                {
                    int pid = PidOfDumpArchive(info.Name);
                    if (live.Contains(pid) || busyDumps.Contains(pid)) continue;
                    TryDelete(info.FullName);
                }

                // Leftover .tmp files belong to builds that died with the program.
                if (!building && busyDumps.Count == 0)
                    foreach (FileInfo info in new DirectoryInfo(ReportsDir).GetFiles("*" + TmpSuffix))
                        TryDelete(info.FullName);
            }

            DeleteExpiredRawDumps(live);
            DeleteStaleStateSnapshots(live, building);
            EnforceSizeLimit(busyDumps);
        }
        catch (Exception ex)
        {
            Log.Info("Crash reports cleanup failed: {0}", ex.Message);
        }
    }
}
