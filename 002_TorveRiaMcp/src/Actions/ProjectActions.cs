/*
 * Handles the project tools: status, save, save-as, open, new and collect. Project state is read
 * and UI work is started through _dispatcher, while awaiting and file work happen off it.
 * SaveAsync, OpenAsync, NewAsync and CollectAsync all take the single-slot _gate first and then
 * call EnsureIdle, so these tools never overlap and refuse to start while the io or project
 * service reports a running operation. Open and new both finish in LoadAndWaitAsync, which turns
 * the io service's loaded and canceled events into an awaited result with a timeout. Collect saves
 * a collected copy into a temporary staging folder and then zips or moves it into the destination.
 */
using System.IO.Compression;
using System.Windows;
using System.Xml;
using TorveRia.Common;
using TorveRia.Common.Interfaces;
using NorraNia.IO;
using TorveRia.Common.Utils;
using LightStreamWPFControls.ViewModel;
using LightStreamWPFControls.Windows;
using TorveRia.Mcp.Hosting;
using TorveRia.Mcp.Permissions;
using TorveRia.Mcp.Rules;
using NorraNia.Global;

namespace TorveRia.Mcp.Actions;

/// <summary>
/// Project lifecycle: status, save, open, new, collect.
///
/// Open and new go through <see cref="IProjectIoService"/>. When a Main window is open
/// (<c>MainWindowViewModel.Instance</c>), the load goes through that window. Otherwise the io service
/// loads directly. A tool call returns only after the io service has reported that the project was
/// loaded or that the load was canceled (<see cref="LoadAndWaitAsync"/>).
/// </summary>
public sealed class ProjectActions : IProjectActions
{
    /// <summary>
    /// This prefix starts the message RequireNoUnsavedChanges throws, so a caller can recognise
    /// that refusal by its text.
    /// </summary>
    public const string UnsavedChangesCode = "unsaved_changes";

    /// <summary>
    /// This is the upper bound LoadAndWaitAsync waits for the loaded or canceled event before it
    /// throws TimeoutException.
    /// </summary>
    private static readonly TimeSpan LoadTimeout = TimeSpan.FromMinutes(30);

    private readonly IMcpDispatcher _dispatcher;
    private readonly ICurrentLsProjectService _projects;
    private readonly IProjectIoService _io;
    private readonly NorraNia.LSEngine _engine;
    private readonly ILastProjectManager _lastProjects;
    /// <summary>
    /// With a count of 1, only one save, open, new or collect from these tools runs at a time.
    /// Status and the playlist-free reads are not gated.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);

    public ProjectActions(IMcpDispatcher dispatcher, ICurrentLsProjectService projects, IProjectIoService io,
        NorraNia.LSEngine engine, ILastProjectManager lastProjects)
    {
        _dispatcher = dispatcher;
        _projects = projects;
        _io = io;
        _engine = engine;
        _lastProjects = lastProjects;
    }

    public object Status() => _dispatcher.Invoke(() =>
    {
        ILSProject? project = _projects.CurrentProject;
        // The project counts as loading if either the project service or the io service reports
        // work in progress.
        bool loading = _projects.IsLoading || _io.IsProjectOperationInProgress;
        return (object)new
        {
            // name is empty with no project, "(unsaved)" when the project has no file name yet,
            // and otherwise the file name without its extension, so a file named Gala.ls gives
            // "Gala".
            hasCurrentProject = project is not null,
            filename = project?.Filename ?? string.Empty,
            name = project is null ? string.Empty
                : string.IsNullOrEmpty(project.Filename) ? "(unsaved)"
                : Path.GetFileNameWithoutExtension(project.Filename),
            isLoading = loading,
            hasUnsavedChanges = project is not null && GlobalCommands.CommandsManager.IsDirty,
            lightStreamVersion = Preferences.CurrentVersion?.ToString()
        };
    });

    public async Task<object> SaveAsync(string? path)
    {
        // The gate is taken before any state is read, so two saves cannot both read the same file
        // name and dirty flag.
        await _gate.WaitAsync().ConfigureAwait(false);
        try
        {
            // Read the project's file name and dirty state on the UI thread.
            (string FileName, bool Dirty) project = _dispatcher.Invoke(() =>
            {
                // With no project, this throws inside the dispatcher call, and the finally block
                // still releases the gate.
                ILSProject current = _projects.CurrentProject
                    ?? throw new McpToolException("no project is loaded");
                return (current.Filename, GlobalCommands.CommandsManager.IsDirty);
            });
            // EnsureIdle reads the service flags directly on the calling thread, not through the
            // dispatcher.
            EnsureIdle();

            bool saveAs = !string.IsNullOrWhiteSpace(path);
            // A non-blank path means Save As, and the target is whatever ProjectPathRules returns
            // for it. Otherwise the current file name is used. A project that was never saved has
            // an empty name here and is rejected below unless a path is given.
            string target = saveAs
                ? ProjectPathRules.RequireWritableProjectPath(path!)
                : project.FileName;
            if (string.IsNullOrWhiteSpace(target))
            {
                throw new McpToolException(
                    "the project has no file yet — pass path to save it as a new file");
            }

            object? savePoint = null;
            if (saveAs)
            {
                // The save point is captured before the save starts and only for Save As. It is
                // handed to MarkSaved once the file exists on disk.
                savePoint = _dispatcher.Invoke(() => (object)GlobalCommands.CommandsManager.CaptureSavePoint());
            }

            // OnUi starts the io save on the dispatcher and returns its task, which is then
            // awaited off the dispatcher.
            await OnUi(() => _io.SaveAsync(target, new SaveOptions { CollectProject = false }))
                .ConfigureAwait(false);

            // Success is judged only by the target file being present after the save task
            // completes.
            if (!File.Exists(target))
            {
                throw new McpToolException(
                    "the project file was not written (the render thread did not pause, or the disk " +
                    "refused) — see log.txt");
            }

            if (saveAs)
            {
                // Only after Save As are Preferences.CurrentFileName, the project's Filename and
                // the recent-projects list switched to the new file, in that order, on the
                // dispatcher.
                _dispatcher.Invoke(() =>
                {
                    Preferences.CurrentFileName = target;
                    _projects.CurrentProject!.Filename = target;
                    _lastProjects.UpProject(target);
                    if (savePoint != null)
                    {
                        GlobalCommands.CommandsManager.MarkSaved(savePoint);
                    }
                });
            }

            // wasDirty reports the dirty flag from before the save. sizeBytes is read from the
            // file as written.
            return new
            {
                saved = true,
                filename = target,
                sizeBytes = new FileInfo(target).Length,
                wasDirty = project.Dirty,
                message = saveAs
                    ? "The project now lives in this file (Save As)."
                    : "Saved to the project's own file (Ctrl+S)."
            };
        }
        finally
        {
            // The gate is released on every path, including the McpToolException throws above.
            _gate.Release();
        }
    }

    public async Task<object> OpenAsync(string path, bool force)
    {
        // The path is validated before the gate is taken, so a bad path fails at once instead of
        // waiting behind another operation.
        string file = ProjectPathRules.RequireExistingProjectFile(path);
        await _gate.WaitAsync().ConfigureAwait(false);
        try
        {
            EnsureIdle();
            // force only skips the unsaved-changes check. The idle check above still applies.
            RequireNoUnsavedChanges(force);

            ProjectFileHeader header = ProjectFileHeaderReader.Read(file);
            // The XML is parsed on the thread pool so the dispatcher is not held during the parse.
            XmlDocument? document = await Task.Run(() => ProjectXmlLoader.Load(file))
                .ConfigureAwait(false);

            await LoadAndWaitAsync(document, file).ConfigureAwait(false);
            document = null; // let the engine's copy be the only one

            // versionMismatch is true only when both the file's version and the running version
            // are known and differ. Status() is called again here to report the state after
            // loading.
            return new
            {
                opened = true,
                filename = file,
                projectVersion = header.Version?.ToString(),
                lightStreamVersion = Preferences.CurrentVersion?.ToString(),
                versionMismatch = header.Version is not null && Preferences.CurrentVersion is not null
                    && header.Version != Preferences.CurrentVersion,
                isDemoProject = header.IsDemo,
                project = Status(),
                note = "Scene ids and effect ids of the previous project are gone — list again."
            };
        }
        finally
        {
            _gate.Release();
        }
    }

    public async Task<object> NewAsync(string directory, string name, bool force)
    {
        // The target path is built and checked before the gate is taken.
        string file = ProjectPathRules.NewProjectFile(directory, name);
        await _gate.WaitAsync().ConfigureAwait(false);
        try
        {
            EnsureIdle();
            RequireNoUnsavedChanges(force);
            // force serves two purposes: it discards unsaved changes and it allows overwriting an
            // existing file of the same name.
            if (File.Exists(file) && !force)
            {
                throw new McpToolException(
                    $"'{file}' already exists — pass force=true to overwrite it, or choose another name");
            }
            // The parent folder is created, with any missing ancestors, before the engine resets.
            Directory.CreateDirectory(Path.GetDirectoryName(file)!);

            _dispatcher.Invoke(() =>
            {
                // The export folder becomes an Export subfolder beside the new file. This step is
                // skipped when there is no current project or it has no Preferences.
                _engine.StartNew(false);
                if (_projects.CurrentProject?.Preferences is null) return;
                _projects.CurrentProject.Preferences.LastExportFolder =
                    Path.Combine(Path.GetDirectoryName(file)!, "Export");
            });
            // The save below only starts after the engine's initial preview batch has completed.
            await _engine.WaitForInitialPreviewBatchAsync().ConfigureAwait(false);

            // Save the empty project as its own .ls file, then load it from there.
            await OnUi(() => _io.SaveAsync(file, new SaveOptions { NewProject = true })).ConfigureAwait(false);
            // After saving, the empty project is parsed back from disk and loaded through the same
            // path OpenAsync uses.
            if (!File.Exists(file))
            {
                throw new McpToolException("the new project file was not written — see log.txt");
            }

            XmlDocument? document = await Task.Run(() => ProjectXmlLoader.Load(file))
                .ConfigureAwait(false);
            await LoadAndWaitAsync(document, file).ConfigureAwait(false);
            document = null;

            return new
            {
                created = true,
                filename = file,
                project = Status(),
                note = "Empty project: add a player or converter with device_create_converter, then " +
                    "fixtures with patch_add_batch."
            };
        }
        finally
        {
            _gate.Release();
        }
    }

    public async Task<object> CollectAsync(string destinationFolder, bool archive)
    {
        // The destination must be absolute after trimming, so a relative folder such as "out" is
        // rejected before the gate is taken.
        if (string.IsNullOrWhiteSpace(destinationFolder) || !Path.IsPathFullyQualified(destinationFolder.Trim()))
        {
            throw new McpToolException("destination_folder must be an absolute path");
        }
        string dest = Path.GetFullPath(destinationFolder.Trim());

        await _gate.WaitAsync().ConfigureAwait(false);
        try
        {
            // Only the file name is read on the dispatcher. With no project, this throws and the
            // finally block releases the gate.
            string projectFile = _dispatcher.Invoke(() =>
                (_projects.CurrentProject ?? throw new McpToolException("no project is loaded")).Filename);
            EnsureIdle();

            // A project without a file name is collected under the name "Project".
            string projectName = string.IsNullOrWhiteSpace(projectFile)
                ? "Project"
                : Path.GetFileNameWithoutExtension(projectFile);
            Directory.CreateDirectory(dest);
            // With archive, the result is dest/Name.zip. Without it, the result is a dest/Name
            // folder.
            string output = archive
                ? Path.Combine(dest, projectName + ".zip")
                : Path.Combine(dest, projectName);
            // An existing file or folder at the output path is never overwritten. The call fails
            // instead.
            if (Directory.Exists(output) || File.Exists(output))
            {
                throw new McpToolException($"'{output}' already exists — remove it or choose another folder");
            }

            // Stage the collected copy outside the chosen folder, then move it into place — the ZIP must
            // not contain itself, and a half-collected folder should never be left in the user's folder.
            string stage = Path.Combine(Path.GetTempPath(), "LSCollect_" + Guid.NewGuid().ToString("N"));
            // The staging layout is stage/Name/Name.ls, so the project folder sits one level below
            // the stage root.
            string work = Path.Combine(stage, projectName);
            Directory.CreateDirectory(work);
            try
            {
                string file = Path.Combine(work, projectName + ".ls");
                // The collector travels in SaveOptions. Its FilesCollected and BytesCollected
                // counters are read into the result after the save.
                ProjectCollector collector = new(file, false);
                await OnUi(() => _io.SaveAsync(file, new SaveOptions { CollectProject = true, Collector = collector }))
                    .ConfigureAwait(false);
                if (!File.Exists(file))
                {
                    throw new McpToolException("collect failed: the project file was not written — see log.txt");
                }

                if (archive)
                {
                    // The stage root is zipped without its own directory, so the archive's top
                    // level is the Name folder holding Name.ls.
                    await Task.Run(() => ZipFile.CreateFromDirectory(stage, output, CompressionLevel.Optimal,
                        includeBaseDirectory: false)).ConfigureAwait(false);
                }
                else
                {
                    // Only the work folder moves. The stage root is left behind and removed in the
                    // finally block below.
                    await Task.Run(() => MoveDirectory(work, output)).ConfigureAwait(false);
                }

                // totalBytes is the ZIP file's size for an archive, or the summed size of every
                // file under the output folder for a folder.
                long bytes = archive ? new FileInfo(output).Length : DirectorySize(output);
                return new
                {
                    collected = true,
                    path = output,
                    archive,
                    mediaFilesCollected = collector.FilesCollected,
                    mediaBytesCollected = collector.BytesCollected,
                    totalBytes = bytes,
                    note = "Media files are copied into CollectProjectData next to the .ls; the open project " +
                        "is untouched. Video cache is not included."
                };
            }
            finally
            {
                // The stage is deleted on success and on failure alike. A failed delete is
                // swallowed so it cannot replace the result or the original exception.
                try { if (Directory.Exists(stage)) Directory.Delete(stage, true); } catch { /* best effort */ }
            }
        }
        finally
        {
            _gate.Release();
        }
    }

    private void EnsureIdle()
    {
        // Either flag is enough to refuse, and the caller receives McpToolException.
        if (_io.IsProjectOperationInProgress || _projects.IsLoading)
        {
            throw new McpToolException("another project operation (open/save/new) is in progress — wait and retry");
        }
    }

    private void RequireNoUnsavedChanges(bool force)
    {
        if (force) return;
        // The dirty flag only counts when a project exists, so with no project nothing blocks the
        // operation.
        bool dirty = _dispatcher.Invoke(() => _projects.CurrentProject is not null && GlobalCommands.CommandsManager.IsDirty);
        if (dirty)
        {
            throw new McpToolException(
                $"{UnsavedChangesCode}: the current project has unsaved changes — call project_save first, " +
                "or pass force=true to discard them");
        }
    }

    private Task OnUi(Func<Task> start)
    {
        // The task is created on the dispatcher. Callers await it with ConfigureAwait(false), so
        // their continuation does not return to the dispatcher.
        return _dispatcher.Invoke(start);
    }

    /// <summary>
    /// Starts the load on the UI thread and waits until the io service raises ProjectLoaded or
    /// ProjectLoadCanceled. With a Main window open the load goes through <c>MainWindowViewModel.OpenFile</c>;
    /// without one, through the io service directly. Afterwards any open welcome screen is closed.
    /// </summary>
    private async Task LoadAndWaitAsync(XmlDocument document, string file)
    {
        // RunContinuationsAsynchronously keeps the awaiting code from running inline inside the io
        // service's event handler.
        var loaded = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);

        // TrySetResult keeps the first outcome, so a second or conflicting event later has no
        // effect.
        void OnLoaded(object? sender, EventArgs e) => loaded.TrySetResult(true);
        void OnCancelled(object? sender, EventArgs e) => loaded.TrySetResult(false);

        // The handlers are attached before the load starts, so an event raised while the load is
        // being started is not missed.
        _io.ProjectLoaded += OnLoaded;
        _io.ProjectLoadCanceled += OnCancelled;
        try
        {
            _dispatcher.Invoke(() =>
            {
                if (MainWindowViewModel.Instance is { } vm)
                {
                    vm.OpenFile(document, file);
                }
                else
                {
                    // The returned task is discarded. Completion is observed only through the two
                    // events.
                    _ = _io.LoadAsync(document, file);
                }
            });
            document = null!;
            // Whichever comes first wins: the load outcome, or the 30-minute delay.
            Task completed = await Task.WhenAny(loaded.Task, Task.Delay(LoadTimeout)).ConfigureAwait(false);
            if (!ReferenceEquals(completed, loaded.Task))
            {
                throw new TimeoutException($"the project is still loading after {LoadTimeout.TotalMinutes:N0} minutes");
            }
            // A false result means ProjectLoadCanceled fired first.
            if (!loaded.Task.Result)
            {
                throw new OperationCanceledException("the project load was cancelled in LightStream");
            }
        }
        finally
        {
            // The handlers are detached on every path, including timeout and cancellation.
            _io.ProjectLoaded -= OnLoaded;
            _io.ProjectLoadCanceled -= OnCancelled;
        }

        // Welcome screens are closed only after a successful load, because the exceptions above
        // skip this step.
        _dispatcher.Invoke(() =>
        {
            CloseWelcomeScreens();
        });
    }

    private static void CloseWelcomeScreens()
    {
        // Without a current Application, the list is empty. ToList takes a snapshot, so closing
        // windows does not disturb the loop.
        List<WelcomeScreen> screens = System.Windows.Application.Current?.Windows.OfType<WelcomeScreen>().ToList()
            ?? new List<WelcomeScreen>();
        foreach (WelcomeScreen screen in screens)
        {
            try
            {
                // Modal screens are ended by setting DialogResult, which closes a window shown as
                // a dialog. Others are closed directly. An InvalidOperationException from either
                // step is ignored so the remaining screens are still handled.
                if (screen.IsModal)
                {
                    ((Window)screen).DialogResult = true;
                }
                else
                {
                    ((Window)screen).Close();
                }
            }
            catch (InvalidOperationException)
            {
            }
        }
    }

    /// <summary>
    /// Directory.Move throws IOException when it cannot rename, for example across volumes. In that
    /// case the tree is copied and then the source is deleted.
    /// </summary>
    private static void MoveDirectory(string source, string target)
    {
        // Same volume → rename (no copy); otherwise fall back to copying the tree.
        try { Directory.Move(source, target); return; } catch (IOException) { /* cross-device */ }
        CopyDirectory(source, target);
        Directory.Delete(source, true);
    }

    private static void CopyDirectory(string source, string target)
    {
        // The copy recurses into every subfolder and overwrites files already present at the
        // target.
        Directory.CreateDirectory(target);
        foreach (string file in Directory.GetFiles(source))
        {
            File.Copy(file, Path.Combine(target, Path.GetFileName(file)), overwrite: true);
        }
        foreach (string directory in Directory.GetDirectories(source))
        {
            CopyDirectory(directory, Path.Combine(target, Path.GetFileName(directory)));
        }
    }

    private static long DirectorySize(string dir)
    {
        // The size covers every file in every subfolder.
        return Directory.EnumerateFiles(dir, "*", SearchOption.AllDirectories).Sum(f => new FileInfo(f).Length);
    }
}
