/*
 * Writes a process dump when a caller reports that the UI thread has stalled, and deletes that
 * dump once the caller reports recovery. The caller calls OnStall repeatedly while a stall grows.
 * The first call at or past the threshold sets a per-stall flag and tries one write, and
 * OnRecovered clears the flag and removes the kept file. Writing goes through WriteMiniDump. It
 * prefers an external helper process that writes a temporary file, and falls back to an in-process
 * dbghelp call when an environment variable allows it. Both routes move a finished temporary file
 * onto the final path. WriteCrashDump reuses the same write route, and the static LastWriteError
 * holds the reason for the last failure on either route.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using Microsoft.Win32.SafeHandles;

namespace TorveRia.Common.Utils
{
    /// <summary>
    /// Дамп процесса при долгом подвисании UI-потока: снимается, когда подвисание
    /// длится дольше <see cref="StallThresholdMs"/>, один раз за подвисание, и
    /// удаляется, когда интерфейс отвис. Дамп общий на процесс и перезаписывается
    /// следующим подвисанием.
    /// </summary>
    public sealed class HangDumpWriter
    {
        /// <summary>Порог подвисания, после которого снимается дамп.</summary>
        public const long StallThresholdMs = 5000;

        /// <summary>Не больше стольких дампов за запуск.</summary>
        public const int MaxPerRun = 3;

        /// <summary>
        /// Предел файла: больший дамп удаляется сразу после записи.
        /// </summary>
        public const long MaxBytes = 50L * 1024 * 1024;

        /// <summary>
        /// Порог свободного места на разделе дампов: при меньшем дамп не пишется.
        /// </summary>
        public const long MinFreeBytes = 1L << 30;

        /// <summary>
        /// Both are fixed at construction and together form DumpPath, so every dump of one writer
        /// lands on the same file.
        /// </summary>
        private readonly string _dir;
        private readonly int _pid;
        /// <summary>
        /// Counts writes that were attempted, successful or not; OnStall compares it against
        /// MaxPerRun.
        /// </summary>
        private int _written;
        /// <summary>
        /// Set by the first qualifying OnStall of a stall even when that call then skips the write;
        /// only OnRecovered clears it.
        /// </summary>
        private bool _dumpedThisStall;
        /// <summary>
        /// Path of the dump kept for the current stall; null when none was kept or after recovery.
        /// </summary>
        private string _current;

        /// <summary>
        /// Рабочий запуск кладёт снимки в каталог <see cref="LsAppFolders.CrashDumps"/>.
        /// </summary>
        private static HangDumpWriter _default;

        public static HangDumpWriter Default
        {
            get
            {
                // Creates the writer on first access; under a race the factory may run more than
                // once, but only one instance is stored and returned.
                return LazyInitializer.EnsureInitialized(ref _default,
                    () => new HangDumpWriter(LsAppFolders.CrashDumps, Environment.ProcessId));
            }
        }

        public HangDumpWriter(string dir, int processId)
        {
            _dir = dir;
            _pid = processId;
        }

        /// <summary>Замещает нативную запись в тестах.</summary>
        public Func<string, bool> WriteOverride { get; set; }

        /// <summary>
        /// Tests can replace this hook; crash dumps do not use it.
        /// </summary>
        public Func<bool> DebuggerAttached { get; set; } = () => Debugger.IsAttached;

        /// <summary>
        /// When set, replaces the drive query; returning null means "unknown" and does not block
        /// the write.
        /// </summary>
        public Func<string, long?> FreeSpaceOverride { get; set; }

        public int WrittenCount
        {
            get
            {
                return _written;
            }
        }

        public string CurrentDump
        {
            get
            {
                return _current;
            }
        }

        public long LastWriteMs { get; private set; }

        /// <summary>Путь по соглашению: <c>имя.exe.pid.dmp</c>.</summary>
        public string DumpPath
        {
            get
            {
                // For pid 4242 this gives ExeName + ".4242.dmp" inside _dir; the invariant culture
                // keeps the digits plain.
                return Path.Combine(_dir, CrashDumpStorage.ExeName + "." + _pid.ToString(CultureInfo.InvariantCulture) + ".dmp");
            }
        }

        /// <summary>
        /// Дамп снимается один раз за подвисание, затем <see cref="OnRecovered"/>
        /// вооружает следующий.
        /// </summary>
        /// <returns>Путь файла или null, если дамп в этот раз не сделан.</returns>
        public string OnStall(long stallMs, DateTime stallSinceUtc)
        {
            // A call below the threshold, or a repeat within the same stall, returns before any
            // state changes: 4999 ms returns null, and 5000 ms goes on.
            if (stallMs < StallThresholdMs || _dumpedThisStall)
            {
                return null;
            }
            // Set before the checks, so a stall skipped for the limit, a debugger or low disk
            // space is not retried on every later tick of the same stall.
            _dumpedThisStall = true;
            try
            {
                if (_written >= MaxPerRun)
                {
                    Log.Info("[HangDump] пропущен: уже {0} за запуск", _written);
                    return null;
                }
                if (DebuggerAttached())
                {
                    Log.Info("[HangDump] пропущен: подключён отладчик");
                    return null;
                }
                Directory.CreateDirectory(_dir);
                // Only a known free-space value below 1 GiB stops the write; an unknown value lets
                // it proceed.
                long? free = FreeSpaceOverride != null ? FreeSpaceOverride(_dir) : FreeSpace(_dir);
                if (free.HasValue && free.Value < MinFreeBytes)
                {
                    Log.Info("[HangDump] пропущен: на диске {0} МБ свободно", free.Value / (1024 * 1024));
                    return null;
                }
                string path = DumpPath;
                Stopwatch sw = Stopwatch.StartNew();
                // The stopwatch covers only the write itself, which LastWriteMs reports.
                bool ok = WriteOverride != null ? WriteOverride(path) : WriteMiniDump(path);
                LastWriteMs = sw.ElapsedMilliseconds;
                // Incremented before the result is checked, so failed writes also use up the
                // per-run budget of three.
                _written++;
                if (!ok)
                {
                    // Removes anything a failed write may have left at the final path.
                    TryDelete(path);
                    return null;
                }
                long size = new FileInfo(path).Length;
                // The limit is 52,428,800 bytes; a 60 MB file is deleted, and the call returns
                // null.
                if (size > MaxBytes)
                {
                    Log.Info("[HangDump] удалён: {0} МБ больше предела", size / (1024 * 1024));
                    TryDelete(path);
                    return null;
                }
                _current = path;
                // _current is set first so that OnRecovered can delete the file, and the journal
                // call is guarded so that its failure cannot turn a written dump into a null
                // result.
                try { CrashSessionJournal.Current?.NoteHang(stallSinceUtc); } catch { }
                Log.Warn("[HangDump] UI-поток стоит {0} мс — записан дамп {1} ({2} КБ за {3} мс)",
                    stallMs, Path.GetFileName(path), size / 1024, LastWriteMs);
                return path;
            }
            catch (Exception ex)
            {
                // Any exception, for example from CreateDirectory or FileInfo, ends in null; the
                // stall flag stays set until recovery.
                Log.Warn("[HangDump] не записан: {0}", ex.Message);
                return null;
            }
        }

        /// <summary>Интерфейс отвис — дамп больше не нужен и удаляется.</summary>
        public void OnRecovered()
        {
            // Cleared unconditionally, so the next stall can dump even when this one kept no file.
            _dumpedThisStall = false;
            string current = _current;
            if (current == null)
            {
                return;
            }
            // Cleared before the delete, so a failed delete is not attempted again.
            _current = null;
            try { CrashSessionJournal.Current?.ClearHang(); } catch { }
            if (TryDelete(current))
            {
                Log.Info("[HangDump] интерфейс отвис — дамп {0} удалён", Path.GetFileName(current));
            }
        }

        private static long? FreeSpace(string dir)
        {
            try
            {
                // The drive is taken from the root of the full path; a path without a root yields
                // null, which callers treat as unknown space.
                string root = Path.GetPathRoot(Path.GetFullPath(dir));
                return string.IsNullOrEmpty(root) ? null : new DriveInfo(root).AvailableFreeSpace;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>Причина последнего провала записи — для журнала.</summary>
        public static string LastWriteError { get; private set; }

        /// <summary>
        /// Дамп разрешён, если подвисание началось не раньше
        /// <see cref="StartupQuietPeriod"/> после старта процесса и процесс не в выходе.
        /// </summary>
        public static bool IsAllowedFor(DateTime stallSinceUtc, DateTime processStartUtc, bool exiting)
        {
            // A stall that began 59 s after process start gives false, and one at 60 s gives true;
            // exiting overrides both.
            return !exiting && stallSinceUtc - processStartUtc >= StartupQuietPeriod;
        }

        public static readonly TimeSpan StartupQuietPeriod = TimeSpan.FromSeconds(60);

        /// <summary>
        /// Дамп пишет процесс-помощник из <see cref="HelperExe"/>; запись изнутри
        /// процесса — только при переменной окружения <c>LS_HANG_DUMP_INPROC=1</c>.
        /// </summary>
        public static bool WriteMiniDump(string path)
        {
            // The helper takes priority, and the in-process write is used only when the variable
            // equals exactly "1".
            string helper = HelperExe;
            if (!string.IsNullOrEmpty(helper) && File.Exists(helper))
            {
                return WriteViaHelper(helper, path);
            }
            if (Environment.GetEnvironmentVariable("LS_HANG_DUMP_INPROC") == "1")
            {
                return WriteDumpOf(Environment.ProcessId, path);
            }
            // No exception is thrown; the caller gets false, and LastWriteError is set.
            LastWriteError = "нет процесса-помощника для записи дампа";
            Log.Warn("[HangDump] не записан: {0}", LastWriteError);
            return false;
        }

        /// <summary>
        /// Дамп процесса при краше. Пропускается при подключённом отладчике или
        /// нехватке места на разделе; недописанный файл удаляется.
        /// </summary>
        public static bool WriteCrashDump(string path)
        {
            try
            {
                // Reads Debugger.IsAttached directly rather than through the instance hook, since
                // this method is static.
                if (Debugger.IsAttached)
                {
                    Log.Info("[CrashDump] пропущен: подключён отладчик");
                    return false;
                }
                string dir = Path.GetDirectoryName(path);
                // A bare file name has no directory, so the free-space check is skipped.
                if (!string.IsNullOrEmpty(dir))
                {
                    long? free = FreeSpace(dir);
                    if (free.HasValue && free.Value < MinFreeBytes)
                    {
                        Log.Info("[CrashDump] пропущен: на диске {0} МБ свободно", free.Value / (1024 * 1024));
                        return false;
                    }
                }
                Stopwatch sw = Stopwatch.StartNew();
                // WriteMiniDump logs its own failures, so this branch only returns false.
                if (!WriteMiniDump(path))
                {
                    return false;
                }
                Log.Info("[CrashDump] записан дамп процесса {0} ({1} КБ за {2} мс)",
                    Path.GetFileName(path), new FileInfo(path).Length / 1024, sw.ElapsedMilliseconds);
                return true;
            }
            catch (Exception ex)
            {
                Log.Warn("[CrashDump] не записан: {0}", ex.Message);
                TryDelete(path);
                return false;
            }
        }

        /// <summary>Путь процесса-помощника, который пишет дамп.</summary>
        public static string HelperExe { get; set; }

        /// <summary>
        /// Помощник получает <see cref="HelperArgument"/>, pid и временный путь;
        /// при коде 0 файл переносится на место, иначе удаляется.
        /// </summary>
        private static bool WriteViaHelper(string helper, string path)
        {
            // Writing to a side file leaves any existing dump at path untouched until the helper
            // succeeds.
            string tmp = path + ".tmp";
            try
            {
                // Removes a stale temporary file, so the File.Exists check below reflects only
                // this helper run.
                TryDelete(tmp);
                using (Process p = Process.Start(new ProcessStartInfo(helper)
                {
                    UseShellExecute = false,
                    CreateNoWindow = true,
                    ArgumentList = { HelperArgument, Environment.ProcessId.ToString(CultureInfo.InvariantCulture), tmp },
                }))
                {
                    if (p == null)
                    {
                        LastWriteError = "помощник не запустился";
                        Log.Warn("[HangDump] не записан: {0}", LastWriteError);
                        return false;
                    }
                    // The helper gets up to 30000 ms; on timeout it is killed, and its partial
                    // file is removed.
                    if (!p.WaitForExit(HelperTimeoutMs))
                    {
                        try { p.Kill(); } catch { }
                        LastWriteError = "помощник не уложился в " + HelperTimeoutMs + " мс";
                        TryDelete(tmp);
                        Log.Warn("[HangDump] не записан: {0}", LastWriteError);
                        return false;
                    }
                    // Exit code 0 without the temporary file still counts as a failure.
                    if (p.ExitCode != 0 || !File.Exists(tmp))
                    {
                        LastWriteError = "помощник: код " + p.ExitCode;
                        TryDelete(tmp);
                        Log.Warn("[HangDump] не записан: {0}", LastWriteError);
                        return false;
                    }
                    // Overwrites the previous dump at the same path.
                    File.Move(tmp, path, true);
                    return true;
                }
            }
            catch (Exception ex)
            {
                LastWriteError = ex.Message;
                TryDelete(tmp);
                Log.Warn("[HangDump] не записан: {0}", LastWriteError);
                return false;
            }
        }

        public const string HelperArgument = "--ls-hang-dump";

        /// <summary>
        /// Запись изнутри процесса делается в файл <c>.part</c>, до трёх попыток с
        /// паузой 50 мс.
        /// </summary>
        public const int HelperTimeoutMs = 30000;
        public const int WriteAttempts = 3;

        private const uint MiniDumpFlags = 137572;

        public static bool WriteDumpOf(int processId, string path)
        {
            // In the worst case there are three attempts and two 50 ms pauses; no pause follows
            // the last attempt.
            for (int attempt = 1; attempt <= WriteAttempts; attempt++)
            {
                if (TryWriteOnce(processId, path))
                {
                    return true;
                }
                if (attempt < WriteAttempts)
                {
                    Thread.Sleep(50);
                }
            }
            return false;
        }

        private static bool TryWriteOnce(int processId, string path)
        {
            // Uses a ".part" name, distinct from the helper route's ".tmp", so a failed attempt
            // never leaves a truncated file at path.
            string tmp = path + ".part";
            try
            {
                bool ok;
                // Both the file and the process handle are released at the end of the using block,
                // before the move renames the file.
                using (var fs = new FileStream(tmp, FileMode.Create, FileAccess.ReadWrite, FileShare.None))
                using (Process p = Process.GetProcessById(processId))
                {
                    ok = MiniDumpWriteDump(p.Handle, (uint)processId, fs.SafeFileHandle, MiniDumpFlags,
                        IntPtr.Zero, IntPtr.Zero, IntPtr.Zero);
                    if (!ok)
                    {
                        // Read right after the call; SetLastError = true on the import keeps the
                        // Win32 error code available here.
                        LastWriteError = "MiniDumpWriteDump: ошибка 0x" + Marshal.GetLastWin32Error().ToString("X");
                    }
                }
                if (!ok)
                {
                    TryDelete(tmp);
                    return false;
                }
                File.Move(tmp, path, true);
                return true;
            }
            catch (Exception ex)
            {
                LastWriteError = ex.Message;
                TryDelete(tmp);
                return false;
            }
        }

        /// <summary>
        /// Returns true only when a file existed and was deleted; OnRecovered logs only in that
        /// case.
        /// </summary>
        private static bool TryDelete(string path)
        {
            try
            {
                if (!File.Exists(path))
                {
                    return false;
                }
                File.Delete(path);
                return true;
            }
            catch
            {
                return false;
            }
        }

        private static readonly NLog.Logger Log = NLog.LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Marshals the Win32 BOOL result, a 4-byte value, to a managed bool.
        /// </summary>
        [return: MarshalAs(UnmanagedType.Bool)]
        [DllImport("dbghelp.dll", SetLastError = true)]
        private static extern bool MiniDumpWriteDump(
            IntPtr hProcess,
            uint processId,
            SafeFileHandle hFile,
            uint dumpType,
            IntPtr exceptionParam,
            IntPtr userStreamParam,
            IntPtr callbackParam);
    }
}
