/*
 * Serves the remote settings pages a merged view and applies their changes one block at a time.
 * Read starts from a deep copy of the stored remote blocks and overwrites its fields with live
 * values from SettingsService, the Art-Net engine, the OSC source, the clock and the cache folder.
 * Each Apply first writes the fields that have a home in SettingsService or the engine settings,
 * then copies the block into the stored snapshot through Store. It returns null when done or an
 * error code string.
 */
using System.Globalization;
using System.Net.NetworkInformation;
using System.Text.Json;
using TorveRia.Common.Enums;
using TorveRia.Common.Interfaces;
using TorveRia.Common.Utils;
using TorveRia.Triggers;

namespace TorveRia.Services;

/// <summary>
/// The machine settings as the remote (web, MCP) settings pages read and change them: blocks that
/// have a field in the program settings go there (the Art-Net rate to the engine settings, user.settings.json),
/// the rest is stored beside them in settings.json.
/// An Apply returns null when done, or an error code the client localises.
/// </summary>
public sealed class RemoteSettingsService : IRemoteSettingsService
{
    private readonly SettingsService _settings;
    private readonly IArtNetEngine _artNet;
    private readonly OscTriggerSource _osc;

    public RemoteSettingsService(SettingsService settings, IArtNetEngine artNet, OscTriggerSource osc)
    {
        _settings = settings;
        _artNet = artNet;
        _osc = osc;
    }

    /// <summary>
    /// The live object held by SettingsService; changes made through it reach disk only when
    /// SettingsService.Save runs, as Store does.
    /// </summary>
    private RemoteSettingsSnapshot Stored => _settings.Remote;

    /// <summary>
    /// Deep copy by JSON round trip, so a snapshot handed out or stored shares no nested objects
    /// with the caller's; only members System.Text.Json serialises survive the copy.
    /// </summary>
    private static T Copy<T>(T value) => JsonSerializer.Deserialize<T>(JsonSerializer.Serialize(value))!;

    public RemoteSettingsSnapshot Read(bool includeCacheUsage = true)
    {
        RemoteSettingsSnapshot s = Copy(Stored);
        s.Startup.RunOnWindowsStart = _settings.RunOnWindowsStart;
        s.Startup.OpenProjectOnStartup = _settings.AutoLoadFile;
        s.Startup.ProjectFilename = _settings.AutoLoadFileName;
        s.Startup.StartSchedulerOnStartup = _settings.StartSchedulerOnStartup;
        s.Startup.EnableArtNetOnStartup = _settings.EnableArtNetOnStartup;
        s.Startup.HideUiOnAutoLoadFile = _settings.HideUiOnAutoLoadFile;
        s.Startup.ShowFPS = _settings.ShowFPS;

        // Reports whether the engine is running now, not the stored request.
        s.ArtNet.Enabled = _artNet.Status == RunStatus.Running;
        s.ArtNet.PhysicalAddress = _artNet.DefaultPhysicalAddress.ToString();
        s.ArtNet.Fps = NorraNia.Properties.Settings.Default.ArtNetFps;

        s.Location.Latitude = ParseCoordinate(_settings.LocationLatitude);
        s.Location.Longitude = ParseCoordinate(_settings.LocationLongitude);
        // Today's times at the location, in the machine's time zone, as the scheduler applies them.
        s.Location.Sunrise = GeolocationHelper.GetSunrise(0, DateTime.Today).ToString("HH:mm", CultureInfo.InvariantCulture);
        s.Location.Sunset = GeolocationHelper.GetSunset(0, DateTime.Today).ToString("HH:mm", CultureInfo.InvariantCulture);
        s.Location.TimeZone = TimeZoneInfo.Local.Id;

        s.Osc.Running = _osc.IsListening;

        // An unset folder means Cache under the documents folder; ClearCache gets this same
        // default by calling Read.
        if (string.IsNullOrEmpty(s.Cache.Folder)) s.Cache.Folder = Path.Combine(_settings.PathProgrammDocs, "Cache");
        s.Cache.UsedBytes = 0;
        // -1 marks free space as unknown, and it stays so when usage is skipped or the folder does
        // not exist.
        s.Cache.FreeBytes = -1;
        if (includeCacheUsage && Directory.Exists(s.Cache.Folder))
        {
            // Walks every file below the folder; pass includeCacheUsage false to skip the walk.
            s.Cache.UsedBytes = new DirectoryInfo(s.Cache.Folder).EnumerateFiles("*", SearchOption.AllDirectories).Sum(f => f.Length);
            s.Cache.FreeBytes = new DriveInfo(Path.GetPathRoot(Path.GetFullPath(s.Cache.Folder))!).AvailableFreeSpace;
        }

        s.Access.Login = _settings.WebServerLogin;
        return s;
    }

    /// <summary>
    /// Text that does not parse in invariant culture, including an empty string, reads as 0.
    /// </summary>
    private static double ParseCoordinate(string value) =>
        double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out double d) ? d : 0;

    private string? Store(Action<RemoteSettingsSnapshot> write)
    {
        // Mutates the live stored snapshot, then rewrites the whole settings file.
        write(Stored);
        _settings.Save();
        return null;
    }

    public string Apply(StartupOptions options)
    {
        // Each SettingsService setter saves the file on its own; Store then saves once more with
        // the copied block.
        _settings.RunOnWindowsStart = options.RunOnWindowsStart;
        _settings.AutoLoadFile = options.OpenProjectOnStartup;
        _settings.AutoLoadFileName = options.ProjectFilename ?? "";
        _settings.StartSchedulerOnStartup = options.StartSchedulerOnStartup;
        _settings.EnableArtNetOnStartup = options.EnableArtNetOnStartup;
        _settings.HideUiOnAutoLoadFile = options.HideUiOnAutoLoadFile;
        _settings.ShowFPS = options.ShowFPS;
        return Store(s => s.Startup = Copy(options))!;
    }

    public string Apply(ArtNetOptions options)
    {
        // An empty address keeps the engine's current default. An unparsable one returns before
        // anything else changes, so Enabled and Fps are not applied either.
        if (!string.IsNullOrEmpty(options.PhysicalAddress))
        {
            if (!PhysicalAddress.TryParse(options.PhysicalAddress, out PhysicalAddress? address)) return "InvalidPhysicalAddress";
            _artNet.DefaultPhysicalAddress = address;
        }
        // Start or Stop is called only when the running state differs from the request.
        if (options.Enabled && _artNet.Status != RunStatus.Running) _artNet.Start();
        else if (!options.Enabled && _artNet.Status == RunStatus.Running) _artNet.Stop();
        // The rate lives in the engine settings, saved apart from settings.json.
        NorraNia.Properties.Settings.Default.ArtNetFps = options.Fps;
        NorraNia.Properties.Settings.Default.Save();
        return Store(s => s.ArtNet = Copy(options))!;
    }

    public string Apply(LocationOptions options)
    {
        // The round-trip format keeps every digit, so ParseCoordinate in Read gets the same double
        // back.
        _settings.LocationLatitude = options.Latitude.ToString("R", CultureInfo.InvariantCulture);
        _settings.LocationLongitude = options.Longitude.ToString("R", CultureInfo.InvariantCulture);
        return Store(s => s.Location = Copy(options))!;
    }

    public string Apply(CacheOptions options) => Store(s => s.Cache = Copy(options))!;

    /// <summary>Starts, stops or re-binds the OSC input at once; a port that does not open keeps the previous values.</summary>
    public string Apply(OscOptions options)
    {
        // On success the new block is stored. A failed listen re-listens with the stored block's
        // port, or null when that block was disabled, and stores nothing.
        if (_osc.Listen(options.Enabled ? options.InputPort : null)) return Store(s => s.Osc = Copy(options))!;
        _osc.Listen(Stored.Osc.Enabled ? Stored.Osc.InputPort : null);
        return "OscStartFailed";
    }

    public string Apply(TimecodeOptions options) => Store(s => s.Timecode = Copy(options))!;

    /// <summary>No LTC input device is read on this machine: the status reports it not running.</summary>
    public LtcStatusDto ReadLtcStatus() => new() { Running = false };

    public void Apply(AccessOptions options, string? newPassword)
    {
        _settings.WebServerLogin = options.Login;
        // A null or empty password keeps the current one.
        if (!string.IsNullOrEmpty(newPassword)) _settings.WebServerPassword = newPassword;
        // The stored block is built from login and token lifetime only, so no password goes into
        // it.
        Store(s => s.Access = new AccessOptions { Login = options.Login, TokenLifetimeMinutes = options.TokenLifetimeMinutes });
    }

    public void ClearCache()
    {
        // Read without cache usage resolves the folder, default included, without walking its
        // files.
        string folder = Read(false).Cache.Folder;
        if (!Directory.Exists(folder)) return;
        foreach (string file in Directory.EnumerateFiles(folder, "*", SearchOption.AllDirectories))
            File.Delete(file);
    }
}
