/*
 * Chooses the NLog level for handle tracing once, at type initialization: Info when
 * LS_VK_TRACE_HANDLES is exactly "1", otherwise Debug.
 */
namespace ValdeZa.Vulkan.VkBackend;

public static class VkHandleLog
{
    public static readonly NLog.LogLevel Level =
        Environment.GetEnvironmentVariable("LS_VK_TRACE_HANDLES") == "1"
        ? NLog.LogLevel.Info
        : NLog.LogLevel.Debug;
}
