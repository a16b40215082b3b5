using System.Reflection;
using NorraNia;
using NorraNia.Patch;
using Prism.Events;
using Prism.Ioc;
using TorveRia.Common;
using TorveRia.Common.Interfaces;
using TorveRia.Mcp.Hosting;

namespace TorveRia.Mcp.Tests;

/// <summary>
/// The container as the program sets it up for the scene, lighting, drawing-import and UI tools:
/// 002's registrations, the UI thread as the calling thread, and a project holding a patch and a scene.
/// </summary>
internal static class SceneTestHost
{
    public static (PatchManager Patch, Scene Scene) Start()
    {
        NorraNia.Properties.Settings.FilePath = Path.Combine(Path.GetTempPath(), "mcp3-" + Guid.NewGuid().ToString("N") + ".json");
        NorraNia.Properties.Settings.Reload();
        NorraNia.Properties.Settings.Default.McpAllowContent = true;
        NorraNia.Properties.Settings.Default.McpAllowInfra = true;
        GlobalCommands.Clear();

        var container = new ContainerExtension();
        ContainerLocator.SetContainerExtension(container);
        container.RegisterSingleton<IEventAggregator, EventAggregator>();
        container.RegisterInstance<IUIDispatcher>(new PatchTestHost.CallingThread());
        var patch = new PatchManager();
        var scene = new Scene(patch);
        var project = DispatchProxy.Create<ILSProject, ProjectProxy>();
        ((ProjectProxy)(object)project).Values = new()
        {
            ["Patch"] = patch, ["Scene"] = scene, ["ProjectMediaLibrary"] = new NorraNia.LightStream.MediaItems.ProjectMediaLibrary()
        };
        container.RegisterInstance<ICurrentLsProjectService>(new PatchTestHost.ProjectService { CurrentProject = project });
        ServiceRegistration.Register(container);
        return (patch, scene);
    }

    /// <summary>A project with only the stores these tools use; the others read null.</summary>
    public class ProjectProxy : DispatchProxy
    {
        public Dictionary<string, object> Values = new();

        protected override object? Invoke(MethodInfo? method, object?[]? args) =>
            method!.Name.StartsWith("get_") && Values.TryGetValue(method.Name[4..], out var v) ? v : null;
    }
}
