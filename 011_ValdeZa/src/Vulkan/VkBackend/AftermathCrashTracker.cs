/*
 * Turns on GPU crash dumps for Vulkan through the Aftermath native library and writes what it
 * reports to disk. EnableIfAvailable creates a single process-wide instance under a lock,
 * registers four native callbacks, and marks the instance Initialized only if the native call
 * succeeds. At crash time, native code calls the callbacks: dump and shader-debug blobs are copied
 * into managed arrays and written to numbered files, description pairs are added, and markers
 * recorded with RegisterMarker are resolved. WaitForDump polls until dump processing ends, and
 * Dispose turns dumps off and clears the singleton.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;
using NLog;

namespace ValdeZa.Vulkan.VkBackend
{
    internal sealed class AftermathCrashTracker : IDisposable
    {
        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();
        private static readonly object s_initLock = new();
        /// <summary>
        /// Kept in static fields so the garbage collector cannot collect the delegates while native
        /// code still holds pointers to them.
        /// </summary>
        private static AftermathInterop.GpuCrashDumpCb? s_crashDumpCb;
        private static AftermathInterop.ShaderDebugInfoCb? s_shaderDebugCb;
        private static AftermathInterop.GpuCrashDumpDescriptionCb? s_descriptionCb;
        private static AftermathInterop.ResolveMarkerCb? s_resolveMarkerCb;
        private static AftermathCrashTracker? s_instance;

        private readonly string _dumpDir;
        /// <summary>
        /// Local start time of enabling. It is put into every file name and into the crash
        /// description so files from one session can be grouped.
        /// </summary>
        private readonly string _sessionTag;
        /// <summary>
        /// Makes file writes and pruning one at a time, even when callbacks arrive on different
        /// native threads.
        /// </summary>
        private readonly object _fileIoLock = new();
        /// <summary>
        /// Maps each marker pointer handed to the GPU to its byte length including the terminating
        /// NUL. OnResolveMarker needs this because native code only gives back the pointer.
        /// </summary>
        private readonly ConcurrentDictionary<IntPtr, int> _markerPtrToByteLen = new();
        /// <summary>
        /// Incremented atomically, so callbacks running at the same time never reuse a file number.
        /// </summary>
        private int _dumpCounter;
        private int _shaderDebugCounter;

        /// <summary>
        /// Optional extra text, read at crash time. Null or empty text is left out of the
        /// description.
        /// </summary>
        public System.Func<string?>? DescriptionProvider { get; set; }

        public bool Initialized { get; private set; }

        public static AftermathCrashTracker? Instance => s_instance;

        private AftermathCrashTracker(string dumpDir, string sessionTag)
        {
            _dumpDir = dumpDir;
            _sessionTag = sessionTag;
        }

        /// <summary>
        /// Returns the first candidate directory that can be created or already exists. Returns
        /// null, which disables dumps, when none works.
        /// </summary>
        private static string? ResolveDumpDir()
        {
            string[] candidates =
            {
                TorveRia.Common.Utils.LsAppFolders.CrashDumps
            };

            foreach (string candidate in candidates)
            {
                try
                {
                    Directory.CreateDirectory(candidate);
                    return candidate;
                }
                catch (Exception ex)
                {
                    Logger.Warn($"Aftermath: dump directory {candidate} unusable — {ex.Message}");
                }
            }

            Logger.Warn("Aftermath: no writable dump directory — crash dumps disabled");
            return null;
        }

        /// <summary>
        /// Idempotent: after one success, later calls return the same instance without enabling
        /// again. A failed attempt leaves nothing stored, so a later call tries again from scratch.
        /// </summary>
        public static AftermathCrashTracker? EnableIfAvailable()
        {
            lock (s_initLock)
            {
                if (s_instance != null)
                    return s_instance;

                if (!AftermathInterop.IsAvailable)
                {
                    Logger.Warn("Aftermath: GFSDK_Aftermath_Lib.x64.dll not found or driver rejected — crash dumps disabled");
                    return null;
                }

                string? dumpDir = ResolveDumpDir();
                if (dumpDir == null)
                    return null;

                // Local-time tag accurate to the second, for example a file name like
                // crash_<tag>_001.
                string tag = DateTime.Now.ToString("yyyyMMdd_HHmmss");
                var tracker = new AftermathCrashTracker(dumpDir, tag);

                // The callbacks are stored before the native call so the delegates stay rooted for
                // as long as the library may call them.
                s_crashDumpCb = tracker.OnCrashDump;
                s_shaderDebugCb = tracker.OnShaderDebugInfo;
                s_descriptionCb = tracker.OnDescription;
                s_resolveMarkerCb = tracker.OnResolveMarker;

                // Debug-info callbacks are deferred, so shader debug info is delivered along with
                // the crash dump rather than when each shader is loaded.
                uint flags = (uint)AftermathInterop.FeatureFlags.DeferDebugInfoCallbacks;

                uint rc = AftermathInterop.EnableGpuCrashDumps(
                    AftermathInterop.API_Version,
                    (uint)AftermathInterop.WatchedApiFlags.Vulkan,
                    flags,
                    s_crashDumpCb,
                    s_shaderDebugCb,
                    s_descriptionCb,
                    s_resolveMarkerCb,
                    IntPtr.Zero);

                // On failure the delegate fields are cleared and no instance is stored.
                if (!AftermathInterop.Succeeded(rc))
                {
                    Logger.Error("Aftermath: EnableGpuCrashDumps failed with code 0x{Rc:X8}", rc);
                    s_crashDumpCb = null;
                    s_shaderDebugCb = null;
                    s_descriptionCb = null;
                    s_resolveMarkerCb = null;
                    return null;
                }

                // Set before publishing, so Instance never shows a tracker that has not finished
                // enabling.
                tracker.Initialized = true;
                s_instance = tracker;
                Logger.Info("Aftermath: ENABLED — crash dumps will be written to {Dir} (session {Tag})", dumpDir, tag);
                return tracker;
            }
        }

        /// <summary>
        /// Null pointers are ignored. Registering the same pointer again overwrites its length.
        /// </summary>
        public void RegisterMarker(IntPtr ansiPtr, int byteLengthIncludingNul)
        {
            if (ansiPtr == IntPtr.Zero)
                return;
            _markerPtrToByteLen[ansiPtr] = byteLengthIncludingNul;
        }

        /// <summary>
        /// Returns at once when not enabled, or when a status query fails. Otherwise it polls every
        /// 50 ms until the dump finishes, collecting fails, or the timeout passes.
        /// </summary>
        public void WaitForDump(int timeoutMs = 5000)
        {
            if (!Initialized)
                return;
            // Despite its name, this holds the start tick. The loop compares elapsed ticks against
            // timeoutMs.
            int deadline = Environment.TickCount;
            while (Environment.TickCount - deadline < timeoutMs)
            {
                uint rc = AftermathInterop.GetCrashDumpStatus(out AftermathInterop.CrashDumpStatus status);
                if (!AftermathInterop.Succeeded(rc))
                    return;
                if (status == AftermathInterop.CrashDumpStatus.Finished ||
                    status == AftermathInterop.CrashDumpStatus.CollectingDataFailed)
                {
                    Logger.Error("Aftermath: dump processing complete — status={Status}", status);
                    return;
                }
                Thread.Sleep(50);
            }
            Logger.Warn("Aftermath: WaitForDump timed out after {Timeout} ms — dump may be incomplete", timeoutMs);
        }

        // ---- callbacks (registered as static fields to keep delegate roots alive) ----

        private void OnCrashDump(IntPtr pDump, uint size, IntPtr _)
        {
            try
            {
                // The first dump is numbered 1, formatted as three digits:
                // crash_<tag>_001.nv-gpudmp.
                int n = Interlocked.Increment(ref _dumpCounter);
                string file = Path.Combine(_dumpDir, $"crash_{_sessionTag}_{n:D3}.nv-gpudmp");
                // The native buffer is copied before taking the lock, so the lock only covers disk
                // work.
                byte[] buf = new byte[size];
                Marshal.Copy(pDump, buf, 0, (int)size);
                lock (_fileIoLock)
                {
                    File.WriteAllBytes(file, buf);
                    // Pruning runs right after each write, inside the same lock, so it cannot race
                    // with another write.
                    var pruned = TorveRia.Common.Utils.CrashDumpStorage.PruneAftermath(_dumpDir, 5);
                    if (pruned.Count > 0)
                        Logger.Info("Aftermath: удалено старых файлов дампов: {Count}", pruned.Count);
                }
                Logger.Error("Aftermath: GPU crash dump saved → {File} ({Size} bytes)", file, size);
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "Aftermath: OnCrashDump failed");
            }
        }

        private void OnShaderDebugInfo(IntPtr pInfo, uint size, IntPtr _)
        {
            try
            {
                // Numbered separately from crash dumps, with four digits: shader_<tag>_0001.nvdbg.
                int n = Interlocked.Increment(ref _shaderDebugCounter);
                string file = Path.Combine(_dumpDir, $"shader_{_sessionTag}_{n:D4}.nvdbg");
                byte[] buf = new byte[size];
                Marshal.Copy(pInfo, buf, 0, (int)size);
                lock (_fileIoLock)
                {
                    File.WriteAllBytes(file, buf);
                }
                Logger.Info("Aftermath: Shader debug info saved → {File} ({Size} bytes)", file, size);
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "Aftermath: OnShaderDebugInfo failed");
            }
        }

        private void OnDescription(AftermathInterop.AddDescriptionFn addValue, IntPtr _)
        {
            try
            {
                // Falls back to "unknown" when there is no entry assembly or it has no version.
                string appVersion = Assembly.GetEntryAssembly()?.GetName().Version?.ToString() ?? "unknown";
                addValue((uint)AftermathInterop.DescriptionKey.ApplicationName, "LightStream");
                addValue((uint)AftermathInterop.DescriptionKey.ApplicationVersion, appVersion);
                // The session tag goes under the first user-defined key so the description matches
                // the dump file names.
                addValue((uint)AftermathInterop.DescriptionKey.UserDefined,
                         "session=" + _sessionTag);
                var providerDesc = DescriptionProvider?.Invoke();
                if (!string.IsNullOrEmpty(providerDesc))
                    addValue((uint)AftermathInterop.DescriptionKey.UserDefined + 1u,
                             providerDesc!);
            }
            catch (Exception ex)
            {
                Logger.Warn(ex, "Aftermath: OnDescription failed");
            }
        }

        private void OnResolveMarker(IntPtr pMarkerData, uint markerDataSize, IntPtr _, AftermathInterop.ResolveMarkerFn resolveFn)
        {
            try
            {
                if (pMarkerData == IntPtr.Zero)
                    return;
                // Only markers recorded through RegisterMarker are resolved. Unknown pointers
                // leave resolveFn uncalled. The length passed excludes the NUL, so a 5-byte entry
                // resolves as 4 bytes, and a zero length clamps to 0.
                if (_markerPtrToByteLen.TryGetValue(pMarkerData, out int byteLen))
                    resolveFn(pMarkerData, (uint)Math.Max(0, byteLen - 1));
            }
            catch (Exception ex)
            {
                Logger.Warn(ex, "Aftermath: OnResolveMarker failed");
            }
        }

        /// <summary>
        /// Takes the same lock as enabling, and runs only once because Initialized is cleared
        /// first. A failed disable call is logged, not thrown.
        /// </summary>
        public void Dispose()
        {
            lock (s_initLock)
            {
                if (!Initialized)
                    return;
                Initialized = false;

                try
                {
                    uint rc = AftermathInterop.DisableGpuCrashDumps();
                    Logger.Info("Aftermath: DisableGpuCrashDumps returned 0x{Rc:X8}", rc);
                }
                catch (Exception ex)
                {
                    Logger.Warn(ex, "Aftermath: DisableGpuCrashDumps threw");
                }

                // Clears the singleton only if it still points at this object, so disposing a
                // stale tracker cannot remove a newer one.
                if (ReferenceEquals(s_instance, this))
                    s_instance = null;
            }
        }
    }
}
