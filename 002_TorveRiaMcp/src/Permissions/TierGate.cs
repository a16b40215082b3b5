namespace TorveRia.Mcp.Permissions;

/// <summary>
/// Ошибка tool'а, которую хост показывает исполнителю (агенту) как есть:
/// MCP SDK пробрасывает её, не заворачивая в обобщенный -32603 Internal Error.
/// </summary>
public sealed class McpToolException : ModelContextProtocol.McpException
{
    public McpToolException(string message) : base(message) { }
    public McpToolException(string message, Exception innerException) : base(message, innerException) { }
    /// <summary>
    /// The parameter name is added to the message text in parentheses.
    /// </summary>
    public McpToolException(string message, string paramName) : base(message + " (" + paramName + ")") { }
}

/// <summary>
/// Гейты тиров: выключатель читается из живых настроек в точке вызова,
/// поэтому смена в настройках действует сразу, без перезапуска.
/// </summary>
public static class TierGate
{
    /// <summary>
    /// Each gate reads the setting live on every call, so the values cached in McpServerOptions do
    /// not decide access.
    /// </summary>
    public static void Read()
    {
        if (!NorraNia.Properties.Settings.Default.McpAllowRead)
            throw new McpToolException("MCP tier 'Read' is disabled in LightStream settings. Ask the user to enable it: LightStream → Settings → MCP → 'Read' checkbox (takes effect immediately, no restart).");
    }
    public static void Content()
    {
        if (!NorraNia.Properties.Settings.Default.McpAllowContent)
            throw new McpToolException("MCP tier 'Content' is disabled in LightStream settings. Ask the user to enable it: LightStream → Settings → MCP → 'Content' checkbox (takes effect immediately, no restart).");
    }
    public static void Infrastructure()
    {
        if (!NorraNia.Properties.Settings.Default.McpAllowInfra)
            throw new McpToolException("MCP tier 'Infrastructure' is disabled in LightStream settings. Ask the user to enable it: LightStream → Settings → MCP → 'Infrastructure' checkbox (takes effect immediately, no restart).");
    }
}
