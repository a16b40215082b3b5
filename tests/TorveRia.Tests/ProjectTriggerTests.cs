/*
 * Checks that triggers and the weather and Modbus settings travel with the project file. SaveAsync
 * opens a project in a fresh container, saves it, then saves triggers into it.
 * BrightnessAfterTriggersAsync loads that file in another fresh container and runs the trigger
 * runtime, so a value reaching master brightness there proves the data came through the file. The
 * weather and Modbus tests stand up local fake servers that return a known reading, and the
 * expected brightness is that reading scaled.
 */
using System.Buffers.Binary;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Xml;
using Prism.Ioc;
using TorveRia.Common;
using TorveRia.Common.Interfaces;
using TorveRia.Common.Modbus;
using TorveRia.Common.PropertyValues;
using TorveRia.Services;
using TorveRia.Services.Project;
using TorveRia.Triggers;
using TorveRia.Triggers.Actions;
using TorveRia.Triggers.Conditions;
using TorveRia.Triggers.Config;

namespace TorveRia.Tests;

/// <summary>Triggers, weather and Modbus data are the project's: saved in its file and brought back with it.</summary>
public sealed class ProjectTriggerTests : IDisposable
{
    private readonly string _docs = Path.Combine(Path.GetTempPath(), "torveria-ptrig-" + Guid.NewGuid().ToString("N"));

    public void Dispose()
    {
        if (Directory.Exists(_docs)) Directory.Delete(_docs, true);
    }

    private string ProjectFile => Path.Combine(_docs, "show.ls");

    /// <summary>
    /// Each call builds a new container over the same documents folder.
    /// </summary>
    private IContainerExtension Container() => Program.CreateContainer(new SettingsService(_docs));

    private static XmlDocument Xml(string file)
    {
        XmlDocument doc = new();
        doc.Load(file);
        return doc;
    }

    /// <summary>
    /// BeginLoad then EndLoad is how these tests make a project current without a file.
    /// </summary>
    private static void Open(IContainerProvider c, LsProject project)
    {
        c.Resolve<ICurrentLsProjectService>().BeginLoad(project);
        c.Resolve<ICurrentLsProjectService>().EndLoad();
    }

    /// <summary>The project opened, saved as <see cref="ProjectFile"/>, then its triggers saved (into the file at once).</summary>
    private async Task<IContainerExtension> SaveAsync(LsProject project, params Trigger[] triggers)
    {
        IContainerExtension c = Container();
        Open(c, project);
        project.Filename = ProjectFile; // as Save As names the project before it saves
        await c.Resolve<IProjectIoService>().SaveAsync(ProjectFile, new SaveOptions());
        // Runs after the project file is named and written, since the triggers go into that file.
        // The first test checks that they appear under /project/triggers and that no separate
        // Triggers.xml is made.
        c.Resolve<ITriggerConfigurationService>().Save(triggers);
        return c;
    }

    /// <summary>Opens the file in a new container and runs its trigger runtime until the master brightness leaves 255.</summary>
    private async Task<double> BrightnessAfterTriggersAsync()
    {
        IContainerExtension c = Container();
        await c.Resolve<IProjectIoService>().LoadAsync(Xml(ProjectFile), ProjectFile);
        // Taken before the runtime starts, so the loop reads the same object the triggers set.
        var brightness = (DoublePropertyValue)c.Resolve<IPropertyValueSearchService>().FindGlobalControl("brightness")!;
        await using ITriggerRuntime runtime = c.Resolve<ITriggerRuntime>();
        await runtime.StartAsync();
        // Up to 100 tries of 100 ms; if the value never moves, 255 comes back and the caller's
        // assert fails.
        for (int i = 0; i < 100 && brightness.Value == 255; i++) await Task.Delay(100);
        return brightness.Value;
    }

    /// <summary>
    /// The value reaching brightness is the input times Scale; the Modbus test expects 500 × 0.001
    /// = 0.5.
    /// </summary>
    private static Trigger ToBrightness(string source, string address, double scale) =>
        new(new AnyCondition(source, address), new SetPropertyValueActionPlaceholder(PropertyValueSearchService.BrightnessId) { Scale = scale });

    [Fact]
    public async Task Triggers_are_written_into_the_project_file_and_come_back_when_it_opens()
    {
        IContainerExtension c = await SaveAsync(new LsProject(), ToBrightness("OSC", "/go", 1));
        ITriggerRuntime runtime = c.Resolve<ITriggerRuntime>();

        Assert.Single(Xml(ProjectFile).SelectNodes("/project/triggers/Trigger")!);
        Assert.False(File.Exists(Path.Combine(_docs, "Triggers.xml")));
        // Opening an empty project must clear the runtime's triggers, so the load below is what
        // brings them back.
        Open(c, new LsProject());
        Assert.Empty(runtime.CurrentTriggers);

        await c.Resolve<IProjectIoService>().LoadAsync(Xml(ProjectFile), ProjectFile);
        Assert.Equal("/go", Assert.Single(runtime.CurrentTriggers).Condition.Address);
    }

    [Fact]
    public async Task A_master_brightness_trigger_stays_bound_in_a_new_container()
    {
        await SaveAsync(new LsProject(), ToBrightness("OSC", "/master", 1));

        IContainerExtension c = Container();
        await c.Resolve<IProjectIoService>().LoadAsync(Xml(ProjectFile), ProjectFile);
        var action = (SetPropertyValueActionPlaceholder)Assert.Single(c.Resolve<ITriggerRuntime>().CurrentTriggers).Action;
        IPropertyValueSearchService finder = c.Resolve<IPropertyValueSearchService>();
        // The two are the same object, so the saved property id resolves in a container that never
        // saw the trigger being made.
        Assert.Same(finder.FindGlobalControl("brightness"), finder.Find(action.PropertyId));
    }

    [Fact]
    public async Task A_weather_poll_of_the_projects_custom_url_fires_a_WEATHER_trigger()
    {
        using HttpListener http = new();
        int port = FreePort();
        http.Prefixes.Add($"http://127.0.0.1:{port}/");
        http.Start();
        // Answers every request, but only a request carrying X-Key: k1 gets the reading. A
        // brightness of 0.25 therefore also proves that the project's custom headers were sent.
        _ = Task.Run(async () =>
        {
            while (http.IsListening)
            {
                HttpListenerContext ctx = await http.GetContextAsync();
                byte[] body = Encoding.UTF8.GetBytes(ctx.Request.Headers["X-Key"] == "k1" ? """{"current":{"level":25}}""" : "{}");
                await ctx.Response.OutputStream.WriteAsync(body);
                ctx.Response.Close();
            }
        });
        LsProject project = new();
        WeatherProjectData weather = (WeatherProjectData)project.WeatherProjectData;
        weather.PollingEnabled = true;
        weather.CustomUrl = $"http://127.0.0.1:{port}/now";
        // One header per line, with name and value split by a colon.
        weather.CustomHeaders = "Accept: application/json\nX-Key: k1";
        // The reading 25 at current.level, times 0.01, gives the 0.25 asserted below.
        weather.CustomFields.Add(new WeatherFieldMapping { Address = "level", Path = "current.level", Scale = 0.01 });
        await SaveAsync(project, ToBrightness("WEATHER", "level", 1));

        Assert.Equal(0.25, await BrightnessAfterTriggersAsync(), 6);
    }

    [Fact]
    public async Task A_Modbus_poll_target_of_the_project_fires_a_MODBUS_trigger_on_its_tag()
    {
        TcpListener server = new(IPAddress.Loopback, 0);
        server.Start();
        int port = ((IPEndPoint)server.LocalEndpoint).Port;
        _ = Task.Run(async () =>
        {
            using TcpClient client = await server.AcceptTcpClientAsync();
            NetworkStream stream = client.GetStream();
            byte[] request = new byte[12];
            // Each request is a 12-byte Modbus TCP frame. The loop ends when a read returns any
            // other count, such as 0 once the client closes.
            while (await stream.ReadAsync(request) == 12)
            {
                // The start address sits at offset 8, after the 7-byte MBAP header and the
                // function code.
                ushort register = BinaryPrimitives.ReadUInt16BigEndian(request.AsSpan(8));
                // The reply echoes the request's transaction id, then protocol 0, length 5, the
                // request's unit id, function 3 and a byte count of 2, followed by the register
                // value written below.
                byte[] reply = [request[0], request[1], 0, 0, 0, 5, request[6], 3, 2, 0, 0];
                // Start address 40 reads 500 and any other address reads 0. Times the trigger's
                // scale of 0.001, that gives the 0.5 asserted.
                BinaryPrimitives.WriteUInt16BigEndian(reply.AsSpan(9), (ushort)(register == 40 ? 500 : 0));
                await stream.WriteAsync(reply);
            }
        });
        try
        {
            LsProject project = new();
            project.ModBusProjectData.PollTargets.Add(new PollTarget("127.0.0.1", port, 1, 40, "level"));
            await SaveAsync(project, ToBrightness("MODBUS", "level", 0.001));

            Assert.Equal(0.5, await BrightnessAfterTriggersAsync(), 6);
        }
        finally
        {
            server.Stop();
        }
    }

    /// <summary>
    /// Port 0 lets the OS pick an unused port, which is read and then released for the HTTP
    /// listener to take.
    /// </summary>
    private static int FreePort()
    {
        TcpListener probe = new(IPAddress.Loopback, 0);
        probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return port;
    }
}
