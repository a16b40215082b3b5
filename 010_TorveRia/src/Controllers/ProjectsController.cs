using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using TorveRia.Common;
using TorveRia.Common.Interfaces;
using TorveRia.Common.Utils;
using TorveRia.Web.Services;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Logging;
using Prism.Ioc;

namespace TorveRia.Controllers;

/// <summary>
/// The project side of the remote interface: reading the shared current project and recent list, checking a file's format version,
/// opening / saving / backing up the current project, building a downloadable package of it, and uploading a package to adopt it here.
///
/// The project services are resolved from the Prism container, so this controller shares them with the rest of the app.
///
/// Saving, loading and adopting an upload go through <see cref="UiThread.RunAsync(System.Func{System.Threading.Tasks.Task})"/>,
/// because the project code has to run on the UI thread.
/// </summary>
[ApiController]
[Authorize]
[Route("api/[controller]")]
public class ProjectsController : ControllerBase
{
    private readonly ILastProjectManager _last;
    private readonly ICurrentLsProjectService _current;
    private readonly IProjectIoService _io;
    private readonly ProjectSaveState _saveState;
    private readonly ProjectPackageService _package;
    private readonly ILogger<ProjectsController> _logger;

    /// <summary>
    /// Constructor.
    /// </summary>
    /// <param name="saveState">the shared save state (for the page's "unsaved changes" marker).</param>
    /// <param name="package">the packing/unpacking service.</param>
    /// <param name="logger">the service logger.</param>
    public ProjectsController(ProjectSaveState saveState, ProjectPackageService package, ILogger<ProjectsController> logger)
    {
        // ASP.NET Core creates a controller for every request, so these three are resolved from
        // the Prism container on every request rather than once.
        _last = IContainerProviderExtensions.Resolve<ILastProjectManager>(Prism.Ioc.ContainerLocator.Container);
        _current = IContainerProviderExtensions.Resolve<ICurrentLsProjectService>(Prism.Ioc.ContainerLocator.Container);
        _io = IContainerProviderExtensions.Resolve<IProjectIoService>(Prism.Ioc.ContainerLocator.Container);
        _saveState = saveState;
        _package = package;
        _logger = logger;
    }

    /// <summary>
    /// one project entry as the page shows it (the current/recent blocks share these fields).
    /// </summary>
    public class ProjectDto
    {
        /// <summary>full path; empty for an unsaved project on the "current".</summary>
        public string Filename { get; set; } = string.Empty;

        /// <summary>display name — the file name without its extension; empty for an unsaved one.</summary>
        public string Name { get; set; } = string.Empty;

        /// <summary>whether the file is still there.</summary>
        public bool Exists { get; set; }

        /// <summary>file size in bytes; 0 when it's missing.</summary>
        public long SizeBytes { get; set; }

        /// <summary>last-modified time of the file (or the manager's stored value for a missing one); null when unknown.</summary>
        public DateTime? Modified { get; set; }

        /// <summary>whether this is the open project.</summary>
        public bool IsCurrent { get; set; }

        /// <summary>whether this file looks like a backup copy — the manual-backup suffix, an explicit ".backup" extension, or a recognised backup file.</summary>
        public bool IsBackup { get; set; }
    }

    /// <summary>
    /// the open project (if any), with scene count, grid size and the busy flag while one is loading.
    /// </summary>
    public class CurrentProjectDto : ProjectDto
    {
        /// <summary>how many scenes the project has (0 while none is open or it's loading).</summary>
        public int Scenes { get; set; }

        /// <summary>grid width in cells; 0 while none is open or it's loading.</summary>
        public int FieldWidth { get; set; }

        /// <summary>grid height in cells; 0 while none is open or it's loading.</summary>
        public int FieldHeight { get; set; }

        /// <summary>true while a project is being loaded or another project operation is in progress.</summary>
        public bool Loading { get; set; }
    }

    /// <summary>
    /// result of comparing a project file's format version against this build's.
    /// </summary>
    public class VersionCheckDto
    {
        /// <summary>the version the file was saved with (e.g. "2.5.1").</summary>
        public string FileVersion { get; set; } = string.Empty;

        /// <summary>this build's version (e.g. "3.4.1").</summary>
        public string CurrentVersion { get; set; } = string.Empty;

        /// <summary>true when the file is older than this build.</summary>
        public bool IsOlder { get; set; }

        /// <summary>true when the file is newer than this build.</summary>
        public bool IsNewer { get; set; }

        /// <summary>true when the two versions differ at all — older or newer alike.</summary>
        public bool VersionMismatch { get; set; }
    }

    /// <summary>an open request — the file the client picked out of its own file list.</summary>
    public class OpenDto
    {
        /// <summary>full path of the project to open.</summary>
        public string Filename { get; set; } = string.Empty;
    }

    /// <summary>reply for the save and back-up requests — where the project ended up: for a save that's the project's own file; for a back-up, the back-up copy.</summary>
    public record SavedDto(string Filename);

    /// <summary>body for requesting a package download — whether to collect the scene media first or just pack what the project already has.</summary>
    public record PackageRequestDto(bool Collect);

    /// <summary>handle for a package started by the package endpoint, used to poll its status and download it.</summary>
    public record PackageTicketDto(string Token);

    /// <summary>snapshot of one package ticket.</summary>
    public record PackageStatusDto(string State, string? Filename, long SizeBytes, string? Code);

    /// <summary>reply for a successful upload — the imported project's full path and name.</summary>
    public record UploadedDto(string Filename, string Name);

    /// <summary>a "why this failed" reply (the client localises the code).</summary>
    public record ErrorDto(string Code);

    /// <summary>
    /// The version of this build (the entry assembly's version).
    /// </summary>
    public static System.Version? CurrentVersion => System.Reflection.Assembly.GetEntryAssembly()?.GetName().Version;

    /// <summary>
    /// the open project. If none is open, the dto's <see cref="ProjectDto.Filename"/> and <see cref="ProjectDto.Name"/> are empty and the scene/grid counts are 0.
    /// </summary>
    [HttpGet("current")]
    public ActionResult<CurrentProjectDto> Current()
    {
        ILSProject? project = _current.CurrentProject;
        string filename = project?.Filename ?? string.Empty;
        CurrentProjectDto dto = new()
        {
            Filename = filename,
            Name = Path.GetFileNameWithoutExtension(filename),
            IsCurrent = true,
            Loading = _current.IsLoading || _io.IsProjectOperationInProgress,
        };
        // When the filename is empty this returns early, leaving Exists false, SizeBytes 0 and
        // IsBackup false.
        FillFileInfo(dto);
        // Counts are skipped only while a load is running, because the project may be half-built
        // then. A busy save or package still reads them.
        if (project is not null && !_current.IsLoading)
        {
            try   // an exception here would only blank the scene count — not worth turning the whole reply into a 500
            {
                // Null compositions are not counted.
                dto.Scenes = project.ProjectMediaLibrary?.MediaItemCompositions?.Count(m => m is not null) ?? 0;
                dto.FieldWidth = project.Grid?.Width ?? 0;
                dto.FieldHeight = project.Grid?.Height ?? 0;
            }
            catch { } // partially-built project / no grid / …
        }
        return Ok(dto);
    }

    /// <summary>
    /// Recently opened projects as the manager lists them; each entry is checked on disk (a missing file stays in the list, shown as missing). The open project's entry is flagged IsCurrent.
    /// </summary>
    [HttpGet("recent")]
    public ActionResult<List<ProjectDto>> Recent()
    {
        string currentFile = _current.CurrentProject?.Filename ?? string.Empty;
        // The manager's stored time goes into Modified first. FillFileInfo overwrites it only when
        // the file exists, so a missing entry keeps the stored value.
        List<ProjectDto> list = _last.LastProjectsList.Select(p =>
        {
            ProjectDto dto = new()
            {
                Filename = p.Filename,
                Name = Path.GetFileNameWithoutExtension(p.Filename),
                IsCurrent = string.Equals(p.Filename, currentFile, StringComparison.OrdinalIgnoreCase),
                Modified = p.Datetime,
            };
            FillFileInfo(dto);
            return dto;
        }).ToList();
        return Ok(list);
    }

    /// <summary>
    /// Compares the format version a project file was saved with against this build's version, so a mismatch can be flagged before opening. 404 when <paramref name="dto"/> points at a missing file.
    /// </summary>
    [HttpPost("check-version")]
    public ActionResult<VersionCheckDto> CheckVersion(OpenDto dto)
    {
        if (string.IsNullOrEmpty(dto.Filename) || !System.IO.File.Exists(dto.Filename))
        {
            return NotFound();
        }
        System.Xml.XmlDocument doc = new();
        doc.Load(dto.Filename);
        System.Version fileVersion;
        try
        {
            fileVersion = _io.LoadVersion(doc);
        }
        catch (Exception)
        {
            fileVersion = new System.Version("1.1.0.0");   // fallback for an unreadable version element
        }
        // GetEntryAssembly can return null, for example under some test hosts, so this fallback
        // keeps the comparison working.
        System.Version version = CurrentVersion ?? new System.Version("1.0.0.0");
        // Any disagreement, including "this build is older", counts as a mismatch.
        bool mismatch = fileVersion != version;
        return Ok(new VersionCheckDto
        {
            FileVersion = fileVersion.ToString(3),   // first three components
            CurrentVersion = version.ToString(3),
            IsOlder = fileVersion < version,
            IsNewer = fileVersion > version,
            VersionMismatch = mismatch,
        });
    }

    /// <summary>
    /// Opens the project at <see cref="OpenDto.Filename"/> (the client picked it out of its own file list). 404 when the file is gone; 409 while another project operation is in progress (see <see cref="IProjectIoService.IsProjectOperationInProgress"/>).
    /// </summary>
    [HttpPost("open")]
    public async Task<IActionResult> Open(OpenDto dto)
    {
        if (string.IsNullOrEmpty(dto.Filename) || !System.IO.File.Exists(dto.Filename))
        {
            return NotFound();
        }
        if (_io.IsProjectOperationInProgress)
        {
            return Conflict();
        }

        // The XML is parsed on the request thread; only LoadAsync itself is sent to the UI thread.
        System.Xml.XmlDocument doc = new();
        doc.Load(dto.Filename);
        // Awaited, then marked saved — a subsequent GET current then reflects the loaded project.
        await UiThread.RunAsync(() => _io.LoadAsync(doc, dto.Filename)).ConfigureAwait(false);
        // A freshly loaded project has no unsaved changes, so the marker is cleared once the load
        // has finished.
        _saveState.MarkSaved();
        return NoContent();
    }

    /// <summary>
    /// Saves the current project in place without collecting media; 409 when there's nothing to save or another project operation is in progress.
    /// </summary>
    [HttpPost("save")]
    public async Task<IActionResult> Save()
    {
        string? filename = _current.CurrentProject?.Filename;
        // An unsaved project has no file to write to. It gets the same 409 as a busy server, so
        // the client cannot tell the two apart.
        if (string.IsNullOrEmpty(filename))
        {
            return Conflict();
        }
        if (_io.IsProjectOperationInProgress)
        {
            return Conflict();
        }
        await UiThread.RunAsync(() => _io.SaveAsync(filename, new SaveOptions { CollectProject = false })).ConfigureAwait(false);
        // The marker is cleared only after the save completes; if SaveAsync throws, the exception
        // propagates and the marker stays set.
        _saveState.MarkSaved();
        return Ok(new SavedDto(filename));
    }

    /// <summary>
    /// Writes a manual backup copy of the open project (it does NOT touch the "unsaved changes" marker), then prunes older manual copies.
    /// </summary>
    [HttpPost("backup")]
    public async Task<IActionResult> Backup()
    {
        string? filename = _current.CurrentProject?.Filename;
        if (string.IsNullOrEmpty(filename))
        {
            return Conflict();
        }
        if (_io.IsProjectOperationInProgress)
        {
            return Conflict();
        }
        string backup;
        try
        {
            // The backup name is built from local time.
            backup = ProjectBackups.NewPath(filename, ProjectBackupKind.Manual, DateTime.Now);
            // GetDirectoryName returns null for a root path and empty for a bare file name; the
            // check below skips folder creation in both cases.
            string folder = Path.GetDirectoryName(backup)!;
            if (!string.IsNullOrEmpty(folder))
            {
                Directory.CreateDirectory(folder);
            }
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Backup: copy folder for {File} is unavailable", filename);
            return StatusCode(StatusCodes.Status500InternalServerError);
        }
        await UiThread.RunAsync(() => _io.SaveAsync(backup, new SaveOptions { CollectProject = false })).ConfigureAwait(false);
        // The file's existence is the only success check on the backup; SaveAsync's outcome is not
        // otherwise inspected.
        if (!System.IO.File.Exists(backup))
        {
            return StatusCode(StatusCodes.Status500InternalServerError);
        }
        try
        {
            // Pruning runs only after the new copy is confirmed on disk, so a failed backup never
            // removes the older copies.
            ProjectBackups.Prune(filename, ProjectBackupKind.Manual);
        }
        catch (Exception ex)   // pruning leftovers from earlier backups is harmless for this run
        {
            _logger.LogWarning(ex, "Backup: pruning old manual copies failed");
        }
        return Ok(new SavedDto(backup));
    }

    /// <summary>
    /// Starts packing the current project for download. <c>Collect: false</c> packs what the project already has; <c>Collect: true</c> collects the scene media first. 409 when nothing's open or a project operation is in progress.
    /// </summary>
    [HttpPost("package")]
    public ActionResult<PackageTicketDto> Package(PackageRequestDto dto)
    {
        if (string.IsNullOrEmpty(_current.CurrentProject?.Filename))
        {
            return Conflict();
        }
        if (_io.IsProjectOperationInProgress)
        {
            return Conflict();
        }
        try
        {
            // The returned token is the only handle the client has for the status and download
            // endpoints.
            return Ok(new PackageTicketDto(_package.StartPack(dto.Collect)));
        }
        catch (InvalidOperationException)
        {
            // An InvalidOperationException from StartPack is reported like any other busy state.
            return Conflict();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Starting the download package failed");
            return StatusCode(StatusCodes.Status500InternalServerError, new ErrorDto("pack-failed"));
        }
    }

    /// <summary>
    /// Returns progress for a package ticket without taking the completed file.
    /// </summary>
    [HttpGet("package/{token}/status")]
    public ActionResult<PackageStatusDto> PackageStatus(string token)
    {
        var status = _package.Status(token);
        if (status is null)
        {
            return NotFound();
        }
        // The state is sent as the enum member name in lower case, so the client matches on
        // lower-case strings.
        return Ok(new PackageStatusDto(status.State.ToString().ToLowerInvariant(), status.DownloadName, status.SizeBytes, status.ErrorCode));
    }

    /// <summary>
    /// Streams a ready package back as a download, once. 404 for an unknown token.
    /// </summary>
    [HttpGet("package/{token}")]
    public IActionResult Download(string token)
    {
        if (!_package.TryTake(token, out string file, out string downloadName, out bool holdBriefly))
        {
            return NotFound();
        }
        // Only a package marked holdBriefly is deleted after it is sent; otherwise the file stays
        // on disk.
        FileOptions opts = FileOptions.SequentialScan
                         | (holdBriefly ? FileOptions.DeleteOnClose : FileOptions.None);
        // FileShare.Delete lets the file be deleted or replaced while this stream is still reading
        // it.
        var stream = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Delete, 64 * 1024, opts);
        // With DeleteOnClose the file is removed once the response stream is disposed.
        return File(stream, "application/octet-stream", downloadName);
    }

    /// <summary>
    /// Receives a project package from the browser: the request body is handed to the package service for import, and the imported project is then moved up in the recent list. 400 "unsupported" or "no-project-in-archive" on a bad upload; 409 while another project operation is in progress.
    /// </summary>
    [HttpPost("upload")]
    [DisableRequestSizeLimit]
    public async Task<ActionResult<UploadedDto>> Upload([FromQuery] string? name)
    {
        // The busy check comes before the body is read, so a rejected upload is not consumed.
        if (_io.IsProjectOperationInProgress)
        {
            return Conflict();
        }
        try
        {
            // RequestAborted cancels the import when the client disconnects; that surfaces as the
            // OperationCanceledException branch below.
            var imported = await _package.ImportAsync(Request.Body, name, HttpContext.RequestAborted).ConfigureAwait(false);
            // The recent list is updated only after the import succeeds, and on the UI thread like
            // the other project state.
            await UiThread.RunAsync(() => _last.UpProject(imported.Filename)).ConfigureAwait(false);
            return Ok(new UploadedDto(imported.Filename, imported.Name));
        }
        catch (NotSupportedException)
        {
            return BadRequest(new ErrorDto("unsupported"));
        }
        catch (InvalidDataException)
        {
            // An InvalidDataException means the archive was read but held no project.
            return BadRequest(new ErrorDto("no-project-in-archive"));
        }
        catch (OperationCanceledException)
        {
            return new EmptyResult();   // client went away mid-upload — nothing to say back
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Uploading a project failed");
            return StatusCode(StatusCodes.Status500InternalServerError, new ErrorDto("upload-failed"));
        }
    }

    /// <summary>
    /// Adds size/mtime and whether the file still exists, and flags backup copies.
    /// </summary>
    /// <param name="dto">project item.</param>
    private static void FillFileInfo(ProjectDto dto)
    {
        if (string.IsNullOrEmpty(dto.Filename))
        {
            return;   // an unsaved "current" project — nothing to look at
        }
        try
        {
            FileInfo info = new(dto.Filename);
            dto.Exists = info.Exists;
            // Size and time are filled only for an existing file; a missing one keeps SizeBytes 0.
            if (info.Exists)
            {
                dto.SizeBytes = info.Length;
                dto.Modified = info.LastWriteTime;
            }
        }
        catch
        { dto.Exists = false; }   // invalid path chars, etc.
        // Covers the manual backup suffix, plain ".backup" files, and files the backup helper recognises.
        dto.IsBackup = dto.Name.EndsWith(" - backup", StringComparison.OrdinalIgnoreCase) ||
                       dto.Filename.EndsWith(".backup", StringComparison.OrdinalIgnoreCase) ||
                       ProjectBackups.IsBackupFile(dto.Filename);
    }
}
