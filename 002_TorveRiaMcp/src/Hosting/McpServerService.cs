/*
 * Runs an MCP server over HTTP inside the application, bound to localhost, and starts or stops it
 * according to a license entitlement. Start records that a server is wanted, resolves the
 * entitlements once and subscribes to their Changed event, and then calls TryStart, which builds
 * the host only if the license allows it. When the entitlements change, OnEntitlementsChanged
 * starts a deferred host or stops a running one while a start is still requested. Stop clears that
 * request, so later license changes leave the server down. Options, including the port and token,
 * are loaded on every start and cleared on every stop. RotateToken rebuilds a running host with
 * the new token.
 */
using TorveRia.Common.Interfaces;
using TorveRia.Mcp.Tools;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Server.Kestrel.Core;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using ModelContextProtocol.Protocol;
using NLog;
using Prism.Ioc;
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;

namespace TorveRia.Mcp.Hosting
{
	/// <summary>
	/// Hosts the TorveRia MCP server: a Kestrel instance bound to localhost serving the MCP
	/// endpoint over HTTP, protected by a bearer token.
	/// </summary>
	public sealed class McpServerService : IMcpServerService
	{
		private static readonly NLog.ILogger Log = LogManager.GetCurrentClassLogger();

		/// <summary>
		/// A non-null host is the running state; IsRunning, Port and Token all follow from it and
		/// from _options.
		/// </summary>
		private IHost _host;
		private McpServerOptions _options;
		private DateTime? _startTime;
		private IRuntimeEntitlements _entitlements;
		/// <summary>
		/// Set by Start and cleared only by Stop. License changes act only while it is true, so
		/// they never revive a server the user stopped.
		/// </summary>
		private bool _startRequested;
		/// <summary>
		/// Keeps the refusal message to once per Start call, however many license changes follow.
		/// </summary>
		private bool _licenseRefusalLogged;

		public bool IsRunning => _host != null;

		/// <summary>
		/// Reads 0 and an empty token whenever the server is down, because _options is cleared on
		/// stop and on a failed start.
		/// </summary>
		public int Port => _options?.Port ?? 0;

		public string Token => _options?.Token ?? string.Empty;

		public DateTime? StartTime => _startTime;

		public event EventHandler RunningChanged;

		/// <summary>
		/// Starts the server when allowed. Safe to call while the license is not yet known: the
		/// server start then waits, and the license state decides when it goes up.
		/// </summary>
		public void Start()
		{
			if (_host != null)
				return;
			_startRequested = true;
			_licenseRefusalLogged = false;
			EnsureEntitlements();
			TryStart();
		}

		private void EnsureEntitlements()
		{
			if (_entitlements != null)
				return;
			try
			{
				// If resolution fails, _entitlements stays null, which IsLicenseAllowed treats as
				// allowed. The next Start or RotateToken tries to resolve it again.
				_entitlements = Prism.Ioc.ContainerLocator.Container.Resolve<IRuntimeEntitlements>();
				_entitlements.Changed += OnEntitlementsChanged;
			}
			catch (Exception e)
			{
				Log.Warn(e, "MCP: failed to resolve IRuntimeEntitlements");
			}
		}

		private void OnEntitlementsChanged(object sender, EventArgs e)
		{
			if (!_startRequested)
				return;
			if (_host != null)
			{
				if (IsLicenseAllowed())
					return;
				Log.Warn("MCP server stopped: the license no longer allows MCP (no active license or it has expired)");
				// StopHost is used instead of Stop so _startRequested stays true and the server
				// comes back once the license allows it again.
				StopHost();
			}
			else
			{
				// A failed deferred start is logged and not rethrown, so the exception does not
				// reach whoever raised Changed.
				try { TryStart(); }
				catch (Exception ex) { Log.Warn(ex, "MCP: deferred start after license change failed"); }
			}
		}

		private void TryStart()
		{
			if (_host != null)
				return;
			if (!IsLicenseAllowed())
			{
				if (!_licenseRefusalLogged)
				{
					_licenseRefusalLogged = true;
					Log.Info("MCP server not started: an active license is required (no license or it has expired); will start once the license is confirmed");
				}
				return;
			}

			StartHost();
		}

		/// <summary>Builds and starts the web host; called once the licence check has passed.</summary>
		internal void StartHost()
		{
			// The options are loaded again on each start, so a token changed by RotateToken takes
			// effect on the next host.
			var opts = McpServerOptions.LoadOrCreate();
			_options = opts;

			try
			{
				var builder = WebApplication.CreateBuilder();
				builder.Logging.ClearProviders();
				builder.Logging.AddFilter("Microsoft", Microsoft.Extensions.Logging.LogLevel.Warning);
				// ListenLocalhost binds the loopback interfaces only, on the configured port.
				builder.WebHost.ConfigureKestrel(k => k.ListenLocalhost(opts.Port));
				builder.Services
					.AddMcpServer(serverOpts =>
					{
						serverOpts.ServerInfo = new Implementation
						{
							Name = "TorveRia",
							Version = typeof(McpServerService).Assembly.GetName().Version?.ToString() ?? "0.0.0"
						};
						// This text is sent to MCP clients as the server's instructions and
						// describes the workflow the registered tools are meant to follow.
						serverOpts.ServerInstructions =
							"TorveRia 4 is lighting-control software: fixtures are patched on a 2D mapping field (cells), shown in a 3D scene (meters, Z up) and driven by scenes (layers of effects).\n" +
							"Building a project from documentation: do it end to end, ask only if a required fact is missing, finish with a short report.\n" +
							"1. Look first: project_get_info, mapping_summary, device_list, scene_summary. project_new starts empty; delete its placeholder scenes you do not use.\n" +
							"2. Model: scene_import_model; its bounds_m says where it stands and how big it is. OBJ units are meters, file Y becomes scene Z. An FBX/USD file may carry the light lines and fixtures themselves: they arrive as scene splines and lights (extras.pixels_per_meter). For those, replace steps 4 and 6 with scene_transfer_to_mapping (use_camera lays them out as the camera sees them) and, after step 5, patch_move_to_port.\n" +
							"3. Field: choose cells per meter (1 pixel = 1 cell reads best), then mapping_set_field_size.\n" +
							"4. Fixtures: LED lines are splines (patch_add_batch, pixel_count). A port carries universes_per_port x 512 channels - split long lines so that each piece fits one port.\n" +
							"5. Devices: device_create_converter until there are enough ports; universes chain automatically. Pass port_id and group_name to patch_add_batch (one call per port).\n" +
							"6. 3D: scene_transfer_from_mapping fits the WHOLE patch box into width_m x height_m around the origin; then scene_set_transform - position_m is absolute, offset_m moves a group. Compare with the model's bounds_m.\n" +
							"7. Scenes: composition_add, composition_add_effect, composition_get_effect_params before setting values; composition_set_layer_groups cuts a layer by fixture groups. A drawing under the fixtures is a PictureFromFile layer with isBackground = true.\n" +
							"8. Check and save: verify_mapping, playback_play, scene_camera_set right before verify_screenshot, project_save.\n" +
							"Every edit is an undo step (history_undo). Art-Net output is switched on by the user.";
					})
					.WithHttpTransport()
					.WithTools<ProjectTools>()
					.WithTools<EngineTools>()
					.WithTools<CompositionTools>()
					.WithTools<MappingTools>()
					.WithTools<MappingViewTools>()
					.WithTools<HistoryTools>()
					.WithTools<DrawingImportTools>()
					.WithTools<ExportTools>()
					.WithTools<PlayerTools>()
					.WithTools<UiTools>()
					.WithTools<PatchTools>()
					.WithTools<GroupTools>()
					.WithTools<DeviceTools>()
					.WithTools<VerifyTools>()
					.WithTools<FixtureLibraryTools>()
					.WithTools<SceneTools>()
					.WithTools<LightingTools>()
					.WithTools<SettingsTools>()
					.WithTools<PlaybackTools>()
					.WithTools<TriggerTools>()
					.WithTools<EffectsTools>()
					.WithTools<PlaylistTools>()
					.WithTools<CalendarTools>();
				builder.Services.AddSingleton(opts);
				var app = builder.Build();
				// The token check is registered before MapMcp, so a request passes through it
				// before the MCP endpoint runs.
				app.UseMiddleware<McpAuthMiddleware>(opts.Token);
				app.MapMcp();
				app.StartAsync().GetAwaiter().GetResult();
				// The host is stored only after StartAsync returns, so a failed start leaves
				// IsRunning false.
				_host = app;
				_startTime = DateTime.UtcNow;
				Log.Info("MCP server started on http://127.0.0.1:{0}", opts.Port);
				// Only a masked form of the token goes to the log; see MaskToken.
				Log.Info("MCP token: {0}", MaskToken(opts.Token));
				RunningChanged?.Invoke(this, EventArgs.Empty);
			}
			catch (Exception e)
			{
				Log.Error(e, "MCP server failed to start");
				// The fields are reset and the exception is rethrown, so Start and RotateToken see
				// the failure, while a deferred start catches it in OnEntitlementsChanged.
				_host = null;
				_options = null;
				_startTime = null;
				throw;
			}
		}

		/// <summary>
		/// With no license, <see cref="TryStart"/> never binds the server. When the entitlements are
		/// unavailable or the check fails, the server is allowed.
		/// </summary>
		private bool IsLicenseAllowed()
		{
			if (_entitlements == null)
				return true;
			// A failing check counts as allowed, in the same way as missing entitlements.
			try { return _entitlements.IsMcpAllowed(); }
			catch (Exception e) { Log.Warn(e, "MCP: license check failed"); return true; }
		}

		/// <summary>
		/// Replaces the persistent token and restarts a running server.
		/// </summary>
		public void RotateToken()
		{
			EnsureEntitlements();
			if (!IsLicenseAllowed())
			{
				Log.Info("MCP token not rotated: an active license is required");
				return;
			}
			// The stored token changes even when no host is running; the next start loads it.
			McpServerOptions.RotateToken();
			if (_host != null)
			{
				// The old host is stopped here first, so its port is free before the new host binds.
				var oldHost = _host;
				try { oldHost.StopAsync().GetAwaiter().GetResult(); }
				catch (Exception e) { Log.Warn(e, "MCP server stop"); }
				// Stop clears the start request and starts a background stop on the host that has
				// already been stopped, and Start then builds a new host that loads the rotated
				// token.
				Stop();
				Start();
			}
		}

		public void Stop()
		{
			_startRequested = false;
			StopHost();
		}

		/// <summary>
		/// Stops and disposes the host in the background so the caller is not blocked.
		/// </summary>
		private void StopHost()
		{
			var host = _host;
			if (host == null)
				return;
			// The field is cleared before the background work begins, so IsRunning is false at
			// once and a repeated call returns early.
			_host = null;
			Task.Run(async () =>
			{
				try { await host.StopAsync().ConfigureAwait(false); }
				catch (Exception e) { Log.Warn(e, "MCP server stop"); }
				try
				{
					// Disposal waits on the background thread, after the stop has finished or
					// failed.
					if (host is IAsyncDisposable d)
						d.DisposeAsync().AsTask().Wait();
				}
				catch { }
			});
			_options = null;
			_startTime = null;
			Log.Info("MCP server stopped");
			RunningChanged?.Invoke(this, EventArgs.Empty);
		}

		/// <summary>
		/// Ready-to-paste configuration for an MCP client, bridged over HTTP through `mcp-remote`.
		/// On Windows the resolved `npx.cmd` is emitted as an absolute path in short 8.3 form so
		/// paths containing spaces survive; the token is sent as the `Authorization: Bearer` header.
		/// </summary>
		public string GetJsonConfigSnippet()
		{
			// An empty string is returned while the server is not running.
			if (_options == null)
				return string.Empty;
			var npx = ResolveNpxCommand();
			var config = new { mcpServers = new { torveria = new
			{
				command = npx,
				args = new string[]
				{
					"-y",
					"mcp-remote",
					$"http://127.0.0.1:{_options.Port}/",
					"--header",
					"Authorization: Bearer " + _options.Token
				}
			} } };
			// This produces indented JSON with an mcpServers object holding one torveria entry,
			// whose command is npx and whose args run mcp-remote against the local URL with the
			// bearer header.
			return JsonSerializer.Serialize(config, new JsonSerializerOptions { WriteIndented = true });
		}

		private static string ResolveNpxCommand()
		{
			if (!RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
				return "npx";
			try
			{
				// The PATH directories are scanned in order, and the first that contains npx.cmd
				// wins. If none does, or the scan throws, the bare "npx" is used.
				var pathVar = Environment.GetEnvironmentVariable("PATH") ?? string.Empty;
				foreach (var dir in pathVar.Split(Path.PathSeparator))
				{
					if (string.IsNullOrWhiteSpace(dir))
						continue;
					var candidate = Path.Combine(dir, "npx.cmd");
					if (File.Exists(candidate))
						return GetShortPath(candidate);
				}
			}
			catch (Exception e)
			{
				Log.Warn(e, "ResolveNpxCommand failed; falling back to 'npx'");
			}
			return "npx";
		}

		private static string GetShortPath(string longPath)
		{
			// GetShortPathName returns 0 on failure, or the size it needs when 260 characters are
			// too few. Both cases fall back to the long path.
			var sb = new StringBuilder(260);
			uint r = GetShortPathName(longPath, sb, sb.Capacity);
			if (r == 0 || r > (uint)sb.Capacity)
				return longPath;
			return sb.ToString();
		}

		[DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
		private static extern uint GetShortPathName([MarshalAs(UnmanagedType.LPWStr)] string longPath, [MarshalAs(UnmanagedType.LPWStr)] StringBuilder shortPath, int bufferSize);

		public static string MaskToken(string token)
		{
			if (string.IsNullOrEmpty(token))
				return "(none)";
			// For a token of eight characters, the result is an ellipsis followed by its last
			// four. A token of four characters or fewer is shown as the ellipsis alone.
			if (token.Length > 4)
				return "…" + token.Substring(token.Length - 4);
			return "…";
		}
	}
}
