/*
 * Drives CalendarTools against the event list of a freshly started MediaTestHost. It checks the
 * JSON each tool returns, partial updates, undo through GlobalCommands, refusals raised as
 * McpToolException, and priority defaults. The McpContainer collection keeps these tests from
 * running in parallel with the other tests in it.
 */
using TorveRia.Common;
using TorveRia.Common.Calendar;
using TorveRia.Mcp.Actions;
using TorveRia.Mcp.Permissions;
using TorveRia.Mcp.Tools;
using Xunit;
using static TorveRia.Mcp.Tests.MediaTestHost;

namespace TorveRia.Mcp.Tests;

[Collection("McpContainer")]
public class CalendarToolsTests
{
    [Fact]
    public void Events_are_created_updated_and_deleted_through_the_calendar_service_with_undo()
    {
        var events = Start().Events;
        var tools = new CalendarTools();

        var created = Json(tools.CreateEvent(new EventSpec { Title = "Show", StartDate = "2026-12-24", FromTime = "18:00",
            WhatPlayingType = "composition", WhatPlayingId = 3, Freq = "weekly" }));
        string id = created.GetProperty("id").GetString()!;
        // The lower-case freq comes back upper-case.
        Assert.Equal("WEEKLY", created.GetProperty("freq").GetString());
        Assert.Equal("composition", created.GetProperty("whatPlaying").GetProperty("entityType").GetString());

        // Fields left out of the spec are kept, so the title stays "Show".
        tools.UpdateEvent(id, new EventSpec { ToTime = "23:00", FromTimeType = "sunset" });
        Assert.Equal("23:00", events.Single().ToTime);
        Assert.Equal("Show", events.Single().Title);
        GlobalCommands.Undo();
        // Undo restores the ToTime the event had before the update.
        Assert.Equal("00:00", events.Single().ToTime);

        // The unparseable id is skipped, so only one deletion is counted.
        Assert.Equal(1, Json(tools.DeleteEvents(new[] { id, "not-a-guid" })).GetProperty("deleted").GetInt32());
        Assert.Empty(events);
        GlobalCommands.Undo();
        Assert.Single(events);

        // Refused in turn: no StartDate, then a WhatPlayingId with no WhatPlayingType, then an id
        // that matches no event.
        Assert.Throws<McpToolException>(() => tools.CreateEvent(new EventSpec { Title = "No date" }));
        Assert.Throws<McpToolException>(() => tools.CreateEvent(new EventSpec { StartDate = "2026-01-01", WhatPlayingId = 1 }));
        Assert.Throws<McpToolException>(() => tools.UpdateEvent(Guid.NewGuid().ToString(), new EventSpec()));
    }

    [Fact]
    public void An_update_that_omits_priority_keeps_it_and_create_defaults_it_to_zero()
    {
        var events = Start().Events;
        var tools = new CalendarTools();

        string id = Json(tools.CreateEvent(new EventSpec { Title = "Show", StartDate = "2026-12-24", Priority = 5 }))
            .GetProperty("id").GetString()!;
        tools.UpdateEvent(id, new EventSpec { Title = "Renamed" });
        // An update without Priority keeps the 5 given at creation.
        Assert.Equal(("Renamed", 5), (events.Single().Title, events.Single().Priority));
        tools.UpdateEvent(id, new EventSpec { Priority = 2 });
        Assert.Equal(2, events.Single().Priority);

        Assert.Equal(0, Json(tools.CreateEvent(new EventSpec { Title = "Plain", StartDate = "2026-12-25" }))
            .GetProperty("priority").GetInt32());
    }
}
