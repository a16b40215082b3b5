using System;
using System.Runtime.InteropServices;

namespace ValdeZa.Vulkan.VkBackend
{
    /// <summary>
    /// Pre-flight probe for the Vulkan loader on the current machine.
    ///
    /// Attempts to load the Vulkan loader library (<c>vulkan-1.dll</c>)
    /// before any Silk.NET Vulkan call is made, so that a missing or broken
    /// loader turns into a clear failure reason instead of an exception
    /// deep inside the binding.
    ///
    /// The probe is cheap and side-effect-free: it loads and immediately
    /// frees the library.
    /// </summary>
    public static class VulkanRuntimeProbe
    {
        /// <summary>
        /// Logs each load attempt that throws, instead of failing the probe on the first one.
        /// </summary>
        private static readonly NLog.Logger Logger =
            NLog.LogManager.GetCurrentClassLogger();

        private static readonly string[] LoaderNames = new string[]
        {
            "vulkan-1.dll",         // Windows
            "vulkan-1",             // Catch the no-extension form some shells use
        };

        /// <summary>
        /// True when the Vulkan loader is reachable on this machine.
        /// Populates <paramref name="detail"/> with the loader filename on
        /// success or a human-readable failure reason on failure.
        /// </summary>
        public static bool IsRuntimeAvailable(out string detail)
        {
            foreach (string candidate in LoaderNames)
            {
                try
                {
                    // TryLoad returns false for a missing library; the catch covers inputs that
                    // still throw.
                    if (NativeLibrary.TryLoad(candidate, out var handle))
                    {
                        // The handle is freed at once, so the probe leaves the library loaded no
                        // longer than needed.
                        if (handle != IntPtr.Zero) NativeLibrary.Free(handle);
                        detail = candidate;
                        return true;
                    }
                }
                catch (Exception ex)
                {
                    Logger.Warn(ex,
                        "VulkanRuntimeProbe: TryLoad('{Name}') threw", candidate);
                }
            }
            // Reached only when every candidate failed; the text names the Windows loader.
            detail = "vulkan-1.dll not found — Vulkan runtime / GPU driver " +
                     "missing or outdated";
            return false;
        }
    }
}
