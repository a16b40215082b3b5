/*
 * Holds the program settings in memory and persists them, together with the remote-settings
 * blocks, as indented JSON in settings.json under the documents folder. Load must run before the
 * properties reflect the file; until then, or when the file is missing, the SettingsData
 * initializers apply. Each setter changes the data under a lock and then rewrites the whole file.
 * The web-server port and HTTP flag are kept in the engine settings instead and saved through
 * those.
 */
using System.Text.Json;
using TorveRia.Common.Interfaces;

namespace TorveRia.Services;

/// <summary>
/// The program's settings, kept in settings.json under the documents folder and written back on
/// every change. The remote-settings blocks that have no field here are stored beside them.
/// </summary>
public sealed class SettingsService : ISettingsService
{
    private static readonly NLog.Logger Log = NLog.LogManager.GetCurrentClassLogger();
    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };

    /// <summary>
    /// Get, Set, Load and Save take this lock; Remote hands out the nested object without it.
    /// </summary>
    private readonly object _gate = new();
    /// <summary>
    /// Load replaces this wholesale; Get, Set and Remote each read the current instance.
    /// </summary>
    private SettingsData _data = new();

    /// <param name="pathProgrammDocs">the documents folder; null means the user's documents folder.</param>
    public SettingsService(string? pathProgrammDocs = null)
    {
        // The folder is not created here; Save creates it on the first write.
        PathProgrammDocs = pathProgrammDocs ?? DefaultDocumentsFolder();
    }

    public static string DefaultDocumentsFolder() =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "TorveRia");

    /// <summary>Settable so that tests (and the --docs argument) can point it at another folder.</summary>
    public string PathProgrammDocs { get; set; }

    public string FilePath => Path.Combine(PathProgrammDocs, "settings.json");

    /// <summary>The stored remote-settings blocks (startup extras, Art-Net, cache, OSC, timecode).</summary>
    internal RemoteSettingsSnapshot Remote => _data.Remote;

    public void Load()
    {
        lock (_gate)
        {
            // A missing file leaves the current data in place, which on a fresh instance means the
            // defaults.
            if (!File.Exists(FilePath)) return;
            try
            {
                // A file holding JSON null also yields defaults; keys absent from the file keep
                // the SettingsData initializer values.
                _data = JsonSerializer.Deserialize<SettingsData>(File.ReadAllText(FilePath)) ?? new SettingsData();
            }
            catch (Exception ex) when (ex is JsonException or IOException)
            {
                Log.Warn(ex, "Settings: {0} could not be read, defaults are used", FilePath);
                // An unreadable or malformed file falls back to defaults, and the next Save
                // overwrites the file with them.
                _data = new SettingsData();
            }
        }
    }

    public void Save()
    {
        lock (_gate)
        {
            Directory.CreateDirectory(PathProgrammDocs);
            // Serialises all the data, so every save rewrites every key, the remote blocks
            // included.
            File.WriteAllText(FilePath, JsonSerializer.Serialize(_data, JsonOptions));
        }
    }

    private T Get<T>(Func<SettingsData, T> read)
    {
        lock (_gate) return read(_data);
    }

    private void Set(Action<SettingsData> write)
    {
        // Save runs after this lock is released and takes it again, so the file gets the data as
        // it stands then, which may include other threads' changes.
        lock (_gate) write(_data);
        Save();
    }

    private static NorraNia.Properties.Settings Engine => NorraNia.Properties.Settings.Default;

    private static void SetEngine(Action<NorraNia.Properties.Settings> write)
    {
        // The engine settings are not guarded by _gate; each write saves them at once.
        write(Engine);
        Engine.Save();
    }

    public string LocationLatitude { get => Get(d => d.LocationLatitude); set => Set(d => d.LocationLatitude = value); }
    public string LocationLongitude { get => Get(d => d.LocationLongitude); set => Set(d => d.LocationLongitude = value); }
    public bool RunOnWindowsStart { get => Get(d => d.RunOnWindowsStart); set => Set(d => d.RunOnWindowsStart = value); }
    public bool AutoLoadFile { get => Get(d => d.AutoLoadFile); set => Set(d => d.AutoLoadFile = value); }
    public string AutoLoadFileName { get => Get(d => d.AutoLoadFileName); set => Set(d => d.AutoLoadFileName = value); }
    public bool StartSchedulerOnStartup { get => Get(d => d.StartSchedulerOnStartup); set => Set(d => d.StartSchedulerOnStartup = value); }
    public bool EnableArtNetOnStartup { get => Get(d => d.EnableArtNetOnStartup); set => Set(d => d.EnableArtNetOnStartup = value); }
    public bool HideUiOnAutoLoadFile { get => Get(d => d.HideUiOnAutoLoadFile); set => Set(d => d.HideUiOnAutoLoadFile = value); }
    public bool ShowFPS { get => Get(d => d.ShowFPS); set => Set(d => d.ShowFPS = value); }
    public bool DarkTheme { get => Get(d => d.DarkTheme); set => Set(d => d.DarkTheme = value); }
    public string Language { get => Get(d => d.Language); set => Set(d => d.Language = value); }
    /// <summary>Kept, with WebServerEnable, in the engine settings (user.settings.json) that settings_update_web_server writes.</summary>
    public int WebServerPort { get => Engine.WebServerPort; set => SetEngine(e => e.WebServerPort = value); }
    public string WebServerLogin { get => Get(d => d.WebServerLogin); set => Set(d => d.WebServerLogin = value); }
    public string WebServerPassword { get => Get(d => d.WebServerPassword); set => Set(d => d.WebServerPassword = value); }
    public bool WebServerAllowHttp { get => Engine.WebServerAllowHttp; set => SetEngine(e => e.WebServerAllowHttp = value); }
    public string WebServerAddress { get => Get(d => d.WebServerAddress); set => Set(d => d.WebServerAddress = value); }

    /// <summary>The stored form; property names are the file's keys.</summary>
    public sealed class SettingsData
    {
        /// <summary>
        /// Property names are the JSON keys, so renaming one leaves the old file's value unread and
        /// the default in use.
        /// </summary>
        public string LocationLatitude { get; set; } = "0";
        public string LocationLongitude { get; set; } = "0";
        public bool RunOnWindowsStart { get; set; }
        public bool AutoLoadFile { get; set; }
        public string AutoLoadFileName { get; set; } = "";
        public bool StartSchedulerOnStartup { get; set; }
        public bool EnableArtNetOnStartup { get; set; }
        public bool HideUiOnAutoLoadFile { get; set; }
        public bool ShowFPS { get; set; }
        public bool DarkTheme { get; set; } = true;
        public string Language { get; set; } = "en";
        public string WebServerLogin { get; set; } = "admin";
        public string WebServerPassword { get; set; } = "admin";
        public string WebServerAddress { get; set; } = "";
        public RemoteSettingsSnapshot Remote { get; set; } = new();
    }
}
