namespace TorveRia.Common;

/// <summary>The shared logger for code that has no class logger of its own.</summary>
public static class NLogHelper
{
    public static NLog.Logger Logger { get; } = NLog.LogManager.GetLogger("TorveRia");
}
