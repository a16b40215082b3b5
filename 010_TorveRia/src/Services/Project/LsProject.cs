/*
 * Holds the project's XmlDocument and its stores and moves data between them. Save stamps the
 * version and gamma on the root, lets each store replace its node, then writes the file through
 * FileTools; LoadAsync adopts the given document and has each store read from it. Save and load
 * visit the stores in the same order, with Patch ahead of groups, media library and Scene. Because
 * the document itself is kept, any root child that no store replaces is written back unchanged.
 */
using System.Drawing;
using System.Globalization;
using System.Xml;
using TorveRia.Common;
using TorveRia.Common.Interfaces;
using TorveRia.Common.Modbus;
using NorraNia;
using NorraNia.ArtNet;
using NorraNia.Devices.DMX_USB;
using NorraNia.Fixtures;
using NorraNia.LightStream.MediaItems;
using NorraNia.Models;
using NorraNia.Patch;

namespace TorveRia.Services.Project;

/// <summary>
/// The project root: one project XML document and the stores read from and written to it. Each
/// store keeps its own node under the root element; nodes no store claims (such as the web
/// controls' layout and the triggers) stay in the document as they were read. The model stores (patch, groups, media
/// library, scene, devices) are the NorraNia classes of TorveRia.Mcp; a store left null (video cache,
/// screens) is neither read nor written.
/// </summary>
public sealed class LsProject : ILSProject
{
    public const string RootName = "project";
    public const string VersionAttribute = "version";
    public const string DemoAttribute = "demo";
    private const string FixtureLibraryNode = "fixtureLibrary";
    private const string GroupsNode = "groups";

    /// <summary>
    /// Scene is built from Patch, so Patch must exist first; VideoStorage and ScreensManager are
    /// left null and so are skipped on save, load and dispose.
    /// </summary>
    public LsProject()
    {
        XmlDocument = NewDocument();
        Grid = new Grid();
        ProjectFixtureLibrary = new FixtureLibrary();
        Patch = new PatchManager();
        GroupFixturesManager = new GroupFixturesManager();
        ProjectMediaLibrary = new ProjectMediaLibrary();
        Scene = new Scene(Patch);
        ArtNetProjectData = new ArtNetProjectData();
        DmxUsbStorage = new DmxUsbStorage();
        ModBusProjectData = new ModBusProjectData();
        WeatherProjectData = new WeatherProjectData();
    }

    /// <summary>
    /// The new document holds only the utf-8 declaration and an empty root element.
    /// </summary>
    public static XmlDocument NewDocument()
    {
        XmlDocument doc = new();
        doc.AppendChild(doc.CreateXmlDeclaration("1.0", "utf-8", null));
        doc.AppendChild(doc.CreateElement(RootName));
        return doc;
    }

    public string Filename { get; set; } = string.Empty;

    /// <summary>
    /// Save writes into this same document in place before writing it to disk.
    /// </summary>
    public XmlDocument XmlDocument { get; set; }

    public IProjectPreferences Preferences { get; set; } = new ProjectPreferences();
    public ICalendarEventStorage CalendarEventStorage { get; set; } = new CalendarEventStorage();
    public IGammaCorrectionSettings GammaCorrection { get; set; } = new GammaCorrectionSettings();

    public IProjectFixtureLibrary ProjectFixtureLibrary { get; set; } = null!;
    public IGrid Grid { get; set; } = null!;
    public IPatchManager Patch { get; set; } = null!;
    public IGroupFixturesManager GroupFixturesManager { get; set; } = null!;
    public IProjectMediaLibrary ProjectMediaLibrary { get; set; } = null!;
    public IScene Scene { get; set; } = null!;
    public IVideoStorage VideoStorage { get; set; } = null!;
    public IDmxUsbStorage DmxUsbStorage { get; set; } = null!;
    public IArtNetProjectData ArtNetProjectData { get; set; } = null!;
    public IModBusProjectData ModBusProjectData { get; set; } = null!;
    public IWeatherProjectData WeatherProjectData { get; set; } = null!;
    public IScreensManager ScreensManager { get; set; } = null!;

    public void Resize(Size size) => ProjectMediaLibrary?.Resize(size);

    /// <summary>
    /// Writes every store into the document, stamps the program's version and writes the file; the
    /// previous version of the file is kept in Backups next to it.
    /// </summary>
    public void Save(string filename, SaveOptions options)
    {
        XmlDocument doc = XmlDocument;
        if (doc.DocumentElement == null) doc.AppendChild(doc.CreateElement(RootName));
        XmlElement root = doc.DocumentElement!;
        root.SetAttribute(VersionAttribute, (typeof(LsProject).Assembly.GetName().Version ?? new Version(1, 0)).ToString());

        Preferences?.SaveToXml(doc);
        CalendarEventStorage?.SaveToXml(doc);
        SaveGamma(root);
        Grid?.SaveToXML(doc);
        // The fixture library and groups get a fresh node from here; the other stores replace
        // their own node.
        if (ProjectFixtureLibrary != null) ProjectFixtureLibrary.SaveToXml(doc, ReplaceNode(doc, FixtureLibraryNode));
        Patch?.SaveToXml(doc);
        if (GroupFixturesManager != null) GroupFixturesManager.SaveToXml(doc, ReplaceNode(doc, GroupsNode), options);
        ProjectMediaLibrary?.SaveToXml(doc, options);
        Scene?.SaveToXml(doc, options);
        VideoStorage?.SaveToXml(doc);
        DmxUsbStorage?.SaveToXml(doc);
        ArtNetProjectData?.SaveToXml(doc);
        ModBusProjectData?.SaveToXml(doc);
        WeatherProjectData?.SaveToXml(doc);

        // Streamed is passed as null when no options are given.
        FileTools.ReplaceWithBackup(Path.GetFullPath(filename), doc, options?.Streamed);
    }

    public Task SaveAsync(string outFilename, SaveOptions options)
    {
        // Runs the save synchronously and returns an already completed task.
        Save(outFilename, options);
        return Task.CompletedTask;
    }

    public Task LoadAsync(XmlDocument doc, string filename, ILoadProgressReporter reporter, IPreviewRenderService previewService)
    {
        // Kept first, so the next Save writes into the loaded document and preserves nodes no
        // store reads.
        XmlDocument = doc;
        Filename = filename;

        reporter.StatusUP = "Preferences";
        Preferences?.LoadFromXml(doc);
        reporter.StatusUP = "Calendar";
        CalendarEventStorage?.LoadFromXml(doc);
        LoadGamma(doc.DocumentElement);
        // Cancellation is checked only here and after Scene, so it takes effect after the stores
        // in between have finished.
        reporter.ThrowIfCancellationRequested();
        Grid?.LoadFromFile(doc);
        // Without a fixtureLibrary node the library is not touched and keeps its contents; groups
        // work the same way.
        if (ProjectFixtureLibrary != null && doc.DocumentElement?.SelectSingleNode(FixtureLibraryNode) is XmlNode library)
            ProjectFixtureLibrary.LoadFromXml(doc, library);
        Patch?.LoadFromXml(doc, reporter);
        if (GroupFixturesManager != null && doc.DocumentElement?.SelectSingleNode(GroupsNode) is XmlNode groups)
            GroupFixturesManager.LoadFromXml(doc, groups);
        ProjectMediaLibrary?.LoadFromXml(doc, reporter);
        Scene?.LoadFromXml(doc, reporter);
        reporter.ThrowIfCancellationRequested();
        VideoStorage?.LoadFromFile(doc);
        DmxUsbStorage?.LoadFromXml(doc);
        ArtNetProjectData?.LoadFromXml(doc);
        ModBusProjectData?.LoadFromXml(doc);
        WeatherProjectData?.LoadFromXml(doc);
        // Set only when every store has loaded.
        reporter.Progress = 100;
        return Task.CompletedTask;
    }

    private void SaveGamma(XmlElement root)
    {
        if (GammaCorrection == null) return;
        root.SetAttribute("gamma", GammaCorrection.Enabled ? "1" : "0");
    }

    private void LoadGamma(XmlElement? root)
    {
        if (GammaCorrection == null || root == null) return;
        // Only "1" turns gamma on; a missing attribute reads as an empty string and gives false.
        GammaCorrection.Enabled = root.GetAttribute("gamma") == "1";
    }

    public void Dispose()
    {
        ProjectMediaLibrary?.Dispose();
        VideoStorage?.Dispose();
        DmxUsbStorage?.Dispose();
        ArtNetProjectData?.Dispose();
        ScreensManager?.Dispose();
    }

    internal static XmlElement ReplaceNode(XmlDocument document, string name)
    {
        // Creates the root when the document has none.
        XmlElement root = document.DocumentElement ?? (XmlElement)document.AppendChild(document.CreateElement(RootName))!;
        // Only the first matching child is removed, and the new node is appended last, so a
        // replaced node moves after its siblings.
        if (root.SelectSingleNode(name) is XmlElement old) root.RemoveChild(old);
        XmlElement node = document.CreateElement(name);
        root.AppendChild(node);
        return node;
    }

    /// <summary>
    /// Round-trip format with a dot separator under any culture, so 0.1 is written as "0.1" and
    /// parses back to the same double.
    /// </summary>
    internal static string Invariant(double value) => value.ToString("R", CultureInfo.InvariantCulture);
}
