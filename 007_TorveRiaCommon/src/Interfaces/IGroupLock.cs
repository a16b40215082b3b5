/*
 * A read-only lock flag that a group exposes.
 */
namespace TorveRia.Common.Interfaces
{
    public interface IGroupLock
    {
        bool Locked { get; }
    }
}
