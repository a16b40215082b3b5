/*
 * Shows recent server log entries from api/log with a total count, and offers reload, download and
 * clear. LoadLogs runs on initialization and on the Update button, and fills logs, total and
 * error. The render shows the error first, then a loading message while logs is null, then the
 * table. ConfirmClear asks through the browser's confirm dialog, posts to api/log/clear and
 * reloads on success, putting any failure into error.
 */
using System.Net.Http.Json;
using TorveRia.Web.Shared;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.Localization;
using Microsoft.JSInterop;

namespace TorveRia.Web.Pages;

/// <summary>Server-log viewer: recent entries, plus clear and download.</summary>
[Authorize]
[Layout(typeof(TabLayout))]
[Authorize]
[Microsoft.AspNetCore.Components.Route("/log")]
public partial class Log : ComponentBase
{
    [Inject]
    ILogger<Log> Logger { get; set; } = null!;
    [Inject]
    IJSRuntime JS { get; set; } = null!;
    [Inject]
    HttpClient Http { get; set; } = null!;
    [Inject]
    IStringLocalizer<Pages.Log> L { get; set; } = null!;

    /// <summary>
    /// Takes precedence over everything below the toolbar in the render; a successful LoadLogs
    /// resets it to null.
    /// </summary>
    string? error;
    /// <summary>
    /// Null before loading and after a failed load, and the heading then shows 0 through
    /// GetValueOrDefault.
    /// </summary>
    int? total;

    // Shapes of the /api/log response.
    private sealed class LogPageDto
    {
        public int Total { get; set; }
        /// <summary>
        /// Defaults to an empty list, so a response without entries still gives a list.
        /// </summary>
        public List<LogEntryDto> Entries { get; set; } = new();
    }

    private sealed class LogEntryDto
    {
        public string Date { get; set; } = string.Empty;
        public string Level { get; set; } = string.Empty;
        public string Message { get; set; } = string.Empty;
    }

    /// <summary>
    /// Null means nothing has loaded yet or the last load failed; if error is also null, the
    /// loading message renders.
    /// </summary>
    List<LogEntryDto>? logs;

    protected override void BuildRenderTree(RenderTreeBuilder __builder)
    {
        __builder.OpenElement(0, "main");
        __builder.AddAttribute(1, "class", "ls-page");
        __builder.OpenElement(2, "div");
        __builder.AddAttribute(3, "class", "ls-toolbar");
        __builder.OpenElement(4, "div");
        __builder.OpenElement(5, "div");
        __builder.AddAttribute(6, "class", "ls-eyebrow");
        __builder.AddContent(7, (string)L["PageEyebrow"]);
        __builder.CloseElement();
        __builder.AddMarkupContent(8, " ");
        __builder.OpenElement(9, "div");
        __builder.AddAttribute(10, "class", "ls-h2");
        __builder.AddContent(11, (string)L["PageTitle"]);
        __builder.AddContent(12, " ");
        __builder.OpenElement(13, "span");
        __builder.AddAttribute(14, "class", "ls-muted");
        __builder.AddAttribute(15, "style", "font-weight:400;font-size:14px;margin-left:8px");
        __builder.AddContent(16, total.GetValueOrDefault());
        __builder.CloseElement();
        __builder.CloseElement();
        __builder.CloseElement();
        __builder.AddMarkupContent(17, "<div class=\"spacer\"></div>");
        __builder.OpenElement(18, "button");
        __builder.AddAttribute(19, "class", "ls-btn");
        __builder.AddAttribute(20, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, LoadLogs));
        __builder.AddContent(21, (string)L["Update"]);
        __builder.CloseElement();
        __builder.AddMarkupContent(22, " ");
        __builder.OpenElement(23, "a");
        __builder.AddAttribute(24, "class", "ls-btn");
        // A plain link, so the browser fetches the download itself and saves it as log.txt,
        // outside HttpClient and LoadLogs.
        __builder.AddAttribute(25, "href", "api/log/download");
        __builder.AddAttribute(26, "download", "log.txt");
        __builder.AddContent(27, (string)L["DownloadLog"]);
        __builder.CloseElement();
        __builder.AddMarkupContent(28, " ");
        __builder.OpenElement(29, "button");
        __builder.AddAttribute(30, "class", "ls-btn danger");
        __builder.AddAttribute(31, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ConfirmClear));
        __builder.AddContent(32, (string)L["ClearLog"]);
        __builder.CloseElement();
        __builder.CloseElement();

        if (error != null)
        {
            __builder.OpenElement(33, "p");
            __builder.AddAttribute(34, "class", "ls-msg err");
            __builder.AddContent(35, error);
            __builder.CloseElement();
        }
        else if (logs == null)
        {
            __builder.OpenElement(36, "p");
            __builder.AddAttribute(37, "class", "ls-msg");
            __builder.AddContent(38, (string)L["Loading"]);
            __builder.CloseElement();
        }
        else if (logs.Count == 0)
        {
            __builder.OpenElement(39, "p");
            __builder.AddAttribute(40, "class", "ls-msg");
            __builder.AddContent(41, (string)L["Empty"]);
            __builder.CloseElement();
        }
        else
        {
            // The server may send fewer entries than it holds: with a total of 5000 and 1000
            // entries, the note reports 1000 of 5000. A null total compares false and shows no
            // note.
            if (total > logs.Count)
            {
                __builder.OpenElement(42, "p");
                __builder.AddAttribute(43, "class", "ls-log-note");
                __builder.AddContent(44, (string)L["Truncated", logs.Count, total!]);
                __builder.CloseElement();
            }
            __builder.OpenElement(45, "div");
            __builder.AddAttribute(46, "class", "ls-log-wrap");
            __builder.OpenElement(47, "table");
            __builder.AddAttribute(48, "class", "ls-log");
            foreach (var entry in logs)
            {
                __builder.OpenElement(49, "tr");
                // LevelClass matches case-insensitive substrings: "Error" and "Fatal" give err,
                // "Warning" gives warn, and "Information" gives no class.
                __builder.AddAttribute(50, "class", LevelClass(entry.Level));
                __builder.OpenElement(51, "td");
                __builder.AddAttribute(52, "class", "d");
                __builder.AddContent(53, entry.Date);
                __builder.CloseElement();
                __builder.AddMarkupContent(54, " ");
                __builder.OpenElement(55, "td");
                __builder.AddAttribute(56, "class", "lvl");
                __builder.AddContent(57, entry.Level);
                __builder.CloseElement();
                __builder.AddMarkupContent(58, " ");
                __builder.OpenElement(59, "td");
                __builder.AddContent(60, entry.Message);
                __builder.CloseElement();
                __builder.CloseElement();
            }
            __builder.CloseElement();
            __builder.CloseElement();
        }
        __builder.CloseElement();
    }

    async Task LoadLogs()
    {
        try
        {
            var page = await Http.GetFromJsonAsync<LogPageDto>("api/log");
            // A null page becomes an empty list, and total then falls back to that list's count,
            // 0.
            logs = page?.Entries ?? new();
            total = page?.Total ?? logs.Count;
            error = null;
        }
        catch (Exception e)
        {
            Logger.LogWarning(e, "Log is unavailable");
            // Clearing logs and total while setting error makes the page show only the error
            // message, not a stale table.
            logs = null;
            total = null;
            error = L["LoadFailed", e.Message];
        }
    }

    async Task ConfirmClear()
    {
        // Opens the browser's confirm dialog; cancelling returns false and nothing is sent.
        if (!await JS.InvokeAsync<bool>("confirm", (string)L["ClearConfirm"])) return;
        try
        {
            // Posts an empty body, since the request itself is the clear command.
            var res = await Http.PostAsync("api/log/clear", new StringContent(string.Empty));
            if (!res.IsSuccessStatusCode)
            {
                // A non-success status puts the response body text into the error. The list is not
                // reloaded, so the error replaces the table until the next successful load.
                error = L["ClearFailed", await res.Content.ReadAsStringAsync()];
                return;
            }
        }
        catch (Exception e)
        {
            Logger.LogWarning(e, "Log clear failed");
            error = L["ClearFailed", e.Message];
            return;
        }
        // Reached only after a successful clear. The reload also clears any earlier error.
        await LoadLogs();
    }

    /// <summary>Row class by severity, read off the level's display text.</summary>
    static string? LevelClass(string level) =>
        level.Contains("err", StringComparison.OrdinalIgnoreCase) ||
        level.Contains("fatal", StringComparison.OrdinalIgnoreCase) ? "err" :
        level.Contains("warn", StringComparison.OrdinalIgnoreCase) ? "warn" : null;

    /// <summary>
    /// The only automatic load; later loads come from Update or a successful clear.
    /// </summary>
    protected override async Task OnInitializedAsync() => await LoadLogs();
}
