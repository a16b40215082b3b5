/*
 * Starts and runs the program as a headless console process: Main reads the arguments, sets up
 * logging and the settings, builds the dependency container and then waits for Ctrl+C or SIGTERM.
 * CreateContainer registers every service and wires project loads to the trigger runtime.
 * StartAsync then opens a project and starts each part in a fixed order, logging whether each one
 * started or stayed off. StopAsync stops the parts one at a time, so a part that fails to stop
 * does not keep the rest from stopping. The container is built before the try block, so StopAsync
 * can also run after a failed start.
 */
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using System.Xml;
using NLog;
using NorraNia;
using NLog.Config;
using NLog.Targets;
using Prism.Events;
using Prism.Ioc;
using TorveRia.Common;
using TorveRia.Common.Calendar;
using TorveRia.Common.Enums;
using TorveRia.Common.Events;
using TorveRia.Common.Interfaces;
using TorveRia.Common.Interfaces.Diagnostics;
using TorveRia.Common.Interfaces.Redundancy;
using TorveRia.Common.Interfaces.Remote;
using TorveRia.Common.PropertyValues;
using TorveRia.Common.Roles;
using TorveRia.Common.Utils;
using TorveRia.Services;
using TorveRia.Services.Project;
using TorveRia.Triggers;
using TorveRia.Triggers.Config;
using TorveRia.Triggers.Weather;
using TorveRia.Web.Serices;
using TorveRia.Web.Services;

namespace TorveRia;

/// <summary>
/// TorveRia's start, in place of the WPF shell: creates the container and registers the program's
/// services and each part's, loads the settings and a project, sets going what the shell did (web
/// server, MCP server, trigger runtime, scheduler, device diagnostics, foreign Art-Net watch,
/// crash-report pass), then runs headless until Ctrl+C (or SIGTERM) and stops them.
///
/// Usage: TorveRia [project file] [--docs folder]
/// </summary>
public static class Program
{
    private static readonly Logger Log = LogManager.GetCurrentClassLogger();

    public static async Task<int> Main(string[] args)
    {
        string? projectFile = null;
        string? docs = null;
        // The last bare argument becomes the project file. For example, "show.xml --docs D" gives
        // projectFile "show.xml" and docs "D". A trailing "--docs" with nothing after it fails the
        // bounds check and is taken as the project file.
        for (int i = 0; i < args.Length; i++)
        {
            if (args[i] == "--docs" && i + 1 < args.Length) docs = args[++i];
            else if (args[i] is "-h" or "--help")
            {
                Console.WriteLine("Usage: TorveRia [project file] [--docs folder]");
                return 0;
            }
            else projectFile = args[i];
        }

        SettingsService settings = new(docs);
        // Logging is configured before Load, so anything logged while the settings load already
        // reaches the log file in the documents folder.
        ConfigureLogging(settings.PathProgrammDocs);
        Log.Info("TorveRia {0} starting; documents folder {1}", typeof(Program).Assembly.GetName().Version, settings.PathProgrammDocs);
        settings.Load();
        // When no settings file exists yet, the defaults just loaded are written out, so the next
        // start finds a file.
        if (!File.Exists(settings.FilePath)) settings.Save();

        using CancellationTokenSource stopping = new();
        Console.CancelKeyPress += (_, e) =>
        {
            // Setting Cancel keeps the process alive after Ctrl+C, so control returns through the
            // normal stop path instead of ending at once.
            e.Cancel = true;
            stopping.Cancel();
        };
        using PosixSignalRegistration sigterm = PosixSignalRegistration.Create(PosixSignal.SIGTERM, context =>
        {
            // This cancels the default SIGTERM termination in the same way, so services stop
            // through StopAsync.
            context.Cancel = true;
            stopping.Cancel();
        });

        IContainerExtension container = CreateContainer(settings);
        try
        {
            await StartAsync(container, projectFile, stopping.Token);
            Log.Info("TorveRia is running; press Ctrl+C to stop");
            // This never completes by itself; only the stopping token ends it, by throwing the
            // cancellation exception that the first catch accepts.
            await Task.Delay(Timeout.Infinite, stopping.Token);
        }
        catch (OperationCanceledException) when (stopping.IsCancellationRequested)
        {
        }
        catch (Exception ex)
        {
            Log.Fatal(ex, "TorveRia: start failed");
            // Each stop is guarded, so parts that never started or that failed on the way are
            // stopped on a best-effort basis before exit code 1 is returned.
            await StopAsync(container);
            LogManager.Shutdown();
            return 1;
        }

        Log.Info("TorveRia stopping");
        await StopAsync(container);
        Log.Info("TorveRia stopped");
        LogManager.Shutdown();
        return 0;
    }

    /// <summary>Console and the instance's log file (date|level|logger|message, as the log page reads it).</summary>
    public static void ConfigureLogging(string docs)
    {
        const string layout = "${longdate}|${level:uppercase=true}|${logger}|${message}${onexception:${newline}${exception:format=tostring}}";
        LoggingConfiguration config = new();
        ConsoleTarget console = new("console") { Layout = layout };
        // KeepFileOpen false makes the file target open and close the file for each write, so
        // other readers can open it between writes. The file gets Debug and above, while the
        // console gets only Info and above.
        FileTarget file = new("file") { FileName = AppLogFile.PathIn(docs), Layout = layout, KeepFileOpen = false };
        config.AddRule(NLog.LogLevel.Info, NLog.LogLevel.Fatal, console);
        config.AddRule(NLog.LogLevel.Debug, NLog.LogLevel.Fatal, file);
        LogManager.Configuration = config;
    }

    /// <summary>
    /// The container with the program's services and each part's registrations; it is set as
    /// ContainerLocator's container.
    /// </summary>
    public static IContainerExtension CreateContainer(SettingsService settings)
    {
        ContainerExtension container = new();
        // The locator is set first, so code that reaches the container through ContainerLocator
        // finds this one while the rest is being registered and resolved.
        ContainerLocator.SetContainerExtension(container);

        // One settings object is registered under both its class and its interface, so both
        // resolve to the same instance. The dispatcher below is shared across three types in the
        // same way.
        container.RegisterInstance<SettingsService>(settings);
        container.RegisterInstance<ISettingsService>(settings);
        container.RegisterSingleton<IEventAggregator, EventAggregator>();
        container.RegisterSingleton<IApplicationStatusService, ApplicationStatusService>();
        container.RegisterSingleton<IProjectRoleService, ProjectRoleService>();

        UiDispatcher dispatcher = new();
        container.RegisterInstance<UiDispatcher>(dispatcher);
        container.RegisterInstance<IUIDispatcher>(dispatcher);
        container.RegisterInstance<IUIService>(dispatcher);
        ProjectRoles.AttachUiDispatcher(dispatcher);
        GeolocationHelper.SettingsService = settings;

        container.RegisterSingleton<ILicenseSnapshotProvider, LicenseSnapshotProvider>();
        container.RegisterSingleton<IRuntimeEntitlements, RuntimeEntitlements>();
        container.RegisterSingleton<ISystemInfoService, SystemInfoService>();
        container.RegisterSingleton<ICurrentLsProjectService, CurrentLsProjectService>();
        container.RegisterSingleton<ILastProjectManager, LastProjectManager>();
        container.RegisterSingleton<IProjectIoService, ProjectIoService>();
        // The Art-Net card chosen through the remote settings (settings.json) comes back at each start.
        container.RegisterSingleton<IArtNetEngine>(_ => new ArtNetEngine { DefaultPhysicalAddress = PhysicalAddress.TryParse(settings.Remote.ArtNet.PhysicalAddress, out PhysicalAddress? card) ? card : PhysicalAddress.None });
        container.RegisterSingleton<IRemoteSettingsService, RemoteSettingsService>();
        container.RegisterSingleton<IMediaPlayer, MediaPlayer>();
        container.RegisterSingleton<IGroupPlaybackService, GroupPlaybackService>();
        container.RegisterSingleton<ICompositionNamingService, CompositionNamingService>();
        container.RegisterSingleton<ICalendarEventService, CalendarEventService>();
        container.RegisterSingleton<IWebSceneViewService, WebSceneViewService>();
        container.RegisterSingleton<IWebServerService, WebServerService>();
        container.RegisterSingleton<RedundancyService>();
        // The interface maps onto the class registration, so both resolve to one redundancy
        // service. StartAsync and StopAsync resolve the class.
        container.RegisterSingleton<IRedundancyService>(c => c.Resolve<RedundancyService>());

        container.RegisterSingleton<IPropertyValueSearchService, PropertyValueSearchService>();

        // The engine object the parts reach through LSEngine.Instance: filled by the start.
        LSEngine engine = new();
        container.RegisterInstance<LSEngine>(engine);
        LSEngine.Instance = engine;

        // The delegate reads the current project each time it runs, so the configuration service
        // follows whichever project is loaded.
        container.RegisterSingleton<ITriggerConfigurationService>(c => new TriggerConfigurationService(() => c.Resolve<ICurrentLsProjectService>().CurrentProject));
        container.RegisterSingleton<WebControlTriggerSource>();
        container.RegisterSingleton<IWebControlTriggerSource>(c => c.Resolve<WebControlTriggerSource>());
        // When OSC input is off, the port is null and the source binds no socket until Listen
        // gives it a port.
        container.RegisterSingleton<OscTriggerSource>(_ => new OscTriggerSource(settings.Remote.Osc.Enabled ? settings.Remote.Osc.InputPort : null));
        container.RegisterSingleton<WebControlLayoutService>();
        container.RegisterSingleton<IWebControlLayoutService>(c => c.Resolve<WebControlLayoutService>());
        // The source sequence is turned into a list once, when the runtime is first resolved. The
        // fourth argument is null, so property writes run on the runtime's own thread. Triggers
        // that log to file append to logs/triggers.log under the documents folder.
        container.RegisterSingleton<ITriggerRuntime>(c => new TriggerRuntime(
            TriggerSources(c).ToList(),
            c.Resolve<IPropertyValueSearchService>(),
            Path.Combine(settings.PathProgrammDocs, "logs", "triggers.log"),
            null));
        // A project that loads brings its triggers to the runtime.
        container.Resolve<IEventAggregator>().GetEvent<ProjectLoadedEvent>().Subscribe(_ =>
            container.Resolve<ITriggerRuntime>().ReplaceTriggers(container.Resolve<ITriggerConfigurationService>().Load()));

        // The support and MCP parts add their registrations after the core services are
        // registered.
        Support.ServiceRegistration.Register(container);
        Mcp.ServiceRegistration.Register(container);
        return container;
    }

    /// <summary>The trigger sources: web controls, Art-Net, OSC (listening while enabled), Modbus, weather, MIDI.</summary>
    private static IEnumerable<ITriggerSource> TriggerSources(IContainerProvider c)
    {
        yield return c.Resolve<WebControlTriggerSource>();
        yield return new ArtNetTriggerSource(ArtNetTriggerSource.DefaultPort);
        yield return c.Resolve<OscTriggerSource>();
        // The Modbus and weather sources get delegates instead of values, so each poll sees the
        // project that is current at that moment. With no project, Modbus gets an empty target
        // list and weather gets null.
        yield return new ModbusTriggerSource(() => c.Resolve<ICurrentLsProjectService>().CurrentProject?.ModBusProjectData.PollTargets ?? []);
        yield return new WeatherTriggerSource(() => c.Resolve<ICurrentLsProjectService>().CurrentProject?.WeatherProjectData);
        yield return new MidiTriggerSource();
    }

    /// <summary>
    /// Marks the program running, opens the project and sets going each part, logging what it
    /// started and what stayed off.
    /// </summary>
    public static async Task StartAsync(IContainerProvider container, string? projectFile, CancellationToken ct)
    {
        ISettingsService settings = container.Resolve<ISettingsService>();
        container.Resolve<IApplicationStatusService>().Status = ApplicationStatus.None;

        // The project is opened before the Art-Net engine is wired, so the engine below picks up
        // the grid and DMX storage of the loaded or new project.
        await OpenProjectAsync(container, projectFile);

        IArtNetEngine artNet = container.Resolve<IArtNetEngine>();
        // Init always runs; output starts only when the settings ask for Art-Net on startup.
        artNet.Init();
        if (settings.EnableArtNetOnStartup) artNet.Start();
        LSEngine engine = container.Resolve<LSEngine>();
        engine.ArtNetEngine = artNet;
        engine.DmxUsbService = container.Resolve<ICurrentLsProjectService>().CurrentProject?.DmxUsbStorage;
        engine.Grid = container.Resolve<ICurrentLsProjectService>().CurrentProject?.Grid;
        engine.NewProject = _ => OpenNewProject(container);
        // This keeps the engine's grid and DMX storage in step with every project loaded later.
        container.Resolve<IEventAggregator>().GetEvent<ProjectLoadedEvent>().Subscribe(project =>
        {
            engine.Grid = project.Grid;
            engine.DmxUsbService = project.DmxUsbStorage;
        });
        engine.EngineRunningStatus = RunStatus.Running;
        Log.Info("Art-Net engine: {0} (output stand-in)", artNet.Status);

        ITriggerRuntime triggers = container.Resolve<ITriggerRuntime>();
        // The runtime's StartAsync binds each source's listener before it returns. The web control
        // source is configured afterwards with the trigger list current at that point.
        await triggers.StartAsync();
        container.Resolve<IWebControlTriggerSource>().Configure(triggers.CurrentTriggers, container.Resolve<IPropertyValueSearchService>());
        Log.Info("Trigger runtime: started ({0} triggers)", triggers.CurrentTriggers.Count);

        StartWebServer(container, settings);

        IMcpServerService mcp = container.Resolve<IMcpServerService>();
        mcp.Start();
        if (mcp.IsRunning) Log.Info("MCP server: started on 127.0.0.1:{0}", mcp.Port);
        else if (!container.Resolve<IRuntimeEntitlements>().IsMcpAllowed()) Log.Warn("MCP server: refused - no licence allows it; TorveRia runs on without it");
        else Log.Warn("MCP server: not started");

        ICalendarEventService calendar = container.Resolve<ICalendarEventService>();
        calendar.StartManager();
        // LoadCalendarState is called only when the service is the concrete CalendarEventService;
        // any other implementation starts without a restored state.
        if (calendar is CalendarEventService scheduler) scheduler.LoadCalendarState();
        if (settings.StartSchedulerOnStartup) calendar.CurrentRunState = CalendarRunState.Run;
        Log.Info("Scheduler: started ({0})", calendar.CurrentRunState);

        RedundancyService redundancy = container.Resolve<RedundancyService>();
        redundancy.Start();
        // A non-empty SocketError after Start means the redundancy port could not be opened.
        // Enabled is checked first, so a disabled service logs "off" whatever its socket state.
        string socketError = redundancy.Status().SocketError;
        if (!redundancy.Settings.Enabled) Log.Info("Redundancy: off (not enabled in its settings)");
        else if (socketError.Length > 0) Log.Warn("Redundancy: not started - port {0} cannot be opened ({1}); TorveRia runs on without it", redundancy.Settings.Port, socketError);
        else Log.Info("Redundancy: started");

        container.Resolve<IDeviceDiagnosticsService>().Start();
        Log.Info("Device diagnostics: started");

        container.Resolve<IForeignArtNetSenderMonitor>().Start();
        Log.Info("Foreign Art-Net sender watch: started");

        IRemoteSupportService support = container.Resolve<IRemoteSupportService>();
        // The crash-report pass is not awaited, so start-up does not wait for it. Its exceptions
        // are caught inside the task. Task.Run gets CancellationToken.None so the task always
        // starts, while ct still reaches the pass itself.
        _ = Task.Run(async () =>
        {
            try
            {
                await support.ProcessCrashReportsAtStartupAsync(ct);
                Log.Info("Crash-report pass: done");
            }
            catch (OperationCanceledException)
            {
            }
            catch (Exception ex)
            {
                Log.Warn(ex, "Crash-report pass failed");
            }
        }, CancellationToken.None);
        // This line is logged as soon as the pass is scheduled, so it can appear before the pass's
        // own "done" or failure line.
        Log.Info("Crash-report pass: started");
    }

    /// <summary>The file given on the command line, else the settings' auto-load file, else a new empty project.</summary>
    private static async Task OpenProjectAsync(IContainerProvider container, string? projectFile)
    {
        ISettingsService settings = container.Resolve<ISettingsService>();
        string? file = projectFile;
        // The auto-load file is used only when no file was given, auto-load is on and a file name
        // is set.
        if (file == null && settings.AutoLoadFile && !string.IsNullOrEmpty(settings.AutoLoadFileName))
            file = settings.AutoLoadFileName;

        if (file != null)
        {
            try
            {
                XmlDocument document = new();
                // Relative paths resolve against the current directory. Any failure while reading
                // or loading is logged and falls through to a new empty project.
                document.Load(Path.GetFullPath(file));
                await container.Resolve<IProjectIoService>().LoadAsync(document, Path.GetFullPath(file));
                return;
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Project: {0} could not be opened", file);
            }
        }

        OpenNewProject(container);
        Log.Info("Project: new empty project");
    }

    /// <summary>A new empty project becomes the current one (the start without a file, and the engine's StartNew).</summary>
    private static void OpenNewProject(IContainerProvider container)
    {
        ICurrentLsProjectService current = container.Resolve<ICurrentLsProjectService>();
        LsProject project = new();
        project.ProjectMediaLibrary.CreateNewProject();
        // Project roles are reset before BeginLoad, so the new project starts without the previous
        // project's roles. BeginLoad and EndLoad are called as a pair.
        container.Resolve<IProjectRoleService>().ResetForNewProject();
        current.BeginLoad(project);
        current.EndLoad();
    }

    private static void StartWebServer(IContainerProvider container, ISettingsService settings)
    {
        IWebServerService web = container.Resolve<IWebServerService>();
        try
        {
            // A certificate failure is only logged; the server can still try to start, and the
            // final branch then reports whether a trusted certificate was required.
            RootCAHelper.GetOrCreate(settings.PathProgrammDocs);
        }
        catch (Exception ex)
        {
            Log.Warn(ex, "Web server: root certificate could not be created or trusted");
        }
        // Whether the server should start comes from the static settings object, not from the
        // settings service.
        bool enabled = NorraNia.Properties.Settings.Default.WebServerEnable;
        if (enabled) web.Start();
        // Start may leave the server stopped. The branches report why, checking in turn: licence,
        // the enable flag, then the certificate.
        if (web.IsRunning) Log.Info("Web server: started on port {0}", web.Port);
        else if (!container.Resolve<IRuntimeEntitlements>().IsWebServerAllowed()) Log.Warn("Web server: refused - no licence allows it; TorveRia runs on without it");
        else if (!enabled) Log.Info("Web server: off (WebServerEnable is off in {0})", NorraNia.Properties.Settings.FilePath);
        else Log.Warn("Web server: not started{0}", web.CertificateRequired ? " - root certificate not trusted" : "");
    }

    public static async Task StopAsync(IContainerProvider container)
    {
        // Each stop runs in its own guard, so one part that throws is logged and the parts after
        // it are still stopped.
        void Try(string part, Action stop)
        {
            try
            {
                stop();
                Log.Info("{0}: stopped", part);
            }
            catch (Exception ex)
            {
                Log.Warn(ex, "{0}: stop failed", part);
            }
        }

        // Parts stop roughly in the reverse order of start, and the scheduler saves its state
        // before its manager stops.
        Try("Foreign Art-Net sender watch", () => container.Resolve<IForeignArtNetSenderMonitor>().Stop());
        Try("Device diagnostics", () => container.Resolve<IDeviceDiagnosticsService>().Stop());
        Try("Scheduler", () =>
        {
            ICalendarEventService calendar = container.Resolve<ICalendarEventService>();
            calendar.SaveCalendarState();
            calendar.StopManager();
        });
        Try("Redundancy", () => container.Resolve<RedundancyService>().Stop());
        Try("MCP server", () => container.Resolve<IMcpServerService>().Stop());
        Try("Web server", () => container.Resolve<IWebServerService>().Stop());
        Try("Art-Net", () => container.Resolve<IArtNetEngine>().Stop());
        Try("Player", () => container.Resolve<IMediaPlayer>().Stop());
        container.Resolve<LSEngine>().EngineRunningStatus = RunStatus.Stopped;
        try
        {
            // The trigger runtime is disposed last and outside Try because disposal is
            // asynchronous. It cancels its loops, waits for them and disposes every source, which
            // closes the OSC socket.
            await container.Resolve<ITriggerRuntime>().DisposeAsync();
            Log.Info("Trigger runtime: stopped");
        }
        catch (Exception ex)
        {
            Log.Warn(ex, "Trigger runtime: stop failed");
        }
        // The program is marked Stopped only after every part, including the trigger runtime, has
        // been told to stop.
        container.Resolve<IApplicationStatusService>().Status = ApplicationStatus.Stopped;
    }
}
