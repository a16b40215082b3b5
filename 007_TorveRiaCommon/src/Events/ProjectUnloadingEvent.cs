/*
 * Prism pub/sub event with no payload, and the class is sealed.
 */
using Prism.Events;
using SmartAssembly.Attributes;

namespace TorveRia.Common.Events
{
    [DoNotObfuscateType]
    public sealed class ProjectUnloadingEvent : PubSubEvent
    {
    }
}
