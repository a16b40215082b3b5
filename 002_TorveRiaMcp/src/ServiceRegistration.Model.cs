/*
 * Registers the command, Art-Net, controller view model, fixture library, GDTF import, window
 * properties and mapping services as singletons. Each interface is bound to one shared instance in
 * the Prism container.
 */
using NorraNia.Factories;
using NorraNia.Fixtures;
using NorraNia.Fixtures.Gdtf;
using LightStreamWPFControls.Services;
using TorveRiaWPFControls.ViewModel;
using TorveRiaWPFControls.ViewModel.ArtNet;
using Prism.Ioc;

namespace TorveRia.Mcp;

public static partial class ServiceRegistration
{
    /// <summary>The patch, device and fixture-library services (the host registers NorraNia.LSEngine and the program's services).</summary>
    static partial void RegisterModel(IContainerRegistry container)
    {
        container.RegisterSingleton<ICommandFactory, CommandFactory>();
        container.RegisterSingleton<IArtNetFactory, ArtNetFactory>();
        container.RegisterSingleton<IControllerViewModelFactory, ControllerViewModelFactory>();
        // Unlike the others, this instance is built by a delegate that calls OfflineLibrary.Load,
        // not by a constructor chosen by the container.
        container.RegisterSingleton<IOfflineLibrary>(_ => OfflineLibrary.Load());
        container.RegisterSingleton<IFixtureLibraryService, FixtureLibraryService>();
        container.RegisterSingleton<IGdtfImportService, GdtfImportService>();
        container.RegisterSingleton<IGdtfFixtureMapper, GdtfFixtureMapper>();
        container.RegisterSingleton<IMainWindowPropertiesService, MainWindowPropertiesService>();
        container.RegisterSingleton<IMappingViewModel, MappingViewModel>();
    }
}
