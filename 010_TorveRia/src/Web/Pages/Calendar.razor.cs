/*
 * Drives the scheduler page from the calendar API. It loads the status, events, a seven-day
 * timeline and the play targets once, then polls only the status every two seconds. Edits go
 * through a form object that is either copied from an event or filled with defaults; saving posts
 * a new event or puts an existing one by key, then reloads everything. A failed request sets a
 * localised error string instead of throwing.
 */
using System.Globalization;
using System.Net.Http.Json;
using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.Localization;
using TorveRia.Controllers;

namespace TorveRia.Web.Pages;

/// <summary>
/// The scheduler page that the header's calendar tab links to: run state and event fade, the coming
/// week's timeline, the user events and their add/edit form, all on CalendarController's API.
/// </summary>
public partial class Calendar : ComponentBase, IDisposable
{
    [Inject] private HttpClient Http { get; set; } = null!;
    [Inject] private IStringLocalizer<Calendar> L { get; set; } = null!;

    private static readonly string[] Repeats = ["once", "daily", "weekly", "monthly", "yearly"];

    private CalendarController.CalendarStatusDto? status;
    private List<CalendarController.EventDto> events = new();
    private List<CalendarController.TimelinePieceDto> timeline = new();
    private List<CalendarController.PlayTargetDto> targets = new();
    private CalendarController.EventFormDto? form;
    private string? editKey;
    private string? error;
    private Timer? poll;

    protected override async Task OnInitializedAsync()
    {
        await LoadAsync();
        // The timer fires on a pool thread, so InvokeAsync moves the refresh onto the component's
        // context before StateHasChanged.
        poll = new Timer(_ => InvokeAsync(async () => { await LoadStatusAsync(); StateHasChanged(); }), null, 2000, 2000);
    }

    private async Task LoadStatusAsync()
    {
        try { status = await Http.GetFromJsonAsync<CalendarController.CalendarStatusDto>("api/calendar/status"); }
        catch (Exception) { error = L["RequestFailed"]; }
    }

    private async Task LoadAsync()
    {
        await LoadStatusAsync();
        // Without an open project the lists keep their previous contents and no further requests
        // go out.
        if (status is not { ProjectOpen: true }) return;
        try
        {
            string from = DateTime.Today.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
            // Today through six days later gives a seven-day range, formatted as invariant
            // yyyy-MM-dd so the query parses the same in any culture.
            string to = DateTime.Today.AddDays(6).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
            events = await Http.GetFromJsonAsync<List<CalendarController.EventDto>>("api/calendar/events") ?? new();
            timeline = await Http.GetFromJsonAsync<List<CalendarController.TimelinePieceDto>>($"api/calendar/timeline?from={from}&to={to}") ?? new();
            targets = await Http.GetFromJsonAsync<List<CalendarController.PlayTargetDto>>("api/calendar/targets") ?? new();
            error = null;
        }
        catch (Exception) { error = L["RequestFailed"]; }
    }

    private async Task PostAsync(string url)
    {
        HttpResponseMessage response;
        try { response = await Http.PostAsync(url, null); }
        catch (Exception) { error = L["RequestFailed"]; return; }
        // A non-success status shows the generic error; the status is reloaded either way.
        error = response.IsSuccessStatusCode ? null : L["RequestFailed"];
        await LoadStatusAsync();
    }

    private async Task SetFadeAsync(bool enabled, int seconds)
    {
        // The response status is not checked here; only a request that throws sets the error.
        try { await Http.PostAsJsonAsync("api/calendar/fade", new CalendarController.FadeDto(enabled, seconds)); }
        catch (Exception) { error = L["RequestFailed"]; return; }
        await LoadStatusAsync();
    }

    private void NewEvent()
    {
        editKey = null;
        // A new event starts today on the first scene target, or target 0 when there is none.
        form = new CalendarController.EventFormDto
        {
            FromDate = DateTime.Today.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
            TargetId = targets.FirstOrDefault(t => t.Kind == "scene")?.Id ?? 0,
            WeekDays = new(), MonthDays = new(),
        };
    }

    private void Edit(CalendarController.EventDto e)
    {
        editKey = e.Key;
        // The day lists are copied, so form edits do not change the shown event before it is
        // saved.
        form = new CalendarController.EventFormDto
        {
            Title = e.Title, Kind = e.Kind, TargetId = e.TargetId, StartTime = e.StartTime, EndTime = e.EndTime,
            Repeat = e.Repeat, Interval = e.Interval, WeekDays = new(e.WeekDays), MonthDays = new(e.MonthDays),
            YearMonth = e.YearMonth, YearDay = e.YearDay, FromDate = e.FromDate, End = e.End, ToDate = e.ToDate,
            RepeatCount = e.RepeatCount, Priority = e.Priority,
        };
    }

    private async Task SaveAsync()
    {
        if (form is null) return;
        HttpResponseMessage response;
        try
        {
            // No edit key means a new event, sent with POST; otherwise the form is sent with PUT
            // to the escaped key.
            response = editKey is null
                ? await Http.PostAsJsonAsync("api/calendar/events", form)
                : await Http.PutAsJsonAsync($"api/calendar/events/{Uri.EscapeDataString(editKey)}", form);
        }
        catch (Exception) { error = L["RequestFailed"]; return; }
        if (response.IsSuccessStatusCode)
        {
            form = null;
            await LoadAsync();
        }
        else
        {
            RejectedDto? rejected = null;
            try { rejected = await response.Content.ReadFromJsonAsync<RejectedDto>(); } catch (Exception) { }
            // A body naming a rejected field yields the InvalidField message with the localised
            // field name and the value. An empty or unreadable body gives the generic error.
            error = rejected?.Field is { } field ? string.Format(L["InvalidField"], L[field], rejected.Value) : L["RequestFailed"];
        }
    }

    private async Task DeleteAsync(string key)
    {
        try { await Http.DeleteAsync($"api/calendar/events/{Uri.EscapeDataString(key)}"); }
        catch (Exception) { error = L["RequestFailed"]; return; }
        // Reloads even when the delete was refused, so the list shows the server's state.
        await LoadAsync();
    }

    private static void Toggle(List<int> days, int day, bool on)
    {
        // Removing first keeps each day at most once; turning 3 on twice leaves a single 3.
        days.Remove(day);
        if (on) days.Add(day);
    }

    /// <summary>
    /// Comma-separated days from 1 to 31; entries that fail to parse or fall outside that range are
    /// dropped, so "1, 5,x,40" gives [1, 5].
    /// </summary>
    private static List<int> ParseDays(string? text) =>
        (text ?? string.Empty).Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Select(s => int.TryParse(s, out int d) ? d : 0).Where(d => d is >= 1 and <= 31).ToList();

    private sealed record RejectedDto(string? Field, string? Value);

    public void Dispose() => poll?.Dispose();
}
