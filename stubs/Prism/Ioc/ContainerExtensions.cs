// Stand-in for Prism.Ioc's generic extension methods (Prism is not served on NuGet), as TorveRia's parts call them.
namespace Prism.Ioc;

public static class IContainerProviderExtensions
{
    public static T Resolve<T>(this IContainerProvider provider) => (T)provider.Resolve(typeof(T));

    public static bool IsRegistered<T>(this IContainerProvider provider)
        => provider is IContainerRegistry registry && registry.IsRegistered(typeof(T));
}

public static class IContainerRegistryExtensions
{
    public static IContainerRegistry RegisterSingleton<T>(this IContainerRegistry registry)
        => registry.RegisterSingleton(typeof(T), typeof(T));

    public static IContainerRegistry RegisterSingleton<TFrom, TTo>(this IContainerRegistry registry) where TTo : TFrom
        => registry.RegisterSingleton(typeof(TFrom), typeof(TTo));

    public static IContainerRegistry RegisterSingleton<T>(this IContainerRegistry registry, Func<IContainerProvider, object> factoryMethod)
        => registry.RegisterSingleton(typeof(T), factoryMethod);

    public static IContainerRegistry RegisterInstance<T>(this IContainerRegistry registry, T instance)
        => registry.RegisterInstance(typeof(T), instance!);
}
