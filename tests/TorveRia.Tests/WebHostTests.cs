/*
 * Runs the real WebStartup host on loopback over HTTPS and checks its pages, static files, SignalR
 * hubs, web sockets, sign-in and role rules. WebHostFixture builds the program's container from a
 * SettingsService with a fixed login and a free port, makes two root certificates and a leaf, and
 * starts Kestrel with that leaf; xUnit shares one fixture across the web collection. Each test
 * makes clients with their own cookie jars and signs in through the login API when it needs a
 * session. It then passes the session cookie by hand to hub and socket clients.
 */
using System.Net;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.SignalR.Client;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Prism.Ioc;
using TorveRia.Services;
using TorveRia.Web.Serices;
using TorveRia.Web.Services;

// The parts keep their container in the static ContainerLocator: test classes must not run side by side.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace TorveRia.Tests;

/// <summary>
/// The real WebStartup host on loopback, built the way WebServerService.Start builds it once the
/// licence check has passed (its own root CA, a leaf certificate, HTTPS), over the program's container.
/// </summary>
public sealed class WebHostFixture : IAsyncLifetime
{
    public const string Login = "admin", Password = "secret";
    /// <summary>
    /// A fresh folder under the temp path for each fixture, used for the settings, the certificates
    /// and any project file, and deleted on dispose.
    /// </summary>
    public string Docs { get; } = Path.Combine(Path.GetTempPath(), "torveria-web-" + Guid.NewGuid().ToString("N"));
    public IContainerExtension Container { get; private set; } = null!;
    public Uri BaseAddress { get; private set; } = null!;
    private IHost? _host;
    /// <summary>
    /// Both roots are kept so that teardown can take them out of the current user's root store.
    /// </summary>
    private X509Certificate2? _root, _oldRoot;

    public async Task InitializeAsync()
    {
        // A port that was briefly bound to find a free one and then released; Kestrel listens on
        // it and BaseAddress is built from it.
        int port = FreePort();
        SettingsService settings = new(Docs) { WebServerLogin = Login, WebServerPassword = Password, WebServerPort = port };
        Container = Program.CreateContainer(settings);
        // an older root of the same name stays trusted, as after a reinstall: chains must still find this host's root
        _oldRoot = RootCAHelper.GetOrCreate(Path.Combine(Docs, "old"));
        // Created second, in the documents folder itself; the leaf below is issued from this root,
        // not from the older one.
        _root = RootCAHelper.GetOrCreate(Docs);
        LeafCertProvider leaf = new(_root, Docs);
        // Kestrel asks the selector for a certificate on each TLS handshake, and it returns
        // whatever leaf.Current holds at that moment.
        _host = Host.CreateDefaultBuilder()
            .ConfigureWebHostDefaults(web => web
                .ConfigureKestrel(o => o.ListenLocalhost(port, l => l.UseHttps(h => h.ServerCertificateSelector = (_, _) => leaf.Current)))
                .UseStartup<WebStartup>()
                // no probes of public hosts from a test
                .ConfigureServices(s => s.AddHttpClient(InternetConnectivityService.ClientName)
                    .ConfigurePrimaryHttpMessageHandler(() => new OfflineHandler())))
            .Build();
        // StartAsync returns once the server is listening, so BaseAddress is usable as soon as
        // InitializeAsync completes.
        await _host.StartAsync();
        BaseAddress = new Uri($"https://localhost:{port}/");
    }

    public async Task DisposeAsync()
    {
        if (_host != null) await _host.StopAsync();
        _host?.Dispose();
        // Both roots are removed from the current user's root store, each only if it was created.
        using (X509Store store = new(StoreName.Root, StoreLocation.CurrentUser))
        {
            store.Open(OpenFlags.ReadWrite);
            if (_root != null) store.Remove(_root);
            if (_oldRoot != null) store.Remove(_oldRoot);
        }
        // Only IOException, such as a file still held open, is swallowed; the folder may then stay
        // behind.
        try { Directory.Delete(Docs, true); } catch (IOException) { }
    }

    /// <summary>A browser: its own cookies, no redirects followed.</summary>
    public HttpClient Client(out CookieContainer cookies)
    {
        cookies = new CookieContainer();
        // Redirects are not followed, so tests can read the Location header of a redirect
        // response.
        return new HttpClient(new HttpClientHandler { CookieContainer = cookies, AllowAutoRedirect = false }) { BaseAddress = BaseAddress };
    }

    public async Task<(HttpClient Client, CookieContainer Cookies)> SignedInAsync()
    {
        HttpClient client = Client(out CookieContainer cookies);
        // The session cookie set by a successful login, which answers 204 No Content, lands in
        // this client's own container.
        HttpResponseMessage response = await client.PostAsJsonAsync("api/auth/login", new { username = Login, password = Password });
        Assert.Equal(HttpStatusCode.NoContent, response.StatusCode);
        return (client, cookies);
    }

    /// <summary>
    /// Hub and socket clients don't use the HttpClient's container, so their requests carry this
    /// header built from it.
    /// </summary>
    public string CookieHeader(CookieContainer cookies) => cookies.GetCookieHeader(BaseAddress);

    public static int FreePort()
    {
        using TcpListener listener = new(IPAddress.Loopback, 0);
        listener.Start();
        // Port 0 lets the OS choose a port; the listener is disposed on return, so the port is
        // free again for Kestrel.
        return ((IPEndPoint)listener.LocalEndpoint).Port;
    }

    private sealed class OfflineHandler : HttpMessageHandler
    {
        /// <summary>
        /// Answers every request of the connectivity client with 503, so none of them leaves the
        /// machine.
        /// </summary>
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct) =>
            Task.FromResult(new HttpResponseMessage(HttpStatusCode.ServiceUnavailable));
    }
}

/// <summary>
/// The collection gives WebHostTests one shared fixture, built once for all of its tests.
/// </summary>
[CollectionDefinition("web")]
public sealed class WebCollection : ICollectionFixture<WebHostFixture>;

/// <summary>Pages, the trigger hub, the two sockets and the error paths of sign-in and roles.</summary>
[Collection("web")]
public sealed class WebHostTests
{
    private readonly WebHostFixture _web;

    public WebHostTests(WebHostFixture web)
    {
        _web = web;
        // xUnit makes a new instance for each test, so ContainerLocator is pointed back at the
        // shared container before every test.
        ContainerLocator.SetContainerExtension(web.Container);
    }

    [Theory]
    [InlineData("login", "Sign in")]
    [InlineData("invalid-qr", "/login")]
    [InlineData("trigger-ui", "tg-page")]
    [InlineData("projects", "ls-page")]
    [InlineData("settings", ">General<")]
    [InlineData("access", "settings-tabs")]
    [InlineData("system", "system-monitor")]
    [InlineData("redundancy", "ls-page")]
    [InlineData("diagnostics", "ls-page")]
    [InlineData("log", "ls-page")]
    [InlineData("player", "player-buttons")]
    [InlineData("calendar", "ls-page")]
    public async Task Each_page_answers_with_its_markup(string path, string marker)
    {
        // the sign-in pages are for browsers without a session
        HttpClient client = path is "login" or "invalid-qr" ? _web.Client(out _) : (await _web.SignedInAsync()).Client;

        HttpResponseMessage response = await client.GetAsync(path);
        string html = await response.Content.ReadAsStringAsync();

        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        // Each page must load the Blazor server script and also contain its own marker text.
        Assert.Contains("_framework/blazor.server.js", html);
        Assert.Contains(marker, html);
        // the page's own calls to the API (prerendered on the server) got their data
        Assert.DoesNotContain("Request failed", html);
        Assert.DoesNotContain(">Unavailable<", html);
    }

    [Fact]
    public async Task Static_assets_and_helpers_are_served()
    {
        HttpClient client = _web.Client(out _);

        Assert.Equal("pong", await client.GetStringAsync("ping"));
        Assert.Contains("\"css\"", await client.GetStringAsync("api/assets/version"));
        Assert.Contains("window.triggerGrid", await client.GetStringAsync("_content/TorveRia.Web/app.js"));
        Assert.Contains("export function show", await client.GetStringAsync("system-history.js"));
        Assert.Contains("id=\"converter6-ports\"", await client.GetStringAsync("images/device-icons.svg"));
        Assert.Contains("/previewHub", await client.GetStringAsync("__routes"));
    }

    [Fact]
    public async Task The_trigger_hub_sends_the_controls_to_a_signed_in_client()
    {
        (_, CookieContainer cookies) = await _web.SignedInAsync();
        // The cookie header carries the session into the hub's negotiation and its connection.
        await using HubConnection hub = new HubConnectionBuilder()
            .WithUrl(new Uri(_web.BaseAddress, "triggerHub"), o => o.Headers.Add("Cookie", _web.CookieHeader(cookies)))
            .Build();
        TaskCompletionSource<string> initial = new();
        // TrySetResult keeps only the first ReceiveInitial; the result is the JSON kind of the
        // controls, which must be an array.
        hub.On<System.Text.Json.JsonElement>("ReceiveInitial", controls => initial.TrySetResult(controls.ValueKind.ToString()));

        await hub.StartAsync();
        // The handler is registered before the start, so a ReceiveInitial sent in answer to
        // RequestInitial is caught.
        await hub.InvokeAsync("RequestInitial");

        Assert.Equal("Array", await initial.Task.WaitAsync(TimeSpan.FromSeconds(10)));
    }

    [Fact]
    public async Task The_media_preview_refuses_a_client_without_a_cookie()
    {
        (_, CookieContainer cookies) = await _web.SignedInAsync();
        await using HubConnection signedIn = new HubConnectionBuilder()
            .WithUrl(new Uri(_web.BaseAddress, "previewHub"), o => o.Headers.Add("Cookie", _web.CookieHeader(cookies)))
            .Build();
        // A signed-in connection succeeds first, so the refusals below come from the missing
        // cookie and not from a broken hub.
        await signedIn.StartAsync();

        await using HubConnection anonymous = new HubConnectionBuilder().WithUrl(new Uri(_web.BaseAddress, "previewHub")).Build();
        // Without a cookie the negotiation is refused, which the client reports as
        // InvalidDataException or a subtype of it.
        await Assert.ThrowsAnyAsync<InvalidDataException>(() => anonymous.StartAsync());
        using ClientWebSocket socket = new();
        await Assert.ThrowsAnyAsync<WebSocketException>(() => socket.ConnectAsync(new Uri(_web.BaseAddress.ToString().Replace("https", "wss") + "ws/preview"), CancellationToken.None));
    }

    [Fact]
    public async Task The_sockets_accept_a_signed_in_client_and_refuse_others()
    {
        (_, CookieContainer cookies) = await _web.SignedInAsync();
        // wss on the same host and port; the socket paths below are resolved against it.
        Uri ws = new(_web.BaseAddress.ToString().Replace("https", "wss"));

        using ClientWebSocket scene = new();
        scene.Options.SetRequestHeader("Cookie", _web.CookieHeader(cookies));
        await scene.ConnectAsync(new Uri(ws, "ws/scene"), CancellationToken.None);
        byte[] buffer = new byte[4096];
        // A single receive into a 4096-byte buffer is expected to hold the whole first message;
        // WaitAsync limits the wait to ten seconds.
        WebSocketReceiveResult first = await scene.ReceiveAsync(buffer, CancellationToken.None).WaitAsync(TimeSpan.FromSeconds(10));
        // the scene renderer is a stand-in that is never available
        Assert.Equal("{\"t\":\"unavailable\"}", Encoding.UTF8.GetString(buffer, 0, first.Count));

        using ClientWebSocket preview = new();
        preview.Options.SetRequestHeader("Cookie", _web.CookieHeader(cookies));
        await preview.ConnectAsync(new Uri(ws, "ws/preview"), CancellationToken.None);
        Assert.Equal(WebSocketState.Open, preview.State);

        using ClientWebSocket anonymous = new();
        // The same scene path without the cookie is refused during the handshake.
        await Assert.ThrowsAnyAsync<WebSocketException>(() => anonymous.ConnectAsync(new Uri(ws, "ws/scene"), CancellationToken.None));
    }

    [Fact]
    public async Task Without_a_cookie_the_api_answers_401_and_pages_go_to_login()
    {
        HttpClient client = _web.Client(out _);

        Assert.Equal(HttpStatusCode.Unauthorized, (await client.GetAsync("api/settings")).StatusCode);
        // A wrong password also gets 401 rather than a redirect.
        Assert.Equal(HttpStatusCode.Unauthorized, (await client.PostAsJsonAsync("api/auth/login", new { username = "admin", password = "wrong" })).StatusCode);
        // Logout without a session still answers with a redirect to /login, which is read from
        // Location because redirects are not followed.
        HttpResponseMessage page = await client.GetAsync("api/auth/logout");
        Assert.Equal("/login", page.Headers.Location?.OriginalString);
    }

    [Fact]
    public async Task A_qr_token_signs_in_until_revoked_and_a_panel_role_stays_in_panel_space()
    {
        (HttpClient admin, _) = await _web.SignedInAsync();
        // The admin creates a QR token for role 1; the asserts below show that this role is
        // limited to panel space.
        var panelQr = await (await admin.PostAsJsonAsync("api/access/qr", new { role = 1 })).Content.ReadFromJsonAsync<System.Text.Json.JsonElement>();
        string token = panelQr.GetProperty("token").GetString()!;

        HttpClient panel = _web.Client(out _);
        // A fresh client with no session signs in by the token alone and is sent to /trigger-ui.
        HttpResponseMessage login = await panel.GetAsync("api/auth/qrlogin?token=" + token);
        Assert.Equal("/trigger-ui", login.Headers.Location?.OriginalString);

        Assert.Equal(HttpStatusCode.OK, (await panel.GetAsync("api/triggers/status")).StatusCode);
        Assert.Equal(HttpStatusCode.Forbidden, (await panel.GetAsync("api/settings")).StatusCode);
        // A page outside panel space redirects to /trigger-ui, while the API answers 403 instead.
        HttpResponseMessage page = await panel.GetAsync("projects");
        Assert.Equal("/trigger-ui", page.Headers.Location?.OriginalString);

        Assert.Equal(HttpStatusCode.NoContent, (await admin.DeleteAsync("api/access/qr/" + token)).StatusCode);
        // A new client, so that no session left from the earlier token sign-in can hide the
        // revocation.
        HttpClient again = _web.Client(out _);
        Assert.Equal("/invalid-qr", (await again.GetAsync("api/auth/qrlogin?token=" + token)).Headers.Location?.OriginalString);
        // An unknown token gets the same redirect as a revoked one.
        Assert.Equal("/invalid-qr", (await again.GetAsync("api/auth/qrlogin?token=bad")).Headers.Location?.OriginalString);
    }
}
