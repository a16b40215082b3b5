/*
 * Registers the scene command, selection, item factory and current camera services as singletons,
 * so all callers share one selection service and one camera service.
 */
using NorraNia;
using NorraNia.Camera;
using NorraNia.Services;
using Prism.Ioc;

namespace TorveRia.Mcp;

public static partial class ServiceRegistration
{
    /// <summary>The 3D scene's services that SceneActions, DrawingImportActions and UiHeadless resolve.</summary>
    static partial void RegisterScene(IContainerRegistry container)
    {
        container.RegisterSingleton<ISceneCommandFactory, SceneCommandFactory>();
        container.RegisterSingleton<ISceneSelectionService, SceneSelectionService>();
        container.RegisterSingleton<ISceneItemFactory, SceneItemFactory>();
        container.RegisterSingleton<ICurrentSceneCameraService, CurrentSceneCameraService>();
    }
}
