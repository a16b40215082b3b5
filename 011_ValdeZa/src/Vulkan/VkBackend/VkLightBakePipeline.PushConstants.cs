using Silk.NET.Vulkan;
using OpenTK.Mathematics;

namespace ValdeZa.Vulkan.VkBackend;

internal sealed partial class VkLightBakePipeline : System.IDisposable
{
    /// <summary>
    /// Four Vector4 fields make 64 bytes, the size Run pushes. The field order is the push-constant
    /// layout, so reordering or adding fields changes that size.
    /// </summary>
    internal struct PushConstants
    {
        // x — дальность скрытого света (не меньше 0), w — число семплов тени (1..16).
        public Vector4 LightPosSeeds;
        // w — число приборов.
        public Vector4 LightMultiplyFixtures;
        // x — число точек в порции, y — ширина растра, w — базовый слот набора света.
        public Vector4 Extra;
        // x — сид семплов.
        public Vector4 Seed;
    }
}
