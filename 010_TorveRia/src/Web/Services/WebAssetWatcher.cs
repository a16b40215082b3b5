using System.Reflection;
using Microsoft.Extensions.FileProviders;
using Microsoft.Extensions.Logging;

namespace TorveRia.Web.Services;

/// <summary>
/// Where the web interface's client assets come from, and which of them change while the program
/// runs.
///
/// The interface is served from disk, from a <c>wwwroot</c> next to the built executable, where
/// editing a file can take effect on the next page load with no restart and no rebuild. The
/// <c>LS_WEB_WWWROOT</c> override points the same machinery at another directory, such as a
/// source checkout.
/// </summary>
/// <remarks>
/// Served roots, in precedence order: an explicit <c>LS_WEB_WWWROOT</c> override, then the
/// <c>WebRootSource</c> assembly metadata, i.e. the <i>source</i> <c>wwwroot</c> of the project that
/// produced the build, then the runtime directory's own <c>wwwroot</c>. Only roots that exist are
/// served; the runtime directory is created when it does not exist.
/// </remarks>
public sealed class WebAssetWatcher : IDisposable
{
    /// <summary>
    /// Assembly-metadata key carrying the <c>wwwroot</c> of the project that was built.
    /// </summary>
    /// <remarks>
    /// When the key is absent, that root is simply skipped.
    /// </remarks>
    public const string SourceRootMetadataKey = "WebRootSource";

    /// <summary>
    /// Environment variable naming an additional directory holding static assets.
    /// </summary>
    public const string RootOverrideVariable = "LS_WEB_WWWROOT";

    /// <summary>
    /// Environment variable that forces or suppresses live reload: <c>1</c> watches the served
    /// directories for changes, <c>0</c> serves them as written, anything else follows whether
    /// more than one directory is being served.
    /// </summary>
    public const string LiveReloadVariable = "LS_WEB_LIVE_RELOAD";

    readonly ILogger<WebAssetWatcher>? _log;

    /// <summary>
    /// Ticks of the newest write time; read through properties while watcher threads swap them with
    /// Interlocked.
    /// </summary>
    long _cssStamp;
    long _appStamp;
    bool _disposed;

    public WebAssetWatcher(ILogger<WebAssetWatcher>? log = null) : this(ResolveRoots(), null, log) { }

    readonly List<FileSystemWatcher> _watchers = [];

    WebAssetWatcher(IReadOnlyList<string> roots, bool? liveReload, ILogger<WebAssetWatcher>? log)
    {
        _log = log;
        Roots = roots;

        // Startup stamps come from file times on disk, so an unchanged tree gives the same version
        // after a restart.
        _cssStamp = NewestWrite(IsStyle);
        _appStamp = NewestWrite(p => !IsStyle(p));

        string? env = Environment.GetEnvironmentVariable(LiveReloadVariable);

        // Matched exactly; "TRUE" or "yes" count as unset and fall to the root-count default.
        LiveReload = liveReload ?? env switch
        {
            "1" or "true" or "True" => true,
            "0" or "false" or "False" => false,
            _ => Roots.Count > 1, // An extra root beside the runtime directory is watched.
        };

        if (LiveReload) StartWatching();
    }

    /// <summary>
    /// Directories served, each already verified to exist and listed once, in precedence order.
    /// </summary>
    public IReadOnlyList<string> Roots { get; }

    /// <summary>
    /// Whether edits on disk are picked up while running. By default off when only one directory
    /// is served.
    /// </summary>
    public bool LiveReload { get; }

    /// <summary>
    /// Version component that changes when a served stylesheet does.
    /// </summary>
    public string CssVersion => _cssStamp.ToString("x");

    /// <summary>
    /// Version component that changes when any <i>other</i> served content does.
    /// </summary>
    public string AppVersion => _appStamp.ToString("x");

    /// <summary>A combined value for tests and diagnostics that do not care which half moved.</summary>
    public string Version => $"{AppVersion}-{CssVersion}";

    public IFileProvider CreateFileProvider()
    {
        IFileProvider[] providers = Roots.Select(r => (IFileProvider)new PhysicalFileProvider(r)).ToArray();

        // A single root is served directly; with several, earlier roots shadow later ones for the
        // same relative path.
        return providers.Length == 1 ? providers[0] : new CompositeFileProvider(providers);
    }

    /// <summary>
    /// Serves exactly the given directories, with live reload on, without consulting the
    /// environment or the executable's own folder.
    /// </summary>
    public static WebAssetWatcher ForRoots(params string[] roots)
        => new(roots, liveReload: true, log: null);

    public static bool IsStyle(string path)
        => path.EndsWith(".css", StringComparison.OrdinalIgnoreCase);

    static IReadOnlyList<string> ResolveRoots()
    {
        List<string> roots = [];
        void Add(string? path)
        {
            if (string.IsNullOrWhiteSpace(path)) return;

            try
            {
                string full = Path.GetFullPath(path);
                if (!Directory.Exists(full)) return;
                // Duplicates are compared case-insensitively to match Windows paths, so the first,
                // higher-precedence entry keeps its place.
                if (roots.Any(r => string.Equals(r, full, StringComparison.OrdinalIgnoreCase))) return;

                roots.Add(full);
            }
            catch
            {
                // An unusable path contributes nothing; the remaining roots still serve.
            }
        }

        Add(Environment.GetEnvironmentVariable(RootOverrideVariable));
        Add(typeof(WebAssetWatcher).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>()
                           .FirstOrDefault(a => a.Key == SourceRootMetadataKey)?.Value);

        // Created up front so the runtime root exists and passes the existence check in Add.
        string runtime = Path.Combine(AppContext.BaseDirectory, "wwwroot");
        if (!Directory.Exists(runtime))
        {
            try { Directory.CreateDirectory(runtime); } catch { }
        }

        Add(runtime);

        // If even creation failed, the runtime path is returned unverified so a root is always
        // present.
        return roots.Count > 0 ? roots : [runtime];
    }

    long NewestWrite(Func<string, bool> take)
    {
        // Zero when nothing matches, so the version then reads "0".
        long newest = 0;
        foreach (string root in Roots)
        {
            try
            {
                // One unreadable subdirectory aborts the whole root's scan, leaving the stamp from
                // roots scanned earlier.
                foreach (string file in Directory.EnumerateFiles(root, "*", SearchOption.AllDirectories))
                {
                    if (!take(file)) continue;

                    long t = File.GetLastWriteTimeUtc(file).Ticks;
                    if (t > newest) newest = t;
                }
            }
            catch (Exception ex)
            {
                // The startup stamp is a convenience; a directory that cannot be enumerated must
                // not keep the interface from starting.
                _log?.LogDebug(ex, "Не удалось прочитать каталог статики {Root}", root);
            }
        }

        return newest;
    }

    void StartWatching()
    {
        foreach (string root in Roots)
        {
            try
            {
                // Size and LastWrite catch edits; FileName catches creates, deletes and renames.
                var watcher = new FileSystemWatcher(root)
                {
                    IncludeSubdirectories = true,
                    NotifyFilter = NotifyFilters.FileName | NotifyFilters.Size | NotifyFilters.LastWrite,
                };

                watcher.Changed += OnChanged;
                watcher.Created += OnChanged;
                watcher.Deleted += OnChanged;
                watcher.Renamed += OnChanged;

                // A watcher error (such as a buffer overflow) may have lost events; treat it as
                // "something changed".
                watcher.Error += (_, _) => Touch(styles: true, app: true);
                watcher.EnableRaisingEvents = true;

                _watchers.Add(watcher);
            }
            catch (Exception ex)
            {
                _log?.LogWarning(ex, "Не удалось следить за каталогом статики {Root}", root);
            }
        }
    }

    void OnChanged(object sender, FileSystemEventArgs e)
    {
        // A rename is classified by its new name only, so renaming a stylesheet to another
        // extension bumps the app stamp instead.
        bool styles = IsStyle(e.Name ?? e.FullPath);
        Touch(styles, !styles);
    }

    void Touch(bool styles, bool app)
    {
        // Uses the current clock, not the file's time, so every event moves the version even when
        // the file's timestamp went backwards.
        long now = DateTime.UtcNow.Ticks;
        if (styles) Interlocked.Exchange(ref _cssStamp, now);
        if (app) Interlocked.Exchange(ref _appStamp, now);
    }

    public void Dispose()
    {
        // A second Dispose does nothing.
        if (_disposed) return;
        _disposed = true;

        foreach (FileSystemWatcher w in _watchers)
        {
            try
            {
                w.EnableRaisingEvents = false;
                w.Dispose();
            }
            catch
            {
                // Shutdown is best-effort.
            }
        }

        _watchers.Clear();
    }
}
