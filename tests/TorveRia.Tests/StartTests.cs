/*
 * Exercises the program's start path and its services in one class, each test working over a temp
 * documents folder. It covers container registration, settings and project persistence, and
 * licence gating of the web and MCP servers. It also covers the calendar's recurrence expansion,
 * and Program.StartAsync and StopAsync with a bad project file and with scheduler state carried
 * across two containers. Where a value must survive, it is written through one instance or
 * container and read through a new one.
 */
using System.Xml;
using Prism.Events;
using Prism.Ioc;
using TorveRia.Common;
using TorveRia.Common.Calendar;
using TorveRia.Common.Enums;
using TorveRia.Common.Interfaces;
using TorveRia.Common.Interfaces.Diagnostics;
using TorveRia.Common.Interfaces.Redundancy;
using TorveRia.Common.Interfaces.Remote;
using TorveRia.Common.PropertyValues;
using TorveRia.Common.Roles;
using TorveRia.Services;
using TorveRia.Services.Project;
using TorveRia.Triggers;
using TorveRia.Triggers.Config;
using TorveRia.Web.Services;

namespace TorveRia.Tests;

/// <summary>The start (Program) and the program's services. One class: the container locator is static.</summary>
public sealed class StartTests : IDisposable
{
    private readonly string _docs = Path.Combine(Path.GetTempPath(), "torveria-start-" + Guid.NewGuid().ToString("N"));

    public void Dispose()
    {
        if (Directory.Exists(_docs)) Directory.Delete(_docs, true);
    }

    private IContainerExtension Container() => Program.CreateContainer(new SettingsService(_docs));

    [Fact]
    public void Start_registers_and_resolves_every_service_the_parts_ask_for()
    {
        IContainerExtension c = Container();
        // Every type below must resolve to a non-null instance; the type name is the failure
        // message.
        Type[] asked =
        [
            typeof(ISettingsService), typeof(IEventAggregator), typeof(IApplicationStatusService), typeof(IProjectRoleService),
            typeof(IUIDispatcher), typeof(IUIService), typeof(IRuntimeEntitlements), typeof(ILicenseSnapshotProvider),
            typeof(ISystemInfoService), typeof(ICurrentLsProjectService), typeof(ILastProjectManager), typeof(IProjectIoService),
            typeof(IArtNetEngine), typeof(IRemoteSettingsService), typeof(IMediaPlayer), typeof(IGroupPlaybackService),
            typeof(ICompositionNamingService), typeof(ICalendarEventService), typeof(IWebSceneViewService), typeof(IWebServerService),
            typeof(IRedundancyService), typeof(IPropertyValueSearchService), typeof(ITriggerConfigurationService),
            typeof(WebControlTriggerSource), typeof(IWebControlTriggerSource), typeof(WebControlLayoutService), typeof(ITriggerRuntime),
            typeof(IDeviceDiagnosticsService), typeof(IForeignArtNetSenderMonitor), typeof(IRemoteSupportService),
            typeof(IMcpServerService), typeof(NorraNia.LSEngine), typeof(Mcp.Actions.IProjectActions), typeof(Mcp.Actions.IPlaybackActions),
            typeof(Mcp.Actions.ICalendarActions), typeof(Mcp.Actions.ITriggerActions), typeof(Mcp.Actions.ISettingsActions),
            typeof(Mcp.Actions.ICompositionActions), typeof(Mcp.Actions.IGroupActions), typeof(Mcp.Actions.ISceneActions),
        ];
        foreach (Type type in asked)
            Assert.True(c.Resolve(type) != null, type.Name);
        Assert.Same(c, ContainerLocator.Container);
    }

    [Fact]
    public void Settings_persist_in_the_documents_folder()
    {
        // No Save is called, so setting the properties alone must write them to the documents
        // folder for second to load.
        SettingsService first = new(_docs) { WebServerPort = 9443, AutoLoadFile = true, AutoLoadFileName = "show.ls" };
        first.Language = "de";

        SettingsService second = new(_docs);
        second.Load();

        Assert.Equal(9443, second.WebServerPort);
        Assert.True(second.AutoLoadFile);
        Assert.Equal("show.ls", second.AutoLoadFileName);
        Assert.Equal("de", second.Language);
    }

    [Fact]
    public async Task A_project_saves_and_loads_back_equal()
    {
        IContainerExtension c = Container();
        IProjectIoService io = c.Resolve<IProjectIoService>();
        ICurrentLsProjectService current = c.Resolve<ICurrentLsProjectService>();
        string file = Path.Combine(_docs, "show.ls");

        LsProject project = new();
        current.BeginLoad(project);
        current.EndLoad();
        project.Preferences.LastExportFolder = "/exports";
        project.Preferences.FixturesMaskExportProperties.MaskExportTextureWidth = 640;
        MyCalendarJsonEvent evening = new()
        {
            Title = "Evening", Priority = 2, Freq = Frequency.WEEKLY, ByWeekDay = [WeekDay.FR, WeekDay.SA],
            StartDate = "2026-01-01", FromTime = "18:00", ToTime = "23:30",
            WhatPlaying = new WhatPlaying { EntityType = EntityType.Composition, EntityId = 3 },
        };
        // The event has a weekly rule, two weekdays and what it plays, so the round trip covers
        // its nested values.
        project.CalendarEventStorage.AddEvent(evening);
        IProjectRoleService roles = c.Resolve<IProjectRoleService>();
        roles.SetPassword(ProjectRole.Engineer, "secret");
        await io.SaveAsync(file, new SaveOptions());
        // Resets the roles before loading, so HasPassword below can only be true if the password
        // came back from the file.
        roles.ResetForNewProject();

        XmlDocument doc = new();
        doc.Load(file);
        await io.LoadAsync(doc, file);

        ILSProject loaded = current.CurrentProject!;
        // The load builds a new project object rather than refilling the saved one.
        Assert.NotSame(project, loaded);
        Assert.Equal(file, loaded.Filename);
        Assert.Equal("/exports", loaded.Preferences.LastExportFolder);
        Assert.Equal(640, loaded.Preferences.FixturesMaskExportProperties.MaskExportTextureWidth);
        Assert.Equal(evening, Assert.Single(loaded.CalendarEventStorage.Events));
        Assert.True(roles.HasPassword(ProjectRole.Engineer));
        // The file records the assembly version of LsProject that saved it.
        Assert.Equal(typeof(LsProject).Assembly.GetName().Version, io.LoadVersion(doc));
        // The file heads the last-projects list after the save and load.
        Assert.Equal(file, c.Resolve<ILastProjectManager>().LastProjectsList.First().Filename);

        string again = Path.Combine(_docs, "again.ls");
        await io.SaveAsync(again, new SaveOptions());
        // Saving the loaded project again gives identical text even though the file name differs.
        // So nothing written depends on the file's own path or changes between saves.
        Assert.Equal(File.ReadAllText(file), File.ReadAllText(again));
    }

    [Fact]
    public void Without_a_licence_the_web_and_MCP_servers_stay_off()
    {
        IContainerExtension c = Container();
        IRuntimeEntitlements entitlements = c.Resolve<IRuntimeEntitlements>();
        IWebServerService web = c.Resolve<IWebServerService>();
        IMcpServerService mcp = c.Resolve<IMcpServerService>();

        // Start is called on both servers, yet with no licence neither comes up.
        web.Start();
        mcp.Start();

        Assert.False(entitlements.HasLicense);
        Assert.False(entitlements.IsWebServerAllowed());
        Assert.False(entitlements.IsMcpAllowed());
        // Without a licence, even a quota check at 1 is over.
        Assert.True(entitlements.IsOverDmxQuota(1));
        Assert.False(web.IsRunning);
        Assert.False(mcp.IsRunning);
    }

    [Fact]
    public void The_scheduler_resolves_a_weekly_night_window_up_to_its_count()
    {
        MyCalendarJsonEvent nights = new()
        {
            Title = "Nights", Freq = Frequency.WEEKLY, ByWeekDay = [WeekDay.FR, WeekDay.SA], Count = 3,
            StartDate = "2026-01-02", FromTime = "22:00", ToTime = "02:00",
        };

        // The window is one month, yet Count = 3 stops the list after three spans: a Friday, a
        // Saturday, then the next Friday. The Saturday after that is still inside the window but
        // is left out. Because ToTime is before FromTime, each span ends at 02:00 the next day.
        var spans = CalendarEventService.OccurrencesOf(nights, new DateTime(2026, 1, 1), new DateTime(2026, 2, 1)).ToList();

        Assert.Equal(
        [
            (new DateTime(2026, 1, 2, 22, 0, 0), new DateTime(2026, 1, 3, 2, 0, 0)),
            (new DateTime(2026, 1, 3, 22, 0, 0), new DateTime(2026, 1, 4, 2, 0, 0)),
            (new DateTime(2026, 1, 9, 22, 0, 0), new DateTime(2026, 1, 10, 2, 0, 0)),
        ], spans);
    }

    // The start and the stop as Program runs them: a project that does not open, the scheduler's state.

    [Fact]
    public async Task A_project_with_a_bad_value_opens_as_an_empty_project()
    {
        IContainerExtension c = Container();
        Directory.CreateDirectory(_docs);
        string file = Path.Combine(_docs, "bad.ls");
        // A project file that the loader rejects; StartAsync must fall back to an empty project
        // rather than throw.
        File.WriteAllText(file, """<project version="1.0" demo="0"><mediaLibrary><composition id="first" header="Intro" /></mediaLibrary></project>""");
        try
        {
            await Program.StartAsync(c, file, CancellationToken.None);
            ILSProject project = c.Resolve<ICurrentLsProjectService>().CurrentProject!;
            // Expects an empty file name and five compositions in the new project, none of them
            // the file's Intro.
            Assert.Equal((string.Empty, 5), (project.Filename, project.ProjectMediaLibrary.MediaItemCompositions.Count));
            Assert.DoesNotContain(project.ProjectMediaLibrary.MediaItemCompositions, m => m.Header == "Intro");
        }
        finally
        {
            // StopAsync runs even when an assert fails, so services started by StartAsync do not
            // outlive the test.
            await Program.StopAsync(c);
        }
    }

    [Fact]
    public async Task The_scheduler_run_state_and_fade_come_back_after_a_restart()
    {
        IContainerExtension first = Container();
        await Program.StartAsync(first, null, CancellationToken.None);
        ICalendarEventService calendar = first.Resolve<ICalendarEventService>();
        calendar.CurrentRunState = CalendarRunState.Run;
        calendar.EventFadeEnabled = false;
        calendar.EventFadeSeconds = 4;
        // The first container is stopped before the second starts. Nothing passes between them in
        // code, so the run state and fade settings must come back from what the first wrote.
        await Program.StopAsync(first);

        IContainerExtension second = Container();
        try
        {
            await Program.StartAsync(second, null, CancellationToken.None);
            ICalendarEventService again = second.Resolve<ICalendarEventService>();
            Assert.Equal((CalendarRunState.Run, false, 4), (again.CurrentRunState, again.EventFadeEnabled, again.EventFadeSeconds));
        }
        finally
        {
            await Program.StopAsync(second);
        }
    }
}
