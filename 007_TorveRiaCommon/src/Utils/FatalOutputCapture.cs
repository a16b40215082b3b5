using System.Collections;
using System.IO;
using System.IO.Compression;
using System.Runtime.InteropServices;
using System.Text;

namespace TorveRia.Common.Utils;

/// <summary>
/// What the process said on its way out. Stack overflow, a fail-fast or an unhandled exception can end the process before the fatal screen can be drawn;
/// the .NET host then writes its verdict to stderr. Stderr is redirected to a log file for the whole session, and the next session reads it back.
/// </summary>
public static class FatalOutputCapture
{
    public const string FileName = "fatal_stderr.log";

    /// <summary>
    /// How much of the end of the previous session's file is read.
    /// </summary>
    private const int MaxTailBytes = 64 * 1024;

    /// <summary>How many captured lines are returned.</summary>
    private const int MaxLines = 60;

    /// <summary>
    /// Text that marks a line as the host announcing that the process is going to die.
    /// </summary>
    private static readonly string[] FatalMarkers = { "Stack overflow.", "Process terminated.", "Fatal error", "Unhandled exception", "FailFast", "Assertion failed" };

    /// <summary>
    /// The documented STD_ERROR_HANDLE value, -12 as an unsigned id.
    /// </summary>
    private const uint StdErrorHandle = unchecked((uint)-12);

    /// <summary>
    /// Not synchronised: Install is meant to run once, first thing, on one thread.
    /// </summary>
    private static bool _installed;

    [DllImport("kernel32.dll")]
    private static extern IntPtr GetStdHandle(uint id);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool SetStdHandle(uint id, IntPtr handle);

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern IntPtr CreateFileW(string fileName, uint access, uint share, IntPtr security, uint creation, uint flags, IntPtr template);

    [DllImport("ucrtbase.dll", CallingConvention = CallingConvention.Cdecl)]
    private static extern int _open_osfhandle(IntPtr osfHandle, int flags);

    [DllImport("ucrtbase.dll", CallingConvention = CallingConvention.Cdecl)]
    private static extern int _dup2(int source, int target);

    /// <summary>
    /// First thing in a process: consume LAST session's file and start ours. Left unredirected when stderr is already connected to something (a console,
    /// a pipe). <c>Console.Error</c> wraps descriptor 2 rather than the Win32 STD_ERROR_HANDLE, so this points both at the same file.
    /// </summary>
    public static IReadOnlyList<string> Install(string logDirectory, string fileName = FileName)
    {
        if (string.IsNullOrEmpty(fileName)) fileName = FileName;
        // Taken before the early returns, so the previous session's output is consumed even when
        // this session does not redirect.
        var previous = TakePrevious(logDirectory, fileName);
        if (_installed) return previous;
        if (Environment.GetEnvironmentVariable("LS_DISABLE_FATAL_STDERR") == "1") return previous;

        var handle = GetStdHandle(StdErrorHandle);
        // A valid handle means stderr already goes somewhere (a console, a pipe) that should keep
        // it.
        if (handle != IntPtr.Zero && handle != new IntPtr(-1)) return previous;

        try
        {
            Directory.CreateDirectory(logDirectory);
            _installed = RedirectStdErr(Path.Combine(logDirectory, fileName));
        }
        catch
        {
            // A full or read-only disk must not itself fail the start.
        }

        return previous;
    }

    /// <summary>
    /// The whole of the redirection: our own file becomes STD_ERROR_HANDLE, and the same handle becomes descriptor 2 so <c>Console.Error</c> writes beside
    /// it. Returns whether the file could be opened.
    /// </summary>
    internal static bool RedirectStdErr(string filePath)
    {
        const uint genericWrite = 0x40000000, shareReadWrite = 0x3, createAlways = 2, normal = 0x80;

        // CREATE_ALWAYS truncates the file, so it holds only this session's output; the share
        // flags let the next session read it while this one still runs.
        var handle = CreateFileW(filePath, genericWrite, shareReadWrite, IntPtr.Zero, createAlways, normal, IntPtr.Zero);
        if (handle == IntPtr.Zero || handle == new IntPtr(-1)) return false;

        // Set first so that native runtime writes reach the file even if descriptor 2 cannot be
        // remapped.
        SetStdHandle(StdErrorHandle, handle);

        try
        {
            const int append = 0x08;
            var fd = _open_osfhandle(handle, append);
            // The handle is handed to the new descriptor, so it is neither closed nor reused here.
            if (fd >= 0) _dup2(fd, 2);
        }
        catch
        {
            // SetStdHandle alone already covers the native runtime's own writes; the descriptor only adds .NET's Console.Error.
        }

        return true;
    }

    /// <summary>
    /// True when a captured line is the host announcing that the process is going to die, as opposed to some other output written to this stream.
    /// </summary>
    public static bool LooksFatal(string? text)
    {
        if (string.IsNullOrWhiteSpace(text)) return false;
        foreach (var marker in FatalMarkers) if (text.Contains(marker, StringComparison.Ordinal)) return true;
        return false;
    }

    /// <summary>
    /// Reads and deletes last session's file, so the evidence reaches at most one session. Empty when there is no file or nothing readable in it. Any
    /// failure is swallowed.
    /// </summary>
    internal static IReadOnlyList<string> TakePrevious(string logDirectory, string fileName = FileName)
    {
        try
        {
            var filePath = Path.Combine(logDirectory, fileName);
            if (!File.Exists(filePath)) return Array.Empty<string>();

            string text;
            using (var stream = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            {
                // Only the last 64 KB is read, since the host's verdict comes at the end; the seek
                // may land inside a UTF-8 sequence, leaving one garbled first line.
                if (stream.Length > MaxTailBytes) stream.Seek(-MaxTailBytes, SeekOrigin.End);
                using var reader = new StreamReader(stream, Encoding.UTF8);
                text = reader.ReadToEnd();
            }

            // Deleted even when it holds nothing useful, so stale output never reaches a later
            // session.
            try { File.Delete(filePath); } catch { }

            var lines = text.Replace("\r\n", "\n").Split('\n')
                .Where(l => !string.IsNullOrWhiteSpace(l))
                .Select(l => l.TrimEnd())
                .ToArray();
            // The last 60 of the tail lines are kept, since the verdict comes at the end.
            return lines.Length <= MaxLines ? lines : lines.Skip(lines.Length - MaxLines).ToArray();
        }
        catch
        {
            return Array.Empty<string>();
        }
    }
}
