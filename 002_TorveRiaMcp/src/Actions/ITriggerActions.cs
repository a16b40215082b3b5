/*
 * Declares trigger list, create, update and delete calls, addressing triggers by integer index.
 */
namespace TorveRia.Mcp.Actions
{
    public interface ITriggerActions
    {
        object List();

        object Create(TriggerSpec spec);

        object Update(int index, TriggerSpec spec);

        object Delete(int[] indexes);
    }
}
