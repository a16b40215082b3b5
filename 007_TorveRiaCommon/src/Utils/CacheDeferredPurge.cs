using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace TorveRia.Common.Utils;

/// <summary>
/// Cache directories are purged at the next start rather than eagerly, since
/// a directory no longer needed by one part of the program may still be read
/// from during the current run.
///
/// A marker FILE inside the root holds root-relative paths, appended when a
/// cache directory is found no longer in use, and drained at the next start
/// before anything recreates the dirs. <see cref="NoteUsed"/> records
/// directories known to be in use during this run.
/// </summary>
public static class CacheDeferredPurge
{
    /// <summary>Marker file name inside the purged root.</summary>
    public const string ListFileName = ".ls_purge_on_start";

    /// <summary>
    /// This lock only serializes callers within this process; another process writing the marker is
    /// not covered.
    /// </summary>
    private static readonly object _listLock = new();
    // Directories known to be in active use this run. Keys are the
    // normalized (GetFullPath, trimmed separators) paths, case-insensitive.
    private static readonly ConcurrentDictionary<string, byte> _used = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Record that <paramref name="dir"/> is actively used by a live
    /// consumer in this run.
    /// </summary>
    public static void NoteUsed(string dir)
    {
        var key = Normalize(dir);
        // Paths that fail to normalize are never recorded.
        if (key.Length > 0) _used.TryAdd(key, 0);
    }

    /// <summary>Whether <paramref name="dir"/> or a directory below it was noted as used.</summary>
    public static bool IsUsed(string dir)
    {
        var key = Normalize(dir);
        if (key.Length == 0) return false;
        if (_used.ContainsKey(key)) return true;
        // Appending the separator stops a sibling with the same prefix, such as "cacheX" for
        // "cache", from matching.
        var prefix = key + System.IO.Path.DirectorySeparatorChar;
        foreach (var k in _used.Keys)
            if (k.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)) return true;
        return false;
    }

    /// <summary>Snapshot of noted-used roots (diagnostics / tests).</summary>
    public static string[] UsedSnapshot()
    {
        var keys = _used.Keys;
        var arr = new string[keys.Count];
        keys.CopyTo(arr, 0);
        return arr;
    }

    /// <summary>Reset the used registry (test seam).</summary>
    public static void ResetForTests() => _used.Clear();

    /// <summary>
    /// Defer purging of the given directories to the next start, storing them
    /// <b>ROOT-RELATIVE</b> and deduplicating against what is already listed.
    /// Paths outside <paramref name="root"/> are ignored. Serialized behind a
    /// process-wide lock so concurrent read-modify-writes cannot drop entries.
    /// </summary>
    public static void Defer(string root, IEnumerable<string> dirs)
    {
        var key = Normalize(root);
        if (key.Length == 0 || dirs == null) return;
        var add = new List<string>();
        foreach (var d in dirs)
        {
            // The root itself and paths outside it give null and are dropped.
            var rel = RelativeInside(key, d);
            if (rel != null) add.Add(rel);
        }
        if (add.Count == 0) return;

        lock (_listLock)
        {
            try
            {
                // The root may not exist yet; the marker file needs it.
                Directory.CreateDirectory(key);
                var list = System.IO.Path.Combine(key, ListFileName);
                var existing = File.Exists(list) ? File.ReadAllLines(list) : Array.Empty<string>();
                var merged = existing.Concat(add)
                                     .Where(l => !string.IsNullOrWhiteSpace(l))
                                     .Distinct(StringComparer.OrdinalIgnoreCase)
                                     .ToArray();
                File.WriteAllLines(list, merged);
            }
            catch
            {
            }
        }
    }

    /// <summary>
    /// Remove a directory (and entries below it) from the purge list, so a
    /// cache about to be reused is not purged.
    /// </summary>
    /// <returns>Count of marker entries removed (0 if absent / no file / path not inside root).</returns>
    public static int Undefer(string root, string path)
    {
        var key = Normalize(root);
        if (key.Length == 0) return 0;
        var rel = RelativeInside(key, path);
        if (rel == null) return 0;

        var list = System.IO.Path.Combine(key, ListFileName);
        lock (_listLock)
        {
            try
            {
                if (!File.Exists(list)) return 0;
                var lines = File.ReadAllLines(list);
                var prefix = rel + System.IO.Path.DirectorySeparatorChar;
                var kept = new List<string>();
                var removed = 0;
                foreach (var raw in lines)
                {
                    // Lines are normalized for comparison only; kept lines are written back
                    // exactly as they were.
                    var line = raw.Trim().Replace(System.IO.Path.AltDirectorySeparatorChar, System.IO.Path.DirectorySeparatorChar).TrimEnd(System.IO.Path.DirectorySeparatorChar);
                    if (line.Length == 0) continue;
                    // Removes the entry itself and every entry below it, but never an entry that
                    // is its parent.
                    if (string.Equals(line, rel, StringComparison.OrdinalIgnoreCase) ||
                        line.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                        removed++;
                    else
                        kept.Add(raw);
                }
                if (removed == 0) return 0;
                // The marker is deleted when empty, so a missing file means nothing is pending.
                if (kept.Count == 0) File.Delete(list);
                else File.WriteAllLines(list, kept);
                return removed;
            }
            catch
            {
                return 0;
            }
        }
    }

    /// <summary>Is <paramref name="path"/> (or a parent of it) listed for a purge of <paramref name="root"/>?</summary>
    public static bool IsDeferred(string root, string path)
    {
        var key = Normalize(root);
        if (key.Length == 0) return false;
        var rel = RelativeInside(key, path);
        if (rel == null) return false;
        var list = System.IO.Path.Combine(key, ListFileName);
        lock (_listLock)
        {
            try
            {
                if (!File.Exists(list)) return false;
                foreach (var raw in File.ReadAllLines(list))
                {
                    var line = raw.Trim().Replace(System.IO.Path.AltDirectorySeparatorChar, System.IO.Path.DirectorySeparatorChar).TrimEnd(System.IO.Path.DirectorySeparatorChar);
                    if (line.Length == 0) continue;
                    // Unlike Undefer, this also matches when a parent of the path is listed.
                    if (string.Equals(line, rel, StringComparison.OrdinalIgnoreCase) ||
                        rel.StartsWith(line + System.IO.Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
                        return true;
                }
            }
            catch
            {
            }
        }
        return false;
    }

    /// <summary>Absolute paths currently listed for a purge (diagnostics / tests).</summary>
    public static List<string> PendingPaths(string root)
    {
        var outList = new List<string>();
        var key = Normalize(root);
        if (key.Length == 0) return outList;
        var list = System.IO.Path.Combine(key, ListFileName);
        lock (_listLock)
        {
            try
            {
                if (!File.Exists(list)) return outList;
                foreach (var raw in File.ReadAllLines(list))
                {
                    if (string.IsNullOrWhiteSpace(raw)) continue;
                    // Resolving each entry through the root drops entries that escape it, such as
                    // "..\x".
                    var rel = RelativeInside(key, System.IO.Path.Combine(key, raw.Trim()));
                    if (rel != null) outList.Add(System.IO.Path.Combine(key, rel));
                }
            }
            catch
            {
            }
        }
        return outList;
    }

    /// <summary>
    /// Drain the purge list — call <b>before</b> anything recreates
    /// directories under <paramref name="root"/>. For each listed entry:
    /// delete the directory (or file) if still on disk, then prune empty
    /// parents up toward (but not above) <paramref name="root"/>. Entries
    /// whose deletion fails stay in the list for the next attempt.
    /// </summary>
    /// <returns>Count of entries actually deleted.</returns>
    public static int PurgePending(string root)
    {
        var key = Normalize(root);
        if (key.Length == 0) return 0;
        var list = System.IO.Path.Combine(key, ListFileName);
        if (!File.Exists(list)) return 0;

        var purged = 0;
        var kept = new List<string>();
        try
        {
            // This is not under _listLock; it assumes it runs at startup before any Defer.
            foreach (var raw in File.ReadAllLines(list))
            {
                if (string.IsNullOrWhiteSpace(raw)) continue;
                var rel = RelativeInside(key, System.IO.Path.Combine(key, raw.Trim()));
                if (rel == null) continue; // malformed / escapes root → drop from list.

                var dir = System.IO.Path.Combine(key, rel);
                try
                {
                    if (Directory.Exists(dir))
                    {
                        Directory.Delete(dir, true);
                        purged++;
                    }
                    else if (File.Exists(dir))
                    {
                        // The entry may name a single file: clear its
                        // attributes (e.g. read-only) and delete it.
                        File.SetAttributes(dir, FileAttributes.Normal);
                        File.Delete(dir);
                        purged++;
                    }
                    // Runs even when nothing existed on disk, so empty parents left by an earlier
                    // run are also removed.
                    DeleteEmptyParents(key, dir);
                }
                catch
                {
                    // Keep the entry and retry at the next start.
                    kept.Add(rel);
                }
            }
            // An outer failure leaves the marker untouched, and purged still counts deletions
            // already made.
            if (kept.Count == 0) File.Delete(list);
            else File.WriteAllLines(list, kept); // failed paths survive for the next attempt.
        }
        catch
        {
        }
        return purged;
    }

    /// <summary>
    /// Delete <paramref name="dir"/>'s parent directories while they are empty,
    /// stopping at (never crossing) <paramref name="root"/>; stops at the
    /// first failure.
    /// </summary>
    public static void DeleteEmptyParents(string root, string dir)
    {
        var rootKey = Normalize(root);
        var parent = Normalize(System.IO.Path.GetDirectoryName(Normalize(dir)) ?? string.Empty);
        // The root itself is never deleted; the loop stops once the parent is no longer strictly
        // below it.
        while (parent.Length > rootKey.Length &&
               parent.StartsWith(rootKey + System.IO.Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
        {
            try
            {
                // A non-empty parent ends the walk; its ancestors cannot be empty either.
                if (!Directory.Exists(parent) || Directory.EnumerateFileSystemEntries(parent).Any())
                    break;
                Directory.Delete(parent);
            }
            catch
            {
                break;
            }
            parent = Normalize(System.IO.Path.GetDirectoryName(parent) ?? string.Empty);
        }
    }

    // Root-relative containment: dir strictly below normalized root → relative tail.
    private static string RelativeInside(string rootKey, string dir)
    {
        var key = Normalize(dir);
        // Equal to the root or shorter means not strictly inside.
        if (key.Length <= rootKey.Length) return null;
        if (!key.StartsWith(rootKey + System.IO.Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
            return null;
        // Skips the separator; example: root "C:\c" and dir "C:\c\a\b" give "a\b".
        return key.Substring(rootKey.Length + 1);
    }

    private static string Normalize(string path)
    {
        if (string.IsNullOrWhiteSpace(path)) return string.Empty;
        try
        {
            // Trailing separators are trimmed so "C:\c\" and "C:\c" produce the same key.
            return System.IO.Path.GetFullPath(path).TrimEnd(System.IO.Path.DirectorySeparatorChar, System.IO.Path.AltDirectorySeparatorChar);
        }
        catch
        {
            // Invalid paths normalize to empty, which every caller treats as "ignore".
            return string.Empty;
        }
    }
}
