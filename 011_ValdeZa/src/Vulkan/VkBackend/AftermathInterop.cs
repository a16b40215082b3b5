/*
 * P/Invoke bindings to the Aftermath GPU crash-dump library, together with the delegate shapes,
 * enums and Vulkan structure its callers use. IsAvailable loads the DLL once with LoadLibraryW and
 * caches the answer. The other entry points are cdecl imports that return uint result codes, which
 * callers check with Succeeded.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using NLog;

namespace ValdeZa.Vulkan.VkBackend
{
    internal static class AftermathInterop
    {
        public const uint API_Version = 0x21Au;
        private const string Dll = "GFSDK_Aftermath_Lib.x64.dll";
        private static readonly NLog.Logger Logger = LogManager.GetCurrentClassLogger();

        public const uint Result_Success       = 0x00000001;
        public const uint Result_NotAvailable  = 0x00000002;
        /// <summary>
        /// The high 12 bits that mark a failure result. Succeeded compares against these bits.
        /// </summary>
        public const uint Result_Fail_Mask     = 0xBAD00000;

        /// <summary>
        /// Vulkan device extension name, together with the structure type value used when chaining
        /// VkDeviceDiagnosticsConfigCreateInfoNV into device creation.
        /// </summary>
        public const string VK_NV_DEVICE_DIAGNOSTICS_CONFIG_EXTENSION_NAME = "VK_NV_device_diagnostics_config";
        public const int VK_STRUCTURE_TYPE_DEVICE_DIAGNOSTICS_CONFIG_CREATE_INFO_NV = 1000300001;

        /// <summary>
        /// Null until the first IsAvailable check, then fixed for the rest of the process.
        /// </summary>
        private static bool? _isAvailable;

        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode,
            EntryPoint = "LoadLibraryW")]
        // ReSharper disable once InconsistentNaming
        private static extern IntPtr Win_LoadLibrary(
            // ReSharper disable once InconsistentNaming
            [MarshalAs(UnmanagedType.LPWStr)] string lpFileName
        );

        [DllImport("kernel32.dll", SetLastError = true, ExactSpelling = false,
            EntryPoint = "GetLastError_")]
        // ReSharper disable once InconsistentNaming
        private static extern uint GetLastError_();

        [DllImport(Dll, EntryPoint = "GFSDK_Aftermath_EnableGpuCrashDumps", CallingConvention = CallingConvention.Cdecl)]
        public static extern uint EnableGpuCrashDumps(
            uint apiVersion,
            uint watchedApis,
            uint flags,
            GpuCrashDumpCb gpuCrashDumpCb,
            ShaderDebugInfoCb shaderDebugInfoCb,
            GpuCrashDumpDescriptionCb descriptionCb,
            ResolveMarkerCb resolveMarkerCb,
            IntPtr pUserData
        );

        [DllImport(Dll, EntryPoint = "GFSDK_Aftermath_DisableGpuCrashDumps", CallingConvention = CallingConvention.Cdecl)]
        public static extern uint DisableGpuCrashDumps();

        [DllImport(Dll, EntryPoint = "GFSDK_Aftermath_GetCrashDumpStatus", CallingConvention = CallingConvention.Cdecl)]
        public static extern uint GetCrashDumpStatus(out CrashDumpStatus status);

        /// <summary>
        /// Masks the top 12 bits and fails only on an exact match with the failure mask. For
        /// example, 0x00000001 succeeds and 0xBAD00001 fails.
        /// </summary>
        public static bool Succeeded(uint result) => (result & 0xFFF00000) != Result_Fail_Mask;

        public static bool IsAvailable
        {
            get
            {
                // A cached answer is returned without trying to load the DLL again.
                if (_isAvailable.HasValue) return _isAvailable.Value;
                // The full path is only logged. The load below uses the bare file name, so the
                // normal DLL search order decides what gets loaded.
                string fullPath = Path.Combine(System.AppContext.BaseDirectory, Dll);
                bool fileExists = File.Exists(fullPath);
                IntPtr h = Win_LoadLibrary(Dll);

                // On failure, the Win32 error and whether the file exists in the base directory
                // are logged, and false is cached.
                if (h == IntPtr.Zero)
                {
                    int err = Marshal.GetLastWin32Error();
                    Logger.Warn("Aftermath: LoadLibrary('{Dll}') failed Win32Error={Err}; existsAt='{Path}' exists={Exists}. BaseDir='{BaseDir}'. Aftermath disabled.",
                        Dll, err, fullPath, fileExists, System.AppContext.BaseDirectory);
                    _isAvailable = false;
                    return false;
                }

                Logger.Info("Aftermath: DLL loaded successfully from {Dll} (BaseDir={BaseDir})",
                    Dll, System.AppContext.BaseDirectory);
                _isAvailable = true;
                return true;
            }
        }

        /// <summary>
        /// Passed in by native code during the description callback. The value is marshalled as an
        /// ANSI C string.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        public delegate void AddDescriptionFn(uint key, [MarshalAs(UnmanagedType.LPStr)] string value);

        /// <summary>
        /// Status values reported by GetCrashDumpStatus. WaitForDump stops on Finished or
        /// CollectingDataFailed.
        /// </summary>
        public enum CrashDumpStatus : uint
        {
            NotStarted = 0,
            CollectingData = 1,
            CollectingDataFailed = 2,
            InvokingCallback = 3,
            Finished = 4,
            Unknown = 5,
        }

        /// <summary>
        /// Keys for description pairs. User-defined entries use UserDefined and the values counting
        /// up from it.
        /// </summary>
        public enum DescriptionKey : uint
        {
            ApplicationName = 1,
            ApplicationVersion = 2,
            UserDefined = 0x10000,
        }

        [Flags]
        public enum FeatureFlags : uint
        {
            Default = 0,
            DeferDebugInfoCallbacks = 1,
        }

        /// <summary>
        /// Callback delegate types. The instances passed to EnableGpuCrashDumps must stay
        /// referenced for as long as native code can call them.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        public delegate void GpuCrashDumpCb(IntPtr pGpuCrashDump, uint gpuCrashDumpSize, IntPtr pUserData);

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        public delegate void GpuCrashDumpDescriptionCb(AddDescriptionFn addValue, IntPtr pUserData);

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        public delegate void ResolveMarkerCb(IntPtr pMarkerData, uint markerDataSize, IntPtr pUserData, ResolveMarkerFn resolveMarker);

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        public delegate void ResolveMarkerFn(IntPtr pResolvedMarkerData, uint resolvedMarkerDataSize);

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        public delegate void ShaderDebugInfoCb(IntPtr pShaderDebugInfo, uint shaderDebugInfoSize, IntPtr pUserData);

        /// <summary>
        /// Fields in sType, pNext, flags order, the layout Vulkan expects for chained create-info
        /// structures. pNext points to the next structure in the chain or is null.
        /// </summary>
        public struct VkDeviceDiagnosticsConfigCreateInfoNV
        {
            public int sType;
            public unsafe void* pNext;
            public VkDeviceDiagnosticsConfigFlagsNV flags;
        }

        /// <summary>
        /// Single-bit flags, so they can be OR-ed together into flags.
        /// </summary>
        [Flags]
        public enum VkDeviceDiagnosticsConfigFlagsNV : uint
        {
            EnableShaderDebugInfo = 1,
            EnableResourceTracking = 2,
            EnableAutomaticCheckpoints = 4,
            EnableShaderErrorReporting = 8,
        }

        /// <summary>
        /// Which graphics APIs the library watches. The tracker passes only Vulkan.
        /// </summary>
        [Flags]
        public enum WatchedApiFlags : uint
        {
            None = 0,
            DX = 1,
            Vulkan = 2,
        }
    }
}
