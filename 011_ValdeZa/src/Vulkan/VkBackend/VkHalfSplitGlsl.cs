/*
 * Rounds each float to its top 10 mantissa bits, half up, by adding 0x1000 and clearing 13 bits.
 */
namespace ValdeZa.Vulkan.VkBackend
{
    internal static class VkHalfSplitGlsl
    {
        public const string Functions = @"
float lsHalfHighOf(float v)
{
    return intBitsToFloat((floatBitsToInt(v) + 0x1000) & ~0x1FFF);
}
vec3 lsHalfHigh(vec3 v)
{
    return vec3(lsHalfHighOf(v.x), lsHalfHighOf(v.y), lsHalfHighOf(v.z));
}
";
    }
}
