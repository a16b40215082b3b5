/*
 * Drives live playback as MCP tools: a status read, play and stop of the main queue, Art-Net
 * output, master brightness, the group mode and per-group transport. Status uses the Read tier and
 * each of the other six methods uses the Content tier. Each method then forwards its arguments
 * unchanged to IPlaybackActions, resolved from the Prism container, and returns the result. The
 * class keeps no state between calls.
 */
using System.ComponentModel;
using TorveRia.Mcp.Actions;
using TorveRia.Mcp.Permissions;
using ModelContextProtocol.Server;
using Prism.Ioc;

namespace TorveRia.Mcp.Tools;

/// <summary>
/// Воспроизведение из вкладки Scenes: состояние, запуск, стоп, выдача Art-Net,
/// мастер-яркость и режим «по группам». Проигрывание не является шагом отмены.
/// </summary>
[McpServerToolType]
public sealed class PlaybackTools
{
    /// <summary>
    /// Resolved on every access, like the other tool classes, rather than cached.
    /// </summary>
    private static IPlaybackActions Actions => ContainerLocator.Container.Resolve<IPlaybackActions>();

    /// <summary>Состояние воспроизведения.</summary>
    [McpServerTool(Name = "playback_status"), Description(
        "What is on air now: mode (all_fixtures / by_groups), blackout, the live scene with elapsed and " +
        "duration, the running playlist, master brightness in percent, and every fixture-group target of " +
        "the By-groups mode with its assignment, transport state and brightness.")]
    public object Status()
    {
        // Status is the only Read-tier method here; every other playback tool uses Content.
        TierGate.Read();
        return Actions.Status();
    }

    /// <summary>Запуск композиции или плейлиста.</summary>
    [McpServerTool(Name = "playback_play"), Description(
        "Starts a scene (scene_id from composition_list) or a playlist (playlist_id from playlist_list) on " +
        "the main queue with the default fade — what double-clicking it in the Scenes tab does. In By-groups " +
        "mode the main queue is not rendered; use playback_group_control there. " +
        "Playback is not an undo step.")]
    public object Play(
        [Description("Scene (composition) id.")] int? scene_id = null,
        [Description("Playlist id.")] int? playlist_id = null)
    {
        // Both ids are optional and reach Play as given, whether none, one or both are set;
        // choosing between a scene and a playlist is left to the action.
        TierGate.Content();
        return Actions.Play(scene_id, playlist_id);
    }

    /// <summary>Блэкаут основной очереди.</summary>
    [McpServerTool(Name = "playback_stop"), Description(
        "Fades the main queue to blackout — the Stop button of the Scenes tab.")]
    public object Stop()
    {
        // No arguments; the Content-tier check is the only step before the action.
        TierGate.Content();
        return Actions.Stop();
    }

    /// <summary>Старт и остановка выдачи Art-Net — кнопка Art-Net верхней панели.</summary>
    [McpServerTool(Name = "playback_set_artnet_output"), Description(
        "Switches the Art-Net output on or off — the Art-Net button of the top bar: with it on, the picture on " +
        "the mapping goes to the real converters and fixtures as DMX. It is off when the program starts. " +
        "A start the program refuses (a second running copy, the Master role, redundancy standby) is answered " +
        "with the reason. Not an undo step and not a project setting. Check the result with verify_artnet_status.")]
    public object SetArtNetOutput([Description("true — send DMX, false — stop sending.")] bool enabled)
    {
        // The bool is forwarded as is. A start the program refuses comes back through the action's
        // result, not as an error raised in this method.
        TierGate.Content();
        return Actions.SetArtNetOutput(enabled);
    }

    /// <summary>Мастер-яркость выдачи.</summary>
    [McpServerTool(Name = "playback_set_brightness"), Description(
        "Master brightness of the output in percent (0..100) — the global 'brightness' control, " +
        "the same the web panel's master knob drives.")]
    public object SetBrightness([Description("0..100")] double percent)
    {
        // The tool method is SetBrightness but the action is SetMasterBrightness. percent is not
        // clamped to 0..100 here, so a value such as 150 reaches the action unchanged.
        TierGate.Content();
        return Actions.SetMasterBrightness(percent);
    }

    /// <summary>Переключение режима Scenes: все фикстуры / по группам.</summary>
    [McpServerTool(Name = "playback_set_group_mode"), Description(
        "Switches the Scenes tab between 'All fixtures' (one scene for everything, by_groups=false) and " +
        "'By groups' (each fixture group plays its own scene or playlist, by_groups=true). " +
        "The mode is a project setting.")]
    public object SetGroupMode([Description("true = By groups, false = All fixtures.")] bool by_groups)
    {
        // by_groups is forwarded directly. True selects By groups and false selects All fixtures.
        TierGate.Content();
        return Actions.SetGroupMode(by_groups);
    }

    /// <summary>Транспорт одной группы в режиме «по группам».</summary>
    [McpServerTool(Name = "playback_group_control"), Description(
        "Transport of one fixture group in By-groups mode. action: play, pause, toggle, stop, stop_all, " +
        "assign (assign_kind scene|playlist|none + item_id — the assignment starts at once), " +
        "set_brightness (brightness_percent 0..100). group_id — from fixture_group_list or playback_status; " +
        "'ungrouped' is the pseudo-group of fixtures outside every group.")]
    public object GroupControl(
        [Description("Group id or 'ungrouped'.")] string group_id,
        [Description("play | pause | toggle | stop | stop_all | assign | set_brightness")] string action,
        [Description("For assign: scene | playlist | none.")] string? assign_kind = null,
        [Description("For assign: scene or playlist id.")] int? item_id = null,
        [Description("For set_brightness: 0..100.")] double? brightness_percent = null)
    {
        // action is a free string that is not checked here. assign_kind, item_id and
        // brightness_percent are forwarded even for actions that do not use them, as null when
        // omitted.
        TierGate.Content();
        return Actions.GroupControl(group_id, action, assign_kind, item_id, brightness_percent);
    }
}
