using System.Reflection;
using TorveRia.Common.Interfaces;

namespace TorveRia.Services;

/// <summary>
/// Program name and version from this assembly. The frame rate is the render engine's, which does
/// not run here: it stays 0.
/// </summary>
public sealed class SystemInfoService : ISystemInfoService
{
    public int Fps => 0;

    public Version Version { get; } = typeof(SystemInfoService).Assembly.GetName().Version ?? new Version(1, 0);

    public string ProgramName => "TorveRia";

    public string DisplayVersion =>
        typeof(SystemInfoService).Assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion?.Split('+')[0]
        ?? Version.ToString(3);
}
