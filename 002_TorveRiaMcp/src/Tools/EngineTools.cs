using System.ComponentModel;
using TorveRia.Mcp.Permissions;
using ModelContextProtocol.Server;
using Prism.Ioc;

namespace TorveRia.Mcp.Tools;

/// <summary>Read-only access to the render engine state — useful for the agent to know the program state before issuing playback commands.</summary>
[McpServerToolType]
public sealed class EngineTools
{
    [McpServerTool(Name = "engine_status")]
    [Description("Returns the render engine's current run state (running/paused/stopped) and configured FPS. Useful before issuing playback commands.")]
    public object Status()
    {
        // The Read tier check runs before the engine is resolved, so a refused call never touches
        // the container.
        TierGate.Read();
        var engine = Prism.Ioc.ContainerLocator.Container.Resolve<NorraNia.LSEngine>();
        // The FPS is the configured setting, not a measured frame rate, so it stays the same while
        // the engine is paused or stopped.
        var fps = NorraNia.Properties.Settings.Default.FPS;
        // The run state is returned as the enum's name string, so callers compare text such as
        // 'running' rather than a number.
        return new { state = engine.EngineRunningStatus.ToString(), fps };
    }
}
