// Stand-in for DryIoc.Microsoft.DependencyInjection's DryIocServiceProviderFactory (not served on NuGet here):
// the web host's services are built by Microsoft.Extensions.DependencyInjection's default provider instead.
namespace DryIoc.Microsoft.DependencyInjection
{
    public sealed class DryIocServiceProviderFactory : global::Microsoft.Extensions.DependencyInjection.DefaultServiceProviderFactory
    {
    }
}
