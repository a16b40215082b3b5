using Silk.NET.Vulkan;

namespace ValdeZa.Vulkan.VkBackend
{
    /// <summary>
    /// Vulkan-specific vertex buffer handle.
    /// Backend code may only cast to this type.
    /// </summary>
    internal interface IVkVertexBufferHandle
    {
        /// <summary>
        /// Exposes the underlying Vulkan buffer for binding by the backend.
        /// </summary>
        Silk.NET.Vulkan.Buffer VulkanBuffer { get; }
    }
}
