/*
 * Tests that a calendar form becomes a stored event and reads back again, and that the event clock
 * judges days and periods from that event. Weekly() is the shared sample form; each test converts
 * it afresh, so edits in one test never reach another. The tests also cover midnight-crossing
 * single events, yearly rules, deep copies and their keys, validation failures, forms that cannot
 * represent an event, and dragging.
 */
using TorveRia.Common.Calendar;
using TorveRia.Common.Enums;

namespace TorveRia.Common.Tests;

public class CalendarTests
{
    /// <summary>
    /// The title has padding and the week days are unsorted with a duplicate, to check that
    /// conversion trims, removes duplicates and sorts.
    /// </summary>
    private static CalendarEventForm Weekly() => new()
    {
        Title = " Evening ", Kind = EntityType.Playlist, TargetId = 7, Priority = 3,
        StartTime = "18:30", EndTime = "23:00",
        Repeat = CalendarFormRepeat.Weekly, Interval = 2, WeekDays = [WeekDay.WE, WeekDay.MO, WeekDay.WE],
        FromDate = "2025-01-01", End = CalendarFormEnd.Count, RepeatCount = 10,
    };

    [Fact]
    public void Weekly_form_becomes_an_event_that_matches_its_days_and_reads_back()
    {
        MyCalendarJsonEvent e = Weekly().ToJsonEvent();

        // The title comes back trimmed.
        Assert.Equal("Evening", e.Title);
        Assert.Equal(Frequency.WEEKLY, e.Freq);
        // The duplicate Wednesday is dropped and the days are sorted from Monday.
        Assert.Equal(new[] { WeekDay.MO, WeekDay.WE }, e.ByWeekDay);
        // 2025-01-01 is a Wednesday, the first selected day on or after the start.
        Assert.Equal("2025-01-01", e.StartDate);
        Assert.False(e.IsSingleEvent());
        // The Monday five days after the start is a selected day inside the rule, while the
        // following Tuesday is not.
        Assert.True(CalendarEventClock.MatchesRule(e, new DateTime(2025, 1, 6)));
        Assert.False(CalendarEventClock.MatchesRule(e, new DateTime(2025, 1, 7)));
        Assert.Equal(new DateTime(2025, 1, 1, 18, 30, 0), CalendarEventClock.PeriodStart(e));

        // Reading back recovers repeat, interval, times, end rule, count and target, so the form
        // and the event hold the same data.
        CalendarEventForm back = CalendarEventForm.TryFrom(e);
        Assert.NotNull(back);
        Assert.Equal((CalendarFormRepeat.Weekly, 2, "18:30", "23:00", CalendarFormEnd.Count, 10, EntityType.Playlist, 7),
            (back.Repeat, back.Interval, back.StartTime, back.EndTime, back.End, back.RepeatCount, back.Kind, back.TargetId));
    }

    [Fact]
    public void Once_over_midnight_ends_next_day()
    {
        var form = new CalendarEventForm
        {
            Title = "Party", StartTime = "22:00", EndTime = "02:00", FromDate = "2025-03-08", Repeat = CalendarFormRepeat.Once,
        };
        MyCalendarJsonEvent e = form.ToJsonEvent();

        Assert.True(e.IsSingleEvent());
        // The end time is earlier than the start time, so the end rolls to the next day and the
        // period spans 22:00 to 02:00.
        Assert.Equal(new DateTime(2025, 3, 9, 2, 0, 0), CalendarEventClock.PeriodEnd(e));
        DateTime start = new(2025, 3, 8), end = new(2025, 3, 10);
        // Clipping a two-day window to the event leaves exactly the four-hour period.
        Assert.True(CalendarEventClock.ClipToPeriod(e, ref start, ref end));
        Assert.Equal(TimeSpan.FromHours(4), end - start);
        Assert.Equal(CalendarFormRepeat.Once, CalendarEventForm.TryFrom(e).Repeat);
    }

    [Fact]
    public void Yearly_event_in_december_matches_its_day()
    {
        var form = new CalendarEventForm
        {
            Title = "Xmas", FromDate = "2025-01-01", Repeat = CalendarFormRepeat.Yearly, YearMonth = 12, YearDay = 25,
        };
        MyCalendarJsonEvent e = form.ToJsonEvent();

        Assert.Equal(Month.December, Assert.Single(e.ByMonth));
        // The start date moves forward from the form's first date to the first chosen month and
        // day.
        Assert.Equal("2025-12-25", e.StartDate);
        Assert.True(CalendarEventClock.MatchesRule(e, new DateTime(2026, 12, 25)));
        Assert.False(CalendarEventClock.MatchesRule(e, new DateTime(2026, 11, 25)));
        Assert.Equal(12, CalendarEventForm.TryFrom(e).YearMonth);
    }

    [Fact]
    public void Copy_is_independent_and_found_by_its_key()
    {
        MyCalendarJsonEvent e = Weekly().ToJsonEvent();
        var copy = new MyCalendarJsonEvent();
        copy.CopyFrom(e);
        // The copy has the same key as the original, so Find returns the copy itself, and
        // IsBlackout treats the two as matching.
        Assert.Same(copy, CalendarEventKey.Find(new[] { copy }, CalendarEventKey.Of(e)));
        Assert.True(CalendarUserEvents.IsBlackout(copy, e));

        // Adding a day to the copy must not change the original's list, which shows CopyFrom
        // copies the week-day list instead of sharing it. The key changes with the days.
        copy.ByWeekDay.Add(WeekDay.FR);
        Assert.Equal(2, e.ByWeekDay.Count);
        Assert.NotEqual(CalendarEventKey.Of(e), CalendarEventKey.Of(copy));
    }

    [Fact]
    public void Invalid_forms_name_the_field_and_refuse_conversion()
    {
        var form = Weekly();
        form.WeekDays = [];
        // Validate returns the name of the field at fault, and ToJsonEvent refuses a form that
        // fails validation.
        Assert.Equal(nameof(CalendarEventForm.WeekDays), form.Validate());
        Assert.Throws<InvalidOperationException>(() => form.ToJsonEvent());

        form = Weekly();
        form.End = CalendarFormEnd.ToDate;
        // The end date comes before the form's first date.
        form.ToDate = "2024-12-31";
        Assert.Equal(nameof(CalendarEventForm.ToDate), form.Validate());

        // A date written with dots does not parse, and the result is DateTime.MinValue rather than
        // an exception.
        Assert.Equal(DateTime.MinValue, MyCalendarJsonEvent.ConvertToDate("31.12.2024"));
    }

    [Fact]
    public void Events_the_form_cannot_show_are_not_turned_into_forms()
    {
        // Group play and a sunset-based start have no form field, so TryFrom returns null instead
        // of a lossy form.
        MyCalendarJsonEvent e = Weekly().ToJsonEvent();
        e.PlaysByGroups = true;
        Assert.Null(CalendarEventForm.TryFrom(e));

        e = Weekly().ToJsonEvent();
        e.FromTimeType = StartTimeType.Sunset;
        Assert.Null(CalendarEventForm.TryFrom(e));
    }

    [Fact]
    public void Dragging_a_weekly_piece_a_day_later_shifts_its_days_in_a_copy()
    {
        MyCalendarJsonEvent e = Weekly().ToJsonEvent();
        // Moving by one day and one hour shifts Monday and Wednesday to Tuesday and Thursday and
        // the start time to 19:30. The result is a new event and the original keeps its days.
        MyCalendarJsonEvent moved = CalendarEventDragEditor.Apply(e, new DateTime(2025, 1, 6), CalendarDragMode.Move, TimeSpan.FromHours(1), 1);

        Assert.Equal(new[] { WeekDay.TU, WeekDay.TH }, moved.ByWeekDay);
        Assert.Equal("19:30", moved.FromTime);
        Assert.Equal(new[] { WeekDay.MO, WeekDay.WE }, e.ByWeekDay);
    }
}
