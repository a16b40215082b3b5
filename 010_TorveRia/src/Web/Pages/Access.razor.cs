/*
 * Runs the access page: it loads a snapshot of access codes and signed-in sessions as JSON,
 * renders them, and sends each user action back as a JSON call. Every change calls Fetch
 * afterwards, so _data always reflects the server rather than local edits. Actions go through Act,
 * which uses the shared _busy flag to run one request at a time, disable the buttons and turn
 * exceptions into a localized error key. A one-second timer started after the first render redraws
 * the countdowns every tick and refetches every fifth tick. DisposeAsync stops that loop. The
 * markup is built by hand in BuildRenderTree and three section helpers, which use disjoint
 * sequence-number ranges.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using TorveRia.Controllers;
using TorveRia.Common;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.Localization;
using Microsoft.JSInterop;

namespace TorveRia.Web.Pages;

/// <summary>
/// Страница «Доступ»: QR-коды для входа, активные сеансы и список выданных кодов. Данные берутся и меняются
/// JSON-вызовами <c>api/access/*</c> — без перезагрузки.
/// </summary>
[Authorize]
public class Access : ComponentBase, IAsyncDisposable
{
    /// <summary>
    /// Every call below uses a relative path such as "api/access", resolved against this client's
    /// base address.
    /// </summary>
    [Inject] private HttpClient Http { get; set; } = default!;
    [Inject] private IJSRuntime JS { get; set; } = default!;
    /// <summary>
    /// Every visible string, including the error shown from _error, is looked up here by key.
    /// </summary>
    [Inject] private IStringLocalizer<Access> L { get; set; } = default!;
    [Inject] private NavigationManager Nav { get; set; } = default!;

    /// <summary>
    /// Minutes offered in the lifetime list, sorted ascending: 60 shows as one hour, 1440 as one
    /// day, 10080 as seven days through Duration.
    /// </summary>
    private static readonly int[] Lifetimes = { 1, 5, 15, 60, 480, 1440, 10080 };

    /// <summary>
    /// Latest server snapshot; null until the first successful fetch, which the section renderers
    /// show as "Loading" or "Unavailable".
    /// </summary>
    private AccessController.AccessSnapshot? _data;
    /// <summary>
    /// Lifetime in minutes sent with a new code; it starts at 5 and is replaced by the server's
    /// default on the first successful fetch.
    /// </summary>
    private int _lifetime = 5;
    private int _role;                            // 0 = Admin, 1 = Panel
    /// <summary>
    /// Becomes true after the server default has been applied once; until a fetch succeeds, a later
    /// fetch still overwrites whatever _lifetime holds.
    /// </summary>
    private bool _lifetimeChosen;
    private string? _shown;                       // token, чья картинка QR здесь показана
    /// <summary>
    /// Compared with the shown token, so the "Copied" label applies only to that code and goes away
    /// when another code is shown.
    /// </summary>
    private string? _copied;                      // token, чья ссылка только что скопирована
    private string? _error;                       // ключ ошибки для отображения
    /// <summary>
    /// Shared by Load and Act so only one user action runs at a time; buttons render disabled and
    /// the polling loop skips its refetch while it is set.
    /// </summary>
    private bool _busy;

    /// <summary>
    /// Created on the first render and disposed in DisposeAsync; disposing it makes the loop's wait
    /// return false, which ends the loop.
    /// </summary>
    private PeriodicTimer? _timer;
    private Task? _loopTask;
    /// <summary>
    /// Counts ticks since the loop started; only every fifth one triggers a refetch.
    /// </summary>
    private int _tick;

    // Токен, который показан QR.
    private AccessController.QrDto? Shown =>
        _shown is null ? null : _data?.Tokens.FirstOrDefault(t => t.Token == _shown);

    /// <summary>
    /// The first load uses the _busy guard, so the page shows "Loading" until the snapshot arrives.
    /// </summary>
    protected override Task OnInitializedAsync() => Load();

    /// <summary>
    /// The timer starts only after the first render, so the loop never starts before the component
    /// has been displayed.
    /// </summary>
    protected override void OnAfterRender(bool firstRender)
    {
        if (!firstRender) return;
        _timer = new PeriodicTimer(TimeSpan.FromSeconds(1));
        // The task is kept rather than awaited, so rendering goes on; DisposeAsync awaits it
        // later.
        _loopTask = UpdateLoop();
    }

    // Раз в секунду — обновить таймеры «истекает через …», раз в 5 секунд — перечитать данные.
    private async Task UpdateLoop()
    {
        // The loop runs until the timer is disposed (the wait returns false) or _timer is cleared;
        // each pass is one second.
        while (_timer is not null && await _timer.WaitForNextTickAsync())
        {
            try
            {
                // With a one-second period, ticks 5, 10, 15 … refetch; a tick that lands while a
                // user action holds _busy is skipped, and the next chance comes five seconds
                // later.
                if (++_tick % 5 == 0 && !_busy) await Fetch();
                // Redraws every second even without a fetch, so the countdowns from Remaining and
                // Ago move on; InvokeAsync runs the render on the component's dispatcher.
                await InvokeAsync(StateHasChanged);
            }
            catch (Exception) { /* секундный сбой опроса не должен ронять таймер */ }
        }
    }

    /// <summary>
    /// Same busy guard as Act, but without its error capture, because Fetch already records its own
    /// failures.
    /// </summary>
    private async Task Load()
    {
        if (_busy) return;
        _busy = true;
        try { await Fetch(); }
        finally { _busy = false; }
    }

    /// <summary>
    /// Fetch catches all of its exceptions, so callers never see it fail; the outcome is only
    /// visible through _data and _error.
    /// </summary>
    private async Task Fetch()
    {
        try
        {
            using var response = await Http.GetAsync("api/access");
            // An expired sign-in returns 401; a full page load to the login route replaces the
            // page, and _data keeps its previous value.
            if (response.StatusCode == HttpStatusCode.Unauthorized)
            {
                Nav.NavigateTo("login", forceLoad: true);
                return;
            }

            // Any other non-success status throws here and ends up as the RequestFailed key in the
            // catch below.
            response.EnsureSuccessStatusCode();
            // The snapshot replaces _data whole, so rows removed on the server disappear on the
            // next render.
            _data = await response.Content.ReadFromJsonAsync<AccessController.AccessSnapshot>();

            // Умолчать на персональное время жизни — один раз, чтобы не затирать выбор пользователя.
            if (_data is not null && !_lifetimeChosen)
            {
                // Example: a personal default of 30 minutes sets _lifetime to 30, and
                // LifetimeChoices then puts 30 between 15 and 60 in the list.
                _lifetime = _data.DefaultLifetimeMinutes;
                _lifetimeChosen = true;
            }

            // Показанный токен мог только что истечь/быть отозван — не оставлять висеть чужой QR.
            if (_shown != null && _data?.Tokens.All(t => t.Token != _shown) == true)
                _shown = null;

            // A successful fetch clears any earlier error, including one left by a failed action.
            _error = null;
        }
        catch (Exception)
        {
            // The stored key is resolved through the localizer when BuildRenderTree draws the
            // alert.
            _error = "RequestFailed";
        }
    }

    // Варианты списка: общепринятые, плюс текущее значение, если оно персональное и вне списка.
    private IEnumerable<int> LifetimeChoices() => Lifetimes.Append(_lifetime).Distinct().OrderBy(m => m);

    /// <summary>
    /// Posts the chosen lifetime and role, refetches, then shows the returned code; a non-success
    /// status or a failed read lands in Act's error handling.
    /// </summary>
    private Task CreateQr() => Act(async () =>
    {
        using var response = await Http.PostAsJsonAsync("api/access/qr",
            new AccessController.CreateQrRequest { LifetimeMinutes = _lifetime, Role = _role });
        response.EnsureSuccessStatusCode();
        var qr = await response.Content.ReadFromJsonAsync<AccessController.QrDto>();
        // The refetch runs before _shown is set, so the check in Fetch that clears a vanished
        // token cannot drop the new one; Shown then finds it in the refreshed list.
        await Fetch();
        // If the response body was empty, qr is null and no code is shown.
        _shown = qr?.Token;
    });

    /// <summary>
    /// Used both by the shown-code panel and by each row of the codes table.
    /// </summary>
    private Task RevokeQr(AccessController.QrDto qr) => Act(async () =>
    {
        using var response = await Http.DeleteAsync($"api/access/qr/{qr.Token}");
        response.EnsureSuccessStatusCode();
        // Hides the panel at once when the revoked code is the one shown, rather than waiting for
        // Fetch to notice that it is gone.
        if (_shown == qr.Token) _shown = null;
        await Fetch();
    });

    /// <summary>
    /// Asks for confirmation in the browser before revoking every code; if it is declined, no
    /// request is sent and _busy is never touched.
    /// </summary>
    private async Task RevokeAllQr()
    {
        // The browser's confirm dialog returns false on cancel, which leaves the list unchanged.
        if (!await JS.InvokeAsync<bool>("confirm", L["RevokeAllConfirm"].Value)) return;
        await Act(async () =>
        {
            using var response = await Http.PostAsync("api/access/qr/revoke-all", null);
            response.EnsureSuccessStatusCode();
            // Every code is gone after this call, so any shown code is hidden without checking
            // which one it was.
            _shown = null;
            await Fetch();
        });
    }

    /// <summary>
    /// The confirmation text differs for the user's own session; for others it names the device, or
    /// a localized placeholder when the device is null.
    /// </summary>
    private async Task EndSession(AccessController.SessionDto s)
    {
        var message = s.Current
            ? L["EndSelfConfirm"].Value
            : L["EndConfirm", s.Device ?? L["UnknownDevice"].Value].Value;
        if (!await JS.InvokeAsync<bool>("confirm", message)) return;

        // Ending the current session makes no API call: it does a full navigation to the logout
        // endpoint, which leaves this page.
        if (s.Current) { Nav.NavigateTo("api/auth/logout", forceLoad: true); return; }
        await Act(async () =>
        {
            // The response status is not checked here; the refetch that follows shows the server's
            // current list of sessions.
            using var response = await Http.DeleteAsync($"api/access/sessions/{s.Id}");
            await Fetch();
        });
    }

    /// <summary>
    /// The button that calls this is disabled when every listed session is the current one.
    /// </summary>
    private async Task EndOthers()
    {
        if (!await JS.InvokeAsync<bool>("confirm", L["EndOthersConfirm"].Value)) return;
        await Act(async () =>
        {
            using var response = await Http.PostAsync("api/access/sessions/end-others", null);
            await Fetch();
        });
    }

    /// <summary>
    /// Bound to each non-current session's role select; e.Value is the chosen option's value, "0"
    /// or "1".
    /// </summary>
    private async Task ChangeRole(AccessController.SessionDto s, ChangeEventArgs e)
    {
        // Returns without a request when the value is not an integer or equals the session's
        // current role, so picking the same role again does nothing.
        if (!int.TryParse(e.Value?.ToString(), out var role) || role == s.Role) return;
        await Act(async () =>
        {
            using var response = await Http.PostAsJsonAsync($"api/access/sessions/{s.Id}/role",
                new AccessController.RoleRequest { Role = role });
            response.EnsureSuccessStatusCode();
            await Fetch();
        });
    }

    /// <summary>
    /// Any value other than 1 is shown as Admin, so an unexpected role number reads as Admin.
    /// </summary>
    private string RoleText(int role) => (role == 1) ? L["Role_Panel"] : L["Role_Admin"];

    /// <summary>
    /// Only called from the shown-code panel, so the URL always belongs to the token in _shown.
    /// </summary>
    private async Task Copy(string url)
    {
        try
        {
            await JS.InvokeVoidAsync("navigator.clipboard.writeText", url);
            // Records the shown token, not the URL; the copy button then reads "Copied" until a
            // different code is shown.
            _copied = _shown;
        }
        catch
        {
            // Буфер недоступен (контекст без HTTPS и т.п.) — ссылку можно выделить вручную.
        }
    }

    // Общая обёртка для действий: блокирует кнопки и оставляет понятную ошибку вместо исключения.
    private async Task Act(Func<Task> action)
    {
        // A second click while a request is running is ignored, not queued.
        if (_busy) return;
        _busy = true;
        // Any exception from the action, such as a failed status check or a failed JSON read,
        // becomes the RequestFailed key; a Fetch inside the action records its own errors.
        try { await action(); }
        catch { _error = "RequestFailed"; }
        finally { _busy = false; }
    }

    /// <summary>
    /// Origin and TokenSource arrive as ints and are cast to their enums; values outside the known
    /// cases fall to the Unknown text.
    /// </summary>
    private string HowText(AccessController.SessionDto s) => (WebSessionOrigin)s.Origin switch
    {
        WebSessionOrigin.Password => L["Origin_Password"],
        WebSessionOrigin.QrCode => s.TokenSource == 0
            ? L["Origin_QrCode", s.TokenId ?? ""]
            : L["Origin_QrCodeFrom", s.TokenId ?? "", SourceText(s.TokenSource)],
        _ => L["Origin_Unknown"],
    };

    /// <summary>
    /// Shared by the codes table and by the "via QR" origin text of a session; values outside the
    /// three listed sources read as unknown.
    /// </summary>
    private string SourceText(int source) => (QrTokenSource)source switch
    {
        QrTokenSource.AppQr => L["Source_AppQr"],
        QrTokenSource.AppBrowser => L["Source_AppBrowser"],
        QrTokenSource.WebQr => L["Source_WebQr"],
        _ => L["Source_Unknown"],
    };

    /// <summary>
    /// Turns a span into the coarsest readable unit, truncating rather than rounding; the lifetime
    /// list, the "ago" texts and the long countdowns all use it.
    /// </summary>
    private string Duration(TimeSpan span)
    {
        // Two days or more shows whole days only: 2 days 23 hours prints 2 days.
        if (span.TotalDays >= 2) return L["DaysFormat", (int)span.TotalDays];
        // Between one and two days, days are used only on an exact hour boundary: 1 day 0 h 30 m
        // prints 1 day, while 1 day 5 h falls through and prints 29 hours.
        if (span.TotalDays >= 1 && span.Hours == 0) return L["DaysFormat", (int)span.TotalDays];
        // From one hour up: 90 minutes prints 1 hour 30 minutes, 120 minutes prints 2 hours.
        if (span.TotalHours >= 1)
            return span.Minutes == 0
                ? L["HoursFormat", (int)span.TotalHours]
                : L["HoursMinutesFormat", (int)span.TotalHours, span.Minutes];
        // Below one hour; the lower bound of 1 makes a 20-second span read as 1 minute rather than
        // 0.
        return L["MinutesFormat", Math.Max(1, (int)span.TotalMinutes)];
    }

    /// <summary>
    /// Used for a session's last-seen time, compared against the current UTC clock.
    /// </summary>
    private string Ago(DateTime utc)
    {
        var span = DateTime.UtcNow - utc;
        // Anything under a minute, including a timestamp slightly in the future, reads as "just
        // now"; 3 h 10 m reads as the "ago" form of Duration.
        return span < TimeSpan.FromMinutes(1) ? L["JustNow"] : L["AgoFormat", Duration(span)];
    }

    /// <summary>
    /// Countdown used both for the shown code and for each row of the codes table; it changes every
    /// second because the loop redraws every tick.
    /// </summary>
    private string Remaining(DateTime utc)
    {
        var span = utc - DateTime.UtcNow;
        // Zero or negative remaining time reads as expired until a refetch removes the code from
        // the list.
        if (span <= TimeSpan.Zero) return L["Expired"];
        // Близко к истечению — показывать минуты и секунды, чтобы истечение токена было видно живьём.
        if (span < TimeSpan.FromHours(1))
            return $"{(int)span.TotalMinutes}:{span.Seconds:00}";
        return Duration(span);
    }

    /// <summary>
    /// Stops the polling loop and waits for it to finish, so it cannot refetch or render after the
    /// component is gone.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        // Disposing the timer makes its pending wait return false, which ends the while loop.
        _timer?.Dispose();
        _timer = null;
        if (_loopTask is not null)
        {
            // Any exception from the ending loop is swallowed so disposal always completes.
            try { await _loopTask; } catch { }
            _loopTask = null;
        }
    }

    /// <summary>
    /// Sequence numbers are fixed literals in source order, and each helper owns its own range
    /// (6–110, 112–213, 215–300); the renderer diffs by them, so reusing or reordering them would
    /// mix frames between renders.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // The outer div holds the optional alert and the three sections in a fixed order.
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "ls-access");
        if (_error != null)
        {
            builder.OpenElement(2, "div");
            builder.AddAttribute(3, "class", "ls-note danger");
            builder.AddAttribute(4, "role", "alert");
            // _error holds a localizer key such as "RequestFailed", not the text shown.
            builder.AddContent(5, L[_error].Value);
            builder.CloseElement();
        }

        RenderNewQr(builder);
        // Whitespace text between sections, keeping the same spacing as written markup.
        builder.AddMarkupContent(111, "\r\n\r\n    ");
        RenderSessions(builder);
        builder.AddMarkupContent(214, "\r\n\r\n    ");
        RenderTokens(builder);

        builder.CloseElement();
    }

    // Раздел «Новый QR»: время жизни, роль, кнопка и показанный код.
    private void RenderNewQr(RenderTreeBuilder builder)
    {
        // Builds the creation form and, when a code is selected, its QR panel inside the same
        // section.
        builder.OpenElement(6, "section");
        builder.OpenElement(7, "div");
        builder.AddAttribute(8, "class", "ls-section-head");
        builder.OpenElement(9, "div");
        builder.AddAttribute(10, "class", "ls-h3");
        builder.AddContent(11, L["NewQrSection"].Value);
        builder.CloseElement();
        builder.AddMarkupContent(12, "<span class=\"rule\"></span>");
        builder.CloseElement();
        builder.AddMarkupContent(13, "\r\n        ");

        builder.OpenElement(14, "div");
        builder.AddAttribute(15, "class", "ac-new");

        builder.OpenElement(16, "label");
        builder.AddAttribute(17, "class", "ac-new-row");
        builder.OpenElement(18, "span");
        builder.AddAttribute(19, "class", "ls-muted");
        builder.AddContent(20, L["Lifetime"].Value);
        builder.CloseElement();
        builder.AddMarkupContent(21, "\r\n                ");
        builder.OpenElement(22, "select");
        builder.AddAttribute(23, "class", "ls-select alt");
        // The select shows _lifetime formatted as text; the binder below parses the chosen option
        // back into the int field.
        builder.AddAttribute(24, "value", BindConverter.FormatValue(_lifetime));
        // The binder parses the option value as an int; picking an entry changes only _lifetime,
        // not _lifetimeChosen.
        builder.AddAttribute(25, "onchange",
            EventCallback.Factory.CreateBinder(this, value => { _lifetime = value; }, _lifetime));
        // Tells the renderer that onchange updates the value attribute, so diffing keeps the DOM
        // and _lifetime in step.
        builder.SetUpdatesAttributeName("value");
        // Each option's value is the minute count and its label comes from Duration, e.g. 480
        // shows as 8 hours.
        foreach (var minutes in LifetimeChoices())
        {
            builder.OpenElement(26, "option");
            builder.AddAttribute(27, "value", minutes);
            builder.AddContent(28, Duration(TimeSpan.FromMinutes(minutes)));
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(29, "\r\n            ");

        builder.OpenElement(30, "label");
        builder.AddAttribute(31, "class", "ac-new-row");
        builder.OpenElement(32, "span");
        builder.AddAttribute(33, "class", "ls-muted");
        builder.AddContent(34, L["RoleForQr"].Value);
        builder.CloseElement();
        builder.AddMarkupContent(35, "\r\n                ");
        builder.OpenElement(36, "select");
        builder.AddAttribute(37, "class", "ls-select alt");
        builder.AddAttribute(38, "value", BindConverter.FormatValue(_role));
        builder.AddAttribute(39, "onchange",
            EventCallback.Factory.CreateBinder(this, value => { _role = value; }, _role));
        builder.SetUpdatesAttributeName("value");
        builder.OpenElement(40, "option");
        builder.AddAttribute(41, "value", "0");
        builder.AddContent(42, L["Role_Admin"].Value);
        builder.CloseElement();
        builder.AddMarkupContent(43, "\r\n                    ");
        builder.OpenElement(44, "option");
        builder.AddAttribute(45, "value", "1");
        builder.AddContent(46, L["Role_Panel"].Value);
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(47, "\r\n            ");

        builder.OpenElement(48, "button");
        builder.AddAttribute(49, "class", "ls-btn primary");
        // Disabled while any action runs; Act would ignore the click anyway, but this also shows
        // it.
        builder.AddAttribute(50, "disabled", _busy);
        builder.AddAttribute(51, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CreateQr));
        builder.AddContent(52, L["CreateQr"].Value);
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(53, "\r\n        ");

        builder.OpenElement(54, "p");
        builder.AddAttribute(55, "class", "ac-hint");
        builder.AddContent(56, L["NewQrHint"].Value);
        builder.CloseElement();
        builder.AddMarkupContent(57, "\r\n        ");
        builder.OpenElement(58, "p");
        builder.AddAttribute(59, "class", "ac-hint");
        builder.AddContent(60, L["RoleHint"].Value);
        builder.CloseElement();

        // Resolved once per render; it is null when nothing is shown or when the shown token is no
        // longer in the snapshot.
        var qr = Shown;
        if (qr is not null)
        {
            builder.OpenElement(61, "div");
            builder.AddAttribute(62, "class", "ac-qr");
            builder.AddAttribute(63, "role", "dialog");
            builder.AddAttribute(64, "aria-label", L["NewQrSection"].Value);

            builder.OpenElement(65, "div");
            builder.AddAttribute(66, "class", "ac-qr-image");
            builder.OpenElement(67, "img");
            // The image is fetched by the browser from the token's own endpoint, not built in this
            // component.
            builder.AddAttribute(68, "src", $"api/access/qr/{qr.Token}/image");
            builder.AddAttribute(69, "alt", L["NewQrSection"].Value);
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(70, "\r\n                ");

            builder.OpenElement(71, "div");
            builder.AddAttribute(72, "class", "ac-qr-side");
            builder.OpenElement(73, "div");
            builder.AddAttribute(74, "class", "ac-qr-count");
            builder.AddContent(75, L["ExpiresIn", Remaining(qr.ExpiresUtc)].Value);
            builder.CloseElement();
            builder.AddMarkupContent(76, "\r\n                    ");
            builder.OpenElement(77, "div");
            builder.OpenElement(78, "span");
            // Role 1 adds the "panel" class; otherwise the concatenation leaves "ac-role " with a
            // trailing space.
            builder.AddAttribute(79, "class", "ac-role " + (qr.Role == 1 ? "panel" : null));
            builder.AddContent(80, RoleText(qr.Role));
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(81, "\r\n                    ");
            builder.OpenElement(82, "div");
            builder.AddAttribute(83, "class", "ls-muted");
            // Shows the use count once the code has been used, otherwise a hint that it has not
            // been scanned yet.
            builder.AddContent(84, qr.Used ? L["UsedCount", qr.UseCount].Value : L["NotUsedHint"].Value);
            builder.CloseElement();
            builder.AddMarkupContent(85, "\r\n                    ");
            builder.OpenElement(86, "a");
            builder.AddAttribute(87, "class", "ac-qr-url ls-mono");
            builder.AddAttribute(88, "href", qr.Url);
            builder.AddAttribute(89, "dir", "ltr");
            builder.AddAttribute(90, "target", "_blank");
            // Opens the login link in a new tab; noopener keeps that tab from reaching back into
            // this page.
            builder.AddAttribute(91, "rel", "noopener");
            builder.AddContent(92, qr.Url);
            builder.CloseElement();
            builder.AddMarkupContent(93, "\r\n                    ");

            builder.OpenElement(94, "div");
            builder.AddAttribute(95, "class", "ac-actions");
            builder.OpenElement(96, "button");
            builder.AddAttribute(97, "class", "ls-btn");
            // qr.Url is asserted non-null here; the link above renders the same value.
            builder.AddAttribute(98, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Copy(qr.Url!)));
            builder.AddContent(99, _copied == qr.Token ? L["Copied"].Value : L["CopyLink"].Value);
            builder.CloseElement();
            builder.AddMarkupContent(100, "\r\n                        ");
            builder.OpenElement(101, "button");
            builder.AddAttribute(102, "class", "ls-btn");
            // Hiding only clears the local selection; the code stays valid and is still listed
            // below.
            builder.AddAttribute(103, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { _shown = null; }));
            builder.AddContent(104, L["Hide"].Value);
            builder.CloseElement();
            builder.AddMarkupContent(105, "\r\n                        ");
            builder.OpenElement(106, "button");
            builder.AddAttribute(107, "class", "ls-btn danger");
            builder.AddAttribute(108, "disabled", _busy);
            // The lambda captures this render's qr, so the click revokes the code that was shown
            // when the panel was drawn.
            builder.AddAttribute(109, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => RevokeQr(qr)));
            builder.AddContent(110, L["Revoke"].Value);
            builder.CloseElement();
            builder.CloseElement();

            builder.CloseElement();
            builder.CloseElement();
        }

        builder.CloseElement();
    }

    // Раздел «Сеансы»: вошедшие устройства, их роль и завершение.
    private void RenderSessions(RenderTreeBuilder builder)
    {
        // The count badge and the table appear only once a snapshot exists; before that, a status
        // message takes their place.
        builder.OpenElement(112, "section");
        builder.OpenElement(113, "div");
        builder.AddAttribute(114, "class", "ls-section-head");
        builder.OpenElement(115, "div");
        builder.AddAttribute(116, "class", "ls-h3");
        builder.AddContent(117, L["SessionsSection"].Value);
        builder.CloseElement();
        if (_data is not null)
        {
            builder.OpenElement(118, "span");
            builder.AddAttribute(119, "class", "count");
            builder.AddContent(120, _data.Sessions.Count);
            builder.CloseElement();
        }
        builder.AddMarkupContent(121, "<span class=\"rule\"></span>");
        builder.CloseElement();

        if (_data is null)
        {
            builder.OpenElement(122, "div");
            builder.AddAttribute(123, "class", "ls-msg");
            // Without data, "Loading" is shown while a request holds _busy, and "Unavailable"
            // after a failed load.
            builder.AddContent(124, L[_busy ? "Loading" : "Unavailable"].Value);
            builder.CloseElement();
        }
        else if (_data.Sessions.Count == 0)
        {
            builder.OpenElement(125, "div");
            builder.AddAttribute(126, "class", "ls-msg");
            builder.AddContent(127, L["SessionsEmpty"].Value);
            builder.CloseElement();
        }
        else
        {
            builder.OpenElement(128, "div");
            builder.AddAttribute(129, "class", "ls-table");

            builder.OpenElement(130, "div");
            builder.AddAttribute(131, "class", "ls-table-head ac-sess-grid");
            builder.OpenElement(132, "div");
            builder.AddContent(133, L["ColDevice"].Value);
            builder.CloseElement();
            builder.AddMarkupContent(134, "\r\n                    ");
            builder.OpenElement(135, "div");
            builder.AddAttribute(136, "class", "col-how");
            builder.AddContent(137, L["ColHow"].Value);
            builder.CloseElement();
            builder.AddMarkupContent(138, "\r\n                    ");
            builder.OpenElement(139, "div");
            builder.AddContent(140, L["ColRole"].Value);
            builder.CloseElement();
            builder.AddMarkupContent(141, "\r\n                    ");
            builder.OpenElement(142, "div");
            builder.AddAttribute(143, "class", "col-since");
            builder.AddContent(144, L["ColSince"].Value);
            builder.CloseElement();
            builder.AddMarkupContent(145, "\r\n                    ");
            builder.OpenElement(146, "div");
            builder.AddContent(147, L["ColLastSeen"].Value);
            builder.CloseElement();
            builder.AddMarkupContent(148, "\r\n                    <div></div>");
            builder.CloseElement();

            foreach (var s in _data.Sessions)
            {
                var device = s.Device ?? L["UnknownDevice"].Value;

                builder.OpenElement(149, "div");
                // The current session gets ac-current; other rows leave a trailing space in the
                // class string.
                builder.AddAttribute(150, "class", "ls-table-row ac-sess-grid " + (s.Current ? "ac-current" : null));

                builder.OpenElement(151, "div");
                builder.AddAttribute(152, "class", "ac-device");
                builder.OpenElement(153, "div");
                builder.AddAttribute(154, "class", "ls-ellipsis");
                builder.AddAttribute(155, "title", device);
                builder.AddContent(156, device);
                builder.CloseElement();
                builder.AddMarkupContent(157, "\r\n                            ");
                builder.OpenElement(158, "div");
                builder.AddAttribute(159, "class", "ac-device-sub");
                builder.OpenElement(160, "span");
                builder.AddAttribute(161, "class", "ls-mono ls-dim ls-ellipsis");
                // A missing address shows a dash instead of an empty cell.
                builder.AddContent(162, s.Address ?? "—");
                builder.CloseElement();
                if (s.Current)
                {
                    builder.OpenElement(163, "span");
                    builder.AddAttribute(164, "class", "ac-tag");
                    builder.AddContent(165, L["ThisDevice"].Value);
                    builder.CloseElement();
                }
                builder.CloseElement();
                builder.CloseElement();
                builder.AddMarkupContent(166, "\r\n                        ");

                builder.OpenElement(167, "div");
                builder.AddAttribute(168, "class", "col-how ac-how");
                builder.AddContent(169, HowText(s));
                builder.CloseElement();
                builder.AddMarkupContent(170, "\r\n                        ");

                builder.OpenElement(171, "div");
                builder.OpenElement(172, "select");
                builder.AddAttribute(173, "class", "ls-select alt ac-role-select");
                // The select shows the server's role for the session; it is not bound to a field,
                // so a change takes effect only through ChangeRole and the refetch after it.
                builder.AddAttribute(174, "value", s.Role);
                // A user cannot change the role of their own session, and all role selects are
                // locked while a request runs.
                builder.AddAttribute(175, "disabled", _busy || s.Current);
                builder.AddAttribute(176, "title", s.Current ? L["OwnRoleHint"].Value : null);
                // Each row's lambda captures its own session, so ChangeRole receives the right Id
                // and current role.
                builder.AddAttribute(177, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, e => ChangeRole(s, e)));
                builder.SetUpdatesAttributeName("value");
                builder.OpenElement(178, "option");
                builder.AddAttribute(179, "value", "0");
                builder.AddContent(180, L["Role_Admin"].Value);
                builder.CloseElement();
                builder.AddMarkupContent(181, "\r\n                                ");
                builder.OpenElement(182, "option");
                builder.AddAttribute(183, "value", "1");
                builder.AddContent(184, L["Role_Panel"].Value);
                builder.CloseElement();
                builder.CloseElement();
                builder.CloseElement();
                builder.AddMarkupContent(185, "\r\n                        ");

                builder.OpenElement(186, "div");
                builder.AddAttribute(187, "class", "col-since ls-mono ls-muted");
                // Shown in the local time zone of the process running this component, formatted
                // day.month hour:minute.
                builder.AddContent(188, s.CreatedUtc.ToLocalTime().ToString("dd.MM HH:mm"));
                builder.CloseElement();
                builder.AddMarkupContent(189, "\r\n                        ");

                builder.OpenElement(190, "div");
                builder.AddAttribute(191, "class", "ls-mono ls-muted");
                // The tooltip gives the exact local time; the cell text is the relative "ago"
                // form.
                builder.AddAttribute(192, "title", s.LastSeenUtc.ToLocalTime().ToString("g"));
                builder.AddContent(193, Ago(s.LastSeenUtc));
                builder.CloseElement();
                builder.AddMarkupContent(194, "\r\n                        ");

                builder.OpenElement(195, "div");
                builder.AddAttribute(196, "class", "actions");
                builder.OpenElement(197, "button");
                builder.AddAttribute(198, "class", "ls-btn quiet");
                builder.AddAttribute(199, "disabled", _busy);
                // EndSession asks for confirmation before doing anything, and for the current
                // session it logs out instead of calling the API.
                builder.AddAttribute(200, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => EndSession(s)));
                builder.AddContent(201, L["End"].Value);
                builder.CloseElement();
                builder.CloseElement();

                builder.CloseElement();
            }

            builder.CloseElement();
            builder.AddMarkupContent(202, "\r\n            ");

            builder.OpenElement(203, "div");
            builder.AddAttribute(204, "class", "ac-actions ac-below");
            builder.OpenElement(205, "button");
            builder.AddAttribute(206, "class", "ls-btn");
            // Disabled when the only listed sessions are the current one, since there would be
            // nothing else to end.
            builder.AddAttribute(207, "disabled", _busy || _data.Sessions.All(s => s.Current));
            builder.AddAttribute(208, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, EndOthers));
            builder.AddContent(209, L["EndOthers"].Value);
            builder.CloseElement();
            builder.AddMarkupContent(210, "\r\n                ");
            builder.OpenElement(211, "span");
            builder.AddAttribute(212, "class", "ls-dim ac-small");
            builder.AddContent(213, L["SessionLifetimeHint"].Value);
            builder.CloseElement();
            builder.CloseElement();
        }

        builder.CloseElement();
    }

    // Раздел «Выданные коды»: активные QR, показ и отзыв.
    private void RenderTokens(RenderTreeBuilder builder)
    {
        // Builds the table of issued codes; without a snapshot it renders only the heading and the
        // closing hint.
        builder.OpenElement(215, "section");
        builder.OpenElement(216, "div");
        builder.AddAttribute(217, "class", "ls-section-head");
        builder.OpenElement(218, "div");
        builder.AddAttribute(219, "class", "ls-h3");
        builder.AddContent(220, L["TokensSection"].Value);
        builder.CloseElement();
        if (_data is not null)
        {
            builder.OpenElement(221, "span");
            builder.AddAttribute(222, "class", "count");
            builder.AddContent(223, _data.Tokens.Count);
            builder.CloseElement();
        }
        builder.AddMarkupContent(224, "<span class=\"rule\"></span>");
        builder.CloseElement();

        // The empty message needs a loaded snapshot; while _data is null, neither the message nor
        // the table is drawn.
        if (_data is not null && _data.Tokens.Count == 0)
        {
            builder.OpenElement(225, "div");
            builder.AddAttribute(226, "class", "ls-msg");
            builder.AddContent(227, L["TokensEmpty"].Value);
            builder.CloseElement();
        }
        else if (_data is not null)
        {
            builder.OpenElement(228, "div");
            builder.AddAttribute(229, "class", "ls-table");

            builder.OpenElement(230, "div");
            builder.AddAttribute(231, "class", "ls-table-head ac-qr-grid");
            builder.OpenElement(232, "div");
            builder.AddContent(233, L["ColCode"].Value);
            builder.CloseElement();
            builder.AddMarkupContent(234, "\r\n                    ");
            builder.OpenElement(235, "div");
            builder.AddAttribute(236, "class", "col-source");
            builder.AddContent(237, L["ColSource"].Value);
            builder.CloseElement();
            builder.AddMarkupContent(238, "\r\n                    ");
            builder.OpenElement(239, "div");
            builder.AddAttribute(240, "class", "col-role");
            builder.AddContent(241, L["ColRole"].Value);
            builder.CloseElement();
            builder.AddMarkupContent(242, "\r\n                    ");
            builder.OpenElement(243, "div");
            builder.AddContent(244, L["ColUses"].Value);
            builder.CloseElement();
            builder.AddMarkupContent(245, "\r\n                    ");
            builder.OpenElement(246, "div");
            builder.AddContent(247, L["ColExpires"].Value);
            builder.CloseElement();
            builder.AddMarkupContent(248, "\r\n                    <div></div>");
            builder.CloseElement();

            foreach (var t in _data.Tokens)
            {
                builder.OpenElement(249, "div");
                // The row of the code shown in the panel above gets the "selected" class.
                builder.AddAttribute(250, "class", "ls-table-row ac-qr-grid " + (t.Token == _shown ? "selected" : null));

                builder.OpenElement(251, "div");
                builder.AddAttribute(252, "class", "ls-mono");
                builder.AddContent(253, t.ShortId);
                builder.CloseElement();
                builder.AddMarkupContent(254, "\r\n                        ");

                builder.OpenElement(255, "div");
                builder.AddAttribute(256, "class", "col-source ls-ellipsis");
                builder.AddContent(257, SourceText(t.Source));
                builder.CloseElement();
                builder.AddMarkupContent(258, "\r\n                        ");

                builder.OpenElement(259, "div");
                builder.AddAttribute(260, "class", "col-role");
                builder.OpenElement(261, "span");
                builder.AddAttribute(262, "class", "ac-role " + (t.Role == 1 ? "panel" : null));
                builder.AddContent(263, RoleText(t.Role));
                builder.CloseElement();
                builder.CloseElement();
                builder.AddMarkupContent(264, "\r\n                        ");

                builder.OpenElement(265, "div");
                builder.AddAttribute(266, "class", "ls-mono ls-muted");
                // Zero uses shows a "not used" label instead of 0.
                builder.AddContent(267, t.UseCount > 0 ? t.UseCount.ToString() : L["NotUsed"].Value);
                builder.CloseElement();
                builder.AddMarkupContent(268, "\r\n                        ");

                builder.OpenElement(269, "div");
                builder.AddAttribute(270, "class", "ls-mono ls-muted");
                builder.AddAttribute(271, "title", t.ExpiresUtc.ToLocalTime().ToString("g"));
                // The tooltip gives the exact local expiry time; the cell shows the countdown from
                // Remaining.
                builder.AddContent(272, Remaining(t.ExpiresUtc));
                builder.CloseElement();
                builder.AddMarkupContent(273, "\r\n                        ");

                builder.OpenElement(274, "div");
                builder.AddAttribute(275, "class", "actions");
                builder.OpenElement(276, "button");
                builder.AddAttribute(277, "class", "ls-btn quiet");
                // Showing a code only sets the local selection and makes no request, so this
                // button stays enabled while _busy is set.
                builder.AddAttribute(278, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { _shown = t.Token; }));
                builder.AddContent(279, L["Show"].Value);
                builder.CloseElement();
                builder.AddMarkupContent(280, "\r\n                            ");
                builder.OpenElement(281, "button");
                builder.AddAttribute(282, "class", "ls-btn quiet");
                builder.AddAttribute(283, "disabled", _busy);
                builder.AddAttribute(284, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => RevokeQr(t)));
                builder.AddContent(285, L["Revoke"].Value);
                builder.CloseElement();
                builder.CloseElement();

                builder.CloseElement();
            }

            builder.CloseElement();
            builder.AddMarkupContent(286, "\r\n            ");

            builder.OpenElement(287, "div");
            builder.AddAttribute(288, "class", "ac-actions ac-below");
            builder.OpenElement(289, "button");
            builder.AddAttribute(290, "class", "ls-btn");
            builder.AddAttribute(291, "disabled", _busy);
            // RevokeAllQr asks for confirmation before its request and clears any shown code once
            // it succeeds.
            builder.AddAttribute(292, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, RevokeAllQr));
            builder.AddContent(293, L["RevokeAll"].Value);
            builder.CloseElement();
            builder.AddMarkupContent(294, "\r\n                ");
            builder.OpenElement(295, "span");
            builder.AddAttribute(296, "class", "ls-dim ac-small");
            builder.AddContent(297, L["RevokeHint"].Value);
            builder.CloseElement();
            builder.CloseElement();
        }

        // The hint is drawn in every state, including before the first snapshot arrives.
        builder.OpenElement(298, "p");
        builder.AddAttribute(299, "class", "ac-hint");
        builder.AddContent(300, L["TokensHint"].Value);
        builder.CloseElement();

        builder.CloseElement();
    }
}
