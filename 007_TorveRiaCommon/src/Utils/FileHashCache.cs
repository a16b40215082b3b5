using System.Collections.Concurrent;
using System.IO;
using System.Security.Cryptography;

namespace TorveRia.Common.Utils;

/// <summary>
/// Hex SHA-256 of a file, cached by full path + last-write time + length so each file only gets hashed once per session.
/// </summary>
public static class FileHashCache
{
    private static readonly ConcurrentDictionary<string, (long Ticks, long Length, string Hash)> Cache = new(StringComparer.OrdinalIgnoreCase);

    public static string Sha256(string path)
    {
        try
        {
            if (string.IsNullOrEmpty(path)) return string.Empty;
            var info = new FileInfo(path);
            if (!info.Exists) return string.Empty;
            // The cache key is the path, ignoring case, with write time and length as a staleness
            // check; an edit that keeps both goes unnoticed.
            if (Cache.TryGetValue(path, out var cached) && cached.Ticks == info.LastWriteTimeUtc.Ticks && cached.Length == info.Length) return cached.Hash;

            // Wide sharing lets the file be hashed while another process has it open for writing
            // or deletion.
            using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Write | FileShare.Delete, 65536);
            using var sha = SHA256.Create();
            var hash = Convert.ToHexString(sha.ComputeHash(stream));
            // The stored metadata was read before hashing, so a file that changes while being
            // hashed has its hash recomputed on the next call.
            Cache[path] = (info.LastWriteTimeUtc.Ticks, info.Length, hash);
            return hash;
        }
        catch
        {
            return string.Empty;
        }
    }

    /// <summary>True only when the hash for this exact file path + state is already cached - lets a caller show a prior result without rehashing.</summary>
    public static bool TryGetCached(string path, out string hash)
    {
        hash = string.Empty;
        if (string.IsNullOrEmpty(path)) return false;
        try
        {
            var info = new FileInfo(path);
            if (!info.Exists) return false;
            if (Cache.TryGetValue(path, out var cached) && cached.Ticks == info.LastWriteTimeUtc.Ticks && cached.Length == info.Length)
            {
                hash = cached.Hash;
                return true;
            }
        }
        catch { }
        return false;
    }
}
