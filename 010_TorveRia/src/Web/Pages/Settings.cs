/*
 * Backs the settings page: it loads the remote settings snapshot, Art-Net interfaces and recent
 * projects in parallel, lets each section be edited, and posts that section back, replacing the
 * local copy with the server's answer. Every request goes through Run, which shares one busy flag
 * and a per-section message map that Status renders. While the timecode tab is shown, LTC status
 * is polled every second; each render starts or stops that poll, and Dispose cancels it. The old
 * /access route is shown as the access tab and then rewritten to /settings/access.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using TorveRia.Common.Interfaces;
using TorveRia.Controllers;
using TorveRia.Web.Services;
using TorveRia.Web.Shared;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using Microsoft.Extensions.Localization;
using ArtNet = TorveRia.Controllers.ArtNetController.NetworkDeviceDto;

namespace TorveRia.Web.Pages;

[Authorize]
#pragma warning disable BL0005
[Layout(typeof(TabLayout))]
[Route("/settings")]
[Route("/settings/{Tab}")]
[Route("/access")]
public partial class Settings : IDisposable
{
    [Inject] private HttpClient Http { get; set; } = null!;
    [Inject] private IJSRuntime JS { get; set; } = null!;
    [Inject] private IStringLocalizer<Settings> L { get; set; } = null!;
    [Inject] private LocalizationService Loc { get; set; } = null!;
    [Inject] private NavigationManager Nav { get; set; } = null!;
    /// <summary>
    /// Comes from the route; a missing or unknown value falls back to the general tab.
    /// </summary>
    [Parameter] public string? Tab { get; set; }

    private string CurrentTab { get; set; } = "general";
    /// <summary>
    /// Null while loading or after a failed load; the markup gates on Ready().
    /// </summary>
    private RemoteSettingsSnapshot? data;
    private List<ArtNet> interfaces = [];
    private List<ProjectsController.ProjectDto> recent = [];
    /// <summary>
    /// Access form input kept apart from data.Access; it is rebuilt from server values after load
    /// and save, which drops any typed password.
    /// </summary>
    private RemoteSettingsController.AccessRequest access = new();
    private string? confirmPassword;
    private string selectedLanguage = "en";
    /// <summary>
    /// Keyed by section name; Text is a localizer key, not display text.
    /// </summary>
    private readonly Dictionary<string, (bool Error, string Text)> messages = [];
    /// <summary>
    /// Shared by every Run call, so only one request runs at a time across all sections.
    /// </summary>
    private bool busy;
    private bool legacyAccessPath;
    private LtcStatusDto? ltc;
    /// <summary>
    /// Non-null exactly while a poll loop is running.
    /// </summary>
    private CancellationTokenSource? ltcPoll;

    /// <summary>
    /// Name is matched against the route segment; Label is a localizer key.
    /// </summary>
    internal static readonly (string Name, string Label)[] Tabs =
    [
        ("general", "Tab_General"), ("artnet", "Tab_ArtNet"), ("osc", "OscSection"),
        ("timecode", "TimecodeSection"), ("location", "LocationSection"),
        ("cache", "CacheSection"), ("access", "AccessSection")
    ];

    protected override void OnParametersSet()
    {
        // Drops query, fragment and trailing slash, e.g. "access/?x=1" becomes "access".
        var path = Nav.ToBaseRelativePath(Nav.Uri).Split('?', '#')[0].TrimEnd('/');
        legacyAccessPath = Tab is null && string.Equals(path, "access", StringComparison.OrdinalIgnoreCase);

        if (legacyAccessPath) CurrentTab = "access";
        else
        {
            var wanted = Tab?.ToLowerInvariant();
            // Lower-casing makes the match case-insensitive: "/settings/OSC" selects "osc",
            // "/settings/foo" selects "general".
            CurrentTab = Tabs.Any(t => t.Name == wanted) ? wanted! : "general";
        }
    }

    /// <summary>
    /// Runs after every render, so polling follows tab switches without separate hooks.
    /// </summary>
    private void SyncLtcPoll()
    {
        var wanted = CurrentTab == "timecode";
        if (wanted && ltcPoll is null)
        {
            ltcPoll = new CancellationTokenSource();
            _ = PollLtc(ltcPoll.Token);
        }
        else if (!wanted && ltcPoll is not null)
        {
            ltcPoll.Cancel();
            ltcPoll.Dispose();
            ltcPoll = null;
            // Cleared so returning to the tab shows "…" rather than a stale reading.
            ltc = null;
        }
    }

    private async Task PollLtc(CancellationToken ct)
    {
        try
        {
            // The first tick comes after one second, so status reads "…" until then.
            using var timer = new PeriodicTimer(TimeSpan.FromSeconds(1));
            while (await timer.WaitForNextTickAsync(ct))
            {
                // A failed request blanks the status but keeps polling; only cancellation ends the
                // loop.
                try { ltc = await Http.GetFromJsonAsync<LtcStatusDto>("api/settings/ltc", ct); }
                catch (OperationCanceledException) { return; }
                catch { ltc = null; }
                // Dispatches to the renderer because this loop runs outside Blazor's event
                // handling.
                await InvokeAsync(StateHasChanged);
            }
        }
        catch (OperationCanceledException) { }
        catch { }
    }

    // changing the device changes the channel count; keeping the previous selection could
    // point past the device's inputs
    private void ChooseLtcDevice(ChangeEventArgs args)
    {
        if (data is null) return;
        data.Timecode.LtcDevice = args.Value?.ToString() ?? "";
        data.Timecode.LtcChannel = 0;
    }

    private int LtcChannelCount()
    {
        if (data is null) return 2;
        var device = data.Timecode.LtcDevices.FirstOrDefault(x => x.Id == data.Timecode.LtcDevice);
        // Uses the device's channel count, at least 1, or 2 when the device is unknown, but never
        // fewer than the selected channel plus one; with a 1-channel device and channel 3 selected
        // it returns 4, so the current selection stays listable.
        return Math.Max(Math.Max(1, device?.Channels ?? 2), data.Timecode.LtcChannel + 1);
    }

    private string LtcStatusText()
    {
        if (ltc is null) return "…";
        // An error is shown only while the receiver is not running.
        if (!ltc.Running && ltc.Error is not null) return L["LtcError", ltc.Error].Value;
        if (!ltc.HasSignal) return L["LtcNoSignal"].Value;
        var text = L["LtcReceiving", ltc.Timecode, ltc.Fps, ltc.LevelDb].Value;
        return ltc.Reverse ? text + " · " + L["LtcReverse"].Value : text;
    }

    /// <summary>
    /// Stops the poll when the page is left while the timecode tab is active.
    /// </summary>
    public void Dispose()
    {
        ltcPoll?.Cancel();
        ltcPoll?.Dispose();
        ltcPoll = null;
    }

    protected override void OnAfterRender(bool firstRender)
    {
        SyncLtcPoll();
        if (!legacyAccessPath) return;
        legacyAccessPath = false;
        // Replace keeps the old /access entry out of history; the flag is cleared first so this
        // happens once.
        Nav.NavigateTo("settings/access", replace: true);
    }

    /// <summary>
    /// Lets callers use data without null checks once Ready() returns true.
    /// </summary>
    [MemberNotNullWhen(true, nameof(data))]
    private bool Ready() => data is not null;

    protected override async Task OnInitializedAsync()
    {
        selectedLanguage = WebLanguages.Normalize(Loc.CurrentCulture.Name);
        await Load();
    }

    private async Task Load() => await Run("load", async () =>
    {
        data = null;
        // The three requests start together; WhenAll throws if any fails, and Run turns that into
        // an error message.
        var snapshot = Http.GetFromJsonAsync<RemoteSettingsSnapshot>("api/settings/remote");
        var devices = Http.GetFromJsonAsync<List<ArtNet>>("api/artnet/interfaces");
        var projects = Http.GetFromJsonAsync<List<ProjectsController.ProjectDto>>("api/projects/recent");
        await Task.WhenAll(snapshot, devices, projects);
        // A null snapshot is treated as a failure, reported as Error_RequestFailed.
        data = await snapshot ?? throw new InvalidOperationException();
        interfaces = await devices ?? [];
        recent = await projects ?? [];
        access = new RemoteSettingsController.AccessRequest
        {
            Login = data.Access.Login,
            TokenLifetimeMinutes = data.Access.TokenLifetimeMinutes
        };
        confirmPassword = null;
        // A null success key in Run removes the "load" message, so a successful load leaves no
        // notes.
        messages.Clear();
    }, null);

    private void ChooseProject(ChangeEventArgs args)
    {
        var filename = args.Value?.ToString();
        // Accepts only a project that is in the recent list and still exists; choosing one also
        // turns on open-on-startup.
        if (data is null
            || !recent.Any(p => p.Exists && p.Filename == filename)) return;
        data.Startup.ProjectFilename = filename;
        data.Startup.OpenProjectOnStartup = true;
    }

    private Task Save(string section) => Run(section, async () =>
    {
        if (data is null) return;
        // Each case posts only its own section and stores the server's returned copy; an unknown
        // section posts nothing yet still reports Saved.
        switch (section)
        {
            case "startup": data.Startup = await Post<StartupOptions, StartupOptions>(section, data.Startup); break;
            case "artnet": data.ArtNet = await Post<ArtNetOptions, ArtNetOptions>(section, data.ArtNet); break;
            case "location": data.Location = await Post<LocationOptions, LocationOptions>(section, data.Location); break;
            case "cache": data.Cache = await Post<CacheOptions, CacheOptions>(section, data.Cache); break;
            case "osc": data.Osc = await Post<OscOptions, OscOptions>(section, data.Osc); break;
            case "timecode": data.Timecode = await Post<TimecodeOptions, TimecodeOptions>(section, data.Timecode); break;
            case "access":
                // Null and empty count as equal; a mismatch fails before any request is sent.
                if ((access.NewPassword ?? "") != (confirmPassword ?? ""))
                    throw new SettingsRequestException("PasswordsDiffer");
                if (string.IsNullOrEmpty(access.NewPassword)) access.NewPassword = null;
                var result = await Post<RemoteSettingsController.AccessRequest,
                    RemoteSettingsController.AccessResult>(section, access);
                data.Access = result.Settings;
                access = new RemoteSettingsController.AccessRequest
                {
                    Login = result.Settings.Login,
                    TokenLifetimeMinutes = result.Settings.TokenLifetimeMinutes
                };
                confirmPassword = null;
                // A forced load of the logout endpoint ends the session after credentials change.
                if (result.CredentialsChanged) Nav.NavigateTo("api/auth/logout", forceLoad: true);
                break;
        }
    });

    private async Task<TResponse> Post<TRequest, TResponse>(string path, TRequest request)
    {
        using var response = await Http.PostAsJsonAsync("api/settings/" + path, request);
        // 401 is mapped before reading any body.
        if (response.StatusCode == HttpStatusCode.Unauthorized)
            throw new SettingsRequestException("SessionExpired");
        if (!response.IsSuccessStatusCode)
        {
            RemoteSettingsController.ErrorDto? error = null;
            // Reading the error body is best effort; without a server code the fallback depends on
            // status, 400 giving InvalidValues.
            try { error = await response.Content.ReadFromJsonAsync<RemoteSettingsController.ErrorDto>(); }
            catch { }
            throw new SettingsRequestException(error?.Code ??
                (response.StatusCode == HttpStatusCode.BadRequest ? "InvalidValues" : "RequestFailed"));
        }
        // An empty success body becomes InvalidOperationException, shown as Error_RequestFailed.
        return await response.Content.ReadFromJsonAsync<TResponse>() ?? throw new InvalidOperationException();
    }

    private async Task ClearCache()
    {
        // Checking busy before confirm avoids a dialog whose action Run would then skip.
        if (busy || data is null || !await JS.InvokeAsync<bool>("confirm", L["ClearCacheConfirm"].Value)) return;
        await Run("cache", async () =>
        {
            data.Cache = await Post<RemoteSettingsController.ClearRequest, CacheOptions>(
                "cache/clear", new RemoteSettingsController.ClearRequest(true));
        }, "CacheCleared");
    }

    private Task ChangeLanguage() => Run("language", async () =>
    {
        await JS.InvokeVoidAsync("saveLanguage", selectedLanguage);
        // A full reload is needed so the saved language takes effect.
        Nav.NavigateTo(Nav.Uri, forceLoad: true);
    }, null);

    /// <summary>
    /// Code becomes the suffix of an "Error_" localizer key.
    /// </summary>
    private sealed class SettingsRequestException(string code) : Exception
    {
        public string Code { get; } = code;
    }

    private async Task Run(string section, Func<Task> action, string? success = "Saved")
    {
        // A call made while busy returns without touching any message.
        if (busy) return;
        busy = true;
        // "Applying" shows until the action finishes; then the success key replaces it, or it is
        // removed when success is null.
        messages[section] = (false, "Applying");
        try
        {
            await action();
            if (success is null) messages.Remove(section);
            else messages[section] = (false, success);
        }
        catch (SettingsRequestException ex) { messages[section] = (true, "Error_" + ex.Code); }
        catch { messages[section] = (true, "Error_RequestFailed"); }
        finally { busy = false; }
    }

    private RenderFragment Status(string section) => builder =>
    {
        if (!messages.TryGetValue(section, out var message)) return;
        var text = L[message.Text];
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", message.Error ? "ls-note danger" : "ls-note");
        builder.AddAttribute(2, "role", message.Error ? "alert" : "status");
        // A server code with no resource, e.g. "Error_Foo", falls back to the generic failure
        // text.
        builder.AddContent(3, text.ResourceNotFound ? L["Error_RequestFailed"].Value : text.Value);
        builder.CloseElement();
    };

    /// <summary>
    /// Binary gigabytes with up to two decimals: 1610612736 bytes gives "1.5".
    /// </summary>
    private static string Gigabytes(long bytes) => (bytes / 1024.0 / 1024 / 1024).ToString("0.##");
}
