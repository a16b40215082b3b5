/*
 * Renders a project page that shows the open project and a searchable, sortable list of recent
 * projects, and runs save, backup, packaged download, upload and open through HTTP calls to the
 * server's projects API and through JavaScript interop. LoadData refills _current and _recent on
 * init, on Refresh and after each action; BuildRenderTree draws only from those fields, and
 * Filtered recomputes the visible list from _recent, _search and _sortByName on every read. Each
 * long action sets _busy to a label shown beside a spinner and clears it in a finally block.
 * Uploads are driven by script: after the first render a DotNetObjectReference goes to
 * lsProjects.init, and script reports back through UploadStarted, UploadProgress and
 * UploadFinished, which then opens the uploaded project. ShowNotice shows results: success texts
 * disappear after six seconds, and error texts stay until closed.
 */
using System.Globalization;
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.Localization;
using Microsoft.Extensions.Logging;
using Microsoft.JSInterop;
using TorveRia.Web.Shared;

namespace TorveRia.Web.Pages;

/// <summary>
/// The Projects tab: the project open now and the recent projects. The current
/// project can be saved, backed up, and packaged for download as an archive; the list
/// offers opening any existing project.
/// </summary>
[Authorize]
[Layout(typeof(TabLayout))]
[Route("/projects")]
public class Projects : ComponentBase, IDisposable
{
    // ---------------------------------------------------------------- DTOs

    private class ProjectDto
    {
        /// <summary>
        /// Filename is the identity of an entry: it is the row key, the selected value, the tooltip
        /// and the value sent to the check-version and open endpoints.
        /// </summary>
        public string Filename { get; set; } = string.Empty;
        public string Name { get; set; } = string.Empty;
        /// <summary>
        /// When false, the row greys its name, adds a missing tag, shows a dash for size and offers
        /// no Open button.
        /// </summary>
        public bool Exists { get; set; }
        public long SizeBytes { get; set; }
        /// <summary>
        /// A null value shows a dash, and in date order it sorts as DateTime.MinValue, so such
        /// entries come last.
        /// </summary>
        public DateTime? Modified { get; set; }
        /// <summary>
        /// The current entry gets the accent mark and the open tag, and it has no Open button.
        /// </summary>
        public bool IsCurrent { get; set; }
        public bool IsBackup { get; set; }
    }

    /// <summary>
    /// Filled from api/projects/current; while Loading is true, HasProject stays false, so Save,
    /// Backup and both downloads stay disabled even if a filename is set.
    /// </summary>
    private sealed class CurrentProjectDto : ProjectDto
    {
        public int Scenes { get; set; }
        /// <summary>
        /// A FieldWidth of zero or less hides the size span, so FieldHeight is only shown together
        /// with a positive width.
        /// </summary>
        public int FieldWidth { get; set; }
        public int FieldHeight { get; set; }
        public bool Loading { get; set; }
    }

    /// <summary>
    /// This is the request body for both the version check and the open call, so both name the same
    /// file.
    /// </summary>
    private sealed class OpenDto
    {
        public string Filename { get; set; } = string.Empty;
    }

    /// <summary>
    /// This is the reply to save and backup; its Filename fills the first placeholder of the done
    /// text.
    /// </summary>
    private sealed class SavedDto
    {
        public string Filename { get; set; } = string.Empty;
    }

    private sealed class PackageRequestDto
    {
        /// <summary>
        /// True comes from the collect download button and false from the plain download button;
        /// the component does not interpret the flag further.
        /// </summary>
        public bool Collect { get; set; }
    }

    private sealed class PackageTicketDto
    {
        /// <summary>
        /// The token names the package in every later status poll and in the download address.
        /// </summary>
        public string Token { get; set; } = string.Empty;
    }

    /// <summary>The server's download preparation state.</summary>
    private sealed class PackageStatusDto
    {
        /// <summary>
        /// Only "failed" and "ready" are acted on; any other state keeps WaitForPackageAsync
        /// polling.
        /// </summary>
        public string State { get; set; } = string.Empty;
        public long SizeBytes { get; set; }
        public string Filename { get; set; } = string.Empty;
        public string Code { get; set; } = string.Empty;
    }

    /// <summary>
    /// This is parsed from the raw reply string that script passes in, so it uses JsonOptions and
    /// not the HttpClient helpers.
    /// </summary>
    private sealed class UploadedDto
    {
        public string Filename { get; set; } = string.Empty;
        public string Name { get; set; } = string.Empty;
    }

    private sealed class ErrorDto
    {
        /// <summary>
        /// ErrorText maps this code to a localized upload error.
        /// </summary>
        public string Code { get; set; } = string.Empty;
    }

    private sealed class VersionCheckDto
    {
        public string FileVersion { get; set; } = string.Empty;
        public string CurrentVersion { get; set; } = string.Empty;
        /// <summary>
        /// IsOlder only picks the older or newer wording, and the question is asked only when
        /// VersionMismatch is true.
        /// </summary>
        public bool IsOlder { get; set; }
        public bool IsNewer { get; set; }
        public bool VersionMismatch { get; set; }
    }

    // ---------------------------------------------------------------- services

    [Inject] private ILogger<Projects> Logger { get; set; } = null!;
    [Inject] private IJSRuntime JS { get; set; } = null!;
    /// <summary>
    /// This client serves every API call; the relative paths such as api/projects/current resolve
    /// against its base address.
    /// </summary>
    [Inject] private HttpClient Http { get; set; } = null!;
    /// <summary>
    /// Entries are used both through .Value and through the implicit string conversion of
    /// LocalizedString, for example as format strings in string.Format.
    /// </summary>
    [Inject] private IStringLocalizer<Projects> L { get; set; } = null!;

    // ---------------------------------------------------------------- state

    private static readonly JsonSerializerOptions JsonOptions = new() { PropertyNameCaseInsensitive = true };

    /// <summary>
    /// It stays null before the first load or when the server returns null, and rendering then
    /// shows the no-project heading.
    /// </summary>
    private CurrentProjectDto? _current;
    /// <summary>
    /// Null means not loaded yet and shows the loading text; an empty list, also left after a
    /// failed first load, shows the nothing-found text.
    /// </summary>
    private List<ProjectDto>? _recent;
    private string _search = string.Empty;
    private bool _sortByName;
    /// <summary>
    /// Set by clicking a row and used only to add the selected class to the row with that filename.
    /// </summary>
    private string? _selected;
    /// <summary>
    /// A non-null value is both the spinner label and a lock: OpenAsync refuses to start while it
    /// is set, and both download buttons and the upload button are disabled.
    /// </summary>
    private string? _busy;
    private string? _notice;
    private bool _noticeIsError;
    /// <summary>
    /// A one-shot timer that hides a success notice; it is replaced or disposed whenever the notice
    /// changes.
    /// </summary>
    private System.Threading.Timer? _noticeTimer;
    /// <summary>
    /// Created on the first render and released in Dispose; script uses it to call the JSInvokable
    /// upload methods.
    /// </summary>
    private DotNetObjectReference<Projects>? _selfRef;
    /// <summary>
    /// Remembered from UploadStarted so each progress update can repeat the file name; it is reset
    /// when the upload finishes.
    /// </summary>
    private string _uploadName = string.Empty;
    /// <summary>
    /// Guards OpenAsync from running twice while its confirm dialogs are open, before _busy is set.
    /// </summary>
    private bool _openingProject;

    /// <summary>The projects the search and sort leave.</summary>
    private List<ProjectDto> Filtered
    {
        get
        {
            // Before the first load there is nothing to filter, so an empty list is returned.
            if (_recent is null)
            {
                return new List<ProjectDto>();
            }

            IEnumerable<ProjectDto> items = _recent;
            // The query is trimmed, so a query of only spaces shows every project.
            string query = _search.Trim();
            if (query.Length > 0)
            {
                // This is a case-insensitive substring match on Name only; for example "bay" keeps
                // "Harbor Bay" but not an entry matching only in its filename.
                items = items.Where(p => p.Name.Contains(query, StringComparison.OrdinalIgnoreCase));
            }

            // Sorting by name is ascending with culture rules; the default date order is newest
            // first.
            items = _sortByName
                ? items.OrderBy(p => p.Name, StringComparer.CurrentCultureIgnoreCase)
                : items.OrderByDescending(p => p.Modified ?? DateTime.MinValue);
            // A new list is built on each read, and one render reads Filtered up to three times,
            // once for the count, once for the empty check and once for the rows.
            return items.ToList();
        }
    }

    /// <summary>
    /// A project counts as present only when it has a filename and is not still loading; this gates
    /// Save, Backup and the downloads.
    /// </summary>
    private bool HasProject => !string.IsNullOrEmpty(_current?.Filename) && _current?.Loading != true;

    // ---------------------------------------------------------------- markup

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // The sequence numbers are fixed per source position, as Blazor's diffing expects; a new
        // element needs new numbers that do not repeat existing ones.
        builder.OpenElement(0, "main");
        builder.AddAttribute(1, "class", "ls-page");

        // While an action runs, its _busy text is shown next to a spinner at the top of the page.
        if (_busy is not null)
        {
            builder.OpenElement(2, "div");
            builder.AddAttribute(3, "class", "ls-loading");
            builder.AddMarkupContent(4, "<div class=\"ls-spinner\"></div>\n");
            builder.OpenElement(5, "span");
            builder.AddContent(6, _busy);
            builder.CloseElement();
            builder.CloseElement();
        }

        // Current project.
        builder.OpenElement(7, "div");
        builder.AddAttribute(8, "class", "ls-proj-hero");
        builder.OpenElement(9, "div");

        builder.OpenElement(10, "div");
        builder.AddAttribute(11, "class", "ls-eyebrow");
        builder.AddContent(12, L["CurrentProject"].Value);
        builder.CloseElement();

        // The heading is chosen by Name, not by Filename, so a current entry with an empty name
        // shows the no-project hint.
        if (string.IsNullOrEmpty(_current?.Name))
        {
            builder.OpenElement(13, "div");
            builder.AddAttribute(14, "class", "ls-h1 ls-dim");
            builder.AddContent(15, L["NoProject"].Value);
            builder.CloseElement();
            builder.AddMarkupContent(16, "\n");
            builder.OpenElement(17, "div");
            builder.AddAttribute(18, "class", "ls-proj-meta");
            builder.OpenElement(19, "span");
            builder.AddContent(20, L["NoProjectHint"].Value);
            builder.CloseElement();
            builder.CloseElement();
        }
        else
        {
            builder.OpenElement(21, "div");
            builder.AddAttribute(22, "class", "ls-h1");
            builder.AddContent(23, _current!.Name);
            builder.CloseElement();
            builder.AddMarkupContent(24, "\n");
            builder.OpenElement(25, "div");
            builder.AddAttribute(26, "class", "ls-proj-meta");

            builder.OpenElement(27, "span");
            // ScenesCount is used as a format string with the scene count as its first
            // placeholder.
            builder.AddContent(28, string.Format(L["ScenesCount"], _current.Scenes));
            builder.CloseElement();
            builder.AddMarkupContent(29, "\n");
            builder.OpenElement(30, "span");
            builder.AddContent(31, FormatSize(_current.SizeBytes));
            builder.CloseElement();

            if (_current.Modified.HasValue)
            {
                builder.OpenElement(32, "span");
                // The date goes through FormatDate first and then into the ModifiedAt format.
                builder.AddContent(33, string.Format(L["ModifiedAt"], FormatDate(_current.Modified.Value)));
                builder.CloseElement();
            }

            // Dimensions appear only for a positive width, shown as width×height px.
            if (_current.FieldWidth > 0)
            {
                builder.OpenElement(34, "span");
                builder.AddContent(35, _current.FieldWidth);
                builder.AddMarkupContent(36, "×");
                builder.AddContent(37, _current.FieldHeight);
                builder.AddContent(38, " px");
                builder.CloseElement();
            }

            builder.CloseElement();
        }

        builder.CloseElement();
        builder.AddMarkupContent(39, "\n");

        // Project actions.
        builder.OpenElement(40, "div");
        builder.AddAttribute(41, "class", "ls-proj-actions");

        builder.OpenElement(42, "button");
        builder.AddAttribute(43, "class", "ls-btn lg");
        builder.AddAttribute(44, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, SaveAsync));
        // Save and Backup depend only on HasProject, not on _busy.
        builder.AddAttribute(45, "disabled", !HasProject);
        builder.AddContent(46, L["Save"].Value);
        builder.CloseElement();
        builder.AddMarkupContent(47, "\n");

        builder.OpenElement(48, "button");
        builder.AddAttribute(49, "class", "ls-btn lg");
        builder.AddAttribute(50, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, BackupAsync));
        builder.AddAttribute(51, "disabled", !HasProject);
        builder.AddContent(52, L["Backup"].Value);
        builder.CloseElement();
        builder.AddMarkupContent(53, "\n");

        builder.OpenElement(54, "button");
        builder.AddAttribute(55, "class", "ls-btn lg");
        builder.AddAttribute(56, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => DownloadAsync(false)));
        // Downloads are also disabled while _busy is set, so a second package request can't start
        // from this page during one.
        builder.AddAttribute(57, "disabled", !HasProject || _busy is not null);
        builder.AddAttribute(58, "title", L["DownloadProjectHint"].Value);
        builder.AddContent(59, L["DownloadProject"].Value);
        builder.CloseElement();
        builder.AddMarkupContent(60, "\n");

        builder.OpenElement(61, "button");
        builder.AddAttribute(62, "class", "ls-btn lg");
        builder.AddAttribute(63, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => DownloadAsync(true)));
        builder.AddAttribute(64, "disabled", !HasProject || _busy is not null);
        builder.AddAttribute(65, "title", L["DownloadCollectHint"].Value);
        builder.AddContent(66, L["DownloadCollect"].Value);
        builder.CloseElement();
        builder.AddMarkupContent(67, "\n");

        builder.OpenElement(68, "button");
        builder.AddAttribute(69, "class", "ls-btn lg");
        builder.AddAttribute(70, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, UploadAsync));
        // Upload needs no open project, since it brings a new one; it is only blocked while busy.
        builder.AddAttribute(71, "disabled", _busy is not null);
        builder.AddAttribute(72, "title", L["UploadHint"].Value);
        builder.AddContent(73, L["Upload"].Value);
        builder.CloseElement();

        builder.CloseElement();
        builder.CloseElement();

        // Notice.
        if (!string.IsNullOrEmpty(_notice))
        {
            builder.OpenElement(74, "div");
            builder.AddAttribute(75, "class", "ls-toast-host");
            builder.OpenElement(76, "div");
            // Error notices get the danger style and successes the ok style; the same flag decides
            // whether the timer hides them.
            builder.AddAttribute(77, "class", "ls-toast " + (_noticeIsError ? "danger" : "ok"));
            builder.AddAttribute(78, "role", "status");
            builder.OpenElement(79, "span");
            builder.AddContent(80, _notice);
            builder.CloseElement();
            builder.AddMarkupContent(81, "\n");
            builder.OpenElement(82, "button");
            builder.AddAttribute(83, "class", "close");
            // Closing cancels any pending hide timer together with the text.
            builder.AddAttribute(84, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ClearNotice));
            builder.AddAttribute(85, "aria-label", "close");
            builder.AddMarkupContent(86, "×");
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
        }

        // Recent projects.
        builder.OpenElement(87, "div");
        builder.AddAttribute(88, "class", "ls-proj-list ls-table");

        builder.OpenElement(89, "div");
        builder.AddAttribute(90, "class", "ls-toolbar");

        builder.OpenElement(91, "div");
        builder.AddAttribute(92, "class", "ls-proj-title");
        builder.AddContent(93, L["RecentList"].Value);
        builder.AddContent(94, " ");
        builder.OpenElement(95, "span");
        // The count reflects the search, not the full recent list.
        builder.AddContent(96, Filtered.Count);
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(97, "\n");

        builder.OpenElement(98, "input");
        builder.AddAttribute(99, "class", "ls-input alt");
        builder.AddAttribute(100, "style", "width:260px");
        builder.AddAttribute(101, "placeholder", L["SearchPlaceholder"].Value);
        builder.AddAttribute(102, "value", BindConverter.FormatValue(_search));
        // Binding on oninput updates _search on each keystroke, and the rerender then refilters
        // the list.
        builder.AddAttribute(103, "oninput", EventCallback.Factory.CreateBinder(this, (string value) => _search = value, _search));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.AddMarkupContent(104, "\n");

        builder.OpenElement(105, "div");
        builder.AddAttribute(106, "class", "ls-seg");
        builder.OpenElement(107, "button");
        // The button whose order is active gets the active class; a null class value leaves the
        // attribute off.
        builder.AddAttribute(108, "class", _sortByName ? null : "active");
        builder.AddAttribute(109, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => _sortByName = false));
        builder.AddContent(110, L["SortByDate"].Value);
        builder.CloseElement();
        builder.AddMarkupContent(111, "\n");
        builder.OpenElement(112, "button");
        builder.AddAttribute(113, "class", _sortByName ? "active" : null);
        builder.AddAttribute(114, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => _sortByName = true));
        builder.AddContent(115, L["SortByName"].Value);
        builder.CloseElement();
        builder.CloseElement();

        builder.AddMarkupContent(116, "\n<div class=\"spacer\"></div>\n");
        builder.OpenElement(117, "button");
        builder.AddAttribute(118, "class", "ls-btn");
        // Refresh calls LoadData directly; the event callback rerenders after it completes.
        builder.AddAttribute(119, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, LoadData));
        builder.AddContent(120, L["Refresh"].Value);
        builder.CloseElement();

        builder.CloseElement();
        builder.AddMarkupContent(121, "\n\n");

        builder.OpenElement(122, "div");
        builder.AddAttribute(123, "class", "ls-table-head ls-proj-grid");
        builder.OpenElement(124, "div");
        builder.AddContent(125, L["ColName"].Value);
        builder.CloseElement();
        builder.AddMarkupContent(126, "\n");
        builder.OpenElement(127, "div");
        builder.AddAttribute(128, "class", "col-size");
        builder.AddAttribute(129, "style", "text-align:right");
        builder.AddContent(130, L["ColSize"].Value);
        builder.CloseElement();
        builder.AddMarkupContent(131, "\n");
        builder.OpenElement(132, "div");
        builder.AddAttribute(133, "class", "col-date");
        builder.AddAttribute(134, "style", "text-align:right");
        builder.AddContent(135, L["ColModified"].Value);
        builder.CloseElement();
        builder.AddMarkupContent(136, "\n<div></div>");
        builder.CloseElement();

        // Null and empty are told apart so the loading text is only shown before the first load
        // finishes.
        if (_recent is null)
        {
            builder.OpenElement(137, "div");
            builder.AddAttribute(138, "class", "ls-msg");
            builder.AddContent(139, L["Loading"].Value);
            builder.CloseElement();
        }
        else if (Filtered.Count == 0)
        {
            builder.OpenElement(140, "div");
            builder.AddAttribute(141, "class", "ls-ev-empty");
            builder.AddContent(142, L["NothingFound"].Value);
            builder.CloseElement();
        }
        else
        {
            foreach (ProjectDto p in Filtered)
            {
                builder.OpenElement(143, "div");
                // The lambda below captures the loop variable, which is fresh per iteration in
                // foreach, so each row selects its own file.
                builder.AddAttribute(144, "class", "ls-table-row ls-proj-grid clickable " + (p.Filename == _selected ? "selected" : null));
                builder.AddAttribute(145, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => _selected = p.Filename));
                // Keying rows by filename keeps row identity when the sort or filter reorders
                // them; Blazor rejects two siblings with the same key.
                builder.SetKey(p.Filename);

                builder.OpenElement(146, "div");
                builder.AddAttribute(147, "class", "ls-proj-name");
                builder.OpenElement(148, "div");
                builder.AddAttribute(149, "class", "mark " + (p.IsCurrent ? "current" : null));
                builder.CloseElement();
                builder.AddMarkupContent(150, "\n");
                builder.OpenElement(151, "span");
                builder.AddAttribute(152, "class", "name ls-ellipsis " + (p.Exists ? null : "missing"));
                builder.AddAttribute(153, "title", p.Filename);
                builder.AddContent(154, p.Name);
                builder.CloseElement();

                if (p.IsCurrent)
                {
                    builder.OpenElement(155, "span");
                    builder.AddAttribute(156, "class", "tag accent");
                    builder.AddContent(157, L["TagOpen"].Value);
                    builder.CloseElement();
                }

                if (p.IsBackup)
                {
                    // Backup entries get a fixed tag next to the name, in addition to any open or
                    // missing tag.
                    builder.AddMarkupContent(158, "<span class=\"tag dim\">backup</span>");
                }

                if (!p.Exists)
                {
                    builder.OpenElement(159, "span");
                    builder.AddAttribute(160, "class", "tag dim");
                    builder.AddContent(161, L["TagMissing"].Value);
                    builder.CloseElement();
                }

                builder.CloseElement();
                builder.AddMarkupContent(162, "\n");

                builder.OpenElement(163, "div");
                builder.AddAttribute(164, "class", "num col-size");
                // A missing file shows a dash instead of a size; FormatSize also returns a dash
                // for zero.
                builder.AddContent(165, p.Exists ? FormatSize(p.SizeBytes) : "—");
                builder.CloseElement();
                builder.AddMarkupContent(166, "\n");

                builder.OpenElement(167, "div");
                builder.AddAttribute(168, "class", "date col-date");
                builder.AddContent(169, p.Modified.HasValue ? FormatDate(p.Modified.Value) : "—");
                builder.CloseElement();
                builder.AddMarkupContent(170, "\n");

                builder.OpenElement(171, "div");
                builder.AddAttribute(172, "class", "actions");
                // Open is offered only for existing projects other than the current one.
                if (!p.IsCurrent && p.Exists)
                {
                    builder.OpenElement(173, "button");
                    builder.AddAttribute(174, "class", "ls-link accent");
                    builder.AddAttribute(175, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => OpenAsync(p)));
                    // Stopping propagation keeps this click from also reaching the row's select
                    // handler.
                    builder.AddEventStopPropagationAttribute(176, "onclick", true);
                    builder.AddContent(177, L["Open"].Value);
                    builder.CloseElement();
                }
                builder.CloseElement();

                builder.CloseElement();
            }
        }

        builder.CloseElement();
        builder.CloseElement();
    }

    // ---------------------------------------------------------------- lifecycle

    protected override async Task OnInitializedAsync()
    {
        // Both lists load before the first render that shows data; until then _recent is null and
        // the loading text is shown.
        await LoadData();
    }

    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        // Script setup is done once; later renders skip it.
        if (!firstRender)
        {
            return;
        }

        _selfRef = DotNetObjectReference.Create(this);
        try
        {
            // A failure is only logged at debug level; the page keeps working, and only the
            // script-driven upload is affected.
            await JS.InvokeVoidAsync("lsProjects.init", _selfRef);
        }
        catch (Exception ex)
        {
            Logger.LogDebug(ex, "Project upload is unavailable");
        }
    }

    private async Task LoadData()
    {
        try
        {
            // _current is assigned first, so if the recent request fails, the new current project
            // is kept alongside the old or empty list.
            _current = await Http.GetFromJsonAsync<CurrentProjectDto>("api/projects/current");
            _recent = (await Http.GetFromJsonAsync<List<ProjectDto>>("api/projects/recent")) ?? new List<ProjectDto>();
        }
        catch (Exception ex)
        {
            Logger.LogWarning(ex, "Projects list is unavailable");
            // ??= keeps a list loaded earlier and only replaces null, which ends the loading
            // state.
            _recent ??= new List<ProjectDto>();
        }
    }

    // ---------------------------------------------------------------- project actions

    /// <summary>Opens a project after checking the file and confirming a foreign version.</summary>
    private async Task OpenAsync(ProjectDto project)
    {
        // A second open, or any open while another action is busy, is ignored.
        if (_openingProject || _busy is not null)
        {
            return;
        }

        _openingProject = true;
        try
        {
            // The user confirms before anything is sent; cancelling returns through finally, which
            // also clears the flag.
            if (!await ConfirmProjectAsync(
                    L["OpenProjectTitle"],
                    string.Format(L["OpenProjectConfirm"], project.Name)))
            {
                return;
            }

            // The busy text is set only after the first confirmation, so the dialog itself shows
            // no spinner.
            _busy = L["OpeningProject"];
            _notice = null;
            await InvokeAsync(StateHasChanged);

            // The version check runs before the open; a 404 reports the missing file and stops
            // without opening.
            HttpResponseMessage response = await Http.PostAsJsonAsync("api/projects/check-version", new OpenDto { Filename = project.Filename });
            if (response.StatusCode == HttpStatusCode.NotFound)
            {
                await JS.InvokeVoidAsync("alert", string.Format(L["ProjectNotFound"], project.Name));
                return;
            }

            // For any other status the body is read as a version reply; if it cannot be parsed,
            // the catch block shows RequestFailed.
            VersionCheckDto? version = await response.Content.ReadFromJsonAsync<VersionCheckDto>();
            // A null reply or no mismatch skips the second question and opens directly.
            if (version?.VersionMismatch == true)
            {
                // The warning text gets the file's version as its first placeholder and the
                // current version as its second.
                string question = string.Format(
                    version.IsOlder ? L["VersionWarningOlder"].Value : L["VersionWarningNewer"].Value,
                    version.FileVersion,
                    version.CurrentVersion);
                if (!await ConfirmProjectAsync(L["VersionWarningTitle"], question))
                {
                    return;
                }
            }

            HttpResponseMessage open = await Http.PostAsJsonAsync("api/projects/open", new OpenDto { Filename = project.Filename });
            // 404 and 409 are reported to the user; other statuses are not checked, and the reload
            // below shows whatever the server now reports.
            if (open.StatusCode == HttpStatusCode.NotFound)
            {
                await JS.InvokeVoidAsync("alert", string.Format(L["ProjectNotFound"], project.Name));
            }
            else if (open.StatusCode == HttpStatusCode.Conflict)
            {
                ShowNotice(L["OperationInProgress"], true);
            }
            // The reload runs after every open attempt that reaches this point, so the header and
            // the current tags follow the server.
            await LoadData();
        }
        catch (Exception ex)
        {
            Logger.LogError(ex, "Failed to open project {File}", project.Filename);
            ShowNotice(L["RequestFailed"], true);
        }
        finally
        {
            // The flag and busy text are always cleared, including on the early returns above.
            _openingProject = false;
            _busy = null;
            await InvokeAsync(StateHasChanged);
        }
    }

    private ValueTask<bool> ConfirmProjectAsync(string title, string message)
    {
        // Passing a cancellation token selects the overload that does not apply the runtime's
        // default call timeout, so a dialog left open does not fail the call.
        return JS.InvokeAsync<bool>("lsProjects.confirm", CancellationToken.None, title, message, L["Open"].Value, L["Cancel"].Value);
    }

    /// <summary>Saves the project into its current file.</summary>
    private async Task SaveAsync()
    {
        // Save and backup share the whole flow and differ only in endpoint and success text.
        await RunProjectActionAsync("api/projects/save", L["Saving"], L["Saved"]);
    }

    /// <summary>Saves a backup copy of the project.</summary>
    private async Task BackupAsync()
    {
        await RunProjectActionAsync("api/projects/backup", L["Saving"], L["BackupSaved"]);
    }

    /// <summary>Runs a save or backup command and reports its outcome.</summary>
    private async Task RunProjectActionAsync(string url, string busyText, string doneText)
    {
        // The notice is cleared and the spinner shown before the request, so an old result isn't
        // shown during the new action.
        _busy = busyText;
        _notice = null;
        await InvokeAsync(StateHasChanged);
        try
        {
            // The command is sent as a POST with an empty body.
            HttpResponseMessage response = await Http.PostAsync(url, new StringContent(string.Empty));
            if (response.IsSuccessStatusCode)
            {
                SavedDto? saved = await response.Content.ReadFromJsonAsync<SavedDto>();
                // A reply without a filename still shows the success text, with an empty first
                // placeholder.
                ShowNotice(string.Format(doneText, saved?.Filename ?? string.Empty));
            }
            else if (response.StatusCode == HttpStatusCode.Conflict)
            {
                ShowNotice(L["OperationInProgress"], true);
            }
            else
            {
                ShowNotice(L["RequestFailed"], true);
            }
            // The reload runs after success and after a reported failure, but not after an
            // exception.
            await LoadData();
        }
        catch (Exception ex)
        {
            Logger.LogError(ex, "Project action {Url} failed", url);
            ShowNotice(L["RequestFailed"], true);
        }
        finally
        {
            _busy = null;
            await InvokeAsync(StateHasChanged);
        }
    }

    /// <summary>
    /// Asks the server to package the project into an archive, waits until it is ready
    /// and hands its address to the browser for download.
    /// </summary>
    private async Task DownloadAsync(bool collect)
    {
        // The busy label tells packing apart from plain preparation according to the collect flag.
        _busy = collect ? L["Packing"] : L["Preparing"];
        _notice = null;
        await InvokeAsync(StateHasChanged);
        try
        {
            HttpResponseMessage response = await Http.PostAsJsonAsync("api/projects/package", new PackageRequestDto { Collect = collect });
            // Conflict is checked before the general success test so an operation already in
            // progress gets its own message.
            if (response.StatusCode == HttpStatusCode.Conflict)
            {
                ShowNotice(L["OperationInProgress"], true);
                return;
            }
            if (!response.IsSuccessStatusCode)
            {
                ShowNotice(L["DownloadFailed"], true);
                return;
            }

            PackageTicketDto? ticket = await response.Content.ReadFromJsonAsync<PackageTicketDto>();
            // Without a token there is nothing to poll, so this counts as a failed download.
            if (ticket is null || string.IsNullOrEmpty(ticket.Token))
            {
                ShowNotice(L["DownloadFailed"], true);
                return;
            }

            // A null result covers a failed package, a null status and the polling deadline.
            PackageStatusDto? ready = await WaitForPackageAsync(ticket.Token);
            if (ready is null)
            {
                ShowNotice(L["DownloadFailed"], true);
                return;
            }

            // Script receives the download address built from the token and the filename to save
            // under.
            await JS.InvokeVoidAsync("lsProjects.download", "api/projects/package/" + ticket.Token, ready.Filename);
            // The ready notice names the file and its size formatted by FormatSize.
            ShowNotice(string.Format(L["DownloadReady"], ready.Filename, FormatSize(ready.SizeBytes)), false);
        }
        catch (Exception ex)
        {
            Logger.LogError(ex, "Failed to package the project for download");
            ShowNotice(L["DownloadFailed"], true);
        }
        finally
        {
            _busy = null;
            await InvokeAsync(StateHasChanged);
        }
    }

    /// <summary>Polls the server until the prepared download is ready to fetch.</summary>
    private async Task<PackageStatusDto?> WaitForPackageAsync(string token)
    {
        // With a 30-minute deadline and a 700 ms pause, this sends at most about 2,570 status
        // requests before giving up.
        DateTime deadline = DateTime.UtcNow.AddMinutes(30);
        while (DateTime.UtcNow < deadline)
        {
            // A non-success status makes GetFromJsonAsync throw; the exception reaches
            // DownloadAsync, which shows DownloadFailed.
            PackageStatusDto? status = await Http.GetFromJsonAsync<PackageStatusDto>("api/projects/package/" + token + "/status");
            if (status is null || status.State == "failed")
            {
                return null;
            }

            if (status.State == "ready")
            {
                return status;
            }

            // The pause comes after each non-final state, so the first status is asked for right
            // away.
            await Task.Delay(700);
        }
        return null;
    }

    /// <summary>Opens the file picker; the chosen archive arrives in <see cref="UploadFinished"/>.</summary>
    private async Task UploadAsync()
    {
        // Only the picker opens here; _busy is set later, when script calls UploadStarted.
        _notice = null;
        try
        {
            await JS.InvokeVoidAsync("lsProjects.pick");
        }
        catch (Exception ex)
        {
            Logger.LogError(ex, "Failed to open the file picker");
            ShowNotice(L["UploadFailed"], true);
        }
    }

    // ---------------------------------------------------------------- callbacks

    /// <summary>Reports the chosen archive.</summary>
    [JSInvokable]
    public async Task UploadStarted(string name, long size)
    {
        _uploadName = name;
        // The busy label starts at zero percent and is refreshed by UploadProgress.
        _busy = string.Format(L["UploadingFormat"], name, 0);
        await InvokeAsync(StateHasChanged);
    }

    /// <summary>Updates the upload progress.</summary>
    [JSInvokable]
    public async Task UploadProgress(int percent)
    {
        // The name comes from _uploadName because script sends only the percentage here.
        _busy = string.Format(L["UploadingFormat"], _uploadName, percent);
        await InvokeAsync(StateHasChanged);
    }

    /// <summary>Receives the server's reply and opens the uploaded project.</summary>
    [JSInvokable]
    public async Task UploadFinished(int status, string body)
    {
        // _busy is cleared first because OpenAsync below refuses to run while it is set.
        _busy = null;
        try
        {
            // Any 2xx status counts as success; any other status goes to ErrorText.
            if (status >= 200 && status < 300)
            {
                UploadedDto? uploaded = ParseUploaded(body);
                if (uploaded is null)
                {
                    ShowNotice(L["UploadFailed"], true);
                    return;
                }

                ShowNotice(string.Format(L["UploadedFormat"], uploaded.Name));
                // The list is reloaded and drawn before opening, so the uploaded project already
                // appears in it.
                await LoadData();
                await InvokeAsync(StateHasChanged);
                // The uploaded file is opened through the normal path, so the user still confirms
                // and the version check still runs.
                await OpenAsync(new ProjectDto { Filename = uploaded.Filename, Name = uploaded.Name, Exists = true });
                return;
            }

            ShowNotice(ErrorText(body), true);
        }
        catch (Exception ex)
        {
            Logger.LogError(ex, "Upload finished with an error");
            ShowNotice(L["UploadFailed"], true);
        }
        finally
        {
            // The name is reset on every path, including the early return and exceptions.
            _uploadName = string.Empty;
            await InvokeAsync(StateHasChanged);
        }
    }

    private UploadedDto? ParseUploaded(string body)
    {
        try
        {
            // A body of "null" yields null and invalid JSON throws; both end as UploadFailed in
            // the caller.
            return JsonSerializer.Deserialize<UploadedDto>(body, JsonOptions);
        }
        catch (Exception ex)
        {
            Logger.LogWarning(ex, "Upload response is not readable");
            return null;
        }
    }

    private string ErrorText(string body)
    {
        string code = string.Empty;
        try
        {
            // A missing or unreadable code leaves the empty string, which takes the default
            // branch.
            code = JsonSerializer.Deserialize<ErrorDto>(body, JsonOptions)?.Code ?? string.Empty;
        }
        catch
        {
            // An unreadable body keeps the generic text.
        }

        // Only the two known codes get their own text; every other code shows the generic upload
        // failure.
        return code switch
        {
            "unsupported" => L["UploadUnsupported"],
            "no-project-in-archive" => L["UploadNoProjectInArchive"],
            _ => L["UploadFailed"],
        };
    }

    // ---------------------------------------------------------------- notices

    private void ShowNotice(string text, bool isError = false)
    {
        _notice = text;
        _noticeIsError = isError;
        // The previous timer is dropped first so it cannot hide the new notice.
        _noticeTimer?.Dispose();
        _noticeTimer = null;
        // Error notices get no timer and stay until closed or replaced.
        if (isError)
        {
            return;
        }

        // This is a one-shot timer that fires after six seconds; its callback runs outside the
        // renderer, so InvokeAsync moves the work onto the component's dispatcher.
        _noticeTimer = new System.Threading.Timer(_ => InvokeAsync(() =>
        {
            // The notice is cleared only if the same success text is still shown, so a newer
            // notice stays.
            if (!_noticeIsError && _notice == text)
            {
                _notice = null;
                StateHasChanged();
            }
        }), null, TimeSpan.FromSeconds(6), System.Threading.Timeout.InfiniteTimeSpan);
    }

    /// <summary>
    /// The caller is the close button's event callback, which triggers the rerender.
    /// </summary>
    private void ClearNotice()
    {
        _notice = null;
        _noticeTimer?.Dispose();
        _noticeTimer = null;
    }

    public void Dispose()
    {
        // Disposing the timer keeps a pending hide from running against a disposed component.
        _noticeTimer?.Dispose();
        _noticeTimer = null;
        if (_selfRef is not null)
        {
            // Script cleanup is not awaited, since Dispose is synchronous; the reference is
            // released right after.
            _ = JS.InvokeVoidAsync("lsProjects.dispose");
            _selfRef.Dispose();
            _selfRef = null;
        }
    }

    // ---------------------------------------------------------------- formatting

    private static string FormatSize(long bytes)
    {
        // Zero or negative sizes show a dash.
        if (bytes <= 0)
        {
            return "—";
        }
        CultureInfo culture = CultureInfo.CurrentCulture;
        // Thresholds use powers of 1024; for example 1,610,612,736 bytes gives "1.5 GB" and
        // 5,242,880 gives "5.0 MB".
        if (bytes >= 1024L * 1024 * 1024)
        {
            return (bytes / (1024.0 * 1024 * 1024)).ToString("0.0", culture) + " GB";
        }
        if (bytes >= 1024L * 1024)
        {
            return (bytes / (1024.0 * 1024)).ToString("0.0", culture) + " MB";
        }
        // Integer division truncates and the floor is 1, so 500 bytes shows "1 KB", 1,500 shows "1
        // KB" and 1,048,575 shows "1023 KB".
        return Math.Max(1, bytes / 1024).ToString(culture) + " KB";
    }

    private static string FormatDate(DateTime date)
    {
        // A fixed invariant pattern such as 2024-03-05 14:07 is used, with no time-zone
        // conversion, so the value appears as received.
        return date.ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture);
    }
}
