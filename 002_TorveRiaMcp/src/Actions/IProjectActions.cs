/*
 * Declares project lifecycle calls, where only Status runs synchronously and save, open, new and
 * collect each return a task yielding an untyped result object.
 */
using System.Threading.Tasks;

namespace TorveRia.Mcp.Actions
{
    /// <summary>
    /// Project lifecycle operations.
    /// </summary>
    public interface IProjectActions
    {
        object Status();

        Task<object> SaveAsync(string path);

        Task<object> OpenAsync(string path, bool force);

        Task<object> NewAsync(string directory, string name, bool force);

        Task<object> CollectAsync(string destinationFolder, bool archive);
    }
}
