// Stand-in: the RGB+W mapping-channel blend shaders are lost. Create builds nothing and IsValid stays
// false, so the callers skip the channel blend.
using Silk.NET.Vulkan;

namespace ValdeZa.Vulkan.VkBackend;

internal sealed partial class VkMappingChannelsPipeline : IDisposable
{
    private readonly VkContext _ctx;

    public VkMappingChannelsPipeline(VkContext ctx) => _ctx = ctx;

    public bool IsValid => false;

    public void Create(RenderPass renderPass) { }

    public void Dispose() { }
}
