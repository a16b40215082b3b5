// Stand-in for Prism's container (Prism and its DryIoc adapter are not served on NuGet). Registrations are kept
// here, so that a part may register after resolving has started; each singleton is made once, on first resolve,
// with its constructor's services injected by Microsoft.Extensions.DependencyInjection's ActivatorUtilities
// (longest constructor whose parameters all resolve). The last registration of a type wins. An unregistered
// concrete class resolves to a new instance each time.
using System.Collections.Concurrent;
using Microsoft.Extensions.DependencyInjection;

namespace Prism.Ioc;

public sealed class ContainerExtension : IContainerExtension, IServiceProvider, IServiceProviderIsService
{
    private readonly ConcurrentDictionary<Type, Singleton> _singletons = new();

    public ContainerExtension()
    {
        RegisterInstance(typeof(IContainerProvider), this);
        RegisterInstance(typeof(IContainerRegistry), this);
        RegisterInstance(typeof(IContainerExtension), this);
    }

    public IContainerRegistry RegisterSingleton(Type from, Type to)
        => Add(from, () => ActivatorUtilities.CreateInstance(this, to));

    public IContainerRegistry RegisterSingleton(Type type, Func<IContainerProvider, object> factoryMethod)
        => Add(type, () => factoryMethod(this));

    public IContainerRegistry RegisterInstance(Type type, object instance)
    {
        _singletons[type] = new Singleton(() => instance);
        return this;
    }

    public bool IsRegistered(Type type) => _singletons.ContainsKey(type);

    public object Resolve(Type type)
        => GetService(type) ?? throw new InvalidOperationException($"No registration for {type.FullName}, and it is no concrete class.");

    public object? GetService(Type serviceType)
    {
        if (_singletons.TryGetValue(serviceType, out Singleton? singleton))
            return singleton.Get();
        if (serviceType == typeof(IServiceProvider) || serviceType == typeof(IServiceProviderIsService))
            return this;
        return IsConcrete(serviceType) ? ActivatorUtilities.CreateInstance(this, serviceType) : null;
    }

    bool IServiceProviderIsService.IsService(Type serviceType)
        => _singletons.ContainsKey(serviceType) || serviceType == typeof(IServiceProvider) || IsConcrete(serviceType);

    private ContainerExtension Add(Type type, Func<object> create)
    {
        _singletons[type] = new Singleton(create);
        return this;
    }

    /// <summary>Made once; a failed attempt is not kept, so it is retried once what it lacked is registered.</summary>
    private sealed class Singleton(Func<object> create)
    {
        private object? _value;
        private bool _made, _making;

        public object Get()
        {
            lock (this)
            {
                if (_made) return _value!;
                if (_making) throw new InvalidOperationException("Circular dependency while resolving a singleton.");
                _making = true;
                try
                {
                    _value = create();
                    _made = true;
                    return _value;
                }
                finally
                {
                    _making = false;
                }
            }
        }
    }

    private static bool IsConcrete(Type type)
        => type.IsClass && !type.IsAbstract && !type.IsArray && !type.ContainsGenericParameters
           && type != typeof(string) && !typeof(Delegate).IsAssignableFrom(type)
           && type.GetConstructors().Length > 0;
}
