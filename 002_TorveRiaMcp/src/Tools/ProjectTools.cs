/*
 * Lets an MCP client inspect, save, open, create and collect the project the designer has open.
 * GetInfo is the one tool with logic of its own: it reads the current project from
 * ICurrentLsProjectService, shapes a reply and adds the runtime state from IProjectActions. The
 * other four tools each pass a TierGate check and await the matching async action. Saving and
 * collecting use the Content gate, while opening and creating a project use the Infrastructure
 * gate.
 */
using System.ComponentModel;
using TorveRia.Common.Interfaces;
using TorveRia.Mcp.Actions;
using TorveRia.Mcp.Permissions;
using ModelContextProtocol.Server;
using Prism.Ioc;

namespace TorveRia.Mcp.Tools;

/// <summary>
/// Inspecting and switching the project the designer has open, through
/// <see cref="IProjectActions"/>.
/// </summary>
[McpServerToolType]
public sealed class ProjectTools
{
    /// <summary>
    /// Resolved anew on each access, like the project service in GetInfo, so nothing from an
    /// earlier call is held in this class.
    /// </summary>
    static IProjectActions Actions =>
        ContainerLocator.Container.Resolve<IProjectActions>();

    [McpServerTool(Name = "project_get_info"), Description(
        "Returns the currently-loaded project's name, file path, grid size, load state and whether it has " +
        "unsaved changes. Call this first to orient yourself.")]
    public object GetInfo()
    {
        TierGate.Read();
        // The current project is looked up on every call rather than cached, so the reply follows
        // whatever project the service reports at that moment.
        var project = ContainerLocator.Container
            .Resolve<ICurrentLsProjectService>().CurrentProject;

        // With no project loaded, the reply is just loaded=false. Actions is then never resolved
        // and Status() is not called.
        if (project is null)
            return new { loaded = false };

        // Grid may be null. The null-conditional reads below then report width 0 and height 0
        // instead of throwing.
        var grid = project.Grid;

        // A null or empty Filename gives the name '(unsaved)'; otherwise only the file name
        // without its extension is kept, so a file ending in Shows\Main.ls is named 'Main'.
        // file_path turns a null Filename into an empty string, and runtime_state is taken from
        // Actions.Status() at reply time.
        return new
        {
            loaded        = true,
            name          = string.IsNullOrEmpty(project.Filename)
                ? "(unsaved)" : System.IO.Path.GetFileNameWithoutExtension(project.Filename),
            file_path     = project.Filename ?? string.Empty,
            grid          = new { width = grid?.Width ?? 0, height = grid?.Height ?? 0 },
            runtime_state = Actions.Status()
        };
    }

    [McpServerTool(Name = "project_save"), Description(
        "Saves the project. Without path — into its own file (Ctrl+S); with an absolute .ls path — 'Save As': " +
        "the project then lives in that file. The previous version of the file is kept in Backups\\ next to it. " +
        "A project that has no file yet needs path.")]
    public async Task<object> Save(
        [Description("Absolute .ls path for Save As (optional).")] string? path = null)
    {
        // A null path is forwarded as is, so the choice between a plain save and Save As is made
        // inside SaveAsync.
        TierGate.Content();
        // ConfigureAwait(false) lets the continuation run without the captured context. The
        // action's result object is returned unchanged.
        return await Actions.SaveAsync(path).ConfigureAwait(false);
    }

    [McpServerTool(Name = "project_open"), Description(
        "Opens a .ls project file (absolute path) the way the menu does: the current project is closed. Refused " +
        "with 'unsaved_changes' when the current project has unsaved edits — call project_save first or pass force=true " +
        "to discard them. Waits for the load to finish (minutes on big projects). All session ids (scene:N, effect ids) " +
        "of the previous project become invalid.")]
    public async Task<object> Open(
        [Description("Absolute path of the .ls file.")] string path,
        [Description("Discard unsaved changes of the current project (default false).")] bool force = false)
    {
        // Opening uses the Infrastructure gate, unlike saving. force is passed straight through,
        // leaving the unsaved_changes refusal to OpenAsync.
        TierGate.Infrastructure();
        return await Actions.OpenAsync(path, force).ConfigureAwait(false);
    }

    [McpServerTool(Name = "project_new"), Description(
        "Creates an empty project '<name>.ls' in directory (created if missing), saves it and opens it as the current " +
        "project — the 'New project' window without dialogs. Refused with 'unsaved_changes' unless force=true; " +
        "an existing file is overwritten only with force=true.")]
    public async Task<object> New(
        [Description("Absolute folder for the project file.")] string directory,
        [Description("Project name (file name without .ls).")] string name,
        [Description("Discard unsaved changes / overwrite an existing file (default false).")] bool force = false)
    {
        // directory and name go to NewAsync separately, so building '<name>.ls', creating the
        // folder and overwriting with force all happen there.
        TierGate.Infrastructure();
        return await Actions.NewAsync(directory, name, force).ConfigureAwait(false);
    }

    [McpServerTool(Name = "project_collect"), Description(
        "'Collect project': saves a copy of the open project with every media file it references copied into " +
        "CollectProjectData next to it — a folder '<name>' inside destination_folder, or '<name>.zip' when " +
        "archive=true. The open project itself is not changed. Big projects take minutes.")]
    public async Task<object> Collect(
        [Description("Absolute folder to put the collected project into (created if missing).")] string destination_folder,
        [Description("Pack into a zip (default false = folder).")] bool archive = false)
    {
        // Collecting uses the Content gate like Save. archive is passed as a plain flag for
        // CollectAsync to choose between folder and zip.
        TierGate.Content();
        return await Actions.CollectAsync(destination_folder, archive).ConfigureAwait(false);
    }
}
