/*
 * Registry of mask consumers: consumers register and unregister, can all be invalidated at once,
 * and a RebuildIfNeeded call completes the cycle.
 */
namespace TorveRia.Common.Interfaces
{
    public interface IMaskConsumer
    {
        void InvalidateMask();
    }

    public interface IMaskCenter
    {
        void Register(IMaskConsumer consumer);
        void Unregister(IMaskConsumer consumer);
        void InvalidateAll();
        void RebuildIfNeeded();
    }
}
