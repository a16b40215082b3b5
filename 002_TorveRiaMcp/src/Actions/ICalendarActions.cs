/*
 * Declares calendar event operations: list, create, update and bulk delete.
 */
namespace TorveRia.Mcp.Actions;

public interface ICalendarActions
{
    object List(int? limit);
    object Create(EventSpec spec);
    object Update(string eventId, EventSpec spec);
    object Delete(string[] eventIds);
}
