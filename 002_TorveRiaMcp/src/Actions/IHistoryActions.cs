/*
 * Declares history listing plus undo and redo by a step count.
 */
namespace TorveRia.Mcp.Actions;

public interface IHistoryActions
{
    object List(int limit);
    object Undo(int steps);
    object Redo(int steps);
}
