using Prism.Ioc;
using TorveRia.Common.Interfaces;
using TorveRia.Mcp.Actions;
using TorveRia.Mcp.Tools;
using TorveRia.Services;

namespace TorveRia.Tests;

/// <summary>The Art-Net card chosen through the MCP settings tool, across a restart of the program.</summary>
public sealed class ArtNetCardTests : IDisposable
{
    private readonly string _docs = Path.Combine(Path.GetTempPath(), "torveria-card-" + Guid.NewGuid().ToString("N"));

    public void Dispose()
    {
        if (Directory.Exists(_docs)) Directory.Delete(_docs, true);
    }

    [Fact]
    public async Task The_chosen_card_comes_back_after_a_restart()
    {
        NorraNia.Properties.Settings.Default.McpAllowInfra = true;
        Program.CreateContainer(new SettingsService(_docs));
        new SettingsTools().UpdateArtNet(new ArtNetSpec { PhysicalAddress = "02:00:00:00:00:07" });

        // the start as Program.Main runs it: settings loaded, container built, started
        SettingsService saved = new(_docs);
        saved.Load();
        IContainerExtension c = Program.CreateContainer(saved);
        try
        {
            await Program.StartAsync(c, null, CancellationToken.None);
            Assert.Equal("020000000007", c.Resolve<IRemoteSettingsService>().Read(false).ArtNet.PhysicalAddress);
        }
        finally
        {
            await Program.StopAsync(c);
        }
    }
}
