/*
 * Three read-only remote tools that each return one JSON object through RemoteToolResult.Json: a
 * static summary of the program and machine (app.info), a live snapshot of process, render,
 * project and Art-Net output state (app.state), and a timed passive listen on the Art-Net port
 * (artnet.listen). Optional lookups sit in their own try blocks, so a missing service or a
 * throwing engine drops that key instead of failing the call. The static helpers LastMinute,
 * StatusName, ListenAsync and Report build parts of the reply and are public.
 */
using System.Diagnostics;
using System.Text.Json;
using System.Text.Json.Nodes;
using TorveRia.Common.Interfaces.Remote;
using TorveRia.Support.ArtNet;
using TorveRia.Support.Core;
using NorraNia;
using NorraNia.Global;
using NorraNia.Properties;

namespace TorveRia.Support.Tools;

/// <summary>Сводка о программе и машине: версия/сборка, ОС, пути, переменные окружения.</summary>
public sealed class AppInfoTool : IRemoteTool
{
    public string Name => "app.info";
    public string Description => "Версия и канал сборки, ОС, машина, время работы, сводка лицензии (без ключа), пути логов и настроек, переменные окружения LS_*.";
    public string Scope => "system";
    public RemoteAccessLevel Level => RemoteAccessLevel.Read;
    public JsonObject Schema => JsonOut.Schema();
    public string ConsentDetails(JsonElement args) => "";

    public Task<RemoteToolResult> InvokeAsync(JsonElement args, RemoteToolContext ctx, CancellationToken ct)
    {
        // Starts from the object RemoteClientInfo.Build returns and adds process, path and runtime
        // fields to it.
        var j = RemoteClientInfo.Build(ctx.Services);
        var process = Process.GetCurrentProcess();
        // MainModule can be null, and then exe is written as a JSON null.
        j["exe"] = process.MainModule?.FileName;
        // The start time is local time with no offset, while localTime below carries the zone
        // offset through "zzz".
        j["startedAt"] = process.StartTime.ToString("yyyy-MM-dd HH:mm:ss");
        j["programDocs"] = RemotePaths.ProgramDocs();
        j["logsDir"] = RemotePaths.LogsDir();
        j["userConfig"] = UserConfigPath();
        j["dotnet"] = System.Runtime.InteropServices.RuntimeInformation.FrameworkDescription;
        j["osVersion"] = Environment.OSVersion.VersionString;
        j["cpuCount"] = Environment.ProcessorCount;
        j["is64Bit"] = Environment.Is64BitProcess;
        j["timeZone"] = TimeZoneInfo.Local.Id;
        j["localTime"] = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss zzz");

        try
        {
            // If Instance is null the key is stored as null. An exception leaves the key out
            // entirely.
            j["isNewInstance"] = LSEngine.Instance?.IsNewInstance;
        }
        catch (Exception) { }

        try
        {
            var info = ctx.Resolve<Common.Interfaces.ISystemInfoService>();
            if (info is not null) j["programName"] = info.ProgramName;
        }
        catch (Exception) { }

        var env = new JsonObject();
        // GetEnvironmentVariables returns a non-generic dictionary, so entries arrive as
        // DictionaryEntry. The prefix test ignores case, so "ls_debug" is kept too, and a null key
        // becomes "" and never matches.
        foreach (System.Collections.DictionaryEntry kv in Environment.GetEnvironmentVariables())
        {
            var key = kv.Key?.ToString() ?? "";
            if (key.StartsWith("LS_", StringComparison.OrdinalIgnoreCase))
                env[key] = kv.Value?.ToString();
        }
        j["envLs"] = env;

        return Task.FromResult(RemoteToolResult.Json(j));
    }

    /// <summary>
    /// Any exception from the upgrader gives null, so app.info still succeeds.
    /// </summary>
    public static string? UserConfigPath()
    {
        try { return UserSettingsUpgrader.CurrentUserConfigPath(); }
        catch (Exception) { return null; }
    }
}

/// <summary>Живое состояние: Art-Net, выходной адаптер, FPS рендера, память процесса, открытый проект.</summary>
public sealed class AppStateTool : IRemoteTool
{
    public string Name => "app.state";
    public string Description => "Живое состояние приложения: движок Art-Net (статус, тики/с против цели, пропуски, датаграммы и байты за последнюю минуту), выходной адаптер, FPS рендера, память и потоки процесса, открытый проект.";
    public string Scope => "state";
    public RemoteAccessLevel Level => RemoteAccessLevel.Read;
    public JsonObject Schema => JsonOut.Schema();
    public string ConsentDetails(JsonElement args) => "";

    public Task<RemoteToolResult> InvokeAsync(JsonElement args, RemoteToolContext ctx, CancellationToken ct)
    {
        var j = new JsonObject();

        // Sizes use integer division and are truncated, e.g. 1,572,864,000 bytes / 1024 / 1024 =
        // 1500 MB.
        var p = Process.GetCurrentProcess();
        j["process"] = new JsonObject
        {
            ["workingSetMb"] = p.WorkingSet64 / 1024 / 1024,
            ["privateMb"] = p.PrivateMemorySize64 / 1024 / 1024,
            ["managedMb"] = GC.GetTotalMemory(false) / 1024 / 1024,
            ["threads"] = p.Threads.Count,
            ["handles"] = p.HandleCount,
            ["uptimeMin"] = (int)(DateTime.Now - p.StartTime).TotalMinutes
        };

        try
        {
            var info = ctx.Resolve<Common.Interfaces.ISystemInfoService>();
            if (info is not null) j["renderFps"] = info.Fps;
        }
        catch (Exception) { }

        try
        {
            var proj = ctx.Resolve<Common.Interfaces.ICurrentLsProjectService>();
            j["project"] = new JsonObject { ["file"] = proj?.CurrentProject?.Filename, ["loading"] = proj?.IsLoading };
        }
        catch (Exception) { }

        try
        {
            // The whole Art-Net section shares one try. A failure writes artnetError instead of
            // artnet, and a null engine writes neither key.
            var engine = LSEngine.Instance?.ArtNetEngine;
            if (engine is not null)
            {
                var an = new JsonObject
                {
                    ["status"] = StatusName(engine.Status),
                    ["targetFps"] = Settings.Default.ArtNetFps,
                    ["actualTicksPerSecond"] = engine.SendActualTicksPerSecond,
                    ["overloaded"] = engine.IsSendOverloaded,
                    ["workers"] = engine.SendWorkerCount,
                    ["port"] = engine.Port
                };
                try
                {
                    // NIC lookup has its own try so a failure keeps the rest of the artnet object.
                    // outputNicMac is written separately, so the configured MAC still shows when
                    // no device matches it.
                    var nic = engine.DefaultPhysicalAddress is null ? null : engine.GetPhysicalDevice(engine.DefaultPhysicalAddress);
                    an["outputNic"] = nic is null ? null : new JsonObject { ["name"] = nic.Name, ["ip"] = nic.IPAddr?.ToString(), ["mac"] = nic.PhysicalAddress?.ToString() };
                    an["outputNicMac"] = engine.DefaultPhysicalAddress?.ToString();
                }
                catch (Exception) { }

                an["lastMinute"] = LastMinute();
                j["artnet"] = an;
            }
        }
        catch (Exception e) { j["artnetError"] = e.Message; }

        return Task.FromResult(RemoteToolResult.Json(j));
    }

    /// <summary>История выходного цикла за последнюю минуту.</summary>
    public static JsonObject LastMinute()
    {
        // TickCount64 is milliseconds since system start. Entries whose TimeMs lies within 61,000
        // ms of now are kept, and "seconds" is the number of kept entries.
        var now = Environment.TickCount64;
        var recent = NorraNia.Devices.ArtNet.ArtNetSendHistory.Snapshot().Where(s => now - s.TimeMs <= 61_000).ToArray();
        var j = new JsonObject { ["seconds"] = recent.Length };
        // With no entries only seconds: 0 is returned. This also avoids Average and Min, which
        // throw on an empty sequence.
        if (recent.Length == 0) return j;

        j["ticksAvg"] = Math.Round(recent.Average(s => s.Ticks), 1);
        j["ticksMin"] = recent.Min(s => s.Ticks);
        j["skippedTotal"] = recent.Sum(s => s.Skipped);
        // Averages the per-entry Universes value and reports it as datagrams per second. Bytes are
        // averaged and truncated to long.
        j["datagramsPerSecAvg"] = Math.Round(recent.Average(s => s.Universes), 1);
        j["bytesPerSecAvg"] = (long)recent.Average(s => s.Bytes);
        // The target frame rate comes from the last kept entry in snapshot order.
        j["targetFps"] = recent[^1].TargetFps;
        return j;
    }

    /// <summary>Внутреннее имя состояния движка.</summary>
    public static string StatusName(Common.Enums.RunStatus status) => status switch
    {
        Common.Enums.RunStatus.Running => "running",
        Common.Enums.RunStatus.Paused => "paused",
        Common.Enums.RunStatus.Stopped => "stopped",
        Common.Enums.RunStatus.Error => "error",
        _ => ((int)status).ToString()
    };
}

/// <summary>Слушает порт Art-Net и спрашивает узлы ArtPoll'ом: кто вещает в эфир этого стола.</summary>
public sealed class ArtNetListenTool : IRemoteTool
{
    /// <summary>
    /// A request's seconds is limited to 1..MaxSeconds, and 10 is used when it is absent.
    /// </summary>
    public const int DefaultSeconds = 10, MaxSeconds = 30;

    public string Name => "artnet.listen";
    public string Description => $"Слушать эфир Art-Net на порту 6454 несколько секунд (seconds, до {MaxSeconds}) и спросить узлы ArtPoll'ом. Ответ — отправители: адрес, пакеты по родам, частота, вселенные ArtDmx (0-based port-address), имя узла из ArtPollReply, self (наш адрес). Видно только широковещательное и адресованное этому ПК.";
    public string Scope => "network";
    public RemoteAccessLevel Level => RemoteAccessLevel.Read;

    public JsonObject Schema => JsonOut.Schema(
        ("seconds", "integer", $"сколько слушать, по умолчанию {DefaultSeconds}, не больше {MaxSeconds}"),
        ("port", "integer", "порт, по умолчанию 6454"));

    public string ConsentDetails(JsonElement args) => "";

    public async Task<RemoteToolResult> InvokeAsync(JsonElement args, RemoteToolContext ctx, CancellationToken ct)
    {
        // Defaults and bounds are handed to JsonOut.Int: seconds within 1..30, port within
        // 1..65535 with the listener's default port.
        var seconds = JsonOut.Int(args, "seconds", DefaultSeconds, 1, MaxSeconds);
        var port = JsonOut.Int(args, "port", ArtNetListener.DefaultPort, 1, 65535);
        return RemoteToolResult.Json(await ListenAsync(seconds, port, ct));
    }

    /// <summary>Сам прогон: слушает, шлёт ArtPoll, по истечении времени выключает приёмник и отдаёт отчёт.</summary>
    public static async Task<JsonObject> ListenAsync(int seconds, int port, CancellationToken ct)
    {
        // The using declaration disposes the listener on every exit: the early error return,
        // cancellation, or the normal report.
        using var listener = new ArtNetListener(port);
        // If the port cannot be opened, for example because it is already bound, the tool returns
        // an error object instead of throwing.
        try { listener.Start(); }
        catch (Exception e) { return new JsonObject { ["error"] = $"не удалось открыть порт {port}: {e.Message}" }; }

        // A failed ArtPoll is ignored, and listening continues passively.
        try { listener.SendArtPoll(); } catch (Exception) { }

        // On cancellation Task.Delay throws, so Stop and Report are skipped and the exception
        // propagates after disposal.
        await Task.Delay(TimeSpan.FromSeconds(seconds), ct);
        // Stop runs before Report reads the listener's snapshot.
        listener.Stop();
        return Report(listener, seconds);
    }

    /// <summary>Сводка наблюдений приёмника.</summary>
    public static JsonObject Report(ArtNetListener listener, int seconds)
    {
        var senders = new JsonArray();
        foreach (var s in listener.Snapshot())
        {
            var universes = s.Universes.ToList();
            senders.Add(new JsonObject
            {
                ["address"] = s.Address,
                ["self"] = s.Self,
                ["packets"] = s.Packets,
                ["packetsPerSecond"] = Math.Round(s.Packets / (double)Math.Max(1, seconds), 1),
                ["dmx"] = s.Dmx,
                ["polls"] = s.Polls,
                ["pollReplies"] = s.PollReplies,
                ["other"] = s.Other,
                ["universeCount"] = universes.Count,
                ["universes"] = JsonOut.Arr(universes.Take(64)),
                ["shortName"] = s.ShortName.Length > 0 ? s.ShortName : null,
                ["longName"] = s.LongName.Length > 0 ? s.LongName : null,
                ["nodeReport"] = s.NodeReport.Length > 0 ? s.NodeReport : null,
                ["firstSeen"] = s.First.ToString("HH:mm:ss.fff"),
                ["lastSeen"] = s.Last.ToString("HH:mm:ss.fff")
            });
        }

        return new JsonObject
        {
            ["seconds"] = seconds,
            ["port"] = listener.Port,
            ["localAddresses"] = JsonOut.Arr(ArtNetListener.LocalIPv4()),
            ["senders"] = senders,
            ["note"] = "universes — 15-битный port-address Art-Net (0-based); в интерфейсе вселенные нумеруются с 1."
        };
    }
}
