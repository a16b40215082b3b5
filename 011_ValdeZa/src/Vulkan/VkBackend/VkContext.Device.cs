/*
 * Creates the Vulkan instance and logical device, turning on only the extensions the loader and
 * device report, and holds device-level helpers for the adapter LUID, device-fault reports,
 * device-local buffers and memory budgets. CreateInstance must run first: it loads the surface
 * wrapper, and CreateLogicalDevice asks for a swapchain only when that wrapper exists.
 * CreateLogicalDevice also depends on _physicalDevice already being chosen and fills the queue,
 * feature and extension flags the other members read. Optional features are linked into one pNext
 * chain whose makeup depends on which extensions were enabled.
 */
using System.Runtime.InteropServices;
using System.Text;
using Silk.NET.Core;
using Silk.NET.Core.Native;
using Silk.NET.Vulkan;
using Silk.NET.Vulkan.Extensions.EXT;
using Silk.NET.Vulkan.Extensions.KHR;
using Buffer = Silk.NET.Vulkan.Buffer;

namespace ValdeZa.Vulkan.VkBackend;

/// <summary>
/// Instance and device creation. Every extension past the core is optional: the window-system
/// extensions (no Win32 surface off Windows, so no swapchain: offscreen rendering only), debug
/// utils, memory budget, device fault, NV checkpoints, Win32 external memory and ray query.
/// </summary>
public sealed partial class VkContext
{
    /// <summary>The largest point size the device rasterises.</summary>
    internal unsafe float MaxPointSize => _deviceProperties.Limits.PointSizeRange[1];

    /// <summary>
    /// Enabled only when LS_VK_VALIDATION is exactly "1" and the loader lists this layer.
    /// </summary>
    private const string ValidationLayerName = "VK_LAYER_KHRONOS_validation";
    /// <summary>
    /// Requested only when the device lists it; InitNvCheckpoints then runs after device creation.
    /// </summary>
    private const string NvCheckpointsExtensionName = "VK_NV_device_diagnostic_checkpoints";

    private unsafe void CreateInstance()
    {
        // Only names the loader lists are requested, so instance creation never fails over a
        // missing optional extension; absent ones just drop out of the list.
        var available = InstanceExtensionNames();
        var wanted = new List<string>();
        foreach (var name in new[] { KhrSurface.ExtensionName, KhrWin32Surface.ExtensionName, ExtDebugUtils.ExtensionName,
                     "VK_KHR_get_physical_device_properties2", "VK_KHR_external_memory_capabilities" })
            if (available.Contains(name)) wanted.Add(name);

        var layers = new List<string>();
        if (Environment.GetEnvironmentVariable("LS_VK_VALIDATION") == "1" && InstanceLayerNames().Contains(ValidationLayerName))
            layers.Add(ValidationLayerName);

        // One string serves as both application and engine name; all three unmanaged allocations
        // are freed in finally whether or not CreateInstance succeeds.
        var appName = (byte*)SilkMarshal.StringToPtr("TorveRia");
        var extPtr = (byte**)SilkMarshal.StringArrayToPtr(wanted);
        var layerPtr = (byte**)SilkMarshal.StringArrayToPtr(layers);
        try
        {
            // Asks for API 1.3, which CreateLogicalDevice relies on when it chains
            // Vulkan12Features and calls GetPhysicalDeviceFeatures2 as core functions.
            var appInfo = new ApplicationInfo
            {
                SType = StructureType.ApplicationInfo,
                PApplicationName = appName,
                ApplicationVersion = new Version32(1, 0, 0),
                PEngineName = appName,
                EngineVersion = new Version32(1, 0, 0),
                ApiVersion = Vk.Version13
            };
            var info = new InstanceCreateInfo
            {
                SType = StructureType.InstanceCreateInfo,
                PApplicationInfo = &appInfo,
                EnabledExtensionCount = (uint)wanted.Count,
                PpEnabledExtensionNames = extPtr,
                EnabledLayerCount = (uint)layers.Count,
                PpEnabledLayerNames = layerPtr
            };
            var result = _vk.CreateInstance(&info, null, out _instance);
            if (result != Result.Success)
                throw new InvalidOperationException($"Failed to create Vulkan instance: {result}");
        }
        finally
        {
            SilkMarshal.Free((nint)appName);
            SilkMarshal.Free((nint)extPtr);
            SilkMarshal.Free((nint)layerPtr);
        }
        // Later instance-level calls through _vk are loaded against this instance.
        _vk.CurrentInstance = _instance;
        Logger.Info("Vulkan instance created, extensions: {Ext}, layers: {Layers}", string.Join(", ", wanted), string.Join(", ", layers));

        // Each wrapper is loaded only if its extension was both listed and enabled; otherwise the
        // field stays null, and a null _khrSurface keeps the swapchain extension off the device.
        if (wanted.Contains(KhrSurface.ExtensionName) && _vk.TryGetInstanceExtension(_instance, out KhrSurface surface))
            _khrSurface = surface;
        if (wanted.Contains(KhrWin32Surface.ExtensionName) && _vk.TryGetInstanceExtension(_instance, out KhrWin32Surface win32))
            _khrWin32Surface = win32;
        if (wanted.Contains(ExtDebugUtils.ExtensionName) && _vk.TryGetInstanceExtension(_instance, out ExtDebugUtils debugUtils))
        {
            _extDebugUtils = debugUtils;
            // Warnings and errors of the general, validation and performance types go to
            // VulkanDebugCallback; a failed messenger create leaves _debugMessenger zero instead
            // of throwing.
            var messengerInfo = new DebugUtilsMessengerCreateInfoEXT
            {
                SType = StructureType.DebugUtilsMessengerCreateInfoExt,
                MessageSeverity = DebugUtilsMessageSeverityFlagsEXT.WarningBitExt | DebugUtilsMessageSeverityFlagsEXT.ErrorBitExt,
                MessageType = DebugUtilsMessageTypeFlagsEXT.GeneralBitExt | DebugUtilsMessageTypeFlagsEXT.ValidationBitExt
                              | DebugUtilsMessageTypeFlagsEXT.PerformanceBitExt,
                PfnUserCallback = (PfnDebugUtilsMessengerCallbackEXT)VulkanDebugCallback
            };
            if (debugUtils.CreateDebugUtilsMessenger(_instance, &messengerInfo, null, out _debugMessenger) != Result.Success)
                _debugMessenger = default;
        }
    }

    /// <summary>
    /// Standard two-call enumeration: the first call fills only the count, the second fills an
    /// array of that size; a set makes the later Contains checks cheap.
    /// </summary>
    private unsafe HashSet<string> InstanceExtensionNames()
    {
        uint count = 0;
        _vk.EnumerateInstanceExtensionProperties((byte*)null, &count, null);
        var props = new ExtensionProperties[count];
        fixed (ExtensionProperties* p = props) _vk.EnumerateInstanceExtensionProperties((byte*)null, &count, p);
        return props.Select(e => SilkMarshal.PtrToString((nint)e.ExtensionName)!).ToHashSet();
    }

    private unsafe HashSet<string> InstanceLayerNames()
    {
        uint count = 0;
        _vk.EnumerateInstanceLayerProperties(&count, null);
        var props = new LayerProperties[count];
        fixed (LayerProperties* p = props) _vk.EnumerateInstanceLayerProperties(&count, p);
        return props.Select(l => SilkMarshal.PtrToString((nint)l.LayerName)!).ToHashSet();
    }

    /// <summary>
    /// Reads _physicalDevice, so it only gives a useful answer after the physical device is chosen.
    /// </summary>
    private unsafe HashSet<string> DeviceExtensionNames()
    {
        uint count = 0;
        _vk.EnumerateDeviceExtensionProperties(_physicalDevice, (byte*)null, &count, null);
        var props = new ExtensionProperties[count];
        fixed (ExtensionProperties* p = props) _vk.EnumerateDeviceExtensionProperties(_physicalDevice, (byte*)null, &count, p);
        return props.Select(e => SilkMarshal.PtrToString((nint)e.ExtensionName)!).ToHashSet();
    }

    /// <summary>
    /// One graphics queue (also used for compute and presentation), every core feature the device
    /// has, and the optional extensions that it offers.
    /// </summary>
    private unsafe void CreateLogicalDevice()
    {
        // Two-call query for the queue families, then the first family with both graphics and
        // compute is taken for graphics, compute and present alike.
        uint familyCount = 0;
        _vk.GetPhysicalDeviceQueueFamilyProperties(_physicalDevice, &familyCount, null);
        var families = new QueueFamilyProperties[familyCount];
        fixed (QueueFamilyProperties* p = families) _vk.GetPhysicalDeviceQueueFamilyProperties(_physicalDevice, &familyCount, p);
        int graphics = Array.FindIndex(families, f => (f.QueueFlags & QueueFlags.GraphicsBit) != 0 && (f.QueueFlags & QueueFlags.ComputeBit) != 0);
        if (graphics < 0)
            throw new InvalidOperationException("No Vulkan queue family with graphics and compute");
        _graphicsQueueFamily = _computeQueueFamily = _presentQueueFamily = (uint)graphics;
        // The timestamp bit count of the chosen family is stored, since timestamps written on this
        // queue are only valid in those bits.
        _graphicsQueueTimestampValidBits = families[graphics].TimestampValidBits;

        // The same struct returned here is passed as PEnabledFeatures, so every core feature the
        // device reports is turned on apart from the one switched off below.
        _vk.GetPhysicalDeviceFeatures(_physicalDevice, out var features);
        _samplerAnisotropySupported = features.SamplerAnisotropy;
        _wideLinesSupported = features.WideLines;
        _largePointsSupported = features.LargePoints;
        _fillModeNonSolidSupported = features.FillModeNonSolid;
        _multiDrawIndirectSupported = features.MultiDrawIndirect;
        // Robust buffer access only costs speed; the renderer keeps its reads in range itself.
        features.RobustBufferAccess = false;

        var available = DeviceExtensionNames();
        var wanted = new List<string>();
        // Adds a name only when the device lists it.
        void Want(string name) { if (available.Contains(name)) wanted.Add(name); }
        // The swapchain is only wanted when the instance loaded the surface extension.
        if (_khrSurface is not null) Want(KhrSwapchain.ExtensionName);
        Want(MemoryBudgetExtensionName);
        Want(VK_EXT_DEVICE_FAULT_EXTENSION_NAME);
        Want(NvCheckpointsExtensionName);
        if (OperatingSystem.IsWindows())
        {
            Want("VK_KHR_external_memory");
            Want("VK_KHR_external_memory_win32");
        }

        // Ray query needs acceleration structures, deferred host operations and buffer device addresses
        // (core in 1.2); a crash guard can block it for a driver that crashed with it before.
        bool rayQueryAvailable = available.Contains("VK_KHR_ray_query") && available.Contains(KhrAccelerationStructure.ExtensionName)
                                 && available.Contains(KhrDeferredHostOperations.ExtensionName);
        // The guard only counts when ray query is available and the environment does not force it;
        // it then looks for a recorded earlier crash under RayQueryGuardKey.
        _rayQueryBlockedByGuard = rayQueryAvailable && !RayQueryCrashGuard.ForcedByEnv
                                  && RayQueryCrashGuard.CrashedBefore(RayQueryCrashGuard.DefaultDirectory, RayQueryGuardKey);
        // Setting LS_DISABLE_RAY_QUERY to "1" turns ray query off even on a device that supports
        // it.
        bool rayQuery = rayQueryAvailable && !_rayQueryBlockedByGuard && Environment.GetEnvironmentVariable("LS_DISABLE_RAY_QUERY") != "1";
        if (rayQuery)
        {
            wanted.Add(KhrAccelerationStructure.ExtensionName);
            wanted.Add("VK_KHR_ray_query");
            wanted.Add(KhrDeferredHostOperations.ExtensionName);
        }

        // Queries the Vulkan 1.2 features through GetPhysicalDeviceFeatures2, then enables only
        // those the device reported; buffer device addresses are enabled only together with ray
        // query.
        var features12 = new PhysicalDeviceVulkan12Features { SType = StructureType.PhysicalDeviceVulkan12Features };
        var query12 = new PhysicalDeviceFeatures2 { SType = StructureType.PhysicalDeviceFeatures2, PNext = &features12 };
        _vk.GetPhysicalDeviceFeatures2(_physicalDevice, &query12);
        var enabled12 = new PhysicalDeviceVulkan12Features
        {
            SType = StructureType.PhysicalDeviceVulkan12Features,
            BufferDeviceAddress = rayQuery && features12.BufferDeviceAddress,
            ScalarBlockLayout = features12.ScalarBlockLayout,
            ShaderSampledImageArrayNonUniformIndexing = features12.ShaderSampledImageArrayNonUniformIndexing,
            RuntimeDescriptorArray = features12.RuntimeDescriptorArray,
            DescriptorIndexing = features12.DescriptorIndexing,
            HostQueryReset = features12.HostQueryReset,
        };
        // Both structs set their feature to true, but they reach the device only when linked into
        // the chain below, which happens only when ray query is on.
        var accel = new PhysicalDeviceAccelerationStructureFeaturesKHR
        {
            SType = StructureType.PhysicalDeviceAccelerationStructureFeaturesKhr,
            AccelerationStructure = true
        };
        var rq = new PhysicalDeviceRayQueryFeaturesKHR
        {
            SType = StructureType.PhysicalDeviceRayQueryFeaturesKhr,
            RayQuery = true,
            PNext = &accel
        };
        var fault = new PhysicalDeviceFaultFeaturesEXT
        {
            SType = StructureType.PhysicalDeviceFaultFeaturesExt,
            DeviceFault = true
        };
        // The chain is built back to front: with ray query and device fault both on it runs
        // enabled12 → fault → rq → accel; with neither, enabled12.PNext stays null.
        void* chain = null;
        if (rayQuery) { accel.PNext = chain; chain = &rq; }
        if (wanted.Contains(VK_EXT_DEVICE_FAULT_EXTENSION_NAME)) { fault.PNext = chain; chain = &fault; }
        enabled12.PNext = chain;

        // One queue at priority 1.0; the local's address only has to stay valid during
        // CreateDevice.
        float priority = 1f;
        var queueInfo = new DeviceQueueCreateInfo
        {
            SType = StructureType.DeviceQueueCreateInfo,
            QueueFamilyIndex = (uint)graphics,
            QueueCount = 1,
            PQueuePriorities = &priority
        };
        // The extension name array is freed in finally, after CreateDevice has read it.
        var extPtr = (byte**)SilkMarshal.StringArrayToPtr(wanted);
        try
        {
            var info = new DeviceCreateInfo
            {
                SType = StructureType.DeviceCreateInfo,
                PNext = &enabled12,
                QueueCreateInfoCount = 1,
                PQueueCreateInfos = &queueInfo,
                PEnabledFeatures = &features,
                EnabledExtensionCount = (uint)wanted.Count,
                PpEnabledExtensionNames = extPtr
            };
            var result = _vk.CreateDevice(_physicalDevice, &info, null, out _device);
            if (result != Result.Success)
                throw new InvalidOperationException($"Failed to create Vulkan device: {result}");
        }
        finally
        {
            SilkMarshal.Free((nint)extPtr);
        }
        // Later device-level calls through _vk are loaded against this device.
        _vk.CurrentDevice = _device;
        _vk.GetDeviceQueue(_device, (uint)graphics, 0, out _graphicsQueue);
        // Compute and present share the one graphics queue, matching the single family chosen
        // above.
        _computeQueue = _presentQueue = _graphicsQueue;

        // Wrappers and support flags are set only for extensions actually enabled and loaded, so
        // the rest of the context can test them without checking the device again.
        if (wanted.Contains(KhrSwapchain.ExtensionName) && _vk.TryGetDeviceExtension(_instance, _device, out KhrSwapchain swapchain))
            _khrSwapchain = swapchain;
        _memoryBudgetSupported = wanted.Contains(MemoryBudgetExtensionName);
        if (wanted.Contains("VK_KHR_external_memory_win32") && _vk.TryGetDeviceExtension(_instance, _device, out KhrExternalMemoryWin32 extMem))
        {
            _khrExternalMemoryWin32 = extMem;
            _externalMemoryWin32Supported = true;
        }
        // Ray query counts as supported only when the acceleration-structure wrapper also loads.
        if (rayQuery && _vk.TryGetDeviceExtension(_instance, _device, out KhrAccelerationStructure accelExt))
        {
            _khrAccelerationStructure = accelExt;
            _rayQuerySupported = true;
        }
        if (wanted.Contains(VK_EXT_DEVICE_FAULT_EXTENSION_NAME)) InitDeviceFault();
        if (wanted.Contains(NvCheckpointsExtensionName)) InitNvCheckpoints();
        // The pipeline library path and pipeline statistics are not switched on by this build.
        _graphicsPipelineLibrarySupported = false;
        _pipelineStatisticsEnabled = false;
        // The pipeline cache is only reused under the same set of device features.
        _pipelineCacheConfigKey = $"rq={(_rayQuerySupported ? 1 : 0)};gpl=0;stats=0;wide={(_wideLinesSupported ? 1 : 0)};" +
                                  $"points={(_largePointsSupported ? 1 : 0)};aniso={(_samplerAnisotropySupported ? 1 : 0)}";
        Logger.Info("Vulkan device created: queue family {Family}, extensions: {Ext}, ray query: {RayQuery}{Blocked}",
            graphics, string.Join(", ", wanted), _rayQuerySupported, _rayQueryBlockedByGuard ? " (blocked by crash guard)" : "");
    }

    /// <summary>The adapter's LUID (Windows: matches the DXGI adapter), when the driver reports one.</summary>
    private unsafe void QueryAdapterLuid()
    {
        // The ID properties come through a Properties2 chain; the eight LUID bytes are read as one
        // Int64 in machine byte order, and 0 is stored when the driver marks the LUID invalid.
        var idProps = new PhysicalDeviceIDProperties { SType = StructureType.PhysicalDeviceIDProperties };
        var props2 = new PhysicalDeviceProperties2 { SType = StructureType.PhysicalDeviceProperties2, PNext = &idProps };
        _vk.GetPhysicalDeviceProperties2(_physicalDevice, &props2);
        _adapterLuidValid = idProps.DeviceLuidvalid;
        _adapterLuid = _adapterLuidValid ? BitConverter.ToInt64(new ReadOnlySpan<byte>(idProps.DeviceLuid, 8)) : 0;
    }

    /// <summary>Logs what VK_EXT_device_fault reports about a lost device and keeps a summary for the loss report.</summary>
    private unsafe void DumpDeviceFault(string reason)
    {
        // Does nothing unless the fault extension was enabled and its function pointer loaded.
        if (!_deviceFaultEnabled || _pfnGetDeviceFaultInfoEXT is null) return;
        var counts = new DeviceFaultCountsEXT { SType = VK_STRUCTURE_TYPE_DEVICE_FAULT_COUNTS_EXT };
        // The first call with no info struct only fills the counts; Incomplete is accepted as well
        // as Success.
        var result = _pfnGetDeviceFaultInfoEXT(_device, &counts, null);
        if (result != Result.Success && result != Result.Incomplete)
        {
            LastDeviceFaultSummary = $"vkGetDeviceFaultInfoEXT: {result}";
            Logger.Warn("VK_EXT_device_fault: counts query failed ({Result}) — {Reason}", result, reason);
            return;
        }
        var addresses = new DeviceFaultAddressInfoEXT[counts.AddressInfoCount];
        var vendors = new DeviceFaultVendorInfoEXT[counts.VendorInfoCount];
        // The size is zeroed because no buffer for vendor binary data is supplied, so the second
        // call must not try to write one.
        counts.VendorBinarySize = 0;
        var info = new DeviceFaultInfoEXT { SType = VK_STRUCTURE_TYPE_DEVICE_FAULT_INFO_EXT };
        // The arrays stay pinned only for the second call, which fills them with the counts from
        // the first.
        fixed (DeviceFaultAddressInfoEXT* pa = addresses)
        fixed (DeviceFaultVendorInfoEXT* pv = vendors)
        {
            info.PAddressInfos = pa;
            info.PVendorInfos = pv;
            result = _pfnGetDeviceFaultInfoEXT(_device, &counts, &info);
        }
        // The summary is the description, then "; type 0xaddress ±0xprecision" per address entry
        // and one vendor entry per vendor record; it is stored and logged whatever the second call
        // returned.
        var sb = new StringBuilder();
        sb.Append(SilkMarshal.PtrToString((nint)info.Description) ?? "");
        foreach (var a in addresses)
            sb.Append($"; {a.AddressType} 0x{a.ReportedAddress:X} ±0x{a.AddressPrecision:X}");
        foreach (var v in vendors)
            sb.Append($"; vendor 0x{v.VendorFaultCode:X}/0x{v.VendorFaultData:X} {SilkMarshal.PtrToString((nint)v.Description)}");
        LastDeviceFaultSummary = sb.ToString();
        Logger.Error("VK_EXT_device_fault ({Result}): {Summary} — {Reason}", result, LastDeviceFaultSummary, reason);
    }

    /// <summary>
    /// A buffer in device-local memory (with device addresses when the usage asks for them); false,
    /// with nothing left allocated, when the buffer or its memory cannot be had.
    /// </summary>
    internal unsafe bool TryCreateDeviceLocalBuffer(ulong size, BufferUsageFlags usage, out Buffer buffer, out DeviceMemory memory)
    {
        buffer = default;
        memory = default;
        // A zero size or a lost device returns false before any Vulkan call.
        if (size == 0 || _deviceLost) return false;
        var bufferInfo = new BufferCreateInfo
        {
            SType = StructureType.BufferCreateInfo,
            Size = size,
            Usage = usage,
            SharingMode = SharingMode.Exclusive
        };
        Buffer created;
        if (_vk.CreateBuffer(_device, &bufferInfo, null, &created) != Result.Success) return false;
        MemoryRequirements requirements;
        _vk.GetBufferMemoryRequirements(_device, created, &requirements);
        uint typeIndex = uint.MaxValue;
        // Takes the first memory type that the buffer's type bits allow and that is device-local;
        // for example, with type bits 0b0110 and type 1 device-local, typeIndex becomes 1.
        for (uint i = 0; i < _memoryProperties.MemoryTypeCount; i++)
        {
            if ((requirements.MemoryTypeBits & (1u << (int)i)) != 0
                && (_memoryProperties.MemoryTypes[(int)i].PropertyFlags & MemoryPropertyFlags.DeviceLocalBit) != 0)
            {
                typeIndex = i;
                break;
            }
        }
        // No matching type: the buffer is destroyed so the false return leaves nothing allocated.
        if (typeIndex == uint.MaxValue)
        {
            _vk.DestroyBuffer(_device, created, null);
            return false;
        }
        var flagsInfo = new MemoryAllocateFlagsInfo
        {
            SType = StructureType.MemoryAllocateFlagsInfo,
            Flags = MemoryAllocateFlags.DeviceAddressBit
        };
        // The device-address allocate flag is chained only when the usage asks for shader device
        // addresses, since the buffer address can only be taken from memory allocated with it.
        var allocInfo = new MemoryAllocateInfo
        {
            SType = StructureType.MemoryAllocateInfo,
            PNext = (usage & BufferUsageFlags.ShaderDeviceAddressBit) != 0 ? &flagsInfo : null,
            AllocationSize = requirements.Size,
            MemoryTypeIndex = typeIndex
        };
        DeviceMemory allocated;
        if (_vk.AllocateMemory(_device, &allocInfo, null, &allocated) != Result.Success)
        {
            _vk.DestroyBuffer(_device, created, null);
            return false;
        }
        // The allocation and buffer binding are recorded in the context's tracking before the
        // buffer is returned.
        TrackAllocation((long)requirements.Size);
        TrackLiveMemory(allocated.Handle, requirements.Size);
        CheckMemoryAlias(allocated.Handle);
        _vk.BindBufferMemory(_device, created, allocated, 0);
        TrackBinding(created.Handle, allocated.Handle, requirements.Size, isImage: false, "TryCreateDeviceLocalBuffer");
        buffer = created;
        memory = allocated;
        return true;
    }

    /// <summary>
    /// Memory in use and the budget for it over the heaps VideoMemoryBudgetRule counts (device-local
    /// ones, every heap on an integrated GPU), from VK_EXT_memory_budget; false where the driver does
    /// not report them.
    /// </summary>
    internal unsafe bool TryGetDeviceLocalMemory(out long usedBytes, out long budgetBytes)
    {
        // Both outputs are zero on every false return.
        usedBytes = budgetBytes = 0;
        if (!_memoryBudgetSupported || _device.Handle == 0) return false;
        var budget = new PhysicalDeviceMemoryBudgetPropertiesEXT { SType = StructureType.PhysicalDeviceMemoryBudgetPropertiesExt };
        var props2 = new PhysicalDeviceMemoryProperties2 { SType = StructureType.PhysicalDeviceMemoryProperties2, PNext = &budget };
        _vk.GetPhysicalDeviceMemoryProperties2(_physicalDevice, &props2);
        // Per-heap device-local flags, usage and budget are copied out of the queried structs into
        // arrays for VideoMemoryBudgetRule.Sum.
        int heaps = (int)props2.MemoryProperties.MemoryHeapCount;
        var deviceLocal = new bool[heaps];
        var usage = new ulong[heaps];
        var budgets = new ulong[heaps];
        for (int i = 0; i < heaps; i++)
        {
            deviceLocal[i] = (props2.MemoryProperties.MemoryHeaps[i].Flags & MemoryHeapFlags.DeviceLocalBit) != 0;
            usage[i] = budget.HeapUsage[i];
            budgets[i] = budget.HeapBudget[i];
        }
        VideoMemoryBudgetRule.Sum(deviceLocal, usage, budgets, IsIntegratedGpu, out usedBytes, out budgetBytes);
        // True only when the summed budget is positive, so a driver that reports zero budgets
        // counts as not reporting.
        return budgetBytes > 0;
    }
}
