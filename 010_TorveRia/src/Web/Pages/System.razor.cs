/*
 * Renders a system monitor page by building its render tree by hand: load gauges with sparklines,
 * temperature and stream stats, drive usage, host information, and reboot and shutdown buttons.
 * After the first render, a one-second PeriodicTimer loop fetches api/system/metrics, adds each
 * fresh snapshot to a 48-slot history, reloads api/system/info at most once every 30 seconds, and
 * asks for a re-render. At initialization the history is seeded from SystemMetricsHistory, and
 * gaps between sample seconds are padded with empty slots so sparklines break instead of bridging
 * the gap. One shared CancellationTokenSource stops the loop, the info request and any power
 * request, and DisposeAsync waits for both background tasks before disposing it. A JavaScript
 * module is attached to a canvas that covers the license key until it is revealed.
 */
using System.ComponentModel.DataAnnotations;
using System.Globalization;
using System.Net.Http.Json;
using TorveRia.Common.Utils;
using TorveRia.Controllers;
using TorveRia.Web.Services;
using TorveRia.Web.Shared;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.Localization;
using Microsoft.Extensions.Logging;
using Microsoft.JSInterop;

namespace TorveRia.Web.Pages;

[Authorize]
[Route("/system")]
[Layout(typeof(TabLayout))]
[Authorize]
public class SystemPage : ComponentBase, IAsyncDisposable
{
    [Inject]
    private WebAssetWatcher Assets { get; set; } = null!;
    [Inject]
    private SystemMetricsService Metrics { get; set; } = null!;
    [Inject]
    private SystemMetricsHistory History { get; set; } = null!;
    [Inject]
    private ILogger<SystemPage> Logger { get; set; } = null!;
    [Inject]
    private IJSRuntime JS { get; set; } = null!;
    [Inject]
    private HttpClient Http { get; set; } = null!;
    [Inject]
    private IStringLocalizer<SystemPage> L { get; set; } = null!;
    /// <summary>
    /// Number of one-second slots kept in _history. It also sets the horizontal scale of every
    /// sparkline, and the oldest entry is dropped from the front once this count is exceeded.
    /// </summary>
    private const int MaxHistory = 48;
    /// <summary>
    /// Values per history entry, in the order CPU, GPU, RAM, disk. Gap entries are arrays of this
    /// many nulls, and the index into them is the same gauge index that Segments and the history
    /// dialog receive.
    /// </summary>
    private const int HistoryMetricCount = 4;
    /// <summary>
    /// SparklineHeight equals the viewBox height "0 0 100 28" and is the baseline y for the fill
    /// polygons. SparklineValueHeight is the span used for 0–100 %, so 100 % plots at y = 2 and
    /// leaves a 2-unit top margin.
    /// </summary>
    private const int SparklineHeight = 28;
    private const int SparklineValueHeight = 26;
    /// <summary>
    /// Tone uses this threshold for every colored value, not only drives. A value of 70 or more
    /// gets the warning color, and 90 or more gets the alert color.
    /// </summary>
    private const double DriveWarningThreshold = 70;
    private const string EyeIcon = "<svg class=\"system-spoiler-eye\" viewBox=\"0 0 14 10\" width=\"14\" height=\"10\" aria-hidden=\"true\"><path fill=\"currentColor\" fill-rule=\"evenodd\" d=\"M0,5C0,5 2,0 7,0C12,0 14,5 14,5C14,5 12,10 7,10C2,10 0,5 0,5zM10.5,5C10.5,3 9,1.5 7,1.5C5,1.5 3.5,3 3.5,5C3.5,7 5,8.5 7,8.5C9,8.5 10.5,7 10.5,5zM9,5C9,3.9 8.1,3 7,3C5.9,3 5,3.9 5,5C5,6.1 5.9,7 7,7C8.1,7 9,6.1 9,5z\"></path></svg>";
    /// <summary>
    /// Cancelled only in DisposeAsync. It is linked into each request timeout and the timer wait,
    /// and the `when (_stop.IsCancellationRequested)` filters use it to tell page teardown apart
    /// from a per-request timeout.
    /// </summary>
    private readonly CancellationTokenSource _stop = new();
    /// <summary>
    /// Latest accepted snapshot. Null means either still loading or failed, and _unavailable tells
    /// these two cases apart in the status texts.
    /// </summary>
    private SystemMetricsSnapshot? _metrics;
    private SystemController.SystemInfoDto? _info;
    /// <summary>
    /// Oldest entry first. Each entry holds four nullable percentages, and an all-null entry marks
    /// a second with no sample.
    /// </summary>
    private readonly List<double?[]> _history = [];
    /// <summary>
    /// Second of the last appended sample. AddSample rejects any sample that is not later than
    /// this.
    /// </summary>
    private DateTimeOffset? _lastTimestamp;
    private PeriodicTimer? _timer;
    private Task? _loopTask;
    private Task? _infoTask;
    private bool _unavailable;
    private bool _infoUnavailable;
    /// <summary>
    /// Holds "reboot" or "shutdown" from the confirmed click onward, which disables both buttons
    /// and swaps the label. It is reset only when the request fails.
    /// </summary>
    private string? _powerAction;
    /// <summary>
    /// Localization key of the failure notice shown under the power buttons. It is cleared when the
    /// next attempt starts.
    /// </summary>
    private string? _powerFailedKey;
    /// <summary>
    /// Set when each LoadInfo starts, not when it finishes, so the 30-second reload spacing is
    /// counted from the start of the request.
    /// </summary>
    private DateTimeOffset _infoLoaded;
    private SystemHistoryDialog? _historyDialog;
    private bool _licenseRevealed;
    /// <summary>
    /// _spoilerCanvas is re-captured on every render of the masked key. _attachedCanvas remembers
    /// the element the script was last attached to, so each new canvas element is attached only
    /// once.
    /// </summary>
    private ElementReference _spoilerCanvas;
    private ElementReference? _attachedCanvas;
    /// <summary>
    /// Imported on first use, reused for later attaches, and disposed in DisposeAsync.
    /// </summary>
    private IJSObjectReference? _spoilerModule;

    /// <summary>
    /// Written directly against RenderTreeBuilder. Sequence numbers belong to source positions, not
    /// loop iterations, so loop bodies reuse the same numbers, and drive rows are keyed by name so
    /// the diff can match them between updates. Reordering or renumbering these calls changes how
    /// the renderer diffs the page.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "main");
        builder.AddAttribute(1, "class", "system-monitor");
        builder.OpenElement(2, "div");
        builder.AddAttribute(3, "class", "system-content");

        builder.OpenElement(4, "div");
        builder.AddAttribute(5, "class", "system-eyebrow");
        builder.AddContent(6, L["PageEyebrow"].Value);
        builder.CloseElement();
        builder.AddMarkupContent(7, "\r\n        ");
        builder.OpenElement(8, "h1");
        builder.AddContent(9, L["PageTitle"].Value);
        builder.CloseElement();
        builder.AddMarkupContent(10, "\r\n        ");

        builder.OpenElement(11, "div");
        builder.AddAttribute(12, "class", "system-section-heading");
        builder.OpenElement(13, "h2");
        builder.AddContent(14, L["Load"].Value);
        builder.CloseElement();
        builder.AddMarkupContent(15, "<span class=\"system-rule\"></span>\r\n            ");
        builder.OpenElement(16, "span");
        builder.AddAttribute(17, "class", "system-meta");
        builder.AddAttribute(18, "role", "status");
        // Precedence is unavailable, then loading, then the refresh-interval text once a snapshot
        // exists.
        builder.AddContent(19, L[_unavailable ? "MetricsUnavailable" : _metrics is null ? "Loading" : "RefreshInterval"].Value);
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(20, "\r\n        ");

        builder.OpenElement(21, "div");
        builder.AddAttribute(22, "class", "system-gauges");
        foreach (var gauge in Gauges())
        {
            builder.OpenElement(23, "button");
            builder.AddAttribute(24, "type", "button");
            builder.AddAttribute(25, "class", "system-gauge");
            // With no data, Tone(null) returns the neutral gray, so empty gauges are not colored.
            builder.AddAttribute(26, "style", "--metric-color:" + Tone(gauge.Value));
            builder.AddAttribute(27, "title", gauge.Hint + " · " + L["OpenHistory"].Value);
            builder.AddAttribute(28, "aria-haspopup", "dialog");
            // _historyDialog is filled by the component reference capture at the end of this
            // method, so it is set once this render has been applied and the buttons exist.
            builder.AddAttribute(29, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => _historyDialog!.Show(gauge.Index)));
            builder.OpenElement(30, "div");
            builder.AddAttribute(31, "class", "system-gauge-heading");
            builder.OpenElement(32, "span");
            builder.AddContent(33, gauge.Title);
            builder.CloseElement();
            builder.OpenElement(34, "span");
            builder.AddAttribute(35, "class", "system-detail");
            builder.AddAttribute(36, "title", gauge.Detail);
            builder.AddContent(37, gauge.Detail);
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(38, "\r\n                    ");
            builder.OpenElement(39, "div");
            builder.AddAttribute(40, "class", "system-gauge-value");
            builder.AddContent(41, Number(gauge.Value));
            builder.AddMarkupContent(42, "<span>%</span>");
            builder.CloseElement();
            builder.AddMarkupContent(43, "\r\n                    ");
            builder.OpenElement(44, "svg");
            builder.AddAttribute(45, "class", "system-sparkline");
            builder.AddAttribute(46, "viewBox", "0 0 100 28");
            builder.AddAttribute(47, "preserveAspectRatio", "none");
            builder.AddAttribute(48, "role", "img");
            builder.AddAttribute(49, "aria-label", L["HistoryLabel", gauge.Title].Value);
            // Each contiguous run of non-null history values becomes one filled polygon plus one
            // polyline, so missing seconds leave visible gaps.
            foreach (var segment in Segments(gauge.Index))
            {
                builder.OpenElement(50, "polygon");
                builder.AddAttribute(51, "points", segment.Fill);
                builder.AddAttribute(52, "fill", "currentColor");
                builder.AddAttribute(53, "opacity", "0.09");
                builder.CloseElement();
                builder.AddMarkupContent(54, "\r\n                            ");
                builder.OpenElement(55, "polyline");
                builder.AddAttribute(56, "points", segment.Points);
                builder.AddAttribute(57, "fill", "none");
                builder.AddAttribute(58, "stroke", "currentColor");
                builder.AddAttribute(59, "stroke-width", "1");
                builder.AddAttribute(60, "vector-effect", "non-scaling-stroke");
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.AddMarkupContent(61, "\r\n                    ");
            builder.OpenElement(62, "div");
            builder.AddAttribute(63, "class", "system-meter");
            builder.AddAttribute(64, "aria-hidden", "true");
            builder.OpenElement(65, "div");
            builder.AddAttribute(66, "style", "width:" + Percent(gauge.Value));
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.AddMarkupContent(67, "\r\n        ");
        builder.OpenElement(68, "p");
        builder.AddAttribute(69, "class", "system-history-hint");
        builder.AddContent(70, L["OpenHistory"].Value);
        builder.CloseElement();
        builder.AddMarkupContent(71, "\r\n        ");

        builder.OpenElement(72, "div");
        builder.AddAttribute(73, "class", "system-section-heading");
        builder.OpenElement(74, "h2");
        builder.AddContent(75, L["TemperatureAndStreams"].Value);
        builder.CloseElement();
        builder.AddMarkupContent(76, "<span class=\"system-rule\"></span>");
        builder.CloseElement();
        builder.AddMarkupContent(77, "\r\n        ");
        builder.OpenElement(78, "div");
        builder.AddAttribute(79, "class", "system-stats");
        foreach (var stat in Stats())
        {
            builder.OpenElement(80, "div");
            builder.AddAttribute(81, "class", "system-stat");
            builder.AddAttribute(82, "title", stat.Hint);
            builder.OpenElement(83, "span");
            builder.AddContent(84, stat.Label);
            builder.CloseElement();
            builder.OpenElement(85, "strong");
            builder.AddAttribute(86, "style", "color:" + stat.Color);
            builder.AddContent(87, stat.Value);
            builder.CloseElement();
            builder.CloseElement();
        }
        builder.CloseElement();

        // This extra paragraph appears only when the temperature is null and the status names a
        // specific cause. With SensorUnavailable or a null snapshot, nothing is added here, and
        // the stat tooltip still carries CpuTemperatureHint.
        if (_metrics is
            {
                CpuTemperature: null,
                CpuTemperatureStatus: CpuTemperatureStatus.DriverUnavailable or CpuTemperatureStatus.AccessDenied or CpuTemperatureStatus.ServiceUnavailable
            })
        {
            builder.OpenElement(88, "p");
            builder.AddAttribute(89, "class", "system-history-hint");
            builder.AddAttribute(90, "role", "status");
            builder.AddContent(91, CpuTemperatureHint());
            builder.CloseElement();
        }

        builder.OpenElement(92, "div");
        builder.AddAttribute(93, "class", "system-section-heading");
        builder.OpenElement(94, "h2");
        builder.AddContent(95, L["Drives"].Value);
        builder.CloseElement();
        builder.AddMarkupContent(96, "<span class=\"system-rule\"></span>");
        builder.CloseElement();
        builder.AddMarkupContent(97, "\r\n        ");
        builder.OpenElement(98, "div");
        builder.AddAttribute(99, "class", "system-drives");
        // With no snapshot, shows the unavailable or loading text. With a snapshot listing zero
        // drives, shows NoDrives.
        if (_metrics is null || _metrics.Drives.Count == 0)
        {
            builder.OpenElement(100, "div");
            builder.AddAttribute(101, "class", "system-empty");
            builder.AddContent(102, L[_metrics is null ? _unavailable ? "MetricsUnavailable" : "Loading" : "NoDrives"].Value);
            builder.CloseElement();
        }
        else
        {
            foreach (var drive in _metrics.Drives)
            {
                // Example: 300 GiB used of 500 GiB gives 60, which is below the 70 threshold and
                // so renders neutral. Percent clamps the bar width to 0–100.
                var usedPercent = 100d * drive.UsedBytes / drive.TotalBytes;
                builder.OpenElement(103, "div");
                builder.AddAttribute(104, "class", "system-drive");
                builder.SetKey(drive.Name);
                builder.OpenElement(105, "div");
                builder.AddAttribute(106, "class", "system-drive-name");
                builder.AddAttribute(107, "title", drive.Name + " " + drive.Label);
                builder.AddContent(108, drive.Name);
                builder.AddContent(109, " ");
                builder.AddContent(110, drive.Label);
                builder.CloseElement();
                builder.AddMarkupContent(111, "\r\n                        ");
                builder.OpenElement(112, "div");
                builder.AddAttribute(113, "class", "system-drive-bar");
                builder.AddAttribute(114, "role", "meter");
                builder.AddAttribute(115, "aria-label", drive.Name);
                builder.AddAttribute(116, "aria-valuemin", "0");
                builder.AddAttribute(117, "aria-valuemax", "100");
                // Attribute values go through Invariant so the decimal separator is always a dot,
                // whatever the UI culture, with at most two decimals.
                builder.AddAttribute(118, "aria-valuenow", Invariant(usedPercent));
                builder.AddAttribute(119, "aria-valuetext", Capacity(drive.UsedBytes, drive.TotalBytes));
                builder.OpenElement(120, "div");
                builder.AddAttribute(121, "style", "width:" + Percent(usedPercent) + ";background:" + Tone(usedPercent));
                builder.CloseElement();
                builder.CloseElement();
                builder.AddMarkupContent(122, "\r\n                        ");
                builder.OpenElement(123, "div");
                builder.AddAttribute(124, "class", "system-drive-size");
                builder.AddContent(125, Capacity(drive.UsedBytes, drive.TotalBytes));
                builder.CloseElement();
                builder.AddMarkupContent(126, "\r\n                        ");
                builder.OpenElement(127, "div");
                builder.AddAttribute(128, "class", "system-drive-io");
                builder.AddAttribute(129, "title", L["DriveIoHint"].Value);
                // Divides by 1,048,576, so 5,242,880 bytes per second displays as "5" with the
                // "0.#" format.
                builder.AddContent(130, Number(drive.BytesPerSecond / 1_048_576d, "0.#"));
                builder.AddContent(131, " ");
                builder.AddContent(132, L["MBps"].Value);
                builder.CloseElement();
                builder.CloseElement();
            }
        }
        builder.CloseElement();
        builder.AddMarkupContent(133, "\r\n        ");

        builder.OpenElement(134, "div");
        builder.AddAttribute(135, "class", "system-section-heading");
        builder.OpenElement(136, "h2");
        builder.AddContent(137, L["Information"].Value);
        builder.CloseElement();
        builder.AddMarkupContent(138, "<span class=\"system-rule\"></span>");
        builder.CloseElement();
        if (_infoUnavailable)
        {
            builder.OpenElement(139, "div");
            builder.AddAttribute(140, "class", "system-notice");
            builder.AddAttribute(141, "role", "status");
            builder.AddContent(142, L["InfoUnavailable"].Value);
            builder.CloseElement();
        }

        builder.OpenElement(143, "dl");
        builder.AddAttribute(144, "class", "system-info");
        foreach (var row in InfoRows())
        {
            // The license row has three shapes: masked with a canvas while not revealed, shown in
            // full with a hide button once revealed, and the generic row when the key is blank,
            // which shows "—". The "License" label must match the one yielded by InfoRows.
            if (row.Label == "License" && !string.IsNullOrWhiteSpace(row.Value) && !_licenseRevealed)
            {
                // The canvas is given one ch of width per character in `hidden`, and `shown` is
                // rendered as plain text after it.
                var (hidden, shown) = LicenseKeyMask.Split(row.Value);
                builder.OpenElement(145, "div");
                builder.OpenElement(146, "dt");
                builder.AddContent(147, L[row.Label].Value);
                builder.CloseElement();
                builder.OpenElement(148, "dd");
                builder.AddAttribute(149, "class", "system-mono");
                builder.OpenElement(150, "button");
                builder.AddAttribute(151, "type", "button");
                builder.AddAttribute(152, "class", "system-spoiler");
                builder.AddAttribute(153, "title", L["LicenseKeyShow"].Value);
                builder.AddAttribute(154, "aria-label", L["LicenseKeyShow"].Value);
                builder.AddAttribute(155, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ToggleLicense));
                builder.OpenElement(156, "canvas");
                builder.AddAttribute(157, "style", "width:" + hidden.Length + "ch");
                builder.AddAttribute(158, "aria-hidden", "true");
                // OnAfterRenderAsync reads this captured reference to attach the spoiler script.
                builder.AddElementReferenceCapture(159, value => _spoilerCanvas = value);
                builder.CloseElement();
                builder.AddContent(160, shown);
                builder.AddMarkupContent(161, EyeIcon);
                builder.CloseElement();
                builder.CloseElement();
                builder.CloseElement();
            }
            else if (row.Label == "License" && !string.IsNullOrWhiteSpace(row.Value))
            {
                builder.OpenElement(162, "div");
                builder.OpenElement(163, "dt");
                builder.AddContent(164, L[row.Label].Value);
                builder.CloseElement();
                builder.OpenElement(165, "dd");
                builder.AddAttribute(166, "class", "system-mono");
                builder.OpenElement(167, "button");
                builder.AddAttribute(168, "type", "button");
                builder.AddAttribute(169, "class", "system-spoiler");
                builder.AddAttribute(170, "title", L["LicenseKeyHide"].Value);
                builder.AddAttribute(171, "aria-label", L["LicenseKeyHide"].Value);
                builder.AddAttribute(172, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ToggleLicense));
                builder.AddContent(173, row.Value);
                builder.AddMarkupContent(174, EyeIcon);
                builder.CloseElement();
                builder.CloseElement();
                builder.CloseElement();
            }
            else
            {
                builder.OpenElement(175, "div");
                builder.OpenElement(176, "dt");
                builder.AddContent(177, L[row.Label].Value);
                builder.CloseElement();
                builder.OpenElement(178, "dd");
                // A null class value makes the renderer leave the attribute out, so non-monospaced
                // rows carry no class.
                builder.AddAttribute(179, "class", row.Mono ? "system-mono" : null);
                builder.AddContent(180, Display(row.Value));
                builder.CloseElement();
                builder.CloseElement();
            }
        }
        builder.CloseElement();
        builder.AddMarkupContent(181, "\r\n        ");

        builder.OpenElement(182, "div");
        builder.AddAttribute(183, "class", "system-power");
        builder.OpenElement(184, "button");
        builder.AddAttribute(185, "class", "system-reboot");
        // Both buttons are disabled while either power action is set, so only one request can be
        // started at a time.
        builder.AddAttribute(186, "disabled", _powerAction != null);
        builder.AddAttribute(187, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ConfirmReboot));
        builder.AddContent(188, L[_powerAction == "reboot" ? "Rebooting" : "RebootMasterPc"].Value);
        builder.CloseElement();
        builder.AddMarkupContent(189, "\r\n            ");
        builder.OpenElement(190, "button");
        builder.AddAttribute(191, "class", "system-reboot");
        builder.AddAttribute(192, "disabled", _powerAction != null);
        builder.AddAttribute(193, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ConfirmShutdown));
        builder.AddContent(194, L[_powerAction == "shutdown" ? "ShuttingDown" : "ShutdownMasterPc"].Value);
        builder.CloseElement();
        builder.CloseElement();
        if (_powerFailedKey != null)
        {
            builder.OpenElement(195, "div");
            builder.AddAttribute(196, "class", "system-notice");
            builder.AddAttribute(197, "role", "alert");
            builder.AddContent(198, L[_powerFailedKey].Value);
            builder.CloseElement();
        }

        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(199, "\r\n");
        // Rendered once, outside the main element. Its reference is what the gauge click handlers
        // call Show on.
        builder.OpenComponent<SystemHistoryDialog>(200);
        builder.AddComponentReferenceCapture(201, value => _historyDialog = (SystemHistoryDialog)value);
        builder.CloseComponent();
    }

    /// <summary>
    /// The event callback re-renders the page afterwards. Switching back to masked renders a new
    /// canvas with a new element id, so OnAfterRenderAsync attaches the script again.
    /// </summary>
    private void ToggleLicense() => _licenseRevealed = !_licenseRevealed;

    /// <summary>
    /// Returns early when the key is revealed, when no canvas has been captured (Id is null), or
    /// when this canvas is already attached. _attachedCanvas is set before the awaits so
    /// overlapping renders do not attach twice, and after a failure the same element is not
    /// retried.
    /// </summary>
    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        if (_licenseRevealed || _spoilerCanvas.Id == null || _attachedCanvas?.Id == _spoilerCanvas.Id)
            return;
        _attachedCanvas = _spoilerCanvas;
        try
        {
            // The import URL carries Assets.Version as a query value. The module reference is kept
            // for later attaches.
            _spoilerModule ??= await JS.InvokeAsync<IJSObjectReference>("import",
                $"./license-spoiler.js?v={Assets.Version}");
            await _spoilerModule.InvokeVoidAsync("attach", _spoilerCanvas);
        }
        catch (Exception exception)
            when (exception is JSException or JSDisconnectedException or TaskCanceledException or ObjectDisposedException)
        {
            Logger.LogDebug(exception, "License spoiler script unavailable");
        }
    }

    /// <summary>
    /// Waits for History.Ready, which _stop can cancel, then replays History.Recent() through
    /// AddSample so the sparklines start already filled. The service's current snapshot is used
    /// only when it has a real timestamp less than 5 seconds old, the same freshness rule that
    /// LoadMetrics applies.
    /// </summary>
    protected override async Task OnInitializedAsync()
    {
        await History.Ready.WaitAsync(_stop.Token);
        foreach (var sample in History.Recent())
            AddSample(sample);

        var snapshot = Metrics.Current;
        if (snapshot.Timestamp != default && DateTimeOffset.UtcNow - snapshot.Timestamp < TimeSpan.FromSeconds(5))
            _metrics = snapshot;
    }

    /// <summary>
    /// Only the first render creates the timer and starts the info fetch and the update loop. Later
    /// renders return at once.
    /// </summary>
    protected override void OnAfterRender(bool firstRender)
    {
        if (!firstRender)
            return;

        // The timer must exist before UpdateLoop starts, because the loop's while condition checks
        // it.
        _timer = new PeriodicTimer(TimeSpan.FromSeconds(1));
        _infoTask = LoadInfo();
        _loopTask = UpdateLoop();
    }

    /// <summary>
    /// The do-while fetches metrics immediately, then once per tick. It ends when _timer is nulled
    /// or disposed, or when the wait is cancelled by _stop, which is swallowed. Any other exception
    /// is logged and ends polling for the rest of this page's lifetime.
    /// </summary>
    private async Task UpdateLoop()
    {
        try
        {
            do
            {
                await LoadMetrics();
                // Info is reloaded only when the previous LoadInfo has finished and more than 30
                // seconds have passed since it started. For example, with a start at t = 0, the
                // tick at t = 31 triggers a reload.
                if ((_infoTask is null || _infoTask.IsCompleted) &&
                    DateTimeOffset.UtcNow - _infoLoaded > TimeSpan.FromSeconds(30))
                    _infoTask = LoadInfo();
                // StateHasChanged is marshalled through InvokeAsync because the loop continues
                // after awaits on other contexts.
                await InvokeAsync(StateHasChanged);
            } while (_timer is not null && await _timer.WaitForNextTickAsync(_stop.Token));
        }
        catch (OperationCanceledException) when (_stop.IsCancellationRequested)
        {
        }
        catch (Exception exception)
        {
            Logger.LogDebug(exception, "System monitor stopped");
        }
    }

    /// <summary>
    /// Each request has a 3-second timeout linked to _stop. A null or stale snapshot is treated as
    /// a failure. Any failure other than teardown, including the timeout, clears _metrics and sets
    /// _unavailable, while the samples already in the history are kept. Teardown cancellation is
    /// rethrown to end the loop.
    /// </summary>
    private async Task LoadMetrics()
    {
        using var request = CancellationTokenSource.CreateLinkedTokenSource(_stop.Token);
        request.CancelAfter(TimeSpan.FromSeconds(3));
        try
        {
            var snapshot = await Http.GetFromJsonAsync<SystemMetricsSnapshot>("api/system/metrics", request.Token);
            // The server timestamp is compared against this client's clock, so clock skew counts
            // toward the age. For example, a snapshot 6 seconds old is rejected.
            if (snapshot is null || snapshot.Timestamp == default ||
                DateTimeOffset.UtcNow - snapshot.Timestamp > TimeSpan.FromSeconds(5))
                throw new InvalidOperationException("Metrics snapshot is stale");
            _metrics = snapshot;
            _unavailable = false;
            // Conversion to Unix seconds drops sub-second precision, so a second snapshot within
            // the same second is ignored by AddSample.
            AddSample(new SystemLoadSample(
                snapshot.Timestamp.ToUnixTimeSeconds(),
                snapshot.CpuPercent,
                snapshot.GpuPercent,
                snapshot.RamPercent,
                snapshot.DiskPercent));
        }
        catch (OperationCanceledException) when (_stop.IsCancellationRequested)
        {
            throw;
        }
        catch (Exception exception)
        {
            _metrics = null;
            _unavailable = true;
            Logger.LogDebug(exception, "System metrics unavailable");
        }
    }

    /// <summary>
    /// Uses a 10-second timeout. A null body counts as unavailable. On failure, the previous _info
    /// is kept while the notice is shown. It re-renders by itself because it can finish between
    /// loop ticks, and it skips that render after teardown.
    /// </summary>
    private async Task LoadInfo()
    {
        _infoLoaded = DateTimeOffset.UtcNow;
        using var request = CancellationTokenSource.CreateLinkedTokenSource(_stop.Token);
        request.CancelAfter(TimeSpan.FromSeconds(10));
        try
        {
            _info = await Http.GetFromJsonAsync<SystemController.SystemInfoDto>("api/system/info", request.Token);
            _infoUnavailable = _info is null;
        }
        catch (OperationCanceledException) when (_stop.IsCancellationRequested)
        {
            return;
        }
        catch (Exception exception)
        {
            _infoUnavailable = true;
            Logger.LogDebug(exception, "System info unavailable");
        }

        if (!_stop.IsCancellationRequested)
            await InvokeAsync(StateHasChanged);
    }

    /// <summary>
    /// Bounded first-in, first-out list: adding the 49th entry removes the oldest, so the count
    /// never exceeds MaxHistory.
    /// </summary>
    private void AppendHistory(double?[] values)
    {
        _history.Add(values);
        if (_history.Count > MaxHistory)
            _history.RemoveAt(0);
    }

    private void AddSample(SystemLoadSample sample)
    {
        var timestamp = DateTimeOffset.FromUnixTimeSeconds(sample.Timestamp);
        // Samples at or before the last accepted second are dropped. This de-duplicates the seeded
        // history against overlapping live snapshots.
        if (_lastTimestamp is { } last)
        {
            if (timestamp <= last)
                return;
            // Example: last sample at second 10 and a new one at 14 gives 3 null entries, then the
            // sample. The clamp caps a long gap at MaxHistory blanks, which is enough to clear the
            // whole window.
            var missing = Math.Clamp((int)(timestamp - last).TotalSeconds - 1, 0, MaxHistory);
            for (var i = 0; i < missing; i++)
                AppendHistory(new double?[HistoryMetricCount]);
        }

        // This order sets the column index that each gauge reads: 0 CPU, 1 GPU, 2 RAM, 3 disk.
        AppendHistory([sample.Cpu, sample.Gpu, sample.Ram, sample.Disk]);
        _lastTimestamp = timestamp;
    }

    /// <summary>
    /// The history is right-aligned, so the newest entry sits at x = 100. With 48 entries, i = 0
    /// maps to x = 0. With 10 entries, i = 0 maps to 38/47·100 ≈ 80.85. The y value is 28 −
    /// value/100·26, so 50 % plots at 15. The loop runs one step past the end so the final run is
    /// flushed.
    /// </summary>
    private IEnumerable<(string Points, string Fill)> Segments(int index)
    {
        var points = new List<string>();
        var start = 0d;
        var end = 0d;
        for (var i = 0; i <= _history.Count; i++)
        {
            if (i < _history.Count && _history[i][index] is { } value)
            {
                end = (MaxHistory - _history.Count + i) / (double)(MaxHistory - 1) * 100;
                if (points.Count == 0)
                    start = end;
                points.Add($"{Invariant(end)},{Invariant(SparklineHeight - Math.Clamp(value, 0, 100) / 100 * SparklineValueHeight)}");
                continue;
            }

            if (points.Count == 0)
                continue;

            var line = string.Join(" ", points);
            // The fill polygon reuses the line points and closes them down to the baseline at the
            // run's first and last x.
            yield return (line, $"{Invariant(start)},{SparklineHeight} {line} {Invariant(end)},{SparklineHeight}");
            points.Clear();
        }
    }

    /// <summary>
    /// Index selects the history column and the dialog view. The detail shows a shortened model
    /// name or the RAM capacity, and the hint shows the full name.
    /// </summary>
    private IEnumerable<(int Index, string Title, double? Value, string Detail, string Hint)> Gauges()
    {
        yield return (0, L["Processor"], _metrics?.CpuPercent, ShortModel(_info?.Processor), L["CpuHint"] + ": " + Display(_info?.Processor));
        yield return (1, L["GraphicsCard"], _metrics?.GpuPercent, ShortModel(_info?.Video), L["GpuHint"] + ": " + Display(_info?.Video));
        yield return (2, L["RAM"], _metrics?.RamPercent, Capacity(_metrics?.MemoryUsedBytes, _metrics?.MemoryTotalBytes), L["RamHint"]);
        yield return (3, L["Disk"], _metrics?.DiskPercent, L["Activity"], L["DiskHint"]);
    }

    /// <summary>
    /// Temperatures are colored by TemperatureTone. Network values are always neutral. Frame rate
    /// and dropped frames switch to the warning color on their own conditions.
    /// </summary>
    private IEnumerable<(string Label, string Value, string Color, string Hint)> Stats()
    {
        yield return (L["CpuTemperature"], Number(_metrics?.CpuTemperature) + " °C", TemperatureTone(_metrics?.CpuTemperature), CpuTemperatureHint());
        yield return (L["GpuTemperature"], Number(_metrics?.GpuTemperature) + " °C", TemperatureTone(_metrics?.GpuTemperature), L["TemperatureHint"]);
        yield return (L["NetworkReceive"], Number(_metrics?.NetworkReceiveMbps, "0.0") + " " + L["Mbps"], Tone(null), L["NetworkHint"]);
        yield return (L["NetworkSend"], Number(_metrics?.NetworkSendMbps, "0.0") + " " + L["Mbps"], Tone(null), L["NetworkHint"]);
        // The target defaults to 60 when TargetFps is null, so 58 fps with no target is shown in
        // the warning color.
        yield return (L["OutputRate"], Number(_metrics?.Fps) + " fps",
            _metrics is not null && _metrics.Fps < (_metrics.TargetFps ?? 60) ? "#e2613a" : Tone(null), L["FpsHint"]);
        // Any dropped frame count above zero is shown in the warning color. With a null count or
        // no snapshot, the value shows "—".
        yield return (L["DroppedFrames"], _metrics?.DroppedFrames?.ToString(CultureInfo.CurrentCulture) ?? "—",
            _metrics?.DroppedFrames is > 0 ? "#e2613a" : Tone(null), L["DroppedHint"]);
    }

    /// <summary>
    /// A null snapshot or an unlisted status falls back to the Loading text.
    /// </summary>
    private string CpuTemperatureHint() => _metrics?.CpuTemperatureStatus switch
    {
        CpuTemperatureStatus.Available => L["CpuTemperatureHint"],
        CpuTemperatureStatus.DriverUnavailable => L["CpuTemperatureDriverUnavailable"],
        CpuTemperatureStatus.AccessDenied => L["CpuTemperatureAccessDenied"],
        CpuTemperatureStatus.ServiceUnavailable => L["CpuTemperatureServiceUnavailable"],
        CpuTemperatureStatus.SensorUnavailable => L["CpuTemperatureUnavailable"],
        _ => L["Loading"]
    };

    /// <summary>
    /// Labels double as localization keys, and BuildRenderTree matches "License" to mask the key,
    /// so renaming that label would turn off the masking.
    /// </summary>
    private IEnumerable<(string Label, string? Value, bool Mono)> InfoRows()
    {
        yield return ("ApplicationUptime", Uptime(_metrics?.ApplicationUptime), true);
        yield return ("ServerUptime", Uptime(_metrics?.ServerUptime), true);
        yield return ("BuildVersion", _info?.BuildVersion, true);
        yield return ("License", _info?.LicenseKey, true);
        yield return ("LicenseExpires", _info?.LicenseExpires, true);
        yield return ("Universes", _info?.Universes.ToString(), true);
        yield return ("Processor", _info?.Processor, false);
        yield return ("Video", _info?.Video, false);
        yield return ("RAM", _info?.Ram, false);
        yield return ("WindowsVersion", _info?.WindowsVersion, false);
    }

    private Task ConfirmReboot() => PowerAsync("reboot", "RebootConfirm", "RebootFailed");
    private Task ConfirmShutdown() => PowerAsync("shutdown", "ShutdownConfirm", "ShutdownFailed");

    /// <summary>
    /// Asks for browser confirmation through the injected IJSRuntime and returns if declined or if
    /// an action is already set. On success, _powerAction stays set, so the buttons remain disabled
    /// and keep the in-progress label. On failure, it is cleared and the failure key is shown.
    /// Teardown cancellation is swallowed.
    /// </summary>
    private async Task PowerAsync(string action, string confirmKey, string failedKey)
    {
        if (_powerAction != null || !await JS.InvokeAsync<bool>("confirm", L[confirmKey].Value))
            return;

        _powerAction = action;
        _powerFailedKey = null;
        try
        {
            // Posts an empty body. EnsureSuccessStatusCode turns a non-success status into an
            // exception handled below.
            using var response = await Http.PostAsync($"api/system/{action}", new StringContent(string.Empty), _stop.Token);
            response.EnsureSuccessStatusCode();
        }
        catch (OperationCanceledException) when (_stop.IsCancellationRequested)
        {
        }
        catch (Exception exception)
        {
            _powerFailedKey = failedKey;
            _powerAction = null;
            Logger.LogWarning(exception, "Power request {Action} failed", action);
        }
    }

    /// <summary>
    /// Blank or null values display as "—".
    /// </summary>
    private static string Display(string? value) => string.IsNullOrWhiteSpace(value) ? "—" : value;
    /// <summary>
    /// Removes two fixed brand prefixes, ignoring case, before trimming, so the gauge detail stays
    /// short.
    /// </summary>
    private static string ShortModel(string? value) => Display(value).Replace("Intel(R) Core(TM)", "", StringComparison.OrdinalIgnoreCase).Replace("NVIDIA GeForce", "", StringComparison.OrdinalIgnoreCase).Trim();
    /// <summary>
    /// Formats with the current culture for display. Null shows "—".
    /// </summary>
    private static string Number(double? value, string format = "0") => value?.ToString(format, CultureInfo.CurrentCulture) ?? "—";
    /// <summary>
    /// For attribute and SVG values: 33.3333 becomes "33.33" with a dot separator.
    /// </summary>
    private static string Invariant(double value) => value.ToString("0.##", CultureInfo.InvariantCulture);
    /// <summary>
    /// Null counts as 0, so the width is "0%". Values outside 0–100 are clamped.
    /// </summary>
    private static string Percent(double? value) => Invariant(Math.Clamp(value.GetValueOrDefault(), 0, 100)) + "%";
    /// <summary>
    /// Example: 95 gets the alert color, 75 the warning color, 50 neutral. Null fails both lifted
    /// comparisons and is neutral.
    /// </summary>
    private static string Tone(double? value) => value >= 90 ? "#e2453a" : value >= DriveWarningThreshold ? "#e2613a" : "#cfcfcf";
    /// <summary>
    /// Above 80 °C is the alert color. Otherwise Tone's bands apply, so 75 °C gets the warning
    /// color.
    /// </summary>
    private static string TemperatureTone(double? value) => value > 80 ? "#e2453a" : Tone(value);
    /// <summary>
    /// Example: 1 day, 2 h, 3 min, 4 s shows as "1d 02:03:04". hh is the hour component only,
    /// because whole days are printed separately.
    /// </summary>
    private static string Uptime(TimeSpan? value) => value is not { } t ? "—" : $"{(int)t.TotalDays}d {t:hh\\:mm\\:ss}";

    /// <summary>
    /// Uses 2^40 as the divisor when the total is at least that size, otherwise 2^30, and applies
    /// the same divisor to both numbers. Example: 500 GiB used of 2 TiB shows "0.5 / 2" with the TB
    /// unit. A missing value shows "—".
    /// </summary>
    private string Capacity(long? used, long? total)
    {
        if (used is not { } usedBytes || total is not { } totalBytes)
            return "—";
        var large = totalBytes >= 1_099_511_627_776L;
        var divisor = large ? 1_099_511_627_776d : 1_073_741_824d;
        return $"{Number(usedBytes / divisor, "0.#")} / {Number(totalBytes / divisor, "0.#")} {L[large ? "TB" : "GB"]}";
    }

    /// <summary>
    /// Cancels first, then disposes and nulls the timer so the loop's while condition ends. It then
    /// awaits both tasks, and disposes the token source only after they have stopped using its
    /// token. Finally it releases the script module, ignoring an already disconnected circuit.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        _stop.Cancel();
        _timer?.Dispose();
        _timer = null;
        try
        {
            await Task.WhenAll(_loopTask ?? Task.CompletedTask, _infoTask ?? Task.CompletedTask);
        }
        catch (OperationCanceledException)
        {
        }

        _stop.Dispose();
        if (_spoilerModule is not null)
        {
            try
            {
                await _spoilerModule.DisposeAsync();
            }
            catch (JSDisconnectedException)
            {
            }
        }
    }

}
