/*
 * Blazor page that loads a diagnostics summary over HTTP, filters and searches its device list
 * locally, and sends poll and locate commands to the server. OnInitializedAsync loads the summary
 * once. After the first render, a three-second PeriodicTimer drives UpdateLoop, which refreshes
 * the summary, expires success notices and requests a render. Every render is gated by the _dirty
 * flag that ShouldRender consumes, so any state change that should appear on screen must set it.
 * Rebuild derives _visible from _status, _filter and _search. DisposeAsync stops the timer, which
 * ends the loop.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Threading;
using System.Threading.Tasks;
using TorveRia.Controllers;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.Localization;
using Microsoft.Extensions.Logging;

namespace TorveRia.Web.Pages
{
    /// <summary>
    /// Диагностика сети Art-Net: состояние движка, все устройства с их состоянием,
    /// сведения приёмников SPI8 и журнал событий.
    ///
    /// Сводка опрашивается фоновым циклом раз в три секунды; страница
    /// перерисовывается только когда что-то изменилось.
    /// </summary>
    [Authorize]
    [Route("/diagnostics")]
    [Layout(typeof(Shared.TabLayout))]
    public partial class Diagnostics : ComponentBase, IAsyncDisposable
    {
        /// <summary>
        /// Starting value and step of _limit: ShowMore adds it, and changing the filter or search
        /// resets _limit to it.
        /// </summary>
        const int PageSize = 200;

        /// <summary>
        /// Codes compared with DeviceDto.Presence by the filters, the counts and IssueText.
        /// </summary>
        const int PresenceOnline  = 1;
        const int PresenceOffline = 2;
        const int PresenceUnlinked = 3;

        [Inject] ILogger<Diagnostics> Logger { get; set; } = null!;
        [Inject] HttpClient Http { get; set; } = null!;
        [Inject] IStringLocalizer<Diagnostics> L { get; set; } = null!;

        DiagnosticsController.StatusDto? _status;
        List<DiagnosticsController.DeviceDto> _visible = new();
        /// <summary>
        /// Stays false until SetFilter runs; while false, each new summary picks "problems" or
        /// "all" by itself.
        /// </summary>
        bool _filterChosen;
        string _filter = "problems";
        string _search = string.Empty;
        int _limit = PageSize;
        bool _unavailable;
        bool _busy;

        bool _noticeIsError;
        string? _notice;
        DateTime _noticeUntil;

        /// <summary>
        /// Stamp of the summary that _visible was built from; -1 until one has been shown.
        /// </summary>
        long _shownStamp = -1;

        /// <summary>Опрос ведёт один фоновый цикл; интерфейсу хватает сводки и своих вызовов.</summary>
        PeriodicTimer? _timer;
        Task? _loopTask;

        /// <summary>Перерисовывать только по своей сводке или по действию человека.</summary>
        bool _dirty = true;

        protected override async Task OnInitializedAsync()
        {
            await Refresh();
        }

        protected override void OnAfterRender(bool firstRender)
        {
            if (!firstRender)
                return;

            // Created only on the first render, so each component instance starts a single loop.
            _timer    = new PeriodicTimer(TimeSpan.FromSeconds(3));
            _loopTask = UpdateLoop();
        }

        /// <summary>
        /// Renders once per setting of _dirty and clears it, so render requests made without
        /// setting _dirty are skipped.
        /// </summary>
        protected override bool ShouldRender()
        {
            if (!_dirty)
                return false;

            _dirty = false;
            return true;
        }

        async Task UpdateLoop()
        {
            // WaitForNextTickAsync returns false once DisposeAsync disposes the timer, which ends
            // the loop; the null check covers the field already cleared.
            while (_timer is not null && await _timer.WaitForNextTickAsync())
            {
                // Exceptions are dropped inside the loop, so one failed tick does not stop later
                // ticks.
                try
                {
                    await Refresh();

                    // Only success notices expire, and only when a tick runs, so one lasts between
                    // about 4 and 7 seconds; error notices stay until replaced.
                    if (_notice is not null && !_noticeIsError && DateTime.UtcNow > _noticeUntil)
                    {
                        _notice = null;
                        _dirty  = true;
                    }

                    if (_dirty)
                        await InvokeAsync(StateHasChanged);
                }
                catch (Exception)
                {
                }
            }
        }

        async Task Refresh()
        {
            try
            {
                var status = await Http.GetFromJsonAsync<DiagnosticsController.StatusDto>("api/diagnostics/status");
                // A null JSON body counts as unavailable, the same as a failed request.
                if (status is null)
                {
                    _unavailable = true;
                    _dirty       = true;
                    return;
                }

                var wasUnavailable = _unavailable;
                _unavailable = false;

                // Сводка и время последнего опроса не сменились ➜ заново строить список незачем.
                if (!wasUnavailable && _status is not null && status.Stamp == _shownStamp
                    && status.Engine.LastPollUtc == _status.Engine.LastPollUtc)
                    return;

                _status      = status;
                _shownStamp  = status.Stamp;

                // Automatic choice: ProblemCount 3 gives "problems", ProblemCount 0 gives "all".
                if (!_filterChosen)
                    _filter = status.ProblemCount > 0 ? "problems" : "all";

                Rebuild();
                _dirty = true;
            }
            catch (Exception exc)
            {
                Logger.LogWarning(exc, "Diagnostics status is unavailable");

                // The warning is logged on every failed tick, but _dirty is set only on the change
                // into unavailable, so repeated failures do not re-render.
                if (!_unavailable)
                {
                    _unavailable = true;
                    _dirty       = true;
                }
            }
        }

        /// <summary>Фильтр и поиск живут здесь, а сводку принесли целиком.</summary>
        void Rebuild()
        {
            if (_status is null)
            {
                _visible = new List<DiagnosticsController.DeviceDto>();
                return;
            }

            IEnumerable<DiagnosticsController.DeviceDto> visible = _status.Devices;

            // A device whose only issue is "subnet" is left out of "problems" and appears under
            // "all"; any unknown filter value keeps every device.
            visible = _filter switch
            {
                "problems" => visible.Where(d => d.Issues.Any(issue => issue != "subnet")),
                "offline"  => visible.Where(d => d.Presence == PresenceOffline),
                "online"   => visible.Where(d => d.Presence == PresenceOnline),
                _          => visible
            };

            if (_search.Length > 0)
            {
                var query = _search.Trim();
                // Keeps only hex digits, so "2e:ee" becomes "2eee" and matches the MAC
                // case-insensitively; fewer than 4 hex digits never match by MAC. A query of only
                // spaces trims to empty, which every Contains call matches.
                var mac   = new string(query.Where(Uri.IsHexDigit).ToArray());

                visible = visible.Where(d =>
                    d.Name.Contains(query, StringComparison.CurrentCultureIgnoreCase)
                    || d.Owner.Contains(query, StringComparison.CurrentCultureIgnoreCase)
                    || d.ReplyName.Contains(query, StringComparison.CurrentCultureIgnoreCase)
                    || d.Ip.Contains(query, StringComparison.Ordinal)
                    || (mac.Length >= 4 && d.Mac.Contains(mac, StringComparison.OrdinalIgnoreCase)));
            }

            _visible = visible.ToList();
        }

        /// <summary>
        /// Example: ProblemCount 7 with 2 foreign senders and Overloaded set gives 7 - 2 - 1 = 4
        /// devices.
        /// </summary>
        int Count(string filter) => _status is null ? 0 : filter switch
        {
            // В число проблем входят чужие отправители и перегрузка; здесь считаются только устройства.
            "problems" => _status.ProblemCount - _status.Engine.ForeignSenders.Count
                          - (_status.Engine.Overloaded ? 1 : 0),
            "offline"  => _status.OfflineCount,
            "online"   => _status.Devices.Count(d => d.Presence == PresenceOnline),
            _          => _status.Total
        };

        /// <summary>
        /// Marks the filter as chosen, so later summaries no longer switch it automatically.
        /// </summary>
        void SetFilter(string filter)
        {
            _filter       = filter;
            _filterChosen = true;
            _limit        = PageSize;

            Rebuild();

            _dirty = true;
        }

        void OnSearch(ChangeEventArgs e)
        {
            _search = e.Value?.ToString() ?? string.Empty;
            _limit  = PageSize;

            Rebuild();

            _dirty = true;
        }

        void ShowMore()
        {
            _limit += PageSize;
            _dirty  = true;
        }

        async Task PollNow()
        {
            await Post("api/diagnostics/poll", L["Polled"]);
        }

        async Task Locate(DiagnosticsController.DeviceDto d)
        {
            // Ignored while another Post is running or when the device has no IP.
            if (_busy || d.Ip.Length == 0)
                return;

            await Post($"api/diagnostics/locate/{d.Uid}", L["LocateSent", d.Name]);
        }

        /// <summary>
        /// _busy brackets the request, and the finally block clears it on success, error and
        /// exception alike.
        /// </summary>
        async Task Post(string url, string okText)
        {
            _busy  = true;
            _dirty = true;

            try
            {
                using var response = await Http.PostAsync(url, content: null);

                if (response.IsSuccessStatusCode)
                {
                    Show(okText, false);
                    return;
                }

                // Ключ ошибки приходит от сервера.
                var error = await ErrorCode(response);

                // The server's key is looked up with the "Err_" prefix; an unreadable or empty
                // body falls back to "request-failed".
                Show(L["Err_" + error], true);
            }
            catch (Exception exc)
            {
                Logger.LogWarning(exc, "Diagnostics request failed: {Url}", url);

                Show(L["Err_request-failed"], true);
            }
            finally
            {
                _busy  = false;
                _dirty = true;
            }
        }

        /// <summary>
        /// Any failure to read or parse the body returns "request-failed", the same key used for
        /// transport errors.
        /// </summary>
        static async Task<string> ErrorCode(HttpResponseMessage response)
        {
            try
            {
                var body = await response.Content.ReadFromJsonAsync<DiagnosticsController.ErrorDto>();

                return string.IsNullOrEmpty(body?.Error) ? "request-failed" : body.Error;
            }
            catch
            {
                return "request-failed";
            }
        }

        void Show(string text, bool error)
        {
            _notice       = text;
            _noticeIsError = error;
            // UpdateLoop compares against this time to hide success notices.
            _noticeUntil  = DateTime.UtcNow.AddSeconds(4);
            _dirty        = true;
        }

        string SummaryText()
        {
            // Called only with a loaded summary. Checks run in order, no devices, then offline,
            // then problems: Total 10 with OfflineCount 2 shows the offline text even when
            // problems exist.
            var s = _status!;

            if (s.Total == 0)
                return L["Summary_NoDevices"];

            if (s.OfflineCount > 0)
                return L["Summary_Offline", s.OfflineCount, s.Total];

            return s.ProblemCount > 0
                ? L["Summary_Problems", s.ProblemCount]
                : L["Summary_AllOk", s.Total];
        }

        /// <summary>
        /// Kind 2 is labelled as a player; other kinds show their owner when one is set and
        /// otherwise the converter label.
        /// </summary>
        string OwnerText(DiagnosticsController.DeviceDto d)
            => d.Kind == 2 ? L["KindPlayer"]
                : d.Owner.Length > 0 ? L["UnderPlayer", d.Owner]
                : L["KindConverter"];

        /// <summary>«2EEEE19F3F2C» → «2E:EE:E1:9F:3F:2C» — так его диктуют.</summary>
        static string FormatMac(string mac)
            => mac.Length != 12 ? mac : string.Join(":", Enumerable.Range(0, 6).Select(i => mac.Substring(i * 2, 2)));

        /// <summary>
        /// Example: StartUniverse 3 with UniverseCount 4 gives "3–6", and a count of 1 gives "3";
        /// the port count is appended only when it is positive.
        /// </summary>
        string UniversesText(DiagnosticsController.DeviceDto d)
        {
            if (d.UniverseCount <= 0)
                return "—";

            var first = d.StartUniverse;
            var last  = d.StartUniverse + d.UniverseCount - 1;

            return (first == last ? $"{first}" : $"{first}–{last}")
                   + (d.Ports > 0 ? $" · {L["Ports", d.Ports]}" : string.Empty);
        }

        static string ReceiverPorts(int mask)
        {
            // Bits 0–7 map to OUT 1–8, so mask 5 (binary 101) gives "OUT 1, OUT 3"; higher bits
            // are ignored.
            var ports = Enumerable.Range(0, 8).Where(p => (mask & (1 << p)) != 0).Select(p => $"OUT {p + 1}");
            return mask == 0 ? "—" : string.Join(", ", ports);
        }

        /// <summary>Первая причина и число остальных; полный текст — во всплывающей подсказке.</summary>
        string IssueText(DiagnosticsController.DeviceDto d)
        {
            // With no issues, an online device shows its last-seen time; otherwise the cell is
            // empty.
            if (d.Issues.Count == 0)
                return d.Presence == PresenceOnline && d.LastSeenUtc is { } seen
                    ? L["SeenAt", seen.ToLocalTime().ToString("HH:mm:ss")]
                    : string.Empty;

            var issue = d.Issues[0];

            // An offline first issue with a known start time uses the dated text instead of the
            // plain issue text.
            var text = issue == "offline" && d.OfflineSinceUtc is { } since
                ? L["Issue_offline_since", since.ToLocalTime().ToString("dd.MM HH:mm:ss")]
                : L["Issue_" + issue];

            // Issues ["offline", "subnet", "x"] give the offline text followed by " +2".
            return d.Issues.Count > 1 ? text + " +" + (d.Issues.Count - 1) : text;
        }

        string IssueTitle(DiagnosticsController.DeviceDto d)
        {
            // The tooltip lists every issue, followed by the subnet warning and node report when
            // they are present.
            var lines = d.Issues.Select(i => (string)L["Issue_" + i]).ToList();

            if (d.SubnetWarning.Length > 0) lines.Add(d.SubnetWarning);
            if (d.NodeReport.Length > 0)    lines.Add(d.NodeReport);

            return string.Join(" · ", lines);
        }

        /// <summary>
        /// Failure kinds map to "err", recovery kinds map to "good", and every other kind gets no
        /// class.
        /// </summary>
        static string EventClass(DiagnosticsController.EventDto e) => e.Kind switch
        {
            "offline" or "send-error" or "poll-error" or "foreign-sender" => "err",
            "online" or "send-restored" => "good",
            _ => string.Empty
        };

        /// <summary>Детали событий приходят с сервера по-английски — строки без языка; пара известных переводится.</summary>
        string EventDetail(DiagnosticsController.EventDto e)
        {
            // The "never:" prefix is 6 characters, so "never:abc" gives the localized text plus "
            // · abc", while "never:" alone gives only the localized text.
            if (e.Kind == "offline" && e.Detail.StartsWith("never:", StringComparison.Ordinal))
                return L["NeverAnswered"] + (e.Detail.Length > 6 ? " · " + e.Detail[6..] : "");

            return e.Kind switch
            {
                "started" => L["StartedDetail", e.Detail],
                _         => e.Detail
            };
        }

        public async ValueTask DisposeAsync()
        {
            // Disposing the timer makes a pending WaitForNextTickAsync return false; awaiting the
            // loop lets a Refresh already in progress finish before disposal completes.
            _timer?.Dispose();
            _timer = null;

            if (_loopTask is not null)
            {
                try { await _loopTask; }
                catch { }

                _loopTask = null;
            }
        }
    }
}
