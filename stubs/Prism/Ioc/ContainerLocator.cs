// Stand-in for Prism.Ioc.ContainerLocator (Prism is not served on NuGet): the one container the host sets.
namespace Prism.Ioc;

public static class ContainerLocator
{
    private static IContainerExtension? _current;

    /// <summary>The container set by the host, null before.</summary>
    public static IContainerExtension Current => _current!;

    public static IContainerProvider Container => _current!;

    public static void SetContainerExtension(IContainerExtension container) => _current = container;
}
