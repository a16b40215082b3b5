/*
 * Exposes the application's settings to MCP tool calls as one read method and one update method
 * per settings section. Get reads a snapshot from the remote settings service, then builds the
 * reply inside the dispatcher, adding web-server, misc and MCP values read from Settings.Default.
 * Most updates take the same path: read the current section, overwrite only the request fields
 * that are set, clamp or validate them, hand the result to the remote service, turn any returned
 * error into an McpToolException, and read the section again so the reply shows what was stored.
 * The web-server and misc updates instead write Settings.Default inside the dispatcher. The
 * private Describe helpers build the snake_case objects that Get and the update replies share.
 */
using System;
using System.Linq;
using TorveRia.Common.Events;
using TorveRia.Common.Interfaces;
using TorveRia.Mcp.Hosting;
using TorveRia.Mcp.Permissions;
using TorveRia.Mcp.Rules;
using NorraNia;
using NorraNia.Properties;
using Prism.Events;

namespace TorveRia.Mcp.Actions
{
    /// <summary>
    /// Headless behavior of the Настройки ("Settings") window.
    ///
    /// Setters either go through <see cref="IRemoteSettingsService"/> or persist to <see cref="Settings.Default"/>
    /// and then publish <see cref="SettingsChangedEvent"/> so the engine re-reads them.
    /// MCP port / token / tiers are not settable over MCP; <see cref="Get"/> reports them read-only.
    /// </summary>
    public sealed class SettingsActions : ISettingsActions
    {
        private readonly IMcpDispatcher _dispatcher;
        private readonly IRemoteSettingsService _remote;
        private readonly IWebServerService _web;
        private readonly IEventAggregator _events;

        /// <summary>
        /// Stores the four services as given, with no null checks, so a missing service only shows
        /// up when a method first uses it.
        /// </summary>
        public SettingsActions(IMcpDispatcher dispatcher, IRemoteSettingsService remote, IWebServerService web, IEventAggregator events)
        {
            _dispatcher = dispatcher;
            _remote = remote;
            _web = web;
            _events = events;
        }

        public object Get()
        {
            // The remote snapshot is read before and outside the dispatcher call. Every read of
            // Settings.Default in this class happens inside a _dispatcher.Invoke delegate,
            // including the reads in DescribeWebServer and DescribeMisc.
            var snap = _remote.Read();
            return _dispatcher.Invoke(() =>
            {
                // Only the mcp block below reads this. A stored McpPort of 0 or less is reported
                // as 7333, and the tiers are derived from the three allow flags.
                var s = Settings.Default;
                // Only login and token lifetime are copied
                // into access; the snapshot carries no password.
                return new
                {
                    startup = DescribeStartup(snap.Startup),
                    artnet = DescribeArtNet(snap.ArtNet),
                    web_server = DescribeWebServer(),
                    timecode = new
                    {
                        all_interfaces = snap.Timecode.AllInterfaces,
                        physical_address = snap.Timecode.PhysicalAddress,
                        output_enabled = snap.Timecode.OutputEnabled,
                        ltc_device = snap.Timecode.LtcDevice,
                        ltc_channel = snap.Timecode.LtcChannel,
                        devices = snap.Timecode.LtcDevices.Select(d => new { id = d.Id, name = d.Name, channels = d.Channels }).ToList()
                    },
                    osc = new
                    {
                        enabled = snap.Osc.Enabled,
                        running = snap.Osc.Running,
                        input_port = snap.Osc.InputPort,
                        feedback_port = snap.Osc.FeedbackPort,
                        feedback_ip = snap.Osc.FeedbackIp,
                        auto_ip = snap.Osc.AutoIp
                    },
                    location = new
                    {
                        name = snap.Location.Name,
                        address = snap.Location.Address,
                        latitude = snap.Location.Latitude,
                        longitude = snap.Location.Longitude,
                        sunrise = snap.Location.Sunrise,
                        sunset = snap.Location.Sunset,
                        time_zone = snap.Location.TimeZone
                    },
                    cache = new
                    {
                        cache_video_sequence = snap.Cache.CacheVideoSequence,
                        cached_frames = snap.Cache.CachedFrames,
                        limit_gb = snap.Cache.LimitGb,
                        folder = snap.Cache.Folder,
                        used_bytes = snap.Cache.UsedBytes,
                        free_bytes = snap.Cache.FreeBytes
                    },
                    misc = DescribeMisc(),
                    access = new
                    {
                        login = snap.Access.Login,
                        token_lifetime_minutes = snap.Access.TokenLifetimeMinutes
                    },
                    mcp = new
                    {
                        port = s.McpPort > 0 ? s.McpPort : 7333,
                        tiers = SettingsRules.McpTiers(s.McpAllowRead, s.McpAllowContent, s.McpAllowInfra),
                        note = "MCP port, token and tiers are changed in LightStream only (Parameters → Claude (MCP))."
                    }
                };
            });
        }

        public object UpdateStartup(StartupSpec spec)
        {
            // A null spec is rejected before anything is read, so a failed call changes nothing.
            if (spec == null) throw new McpToolException("spec is required");
            // Each field below is overwritten only when the request sets it, so an omitted field
            // keeps its current value.
            var o = _remote.Read().Startup;
            if (spec.RunOnWindowsStart.HasValue) o.RunOnWindowsStart = spec.RunOnWindowsStart.Value;
            if (spec.OpenProjectOnStartup.HasValue) o.OpenProjectOnStartup = spec.OpenProjectOnStartup.Value;
            // Strings follow the null check, not an emptiness check. Null leaves the value alone,
            // while an empty or blank string is trimmed and stored, which clears it.
            if (spec.ProjectFilename != null) o.ProjectFilename = spec.ProjectFilename.Trim();
            if (spec.StartSchedulerOnStartup.HasValue) o.StartSchedulerOnStartup = spec.StartSchedulerOnStartup.Value;
            if (spec.EnableArtNetOnStartup.HasValue) o.EnableArtNetOnStartup = spec.EnableArtNetOnStartup.Value;
            if (spec.HideUiOnAutoLoadFile.HasValue) o.HideUiOnAutoLoadFile = spec.HideUiOnAutoLoadFile.Value;
            if (spec.AutoPlayTimelineOnProjectOpen.HasValue) o.AutoPlayTimelineOnProjectOpen = spec.AutoPlayTimelineOnProjectOpen.Value;
            if (spec.AutosaveEnabled.HasValue) o.AutosaveEnabled = spec.AutosaveEnabled.Value;
            // Out-of-range values are clamped rather than rejected. An interval of 0 becomes 1 and
            // 5000 becomes 1440, and both keep counts stay within 1..1000.
            if (spec.AutosaveIntervalMinutes.HasValue) o.AutosaveIntervalMinutes = Math.Clamp(spec.AutosaveIntervalMinutes.Value, 1, 1440);
            if (spec.AutosaveKeepCount.HasValue) o.AutosaveKeepCount = Math.Clamp(spec.AutosaveKeepCount.Value, 1, 1000);
            if (spec.PreviousKeepCount.HasValue) o.PreviousKeepCount = Math.Clamp(spec.PreviousKeepCount.Value, 1, 1000);
            // Only a lower bound applies here: -5 becomes 0, and large values pass through
            // unchanged.
            if (spec.BackupFolderLimitGb.HasValue) o.BackupFolderLimitGb = Math.Max(0, spec.BackupFolderLimitGb.Value);
            if (spec.AutosaveBeforeExport.HasValue) o.AutosaveBeforeExport = spec.AutosaveBeforeExport.Value;
            if (spec.BackupUseCustomFolder.HasValue) o.BackupUseCustomFolder = spec.BackupUseCustomFolder.Value;
            if (spec.BackupCustomFolder != null) o.BackupCustomFolder = spec.BackupCustomFolder.Trim();
            if (spec.ShowFps.HasValue) o.ShowFPS = spec.ShowFps.Value;
            // _remote.Apply returns null on success or an error string, which Apply turns into an
            // exception. The reply reads the options again so it shows what the service stored,
            // not what was requested.
            Apply(_remote.Apply(o));
            return new { success = true, settings = DescribeStartup(_remote.Read().Startup) };
        }

        public object UpdateArtNet(ArtNetSpec spec)
        {
            if (spec == null) throw new McpToolException("spec is required");
            // Captured before the edit AND before Apply — Apply restarts the thing being read.
            var before = _remote.Read().ArtNet;
            // The old address is captured as a value before any field is overwritten, so the final
            // comparison always sees the card from before the edit.
            var previousAddress = before.PhysicalAddress;
            var o = before;
            if (spec.Enabled.HasValue) o.Enabled = spec.Enabled.Value;
            if (spec.PhysicalAddress != null) o.PhysicalAddress = SettingsRules.NormalizeMac(spec.PhysicalAddress);
            // An Fps of 300 becomes 240 and 0 becomes 1. SendWorkers is limited to 0..32, so 0 is
            // allowed.
            if (spec.Fps.HasValue) o.Fps = Math.Clamp(spec.Fps.Value, 1, 240);
            if (spec.SendWorkers.HasValue) o.SendWorkers = Math.Clamp(spec.SendWorkers.Value, 0, 32);
            if (spec.SendViaOsRouting.HasValue) o.SendViaOsRouting = spec.SendViaOsRouting.Value;
            if (spec.Sync.HasValue) o.Sync = spec.Sync.Value;
            if (spec.DontTouchAutomatically.HasValue) o.DontTouchAutomatically = spec.DontTouchAutomatically.Value;
            // This check runs after the new values are copied in, so a request without
            // physical_address succeeds only if a card is already stored. It throws before
            // _remote.Apply, so nothing is applied.
            if (string.IsNullOrEmpty(o.PhysicalAddress))
                throw new McpToolException("physical_address is required: no network card is selected yet (see device_list_network_adapters)");
            Apply(_remote.Apply(o));
            var after = _remote.Read().ArtNet;
            // The restart note appears only when the address read back after applying differs from
            // the address before the edit.
            return new { success = true, settings = DescribeArtNet(after), note = previousAddress != after.PhysicalAddress ? "The network card changed: Art-Net output was restarted on the new card." : "Saved. verify_artnet_status shows the live output." };
        }

        public object UpdateWebServer(WebServerSpec spec)
        {
            if (spec == null) throw new McpToolException("spec is required");
            // Runs entirely inside the dispatcher and writes Settings.Default directly instead of
            // going through the remote service.
            return _dispatcher.Invoke(() =>
            {
                var s = Settings.Default;
                // Request fields that are not set fall back to the stored values, so the save
                // below rewrites all three settings.
                var enabled = spec.Enabled ?? s.WebServerEnable;
                var port = spec.Port.HasValue ? SettingsRules.RequireWebPort(spec.Port.Value) : s.WebServerPort;
                var allowHttp = spec.AllowHttp ?? s.WebServerAllowHttp;
                // Computed before the writes, while Settings.Default still holds the old port and
                // mode. It is true only when the server is running and either the port or the HTTP
                // flag differs, for example when the server is running on 8080 and 8443 is
                // requested.
                var addressChanged = _web.IsRunning && (port != s.WebServerPort || allowHttp != s.WebServerAllowHttp);
                s.WebServerEnable = enabled;
                s.WebServerPort = port;
                s.WebServerAllowHttp = allowHttp;
                // Saving and publishing happen before the server is started or stopped, so
                // listeners see the new values whichever branch runs below.
                s.Save();
                _events.GetEvent<SettingsChangedEvent>().Publish();
                // A null engine counts as a first instance and falls through to the start
                // branches.
                var engine = LSEngine.Instance;
                string msg;
                // The branch order matters. Disabling takes precedence over everything, a second
                // copy never starts or stops the server, and only after those checks does an
                // address change force a restart.
                if (!enabled)
                {
                    if (_web.IsRunning) _web.Stop();
                    msg = "Web server stopped.";
                }
                else if (engine != null && !engine.IsNewInstance)
                    msg = "Saved, but this is a second copy of LightStream — the web server runs in the first one only.";
                else if (addressChanged)
                {
                    // Stopping and then starting makes the server bind again with the new port and
                    // HTTP mode.
                    _web.Stop();
                    _web.Start();
                    msg = "Port or HTTP mode changed — the web server is restarting.";
                }
                else
                {
                    if (!_web.IsRunning) _web.Start();
                    msg = "Web server start requested; Kestrel binds the port asynchronously — read settings_get again to see running/last_error.";
                }
                // Checked last, so this message replaces whichever branch message was set. The
                // reply still reports success as true.
                if (_web.CertificateRequired)
                    msg = "Web server NOT started: its root certificate is not trusted on this PC yet. Ask the user to enable the web server once in LightStream (globe button) — it shows the certificate window.";
                return new { success = true, web_server = DescribeWebServer(), note = msg };
            });
        }

        public object UpdateTimecode(TimecodeSpec spec)
        {
            if (spec == null) throw new McpToolException("spec is required");
            // This section uses the same steps as UpdateStartup: read, overwrite the set fields,
            // apply, then read back.
            var o = _remote.Read().Timecode;
            if (spec.AllInterfaces.HasValue) o.AllInterfaces = spec.AllInterfaces.Value;
            if (spec.PhysicalAddress != null) o.PhysicalAddress = SettingsRules.NormalizeMac(spec.PhysicalAddress);
            if (spec.OutputEnabled.HasValue) o.OutputEnabled = spec.OutputEnabled.Value;
            if (spec.LtcDevice != null) o.LtcDevice = spec.LtcDevice.Trim();
            // LTC channels are clamped to 0..63, so 64 becomes 63 and -1 becomes 0.
            if (spec.LtcChannel.HasValue) o.LtcChannel = Math.Clamp(spec.LtcChannel.Value, 0, 63);
            Apply(_remote.Apply(o));
            var after = _remote.Read().Timecode;
            // These anonymous members take their names from the properties, so the keys are
            // PascalCase, unlike the snake_case objects that Get returns.
            return new { success = true, settings = new { after.AllInterfaces, after.PhysicalAddress, after.OutputEnabled, after.LtcDevice, after.LtcChannel } };
        }

        public object UpdateOsc(OscSpec spec)
        {
            if (spec == null) throw new McpToolException("spec is required");
            var o = _remote.Read().Osc;
            if (spec.Enabled.HasValue) o.Enabled = spec.Enabled.Value;
            // Both OSC ports are checked by the same RequireWebPort rule used for the web-server
            // port.
            if (spec.InputPort.HasValue) o.InputPort = SettingsRules.RequireWebPort(spec.InputPort.Value);
            if (spec.FeedbackPort.HasValue) o.FeedbackPort = SettingsRules.RequireWebPort(spec.FeedbackPort.Value);
            if (spec.FeedbackIp != null) o.FeedbackIp = spec.FeedbackIp.Trim();
            if (spec.AutoIp.HasValue) o.AutoIp = spec.AutoIp.Value;
            Apply(_remote.Apply(o));
            var after = _remote.Read().Osc;
            // Running is read back after applying, so the reply shows whether OSC is active under
            // the new settings.
            return new { success = true, settings = new { after.Enabled, after.Running, after.InputPort, after.FeedbackPort, after.FeedbackIp, after.AutoIp } };
        }

        public object UpdateLocation(LocationSpec spec)
        {
            if (spec == null) throw new McpToolException("spec is required");
            var o = _remote.Read().Location;
            if (spec.Name != null) o.Name = spec.Name.Trim();
            if (spec.Address != null) o.Address = spec.Address.Trim();
            if (spec.Latitude.HasValue)
            {
                // Out-of-range coordinates are rejected rather than clamped. Because the throw
                // comes before _remote.Apply, a bad latitude also discards a valid name or address
                // sent in the same request.
                if (spec.Latitude.Value < -90 || spec.Latitude.Value > 90) throw new McpToolException("latitude must be -90..90");
                o.Latitude = spec.Latitude.Value;
            }
            if (spec.Longitude.HasValue)
            {
                if (spec.Longitude.Value < -180 || spec.Longitude.Value > 180) throw new McpToolException("longitude must be -180..180");
                o.Longitude = spec.Longitude.Value;
            }
            Apply(_remote.Apply(o));
            var after = _remote.Read().Location;
            return new { success = true, settings = new { after.Name, after.Address, after.Latitude, after.Longitude, after.Sunrise, after.Sunset }, note = "Sunrise/sunset of the schedule follow the new coordinates; the calendar timeline was rebuilt." };
        }

        public object UpdateCache(CacheSpec spec)
        {
            if (spec == null) throw new McpToolException("spec is required");
            var o = _remote.Read().Cache;
            if (spec.CacheVideoSequence.HasValue) o.CacheVideoSequence = spec.CacheVideoSequence.Value;
            // Both limits share the range 10..100000, so 5 becomes 10. The folder is reported in
            // the reply but cannot be set here.
            if (spec.CachedFrames.HasValue) o.CachedFrames = Math.Clamp(spec.CachedFrames.Value, 10, 100000);
            if (spec.LimitGb.HasValue) o.LimitGb = Math.Clamp(spec.LimitGb.Value, 10, 100000);
            Apply(_remote.Apply(o));
            var after = _remote.Read().Cache;
            return new { success = true, settings = new { after.CacheVideoSequence, after.CachedFrames, after.LimitGb, after.Folder } };
        }

        public object UpdateMisc(MiscSpec spec)
        {
            if (spec == null) throw new McpToolException("spec is required");
            // Like UpdateWebServer, this writes Settings.Default inside the dispatcher without the
            // remote service. Each value passes through its SettingsRules clamp before it is
            // stored.
            return _dispatcher.Invoke(() =>
            {
                var s = Settings.Default;
                if (spec.RenderFps.HasValue) s.FPS = SettingsRules.ClampRenderFps(spec.RenderFps.Value);
                if (spec.AutoPatching.HasValue) s.AutoPatching = spec.AutoPatching.Value;
                if (spec.UndoSteps.HasValue) s.UndoSteps = SettingsRules.ClampUndoSteps(spec.UndoSteps.Value);
                if (spec.MappingPatchCacheThreshold.HasValue) s.MappingPatchCacheThreshold = SettingsRules.ClampPatchCacheThreshold(spec.MappingPatchCacheThreshold.Value);
                s.Save();
                _events.GetEvent<SettingsChangedEvent>().Publish();
                // DescribeMisc reads Settings.Default again after Save, so the reply shows the
                // clamped values that were stored.
                return new { success = true, settings = DescribeMisc() };
            });
        }

        /// <summary>
        /// Converts the error-string result of _remote.Apply into an exception. Null means success;
        /// any other string is translated by SettingsRules.Describe and thrown.
        /// </summary>
        private static void Apply(string error)
        {
            if (error != null) throw new McpToolException(SettingsRules.Describe(error));
        }

        /// <summary>
        /// Used by both Get and UpdateStartup, so both replies carry the same snake_case keys.
        /// ShowFPS is reported as show_fps.
        /// </summary>
        private static object DescribeStartup(StartupOptions o) => new
        {
            run_on_windows_start = o.RunOnWindowsStart,
            open_project_on_startup = o.OpenProjectOnStartup,
            project_filename = o.ProjectFilename,
            start_scheduler_on_startup = o.StartSchedulerOnStartup,
            enable_artnet_on_startup = o.EnableArtNetOnStartup,
            hide_ui_on_auto_load_file = o.HideUiOnAutoLoadFile,
            auto_play_timeline_on_project_open = o.AutoPlayTimelineOnProjectOpen,
            autosave_enabled = o.AutosaveEnabled,
            autosave_interval_minutes = o.AutosaveIntervalMinutes,
            autosave_keep_count = o.AutosaveKeepCount,
            previous_keep_count = o.PreviousKeepCount,
            backup_folder_limit_gb = o.BackupFolderLimitGb,
            autosave_before_export = o.AutosaveBeforeExport,
            backup_use_custom_folder = o.BackupUseCustomFolder,
            backup_custom_folder = o.BackupCustomFolder,
            show_fps = o.ShowFPS
        };

        /// <summary>
        /// Used by both Get and UpdateArtNet, so the reply after an update has the same shape as
        /// the read.
        /// </summary>
        private static object DescribeArtNet(ArtNetOptions o) => new
        {
            enabled = o.Enabled,
            physical_address = o.PhysicalAddress,
            fps = o.Fps,
            send_workers = o.SendWorkers,
            send_via_os_routing = o.SendViaOsRouting,
            sync = o.Sync,
            dont_touch_automatically = o.DontTouchAutomatically
        };

        /// <summary>
        /// Combines stored configuration from Settings.Default with live state from the web-server
        /// service. Enabled and running can therefore disagree, for example right after a start
        /// request while the port is still being bound.
        /// </summary>
        private object DescribeWebServer()
        {
            var s = Settings.Default;
            return new
            {
                enabled = s.WebServerEnable,
                running = _web.IsRunning,
                port = s.WebServerPort,
                allow_http = s.WebServerAllowHttp,
                start_time = _web.StartTime,
                last_error = _web.LastError,
                certificate_required = _web.CertificateRequired
            };
        }

        private static object DescribeMisc()
        {
            // undo_steps is passed through ClampUndoSteps when it is reported, so a stored value
            // outside the allowed range appears in its clamped form. The other fields are reported
            // exactly as stored.
            var s = Settings.Default;
            return new
            {
                render_fps = s.FPS,
                auto_patching = s.AutoPatching,
                undo_steps = SettingsRules.ClampUndoSteps(s.UndoSteps),
                mapping_patch_cache_threshold = s.MappingPatchCacheThreshold
            };
        }
    }
}
