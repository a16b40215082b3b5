using TorveRia.Common;
using TorveRia.Common.Interfaces;
using TorveRia.Common.Utils;
using Prism.Ioc;
using System.Collections.Concurrent;
using System.IO.Compression;

namespace TorveRia.Web.Services;

/// <summary>
/// Packs and unpacks the open project for the web client's Save/Open dialogs.
/// Packing is asynchronous: a save/collect from a large workspace can take a while, so StartPack returns a
/// token immediately and Status polls; TryTake hands the finished file to the download endpoint.
/// ImportAsync places an uploaded .ls or .zip in the server-side Uploaded projects folder.
/// </summary>
public sealed class ProjectPackageService
{
    /// <summary>
    /// Finished packages not taken within this time are dropped by Prune, and their temp files are
    /// deleted; Pending jobs are never pruned however old.
    /// </summary>
    private static readonly TimeSpan PackageLifetime = TimeSpan.FromMinutes(30);

    private const string TempPrefix = "LSWebCollect_";
    private const string UploadsFolderName = "Uploaded";
    private readonly ICurrentLsProjectService _current;
    private readonly IProjectIoService _io;
    private readonly ISettingsService _settings;
    private readonly ILogger<ProjectPackageService> _logger;
    /// <summary>
    /// Keyed by token with ordinal comparison, so a token must match exactly, including case.
    /// </summary>
    private readonly ConcurrentDictionary<string, Entry> _packages = new(StringComparer.Ordinal);
    /// <summary>
    /// Only one collect may run at a time; plain copies never take this gate.
    /// </summary>
    private readonly SemaphoreSlim _packing = new(1, 1);

    public ProjectPackageService(ILogger<ProjectPackageService> logger)
    {
        _logger = logger;
        _current = ContainerLocator.Container.Resolve<ICurrentLsProjectService>();
        _io = ContainerLocator.Container.Resolve<IProjectIoService>();
        _settings = ContainerLocator.Container.Resolve<ISettingsService>();
    }
    public string UploadsFolder =>
        Path.Combine(ServerPaths.GetProjectsFolder(_settings.PathProgrammDocs), UploadsFolderName);

    /// <summary>
    /// Starts packing the current project in the background and returns a token to poll with
    /// <see cref="Status"/>. <paramref name="collect"/> false = "Save project" (byte-for-byte copy of the
    /// .ls, offered directly once ready); true = "Save/collect project" (the full native
    /// SaveCollectProject run, packed with the .NET ZIP API into a .zip the client saves through the
    /// browser). Throws InvalidOperationException when no project is open.
    /// </summary>
    public string StartPack(bool collect)
    {
        Prune();

        var filename = _current.CurrentProject?.Filename;
        if (string.IsNullOrEmpty(filename)) throw new InvalidOperationException("No project is open.");

        var token = Guid.NewGuid().ToString("N");
        var entry = new Entry();
        // The entry is registered before the task starts, so a poll right after StartPack sees
        // Pending rather than an unknown token.
        _packages[token] = entry;

        // Fire and forget on the thread pool - the HTTP request returns the token immediately.
        _ = Task.Run(() => RunPackAsync(entry, filename, collect));
        return token;
    }

    private async Task RunPackAsync(Entry entry, string filename, bool collect)
    {
        try
        {
            if (!collect)
            {
                // The project file itself - copy off the scheduler (large files, SMB shares) and serve the
                // byte-identical copy.
                if (!File.Exists(filename))
                {
                    Fail(entry, "missing");
                    return;
                }
                var path = Path.Combine(Path.GetTempPath(), TempPrefix + Guid.NewGuid().ToString("N") + ".ls");
                // overwrite false is safe here because the target name carries a fresh GUID, so a
                // collision means something else is wrong and should fail.
                await Task.Run(() => File.Copy(filename, path, overwrite: false)).ConfigureAwait(false);
                Ready(entry, path, Path.GetFileName(filename), temporary: true);
                return;
            }

            // Two collections would both write the project folder - serialize collects (project reads
            // stay concurrent).
            await _packing.WaitAsync().ConfigureAwait(false);
            // Release sits in finally so a throwing collect cannot leave later collects waiting
            // forever.
            try { await CollectAsync(entry, filename).ConfigureAwait(false); }
            finally { _packing.Release(); }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Packing the project for download failed");
            // Any exception, including one from File.Copy or the zip step, ends as "pack-failed"
            // so the poll never stays Pending.
            Fail(entry, "pack-failed");
        }
    }

    private async Task CollectAsync(Entry entry, string filename)
    {
        // Full native collection: save with SaveOptions.CollectProject into a fresh folder, then pack
        // that folder.
        var workDir = Path.Combine(Path.GetTempPath(), TempPrefix + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(workDir);
        try
        {
            // The save target keeps the original file name, so the zip holds the .ls under the
            // same name the user knows.
            var target = Path.Combine(workDir, Path.GetFileName(filename));
            var options = new SaveOptions
            {
                CollectProject = true,
                Collector = new ProjectCollector(target, false)
            };
            // The native save runs on the UI thread via UiThread.RunAsync; this task only awaits
            // it.
            await UiThread.RunAsync(() => _io.SaveAsync(target, options)).ConfigureAwait(false);
            if (!File.Exists(target))
            {
                // No file = the save did not complete.
                Fail(entry, "save-failed");
                return;
            }

            var archive = Path.Combine(Path.GetTempPath(), TempPrefix + Guid.NewGuid().ToString("N") + ".zip");
            // The archive is written outside workDir, so zipping the folder never includes the
            // archive itself.
            await Task.Run(() =>
                ZipFile.CreateFromDirectory(workDir, archive, CompressionLevel.Optimal, includeBaseDirectory: false))
                .ConfigureAwait(false);

            var downloadName = Path.GetFileNameWithoutExtension(filename) + ".zip";
            Ready(entry, archive, downloadName, temporary: true);
        }
        finally
        {
            // The work folder is removed whether the collect succeeded or not; only the zip
            // survives.
            TryDeleteDirectory(workDir);
        }
    }

    private static void Ready(Entry entry, string path, string downloadName, bool temporary)
    {
        entry.Path = path;
        entry.DownloadName = downloadName;
        entry.SizeBytes = new FileInfo(path).Length;
        entry.Temporary = temporary;
        // State is set last, so a reader that sees Ready also sees Path, DownloadName and
        // SizeBytes already filled.
        entry.State = PackageState.Ready;
    }

    private static void Fail(Entry entry, string code)
    {
        entry.ErrorCode = code;
        // ErrorCode is written before State for the same reason as in Ready.
        entry.State = PackageState.Failed;
    }

    /// <summary>Current state of a pack job, or null for an unknown / expired token.</summary>
    public PackageStatus? Status(string token)
    {
        Prune();
        return string.IsNullOrEmpty(token) || !_packages.TryGetValue(token, out var entry)
            ? null
            : new PackageStatus(entry.State, entry.DownloadName, entry.SizeBytes, entry.ErrorCode);
    }

    /// <summary>
    /// Hands a Ready package to the download endpoint and forgets it (a second fetch of the same token
    /// fails). False when the token is unknown, still packing, failed or already taken.
    /// </summary>
    public bool TryTake(string token, out string path, out string downloadName, out bool temporary)
    {
        Prune();
        if (!string.IsNullOrEmpty(token)
            && _packages.TryGetValue(token, out var entry)
            && entry.State == PackageState.Ready
            && File.Exists(entry.Path))
        {
            // Removing before returning means a second TryTake with the same token returns false;
            // the caller now owns the file.
            _packages.TryRemove(token, out _);
            path = entry.Path;
            downloadName = entry.DownloadName;
            temporary = entry.Temporary;
            return true;
        }

        path = string.Empty;
        downloadName = string.Empty;
        temporary = false;
        return false;
    }

    private sealed class Entry
    {
        public PackageState State;
        public long SizeBytes;
        public bool Temporary;
        public string Path = string.Empty;
        public string DownloadName = string.Empty;
        public string ErrorCode = string.Empty;
        public DateTime CreatedUtc = DateTime.UtcNow;
    }

    /// <summary>Lifecycle of a pack job for the client poll.</summary>
    public enum PackageState
    {
        /// <summary>Still packing; poll again.</summary>
        Pending,

        /// <summary>Finished - fetch the download endpoint with the token.</summary>
        Ready,

        /// <summary>Packing failed (see <see cref="PackageStatus.ErrorCode"/>).</summary>
        Failed
    }

    /// <summary>Snapshot of a pack job for the client poll.</summary>
    public sealed record PackageStatus(PackageState State, string DownloadName, long SizeBytes, string ErrorCode);

    /// <summary>Result of importing an uploaded file: the .ls to open and a display name.</summary>
    public sealed record ImportedProject(string Filename, string Name);

    /// <summary>
    /// Imports an uploaded project ending in .ls or .zip into <see cref="UploadsFolder"/> and returns
    /// the .ls to load. A zip is extracted into a fresh folder there. The raw upload is staged to a
    /// temporary file first.
    /// </summary>
    public async Task<ImportedProject> ImportAsync(Stream body, string? uploadName, CancellationToken ct)
    {
        if (!ProjectPackageRules.IsSupportedUpload(uploadName)) throw new NotSupportedException("Only .ls and .zip uploads are accepted.");

        var isArchive = ProjectPackageRules.IsArchive(uploadName);
        var safeName = ProjectPackageRules.SafeFileName(uploadName, isArchive ? "project.zip" : "project.ls");
        var uploads = UploadsFolder;
        Directory.CreateDirectory(uploads);

        var staged = Path.Combine(Path.GetTempPath(), TempPrefix + Guid.NewGuid().ToString("N"));
        try
        {
            // CreateNew fails rather than overwrite if the staged name already exists.
            await using (var file = new FileStream(staged, FileMode.CreateNew, FileAccess.Write, FileShare.None,
                             bufferSize: 64 * 1024, useAsync: true))
            {
                await body.CopyToAsync(file, ct).ConfigureAwait(false);
            }

            return isArchive
                ? ExtractArchive(staged, uploads, safeName)
                : PlaceProjectFile(staged, uploads, safeName);
        }
        finally
        {
            // The staged upload is always deleted; the imported copy or extracted folder is what
            // remains.
            TryDeleteFile(staged);
        }
    }

    private static ImportedProject PlaceProjectFile(string staged, string uploads, string safeName)
    {
        var filename = ProjectPackageRules.UniquePath(uploads, safeName);
        File.Copy(staged, filename, overwrite: false);
        return new ImportedProject(filename, Path.GetFileNameWithoutExtension(filename));
    }

    private static ImportedProject ExtractArchive(string staged, string uploads, string safeName)
    {
        // A zip goes into a new, uniquely named folder, so two uploads with the same name never
        // mix their files.
        var folder = ProjectPackageRules.UniquePath(uploads, Path.GetFileNameWithoutExtension(safeName));
        Directory.CreateDirectory(folder);
        try
        {
            // Built-in zip extraction; .NET rejects entries escaping the target folder (zip-slip), so
            // nothing here can escape the project folder it creates.
            ZipFile.ExtractToDirectory(staged, folder);

            var relativePaths = Directory.EnumerateFiles(folder, "*.ls", SearchOption.AllDirectories)
                .Select(p => Path.GetRelativePath(folder, p))
                .ToList();
            var project = ProjectPackageRules.PickProjectFile(relativePaths);
            // Throwing here runs the catch below, which removes the extracted folder.
            if (project == null) throw new InvalidDataException("The archive has no .ls project file.");

            var filename = Path.Combine(folder, project);
            return new ImportedProject(filename, Path.GetFileNameWithoutExtension(filename));
        }
        catch
        {
            TryDeleteDirectory(folder); // don't leave a half-extracted folder behind
            throw;
        }
    }

    private void Prune()
    {
        var cutoff = DateTime.UtcNow - PackageLifetime;
        foreach (var pair in _packages.ToArray())
        {
            // Pending entries are skipped because the pack task still writes into them; expiry
            // counts from creation, not completion.
            if (pair.Value.State == PackageState.Pending || pair.Value.CreatedUtc > cutoff) continue;
            // TryRemove guards against a concurrent Prune or TryTake removing the same entry
            // first.
            if (!_packages.TryRemove(pair.Key, out var entry)) continue;
            // Only a Ready temporary file is deleted; a taken entry is no longer in the map, so a
            // file already handed out is left alone.
            if (entry.Temporary && entry.State == PackageState.Ready) TryDeleteFile(entry.Path);
        }
    }

    private static void TryDeleteFile(string path)
    {
        try { if (File.Exists(path)) File.Delete(path); }
        catch { /* best effort */ }
    }

    private static void TryDeleteDirectory(string path)
    {
        try { if (Directory.Exists(path)) Directory.Delete(path, recursive: true); }
        catch { /* best effort */ }
    }
}
