using System.Runtime.InteropServices;

namespace ValdeZa.Vulkan.VkBackend.Fsr3;

internal static unsafe partial class FfxApi
{
    private static delegate* unmanaged[Cdecl]<nint*, Header*, void*, uint> _createContext;
    private static delegate* unmanaged[Cdecl]<nint*, void*, uint> _destroyContext;
    private static delegate* unmanaged[Cdecl]<nint*, Header*, uint> _query;
    private static delegate* unmanaged[Cdecl]<nint*, Header*, uint> _dispatch;

    /// <summary>
    /// Resolves the FidelityFX API entry points (ffxCreateContext, ffxDestroyContext, ffxQuery,
    /// ffxDispatch) in the loaded library and the Vulkan loader's vkGetDeviceProcAddr; false, with
    /// nothing kept, when one is missing.
    /// </summary>
    private static bool Bind(nint library)
    {
        if (!NativeLibrary.TryGetExport(library, "ffxCreateContext", out var create)
            || !NativeLibrary.TryGetExport(library, "ffxDestroyContext", out var destroy)
            || !NativeLibrary.TryGetExport(library, "ffxQuery", out var query)
            || !NativeLibrary.TryGetExport(library, "ffxDispatch", out var dispatch))
        {
            _loadError = "amd_fidelityfx_vk: FidelityFX API exports missing";
            return false;
        }
        nint vulkan = 0;
        nint procAddr = 0;
        foreach (var name in new[] { "vulkan-1", "libvulkan.so.1" })
            if (NativeLibrary.TryLoad(name, out vulkan) && NativeLibrary.TryGetExport(vulkan, "vkGetDeviceProcAddr", out procAddr))
                break;
        if (procAddr == 0)
        {
            _loadError = "amd_fidelityfx_vk: vkGetDeviceProcAddr not found";
            return false;
        }
        _createContext = (delegate* unmanaged[Cdecl]<nint*, Header*, void*, uint>)create;
        _destroyContext = (delegate* unmanaged[Cdecl]<nint*, void*, uint>)destroy;
        _query = (delegate* unmanaged[Cdecl]<nint*, Header*, uint>)query;
        _dispatch = (delegate* unmanaged[Cdecl]<nint*, Header*, uint>)dispatch;
        _vkGetDeviceProcAddr = procAddr;
        return true;
    }

    internal static nint VkGetDeviceProcAddr => _vkGetDeviceProcAddr;

    /// <summary>The library's message callback: <see cref="OnMessage"/>.</summary>
    internal static nint MessageCallback => (nint)(delegate* unmanaged[Cdecl]<uint, char*, void>)&OnMessage;

    private static void RequireBound()
    {
        if (_dispatch == null) throw new InvalidOperationException("FidelityFX API is not loaded");
    }

    internal static uint CreateContext(ref nint context, Header* desc)
    {
        RequireBound();
        fixed (nint* c = &context) return _createContext(c, desc, null);
    }

    internal static uint DestroyContext(ref nint context)
    {
        RequireBound();
        fixed (nint* c = &context) return _destroyContext(c, null);
    }

    internal static uint Query(ref nint context, Header* desc)
    {
        RequireBound();
        fixed (nint* c = &context) return _query(c, desc);
    }

    internal static uint Dispatch(ref nint context, Header* desc)
    {
        RequireBound();
        fixed (nint* c = &context) return _dispatch(c, desc);
    }

    /// <summary>A texture as an FFX resource: read-only (usage 0) in the compute-read state, or as unordered access (usage 2).</summary>
    internal static Resource Texture2D(ulong vkImage, uint format, int width, int height, uint usage = 0u) =>
        Texture2D(vkImage, format, width, height, usage, usage == 2u ? ResourceStateUnorderedAccess : ResourceStateComputeRead);

    private const uint ResourceStateUnorderedAccess = 1u << 0;
    private const uint ResourceStateComputeRead = 1u << 1;
}
