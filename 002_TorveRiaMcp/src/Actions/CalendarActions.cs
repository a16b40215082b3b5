/*
 * Calendar event tools run every public method's body through the dispatcher's Invoke and return
 * whatever that delegate returns, exceptions included. List reads the service's event collection
 * directly and returns a capped page plus the full count. Create, Update and Delete each build or
 * locate live events and hand the change to the global CommandsManager as an undoable command.
 * Private helpers turn loose spec strings into engine enums, throwing McpToolException on unknown
 * values. SerializeEvent then shapes events into anonymous objects with empty strings in place of
 * nulls.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TorveRia.Common;
using TorveRia.Common.Calendar;
using TorveRia.Common.Enums;
using static TorveRia.Common.GlobalCommands;
using TorveRia.Mcp.Hosting;
using TorveRia.Mcp.Permissions;
using NorraNia.Commands;

namespace TorveRia.Mcp.Actions;

/// <summary>
/// Production backend for the <c>calendar_*</c> family of tools. List reads directly;
/// Create/Update/Delete wrap their mutate in an undoable command.
/// </summary>
public sealed class CalendarActions : ICalendarActions
{
    /// <summary>
    /// Each public method wraps its work in this dispatcher's Invoke.
    /// </summary>
    private readonly IMcpDispatcher _dispatcher;
    /// <summary>
    /// Supplies the live event list, and is handed to every command so execute and undo act on the
    /// same collection.
    /// </summary>
    private readonly ICalendarEventService _svc;

    public CalendarActions(IMcpDispatcher dispatcher, ICalendarEventService svc)
    {
        _dispatcher = dispatcher;
        _svc = svc;
    }

    public object List(int? limit)
    {
        return _dispatcher.Invoke(() =>
        {
            // Worked values: null becomes 100, 0 becomes 1, 1000 becomes 500.
            int cap = Math.Clamp(limit ?? 100, 1, 500);
            // A null Events collection is treated as empty, and the list is taken once so the page
            // and the total come from the same snapshot.
            var all = (_svc.Events ?? new List<MyCalendarJsonEvent>()).ToList();
            var page = all.Take(cap).Select(SerializeEvent).ToList();
            // The total counts all events, not the page; with 750 events and limit 100 the reply
            // holds 100 events and total 750.
            return new { events = page, total = all.Count };
        });
    }

    public object Create(EventSpec spec)
    {
        return _dispatcher.Invoke(() =>
        {
            // With no existing event, BuildEvent generates a fresh Guid and defaults every field
            // the spec leaves null except start date, which must be given.
            var built = BuildEvent(spec, null);
            var cmd = new AddCalendarEventCommand(built, _svc);
            TorveRia.Common.GlobalCommands.CommandsManager.Execute(cmd);
            return SerializeEvent(built);
        });
    }

    public object Update(string eventId, EventSpec spec)
    {
        return _dispatcher.Invoke(() =>
        {
            // Guid.TryParse accepts the 32-digit "N" form that SerializeEvent emits, so ids
            // returned by List or Create can be passed straight back.
            if (string.IsNullOrWhiteSpace(eventId))
                throw new McpToolException("eventId is required", "eventId");
            if (!Guid.TryParse(eventId, out var gid))
                throw new McpToolException("eventId '" + eventId + "' is not a valid GUID", "eventId");
            var existing = _svc.Events?.FirstOrDefault(e => e.Id == gid);
            if (existing is null)
                throw new McpToolException("Event '" + eventId + "' not found");
            // The edit goes onto a copy so the existing instance keeps its old values, letting the
            // command swap between the two on execute and undo.
            var updated = new MyCalendarJsonEvent();
            updated.CopyFrom(existing);
            // Patch semantics: unlike Create, fields left null in the spec keep their current
            // values.
            ApplySpec(updated, spec);
            var cmd = new UpdateCalendarEventCommand(existing, updated, _svc);
            TorveRia.Common.GlobalCommands.CommandsManager.Execute(cmd);
            return SerializeEvent(updated);
        });
    }

    public object Delete(string[] eventIds)
    {
        return _dispatcher.Invoke(() =>
        {
            // An empty or null request returns without creating a command, so the undo stack is
            // untouched.
            if (eventIds is null || eventIds.Length == 0)
                return new { deleted = 0 };
            if (eventIds.Length > 500)
                throw new McpToolException("max 500 ids per call", "eventIds");
            // Resolve to live event instances up-front so the undo command carries real references.
            var guids = eventIds
                .Select(s => Guid.TryParse(s, out var g) ? g : (Guid?)null)
                .Where(g => g.HasValue)
                .Select(g => g!.Value)
                .ToHashSet();
            // Unparseable ids are dropped, duplicates collapse in the set, and unknown ids match
            // nothing; for example, one bad string, one id given twice and one missing id delete
            // one event.
            var existing = _svc.Events?
                .Where(e => e.Id.HasValue && guids.Contains(e.Id!.Value))
                .ToList() ?? new List<MyCalendarJsonEvent>();
            if (existing.Count == 0)
                return new { deleted = 0 };
            var subCmds = existing.Select(e => (GlobalUndoRelayCommand)new RemoveCalendarEventCommand(e, _svc)).ToList();
            // A single removal is executed directly, while several are grouped in one composite so
            // a single undo restores them all.
            if (subCmds.Count == 1)
            {
                TorveRia.Common.GlobalCommands.CommandsManager.Execute(subCmds[0]);
            }
            else
            {
                var composite = new TorveRia.Common.CompositeUndoCommand("delete calendar events", subCmds);
                TorveRia.Common.GlobalCommands.CommandsManager.Execute(composite);
            }
            // Reports events actually removed, not ids supplied.
            return new { deleted = existing.Count };
        });
    }

    private static MyCalendarJsonEvent BuildEvent(EventSpec spec, MyCalendarJsonEvent? existing)
    {
        if (spec is null)
            throw new ArgumentNullException(nameof(spec));
        // Defaults are title "Event", priority 0, both times "00:00" of type Time, DAILY every 1,
        // and an until date equal to the start date.
        var ev = new MyCalendarJsonEvent
        {
            Id = existing?.Id ?? Guid.NewGuid(),
            Title = spec.Title ?? existing?.Title ?? "Event",
            Priority = spec.Priority ?? 0,
            FromTime = spec.FromTime ?? "00:00",
            ToTime = spec.ToTime ?? "00:00",
            FromTimeType = ParseTimeType(spec.FromTimeType) ?? StartTimeType.Time,
            ToTimeType = ParseTimeType(spec.ToTimeType) ?? StartTimeType.Time,
            // Legacy field — populated with fixed defaults. FromTime/Type are the canonical values.
            StartTimeType = StartTimeType.Time,
            StartTime = "00:00",
            Freq = ParseFreq(spec.Freq) ?? Frequency.DAILY,
            Interval = spec.Interval ?? 1,
            StartDate = spec.StartDate ?? throw new McpToolException("spec.start_date is required (yyyy-MM-dd)", "spec"),
            UntilDate = spec.UntilDate ?? spec.StartDate,
        };
        // Type and id must come together; either alone throws, and neither leaves WhatPlaying
        // unset.
        if (!string.IsNullOrWhiteSpace(spec.WhatPlayingType) || spec.WhatPlayingId is not null)
        {
            if (string.IsNullOrWhiteSpace(spec.WhatPlayingType))
                throw new McpToolException("what_playing_type required when what_playing_id is set ('playlist' or 'cue')", "spec");
            if (spec.WhatPlayingId is null)
                throw new McpToolException("what_playing_id required when what_playing_type is set", "spec");
            ev.WhatPlaying = new WhatPlaying
            {
                EntityType = ParseEntityType(spec.WhatPlayingType),
                EntityId = spec.WhatPlayingId.Value,
            };
        }
        return ev;
    }

    /// <summary>
    /// Apply only non-null fields of the spec onto an existing event. Used by patch-style Update
    /// so callers can pass a sparse spec without overwriting fields they didn't intend to change.
    /// </summary>
    private static void ApplySpec(MyCalendarJsonEvent ev, EventSpec spec)
    {
        if (spec.Title != null) ev.Title = spec.Title;
        if (spec.StartDate != null) ev.StartDate = spec.StartDate;
        if (spec.UntilDate != null) ev.UntilDate = spec.UntilDate;
        if (spec.FromTime != null) ev.FromTime = spec.FromTime;
        if (spec.ToTime != null) ev.ToTime = spec.ToTime;
        if (spec.FromTimeType != null) ev.FromTimeType = ParseTimeType(spec.FromTimeType);
        if (spec.ToTimeType != null) ev.ToTimeType = ParseTimeType(spec.ToTimeType);
        // A blank frequency parses to null, so the current Freq is kept, while an unknown one
        // throws.
        if (spec.Freq != null) ev.Freq = ParseFreq(spec.Freq) ?? ev.Freq;
        if (spec.Interval.HasValue) ev.Interval = spec.Interval.Value;
        if (spec.Priority.HasValue) ev.Priority = spec.Priority.Value;
        // A type without an id leaves WhatPlaying unchanged here, whereas BuildEvent would reject
        // that pairing.
        if (spec.WhatPlayingType != null)
        {
            if (spec.WhatPlayingId.HasValue)
                ev.WhatPlaying = new WhatPlaying
                {
                    EntityType = ParseEntityType(spec.WhatPlayingType),
                    EntityId = spec.WhatPlayingId.Value,
                };
        }
    }

    /// <summary>
    /// Blank input returns null so callers can choose a default, and matching ignores case and
    /// padding, so " Sunset " gives Sunset.
    /// </summary>
    private static StartTimeType? ParseTimeType(string? s)
    {
        if (string.IsNullOrWhiteSpace(s))
            return null;
        return s.Trim().ToLowerInvariant() switch
        {
            "time" => StartTimeType.Time,
            "sunrise" => StartTimeType.Sunrise,
            "sunset" => StartTimeType.Sunset,
            _ => throw new McpToolException("Unknown time type '" + s + "' — use time/sunrise/sunset"),
        };
    }

    private static Frequency? ParseFreq(string? s)
    {
        if (string.IsNullOrWhiteSpace(s))
            return null;
        // Matching ignores case, so "weekly" gives WEEKLY.
        if (Enum.TryParse<Frequency>(s.Trim(), true, out var f))
            return f;
        throw new McpToolException("Unknown frequency '" + s + "' — use YEARLY/MONTHLY/WEEKLY/DAILY/HOURLY");
    }

    /// <summary>
    /// Parse the MCP-side what_playing_type into the engine EntityType. The JSON namespace uses a
    /// human-friendly vocabulary (playlist on the playback side, composition on the saved-look
    /// side); the engine still names the saved-look variant Composition internally.
    /// </summary>
    private static EntityType ParseEntityType(string s)
    {
        // Both callers check the string for null first; here it is trimmed and lowercased, so
        // "Playlist" and " playlist" both match.
        return s.Trim().ToLowerInvariant() switch
        {
            "playlist"    => EntityType.Playlist,
            "composition" => EntityType.Composition,
            // Backwards-compat: callers that predate the rename still work.
            "cue"         => EntityType.Composition,
            _ => throw new McpToolException("Unknown what_playing_type '" + s + "' — use 'playlist' (sequence of compositions) or 'composition' (single composition by id).")
        };
    }

    /// <summary>
    /// Ids use the "N" format of 32 hex digits with no hyphens; null time types are reported as
    /// Time.
    /// </summary>
    private static object SerializeEvent(MyCalendarJsonEvent ev) => new
    {
        id = ev.Id?.ToString("N") ?? string.Empty,
        title = ev.Title ?? string.Empty,
        priority = ev.Priority,
        freq = ev.Freq.ToString(),
        interval = ev.Interval,
        startDate = ev.StartDate ?? string.Empty,
        untilDate = ev.UntilDate ?? string.Empty,
        fromTime = ev.FromTime ?? string.Empty,
        toTime = ev.ToTime ?? string.Empty,
        fromTimeType = ev.FromTimeType?.ToString() ?? StartTimeType.Time.ToString(),
        toTimeType = ev.ToTimeType?.ToString() ?? StartTimeType.Time.ToString(),
        whatPlaying = ev.WhatPlaying is null ? null : (object)new
        {
            // The lowercased enum name matches the input vocabulary, so the value can be sent
            // back; an event created with "cue" reads back as "composition".
            entityType = ev.WhatPlaying.EntityType.ToString().ToLowerInvariant(),
            entityId = ev.WhatPlaying.EntityId,
        },
    };
}
