/*
 * Drives each controller of the running web host over HTTP, through clients that the shared
 * WebHostFixture signs in. The tests share the fixture's container and documents folder. Json
 * asserts that a response succeeded and parses its body. OpenProjectAsync saves an empty project
 * under a unique name and opens it through the API, so the tests that need a project start from a
 * known file. Work that finishes in the background is awaited by polling: the project package,
 * system metrics and redundancy status.
 */
using System.IO.Compression;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Http.Json;
using System.Runtime.InteropServices;
using System.Text.Json;
using Prism.Ioc;
using TorveRia.Common;
using TorveRia.Common.Enums;
using TorveRia.Common.Interfaces;
using TorveRia.Common.Interfaces.Redundancy;
using TorveRia.Common.Redundancy;
using TorveRia.Common.Utils;
using TorveRia.Services;
using TorveRia.Services.Project;

namespace TorveRia.Tests;

/// <summary>One test a controller's job, through the running WebStartup host, signed in with the password.</summary>
[Collection("web")]
public sealed class ControllerTests
{
    private readonly WebHostFixture _web;

    public ControllerTests(WebHostFixture web)
    {
        _web = web;
        // The global locator is pointed at the fixture's container for each test, since other test
        // classes may have pointed it elsewhere.
        ContainerLocator.SetContainerExtension(web.Container);
    }

    private static async Task<JsonElement> Json(HttpResponseMessage response)
    {
        // On failure the message names the request URI and the numeric status code.
        Assert.True(response.IsSuccessStatusCode, $"{response.RequestMessage?.RequestUri}: {(int)response.StatusCode}");
        return await response.Content.ReadFromJsonAsync<JsonElement>();
    }

    /// <summary>A saved empty project in the documents folder, opened through the API.</summary>
    private async Task<string> OpenProjectAsync(HttpClient client)
    {
        // Six hex characters of a GUID keep the file names apart within the shared documents
        // folder.
        string file = Path.Combine(_web.Docs, "show-" + Guid.NewGuid().ToString("N")[..6] + ".ls");
        ICurrentLsProjectService current = _web.Container.Resolve<ICurrentLsProjectService>();
        // BeginLoad and EndLoad make an empty project current, so that SaveAsync writes it to the
        // new file.
        current.BeginLoad(new LsProject());
        current.EndLoad();
        await _web.Container.Resolve<IProjectIoService>().SaveAsync(file, new SaveOptions());
        // The API open is expected to answer 204 with no body.
        Assert.Equal(HttpStatusCode.NoContent, (await client.PostAsJsonAsync("api/projects/open", new { filename = file })).StatusCode);
        return file;
    }

    [Fact]
    public async Task Sessions_list_the_signed_in_browser_and_end_it()
    {
        (HttpClient client, _) = await _web.SignedInAsync();
        (HttpClient other, _) = await _web.SignedInAsync();

        JsonElement access = await Json(await client.GetAsync("api/access"));
        // Of the listed sessions, exactly one is marked as the current one: this client's own.
        JsonElement own = access.GetProperty("sessions").EnumerateArray().Single(s => s.GetProperty("current").GetBoolean());
        Assert.Equal(WebHostFixture.Login, own.GetProperty("user").GetString());

        // Changing the role of one's own session is refused with 400.
        Assert.Equal(HttpStatusCode.BadRequest, (await client.PostAsJsonAsync($"api/access/sessions/{own.GetProperty("id").GetString()}/role", new { role = 1 })).StatusCode);
        Assert.Equal(HttpStatusCode.OK, (await client.PostAsync("api/access/sessions/end-others", null)).StatusCode);
        // Ending the other sessions signs out the second client, whose next request gets 401.
        Assert.Equal(HttpStatusCode.Unauthorized, (await other.GetAsync("api/access")).StatusCode);
        // A QR token for role 0 is created, and its image is served as PNG.
        Assert.Equal("image/png", (await client.GetAsync($"api/access/qr/{(await Json(await client.PostAsJsonAsync("api/access/qr", new { role = 0 }))).GetProperty("token").GetString()}/image")).Content.Headers.ContentType?.MediaType);
    }

    [Fact]
    public async Task Settings_save_and_read_back_with_theme_and_language()
    {
        (HttpClient client, _) = await _web.SignedInAsync();

        JsonElement settings = await Json(await client.GetAsync("api/settings"));
        // The whole settings object is sent back as a dictionary, so only showFPS differs from
        // what was read.
        Dictionary<string, object?> changed = settings.Deserialize<Dictionary<string, object?>>()!;
        changed["showFPS"] = true;
        Assert.Equal(HttpStatusCode.NoContent, (await client.PostAsJsonAsync("api/settings", changed)).StatusCode);
        Assert.True((await Json(await client.GetAsync("api/settings"))).GetProperty("showFPS").GetBoolean());

        Assert.Equal(HttpStatusCode.NoContent, (await client.PostAsJsonAsync("api/settings/theme", new { darkTheme = false })).StatusCode);
        // The theme is read back through another client from the fixture, not the signed-in one.
        Assert.False((await Json(await _web.Client(out _).GetAsync("api/settings/theme"))).GetProperty("darkTheme").GetBoolean());
        Assert.Equal(HttpStatusCode.BadRequest, (await client.PostAsJsonAsync("api/settings/language", new { culture = "xx-YY" })).StatusCode);
        HttpResponseMessage language = await client.PostAsJsonAsync("api/settings/language", new { culture = "en" });
        // An accepted culture is stored in ASP.NET Core's culture cookie.
        Assert.Contains(".AspNetCore.Culture", string.Join(";", language.Headers.GetValues("Set-Cookie")));
        Assert.True((await Json(await client.GetAsync("api/settings/remote"))).ValueKind == JsonValueKind.Object);
    }

    [Fact]
    public async Task Projects_open_save_back_up_and_package()
    {
        (HttpClient client, _) = await _web.SignedInAsync();
        string file = await OpenProjectAsync(client);

        Assert.Equal(file, (await Json(await client.GetAsync("api/projects/current"))).GetProperty("filename").GetString());
        // The raw JSON escapes each backslash, so doubled backslashes are collapsed before the
        // path is searched for.
        Assert.Contains(file, (await client.GetStringAsync("api/projects/recent")).Replace("\\\\", "\\"));
        Assert.Equal(file, (await Json(await client.PostAsync("api/projects/save", null))).GetProperty("filename").GetString());
        string backup = (await Json(await client.PostAsync("api/projects/backup", null))).GetProperty("filename").GetString()!;
        Assert.True(File.Exists(backup) && ProjectBackups.IsBackupFile(backup));

        // Packaging runs in the background: a token comes back, and its status is polled up to 100
        // times at 100 ms while it stays "pending".
        string token = (await Json(await client.PostAsJsonAsync("api/projects/package", new { collect = true }))).GetProperty("token").GetString()!;
        string state = "pending";
        for (int i = 0; i < 100 && state == "pending"; i++, await Task.Delay(100))
            state = (await Json(await client.GetAsync($"api/projects/package/{token}/status"))).GetProperty("state").GetString()!;
        Assert.Equal("ready", state);
        byte[] package = await client.GetByteArrayAsync($"api/projects/package/{token}");
        // The package holds the project file at its root, under its own name.
        Assert.Contains(new ZipArchive(new MemoryStream(package)).Entries, e => e.FullName == Path.GetFileName(file));
        // the backup and the package are copies: the project stays in its file, at the head of the recent list
        Assert.Equal(file, (await Json(await client.GetAsync("api/projects/current"))).GetProperty("filename").GetString());
        Assert.Equal(file, (await Json(await client.GetAsync("api/projects/recent")))[0].GetProperty("filename").GetString());

        // An upload whose name is not a .ls file is refused with 400.
        HttpResponseMessage bad = await client.PostAsync("api/projects/upload?name=notes.txt", new ByteArrayContent([1, 2, 3]));
        Assert.Equal(HttpStatusCode.BadRequest, bad.StatusCode);
        HttpResponseMessage upload = await client.PostAsync("api/projects/upload?name=copy.ls", new ByteArrayContent(File.ReadAllBytes(file)));
        Assert.EndsWith("copy.ls", (await Json(upload)).GetProperty("filename").GetString());
    }

    [Fact]
    public async Task Compositions_groups_and_the_trigger_board_answer_for_an_open_project()
    {
        (HttpClient client, _) = await _web.SignedInAsync();
        await OpenProjectAsync(client);

        Assert.Empty((await Json(await client.GetAsync("api/compositions"))).EnumerateArray());
        JsonElement current = await Json(await client.GetAsync("api/compositions/current"));
        // With nothing playing, the current composition answers id 0, an empty header and 0
        // elapsed.
        Assert.Equal((0, "", 0d), (current.GetProperty("id").GetInt32(), current.GetProperty("header").GetString(), current.GetProperty("elapsed").GetDouble()));
        // An unknown composition id gives 404, and stopping with nothing playing still answers
        // 204.
        Assert.Equal(HttpStatusCode.NotFound, (await client.PostAsync("api/compositions/play/987654", null)).StatusCode);
        Assert.Equal(HttpStatusCode.NoContent, (await client.PostAsync("api/compositions/stop", null)).StatusCode);

        // An empty project has a single target, the ungrouped one, with no fixtures.
        JsonElement ungrouped = Assert.Single((await Json(await client.GetAsync("api/groups"))).GetProperty("targets").EnumerateArray());
        Assert.True(ungrouped.GetProperty("isUngrouped").GetBoolean());
        Assert.Equal(0, ungrouped.GetProperty("fixtureCount").GetInt32());
        Assert.True((await Json(await client.GetAsync("api/triggers/board"))).GetProperty("projectOpen").GetBoolean());
        Assert.True((await Json(await client.GetAsync("api/triggers/status"))).GetProperty("projectOpen").GetBoolean());
        Assert.Empty((await Json(await client.GetAsync("api/triggers"))).EnumerateArray());
    }

    [Fact]
    public async Task The_panels_master_dial_at_128_is_kept_as_128()
    {
        (HttpClient client, _) = await _web.SignedInAsync();
        Assert.Equal(HttpStatusCode.NoContent, (await client.PostAsJsonAsync("api/triggers/master", new { value = 128 })).StatusCode);
        // The value is read back as 128 unchanged.
        Assert.Equal(128, (await Json(await client.GetAsync("api/triggers/status"))).GetProperty("master").GetDouble());
    }

    [Fact]
    public async Task Calendar_events_are_created_listed_on_the_timeline_and_deleted()
    {
        (HttpClient client, _) = await _web.SignedInAsync();
        await OpenProjectAsync(client);
        string today = DateTime.Today.ToString("yyyy-MM-dd");
        object form = new { title = "Evening", kind = "scene", targetId = 0, startTime = "18:00", endTime = "22:00", repeat = "daily", fromDate = today, end = "never", priority = 1 };

        // An unknown repeat value is refused with 400.
        Assert.Equal(HttpStatusCode.BadRequest, (await client.PostAsJsonAsync("api/calendar/events", new { title = "x", repeat = "sometimes", fromDate = today })).StatusCode);
        string key = (await Json(await client.PostAsJsonAsync("api/calendar/events", form))).GetProperty("key").GetString()!;

        JsonElement events = await Json(await client.GetAsync("api/calendar/events"));
        Assert.Equal("Evening", events.EnumerateArray().Single(e => e.GetProperty("key").GetString() == key).GetProperty("title").GetString());
        JsonElement timeline = await Json(await client.GetAsync($"api/calendar/timeline?from={today}&to={DateTime.Today.AddDays(2):yyyy-MM-dd}"));
        // A daily event across today through today+2, both days included, gives 3 occurrences.
        Assert.Equal(3, timeline.EnumerateArray().Count(p => p.GetProperty("key").GetString() == key));
        Assert.Equal(HttpStatusCode.NoContent, (await client.PostAsync("api/calendar/start", null)).StatusCode);
        Assert.Equal("run", (await Json(await client.GetAsync("api/calendar/status"))).GetProperty("runState").GetString());
        Assert.Equal(HttpStatusCode.NoContent, (await client.PostAsync("api/calendar/stop", null)).StatusCode);
        // The key is escaped so it can be used as a path segment.
        Assert.Equal(HttpStatusCode.NoContent, (await client.DeleteAsync($"api/calendar/events/{Uri.EscapeDataString(key)}")).StatusCode);
    }

    [Fact]
    public async Task Diagnostics_log_and_system_report_the_machine()
    {
        (HttpClient client, _) = await _web.SignedInAsync();
        string log = AppLogFile.PathIn(_web.Docs);
        Directory.CreateDirectory(Path.GetDirectoryName(log)!);
        // One log line is written, so the log's total below is 1 until the log is cleared.
        File.WriteAllText(log, "2026-01-01 10:00:00.0000|INFO|Web server: started\n");

        // device diagnostics has not been set going here: its empty snapshot
        JsonElement engine = (await Json(await client.GetAsync("api/diagnostics/status"))).GetProperty("engine");
        // Device diagnostics was never started here, so running is false and every reason and
        // error is empty.
        Assert.Equal((false, "", "", ""), (engine.GetProperty("running").GetBoolean(), engine.GetProperty("suppressedReason").GetString(),
            engine.GetProperty("pollError").GetString(), engine.GetProperty("listenerError").GetString()));
        Assert.Equal(0, (await Json(await client.GetAsync("api/diagnostics/summary"))).GetProperty("total").GetInt32());
        // The names must match all non-loopback interfaces, in the order the OS lists them.
        Assert.Equal(NetworkInterface.GetAllNetworkInterfaces().Where(n => n.NetworkInterfaceType != NetworkInterfaceType.Loopback).Select(n => n.Name),
            (await Json(await client.GetAsync("api/diagnostics/nics"))).EnumerateArray().Select(n => n.GetProperty("name").GetString()));
        Assert.Equal(1, (await Json(await client.GetAsync("api/log"))).GetProperty("total").GetInt32());
        Assert.Equal(HttpStatusCode.NoContent, (await client.PostAsync("api/log/clear", null)).StatusCode);
        Assert.Equal(0, (await Json(await client.GetAsync("api/log"))).GetProperty("total").GetInt32());

        HttpResponseMessage metrics = await client.GetAsync("api/system/metrics");
        // Metrics answer 503 until data is available; the request is retried up to 30 times at 200
        // ms.
        for (int i = 0; i < 30 && metrics.StatusCode == HttpStatusCode.ServiceUnavailable; i++, await Task.Delay(200))
            metrics = await client.GetAsync("api/system/metrics");
        Assert.True((await Json(metrics)).GetProperty("memoryTotalBytes").GetInt64() > 0);
        JsonElement info = await Json(await client.GetAsync("api/system/info"));
        // The windowsVersion field carries the runtime's OS description, and the licence key is
        // empty without a licence.
        Assert.Equal((RuntimeInformation.OSDescription, ""), (info.GetProperty("windowsVersion").GetString(), info.GetProperty("licenseKey").GetString()));
        JsonElement history = await Json(await client.GetAsync("api/system/history?metric=0&hours=1"));
        // With hours=1, the window from "from" to "to" spans 3600 seconds; metric 9 is refused
        // with 400.
        Assert.Equal(3600, history.GetProperty("to").GetInt64() - history.GetProperty("from").GetInt64());
        Assert.Equal(HttpStatusCode.BadRequest, (await client.GetAsync("api/system/history?metric=9")).StatusCode);
    }

    /// <summary>
    /// Polls the status up to 100 times at 100 ms until the predicate holds. Assert.Fail throws, so
    /// the return after it is there only for the compiler.
    /// </summary>
    private static async Task<JsonElement> RedundancyStatusAsync(HttpClient client, Func<JsonElement, bool> until)
    {
        JsonElement status = default;
        for (int i = 0; i < 100; i++, await Task.Delay(100))
            if (until(status = await Json(await client.GetAsync("api/redundancy/status")))) return status;
        Assert.Fail("redundancy status never reached: " + status);
        return status;
    }

    /// <summary>
    /// Gives -1 when the node is not an object, for example when no peer is known.
    /// </summary>
    private static int State(JsonElement node) => node.ValueKind == JsonValueKind.Object ? node.GetProperty("state").GetInt32() : -1;

    [Fact]
    public async Task Redundancy_pairs_with_a_backup_on_loopback_and_hands_the_air_over()
    {
        (HttpClient client, _) = await _web.SignedInAsync();
        string file = await OpenProjectAsync(client);
        // The port that the primary and the backup use for redundancy traffic.
        int port = WebHostFixture.FreePort();
        ((RedundancyService)_web.Container.Resolve<IRedundancyService>()).LocalAddress = IPAddress.Loopback;
        using RedundancyService backup = new(new SettingsService(Path.Combine(_web.Docs, "backup")),
            _web.Container.Resolve<ICurrentLsProjectService>(), (IArtNetEngine)_web.Container.Resolve(typeof(ArtNetEngine)))
        { LocalAddress = IPAddress.Parse("127.0.0.2") };
        Assert.Null(backup.Apply(new RedundancySettings
        { Enabled = true, Role = RedundancyRole.Backup, PeerAddress = "127.0.0.1", Port = port, SharedKey = "k", HeartbeatMs = 100, FailoverMs = 1000 }));
        // The primary's settings are sent through the API with the same port and key, and role 1.
        object primary = new { enabled = true, role = 1, peerAddress = "127.0.0.2", port, sharedKey = "k", heartbeatMs = 100, failoverMs = 1000 };

        // An empty peer address is refused with 400.
        Assert.Equal(HttpStatusCode.BadRequest, (await client.PostAsJsonAsync("api/redundancy/settings", new { enabled = true, role = 1, peerAddress = "" })).StatusCode);
        Assert.Equal("127.0.0.2", (await Json(await client.PostAsJsonAsync("api/redundancy/settings", primary))).GetProperty("peerAddress").GetString());
        // The test waits until the peer is online and the local and peer states read 2 and 3.
        await RedundancyStatusAsync(client, s => s.GetProperty("peerOnline").GetBoolean() && State(s.GetProperty("local")) == 2 && State(s.GetProperty("peer")) == 3);

        // with media the project goes over as the package the web download collects
        string zip = Path.GetFileNameWithoutExtension(file) + ".zip";
        Assert.Equal(HttpStatusCode.NoContent, (await client.PostAsync("api/redundancy/send-project?media=true", null)).StatusCode);
        // The transfer is done when phase 3 is reached with the zip's file name.
        await RedundancyStatusAsync(client, s => s.GetProperty("transfer").GetProperty("phase").GetInt32() == 3 && s.GetProperty("transfer").GetProperty("fileName").GetString() == zip);
        // The backup logs its receipt on its own; the test waits up to 5 s for that event.
        for (int i = 0; i < 50 && !backup.Status().Events.Any(e => e.Detail == "received " + zip); i++) await Task.Delay(100);
        // The zip the backup received holds the project file.
        using (ZipArchive received = ZipFile.OpenRead(Path.Combine(backup.ReceivedFolder, zip)))
            Assert.Contains(received.Entries, e => e.FullName == Path.GetFileName(file));

        Assert.Equal(HttpStatusCode.NoContent, (await client.PostAsync("api/redundancy/release", null)).StatusCode);
        // After the release the two states swap: the local state reads 3 and the peer's reads 2.
        JsonElement released = await RedundancyStatusAsync(client, s => State(s.GetProperty("local")) == 3 && State(s.GetProperty("peer")) == 2);
        Assert.Contains(released.GetProperty("events").EnumerateArray(), e => e.GetProperty("detail").GetString() == "standby:released-manually");

        await Json(await client.PostAsJsonAsync("api/redundancy/settings", new { enabled = false, role = 1, peerAddress = "127.0.0.2" }));
        // Once redundancy is disabled, a takeover is refused with 400.
        Assert.Equal(HttpStatusCode.BadRequest, (await client.PostAsync("api/redundancy/takeover", null)).StatusCode);
    }
}
