/*
 * A named object that exposes a read-only transform.
 */
namespace TorveRia.Common.Interfaces
{
    public interface ITransformer : INamedObject
    {
        ITransform Transform { get; }
    }
}
