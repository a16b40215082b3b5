/*
 * Lists the states of a warmup: not started, running, ready, or failed.
 */
namespace ValdeZa.Vulkan.VkBackend;

[SmartAssembly.Attributes.DoNotObfuscateType]
internal enum VkWarmupState
{
    None = 0,
    Running = 1,
    Ready = 2,
    Failed = 3,
}
