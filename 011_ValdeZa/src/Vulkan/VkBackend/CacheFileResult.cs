/*
 * Lists the outcomes of handling a cache file: absent, deleted or failed.
 */
using SmartAssembly.Attributes;

namespace ValdeZa.Vulkan.VkBackend
{
    [DoNotObfuscateType]
    internal enum CacheFileResult { Absent, Deleted, Failed }
}
