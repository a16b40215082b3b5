/*
 * Two priorities for UI invocation: Send and Input.
 */
using SmartAssembly.Attributes;

namespace TorveRia.Common.Interfaces
{
    [DoNotObfuscateType]
    public enum UiInvokePriority
    {
        Send,
        Input
    }
}
