/*
 * Reads NVIDIA GPU temperatures by loading NVML at runtime from the system directory or the NVSMI
 * folder, binding its exports as cdecl delegates and calling init once. Read returns the hottest
 * reading across all devices. It returns null if NVML never loaded or initialized, or if the
 * device count fails. Dispose shuts NVML down only after a successful init, frees the library, and
 * is also used by the constructor when loading or binding fails.
 */
using System.Runtime.InteropServices;

namespace TorveRia.Web.Services;

internal sealed class NvidiaTemperatureReader : IDisposable
{
    private nint _library;
    private bool _initialized;
    private NvmlCall? _shutdown;
    private DeviceCount? _count;
    private DeviceHandle? _handle;
    private DeviceTemperature? _temperature;

    public NvidiaTemperatureReader()
    {
        try
        {
            foreach (var candidate in new[]
            {
                Path.Combine(Environment.SystemDirectory, "nvml.dll"),
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
                    "NVIDIA Corporation", "NVSMI", "nvml.dll")
            })
            {
                // The first path that loads wins; a failed TryLoad leaves _library at zero, which
                // the check below relies on.
                if (NativeLibrary.TryLoad(candidate, out _library))
                    break;
            }
            if (_library == nint.Zero) return;

            var init = Export<NvmlCall>("nvmlInit_v2");
            _shutdown = Export<NvmlCall>("nvmlShutdown");
            _count = Export<DeviceCount>("nvmlDeviceGetCount_v2");
            _handle = Export<DeviceHandle>("nvmlDeviceGetHandleByIndex_v2");
            _temperature = Export<DeviceTemperature>("nvmlDeviceGetTemperature");
            // NVML reports success as 0, so any other init result leaves the reader permanently
            // returning null.
            _initialized = init() == 0;
        }
        catch (Exception exception) when (exception is DllNotFoundException or EntryPointNotFoundException or BadImageFormatException)
        {
            // A missing export or wrong-architecture library releases whatever was loaded and
            // leaves the reader uninitialized.
            Dispose();
        }
    }

    public double? Read()
    {
        if (!_initialized || _count is null || _handle is null || _temperature is null || _count(out var count) != 0)
            return null;

        double? hottest = null;
        for (uint index = 0; index < count; index++)
        {
            // Sensor 0 is NVML's GPU core sensor; devices whose handle or reading fails are
            // skipped, and readings above 150 are dropped.
            if (_handle(index, out var device) == 0
                && _temperature(device, 0, out var value) == 0
                && value <= 150)
            {
                // Readings of 60 then 72 leave 72; the first valid reading seeds the maximum.
                hottest = Math.Max(hottest ?? value, value);
            }
        }
        return hottest;
    }

    private T Export<T>(string name) where T : Delegate =>
        Marshal.GetDelegateForFunctionPointer<T>(NativeLibrary.GetExport(_library, name));

    public void Dispose()
    {
        // Safe to call twice: the flag and handle are reset, so a second call neither shuts down
        // nor frees again.
        if (_initialized) _shutdown?.Invoke();
        _initialized = false;
        if (_library != nint.Zero) NativeLibrary.Free(_library);
        _library = nint.Zero;
    }

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)] private delegate int NvmlCall();
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)] private delegate int DeviceCount(out uint count);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)] private delegate int DeviceHandle(uint index, out nint device);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)] private delegate int DeviceTemperature(nint device, uint sensor, out uint temperature);
}
