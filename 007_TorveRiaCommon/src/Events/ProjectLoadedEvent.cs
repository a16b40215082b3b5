/*
 * Prism pub/sub event whose subscribers receive an ILSProject payload.
 */
using TorveRia.Common.Interfaces;
using Prism.Events;
using SmartAssembly.Attributes;

namespace TorveRia.Common.Events
{
    [DoNotObfuscateType]
    public sealed class ProjectLoadedEvent  : PubSubEvent<ILSProject>
    {
    }
}
