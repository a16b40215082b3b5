/*
 * A read-only visibility flag that a group exposes.
 */
namespace TorveRia.Common.Interfaces
{
    public interface IGroupVisibility
    {
        bool Visible { get; }
    }
}
