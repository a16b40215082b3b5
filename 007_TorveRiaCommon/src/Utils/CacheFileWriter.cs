/*
 * Writes cache files by writing a uniquely named temporary file beside the target and then moving
 * it over the target, so these methods never leave a partly written target. Both write paths
 * report failure by returning false instead of throwing. On failure they delete their temporary
 * file and log one warning, worded differently when the exception chain looks like a full disk.
 * Only the async path lets cancellation escape.
 */
using NLog;

namespace TorveRia.Common.Utils;

public static class CacheFileWriter
{
    private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

    /// <summary>
    /// Walks the exception and each inner exception and keeps only the low 16 bits of the HResult,
    /// where a Win32-style error code sits. Either of the two codes checked here counts as a full
    /// disk, even when that exception is wrapped inside another one.
    /// </summary>
    public static bool IsDiskFull(Exception ex)
    {
        for (Exception? current = ex; current != null; current = current.InnerException)
        {
            if (current is IOException io)
            {
                int code = io.HResult & 0xFFFF;
                if (code == 0x70 || code == 0x27) return true;
            }
        }
        return false;
    }

    public static bool WriteAllBytes(string path, ReadOnlySpan<byte> bytes)
    {
        string temp = TempFor(path);
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            // CreateNew makes the open fail instead of overwriting if the temporary name already
            // exists; the GUID in the name makes that unlikely.
            using (var stream = new FileStream(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                stream.Write(bytes);
            // The stream has already been closed here, so its handle does not block the move.
            File.Move(temp, path, overwrite: true);
            return true;
        }
        catch (Exception ex)
        {
            Fail(path, temp, ex);
            return false;
        }
    }

    public static async Task<bool> WriteAllBytesAsync(
        string path, byte[] bytes, System.Threading.CancellationToken ct = default)
    {
        string temp = TempFor(path);
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            await File.WriteAllBytesAsync(temp, bytes, ct).ConfigureAwait(false);
            File.Move(temp, path, overwrite: true);
            return true;
        }
        catch (OperationCanceledException)
        {
            // Cancellation is rethrown instead of being turned into false, after the partial
            // temporary file is removed.
            TryDelete(temp);
            throw;
        }
        catch (Exception ex)
        {
            Fail(path, temp, ex);
            return false;
        }
    }

    /// <summary>
    /// Example: "a/b.bin" becomes "a/b.bin.&lt;32 hex digits&gt;.tmp", so concurrent writers to one
    /// path use distinct temporary files.
    /// </summary>
    private static string TempFor(string path) => path + "." + Guid.NewGuid().ToString("N") + ".tmp";

    private static void Fail(string path, string temp, Exception ex)
    {
        TryDelete(temp);
        if (IsDiskFull(ex))
            Logger.Warn("Cache: запись кэша прекращена — на диске нет места ({0})", path);
        else
            Logger.Warn("Cache: файл кэша не записан ({0}): {1}", path, ex.Message);
    }

    private static void TryDelete(string path)
    {
        // Errors are swallowed because this runs during failure handling and must not replace the
        // original outcome.
        try { if (File.Exists(path)) File.Delete(path); }
        catch { /* уже неважно */ }
    }
}
