using System;
using Silk.NET.Vulkan;
using Buffer = Silk.NET.Vulkan.Buffer;

namespace ValdeZa.Vulkan.VkBackend;

internal sealed partial class VkLightInstanceBufferCache
{
    /// <summary>
    /// Одна загрузка: device-local буфер, память под него, размер и число источников.
    /// </summary>
    internal sealed class Entry
    {
        public Buffer Buffer;
        public DeviceMemory Memory;
        public ulong Bytes;
        public int Count;
        /// <summary>
        /// This is written without a lock from several threads and is only used to order eviction.
        /// </summary>
        public long LastUsedFrame;

        /// <summary>
        /// Адрес буфера на устройстве для шейдеров; 0 без поддержки rayQuery.
        /// </summary>
        public ulong DeviceAddress;
    }
}
