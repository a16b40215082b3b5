/*
 * Renders the top header with the brand, a collapsible navigation menu, internet status, the item
 * currently live with its elapsed time, a clock and a logout button. After the first render a
 * one-second PeriodicTimer drives a background loop. The loop refreshes the clock on every tick
 * and, on every other tick, reloads live status and diagnostics over HTTP, then re-renders. The
 * fields clock, live and diag are written by that loop and read by BuildRenderTree. Navigation
 * events close the menu, and DisposeAsync unsubscribes, stops the timer and waits for the loop to
 * finish.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Routing;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.Localization;
using TorveRia.Web.Services;

namespace TorveRia.Web.Shared;

[Authorize]
public class TabHeader : ComponentBase, IAsyncDisposable
{
    [Inject] private InternetConnectivityService Internet { get; set; } = null!;
    [Inject] private IStringLocalizer<TabHeader> L { get; set; } = null!;
    [Inject] private HttpClient Http { get; set; } = null!;
    [Inject] private NavigationManager Nav { get; set; } = null!;

    /// <summary>
    /// Placeholder shown only until OnInitialized writes the real time.
    /// </summary>
    private string clock = "--:--:--";
    private bool menuOpen;
    /// <summary>
    /// Null renders as the stopped state, with an off dot and the Stopped label instead of a name
    /// and position.
    /// </summary>
    private HeaderStatus.LiveDto? live;
    /// <summary>
    /// The badge and link title appear only when this is non-null with a ProblemCount above zero.
    /// </summary>
    private HeaderStatus.DiagnosticsDto? diag;

    /// <summary>
    /// Also acts as the loop's stop signal, because DisposeAsync disposes it and sets it to null.
    /// </summary>
    private PeriodicTimer? _timer;
    private Task? _loopTask;
    /// <summary>
    /// Counts timer ticks so that the HTTP refresh can run on every second tick only.
    /// </summary>
    private int _tick;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "header");
        builder.AddAttribute(1, "class", "ls-header");
        builder.OpenElement(2, "div");
        builder.AddAttribute(3, "class", "ls-header-inner");

        builder.OpenElement(4, "div");
        builder.AddAttribute(5, "class", "ls-brand");
        builder.OpenComponent<Brand>(6);
        builder.AddComponentParameter(7, "Height", 26d);
        builder.CloseComponent();
        builder.CloseElement();
        builder.AddMarkupContent(8, "\r\n        ");

        builder.OpenElement(9, "button");
        builder.AddAttribute(10, "class", "ls-menu-toggle");
        builder.AddAttribute(11, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ToggleMenu));
        builder.AddAttribute(12, "aria-label", L["ToggleMenu"].Value);
        builder.AddMarkupContent(13, "☰");
        builder.CloseElement();
        builder.AddMarkupContent(14, "\r\n        ");

        builder.OpenElement(15, "nav");
        // A closed menu yields "ls-nav " with a trailing space, because concatenating null adds
        // nothing.
        builder.AddAttribute(16, "class", "ls-nav " + (menuOpen ? "open" : null));

        // NavLinkMatch.All highlights a link only on an exact URL match; the Prefix links further
        // down, /trigger-ui and /settings, also stay active on their subpaths such as
        // /settings/users.
        builder.OpenComponent<NavLink>(17);
        builder.AddComponentParameter(18, "href", "/projects");
        builder.AddComponentParameter(19, "Match", NavLinkMatch.All);
        builder.AddComponentParameter(20, "ActiveClass", "active");
        builder.AddComponentParameter(21, "ChildContent", (RenderFragment)(content => content.AddContent(22, L["Projects"].Value)));
        builder.CloseComponent();
        builder.AddMarkupContent(23, "\r\n            ");

        builder.OpenComponent<NavLink>(24);
        builder.AddComponentParameter(25, "href", "/calendar");
        builder.AddComponentParameter(26, "Match", NavLinkMatch.All);
        builder.AddComponentParameter(27, "ActiveClass", "active");
        builder.AddComponentParameter(28, "ChildContent", (RenderFragment)(content => content.AddContent(29, L["Calendar"].Value)));
        builder.CloseComponent();
        builder.AddMarkupContent(30, "\r\n            ");

        builder.OpenComponent<NavLink>(31);
        builder.AddComponentParameter(32, "href", "/trigger-ui");
        builder.AddComponentParameter(33, "Match", NavLinkMatch.Prefix);
        builder.AddComponentParameter(34, "ActiveClass", "active");
        builder.AddComponentParameter(35, "ChildContent", (RenderFragment)(content => content.AddContent(36, L["WebTriggerUI"].Value)));
        builder.CloseComponent();
        builder.AddMarkupContent(37, "\r\n            ");

        builder.OpenComponent<NavLink>(38);
        builder.AddComponentParameter(39, "href", "/settings");
        builder.AddComponentParameter(40, "Match", NavLinkMatch.Prefix);
        builder.AddComponentParameter(41, "ActiveClass", "active");
        builder.AddComponentParameter(42, "ChildContent", (RenderFragment)(content => content.AddContent(43, L["Settings"].Value)));
        builder.CloseComponent();
        builder.AddMarkupContent(44, "\r\n            ");

        builder.OpenComponent<NavLink>(45);
        builder.AddComponentParameter(46, "href", "/system");
        builder.AddComponentParameter(47, "Match", NavLinkMatch.All);
        builder.AddComponentParameter(48, "ActiveClass", "active");
        builder.AddComponentParameter(49, "ChildContent", (RenderFragment)(content => content.AddContent(50, L["System"].Value)));
        builder.CloseComponent();
        builder.AddMarkupContent(51, "\r\n            ");

        builder.OpenComponent<NavLink>(52);
        builder.AddComponentParameter(53, "href", "/redundancy");
        builder.AddComponentParameter(54, "Match", NavLinkMatch.All);
        builder.AddComponentParameter(55, "ActiveClass", "active");
        builder.AddComponentParameter(56, "ChildContent", (RenderFragment)(content => content.AddContent(57, L["Redundancy"].Value)));
        builder.CloseComponent();
        builder.AddMarkupContent(58, "\r\n            ");

        builder.OpenComponent<NavLink>(59);
        builder.AddComponentParameter(60, "href", "/diagnostics");
        builder.AddComponentParameter(61, "Match", NavLinkMatch.All);
        builder.AddComponentParameter(62, "ActiveClass", "active");
        // With diag.ProblemCount at 3, the link gets the DiagnosticsHint text formatted with 3 as
        // its title, and the badge below shows 3. With zero problems or no data there is no title
        // and no badge.
        builder.AddComponentParameter(63, "title", diag != null && diag.ProblemCount > 0 ? L["DiagnosticsHint", diag.ProblemCount] : null);
        // The fragment reads diag when it renders, so each re-render from the loop refreshes the
        // badge.
        builder.AddComponentParameter(64, "ChildContent", (RenderFragment)(content =>
        {
            content.AddContent(65, L["Diagnostics"].Value);
            if (diag != null && diag.ProblemCount > 0)
            {
                content.OpenElement(66, "span");
                content.AddAttribute(67, "class", "ls-nav-badge");
                content.AddContent(68, diag.ProblemCount);
                content.CloseElement();
            }
        }));
        builder.CloseComponent();
        builder.AddMarkupContent(69, "\r\n            ");

        builder.OpenComponent<NavLink>(70);
        builder.AddComponentParameter(71, "href", "/log");
        builder.AddComponentParameter(72, "Match", NavLinkMatch.All);
        builder.AddComponentParameter(73, "ActiveClass", "active");
        builder.AddComponentParameter(74, "ChildContent", (RenderFragment)(content => content.AddContent(75, L["Log"].Value)));
        builder.CloseComponent();
        builder.CloseElement();
        builder.AddMarkupContent(76, "\r\n        ");

        builder.OpenElement(77, "div");
        builder.AddAttribute(78, "class", "ls-header-right");
        // The snapshot is read once per render. Its State value is used both as a CSS class suffix
        // and to build the "Internet_" resource key, so each state needs a matching localized
        // entry.
        var internet = Internet.Current;
        builder.OpenElement(79, "span");
        builder.AddAttribute(80, "class", "ls-internet " + internet.State);
        builder.AddAttribute(81, "title", InternetHint(internet));
        builder.AddAttribute(82, "role", "status");
        builder.AddMarkupContent(83, "<span class=\"ls-dot\" aria-hidden=\"true\"></span>\r\n                ");
        builder.OpenElement(84, "span");
        builder.AddAttribute(85, "class", "ls-internet-label");
        builder.AddContent(86, L["Internet_" + internet.State].Value);
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(87, "\r\n            ");

        builder.OpenElement(88, "div");
        builder.AddAttribute(89, "class", "ls-live");
        builder.AddAttribute(90, "title", L["OnAirHint"].Value);
        builder.OpenElement(91, "span");
        builder.AddAttribute(92, "class", "ls-dot " + (live == null ? "off" : "success"));
        builder.CloseElement();
        if (live == null)
        {
            builder.OpenElement(93, "span");
            builder.AddAttribute(94, "class", "ls-muted");
            builder.AddContent(95, L["Stopped"].Value);
            builder.CloseElement();
        }
        else
        {
            builder.OpenElement(96, "span");
            builder.AddAttribute(97, "class", "name ls-ellipsis");
            builder.AddContent(98, live.Header);
            builder.CloseElement();
            builder.AddMarkupContent(99, "\r\n                    ");
            builder.OpenElement(100, "span");
            builder.AddAttribute(101, "class", "pos");
            builder.AddContent(102, HeaderStatus.Hms(live.Elapsed));
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.AddMarkupContent(103, "\r\n            <div class=\"ls-vline\"></div>\r\n            ");

        builder.OpenElement(104, "div");
        builder.AddAttribute(105, "class", "ls-clock");
        builder.AddContent(106, clock);
        builder.CloseElement();
        builder.AddMarkupContent(107, "\r\n            ");

        builder.OpenElement(108, "button");
        builder.AddAttribute(109, "class", "ls-logout");
        builder.AddAttribute(110, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Logout));
        builder.AddContent(111, L["Logout"].Value);
        builder.CloseElement();
        builder.CloseElement();

        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// Builds the tooltip text from the base hint plus optional parts joined with " · ". The last
    /// check time is added whenever it exists, and the offline-since time only when Online equals
    /// false and a start time is present. Both times are converted to local time, the second one
    /// with day and month.
    /// </summary>
    private string InternetHint(InternetConnectivitySnapshot snapshot)
    {
        var hint = L["InternetHint"].Value;
        if (snapshot.CheckedAtUtc is DateTimeOffset checkedAt)
            hint += " · " + L["InternetChecked", checkedAt.ToLocalTime().ToString("HH:mm:ss")].Value;
        if (snapshot.Online == false && snapshot.OfflineSinceUtc is DateTimeOffset offlineSince)
            hint += " · " + L["InternetOfflineSince", offlineSince.ToLocalTime().ToString("dd.MM HH:mm:ss")].Value;
        return hint;
    }

    /// <summary>
    /// This subscription has to be paired with the removal in DisposeAsync, or the
    /// NavigationManager would keep calling this component after it is disposed. Setting the clock
    /// here avoids showing the placeholder on the first render.
    /// </summary>
    protected override void OnInitialized()
    {
        Nav.LocationChanged += OnLocationChanged;
        clock = DateTime.Now.ToString("HH:mm:ss");
    }

    /// <summary>
    /// The timer and loop start only once, after the first interactive render, and are not started
    /// during prerendering, where OnAfterRender does not run.
    /// </summary>
    protected override void OnAfterRender(bool firstRender)
    {
        if (!firstRender) return;

        _timer = new PeriodicTimer(TimeSpan.FromSeconds(1));
        // The loop task is kept rather than awaited so that DisposeAsync can wait for it to
        // finish.
        _loopTask = UpdateLoop();
    }

    private async Task UpdateLoop()
    {
        // The loop ends when the disposed timer makes WaitForNextTickAsync return false, or when
        // _timer has already been set to null.
        while (_timer != null && await _timer.WaitForNextTickAsync())
        {
            // A failure anywhere in a tick is caught, so the loop keeps running. If LoadLiveAsync
            // throws, diag keeps its old value and no re-render happens until a later tick.
            try
            {
                clock = DateTime.Now.ToString("HH:mm:ss");
                // Live-Status und Diagnose-Zahl nur alle 2 Sekunden.
                if (_tick++ % 2 == 0)
                {
                    // The post-increment tests the old count, so tick 0 loads, tick 1 skips and
                    // tick 2 loads again. The first data therefore arrives on the first tick,
                    // about one second after the first render.
                    live = await HeaderStatus.LoadLiveAsync(Http);
                    diag = await HeaderStatus.LoadDiagnosticsAsync(Http);
                }
                // After the awaits, the loop is no longer on the renderer's context, so the
                // re-render has to be marshalled through InvokeAsync.
                await InvokeAsync(StateHasChanged);
            }
            catch (Exception)
            {
            }
        }
    }

    /// <summary>
    /// Any navigation collapses the menu. The event may be raised outside the renderer's context,
    /// hence InvokeAsync, whose task is not awaited here.
    /// </summary>
    private void OnLocationChanged(object? sender, LocationChangedEventArgs e)
    {
        menuOpen = false;
        InvokeAsync(StateHasChanged);
    }

    /// <summary>
    /// No explicit StateHasChanged is needed, because the component re-renders after its own event
    /// handlers run.
    /// </summary>
    private void ToggleMenu()
    {
        menuOpen = !menuOpen;
    }

    private void Logout()
    {
        // forceLoad true sends a full browser request to the logout endpoint, resolved against the
        // base URI, instead of routing inside the app.
        Nav.NavigateTo("api/auth/logout", true);
    }

    /// <summary>
    /// Disposing the timer makes a pending WaitForNextTickAsync return false, and awaiting the loop
    /// lets any in-flight tick, including its HTTP calls, finish before disposal completes; errors
    /// from that task are ignored.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        Nav.LocationChanged -= OnLocationChanged;

        _timer?.Dispose();
        _timer = null;
        if (_loopTask != null)
        {
            try { await _loopTask; }
            catch { }
            _loopTask = null;
        }
    }
}
