/*
 * Exposes a string key that names a preview resource.
 */
namespace TorveRia.Common.Interfaces
{
    public interface IHavePreviewResourceKey
    {
        string PreviewResourceKey { get; }

    }
}
