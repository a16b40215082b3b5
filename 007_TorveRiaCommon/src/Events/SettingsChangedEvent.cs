/*
 * Prism pub/sub event with no payload, and the class is not sealed.
 */
using Prism.Events;
using SmartAssembly.Attributes;

namespace TorveRia.Common.Events
{
    [DoNotObfuscateType]
    public class SettingsChangedEvent  : PubSubEvent
    {
    }
}
