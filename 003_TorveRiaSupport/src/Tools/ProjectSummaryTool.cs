/*
 * Three read-only remote tools report the open project, the program settings and the project's
 * players as JSON objects, and each returns a completed task because nothing is awaited. Each one
 * resolves its services from the context given to InvokeAsync and ignores the arguments. The
 * project and player tools turn a missing service or project into a smaller or empty answer. The
 * settings tool throws when its service is missing. The player tool joins each project player with
 * one device diagnostics snapshot by Uid.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using TorveRia.Common.Enums;
using TorveRia.Common.Interfaces;
using TorveRia.Common.Interfaces.Diagnostics;
using TorveRia.Common.Interfaces.Remote;
using TorveRia.Support.Core;

namespace TorveRia.Support.Tools;

/// <summary>Открытый проект: файл, загрузка, сколько в нём композиций, групп, событий расписания, конвертеров, плееров и вселенных.</summary>
public sealed class ProjectSummaryTool : IRemoteTool
{
    public string Name => "project.summary";
    public string Description => "Открытый проект: файл, идёт ли загрузка, число композиций, групп, событий расписания, конвертеров Art-Net, плееров и вселенных.";
    public string Scope => "project";
    public RemoteAccessLevel Level => RemoteAccessLevel.Read;
    public JsonObject Schema => JsonOut.Schema();
    public string ConsentDetails(JsonElement args) => "";

    public Task<RemoteToolResult> InvokeAsync(JsonElement args, RemoteToolContext ctx, CancellationToken ct)
    {
        var current = ctx.Resolve<ICurrentLsProjectService>();
        var project = current?.CurrentProject;
        // When the service cannot be resolved, "loading" is a JSON null and "open" is false, the
        // same as when no project is open.
        var j = new JsonObject { ["open"] = project is not null, ["loading"] = current?.IsLoading };
        // Without a project the answer holds only "open" and "loading".
        if (project is null) return Task.FromResult(RemoteToolResult.Json(j));

        j["file"] = project.Filename;
        // Each store is read on its own, so one that fails drops only its key.
        void Count(string key, Func<int?> count)
        {
            // A null from count(), for example a store that is not loaded, is written as a JSON
            // null under the key. An exception writes its message under the key plus "Error", for
            // example "groupsError", and leaves the key unset.
            try { j[key] = count(); }
            catch (Exception e) { j[key + "Error"] = e.Message; }
        }
        Count("compositions", () => project.ProjectMediaLibrary?.MediaItemCompositions?.Count);
        Count("groups", () => project.GroupFixturesManager?.Groups?.Count);
        Count("calendarEvents", () => project.CalendarEventStorage?.Events?.Count);
        Count("converters", () => project.ArtNetProjectData?.AllConverters()?.Count());
        Count("players", () => project.ArtNetProjectData?.TorveRiaPlayerCollection?.Count());
        // As the program counts them: each DMX port sends the converter's universe count; a player's internal converter counts only while the player uses it.
        Count("universes", () => project.ArtNetProjectData?.TorveRiaPlayerCollection?.SelectMany(p => p.ArtNodeOutList.Where(c => c != null && (p.UseInternalConverter || c.Header != "Internal")))
            .Concat(project.ArtNetProjectData.StandaloneConverters).Sum(c => c.PortList?.Count(p => p.PortMode == PhysicalPortMode.Dmx) * Math.Max(1, c.UniverseCount) ?? 0));
        return Task.FromResult(RemoteToolResult.Json(j));
    }
}

/// <summary>Настройки программы; пароль веб-сервера не выдаётся — только задан ли он.</summary>
public sealed class SettingsReadTool : IRemoteTool
{
    public string Name => "settings.read";
    public string Description => "Настройки программы: автозагрузка проекта, запуск расписания и Art-Net при старте, язык, веб-сервер (порт, адрес, вход; пароль — только задан ли), координаты, папка документов.";
    public string Scope => "settings";
    public RemoteAccessLevel Level => RemoteAccessLevel.Read;
    public JsonObject Schema => JsonOut.Schema();
    public string ConsentDetails(JsonElement args) => "";

    public Task<RemoteToolResult> InvokeAsync(JsonElement args, RemoteToolContext ctx, CancellationToken ct)
    {
        // Unlike the other tools, a missing settings service raises InvalidOperationException to
        // the caller of InvokeAsync instead of returning partial JSON.
        var s = ctx.Resolve<ISettingsService>() ?? throw new InvalidOperationException("настройки недоступны");
        // The password value never goes into the object; null and an empty string both report
        // webServerPasswordSet as false.
        return Task.FromResult(RemoteToolResult.Json(new JsonObject
        {
            ["programDocs"] = s.PathProgrammDocs,
            ["autoLoadFile"] = s.AutoLoadFile,
            ["autoLoadFileName"] = s.AutoLoadFileName,
            ["hideUiOnAutoLoadFile"] = s.HideUiOnAutoLoadFile,
            ["startSchedulerOnStartup"] = s.StartSchedulerOnStartup,
            ["enableArtNetOnStartup"] = s.EnableArtNetOnStartup,
            ["runOnWindowsStart"] = s.RunOnWindowsStart,
            ["language"] = s.Language,
            ["darkTheme"] = s.DarkTheme,
            ["showFps"] = s.ShowFPS,
            ["locationLatitude"] = s.LocationLatitude,
            ["locationLongitude"] = s.LocationLongitude,
            ["webServerPort"] = s.WebServerPort,
            ["webServerAddress"] = s.WebServerAddress,
            ["webServerAllowHttp"] = s.WebServerAllowHttp,
            ["webServerLogin"] = s.WebServerLogin,
            ["webServerPasswordSet"] = !string.IsNullOrEmpty(s.WebServerPassword),
        }));
    }
}

/// <summary>Плееры проекта: адрес, версия, соединение, выходы и присутствие по диагностике устройств.</summary>
public sealed class PlayersStatusTool : IRemoteTool
{
    public string Name => "players.status";
    public string Description => "Плееры проекта: имя, адрес, MAC, версия, открыто ли соединение, число выходов-конвертеров и присутствие по опросу диагностики устройств (online/offline, последний ответ, прошивка).";
    public string Scope => "network";
    public RemoteAccessLevel Level => RemoteAccessLevel.Read;
    public JsonObject Schema => JsonOut.Schema();
    public string ConsentDetails(JsonElement args) => "";

    public Task<RemoteToolResult> InvokeAsync(JsonElement args, RemoteToolContext ctx, CancellationToken ct)
    {
        // A missing service, project, Art-Net data or collection yields an empty list, so the
        // answer is count 0 with no players.
        var players = ctx.Resolve<ICurrentLsProjectService>()?.CurrentProject?.ArtNetProjectData?.TorveRiaPlayerCollection ?? [];
        // The snapshot is taken once, so every player is matched against the same moment of
        // diagnostics.
        var devices = ctx.Resolve<IDeviceDiagnosticsService>()?.Snapshot().Devices ?? [];
        var list = new JsonArray();
        foreach (var p in players)
        {
            // The first device with an equal Uid wins. With no match, presence is Unknown and
            // lastSeenUtc and firmware are null.
            var seen = devices.FirstOrDefault(d => d.Uid == p.Uid);
            list.Add(new JsonObject
            {
                ["name"] = p.Header,
                ["ip"] = p.IpEndPoint?.ToString(),
                ["mac"] = p.BoundMac,
                ["version"] = p.PlayerVersion.ToString(),
                ["open"] = p.IsOpen,
                ["outputs"] = p.ArtNodeOutList?.Count ?? 0,
                ["presence"] = (seen?.Presence ?? DevicePresence.Unknown).ToString(),
                ["lastSeenUtc"] = seen?.LastSeenUtc?.ToString("O"),
                ["firmware"] = seen?.Firmware,
            });
        }
        return Task.FromResult(RemoteToolResult.Json(new JsonObject { ["count"] = list.Count, ["players"] = list }));
    }
}
