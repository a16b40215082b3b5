/*
 * Builds a full program container, starts the trigger runtime, and creates a range trigger on the
 * WEB:Slider source through the MCP trigger tool. It then checks that the web board offers exactly
 * one control, bound to master brightness, and that setting that control moves the brightness
 * property.
 */
using Prism.Ioc;
using TorveRia.Common.Interfaces;
using TorveRia.Common.PropertyValues;
using TorveRia.Mcp.Actions;
using TorveRia.Mcp.Tools;
using TorveRia.Services;
using TorveRia.Services.Project;
using TorveRia.Triggers;
using TorveRia.Web.Services;

namespace TorveRia.Tests;

/// <summary>A web control made over MCP is one the web board can set.</summary>
public sealed class McpWebControlTests : IDisposable
{
    private readonly string _docs = Path.Combine(Path.GetTempPath(), "torveria-mcpweb-" + Guid.NewGuid().ToString("N"));

    public void Dispose()
    {
        if (Directory.Exists(_docs)) Directory.Delete(_docs, true);
    }

    [Fact]
    public async Task A_WEB_Slider_made_through_trigger_create_moves_its_property_from_the_board()
    {
        // The flag sits on the static engine settings, so it stays set for tests that run after
        // this one.
        NorraNia.Properties.Settings.Default.McpAllowContent = true;
        IContainerExtension c = Program.CreateContainer(new SettingsService(_docs));
        c.Resolve<ICurrentLsProjectService>().BeginLoad(new LsProject());
        c.Resolve<ICurrentLsProjectService>().EndLoad();
        await using ITriggerRuntime runtime = c.Resolve<ITriggerRuntime>();
        await runtime.StartAsync();

        // The tool is built after the container. The tool is given no container, and building one
        // makes it the static locator's container, as StartTests checks.
        new TriggerTools().Create(new TriggerSpec
        {
            Condition = new TriggerConditionSpec { Source = "WEB:Slider", Kind = "range", Min = 0, Max = 1 },
            Action = new TriggerActionSpec { Kind = "set_property", GlobalControl = "brightness" },
        });
        WebControlTriggerSource board = c.Resolve<WebControlTriggerSource>();
        var slider = Assert.Single(board.Controls);
        Assert.Equal(PropertyValueSearchService.BrightnessId, slider.PropertyId);

        board.SetValue(slider.PropertyId, "0.25", slider.Type);
        var brightness = (DoublePropertyValue)c.Resolve<IPropertyValueSearchService>().FindGlobalControl("brightness")!;
        // Waits up to ten seconds, 100 tries of 100 ms, for the value to leave 255, its value
        // before the board's change lands.
        for (int i = 0; i < 100 && brightness.Value == 255; i++) await Task.Delay(100);
        Assert.Equal(0.25, brightness.Value, 6);
    }
}
