/*
 * Registers the support services as singletons in the Prism container: the hub client, the default
 * remote tool registry, and the support service, Art-Net sender monitor and device diagnostics
 * that are built from the container itself.
 */
using TorveRia.Common.Interfaces.Diagnostics;
using TorveRia.Common.Interfaces.Remote;
using TorveRia.Support.ArtNet;
using TorveRia.Support.Core;
using TorveRia.Support.Diagnostics;
using Prism.Ioc;

namespace TorveRia.Support;

public static class ServiceRegistration
{
    public static void Register(IContainerRegistry container)
    {
        container.RegisterSingleton<HubClient>();
        container.RegisterSingleton<RemoteToolRegistry>(_ => RemoteToolRegistry.CreateDefault());
        // The support service gets the registry and hub client resolved from this same container,
        // plus the container provider c itself.
        container.RegisterSingleton<IRemoteSupportService>(c => new RemoteSupportService(c.Resolve<RemoteToolRegistry>(), c.Resolve<HubClient>(), c));
        container.RegisterSingleton<IForeignArtNetSenderMonitor>(c => new ForeignArtNetSenderWatch(c));
        container.RegisterSingleton<IDeviceDiagnosticsService>(c => new DeviceDiagnosticsService(c));
    }
}
