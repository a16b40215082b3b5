/*
 * Three read-only strings: fixture, render object type and address.
 */
namespace TorveRia.Common.Interfaces
{
    public interface INodeInfo
    {
        string Fixture { get; }
        string RenderObjectType { get; }
        string Address { get; }
    }
}
