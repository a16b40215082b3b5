/*
 * Renders a table of network interfaces fetched from api/diagnostics/nics and refreshes it every
 * second. Refresh loads the list into _nics and sets the _loaded and _failed flags.
 * BuildRenderTree reads only those fields plus _showAll, so every visible change comes from a
 * Refresh followed by a re-render. The first fetch runs in OnInitializedAsync, the once-a-second
 * PeriodicTimer loop starts only after the first render, and DisposeAsync stops that loop. Static
 * helpers choose which rows are folded away, the load colour class, a keyed row identity and an
 * inline SVG sparkline, while instance helpers format rates through the localizer.
 */
using System.Globalization;
using System.Net.Http.Json;
using System.Text;
using TorveRia.Controllers;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.Localization;

namespace TorveRia.Web.Pages;

/// <summary>Per-network-interface traffic, shown as a section of <see cref="Diagnostics"/>
/// and polled once a second. Rows are keyed per interface so they keep their identity
/// when the poll re-sorts them.</summary>
[Authorize]
public partial class DiagnosticsNics : ComponentBase, IAsyncDisposable
{
    [Inject]
    ILogger<DiagnosticsNics> Logger { get; set; } = null!;
    [Inject]
    HttpClient Http { get; set; } = null!;
    [Inject]
    IStringLocalizer<Diagnostics> L { get; set; } = null!;

    /// <summary>
    /// Seconds between polls; OnAfterRender turns this into the PeriodicTimer period.
    /// </summary>
    const double PollIntervalSeconds = 1;

    /// <summary>
    /// Each successful poll replaces this list whole, and a failed poll leaves it unchanged.
    /// </summary>
    List<DiagnosticsController.NicDto> _nics = new();
    /// <summary>
    /// Set after the first successful poll and never cleared, so the loading message can only show
    /// before the first poll has either succeeded or failed.
    /// </summary>
    bool _loaded;
    /// <summary>
    /// True while the latest poll failed. The render checks it before _loaded, so a failure hides
    /// the table even while older data is still held, and the next successful poll clears it.
    /// </summary>
    bool _failed;
    /// <summary>"Idle" interfaces (no link, nothing flowing) are folded away by default.</summary>
    bool _showAll;
    /// <summary>
    /// The timer and loop task exist only after the first render. DisposeAsync nulls the timer so
    /// that Loop's null check ends the loop.
    /// </summary>
    PeriodicTimer? _timer;
    Task? _loop;

    protected override void BuildRenderTree(RenderTreeBuilder __builder)
    {
        __builder.OpenElement(0, "section");
        __builder.OpenElement(1, "div");
        __builder.AddAttribute(2, "class", "ls-section-head");
        __builder.OpenElement(3, "div");
        __builder.AddAttribute(4, "class", "ls-h3");
        __builder.AddContent(5, (string)L["Nics"]);
        __builder.CloseElement();
        __builder.AddMarkupContent(6, "<span class=\"rule\"></span>");
        // The count skips the OS routing entry, so three adapters plus the routing row shows 3.
        if (_nics.Count > 0)
        {
            __builder.OpenElement(7, "span");
            __builder.AddAttribute(8, "class", "count");
            __builder.AddContent(9, _nics.Count(n => !n.IsOsRouting));
            __builder.CloseElement();
        }
        __builder.CloseElement();

        if (_failed)
        {
            __builder.OpenElement(10, "div");
            __builder.AddAttribute(11, "class", "ls-msg");
            __builder.AddContent(12, (string)L["NicsUnavailable"]);
            __builder.CloseElement();
        }
        else if (!_loaded)
        {
            __builder.OpenElement(13, "div");
            __builder.AddAttribute(14, "class", "ls-msg");
            __builder.AddContent(15, (string)L["Loading"]);
            __builder.CloseElement();
        }
        else if (_nics.Count == 0)
        {
            __builder.OpenElement(16, "div");
            __builder.AddAttribute(17, "class", "ls-msg");
            __builder.AddContent(18, (string)L["NicsNone"]);
            __builder.CloseElement();
        }
        else
        {
            // With _showAll off, only rows that pass IsInteresting are listed and hidden is the
            // difference. For example, 7 interfaces with 4 interesting gives 3 for the show-idle
            // button.
            var shown = _showAll ? _nics : _nics.Where(IsInteresting).ToList();
            var hidden = _nics.Count - shown.Count;

            __builder.OpenElement(19, "div");
            __builder.AddAttribute(20, "class", "ls-table dg-nics");
            __builder.OpenElement(21, "div");
            __builder.AddAttribute(22, "class", "ls-table-head dg-nic-row");
            __builder.OpenElement(23, "span");
            __builder.AddContent(24, (string)L["NicColName"]);
            __builder.CloseElement();
            __builder.OpenElement(25, "span");
            __builder.AddContent(26, (string)L["NicColAddress"]);
            __builder.CloseElement();
            __builder.OpenElement(27, "span");
            __builder.AddContent(28, (string)L["NicColTx"]);
            __builder.CloseElement();
            __builder.OpenElement(29, "span");
            __builder.AddContent(30, (string)L["NicColRx"]);
            __builder.CloseElement();
            __builder.OpenElement(31, "span");
            __builder.AddContent(32, (string)L["NicColArtNet"]);
            __builder.CloseElement();
            __builder.OpenElement(33, "span");
            __builder.AddContent(34, (string)L["NicColLoad"]);
            __builder.CloseElement();
            __builder.OpenElement(35, "span");
            __builder.AddContent(36, (string)L["NicColHistory"]);
            __builder.CloseElement();
            __builder.CloseElement();

            foreach (var nic in shown)
            {
                __builder.OpenElement(37, "div");
                // A down link adds "down" and LoadClass adds "warn" or "bad". A null piece
                // concatenates as empty, which only leaves extra spaces in the class list.
                __builder.AddAttribute(38, "class", "ls-table-row dg-nic-row " + (nic.LinkUp ? null : "down") + " " + LoadClass(nic));
                // The key keeps each row bound to its interface when a poll returns the list in
                // another order, so Blazor moves rows instead of rewriting every one.
                __builder.SetKey(KeyOf(nic));

                __builder.OpenElement(39, "span");
                __builder.AddAttribute(40, "class", "dg-name");
                // The OS routing entry has no name or description of its own, so it shows a
                // localized label and hint. Its later columns show dashes or blanks instead of
                // link, rate and packet figures.
                if (nic.IsOsRouting)
                {
                    __builder.OpenElement(41, "span");
                    __builder.AddContent(42, (string)L["NicOsRouting"]);
                    __builder.CloseElement();
                    __builder.AddMarkupContent(43, " ");
                    __builder.OpenElement(44, "span");
                    __builder.AddAttribute(45, "class", "ls-dim ls-ellipsis");
                    __builder.AddAttribute(46, "title", (string)L["NicOsRoutingHint"]);
                    __builder.AddContent(47, (string)L["NicOsRoutingHint"]);
                    __builder.CloseElement();
                }
                else
                {
                    __builder.OpenElement(48, "span");
                    __builder.AddAttribute(49, "class", "ls-ellipsis");
                    __builder.AddAttribute(50, "title", nic.Name);
                    __builder.AddContent(51, nic.Name);
                    __builder.CloseElement();
                    __builder.AddMarkupContent(52, " ");
                    __builder.OpenElement(53, "span");
                    __builder.AddAttribute(54, "class", "ls-dim ls-ellipsis");
                    __builder.AddAttribute(55, "title", nic.Description);
                    __builder.AddContent(56, nic.Description);
                    __builder.CloseElement();
                }
                __builder.CloseElement();
                __builder.AddMarkupContent(57, " ");

                __builder.OpenElement(58, "span");
                __builder.AddAttribute(59, "class", "ls-mono dg-addr");
                __builder.OpenElement(60, "span");
                // An empty address string shows an em dash.
                __builder.AddContent(61, nic.Ip.Length > 0 ? nic.Ip : "—");
                __builder.CloseElement();
                __builder.AddMarkupContent(62, " ");
                __builder.OpenElement(63, "span");
                __builder.AddAttribute(64, "class", "ls-dim");
                __builder.AddContent(65, nic.IsOsRouting ? "" : LinkText(nic));
                __builder.CloseElement();
                __builder.CloseElement();
                __builder.AddMarkupContent(66, " ");

                __builder.OpenElement(67, "span");
                __builder.AddAttribute(68, "class", "ls-mono dg-nic-num");
                __builder.OpenElement(69, "span");
                __builder.AddContent(70, nic.IsOsRouting ? "—" : Bitrate(nic.TxBps));
                __builder.CloseElement();
                __builder.AddMarkupContent(71, " ");
                __builder.OpenElement(72, "span");
                __builder.AddAttribute(73, "class", "ls-dim");
                __builder.AddContent(74, nic.IsOsRouting ? "" : Pps(nic.TxPps));
                __builder.CloseElement();
                __builder.CloseElement();
                __builder.AddMarkupContent(75, " ");

                __builder.OpenElement(76, "span");
                __builder.AddAttribute(77, "class", "ls-mono dg-nic-num");
                __builder.OpenElement(78, "span");
                __builder.AddContent(79, nic.IsOsRouting ? "—" : Bitrate(nic.RxBps));
                __builder.CloseElement();
                __builder.AddMarkupContent(80, " ");
                __builder.OpenElement(81, "span");
                __builder.AddAttribute(82, "class", "ls-dim");
                __builder.AddContent(83, nic.IsOsRouting ? "" : Pps(nic.RxPps));
                __builder.CloseElement();
                __builder.CloseElement();
                __builder.AddMarkupContent(84, " ");

                __builder.OpenElement(85, "span");
                __builder.AddAttribute(86, "class", "ls-mono dg-nic-num");
                __builder.OpenElement(87, "span");
                // Art-Net figures appear only when packets are flowing. At zero pps the cell shows
                // a dimmed dash, even if a byte rate were reported.
                __builder.AddAttribute(88, "class", nic.ArtNetPps > 0 ? "dg-nic-art" : "ls-dim");
                __builder.AddContent(89, nic.ArtNetPps > 0 ? Bitrate(nic.ArtNetBps) + " · " + Pps(nic.ArtNetPps) : "—");
                __builder.CloseElement();
                __builder.AddMarkupContent(90, " ");
                __builder.OpenElement(91, "span");
                __builder.AddAttribute(92, "class", "ls-dim");
                // The converter note appears only when at least one converter uses this interface,
                // and its converter and universe counts go into the localized format.
                __builder.AddContent(93, nic.Converters > 0 ? L["NicConverters", nic.Converters, nic.Universes] : "");
                __builder.CloseElement();
                __builder.CloseElement();
                __builder.AddMarkupContent(94, " ");

                __builder.OpenElement(95, "span");
                __builder.AddAttribute(96, "class", "dg-nic-load");
                // The bar needs a known link speed because utilization is relative to it. An
                // unknown speed or the routing entry gets a dash instead.
                if (nic.SpeedBps > 0 && !nic.IsOsRouting)
                {
                    __builder.OpenElement(97, "span");
                    __builder.AddAttribute(98, "class", "dg-nic-bar");
                    __builder.OpenElement(99, "span");
                    __builder.AddAttribute(100, "style", "width:" + Pct(nic.Utilization));
                    __builder.CloseElement();
                    __builder.CloseElement();
                    __builder.AddMarkupContent(101, " ");
                    __builder.OpenElement(102, "span");
                    __builder.AddAttribute(103, "class", "ls-mono");
                    var percent = nic.Utilization * 100;
                    // Below 10 % one decimal is kept so that small loads don't all read 0: 0.034
                    // gives "3.4 %" and 0.42 gives "42 %".
                    __builder.AddContent(104, percent.ToString(nic.Utilization < 0.1 ? "0.0" : "0", CultureInfo.InvariantCulture));
                    __builder.AddContent(105, " %");
                    __builder.CloseElement();
                }
                else
                {
                    __builder.AddMarkupContent(106, "<span class=\"ls-dim\">—</span>");
                }
                __builder.CloseElement();
                __builder.AddMarkupContent(107, " ");

                __builder.OpenElement(108, "span");
                __builder.AddAttribute(109, "class", "dg-nic-spark");
                __builder.AddContent(110, Spark(nic));
                __builder.CloseElement();
                __builder.CloseElement();
            }
            __builder.CloseElement();

            // The toggle stays visible while everything is shown, even if nothing would be hidden,
            // so the user can fold the list back.
            if (hidden > 0 || _showAll)
            {
                __builder.OpenElement(111, "div");
                __builder.AddAttribute(112, "class", "dg-more");
                __builder.OpenElement(113, "button");
                __builder.AddAttribute(114, "class", "ls-btn");
                __builder.AddAttribute(115, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ToggleAll));
                __builder.AddContent(116, (string)(_showAll ? L["NicsHideIdle"] : L["NicsShowIdle", hidden]));
                __builder.CloseElement();
                __builder.CloseElement();
            }

            __builder.OpenElement(117, "div");
            __builder.AddAttribute(118, "class", "ls-dim dg-nic-hint");
            __builder.AddContent(119, (string)L["NicsHint"]);
            __builder.CloseElement();
        }
        __builder.CloseElement();
    }

    /// <summary>
    /// First fetch. Blazor may render once before it completes, which is when the loading message
    /// shows.
    /// </summary>
    protected override async Task OnInitializedAsync() => await Refresh();

    protected override void OnAfterRender(bool firstRender)
    {
        if (!firstRender) return;
        // Started only on the first render, so each component instance gets a single polling loop.
        _timer = new PeriodicTimer(TimeSpan.FromSeconds(PollIntervalSeconds));
        _loop = Loop();
    }

    async Task Loop()
    {
        // WaitForNextTickAsync returns false once the timer is disposed, and the null check stops
        // the loop after DisposeAsync. Either way the task completes.
        while (_timer != null && await _timer.WaitForNextTickAsync())
        {
            // Refresh catches its own errors, so this catch mainly covers the re-render.
            // InvokeAsync runs StateHasChanged through the component's dispatcher because the loop
            // runs outside any Blazor event handler.
            try { await Refresh(); await InvokeAsync(StateHasChanged); }
            catch (Exception) { } // the timer fires again next tick
        }
    }

    async Task Refresh()
    {
        try
        {
            // A null JSON body becomes an empty list, which renders the no-interfaces message
            // rather than the loading one.
            _nics = await Http.GetFromJsonAsync<List<DiagnosticsController.NicDto>>("api/diagnostics/nics") ?? new();
            _loaded = true;
            _failed = false;
        }
        catch (Exception e)
        {
            // Logs only on the transition into failure. An outage polled every second therefore
            // writes one warning until a successful poll resets _failed.
            if (!_failed) Logger.LogWarning(e, "NIC traffic is unavailable");
            _failed = true;
        }
    }

    void ToggleAll() => _showAll = !_showAll;

    /// <summary>Stable per interface so a row keeps its identity across the poll's reorders.</summary>
    static string KeyOf(DiagnosticsController.NicDto n) => n.IsOsRouting ? "os" : n.Mac;

    /// <summary>What a host normally wants to see: the OS routing entry, Art-Net ingress
    /// adapters, whatever is carrying Art-Net and every interface with a link. Idle
    /// interfaces are hidden behind the toggle.</summary>
    static bool IsInteresting(DiagnosticsController.NicDto n) =>
        n.IsOsRouting || n.Converters > 0 || n.ArtNetPps > 0 || n.LinkUp;

    /// <summary>
    /// Utilization is a fraction of link speed: 0.8 and above is "bad", 0.5 up to 0.8 is "warn",
    /// and anything below gets no class.
    /// </summary>
    static string LoadClass(DiagnosticsController.NicDto n) =>
        n.Utilization >= 0.8 ? "bad" : n.Utilization >= 0.5 ? "warn" : string.Empty;

    /// <summary>
    /// Uses invariant culture because the result goes into a CSS width, where a decimal comma would
    /// not parse. Clamping makes 1.3 give "100%" and -0.1 give "0%".
    /// </summary>
    static string Pct(double u) => Math.Clamp(u * 100, 0, 100).ToString("0.#", CultureInfo.InvariantCulture) + "%";

    /// <summary>
    /// For a link that is up, the text is the link speed or a localized unknown-speed label, with "
    /// · Wi-Fi" appended for wireless adapters. For example, 1e9 on Wi-Fi gives "1", the Gbit unit
    /// and the suffix.
    /// </summary>
    string LinkText(DiagnosticsController.NicDto n)
    {
        if (!n.LinkUp) return L["NicLinkDown"];
        var speed = n.SpeedBps > 0 ? Bitrate(n.SpeedBps) : L["NicSpeedUnknown"];
        return n.Wireless ? speed + " · Wi-Fi" : speed;
    }

    /// <summary>Human-readable bit rate with a localized unit.</summary>
    string Bitrate(double bps)
    {
        var c = CultureInfo.CurrentCulture;
        // Picks the largest unit the rate reaches and uses fewer decimals as the number grows. In
        // Gbit, 2.5e9 gives "2.5" and 1.5e10 gives "15"; in Mbit, 1.234e7 gives "12.3" and 1.5e8
        // gives "150".
        if (bps >= 1e9) return (bps / 1e9).ToString(bps >= 1e10 ? "0" : "0.##", c) + " " + L["UnitGbit"];
        if (bps >= 1e6) return (bps / 1e6).ToString(bps >= 1e8 ? "0" : "0.#", c) + " " + L["UnitMbit"];
        if (bps >= 1e3) return (bps / 1e3).ToString("0", c) + " " + L["UnitKbit"];
        // Zero or negative rates print a bare "0" with no unit, and anything below 1 kbit is shown
        // in whole bits.
        return bps <= 0 ? "0" : bps.ToString("0", c) + " " + L["UnitBit"];
    }

    /// <summary>Packets per second, localized.</summary>
    string Pps(double pps) => L["NicPps", pps.ToString("N0", CultureInfo.CurrentCulture)];

    /// <summary>Sparkline of the transmit history, scaled to its own max (at least 1 so an
    /// idle line sits at the floor instead of dividing by zero).</summary>
    static MarkupString Spark(DiagnosticsController.NicDto n)
    {
        var hist = n.TxHistory;
        // A polyline needs at least two points, so a shorter history renders nothing.
        if (hist.Count < 2) return new(string.Empty);
        var max = Math.Max(hist.Max(), 1);
        var sb = new StringBuilder();
        const int ticks = 60;
        const double width = 120, height = 26;
        // The x axis has room for 60 samples across the 120-unit viewBox, spaced about 2.03 units
        // apart.
        var step = width / (ticks - 1);
        // This offset right-aligns the line so the newest sample sits at the right edge. Ten
        // samples start at 120 - 9 × 2.03 ≈ 101.7, and sixty samples start at 0.
        var dx = width - (hist.Count - 1) * step;
        sb.Append("<svg viewBox=\"0 0 120 26\" preserveAspectRatio=\"none\" aria-hidden=\"true\"><polyline points=\"");
        for (var i = 0; i < hist.Count; i++)
        {
            var x = dx + i * step;
            // Maps values into the 26-unit height using SVG's downward y axis. Zero sits at 25 and
            // the maximum at 2, leaving a margin at top and bottom.
            var y = height - 1 - hist[i] / max * (height - 3);
            // Invariant culture keeps the coordinates as dot-decimal numbers that SVG can parse.
            sb.Append(x.ToString("0.#", CultureInfo.InvariantCulture))
                .Append(',').Append(y.ToString("0.#", CultureInfo.InvariantCulture)).Append(' ');
        }
        sb.Append("\"/></svg>");
        return new(sb.ToString());
    }

    public async ValueTask DisposeAsync()
    {
        // Disposing the timer ends the pending tick wait, and nulling it makes Loop's loop
        // condition fail.
        _timer?.Dispose();
        _timer = null;
        // Awaiting the loop means disposal finishes only after the loop has exited; any exception
        // from it is ignored here.
        if (_loop != null) { try { await _loop; } catch { } _loop = null; }
    }
}
