/*
 * Declares playlist operations, each returning an untyped result object.
 */
namespace TorveRia.Mcp.Actions
{
    public interface IPlaylistActions
    {
        object List();

        object Get(int playlistId);

        object Create(string name);

        object Delete(int[] playlistIds);

        object AddItems(int playlistId, int[] mediaItemIds);

        /// <summary>
        /// Takes item positions within the playlist, where AddItems takes media item ids.
        /// </summary>
        object RemoveItems(int playlistId, int[] indexes);

        object Rename(int playlistId, string newName);
    }
}
