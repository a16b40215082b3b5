/*
 * Checks that SettingsTools.UpdateWebServer saves the web server settings and drives a recording
 * double: a port change while running stops and restarts it, disabling stops it, and an
 * out-of-range port is refused.
 */
using Prism.Ioc;
using TorveRia.Common.Interfaces;
using TorveRia.Mcp.Actions;
using TorveRia.Mcp.Permissions;
using TorveRia.Mcp.Tools;
using Xunit;
using static TorveRia.Mcp.Tests.MediaTestHost;

namespace TorveRia.Mcp.Tests;

[Collection("McpContainer")]
public class SettingsToolsTests
{
    [Fact]
    public void Web_server_settings_are_saved_and_the_server_follows_them()
    {
        Start();
        var calls = new List<string>();
        bool running = true;
        ((IContainerRegistry)ContainerLocator.Container).RegisterInstance(Fake<IRemoteSettingsService>.Create(new()));
        ((IContainerRegistry)ContainerLocator.Container).RegisterInstance(Fake<IWebServerService>.Create(new()
        {
            ["get_IsRunning"] = _ => running,
            ["Stop"] = _ => { calls.Add("stop"); running = false; return null; },
            ["Start"] = _ => { calls.Add("start"); running = true; return null; },
        }));
        NorraNia.Properties.Settings.Default.WebServerEnable = true;
        var tools = new SettingsTools();

        tools.UpdateWebServer(new WebServerSpec { Port = 8088 });
        // A new port while running means stop first, then start.
        Assert.Equal(new[] { "stop", "start" }, calls);
        tools.UpdateWebServer(new WebServerSpec { Enabled = false });
        Assert.False(running);

        // Reloading shows the values were written to the settings file.
        NorraNia.Properties.Settings.Reload();
        Assert.Equal(8088, NorraNia.Properties.Settings.Default.WebServerPort);
        Assert.False(NorraNia.Properties.Settings.Default.WebServerEnable);
        // 70000 is above the largest TCP port, 65535.
        Assert.Throws<McpToolException>(() => tools.UpdateWebServer(new WebServerSpec { Port = 70000 }));
    }
}
