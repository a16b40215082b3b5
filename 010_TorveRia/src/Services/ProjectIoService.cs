using System.Xml;
using TorveRia.Common;
using TorveRia.Common.Interfaces;
using TorveRia.Common.Roles;
using TorveRia.Services.Project;
using NorraNia.Manager;

namespace TorveRia.Services;

/// <summary>
/// Opens and saves whole projects: a load builds a new project root from the XML document and makes
/// it current (through the loading guard) and reads the playlists, a save writes the current project with
/// the playlists and the project roles. A load, and a save into the project's own file, move the file
/// to the top of the recent list and mark the project saved; a save of a copy (backup, package, transfer)
/// leaves both alone. The root element carries the version it was saved with and the demo flag.
/// </summary>
public sealed class ProjectIoService : IProjectIoService
{
    private static readonly NLog.Logger Log = NLog.LogManager.GetCurrentClassLogger();

    private readonly ICurrentLsProjectService _current;
    private readonly ILastProjectManager _lastProjects;
    private readonly IPlaylistService _playlists;
    private readonly IProjectRoleService _roles;
    private readonly IPreviewRenderService _previews = new PreviewRenderService();
    private int _operations;

    public ProjectIoService(ICurrentLsProjectService current, ILastProjectManager lastProjects, IPlaylistService playlists,
        IProjectRoleService roles)
    {
        _current = current;
        _lastProjects = lastProjects;
        _playlists = playlists;
        _roles = roles;
    }

    public event EventHandler? ProjectLoaded;
    public event EventHandler? ProjectLoadCanceled;

    public bool IsProjectOperationInProgress => Volatile.Read(ref _operations) > 0;

    public bool IsDemo(XmlDocument document)
    {
        string flag = document.DocumentElement?.GetAttribute(LsProject.DemoAttribute) ?? "";
        return flag == "1" || string.Equals(flag, "true", StringComparison.OrdinalIgnoreCase);
    }

    public Version LoadVersion(XmlDocument document) =>
        Version.TryParse(document.DocumentElement?.GetAttribute(LsProject.VersionAttribute), out Version? version)
            ? version
            : new Version(0, 0);

    public async Task LoadAsync(XmlDocument document, string filename)
    {
        Interlocked.Increment(ref _operations);
        ILSProject? previous = _current.CurrentProject;
        LsProject project = new();
        try
        {
            _current.BeginLoad(project);
            await project.LoadAsync(document, filename, new LoadProgressReporter(), _previews);
            _playlists.LoadFromXml(document, project.ProjectMediaLibrary);
            LoadRoles(document);
        }
        catch (OperationCanceledException)
        {
            _current.CurrentProject = previous;
            _current.AbortLoad();
            project.Dispose();
            Interlocked.Decrement(ref _operations);
            Log.Info("Project load canceled: {0}", filename);
            ProjectLoadCanceled?.Invoke(this, EventArgs.Empty);
            return;
        }
        catch
        {
            _current.CurrentProject = previous;
            _current.AbortLoad();
            project.Dispose();
            Interlocked.Decrement(ref _operations);
            // A failed load ends like a canceled one for those who wait on it (002's project_open).
            ProjectLoadCanceled?.Invoke(this, EventArgs.Empty);
            throw;
        }

        if (previous != null && !ReferenceEquals(previous, project)) previous.Dispose();
        // The undo history belongs to the project that was open; the loaded one starts clean.
        GlobalCommands.Clear();
        GlobalCommands.CommandsManager.MarkSaved();
        _current.EndLoad();
        Interlocked.Decrement(ref _operations);
        if (!string.IsNullOrEmpty(filename)) _lastProjects.UpProject(filename);
        Log.Info("Project opened: {0}", filename);
        ProjectLoaded?.Invoke(this, EventArgs.Empty);
    }

    public async Task SaveAsync(string filename, SaveOptions options)
    {
        ILSProject project = _current.CurrentProject ?? throw new InvalidOperationException("No project is open.");
        object savePoint = GlobalCommands.CommandsManager.CaptureSavePoint();
        Interlocked.Increment(ref _operations);
        try
        {
            _playlists.SaveToXml(project.XmlDocument);
            SaveRoles(project.XmlDocument);
            await project.SaveAsync(filename, options);
        }
        finally
        {
            Interlocked.Decrement(ref _operations);
        }
        if (filename == project.Filename)
        {
            _lastProjects.UpProject(filename);
            GlobalCommands.CommandsManager.MarkSaved(savePoint);
        }
        Log.Info("Project saved: {0}", filename);
    }

    private const string RolesNode = "roles";

    /// <summary>The project's current role and the role passwords (salt and hash only).</summary>
    private void SaveRoles(XmlDocument document)
    {
        XmlElement node = LsProject.ReplaceNode(document, RolesNode);
        node.SetAttribute("current", _roles.CurrentRole.ToString());
        foreach (RolePasswordRecord record in _roles.ExportPasswords())
        {
            XmlElement password = document.CreateElement("password");
            password.SetAttribute("role", record.Role.ToString());
            password.SetAttribute("salt", record.SaltBase64);
            password.SetAttribute("hash", record.HashBase64);
            node.AppendChild(password);
        }
    }

    private void LoadRoles(XmlDocument document)
    {
        if (document.DocumentElement?.SelectSingleNode(RolesNode) is not XmlElement node
            || !Enum.TryParse(node.GetAttribute("current"), out ProjectRole current))
        {
            _roles.ResetForNewProject();
            return;
        }
        List<RolePasswordRecord> passwords = new();
        foreach (XmlElement password in node.SelectNodes("password")!.OfType<XmlElement>())
        {
            if (Enum.TryParse(password.GetAttribute("role"), out ProjectRole role))
                passwords.Add(new RolePasswordRecord { Role = role, SaltBase64 = password.GetAttribute("salt"), HashBase64 = password.GetAttribute("hash") });
        }
        _roles.ApplyLoadedState(current, passwords);
    }

    /// <summary>Writes only the web controls' node of the current project into the file.</summary>
    public Task SaveWebControlsAsync(string filename)
    {
        ILSProject project = _current.CurrentProject ?? throw new InvalidOperationException("No project is open.");
        const string nodeName = "webcontrols";
        XmlDocument file = new();
        file.Load(filename);
        XmlElement root = file.DocumentElement ?? throw new InvalidDataException("The project file has no root element.");
        if (root.SelectSingleNode(nodeName) is XmlNode old) root.RemoveChild(old);
        if (project.XmlDocument.DocumentElement?.SelectSingleNode(nodeName) is XmlNode current)
            root.AppendChild(file.ImportNode(current, true));
        file.Save(filename);
        return Task.CompletedTask;
    }
}
