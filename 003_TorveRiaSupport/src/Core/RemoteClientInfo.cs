using System.Runtime.InteropServices;
using System.Text.Json.Nodes;
using Prism.Ioc;
using TorveRia.Common.Interfaces;
using TorveRia.Common.Utils;

namespace TorveRia.Support.Core;

/// <summary>Сводка о программе и машине, которая уходит на хаб с сеансом и пакетом: версия, ОС, машина, лицензия без ключа.</summary>
public static class RemoteClientInfo
{
    public static JsonObject Build(IContainerProvider services)
    {
        var j = new JsonObject
        {
            ["app"] = "TorveRia",
            ["version"] = BuildVersionText.For(BuildVersionText.ProgramAssembly),
            ["dev"] = BuildVersionText.IsDev,
            ["os"] = RuntimeInformation.OSDescription,
            ["arch"] = RuntimeInformation.OSArchitecture.ToString(),
            ["machine"] = Environment.MachineName,
            ["culture"] = System.Globalization.CultureInfo.CurrentUICulture.Name,
            ["uptimeMin"] = (int)(DateTime.Now - System.Diagnostics.Process.GetCurrentProcess().StartTime).TotalMinutes,
        };

        // Сводка лицензии — без строки лицензии и без ключа.
        var license = RemoteLicenseCredentials.Snapshot(services);
        j["license"] = new JsonObject
        {
            ["active"] = RemoteLicenseCredentials.IsActive(services),
            ["universes"] = license?.Universes,
            ["expiresOn"] = license?.ExpiredOn?.ToString("yyyy-MM-dd"),
            ["legacy"] = license?.IsLegacy,
        };
        return j;
    }
}
