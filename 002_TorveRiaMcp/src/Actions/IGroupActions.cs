/*
 * Declares fixture-group operations over element GUIDs: list, create with a color, add and remove
 * members, rename, recolor, delete, and member listing with an optional cursor and limit.
 */
namespace TorveRia.Mcp.Actions;

public interface IGroupActions
{
    object List();
    object Create(string name, string[] elementGuids, string colorHex);
    object AddFixtures(string groupId, string[] elementGuids);
    object RemoveFixtures(string groupId, string[] elementGuids);
    object Rename(string groupId, string name);
    object SetColor(string groupId, string colorHex);
    object Delete(string[] groupIds);
    object Members(string groupId, int? cursor, int? limit);
}
