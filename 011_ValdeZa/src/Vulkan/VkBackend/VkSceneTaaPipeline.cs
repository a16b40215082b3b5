// Stand-in: the scene TAA shaders are lost. Create builds nothing and IsValid stays false, which the render
// state manager treats as TAA off for the target.
using Silk.NET.Vulkan;

namespace ValdeZa.Vulkan.VkBackend;

internal sealed partial class VkSceneTaaPipeline : IDisposable
{
    private readonly VkContext _ctx;

    public VkSceneTaaPipeline(VkContext ctx) => _ctx = ctx;

    public bool IsValid => false;

    public void Dispose() { }
}
