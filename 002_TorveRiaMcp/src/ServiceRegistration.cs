/*
 * Wires the MCP layer into a Prism container. It maps the server service, the dispatcher and every
 * action interface to one concrete class each, as singletons. Then it hands off to three partial
 * hooks for the model, media and scene services. The tool classes resolve their action interface
 * from ContainerLocator on each call, so Register has to run before the first tool is invoked, and
 * every tool call then reaches the same shared instance.
 */
using TorveRia.Common.Interfaces;
using TorveRia.Mcp.Actions;
using TorveRia.Mcp.Hosting;
using Prism.Ioc;

namespace TorveRia.Mcp;

public static partial class ServiceRegistration
{
    public static void Register(IContainerRegistry container)
    {
        // RegisterSingleton gives one instance per container, so any state an action class keeps
        // is shared by all tool calls.
        container.RegisterSingleton<IMcpServerService, McpServerService>();
        container.RegisterSingleton<IMcpDispatcher, McpDispatcher>();
        container.RegisterSingleton<ICompositionActions, CompositionActions>();
        container.RegisterSingleton<IMappingActions, MappingActions>();
        container.RegisterSingleton<IPlaylistActions, PlaylistActions>();
        container.RegisterSingleton<ICalendarActions, CalendarActions>();
        container.RegisterSingleton<IPatchActions, PatchActions>();
        container.RegisterSingleton<IGroupActions, GroupActions>();
        container.RegisterSingleton<IDeviceActions, DeviceActions>();
        container.RegisterSingleton<IVerifyActions, VerifyActions>();
        container.RegisterSingleton<IFixtureLibraryActions, FixtureLibraryActions>();
        container.RegisterSingleton<ISceneActions, SceneActions>();
        container.RegisterSingleton<ILightingActions, LightingActions>();
        container.RegisterSingleton<ISettingsActions, SettingsActions>();
        container.RegisterSingleton<IProjectActions, ProjectActions>();
        container.RegisterSingleton<IPlaybackActions, PlaybackActions>();
        container.RegisterSingleton<ITriggerActions, TriggerActions>();
        container.RegisterSingleton<IMappingViewActions, MappingViewActions>();
        container.RegisterSingleton<IHistoryActions, HistoryActions>();
        container.RegisterSingleton<IDrawingImportActions, DrawingImportActions>();
        container.RegisterSingleton<IExportActions, ExportActions>();
        container.RegisterSingleton<IPlayerActions, PlayerActions>();
        container.RegisterSingleton<IUiActions, UiActions>();

        // The model services the actions call; each area registers its own.
        RegisterModel(container);
        RegisterMedia(container);
        RegisterScene(container);
    }

    /// <summary>
    /// This is declared without a body; C# makes a call to a partial void method with no
    /// implementing declaration do nothing, so the call in Register only has an effect when the
    /// partial class supplies an implementation.
    /// </summary>
    static partial void RegisterModel(IContainerRegistry container);

    static partial void RegisterMedia(IContainerRegistry container);

    static partial void RegisterScene(IContainerRegistry container);
}
