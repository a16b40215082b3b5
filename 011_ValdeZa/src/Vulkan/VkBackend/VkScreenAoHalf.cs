// Stand-in: the half-resolution ambient-occlusion shaders are lost. It never holds data, so every reader
// falls back to the full-resolution depth snapshot or to no AO.
using Silk.NET.Vulkan;

namespace ValdeZa.Vulkan.VkBackend;

internal sealed class VkScreenAoHalf : IDisposable
{
    private readonly VkContext _ctx;

    public VkScreenAoHalf(VkContext ctx) => _ctx = ctx;

    public bool HasData => false;
    public ImageView View => default;
    public Sampler Sampler => default;
    public int LastRecordRays => 0;

    public bool IsFor(int records) => false;

    public void Release() { }

    public void Dispose() { }
}
