using System.IO;
using System.Text.Json;
using Microsoft.Win32;

namespace BririTro;

/// <summary>
/// What the link remembers between runs, as JSON in the user's application data
/// (<c>%AppData%\TorveRia\AudioLink\settings.json</c>). Autostart is the user's Run key.
/// </summary>
public sealed class LinkSettings
{
    private const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
    private const string RunValue = "TorveRia Audio Link";

    private static readonly string DefaultPath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "TorveRia", "AudioLink", "settings.json");

    private static readonly JsonSerializerOptions Json = new() { WriteIndented = true };

    private string _path = DefaultPath;

    /// <summary>Streaming is on until the user turns it off, so a first run connects by itself.</summary>
    public bool Enabled { get; set; } = true;

    public bool PlayOnHost { get; set; }

    public string? ManualAddress { get; set; }

    /// <summary>The chosen host's <see cref="HostInfo.Key"/>.</summary>
    public string? HostKey { get; set; }

    public string? ZoneId { get; set; }

    /// <summary>Missing or unreadable settings give the defaults; <see cref="Save"/> writes to the same file.</summary>
    public static LinkSettings Load(string? path = null)
    {
        path ??= DefaultPath;
        LinkSettings? settings = null;
        try
        {
            if (File.Exists(path)) settings = JsonSerializer.Deserialize<LinkSettings>(File.ReadAllText(path), Json);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or JsonException)
        {
        }

        settings ??= new LinkSettings();
        settings._path = path;
        return settings;
    }

    public void Save()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
        File.WriteAllText(_path, JsonSerializer.Serialize(this, Json));
    }

    /// <summary>Starts the link hidden in the tray at logon (Windows only).</summary>
    public static bool AutostartEnabled
    {
        get
        {
            using var key = Registry.CurrentUser.OpenSubKey(RunKey);
            return key?.GetValue(RunValue) != null;
        }
        set
        {
            using var key = Registry.CurrentUser.CreateSubKey(RunKey);
            if (value) key.SetValue(RunValue, $"\"{Environment.ProcessPath}\" --tray");
            else key.DeleteValue(RunValue, false);
        }
    }
}
