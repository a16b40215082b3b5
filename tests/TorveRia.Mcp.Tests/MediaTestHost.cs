/*
 * Builds a fresh Prism container and settings file for each test, installs it as the global
 * container locator, and fills it with the registrations the media tools need, so tests call Start
 * before creating any tool. Each call replaces the previous container and clears the global undo
 * stack. The host keeps the media library, calendar event list and brightness control that the
 * doubles read and write, so tests can check what the tools changed. Fake<T> lets a test answer
 * only the members it names.
 */
using System.Reflection;
using System.Text.Json;
using NorraNia.LightStream.MediaItems;
using NorraNia.Manager;
using Prism.Events;
using Prism.Ioc;
using TorveRia.Common;
using TorveRia.Common.Interfaces;
using TorveRia.Common.PropertyValues;
using TorveRia.Triggers;
using TorveRia.Triggers.Config;

namespace TorveRia.Mcp.Tests;

/// <summary>
/// The container as the program sets it up for the composition, playlist, playback, calendar, trigger and
/// history tools: 002's registrations, the UI thread as the calling thread, a project holding a media library,
/// 009's trigger runtime and configuration (the triggers kept in the project, its file in a temp folder). The
/// program's player, group playback and schedule services are small recorders (<see cref="Fake{T}"/>).
/// </summary>
internal sealed class MediaTestHost
{
    public ProjectMediaLibrary Library { get; } = new();
    public IPlaylistService Playlists { get; private set; } = null!;
    public TriggerRuntime Runtime { get; private set; } = null!;
    /// <summary>
    /// The GUID makes the name unique per host, so hosts never share a project file; Start writes
    /// an empty project document to it.
    /// </summary>
    public string ProjectFile { get; } = Path.Combine(Path.GetTempPath(), "mcp2-" + Guid.NewGuid().ToString("N") + ".ls");
    public List<TorveRia.Common.Calendar.MyCalendarJsonEvent> Events { get; } = new();
    /// <summary>
    /// The range is 0 to 1, so the tools' percent values map onto it: 50 percent is stored as 0.5.
    /// </summary>
    public DoublePropertyValue Brightness { get; } = new("Brightness", "brightness") { Minimum = 0, Maximum = 1 };

    /// <summary>
    /// Serializes a tool's result so a test can read it by the property names it serializes to.
    /// </summary>
    public static JsonElement Json(object o) => JsonSerializer.SerializeToElement(o);

    public static MediaTestHost Start()
    {
        var host = new MediaTestHost();
        // A new file per host, reloaded at once, keeps settings saved by an earlier test out of
        // this one.
        NorraNia.Properties.Settings.FilePath = Path.Combine(Path.GetTempPath(), "mcp2-" + Guid.NewGuid().ToString("N") + ".json");
        NorraNia.Properties.Settings.Reload();
        var s = NorraNia.Properties.Settings.Default;
        s.McpAllowRead = s.McpAllowContent = s.McpAllowInfra = true;
        // Clearing the undo stack means each Undo in a test reverts that test's own steps.
        GlobalCommands.Clear();

        var container = new ContainerExtension();
        ContainerLocator.SetContainerExtension(container);
        container.RegisterSingleton<IEventAggregator, EventAggregator>();
        // Invoke runs the action at once and CheckAccess answers true, so work sent to the UI
        // thread runs on the test thread, in order.
        container.RegisterInstance<IUIDispatcher>(Fake<IUIDispatcher>.Create(new()
        {
            ["Invoke"] = a => { ((Action)a[0]!)(); return null; },
            ["CheckAccess"] = _ => true,
        }));
        var document = new System.Xml.XmlDocument();
        document.LoadXml("<project/>");
        document.Save(host.ProjectFile);
        var project = Fake<ILSProject>.Create(new()
        {
            ["get_ProjectMediaLibrary"] = _ => host.Library, ["get_XmlDocument"] = _ => document, ["get_Filename"] = _ => host.ProjectFile,
        });
        container.RegisterInstance<ICurrentLsProjectService>(Fake<ICurrentLsProjectService>.Create(new() { ["get_CurrentProject"] = _ => project }));
        // Find returns the first composition's property with that guid, or null; FindGlobalControl
        // answers only "brightness" and gives null for any other name.
        container.RegisterInstance<IPropertyValueSearchService>(Fake<IPropertyValueSearchService>.Create(new()
        {
            ["Find"] = a => host.Library.MediaItemCompositions.Select(c => c.FindPropertyValue((Guid)a[0]!)).FirstOrDefault(p => p != null),
            ["FindGlobalControl"] = a => (string)a[0]! == "brightness" ? host.Brightness : null,
        }));
        // Update replaces the old event at its index; an event not in the list gives index -1 and
        // the indexer throws.
        var events = host.Events;
        container.RegisterInstance(Fake<TorveRia.Common.Calendar.ICalendarEventService>.Create(new()
        {
            ["get_Events"] = _ => events,
            ["AddEvent"] = a => { events.Add((TorveRia.Common.Calendar.MyCalendarJsonEvent)a[0]!); return null; },
            ["Remove"] = a => { events.Remove((TorveRia.Common.Calendar.MyCalendarJsonEvent)a[0]!); return null; },
            ["Update"] = a => { events[events.IndexOf((TorveRia.Common.Calendar.MyCalendarJsonEvent)a[0]!)] = (TorveRia.Common.Calendar.MyCalendarJsonEvent)a[1]!; return null; },
        }));
        ServiceRegistration.Register(container);

        host.Playlists = container.Resolve<IPlaylistService>();
        // The runtime gets no trigger sources, only the property search registered above.
        host.Runtime = new TriggerRuntime(Array.Empty<ITriggerSource>(), container.Resolve<IPropertyValueSearchService>());
        container.RegisterInstance<ITriggerRuntime>(host.Runtime);
        container.RegisterInstance<ITriggerConfigurationService>(new TriggerConfigurationService(() => project));
        return host;
    }

    /// <summary>A service double: the named members answer through the given functions, the others return defaults.</summary>
    public class Fake<T> : DispatchProxy where T : class
    {
        private Dictionary<string, Func<object?[], object?>> _members = new();

        /// <summary>
        /// Members are keyed by method name alone, so property getters are written "get_Name" and
        /// all overloads of a method share one entry.
        /// </summary>
        public static T Create(Dictionary<string, Func<object?[], object?>> members)
        {
            var proxy = DispatchProxy.Create<T, Fake<T>>();
            ((Fake<T>)(object)proxy)._members = members;
            return proxy;
        }

        protected override object? Invoke(MethodInfo? method, object?[]? args)
        {
            // A null argument array is passed on as an empty one.
            if (_members.TryGetValue(method!.Name, out var f))
                return f(args ?? Array.Empty<object?>());
            // Unnamed members return a default: false for bool, 0 for int, and null for void or
            // any reference type such as Task.
            var type = method.ReturnType;
            return type.IsValueType && type != typeof(void) ? Activator.CreateInstance(type) : null;
        }
    }
}
