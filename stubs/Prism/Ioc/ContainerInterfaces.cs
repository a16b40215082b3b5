// Stand-in for Prism.Ioc (Prism is not served on NuGet): the container contracts TorveRia's parts call.
namespace Prism.Ioc;

/// <summary>Resolves registered services.</summary>
public interface IContainerProvider
{
    object Resolve(Type type);
}

/// <summary>Takes registrations; a registration made after resolving has started is honoured.</summary>
public interface IContainerRegistry
{
    IContainerRegistry RegisterSingleton(Type from, Type to);
    IContainerRegistry RegisterSingleton(Type type, Func<IContainerProvider, object> factoryMethod);
    IContainerRegistry RegisterInstance(Type type, object instance);
    bool IsRegistered(Type type);
}

/// <summary>A container that both registers and resolves.</summary>
public interface IContainerExtension : IContainerProvider, IContainerRegistry
{
}
