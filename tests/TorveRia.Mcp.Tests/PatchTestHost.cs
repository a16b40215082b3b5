using System.Reflection;
using System.Text.Json;
using NorraNia;
using NorraNia.ArtNet;
using NorraNia.Devices.DMX_USB;
using NorraNia.Fixtures;
using NorraNia.Models;
using NorraNia.Patch;
using Prism.Events;
using Prism.Ioc;
using TorveRia.Common;
using TorveRia.Common.Interfaces;

namespace TorveRia.Mcp.Tests;

/// <summary>
/// The container as the program sets it up for the mapping, patch, group, device, fixture-library and verify
/// tools: 002's registrations, the UI thread as the calling thread, the engine holder, a project holding a patch,
/// groups, devices and a mapping field, and a fixture library in a temp folder.
/// </summary>
internal sealed class PatchTestHost
{
    public PatchManager Patch { get; } = new();
    public GroupFixturesManager Groups { get; } = new();
    public ArtNetProjectData Devices { get; } = new();
    public Grid Grid { get; } = new();
    public Fixture Pixel { get; } = Fixture.CreateRgbPixel();
    public string Folder { get; } = Path.Combine(Path.GetTempPath(), "mcp1-" + Guid.NewGuid().ToString("N"));

    public static JsonElement Json(object o) => JsonSerializer.SerializeToElement(o);

    public List<BaseFixturePatchElement> Elements => Patch.Elements.ToList();

    public static PatchTestHost Start()
    {
        var host = new PatchTestHost();
        Directory.CreateDirectory(host.Folder);
        NorraNia.Properties.Settings.FilePath = Path.Combine(host.Folder, "settings.json");
        NorraNia.Properties.Settings.Reload();
        var s = NorraNia.Properties.Settings.Default;
        s.McpAllowRead = s.McpAllowContent = s.McpAllowInfra = true;
        GlobalCommands.Clear();

        // The fixture library lives in the temp folder; without files it holds the public RGB pixel.
        OfflineLibrary.Folder = host.Folder;

        var container = new ContainerExtension();
        ContainerLocator.SetContainerExtension(container);
        container.RegisterSingleton<IEventAggregator, EventAggregator>();
        container.RegisterInstance<IUIDispatcher>(new CallingThread());
        var project = DispatchProxy.Create<ILSProject, SceneTestHost.ProjectProxy>();
        ((SceneTestHost.ProjectProxy)(object)project).Values = new()
        {
            ["Patch"] = host.Patch, ["GroupFixturesManager"] = host.Groups, ["ArtNetProjectData"] = host.Devices,
            ["Grid"] = host.Grid, ["ProjectFixtureLibrary"] = new FixtureLibrary(),
        };
        container.RegisterInstance<ICurrentLsProjectService>(new ProjectService { CurrentProject = project });
        var engine = new LSEngine { Grid = host.Grid, DmxUsbService = new DmxUsbStorage() };
        LSEngine.Instance = engine;
        container.RegisterInstance(engine);
        ServiceRegistration.Register(container);
        return host;
    }

    internal sealed class CallingThread : IUIDispatcher
    {
        public void Invoke(Action action) => action();
        public void BeginInvoke(Action action) => action();
        public bool CheckAccess() => true;
        public void PumpMessages() { }
    }

    internal sealed class ProjectService : ICurrentLsProjectService
    {
        public ILSProject? CurrentProject { get; set; }
        public bool IsLoading => false;
        public void BeginLoad(ILSProject project) { }
        public void EndLoad() { }
        public void AbortLoad() { }
    }
}
