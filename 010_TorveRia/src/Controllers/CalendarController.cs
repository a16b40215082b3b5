/*
 * Serves the web editor's calendar over HTTP, turning the calendar service, media player and
 * current-project service into flat DTOs and client edits back into calendar events. Reads pull
 * run state, fade settings, the event list, occurrence and timeline windows and live playback, and
 * map each event's target to a "scene" or "playlist" kind and a display name. Writes take the same
 * route each time: resolve the service, find the event by key, validate the client's shape through
 * CalendarEventForm or CalendarEventDragEditor, then add, update or remove plus rebuild the
 * timeline on the UI thread, and finally mark the project dirty. Keys come from the event itself,
 * so after any edit the client must switch to the returned key.
 */
using TorveRia.Common.Calendar;
using TorveRia.Common.Enums;
using TorveRia.Common.Interfaces;
using TorveRia.Web.Services;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Prism.Ioc;

namespace TorveRia.Controllers;

/// <summary>
/// The calendar / auto-play API: the event list for the current project, the editor's data for
/// each event (scene or playlist target, date range, time range, repeat, priority), occurrences
/// and timeline pieces, fade toggle, run state, and the playback status line —
/// <see cref="ICalendarEventService"/> mutations run through the UI thread.
/// </summary>
[ApiController]
[Authorize]
[Route("api/[controller]")]
public class CalendarController : ControllerBase
{
    /// <summary>
    /// Each read resolves through the Prism container locator rather than constructor injection;
    /// every action reads these once into locals and answers 500 when the calendar service cannot
    /// be resolved.
    /// </summary>
    private static ICalendarEventService? Service => ContainerLocator.Container.Resolve<ICalendarEventService>();
    private static IMediaPlayer? Player => ContainerLocator.Container.Resolve<IMediaPlayer>();
    private static ICurrentLsProjectService? ProjectService => ContainerLocator.Container.Resolve<ICurrentLsProjectService>();
    /// <summary>
    /// Injected tracker of unsaved changes, keyed by the current project's filename; actions that
    /// change events mark it, and the status reports it.
    /// </summary>
    private readonly ProjectSaveState _saveState;

    /// <summary>
    /// Wire values for an event's target kind; KindOf maps to them and ToForm compares against the
    /// playlist value, treating anything else as a scene.
    /// </summary>
    private const string KindScene = "scene";
    private const string KindPlaylist = "playlist";

    public CalendarController(ProjectSaveState saveState) => _saveState = saveState;

    /// <summary>Any add/update/remove/drag of an event dirties the project for the save prompts.</summary>
    private void MarkProjectChanged() => _saveState.MarkChanged(ProjectService?.CurrentProject?.Filename);

    /// <summary>
    /// Polled status line; several fields depend on whether the service is running and on whether
    /// its current event is the blackout event.
    /// </summary>
    [HttpGet("status")]
    public ActionResult<CalendarStatusDto> GetStatus()
    {
        var service = Service;
        var player = Player;
        if (service is null)
        {
            return StatusCode(StatusCodes.Status500InternalServerError);
        }

        // True when running but the current event is the blackout event by reference, which means
        // no user event is active; the playback line then shows "waiting for event" instead of the
        // player's own status.
        var runningPast = service.CurrentRunState == CalendarRunState.Run
            && ReferenceEquals(service.CurrentCalendarEvent?.E, service.BlackoutCalendarJsonEvent);

        // EventHeader and CurrentEventKey are only filled while running a non-blackout event, so a
        // stopped or waiting calendar reports an empty header and a null key.
        var status = new CalendarStatusDto
        {
            ProjectOpen = ProjectService?.CurrentProject is not null,
            RunState = service.CurrentRunState.ToString().ToLowerInvariant(),
            StatusPlayback = runningPast ? "waiting for event" : player.Status,
            EventHeader = service.CurrentRunState == CalendarRunState.Run
                && service.CurrentCalendarEvent is not null
                && !ReferenceEquals(service.CurrentCalendarEvent.E, service.BlackoutCalendarJsonEvent)
                    ? service.CurrentCalendarEvent.E.Title
                    : string.Empty,
            PlaylistHeader = player.PlaylistHeader ?? string.Empty,
            CompositionHeader = player.CompositionHeader ?? string.Empty,
            FadeEnabled = service.EventFadeEnabled,
            FadeSeconds = service.EventFadeSeconds,
            UnsavedChanges = _saveState.HasUnsavedChanges(ProjectService?.CurrentProject?.Filename),
            CurrentEventKey = service.CurrentRunState == CalendarRunState.Run
                && service.CurrentCalendarEvent?.E is not null
                && !CalendarUserEvents.IsBlackout(service.CurrentCalendarEvent.E,
                    service.BlackoutCalendarJsonEvent)
                    ? CalendarEventKey.Of(service.CurrentCalendarEvent.E)
                    : null,
            Live = GetLive(player),
        };

        return Ok(status);
    }

    [HttpPost("start")]
    public IActionResult Start()
    {
        var service = Service;
        if (service is null)
        {
            return StatusCode(StatusCodes.Status500InternalServerError);
        }
        // Only the run state is set here; the response is 204 with no body.
        service.CurrentRunState = CalendarRunState.Run;
        return NoContent();
    }

    [HttpPost("stop")]
    public IActionResult Stop()
    {
        var service = Service;
        if (service is null)
        {
            return StatusCode(StatusCodes.Status500InternalServerError);
        }
        service.CurrentRunState = CalendarRunState.Stop;
        return NoContent();
    }

    [HttpPost("fade")]
    public IActionResult SetFade(FadeDto dto)
    {
        var service = Service;
        if (service is null)
        {
            return StatusCode(StatusCodes.Status500InternalServerError);
        }
        // The enabled flag is stored as sent, while the duration is clamped to 0..3600 seconds, so
        // -5 becomes 0 and 7200 becomes 3600.
        service.EventFadeEnabled = dto.Enabled;
        service.EventFadeSeconds = Math.Clamp(dto.Seconds, 0, 3600);
        return NoContent();
    }

    // ---- the editor's data --------------------------------------------------

    [HttpGet("targets")]
    public ActionResult<List<PlayTargetDto>> Targets()
    {
        var service = Service;
        if (service is null)
        {
            return StatusCode(StatusCodes.Status500InternalServerError);
        }
        // Lists every play target the service offers, with its type collapsed to the two wire
        // kinds.
        return Ok(service.GetPlayTargets()
            .Select(t => new PlayTargetDto(KindOf(t.Type), t.Id, t.Header))
            .ToList());
    }

    [HttpGet("events")]
    public ActionResult<List<EventDto>> Events()
    {
        var service = Service;
        if (service is null)
        {
            return StatusCode(StatusCodes.Status500InternalServerError);
        }
        // The id-to-name map is built once per request, so naming each event is a dictionary
        // lookup rather than a new scan of the targets.
        var targets = TargetNames(service);
        return Ok(CalendarUserEvents.Of(service)
            .Select(e => ToDto(e, targets))
            .ToList());
    }

    /// <summary>
    /// The user events' concrete occurrences inside one window of at most 62 days; the recurrence
    /// math is done by the calendar service.</summary>
    [HttpGet("occurrences")]
    public ActionResult<List<OccurrenceDto>> Occurrences(
        [FromQuery] string from, [FromQuery] string to)
    {
        var service = Service;
        if (service is null)
        {
            return StatusCode(StatusCodes.Status500InternalServerError);
        }
        // Both dates must parse, the range must not run backwards, and the span may be at most 62
        // days: a to 62 days after from passes, 63 days after is rejected with 400.
        if (!CalendarEventForm.TryParseDate(from, out var fromDate)
            || !CalendarEventForm.TryParseDate(to, out var toDate)
            || toDate < fromDate
            || (toDate - fromDate).TotalDays > 62) // a month's grid plus overflow, with headroom
        {
            return BadRequest();
        }
        var targets = TargetNames(service);
        // Adding a day turns the inclusive last day into an exclusive bound at the start of the
        // following day.
        return Ok(service.GetOccurrences(fromDate, toDate.AddDays(1)) // `to` is inclusive
            .Select(i =>
            {
                var (e, start, end) = (i.E, i.Start, i.End);
                // An event with nothing set to play is reported as a scene with target id 0 and an
                // empty name; Editable is true only when the simple form can represent the event.
                return new OccurrenceDto(CalendarEventKey.Of(e), e.Title ?? string.Empty,
                    KindOf(e.WhatPlaying?.EntityType ?? EntityType.Composition),
                    e.WhatPlaying?.EntityId ?? 0, TargetName(e, targets), e.Priority,
                    start, end, CalendarEventForm.TryFrom(e) is not null);
            })
            .ToList());
    }

    /// <summary>
    /// The composited timeline pieces inside one window of at most 62 days: each piece's own
    /// start/end plus the start/end of the occurrence it belongs to.
    /// </summary>
    [HttpGet("timeline")]
    public ActionResult<List<TimelinePieceDto>> Timeline(
        [FromQuery] string from, [FromQuery] string to)
    {
        var service = Service;
        if (service is null)
        {
            return StatusCode(StatusCodes.Status500InternalServerError);
        }
        // Same window rule as occurrences: parseable dates, not reversed, at most 62 days apart.
        if (!CalendarEventForm.TryParseDate(from, out var fromDate)
            || !CalendarEventForm.TryParseDate(to, out var toDate)
            || toDate < fromDate
            || (toDate - fromDate).TotalDays > 62) // a month's grid plus overflow, with headroom
        {
            return BadRequest();
        }
        var targets = TargetNames(service);
        // The service is asked for pieces up to the start of the day after to, matching the
        // occurrence query.
        return Ok(service.GetTimelinePieces(fromDate, toDate.AddDays(1)) // `to` is inclusive
            .Select(p =>
            {
                var e = p.E;
                return new TimelinePieceDto(CalendarEventKey.Of(e), e.Title ?? string.Empty,
                    KindOf(e.WhatPlaying?.EntityType ?? EntityType.Composition),
                    e.WhatPlaying?.EntityId ?? 0, TargetName(e, targets), e.Priority,
                    p.Start, p.End, p.Occurrence.Start, p.Occurrence.End,
                    CalendarEventForm.TryFrom(e) is not null);
            })
            .ToList());
    }

    [HttpPost("events")]
    public async Task<IActionResult> Create(EventFormDto dto)
    {
        var service = Service;
        if (service is null)
        {
            return StatusCode(StatusCodes.Status500InternalServerError);
        }
        // A new event needs an open project to be saved into, so without one the request fails
        // with 409 before the body is validated.
        if (ProjectService?.CurrentProject is null)
        {
            return Conflict(); // nothing to save the event into
        }
        // On failure ToForm reports the rejected field's name, which RejectedField pairs with the
        // submitted value for a 400 body.
        var form = ToForm(dto, out var error);
        if (form is null)
        {
            return BadRequest(RejectedField(dto, error));
        }
        // The JSON event is built before switching threads, so the UI-thread delegate only adds it
        // and rebuilds.
        var created = form.ToJsonEvent();
        // Adding and rebuilding run in one UI-thread call, so the rebuilt timeline already
        // contains the new event before the project is marked changed.
        await UiThread.RunAsync(() =>
        {
            service.AddEvent(created);
            service.RebuildTimeline();
        });
        MarkProjectChanged();
        // The key is derived from the created event, which is how later update, drag and delete
        // requests find it.
        return Ok(new KeyDto(CalendarEventKey.Of(created)));
    }

    [HttpPut("events/{key}")]
    public async Task<IActionResult> Update(string key, EventFormDto dto)
    {
        var service = Service;
        if (service is null)
        {
            return StatusCode(StatusCodes.Status500InternalServerError);
        }
        // Only user events are searched, so a key that matches no user event gives 404.
        var existing = CalendarEventKey.Find(CalendarUserEvents.Of(service), key);
        if (existing is null)
        {
            return NotFound();
        }
        // An event the simple form cannot represent is refused with 409 "advanced", so saving
        // through the simple editor does not replace a definition it could not show.
        if (CalendarEventForm.TryFrom(existing) is null)
        {
            return Conflict(new { error = "advanced" });
        }
        var form = ToForm(dto, out var error);
        if (form is null)
        {
            return BadRequest(RejectedField(dto, error));
        }
        // The existing event is replaced by a fresh one built from the form rather than edited in
        // place.
        var updated = form.ToJsonEvent();
        await UiThread.RunAsync(() =>
        {
            service.Update(existing, updated);
            service.RebuildTimeline();
        });
        MarkProjectChanged();
        // The key is derived from the new event, so the client must use the returned key from here
        // on.
        return Ok(new KeyDto(CalendarEventKey.Of(updated)));
    }

    /// <summary>
    /// Timetable drag/resize for one user event. The edit itself is done by
    /// CalendarEventDragEditor; an event it can't bound on the given day is undraggable.
    /// </summary>
    [HttpPost("events/{key}/drag")]
    public async Task<IActionResult> Drag(string key, DragDto dto)
    {
        var service = Service;
        if (service is null)
        {
            return StatusCode(StatusCodes.Status500InternalServerError);
        }
        var existing = CalendarEventKey.Find(CalendarUserEvents.Of(service), key);
        if (existing is null)
        {
            return NotFound();
        }
        // A missing PlateDay is parsed as an empty string; a day that does not parse gives 400
        // naming the field and the value sent.
        if (!CalendarEventForm.TryParseDate(dto.PlateDay ?? string.Empty, out var plateDay))
        {
            return BadRequest(new { field = nameof(DragDto.PlateDay), value = dto.PlateDay });
        }
        // Mode is trimmed and lower-cased before matching, so "ResizeStart" and " move " are
        // accepted, while any other value becomes null and gives 400.
        var mode = (dto.Mode ?? string.Empty).Trim().ToLowerInvariant() switch
        {
            "move" => CalendarDragMode.Move,
            "resizestart" => CalendarDragMode.ResizeStart,
            "resizeend" => CalendarDragMode.ResizeEnd,
            _ => (CalendarDragMode?)null,
        };
        if (mode is null)
        {
            return BadRequest(new { field = nameof(DragDto.Mode), value = dto.Mode });
        }
        // The drag editor must be able to bound the event on the gesture's start day; if it
        // cannot, the event is reported as undraggable with 409 before any edit is tried.
        if (CalendarEventDragEditor.Bounds(existing, plateDay) is null)
        {
            return Conflict(new { error = "undraggable" });
        }
        // Minutes become a TimeSpan and days pass through as a count; a null result means the drag
        // left the event unchanged.
        var updated = CalendarEventDragEditor.Apply(existing, plateDay, mode.Value,
            System.TimeSpan.FromMinutes(dto.TimeDeltaMinutes), dto.DayDelta);
        if (updated is null)
        {
            // A drag that changes nothing keeps the event and its key.
            return Ok(new KeyDto(key));
        }
        // Update and rebuild again share one UI-thread call, and the project is only marked
        // changed when an event was actually replaced.
        await UiThread.RunAsync(() =>
        {
            service.Update(existing, updated);
            service.RebuildTimeline();
        });
        MarkProjectChanged();
        return Ok(new KeyDto(CalendarEventKey.Of(updated)));
    }

    [HttpDelete("events/{key}")]
    public async Task<IActionResult> Delete(string key)
    {
        var service = Service;
        if (service is null)
        {
            return StatusCode(StatusCodes.Status500InternalServerError);
        }
        // Unknown keys give 404; a found event is removed and the timeline rebuilt on the UI
        // thread before the 204.
        var existing = CalendarEventKey.Find(CalendarUserEvents.Of(service), key);
        if (existing is null)
        {
            return NotFound();
        }
        await UiThread.RunAsync(() =>
        {
            service.Remove(existing);
            service.RebuildTimeline();
        });
        MarkProjectChanged();
        return NoContent();
    }

    /// <summary>
    /// Names the rejected field and its submitted value for the client's inline error; fields
    /// without a mapped value report none.</summary>
    private static object RejectedField(EventFormDto dto, string? field) => new
    {
        field,
        value = field switch
        {
            nameof(EventFormDto.StartTime) => dto.StartTime,
            nameof(EventFormDto.EndTime) => dto.EndTime,
            nameof(EventFormDto.End) => dto.End,
            nameof(EventFormDto.FromDate) => dto.FromDate,
            nameof(EventFormDto.ToDate) => dto.ToDate,
            nameof(EventFormDto.Repeat) => dto.Repeat,
            nameof(EventFormDto.YearMonth) => dto.YearMonth.ToString(System.Globalization.CultureInfo.InvariantCulture),
            nameof(EventFormDto.YearDay) => dto.YearDay.ToString(System.Globalization.CultureInfo.InvariantCulture),
            nameof(EventFormDto.Interval) => dto.Interval.ToString(System.Globalization.CultureInfo.InvariantCulture),
            nameof(EventFormDto.RepeatCount) => dto.RepeatCount.ToString(System.Globalization.CultureInfo.InvariantCulture),
            _ => null,
        },
    };

    // ---- mapping ------------------------------------------------------------

    private static CalendarEventForm? ToForm(EventFormDto dto, out string? error)
    {
        // The form is filled from the DTO first, with null strings turned into empty ones, a blank
        // ToDate into null, and any kind other than "playlist" in any case into a composition;
        // Repeat and End are parsed afterwards.
        var form = new CalendarEventForm
        {
            Title = dto.Title ?? string.Empty,
            Kind = string.Equals(dto.Kind, KindPlaylist, System.StringComparison.OrdinalIgnoreCase)
                ? EntityType.Playlist
                : EntityType.Composition,
            TargetId = dto.TargetId,
            StartTime = dto.StartTime ?? string.Empty,
            EndTime = dto.EndTime ?? string.Empty,
            FromDate = dto.FromDate ?? string.Empty,
            ToDate = string.IsNullOrWhiteSpace(dto.ToDate) ? null : dto.ToDate,
            Priority = dto.Priority,
            Interval = dto.Interval,
            // Out-of-range day ints are dropped.
            WeekDays = (dto.WeekDays ?? new List<int>())
                .Where(d => d is >= 0 and <= 6)
                .Select(d => (WeekDay)d)
                .ToList(),
            MonthDays = dto.MonthDays ?? new List<int>(),
            YearMonth = dto.YearMonth,
            YearDay = dto.YearDay,
            RepeatCount = dto.RepeatCount,
        };
        // Case-insensitive enum parse, so "Weekly" and "weekly" both work; a null or unknown name
        // reports Repeat as the rejected field.
        if (!Enum.TryParse(dto.Repeat, true, out CalendarFormRepeat repeat))
        {
            error = nameof(EventFormDto.Repeat);
            return null;
        }
        form.Repeat = repeat;
        // End is parsed the same way; it is checked before the one-shot rule, so a bad End is
        // rejected even when the repeat is once.
        if (!Enum.TryParse(dto.End, true, out CalendarFormEnd end))
        {
            error = nameof(EventFormDto.End);
            return null;
        }
        form.End = end;
        // A one-shot has no end rule.
        if (repeat == CalendarFormRepeat.Once)
        {
            form.End = CalendarFormEnd.Never;
            form.ToDate = null;
        }
        // Validate returns the name of the first bad field or null; only a null result hands the
        // form back.
        error = form.Validate();
        return error is null ? form : null;
    }

    private static EventDto ToDto(MyCalendarJsonEvent e, Dictionary<(EntityType Type, int Id), string> targets)
    {
        // A null form marks the event as beyond the simple editor, which sets Editable and picks
        // which branch below fills the DTO.
        var form = CalendarEventForm.TryFrom(e);
        var dto = new EventDto
        {
            Key = CalendarEventKey.Of(e),
            Title = e.Title ?? string.Empty,
            Kind = KindOf(e.WhatPlaying?.EntityType ?? EntityType.Composition),
            TargetId = e.WhatPlaying?.EntityId ?? 0,
            Target = TargetName(e, targets),
            Priority = e.Priority,
            Editable = form is not null,
        };
        if (form is not null)
        {
            // Repeat and End are sent as lower-cased enum names, which ToForm's case-insensitive
            // parse reads back unchanged when the client saves.
            dto.Repeat = form.Repeat.ToString().ToLowerInvariant();
            dto.Interval = form.Interval;
            dto.WeekDays = form.WeekDays.Select(d => (int)d).ToList();
            dto.MonthDays = form.MonthDays.ToList();
            dto.YearMonth = form.YearMonth;
            dto.YearDay = form.YearDay;
            dto.StartTime = form.StartTime;
            dto.EndTime = form.EndTime;
            dto.FromDate = form.FromDate;
            dto.End = form.End.ToString().ToLowerInvariant();
            dto.ToDate = form.ToDate;
            dto.RepeatCount = form.RepeatCount;
            return dto;
        }
        // Events the simple editor can't represent report their raw times and a summary.
        dto.Repeat = "custom";
        // Raw times fall back from FromTime to StartTime and from ToTime to UntilTime, then to
        // empty; editor-only fields keep their DTO defaults.
        dto.StartTime = e.FromTime ?? e.StartTime ?? string.Empty;
        dto.EndTime = e.ToTime ?? e.UntilTime ?? string.Empty;
        dto.FromDate = e.StartDate ?? string.Empty;
        dto.ToDate = e.UntilDate;
        dto.Advanced = AdvancedSummary(e);
        return dto;
    }

    /// <summary>A short human label for a definition the simple editor would rewrite.</summary>
    private static string AdvancedSummary(MyCalendarJsonEvent e)
    {
        // Parts are joined with a middle dot, e.g. frequency weekly, Interval 2 and Count 5 give
        // "weekly · ×2 · count 5"; an Interval of 1 or less adds nothing.
        var parts = new List<string> { e.Freq.ToString().ToLowerInvariant() }; // daily/weekly/...
        if (e.Interval > 1)
        {
            parts.Add("×" + e.Interval.ToString(System.Globalization.CultureInfo.InvariantCulture));
        }
        if (e.Count != null)
        {
            parts.Add("count " + e.Count.Value.ToString(System.Globalization.CultureInfo.InvariantCulture));
        }
        // Time types other than a plain time are named, for the from, to and start time alike.
        if (e.FromTimeType is { } fromType && fromType != StartTimeType.Time)
        {
            parts.Add(fromType.ToString().ToLowerInvariant());
        }
        if (e.ToTimeType is { } toType && toType != StartTimeType.Time)
        {
            parts.Add(toType.ToString().ToLowerInvariant());
        }
        if (e.StartTimeType != StartTimeType.Time)
        {
            parts.Add(e.StartTimeType.ToString().ToLowerInvariant());
        }
        if (e.ByMonth is { Count: > 0 })
        {
            parts.Add("bymonth");
        }
        if (e.ByMonthDay is { Count: > 0 })
        {
            parts.Add("bymonthday");
        }
        if (e.ByWeekDay is { Count: > 0 })
        {
            // Weekdays are listed by their own text form, joined by commas without spaces.
            parts.Add(string.Join(",", e.ByWeekDay));
        }
        return string.Join(" · ", parts);
    }

    private static Dictionary<(EntityType Type, int Id), string> TargetNames(
        ICalendarEventService service)
    {
        var names = new Dictionary<(EntityType Type, int Id), string>();
        foreach (var t in service.GetPlayTargets())
        {
            // The indexer overwrites rather than throws, so a repeated type and id pair keeps the
            // last header.
            names[(t.Type, t.Id)] = t.Header;
        }
        return names;
    }

    private static string TargetName(
        MyCalendarJsonEvent e, Dictionary<(EntityType Type, int Id), string> targets)
    {
        var what = e.WhatPlaying;
        if (what is null)
        {
            return string.Empty;
        }
        // A target missing from the map is named by its id, e.g. 42 gives "#42"; an event with
        // nothing to play gets an empty name.
        return targets.TryGetValue((what.EntityType, what.EntityId), out var header)
            ? header
            : "#" + what.EntityId.ToString(System.Globalization.CultureInfo.InvariantCulture);
    }

    /// <summary>Anything but a playlist is a scene.</summary>
    private static string KindOf(EntityType type) =>
        type == EntityType.Playlist ? KindPlaylist : KindScene;

    /// <summary>
    /// No live item is reported while the player is blacked out or has no first media item.
    /// </summary>
    private static LiveDto? GetLive(IMediaPlayer player)
    {
        if (player.IsBlackout)
        {
            return null;
        }
        var item = player.GetFirstMediaItem();
        if (item is null)
        {
            return null;
        }
        // Duration and elapsed are sent in seconds and fall back to 0 when the item has no time
        // container.
        var timing = item.TimeManagerContainer;
        return new LiveDto(item.ID, item.Header ?? string.Empty,
            timing?.Duration.TotalSeconds ?? 0, timing?.Elapsed.TotalSeconds ?? 0);
    }

    /// <summary>
    /// Body of the status poll; RunState holds the service's run state as a lower-case enum name.
    /// </summary>
    public class CalendarStatusDto
    {
        public bool ProjectOpen { get; set; }
        public string RunState { get; set; } = "stop";
        public string? StatusPlayback { get; set; }
        public string? EventHeader { get; set; }
        public string? PlaylistHeader { get; set; }
        public string? CompositionHeader { get; set; }
        public bool FadeEnabled { get; set; }
        public int FadeSeconds { get; set; }
        public bool UnsavedChanges { get; set; }
        public string? CurrentEventKey { get; set; }
        public LiveDto? Live { get; set; }
    }

    /// <summary>
    /// Live playback item; Duration and Elapsed are in seconds.
    /// </summary>
    public record LiveDto(int Id, string Header, double Duration, double Elapsed);

    public record PlayTargetDto(string Kind, int Id, string Header);

    /// <summary>
    /// One event for the editor list; editor fields are filled only when Editable is true, while
    /// Advanced is set only for events shown with repeat "custom".
    /// </summary>
    public class EventDto
    {
        public string Key { get; set; } = string.Empty;
        public string Title { get; set; } = string.Empty;
        public string Kind { get; set; } = KindScene;  // "scene" | "playlist"
        public int TargetId { get; set; }
        public string Target { get; set; } = string.Empty;
        public string Repeat { get; set; } = "once";   // editor option, or "custom"
        public int Interval { get; set; } = 1;
        public List<int> WeekDays { get; set; } = new();
        public List<int> MonthDays { get; set; } = new();
        public int YearMonth { get; set; }
        public int YearDay { get; set; }
        public string StartTime { get; set; } = string.Empty;
        public string EndTime { get; set; } = string.Empty;
        public string FromDate { get; set; } = string.Empty;
        public string End { get; set; } = "never";
        public string? ToDate { get; set; }
        public int RepeatCount { get; set; } = 1;
        public int Priority { get; set; }
        public bool Editable { get; set; }
        public string? Advanced { get; set; }
    }

    /// <summary>
    /// One occurrence of a user event; Start and End come from the calendar service and Editable
    /// matches the event list's flag.
    /// </summary>
    public record OccurrenceDto(string Key, string Title, string Kind, int TargetId, string Target,
        int Priority, System.DateTime Start, System.DateTime End, bool Editable);

    /// <summary>
    /// Like an occurrence, but Start and End are the piece's own span and the Occurrence fields
    /// carry its parent occurrence's span.
    /// </summary>
    public record TimelinePieceDto(string Key, string Title, string Kind, int TargetId, string Target,
        int Priority, System.DateTime Start, System.DateTime End, System.DateTime OccurrenceStart,
        System.DateTime OccurrenceEnd, bool Editable);

    /// <summary>Create and edit take the same shape; the server maps it to a form and back to JSON.</summary>
    public class EventFormDto
    {
        public string Title { get; set; } = string.Empty;
        public string Kind { get; set; } = KindScene;
        public int TargetId { get; set; }
        /// <summary>
        /// Defaults apply to fields the client leaves out, so an omitted time range becomes 18:00
        /// to 22:00 and an omitted repeat becomes once.
        /// </summary>
        public string StartTime { get; set; } = "18:00";
        public string EndTime { get; set; } = "22:00";
        public string Repeat { get; set; } = "once";
        public int Interval { get; set; } = 1;
        /// <summary>
        /// Null day lists are accepted; ToForm treats them as empty, and weekday numbers outside
        /// 0..6 are dropped before validation.
        /// </summary>
        public List<int>? WeekDays { get; set; }
        public List<int>? MonthDays { get; set; }
        public int YearMonth { get; set; }
        public int YearDay { get; set; }
        public string FromDate { get; set; } = string.Empty;
        public string End { get; set; } = "never";
        public string? ToDate { get; set; }
        public int RepeatCount { get; set; } = 1;
        /// <summary>
        /// A new form defaults to priority 1, whereas EventDto starts at 0 until filled from the
        /// event.
        /// </summary>
        public int Priority { get; set; } = 1;
    }

    /// <summary>
    /// Seconds is clamped to 0..3600 by SetFade.
    /// </summary>
    public record FadeDto(bool Enabled, int Seconds);

    /// <summary>One committed timetable drag/resize. PlateDay is the day the gesture started on;
    /// TimeDeltaMinutes / DayDelta are the total displacement. Mode is "move" or
    /// "resizeStart" / "resizeEnd".</summary>
    public class DragDto
    {
        public string PlateDay { get; set; } = string.Empty;
        public string Mode { get; set; } = "move";
        /// <summary>
        /// Both deltas are whole numbers: minutes become a TimeSpan and days pass straight to the
        /// drag editor.
        /// </summary>
        public int TimeDeltaMinutes { get; set; }
        public int DayDelta { get; set; }
    }

    /// <summary>The key of a created or changed event.</summary>
    public record KeyDto(string Key);
}
