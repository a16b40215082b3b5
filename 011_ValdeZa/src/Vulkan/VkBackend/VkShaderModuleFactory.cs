/*
 * Wraps a SPIR-V byte array in a Vulkan shader module on the context's device, and throws if
 * creation fails.
 */
using Silk.NET.Vulkan;

namespace ValdeZa.Vulkan.VkBackend;

/// <summary>
/// Utility class for creating Vulkan shader modules.
/// </summary>
internal sealed class VkShaderModuleFactory
{
    private readonly VkContext _ctx;

    public VkShaderModuleFactory(VkContext ctx)
    {
        _ctx = ctx ?? throw new ArgumentNullException(nameof(ctx));
    }

    /// <summary>
    /// CodeSize is in bytes, and Vulkan requires it to be a multiple of 4. A null array throws at
    /// spirv.Length.
    /// </summary>
    public unsafe ShaderModule CreateShaderModule(byte[] spirv)
    {
        var createInfo = new ShaderModuleCreateInfo
        {
            SType = StructureType.ShaderModuleCreateInfo,
            CodeSize = (nuint)spirv.Length,
        };

        // The array is pinned only during the create call, since the code is consumed when the
        // module is created.
        fixed (byte* pCode = spirv)
        {
            createInfo.PCode = (uint*)pCode;

            var result = _ctx.Api.CreateShaderModule(_ctx.Device, &createInfo, null, out var module);
            if (result != Result.Success)
            {
                throw new InvalidOperationException($"Failed to create shader module: {result}");
            }

            return module;
        }
    }
}
