using Prism.Ioc;
using TorveRia.Common.Interfaces;
using TorveRia.Support.Core;

namespace TorveRia.Support.Tests;

/// <summary>
/// The program as its start joins 003: a container with 003's registrations and the program's
/// settings, whose documents folder is a temp folder. No licence source is registered, as on a
/// machine without a licence. Art-Net polls go to this machine.
/// </summary>
[Collection("support")]
public abstract class SupportTestBase : IDisposable
{
    protected SupportTestBase()
    {
        // A unique folder per test, so one test's files never reach another.
        Docs = Directory.CreateTempSubdirectory("torveria-support-").FullName;
        Directory.CreateDirectory(Path.Combine(Docs, "logs"));
        // This variable is set for the whole process, and it stays set after the test ends.
        Environment.SetEnvironmentVariable("LS_ARTNET_POLL_ADDRESS", "127.0.0.1");
        Container = new ContainerExtension();
        // The settings are registered first, so that services resolved later find this test's
        // documents folder.
        Container.RegisterInstance<ISettingsService>(new TestSettings { PathProgrammDocs = Docs });
        ServiceRegistration.Register(Container);
        // Code that resolves through the global locator sees the container of the test constructed
        // most recently.
        ContainerLocator.SetContainerExtension(Container);
    }

    protected string Docs { get; }

    protected IContainerExtension Container { get; }

    /// <summary>
    /// Until checks the condition every 50 ms and throws TimeoutException once timeoutMs has
    /// passed, 15 s by default. The condition is checked before the deadline, so a condition that
    /// is already true returns at once.
    /// </summary>
    protected static async Task Until(Func<bool> condition, int timeoutMs = 15000)
    {
        var until = DateTime.UtcNow.AddMilliseconds(timeoutMs);
        while (!condition())
        {
            if (DateTime.UtcNow > until) throw new TimeoutException("condition not met");
            await Task.Delay(50);
        }
    }

    public virtual void Dispose()
    {
        // Deletion errors are ignored, for example when a file is still held open.
        try { Directory.Delete(Docs, true); } catch (Exception) { }
    }

    /// <summary>
    /// Only PathProgrammDocs is given a value by the tests; every other member keeps its default.
    /// </summary>
    private sealed class TestSettings : ISettingsService
    {
        public string LocationLatitude { get; set; } = "";
        public string LocationLongitude { get; set; } = "";
        public bool RunOnWindowsStart { get; set; }
        public bool AutoLoadFile { get; set; }
        public string AutoLoadFileName { get; set; } = "";
        public bool StartSchedulerOnStartup { get; set; }
        public bool EnableArtNetOnStartup { get; set; }
        public bool HideUiOnAutoLoadFile { get; set; }
        public bool ShowFPS { get; set; }
        public bool DarkTheme { get; set; }
        public string Language { get; set; } = "en";
        public int WebServerPort { get; set; }
        public string WebServerLogin { get; set; } = "";
        public string WebServerPassword { get; set; } = "";
        public bool WebServerAllowHttp { get; set; }
        public string WebServerAddress { get; set; } = "";
        public string PathProgrammDocs { get; init; } = "";
    }
}

/// <summary>
/// Turns off parallel runs for the "support" collection, which shares process-wide state.
/// </summary>
[CollectionDefinition("support", DisableParallelization = true)]
public sealed class SupportCollection;
