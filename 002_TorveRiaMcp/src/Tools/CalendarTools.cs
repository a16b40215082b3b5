/*
 * Exposes the calendar as four MCP tools (list, create, update and delete). Each one runs a
 * TierGate check and then forwards its arguments unchanged to the ICalendarActions singleton,
 * returning whatever that returns. Listing asks for the read tier, and the three changing tools
 * ask for the content tier.
 */
using System.ComponentModel;
using TorveRia.Mcp.Actions;
using TorveRia.Mcp.Permissions;
using ModelContextProtocol.Server;
using Prism.Ioc;

namespace TorveRia.Mcp.Tools;

[McpServerToolType]
public sealed class CalendarTools
{
    /// <summary>
    /// Resolved from the container on every access rather than cached, so it depends on
    /// ServiceRegistration.Register having run.
    /// </summary>
    static ICalendarActions Actions => ContainerLocator.Container.Resolve<ICalendarActions>();

    [McpServerTool(Name = "calendar_list_events"),
     Description(
     "Lists calendar events with id (GUID), title, recurrence, time window, and what plays (playlist/cue + entity_id). The 'id' field is what update/delete tools accept.")]
    public object ListEvents(
        [Description("Max items (default 100, max 500).")] int? limit = null)
    {
        TierGate.Read();
        // limit goes on as given, null included; the default and cap named in the description are
        // not applied in this method.
        return Actions.List(limit);
    }

    [McpServerTool(Name = "calendar_create_event"),
     Description(
     "Creates a calendar event. Required: spec.title, spec.start_date ('yyyy-MM-dd'). Defaults: freq=DAILY, until_date=start_date (single day), from_time/to_time='00:00' (full day). Schedule a single composition with what_playing_type='composition' + what_playing_id=<composition_id from composition_list>. For a sequence of compositions, create a playlist first (playlist_create + playlist_add_items) and use what_playing_type='playlist'.")]
    public object CreateEvent(
        [Description("Event spec. See description for required/optional fields.")]
        EventSpec spec)
    {
        TierGate.Content();
        return Actions.Create(spec);
    }

    [McpServerTool(Name = "calendar_update_event"),
     Description(
     "Replaces an existing event matched by event_id with the spec. Fields you don't pass keep their previous value.")]
    public object UpdateEvent(
        [Description("Event id (GUID) from calendar_list_events.")] string event_id,
        [Description("New event spec. Same fields as calendar_create_event.")] EventSpec spec)
    {
        TierGate.Content();
        // event_id is forwarded as a raw string; nothing here parses it as a GUID.
        return Actions.Update(event_id, spec);
    }

    [McpServerTool(Name = "calendar_delete_events"),
     Description(
     "Deletes calendar events by id. Multiple deletes are bundled into one undo step. Max 500 ids per call.")]
    public object DeleteEvents(
        [Description("Event ids (GUIDs).")] string[] event_ids)
    {
        TierGate.Content();
        // The array reaches Delete as is, null or oversized included; unlike composition_delete,
        // this method makes no count check.
        return Actions.Delete(event_ids);
    }
}
