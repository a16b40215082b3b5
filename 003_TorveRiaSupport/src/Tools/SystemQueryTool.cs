/*
 * Builds a read-only diagnostic snapshot of a Windows machine as JSON. The snapshot is split into
 * named sections, and each section is gathered by its own private method from .NET APIs, the
 * registry, WMI or the output of a command-line utility. InvokeAsync checks the requested kind and
 * sends it, or every kind in turn for "all", through QueryAsync. QueryAsync turns any failure
 * except cancellation into an error object, so one failed section does not lose the others. ToText
 * renders any result as indented JSON.
 */
using System.Diagnostics;
using System.Globalization;
using System.Management;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.Win32;
using TorveRia.Common.Interfaces.Remote;
using TorveRia.Support.Core;

namespace TorveRia.Support.Tools;

/// <summary>
/// Read-only snapshot of the machine — the same questions a support agent asks over the phone
/// ("the stream stopped a minute ago, what's going on"), answered in one call instead of six. Nothing
/// here changes anything, probes nothing on the network and downloads nothing: registry, WMI and
/// standard .NET/utility outputs with caps. Sections are independent enough that one failing (no
/// admin, no firewall service) must not lose the rest. Utility calls run with timeouts and output caps.
/// </summary>
public sealed class SystemQueryTool : IRemoteTool
{
    /// <summary>
    /// The order here sets the key order of an "all" result, and InvokeAsync and the schema text
    /// use this list to decide which kinds are valid.
    /// </summary>
    public static readonly string[] Kinds = ["os", "network", "gpu", "eventlog", "processes", "redist",
                                             "firewall", "power", "disk"];
    /// <summary>
    /// Each external utility call (route, wevtutil, netsh, powercfg) gets its own 30-second limit,
    /// so "all" can wait on several of them one after another.
    /// </summary>
    private static readonly TimeSpan CommandTimeout = TimeSpan.FromSeconds(30);
    private const int MaxOutput = 48 * 1024;
    // Known DMX transmitters the agent contrasts against LightStream when DMX "doesn't come out".
    private static readonly string[] KnownDmxSenders = ["madrix", "resolume", "grandma", "onpc",
        "dmxworkshop", "lightjams", "qlc", "artnetominator", "jinx", "xlights", "touchdesigner",
        "chamsys", "lightkey", "daslight"];

    public string Name => "system.query";
    public string Description =>
        "Сведения о системе по роду запроса (kind): os · network (адаптеры, адреса, шлюзы, таблица маршрутов) · " +
        "gpu (WMI: имя, драйвер, дата) · eventlog (ошибки .NET Runtime/Application Error/WER за 7 дней, где " +
        "упомянут LightStream) · processes (топ по памяти) · redist (VC++ и .NET Desktop рантаймы) · firewall " +
        "(правила, где упомянут LightStream) · power (схема питания) · disk · all.";
    public string Scope => "system";
    public RemoteAccessLevel Level => RemoteAccessLevel.ObserveSevere;
    /// <summary>
    /// Only "kind" is required, and its description lists every entry of Kinds plus "all".
    /// </summary>
    public JsonObject Schema => JsonOut.SchemaRequired(["kind"],
        ("kind", "string", "один из: " + string.Join(", ", Kinds) + ", all"));
    /// <summary>
    /// Returns an empty string, so no extra consent detail depends on the arguments.
    /// </summary>
    public string ConsentDetails(JsonElement args) => "";

    public async Task<RemoteToolResult> InvokeAsync(JsonElement args, RemoteToolContext ctx, CancellationToken ct)
    {
        // A missing kind defaults to "os", and trimming and lower-casing make " Network " the same
        // as "network".
        var kind = JsonOut.Str(args, "kind", "os").Trim().ToLowerInvariant();
        if (kind == "all")
        {
            var all = new JsonObject();
            // Sections run one at a time, and a failing one stores {"error": message} under its
            // key instead of stopping the loop.
            foreach (var k in Kinds) all[k] = await QueryAsync(k, ct);
            return RemoteToolResult.Json(all);
        }
        // An unknown kind throws here, before QueryAsync, so the caller gets an exception and not
        // an error object.
        if (!Kinds.Contains(kind)) throw new InvalidOperationException("kind: " + string.Join(", ", Kinds) + ", all");
        return RemoteToolResult.Json(new JsonObject { [kind] = await QueryAsync(kind, ct) });
    }

    public static async Task<JsonNode> QueryAsync(string kind, CancellationToken ct)
    {
        try
        {
            return kind switch
            {
                "os" => Os(),
                "network" => await NetworkAsync(ct),
                "gpu" => Gpu(),
                "eventlog" => await EventLogAsync(ct),
                "processes" => Processes(),
                "redist" => Redist(),
                "firewall" => await FirewallAsync(ct),
                "power" => await PowerAsync(ct),
                "disk" => Disk(),
                _ => throw new InvalidOperationException("неизвестный kind")
            };
        }
        catch (OperationCanceledException) { throw; }
        catch (Exception e) { return new JsonObject { ["error"] = e.Message }; }
    }

    private static JsonObject Os()
    {
        var gc = GC.GetGCMemoryInfo();
        var o = new JsonObject
        {
            ["description"] = RuntimeInformation.OSDescription,
            ["version"] = Environment.OSVersion.VersionString,
            ["is64Bit"] = Environment.Is64BitOperatingSystem,
            ["machine"] = Environment.MachineName,
            ["user"] = Environment.UserName,
            ["cpuCount"] = Environment.ProcessorCount,
            ["totalMemoryMb"] = gc.TotalAvailableMemoryBytes / 1024 / 1024,
            ["uptimeHours"] = Math.Round(Environment.TickCount64 / 3_600_000.0, 1),
            ["culture"] = CultureInfo.CurrentCulture.Name,
            ["uiCulture"] = CultureInfo.CurrentUICulture.Name,
            ["timeZone"] = TimeZoneInfo.Local.Id,
            ["localTime"] = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss zzz"),
        };
        try
        {
            // The registry and WMI parts are each wrapped separately, so a denied or missing key
            // still leaves the basic fields above.
            using var cv = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion");
            o["productName"] = cv?.GetValue("ProductName")?.ToString();
            o["displayVersion"] = cv?.GetValue("DisplayVersion")?.ToString();
            // If the key cannot be opened, both values are null and this yields just ".".
            o["build"] = $"{cv?.GetValue("CurrentBuild")}.{cv?.GetValue("UBR")}";
        }
        catch { /* ignore */ }
        try
        {
            using var s = new ManagementObjectSearcher("SELECT Name, NumberOfCores FROM Win32_Processor");
            // Only the first processor reported is recorded, and the loop breaks after it.
            foreach (ManagementBaseObject p in s.Get())
            {
                o["cpu"] = p["Name"]?.ToString()?.Trim();
                break;
            }
        }
        catch { /* ignore */ }
        return o;
    }

    private static async Task<JsonObject> NetworkAsync(CancellationToken ct)
    {
        var adapters = new JsonArray();
        foreach (var nic in NetworkInterface.GetAllNetworkInterfaces())
        {
            var a = new JsonObject
            {
                ["name"] = nic.Name,
                ["description"] = nic.Description,
                ["type"] = nic.NetworkInterfaceType.ToString(),
                ["status"] = nic.OperationalStatus.ToString(),
                ["mac"] = nic.GetPhysicalAddress().ToString(),
                ["speedMbps"] = nic.Speed > 0 ? nic.Speed / 1_000_000 : null,
            };
            try
            {
                var props = nic.GetIPProperties();
                var ips = new JsonArray();
                foreach (var u in props.UnicastAddresses.Where(u => u.Address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork))
                    ips.Add($"{u.Address}/{u.PrefixLength} ({u.DuplicateAddressDetectionState})");
                a["ipv4"] = ips;
                a["gateways"] = JsonOut.Arr(props.GatewayAddresses.Select(g => g.Address.ToString()));
                a["dns"] = JsonOut.Arr(props.DnsAddresses.Select(d => d.ToString()));
                a["dhcp"] = JsonOut.Arr(props.DhcpServerAddresses.Select(d => d.ToString()));
            }
            catch { /* ignore */ }
            adapters.Add(a);
        }
        // The IPv4 route table is returned as raw text, with 16 KiB passed as the output limit.
        var route = await ProcessRunner.RunOemAsync("route", "print -4", CommandTimeout, 16 * 1024, ct);
        return new JsonObject { ["adapters"] = adapters, ["routes"] = route.Output };
    }

    private static JsonArray Gpu()
    {
        var arr = new JsonArray();
        using var s = new ManagementObjectSearcher(
            "SELECT Name, DriverVersion, DriverDate, AdapterRAM, VideoProcessor, Status, CurrentHorizontalResolution, CurrentVerticalResolution, CurrentRefreshRate FROM Win32_VideoController");
        foreach (ManagementBaseObject v in s.Get())
        {
            arr.Add(new JsonObject
            {
                ["name"] = v["Name"]?.ToString(),
                ["driverVersion"] = v["DriverVersion"]?.ToString(),
                ["driverDate"] = v["DriverDate"]?.ToString() is { Length: >= 8 } d ? $"{d[..4]}-{d[4..6]}-{d[6..8]}" : null,
                ["adapterRamMb"] = v["AdapterRAM"] is uint ram ? ram / 1024 / 1024 : null,
                ["processor"] = v["VideoProcessor"]?.ToString(),
                ["status"] = v["Status"]?.ToString(),
                ["mode"] = $"{v["CurrentHorizontalResolution"]}x{v["CurrentVerticalResolution"]}@{v["CurrentRefreshRate"]}",
            });
        }
        return arr;
    }

    private static async Task<JsonObject> EventLogAsync(CancellationToken ct)
    {
        // wevtutil defaults to XML; ask for text and keep whatever output it produced, even on a non-zero exit.
        var r = await ProcessRunner.RunOemAsync("wevtutil",
            @"qe Application /q:""*[System[(Provider[@Name='.NET Runtime'] or Provider[@Name='Application Error'] or Provider[@Name='Windows Error Reporting'] or Provider[@Name='Application Hang']) and TimeCreated[timediff(@SystemTime) <= 604800000]]]"" /c:60 /f:text /rd:true",
            CommandTimeout, 512 * 1024, ct);
        // The text format starts each event with "Event[", so splitting on that marker and adding
        // it back gives one string per event. Only events that mention LightStream are kept, at
        // most 20, each cut to 3000 characters.
        var events = r.Output.Split("Event[", StringSplitOptions.RemoveEmptyEntries)
            .Where(e => e.Contains("LightStream", StringComparison.OrdinalIgnoreCase))
            .Select(e => JsonOut.Cap("Event[" + e.Trim(), 3000)).Take(20).ToList();
        return new JsonObject
        {
            ["days"] = 7,
            ["matched"] = events.Count,
            ["events"] = JsonOut.Arr(events),
            ["note"] = r.ExitCode != 0 ? JsonOut.Cap(r.Error, 500) : null,
        };
    }

    private static JsonObject Processes()
    {
        var procs = Process.GetProcesses();
        // Processes whose memory cannot be read count as 0 and sink to the end. The working set is
        // read a second time for output, so the shown value can differ from the one used for
        // sorting.
        var top = procs.OrderByDescending(p => SafeWs(p)).Take(40)
            .Select(p => new JsonObject { ["name"] = p.ProcessName, ["pid"] = p.Id,
                                          ["workingSetMb"] = SafeWs(p) / 1024 / 1024 });
        // A case-insensitive substring match against KnownDmxSenders, so a name like "MADRIX5"
        // counts, with repeated names reported once.
        var dmx = procs.Where(p => KnownDmxSenders.Any(k => p.ProcessName.Contains(k, StringComparison.OrdinalIgnoreCase)))
                       .Select(p => p.ProcessName).Distinct();
        var showips = procs.Where(p => p.ProcessName.Contains("LightStream", StringComparison.OrdinalIgnoreCase))
                           .Select(p => $"{p.ProcessName} pid {p.Id}");
        return new JsonObject
        {
            ["total"] = procs.Length,
            ["topByMemory"] = new JsonArray(top.ToArray()),
            ["otherDmxSoftware"] = JsonOut.Arr(dmx),
            ["lightStreamProcesses"] = JsonOut.Arr(showips),
        };
    }

    /// <summary>
    /// Returns 0 instead of throwing when the process has exited or denies access, which keeps the
    /// sort and projection in Processes from failing.
    /// </summary>
    private static long SafeWs(Process p) { try { return p.WorkingSet64; } catch { return 0; } }

    private static JsonObject Redist()
    {
        var o = new JsonObject();
        // VC++ 2015-2022 redist x64 — the dependency LightStream needs and no NuGet fixes.
        try
        {
            using var vc = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\VisualStudio\14.0\VC\Runtimes\x64");
            // A missing key gives null, and a read failure stores the exception message in the
            // same slot.
            o["vcRuntimeX64"] = vc == null ? null : new JsonObject
            {
                ["installed"] = vc.GetValue("Installed")?.ToString(),
                ["version"] = vc.GetValue("Version")?.ToString(),
            };
        }
        catch (Exception e) { o["vcRuntimeX64"] = e.Message; }
        // Installed shared frameworks (dotnet host layout).
        var shared = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "dotnet", "shared");
        foreach (var fw in new[] { "Microsoft.NETCore.App", "Microsoft.WindowsDesktop.App", "Microsoft.AspNetCore.App" })
        {
            var dir = Path.Combine(shared, fw);
            // Each subfolder name under a framework folder is an installed version, and a missing
            // framework folder gives an empty array.
            o[fw] = Directory.Exists(dir)
                ? JsonOut.Arr(Directory.GetDirectories(dir).Select(Path.GetFileName).Where(n => n != null))
                : new JsonArray();
        }
        return o;
    }

    private static async Task<JsonObject> FirewallAsync(CancellationToken ct)
    {
        var r = await ProcessRunner.RunOemAsync("netsh",
            "advfirewall firewall show rule name=all verbose", CommandTimeout, 4 * 1024 * 1024, ct);
        // Full output is far too big; pick the records that mention LightStream by block.
        var blocks = r.Output.Replace("\r\n", "\n").Split("\n\n", StringSplitOptions.RemoveEmptyEntries)
            .Where(b => b.Contains("lightstream", StringComparison.OrdinalIgnoreCase))
            .Select(b => b.Trim()).Take(30).ToList();
        // Profile state comes from a second, smaller call whose exit code is not checked, so only
        // its trimmed text is returned.
        var prof = await ProcessRunner.RunOemAsync("netsh", "advfirewall show allprofiles state", CommandTimeout, 8 * 1024, ct);
        return new JsonObject
        {
            ["profiles"] = prof.Output.Trim(),
            ["lightStreamRules"] = JsonOut.Arr(blocks),
            ["note"] = r.ExitCode != 0 ? JsonOut.Cap(r.Error, 500) : null,
        };
    }

    private static async Task<JsonObject> PowerAsync(CancellationToken ct)
    {
        var r = await ProcessRunner.RunOemAsync("powercfg", "/getactivescheme", CommandTimeout, 4 * 1024, ct);
        // The utility's text is returned trimmed and is not parsed.
        return new JsonObject { ["activeScheme"] = r.Output.Trim() };
    }

    private static JsonArray Disk()
    {
        var arr = new JsonArray();
        // Only fixed drives are listed, and a drive that throws while being read, such as one that
        // is not ready, is skipped and not reported.
        foreach (var d in DriveInfo.GetDrives().Where(d => d.DriveType == DriveType.Fixed))
        {
            try
            {
                arr.Add(new JsonObject
                {
                    ["name"] = d.Name, ["format"] = d.DriveFormat,
                    ["totalGb"] = Math.Round(d.TotalSize / 1e9, 1),
                    ["freeGb"] = Math.Round(d.AvailableFreeSpace / 1e9, 1),
                });
            }
            catch { /* ignore */ }
        }
        return arr;
    }

    /// <summary>
    /// Copies the shared JsonOut options with indentation switched on, so the shared instance is
    /// not changed.
    /// </summary>
    public static string ToText(JsonNode node) => node.ToJsonString(new JsonSerializerOptions(JsonOut.Options) { WriteIndented = true });
}
