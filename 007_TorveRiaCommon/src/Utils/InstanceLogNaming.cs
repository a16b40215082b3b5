using System;
using System.IO;
using System.Threading;

namespace TorveRia.Common.Utils
{
    /// <summary>
    /// Log names per instance of LightStream.exe: a second instance writes its logs
    /// under names carrying its PID (log.123.txt instead of log.txt), so that it does
    /// not overwrite the logs of the first instance.
    /// </summary>
    public static class InstanceLogNaming
    {
        /// <summary>
        /// Mutex held by the first instance; a second instance finds it already existing.
        /// </summary>
        public const string PrimaryMutexName = "MyUniqueWpfMutexName";

        /// <summary>
        /// Determines and caches whether this process is a secondary instance.
        /// </summary>
        public static void Probe()
        {
            // Reading the property once stores the answer, so later calls return it even after the
            // mutex state changes.
            _ = IsSecondaryInstance;
        }

        /// <summary>
        /// The log path for this instance: unchanged for the first instance,
        /// with the PID suffix for a second one.
        /// </summary>
        public static string ForInstance(string path)
        {
            if (!IsSecondaryInstance)
            {
                return path;
            }
            return WithInstanceSuffix(path, Environment.ProcessId);
        }

        /// <summary>
        /// Cached result; null until determined.
        /// </summary>
        private static bool? _secondary;

        private static readonly object Gate = new object();

        public static bool IsSecondaryInstance
        {
            get
            {
                lock (Gate)
                {
                    // Decided once under the lock, so concurrent first calls give one answer.
                    _secondary ??= OtherInstanceHolds(PrimaryMutexName);
                    return _secondary.Value;
                }
            }
        }

        /// <summary>
        /// Inserts the PID before the extension; an empty path is returned as it is.
        /// </summary>
        public static string WithInstanceSuffix(string path, int processId)
        {
            if (string.IsNullOrEmpty(path))
            {
                return path;
            }
            string dir = Path.GetDirectoryName(path);
            string file = Path.GetFileNameWithoutExtension(path)
                + "." + processId.ToString() + Path.GetExtension(path);
            return string.IsNullOrEmpty(dir) ? file : Path.Combine(dir, file);
        }

        /// <summary>
        /// True if the named mutex already exists.
        /// </summary>
        internal static bool OtherInstanceHolds(string mutexName)
        {
            try
            {
                if (Mutex.TryOpenExisting(mutexName, out Mutex held))
                {
                    // Only checks existence; the handle is released at once and the mutex is not
                    // held.
                    held.Dispose();
                    return true;
                }
            }
            catch (UnauthorizedAccessException)
            {
                // The mutex exists but cannot be opened.
                return true;
            }
            catch
            {
                // Any other failure counts as no other instance.
            }
            return false;
        }

        internal static void ResetForTests()
        {
            lock (Gate)
            {
                _secondary = null;
            }
        }
    }
}
