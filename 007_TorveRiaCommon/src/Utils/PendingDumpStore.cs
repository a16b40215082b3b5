/*
 * Finds the pending-dumps.txt journal, deletes it, and returns how many entries it held. The count
 * comes from UnsentCrashStore's line parser.
 */
using System;
using System.IO;

namespace TorveRia.Common.Utils
{
    // Legacy minidump journal. Entries written by older builds are dropped.
    public static class PendingDumpStore
    {
        /// <summary>
        /// This is ThreadStatic, so an override changes FilePath only on the thread that set it. A
        /// null value falls back to the Support folder under LsAppFolders.LocalRoot.
        /// </summary>
        [ThreadStatic]
        public static string DirectoryOverride;

        public static string FilePath => Path.Combine(
            DirectoryOverride ?? Path.Combine(LsAppFolders.LocalRoot, "Support"),
            "pending-dumps.txt");

        public static int DeleteLegacy()
        {
            try
            {
                var path = FilePath;
                if (!File.Exists(path))
                    return 0;
                // ReadFile skips malformed lines and entries older than UnsentCrashStore.MaxAge,
                // and keeps at most MaxCount entries. The result can therefore be lower than the
                // number of lines. Any exception, including from Delete, returns 0.
                var count = UnsentCrashStore.ReadFile(path).Count;
                File.Delete(path);
                return count;
            }
            catch (Exception)
            {
                return 0;
            }
        }
    }
}
