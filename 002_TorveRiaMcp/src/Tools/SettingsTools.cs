/*
 * Exposes this PC's machine settings to MCP clients as one read tool and eight update tools, each
 * covering one section. Every tool passes a TierGate check and forwards its single argument
 * unchanged to ISettingsActions. settings_get uses the Read gate, and every update uses
 * Infrastructure. Each update takes its own spec type with optional fields, so the partial-update
 * rule ('pass only the fields to change') and every range check are left to the action service.
 */
using System.ComponentModel;
using TorveRia.Mcp.Permissions;
using TorveRia.Mcp.Actions;
using ModelContextProtocol.Server;
using Prism.Ioc;

namespace TorveRia.Mcp.Tools;

/// <summary>
/// The machine settings of this PC: startup and autosave, Art-Net output, the built-in
/// web panel server, Art-Net timecode and LTC input, OSC, site location, video cache,
/// and rendering and patching options. Changes are not undoable.
/// </summary>
[McpServerToolType]
public sealed class SettingsTools
{
    /// <summary>
    /// Resolved from the Prism container on each access. The class holds no state between calls.
    /// </summary>
    static ISettingsActions Actions => ContainerLocator.Container.Resolve<ISettingsActions>();

    [McpServerTool(Name = "settings_get"), Description(
        "All machine settings of this LightStream PC: startup (autorun, project opened on start, scheduler, Art-Net on " +
        "start, autosave and backups), artnet (enabled, network card MAC, fps, workers, OS routing, ArtSync), web_server " +
        "(enabled/running, port, allow_http), timecode (Art-Net TC card, LTC input), osc, location (coordinates, " +
        "sunrise/sunset), cache, misc (render_fps, auto_patching, undo_steps, mapping_patch_cache_threshold), web_access " +
        "login and the MCP port/tiers (read-only).")]
    public object Get()
    {
        // Takes no input. The MCP port and tiers appear in the reply as read-only values, and no
        // tool in this class changes them.
        TierGate.Read();
        return Actions.Get();
    }

    [McpServerTool(Name = "settings_update_startup"), Description(
        "Startup and autosave settings; pass only the fields to change. open_project_on_startup=true needs project_filename " +
        "— an absolute path of an existing .ls file. run_on_windows_start writes the Windows autorun entry. " +
        "Autosave: autosave_enabled, autosave_interval_minutes (1..1440), autosave_keep_count, previous_keep_count, " +
        "backup_folder_limit_gb (0 = no limit), autosave_before_export, backup_use_custom_folder + backup_custom_folder " +
        "(existing folder).")]
    public object UpdateStartup(
        [Description("{run_on_windows_start?, open_project_on_startup?, project_filename?, start_scheduler_on_startup?, enable_artnet_on_startup?, hide_ui_on_auto_load?, autoplay_timeline_on_project_open?, autosave_*?, backup_*?, show_fps?}")]
        StartupSpec spec)
    {
        TierGate.Infrastructure();
        // StartupSpec is forwarded whole. The rule that open_project_on_startup=true needs an
        // existing project_filename, and the 1..1440 autosave interval, are not enforced in this
        // method.
        return Actions.UpdateStartup(spec);
    }

    [McpServerTool(Name = "settings_update_artnet"), Description(
        "Art-Net output settings: enabled (start/stop output), physical_address (MAC of the network card from " +
        "device_list_network_adapters — changing it restarts the output), fps (1..240), send_workers (0 = auto), " +
        "send_via_os_routing, sync (ArtSync, stored in the project), dont_touch_automatically (do not start/stop Art-Net " +
        "when scenes change). Pass only the fields to change.")]
    public object UpdateArtNet(
        [Description("{enabled?, physical_address?, fps?, send_workers?, send_via_os_routing?, sync?, dont_touch_automatically?}")]
        ArtNetSpec spec)
    {
        TierGate.Infrastructure();
        // The fps range 1..240 and the output restart on a new physical_address belong to
        // UpdateArtNet. This method does nothing beyond gating and forwarding.
        return Actions.UpdateArtNet(spec);
    }

    [McpServerTool(Name = "settings_update_web_server"), Description(
        "Built-in web panel server: enabled (start/stop and autostart), port, allow_http (plain HTTP next to HTTPS). " +
        "Changing port or allow_http restarts a running server. Requires a license of 100+ universes; the login/password " +
        "are changed in LightStream only.")]
    public object UpdateWebServer(
        [Description("{enabled?, port?, allow_http?}")]
        WebServerSpec spec)
    {
        TierGate.Infrastructure();
        // The 100+ universe license requirement is not checked in this method. The outcome of
        // enabled, port or allow_http changes is whatever UpdateWebServer returns.
        return Actions.UpdateWebServer(spec);
    }

    [McpServerTool(Name = "settings_update_timecode"), Description(
        "Art-Net timecode input card (all_interfaces or physical_address MAC), timecode output (output_enabled) and " +
        "the LTC audio input (ltc_device id from settings_get, ltc_channel 0-based).")]
    public object UpdateTimecode(
        [Description("{all_interfaces?, physical_address?, output_enabled?, ltc_device?, ltc_channel?}")]
        TimecodeSpec spec)
    {
        TierGate.Infrastructure();
        // ltc_device is an id read from settings_get and ltc_channel is 0-based, so the first
        // audio channel is 0. Neither value is validated here.
        return Actions.UpdateTimecode(spec);
    }

    [McpServerTool(Name = "settings_update_osc"), Description(
        "OSC receiver: enabled, input_port, feedback_port, feedback_ip (IPv4), auto_ip. " +
        "If the ports cannot be opened the previous values are restored.")]
    public object UpdateOsc(
        [Description("{enabled?, input_port?, feedback_port?, feedback_ip?, auto_ip?}")]
        OscSpec spec)
    {
        TierGate.Infrastructure();
        // Any restoring of the previous ports, as the description states, is not done in this
        // method. It returns whatever UpdateOsc reports.
        return Actions.UpdateOsc(spec);
    }

    [McpServerTool(Name = "settings_update_location"), Description(
        "Site location used by the schedule's sunrise/sunset events: name, address, latitude, longitude.")]
    public object UpdateLocation(
        [Description("{name?, address?, latitude?, longitude?}")]
        LocationSpec spec)
    {
        TierGate.Infrastructure();
        // The description says latitude and longitude drive the schedule's sunrise and sunset
        // events. No coordinate range is checked here.
        return Actions.UpdateLocation(spec);
    }

    [McpServerTool(Name = "settings_update_cache"), Description(
        "Video cache: cache_video_sequence (frame cache for image sequences), cached_frames (10..100000), limit_gb " +
        "(10..100000). The cache folder is chosen in LightStream.")]
    public object UpdateCache(
        [Description("{cache_video_sequence?, cached_frames?, limit_gb?}")]
        CacheSpec spec)
    {
        TierGate.Infrastructure();
        // cached_frames and limit_gb are both described as 10..100000. The cache folder is not
        // among the described fields.
        return Actions.UpdateCache(spec);
    }

    [McpServerTool(Name = "settings_update_misc"), Description(
        "render_fps (1..240, the render loop target), auto_patching (re-pack addresses automatically), undo_steps (1..256), " +
        "mapping_patch_cache_threshold (points; 0 disables deferred field rebuild).")]
    public object UpdateMisc(
        [Description("{render_fps?, auto_patching?, undo_steps?, mapping_patch_cache_threshold?}")]
        MiscSpec spec)
    {
        TierGate.Infrastructure();
        // The ranges for render_fps (1..240) and undo_steps (1..256) come only from the
        // description. A mapping_patch_cache_threshold of 0 disables the deferred field rebuild,
        // and none of these values is checked in this method.
        return Actions.UpdateMisc(spec);
    }
}
