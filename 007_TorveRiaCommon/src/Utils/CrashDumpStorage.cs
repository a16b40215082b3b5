/*
 * Manages crash artifacts for the program's executable. It reads and cleans Windows Error
 * Reporting LocalDumps registry settings, finds a process dump by process id, estimates the size
 * of a crash report, and prunes old Aftermath dumps together with their shader files. The methods
 * are static and independent of each other; they share only the constants at the top, such as the
 * executable name used in registry keys and dump file names. CrashRecord is an immutable value
 * that describes one crash.
 */
using System.Globalization;
using System.Text.Json;
using Microsoft.Win32;

namespace TorveRia.Common.Utils;

public static class CrashDumpStorage
{
    /// <summary>
    /// Per-executable settings live in a subkey of this key named after the executable.
    /// </summary>
    public const string LocalDumpsKeyPath = @"Software\Microsoft\Windows\Windows Error Reporting\LocalDumps";

    public const string ExeName = "TorveRia.exe";
    public const int ProcessDumpCount = 5;
    public const int ProcessDumpType = 0;
    public const int ProcessDumpFlags = 0x21964;

    /// <summary>
    /// 1L &lt;&lt; 30 is 1,073,741,824 bytes.
    /// </summary>
    public const long MaxSendDumpBytes = 1L << 30;
    public const int AftermathKeep = 5;
    public const string AftermathDumpPrefix = "crash_";
    public const string AftermathDumpExtension = ".nv-gpudmp";
    public const string AftermathShaderPrefix = "shader_";
    public const string AftermathShaderExtension = ".nvdbg";

    public const string DefaultWerFolder = @"%LOCALAPPDATA%\CrashDumps";

    public const string ProcessDumpFolderUnexpanded =
        @"%LOCALAPPDATA%\GaldaRa\TorveRia 4\CrashDumps";

    /// <summary>
    /// Starts from a fixed 400 bytes. It adds the full size of an existing
    /// "&lt;exe&gt;.&lt;pid&gt;.dmp.7z" in reportsDir, then for each file CrashFiles.For yields it
    /// adds a quarter of a .dmp file and a third of any other file. When the archive exists, .dmp
    /// files are skipped so the dump is not counted twice. Example: a 40 MB .dmp and a 3 MB log
    /// with no archive give 400 bytes + 10 MB + 1 MB. Files that throw are skipped.
    /// </summary>
    public static long EstimateReportBytes(int pid, string? reportsDir, string? rawDumpsDir)
    {
        long total = 400;
        bool haveZip = false;
        try
        {
            string zip = Path.Combine(reportsDir ?? "", ExeName + "." + pid.ToString(CultureInfo.InvariantCulture) + ".dmp.7z");
            if (!string.IsNullOrEmpty(reportsDir) && File.Exists(zip))
            {
                total += new FileInfo(zip).Length;
                haveZip = true;
            }
        }
        catch { }

        foreach (string f in Utils.CrashFiles.For(rawDumpsDir, pid))
        {
            try
            {
                bool isDmp = f.EndsWith(".dmp", StringComparison.OrdinalIgnoreCase);
                if (isDmp && haveZip) continue;
                long len = new FileInfo(f).Length;
                total += isDmp ? len / 4 : len / 3;
            }
            catch { }
        }

        return total;
    }

    /// <summary>
    /// Returns a one-line status text, or null when the running executable's file name is not
    /// ExeName. It first deletes the per-user LocalDumps subkey for the executable, then only reads
    /// and describes the machine-wide key. The HKCU outcome is appended after the HKLM description.
    /// </summary>
    public static string? RegisterProcessDumps()
    {
        if (Environment.GetEnvironmentVariable("LS_DISABLE_LOCAL_DUMPS") == "1")
            return "отключено LS_DISABLE_LOCAL_DUMPS=1";

        string self;
        try { self = Path.GetFileName(Environment.ProcessPath ?? ""); }
        catch { self = ""; }
        if (!string.Equals(self, ExeName, StringComparison.OrdinalIgnoreCase))
            return null;

        string? stale = null;
        try
        {
            // A failed deletion is not fatal; its message is appended instead.
            if (RemoveUserKey(Registry.CurrentUser, LocalDumpsKeyPath))
                stale = "; ключ HKCU удалён";
        }
        catch (Exception ex)
        {
            stale = "; ключ HKCU удалить не удалось: " + ex.Message;
        }

        string reg;
        // The 64-bit registry view makes a 32-bit process read the same HKLM key as a 64-bit one.
        try
        {
            using RegistryKey hklm = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
            reg = Describe(hklm, LocalDumpsKeyPath + "\\" + ExeName);
        }
        catch (Exception ex)
        {
            reg = "HKLM не прочитан (" + ex.Message + ") — дампы в %LOCALAPPDATA%\\CrashDumps";
        }

        return reg + stale;
    }

    /// <summary>
    /// The subkey is opened only to learn whether it exists, so the return value tells whether
    /// anything was removed; the handle is closed before the deletion.
    /// </summary>
    public static bool RemoveUserKey(RegistryKey root, string localDumpsPath)
    {
        using (RegistryKey? sub = root.OpenSubKey(localDumpsPath + "\\" + ExeName))
        {
            if (sub is null) return false;
        }
        root.DeleteSubKeyTree(localDumpsPath + "\\" + ExeName, throwOnMissingSubKey: false);
        return true;
    }

    public static string Describe(RegistryKey root, string keyPath)
    {
        using RegistryKey? key = root.OpenSubKey(keyPath);
        // DoNotExpandEnvironmentNames reads the stored text as is, and it is expanded only for
        // display. Without a DumpFolder value the key counts as not configured.
        string? folder = key?.GetValue("DumpFolder", null, RegistryValueOptions.DoNotExpandEnvironmentNames) as string;
        if (string.IsNullOrEmpty(folder))
            return "HKLM не прописан — дампы в %LOCALAPPDATA%\\CrashDumps";

        object? count = key!.GetValue("DumpCount");
        object? type = key.GetValue("DumpType");
        // Only an int value is shown, in hex; otherwise the flags part is omitted. A missing count
        // or type is shown as "?".
        string flags = key.GetValue("CustomDumpFlags") is int fl ? ", флаги 0x" + fl.ToString("X") : "";
        return $"HKLM {count ?? "?"} дампов, тип {type ?? "?"}{flags}, папка {Environment.ExpandEnvironmentVariables(folder)}";
    }

    /// <summary>
    /// Keeps the newest keep dumps by last write time, with ties ordered by name descending, and
    /// deletes the rest. It then deletes each shader file whose session is not a kept dump's
    /// session; shader files with no session are left alone. Returns the full paths actually
    /// deleted, and a missing directory gives an empty list. With keep 0, every dump and every
    /// shader file that has a session is removed.
    /// </summary>
    public static IReadOnlyList<string> PruneAftermath(string? dir, int keep = AftermathKeep)
    {
        var removed = new List<string>();
        if (string.IsNullOrEmpty(dir) || !Directory.Exists(dir))
            return removed;

        List<FileInfo> dumps = new DirectoryInfo(dir)
            .GetFiles(AftermathDumpPrefix + "*" + AftermathDumpExtension)
            .OrderByDescending(f => f.LastWriteTimeUtc)
            .ThenByDescending(f => f.Name, StringComparer.Ordinal)
            .ToList();

        var keptSessions = new HashSet<string>(
            dumps.Take(keep)
                 .Select(f => SessionOf(f.Name, AftermathDumpPrefix))
                 .Where(s => s != null)!,
            StringComparer.Ordinal!);

        foreach (FileInfo d in dumps.Skip(keep))
            if (TryDelete(d)) removed.Add(d.FullName);

        foreach (FileInfo s in new DirectoryInfo(dir)
                     .GetFiles(AftermathShaderPrefix + "*" + AftermathShaderExtension))
        {
            string? session = SessionOf(s.Name, AftermathShaderPrefix);
            if (session == null || keptSessions.Contains(session))
                continue;
            if (TryDelete(s)) removed.Add(s.FullName);
        }

        return removed;
    }

    /// <summary>
    /// Looks for "&lt;exe&gt;.&lt;pid&gt;.dmp" in each directory and returns the most recently
    /// written match. A non-positive pid or no match gives null, and a directory that throws is
    /// skipped.
    /// </summary>
    public static string? FindProcessDump(int pid, IEnumerable<string>? dirs = null)
    {
        if (pid <= 0) return null;
        dirs ??= ProcessDumpDirs();

        string name = ExeName + "." + pid.ToString(CultureInfo.InvariantCulture) + ".dmp";
        FileInfo? best = null;
        foreach (string dir in dirs)
        {
            try
            {
                var f = new FileInfo(Path.Combine(dir, name));
                if (f.Exists && (best is null || f.LastWriteTimeUtc > best.LastWriteTimeUtc))
                    best = f;
            }
            catch { }
        }

        return best?.FullName;
    }

    /// <summary>
    /// Lists the application crash-dump folder first, then the default WER folder with
    /// %LOCALAPPDATA% expanded; a folder whose lookup throws is left out.
    /// </summary>
    public static IReadOnlyList<string> ProcessDumpDirs()
    {
        var dirs = new List<string>();
        try { dirs.Add(LsAppFolders.CrashDumps); } catch { }
        try { dirs.Add(Environment.ExpandEnvironmentVariables(DefaultWerFolder)); } catch { }
        return dirs;
    }

    /// <summary>
    /// Drops the extension and prefix, then keeps the text before the last underscore:
    /// "crash_abc_3.nv-gpudmp" with prefix "crash_" gives "abc". A missing prefix, no underscore,
    /// or an underscore right after the prefix gives null.
    /// </summary>
    internal static string? SessionOf(string fileName, string prefix)
    {
        string stem = Path.GetFileNameWithoutExtension(fileName);
        if (!stem.StartsWith(prefix, StringComparison.Ordinal))
            return null;
        string rest = stem[prefix.Length..];
        int us = rest.LastIndexOf('_');
        return us <= 0 ? null : rest[..us];
    }

    private static bool TryDelete(FileInfo f)
    {
        try { f.Delete(); return true; }
        catch { return false; }
    }
}

/// <summary>
/// Immutable description of one crash: process id, UTC time, optional project and kind, which
/// defaults to Crash.
/// </summary>
public sealed class CrashRecord
{
    public CrashRecord(int processId, DateTime crashTimeUtc, string? project, CrashKind kind = CrashKind.Crash)
    {
        ProcessId = processId;
        CrashTimeUtc = crashTimeUtc;
        Project = project;
        Kind = kind;
    }

    public CrashKind Kind { get; }
    public int ProcessId { get; }
    public DateTime CrashTimeUtc { get; }
    public string? Project { get; }
}
