using System;
using System.IO;

namespace TorveRia.Common.Utils
{
    /// <summary>
    /// Moves files that lie in an import folder outside the project into the same
    /// relative place under the project root, so that references follow the project.
    /// </summary>
    public static class ImportFolderAdoption
    {
        /// <summary>
        /// Chains of folder names recognised as import folders; the chain counts if
        /// it is an element of the normalised path followed by at least two more
        /// elements.
        /// </summary>
        private static readonly string[][] AdoptedFolders = new[]
        {
            new[] { "Import", "Evo" },
        };

        /// <summary>
        /// An import-folder path gets its same-named counterpart under the project root;
        /// any other path is returned unchanged. An existing counterpart of the same size
        /// is used as it is; otherwise the source is copied over it.
        /// </summary>
        public static string Adopt(string fullPath, string projectRoot)
        {
            // Null means the path is not in an import folder or could not be resolved; the caller
            // keeps the original path.
            string target = TargetFor(fullPath, projectRoot);
            if (target == null)
            {
                return fullPath;
            }
            try
            {
                var source = new FileInfo(fullPath);
                var existing = new FileInfo(target);
                if (existing.Exists)
                {
                    // Without a source, or with the same size, the counterpart is kept.
                    if (!source.Exists || existing.Length == source.Length)
                    {
                        return target;
                    }
                }
                // No source and no counterpart: the original path is returned even though it does
                // not exist.
                if (!source.Exists)
                {
                    return fullPath;
                }
                // The structure below the import folder is copied, not flattened.
                Directory.CreateDirectory(Path.GetDirectoryName(target)!);
                // Overwrites a counterpart of a different size with the source.
                File.Copy(fullPath, target, true);
                return target;
            }
            catch (Exception ex) when (ex is System.IO.IOException
                or UnauthorizedAccessException or ArgumentException
                or NotSupportedException or System.Security.SecurityException)
            {
                // No write permission or locked target — the path stays on the source.
                return fullPath;
            }
        }

        public static string TargetFor(string fullPath, string projectRoot)
        {
            // Blank input counts as not adoptable rather than throwing.
            if (string.IsNullOrWhiteSpace(fullPath) || string.IsNullOrWhiteSpace(projectRoot))
            {
                return null;
            }
            try
            {
                // No rooted path — nothing to normalise.
                if (!Path.IsPathRooted(fullPath))
                {
                    return null;
                }
                string full = Path.GetFullPath(fullPath);
                // Trailing separators are trimmed so the prefix test below always appends exactly
                // one.
                string root = Path.GetFullPath(projectRoot)
                    .TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
                // The separator is required after the root, so a sibling like C:\ProjectOld is not
                // taken as inside C:\Project.
                if (full.StartsWith(root + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
                {
                    return null;   // already inside the project root
                }
                var segments = full.Split(
                    new[] { Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar },
                    StringSplitOptions.RemoveEmptyEntries);
                foreach (var probe in AdoptedFolders)
                {
                    // Searched from the end, so the innermost matching chain wins.
                    for (int i = segments.Length - probe.Length - 2; i >= 0; i--)
                    {
                        bool match = true;
                        for (int k = 0; k < probe.Length && match; k++)
                        {
                            match = string.Equals(segments[i + k], probe[k], StringComparison.OrdinalIgnoreCase);
                        }
                        if (!match)
                        {
                            continue;
                        }
                        string target = root;
                        // The chain itself and everything after it are kept, so the target mirrors
                        // the path from the import folder down.
                        for (int k = i; k < segments.Length; k++)
                        {
                            target = Path.Combine(target, segments[k]);
                        }
                        return target;
                    }
                }
                return null;
            }
            catch (Exception ex) when (ex is ArgumentException
                or NotSupportedException or PathTooLongException)
            {
                return null;
            }
        }
    }
}
