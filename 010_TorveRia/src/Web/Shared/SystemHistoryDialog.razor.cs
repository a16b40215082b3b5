/*
 * Renders the frame of a modal load-history dialog and hands the chart itself to a JavaScript
 * module. The C# side draws the headings, the metric buttons, the reset button and empty
 * placeholders marked with data-history attributes, which the script fills with status, summary
 * values, tooltip, axis labels and canvas drawing. Show has to run first: it imports the module
 * and opens the dialog for a metric with the localized texts the script needs. Until then
 * SelectMetric, Close and ResetZoom change nothing in the browser. The captured dialog element and
 * the imported module are the state shared by every call, and DisposeAsync tears both down.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using Microsoft.Extensions.Localization;
using TorveRia.Web.Pages;
using TorveRia.Web.Services;

namespace TorveRia.Web.Shared;

[Authorize]
public class SystemHistoryDialog : ComponentBase, IAsyncDisposable
{
    [Inject] private WebAssetWatcher Assets { get; set; } = null!;
    [Inject] private IJSRuntime JS { get; set; } = null!;
    [Inject] private IStringLocalizer<Pages.SystemPage> L { get; set; } = null!;
    /// <summary>
    /// Array position is the metric number used everywhere: it indexes the localized heading and
    /// button labels and is passed unchanged to the script, so index 2 selects the "RAM" entry. The
    /// number is not range-checked, and a value outside 0 to 3 throws when the heading is rendered.
    /// </summary>
    private static readonly string[] MetricKeys = ["Processor", "GraphicsCard", "RAM", "Disk"];
    /// <summary>
    /// Set by the render tree on each render and passed to every module call, so the script can
    /// find its elements inside this dialog; it has no value before the first render.
    /// </summary>
    private ElementReference _dialog;
    /// <summary>
    /// Stays null until Show imports the script; the other handlers use that null as their "not
    /// opened yet" guard.
    /// </summary>
    private IJSObjectReference? _module;
    /// <summary>
    /// Current index into MetricKeys, read for the heading and for which option button is marked
    /// selected.
    /// </summary>
    private int _metric;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // Sequence numbers are fixed literals for each source position so the renderer can match
        // frames between renders; renumbering them changes how updates are diffed.
        builder.OpenElement(0, "dialog");
        builder.AddAttribute(1, "class", "system-history-dialog");
        builder.AddAttribute(2, "aria-labelledby", "system-history-title");
        builder.AddElementReferenceCapture(3, value => _dialog = value);

        builder.OpenElement(4, "div");
        builder.AddAttribute(5, "class", "system-history-heading");
        builder.OpenElement(6, "div");
        builder.OpenElement(7, "div");
        builder.AddAttribute(8, "class", "system-eyebrow");
        builder.AddContent(9, L["LoadHistory"].Value);
        builder.CloseElement();
        builder.OpenElement(10, "h2");
        builder.AddAttribute(11, "id", "system-history-title");
        // Heading follows _metric, so it changes after Show or SelectMetric triggers a re-render.
        builder.AddContent(12, L[MetricKeys[_metric]].Value);
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(13, "\r\n        ");
        builder.OpenElement(14, "button");
        builder.AddAttribute(15, "type", "button");
        builder.AddAttribute(16, "class", "system-history-close");
        // Closing is left to the script; the component keeps no open or closed flag of its own.
        builder.AddAttribute(17, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Close));
        builder.AddAttribute(18, "aria-label", L["CloseHistory"].Value);
        builder.AddAttribute(19, "autofocus");
        builder.AddMarkupContent(20, "×");
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(21, "\r\n    ");

        builder.OpenElement(22, "div");
        builder.AddAttribute(23, "class", "system-history-toolbar");
        builder.OpenElement(24, "div");
        builder.AddAttribute(25, "class", "system-history-options");
        builder.AddAttribute(26, "role", "group");
        builder.AddAttribute(27, "aria-label", L["HistoryMetric"].Value);
        // Draws one toggle button per entry in MetricKeys, reusing sequence numbers 28 to 33 on
        // each pass of the loop.
        for (var index = 0; index < MetricKeys.Length; index++)
        {
            // The copy gives each click lambda its own value; capturing the shared loop variable
            // would make every button pass 4, the value it has after the loop ends.
            var metric = index;
            builder.OpenElement(28, "button");
            builder.AddAttribute(29, "type", "button");
            // A null value leaves out the class attribute, so only the current metric's button
            // carries "selected".
            builder.AddAttribute(30, "class", metric == _metric ? "selected" : null);
            builder.AddAttribute(31, "aria-pressed", metric == _metric);
            // Because the callback is bound to this component, the component re-renders after
            // SelectMetric finishes, which moves the selected state to the clicked button.
            builder.AddAttribute(32, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SelectMetric(metric)));
            builder.AddContent(33, L[MetricKeys[metric]].Value);
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.AddMarkupContent(34, "\r\n        ");
        builder.OpenElement(35, "button");
        builder.AddAttribute(36, "type", "button");
        builder.AddAttribute(37, "class", "system-history-reset");
        builder.AddAttribute(38, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ResetZoom));
        builder.AddContent(39, L["HistoryResetZoom"].Value);
        builder.CloseElement();
        // Static markup placeholder; only the script writes into it, never the component.
        builder.AddMarkupContent(40, "\r\n        <span class=\"system-history-status\" data-history=\"status\" role=\"status\"></span>");
        builder.CloseElement();
        builder.AddMarkupContent(41, "\r\n    ");

        builder.OpenElement(42, "div");
        builder.AddAttribute(43, "data-history", "chart-root");
        builder.AddMarkupContent(44, "<div class=\"system-history-window\" data-history=\"window\"></div>\r\n        ");
        builder.OpenElement(45, "div");
        builder.AddAttribute(46, "class", "system-notice");
        builder.AddAttribute(47, "data-history", "warning");
        builder.AddAttribute(48, "role", "status");
        // Starts hidden, and the component never shows it itself; it is left for the script to
        // reveal.
        builder.AddAttribute(49, "hidden");
        builder.AddContent(50, L["HistoryNotSaved"].Value);
        builder.CloseElement();
        builder.AddMarkupContent(51, "\r\n        ");

        builder.OpenElement(52, "div");
        builder.AddAttribute(53, "class", "system-history-summary");
        builder.OpenElement(54, "div");
        builder.OpenElement(55, "span");
        builder.AddContent(56, L["HistoryAverage"].Value);
        builder.CloseElement();
        builder.AddMarkupContent(57, "<strong data-history=\"average\">—</strong>");
        builder.CloseElement();
        builder.AddMarkupContent(58, "\r\n            ");
        builder.OpenElement(59, "div");
        builder.OpenElement(60, "span");
        builder.AddContent(61, L["HistoryPeak"].Value);
        builder.CloseElement();
        builder.AddMarkupContent(62, "<strong data-history=\"peak\">—</strong>");
        builder.CloseElement();
        builder.AddMarkupContent(63, "\r\n            ");
        builder.OpenElement(64, "div");
        builder.OpenElement(65, "span");
        builder.AddContent(66, L["HistoryCoverage"].Value);
        builder.CloseElement();
        builder.AddMarkupContent(67, "<strong data-history=\"coverage\">—</strong>");
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(68, "\r\n        ");

        builder.OpenElement(69, "div");
        builder.AddAttribute(70, "class", "system-history-legend");
        builder.OpenElement(71, "span");
        builder.AddContent(72, L["HistoryAverage"].Value);
        builder.CloseElement();
        builder.OpenElement(73, "span");
        builder.AddContent(74, L["HistoryPeak"].Value);
        builder.CloseElement();
        builder.AddMarkupContent(75, "<small data-history=\"resolution\"></small>");
        builder.CloseElement();
        builder.AddMarkupContent(76, "\r\n        ");

        builder.OpenElement(77, "div");
        builder.AddAttribute(78, "class", "system-history-chart");
        builder.AddMarkupContent(79, "<div class=\"system-history-y\"><span>100%</span><span>75%</span><span>50%</span><span>25%</span><span>0%</span></div>\r\n            ");
        builder.OpenElement(80, "div");
        builder.AddAttribute(81, "class", "system-history-plot");
        builder.AddAttribute(82, "data-history", "plot");
        // tabindex 0 makes the plot focusable, so the keyboard navigation described by the
        // HistoryNavigation text can reach it.
        builder.AddAttribute(83, "tabindex", "0");
        builder.AddAttribute(84, "role", "group");
        builder.AddAttribute(85, "aria-label", L["HistoryNavigation"].Value);
        builder.OpenElement(86, "canvas");
        builder.AddAttribute(87, "data-history", "canvas");
        builder.AddAttribute(88, "role", "img");
        builder.AddAttribute(89, "aria-label", L["LoadHistory"].Value);
        builder.CloseElement();
        builder.AddMarkupContent(90, "\r\n                ");
        builder.AddMarkupContent(91, "<div class=\"system-history-tooltip\" data-history=\"tooltip\" role=\"tooltip\" hidden><strong data-history=\"tooltip-time\"></strong>\r\n                    <span data-history=\"tooltip-average\"></span>\r\n                    <span data-history=\"tooltip-peak\"></span>\r\n                    <span data-history=\"tooltip-samples\"></span></div>\r\n                ");
        builder.OpenElement(92, "div");
        builder.AddAttribute(93, "class", "system-history-chart-message");
        builder.AddAttribute(94, "data-history", "message");
        // Initial text only; the script takes over this message element once the dialog is shown.
        builder.AddContent(95, L["Loading"].Value);
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(96, "\r\n            <div></div>");
        // Five empty slots for x-axis labels that the script fills.
        builder.AddMarkupContent(97, "<div class=\"system-history-x\" data-history=\"axis\"><span></span><span></span><span></span><span></span><span></span></div>");
        builder.CloseElement();
        builder.AddMarkupContent(98, "\r\n        ");

        builder.OpenElement(99, "p");
        builder.AddAttribute(100, "class", "system-history-navigation");
        builder.AddContent(101, L["HistoryNavigation"].Value);
        builder.CloseElement();
        builder.AddMarkupContent(102, "\r\n        ");
        builder.OpenElement(103, "p");
        builder.AddAttribute(104, "class", "system-history-note");
        builder.AddContent(105, L["HistoryExplanation"].Value);
        builder.CloseElement();
        builder.CloseElement();

        builder.CloseElement();
    }

    /// <summary>
    /// Opens the dialog for a metric and must be called after the first render, since it passes the
    /// captured dialog element. The script receives the current culture name for formatting along
    /// with every localized string it displays.
    /// </summary>
    public async Task Show(int metric)
    {
        _metric = metric;
        // The import runs only once per component and later calls reuse it. The Assets.Version
        // query value changes the module URL whenever that version changes.
        _module ??= await JS.InvokeAsync<IJSObjectReference>("import", $"./system-history.js?v={Assets.Version}");
        await _module.InvokeVoidAsync("show", _dialog, metric, new
        {
            culture = System.Globalization.CultureInfo.CurrentCulture.Name,
            loading = L["Loading"].Value,
            auto = L["HistoryAutoRefresh"].Value,
            autoFailed = L["HistoryAutoFailed"].Value,
            empty = L["HistoryEmpty"].Value,
            average = L["HistoryAverage"].Value,
            peak = L["HistoryPeak"].Value,
            samples = L["HistorySamples"].Value,
            noSample = L["HistoryNoSample"].Value,
            resolution = L["HistoryResolution"].Value
        });
        // Show is public and can be called from outside this component's own event handling, so
        // the re-render that updates the heading goes through InvokeAsync.
        await InvokeAsync(StateHasChanged);
    }

    /// <summary>
    /// Updates local state first, so the selected button and heading change even when the module is
    /// not loaded yet, in which case nothing is sent to the script.
    /// </summary>
    private async Task SelectMetric(int metric)
    {
        _metric = metric;
        if (_module != null)
            await _module.InvokeVoidAsync("selectMetric", _dialog, metric);
    }

    /// <summary>
    /// Both handlers do nothing until Show has imported the module.
    /// </summary>
    private async Task Close() { if (_module != null) await _module.InvokeVoidAsync("close", _dialog); }
    private async Task ResetZoom() { if (_module != null) await _module.InvokeVoidAsync("resetZoom", _dialog); }

    /// <summary>
    /// A dialog that was never shown has no module and needs no cleanup.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        if (_module == null) return;
        try
        {
            // The module's destroy runs before the reference is disposed, because no script call
            // is possible afterwards. A JSDisconnectedException means the browser connection is
            // already gone, so it is swallowed.
            await _module.InvokeVoidAsync("destroy", _dialog);
            await _module.DisposeAsync();
        }
        catch (JSDisconnectedException) { }
    }
}
