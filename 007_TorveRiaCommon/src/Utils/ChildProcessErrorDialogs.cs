/*
 * Sets the Windows SEM_FAILCRITICALERRORS error mode for the process at most once, so the system
 * shows no critical-error message boxes and the failing call gets an error instead. By default,
 * child processes inherit the error mode. Setting the environment variable
 * LS_DISABLE_HARD_ERROR_SUPPRESSION to 1 skips the change.
 */
using System.Runtime.InteropServices;
using NLog;

namespace TorveRia.Common.Utils;

public static class ChildProcessErrorDialogs
{
    private const uint SEM_FAILCRITICALERRORS = 0x0001;

    private static int _installed;

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern uint SetErrorMode(uint uMode);

    [DllImport("kernel32.dll")]
    private static extern uint GetErrorMode();

    public static uint CurrentMode => GetErrorMode();

    public static bool IsSuppressed => (CurrentMode & SEM_FAILCRITICALERRORS) != 0;

    public static bool Install()
    {
        // The first caller sets the flag and does the work. Later callers only report the current
        // mode, even when the first call was skipped or failed.
        if (Interlocked.Exchange(ref _installed, 1) != 0)
            return IsSuppressed;
        if (Environment.GetEnvironmentVariable("LS_DISABLE_HARD_ERROR_SUPPRESSION") == "1")
            return false;

        // Catching the P/Invoke load exceptions covers systems where kernel32 or its entry points
        // are absent; the method then returns false instead of throwing.
        try
        {
            uint before = GetErrorMode();
            // ORs in the flag so mode bits that are already set are kept. Success is judged by
            // reading the mode back, not by the return value.
            SetErrorMode(before | SEM_FAILCRITICALERRORS);
            return (GetErrorMode() & SEM_FAILCRITICALERRORS) != 0;
        }
        catch (DllNotFoundException)
        {
            return false;
        }
        catch (EntryPointNotFoundException)
        {
            return false;
        }
    }
}
