using System;
using System.IO;
using Newtonsoft.Json;
using TorveRia.Common.Utils;

namespace NorraNia.Properties
{
    /// <summary>
    /// The engine's user settings (render and Art-Net rates, undo depth, web server and MCP server
    /// options). <see cref="Default"/> is read from <see cref="FilePath"/> on first use and
    /// <see cref="Save"/> writes it back as JSON.
    /// </summary>
    public sealed class Settings
    {
        private static readonly object Gate = new object();
        private static Settings _default;

        /// <summary>Where the settings are kept; settable so that a host or a test can point it elsewhere.</summary>
        public static string FilePath { get; set; } = Path.Combine(LsAppFolders.SettingsRoot, "user.settings.json");

        public static Settings Default
        {
            get
            {
                lock (Gate)
                    return _default ??= Load(FilePath);
            }
        }

        /// <summary>Drops the loaded settings, so that the next <see cref="Default"/> reads <see cref="FilePath"/> again.</summary>
        public static void Reload()
        {
            lock (Gate)
                _default = null;
        }

        /// <summary>Render frame rate of the engine.</summary>
        public int FPS { get; set; } = 60;

        /// <summary>Art-Net frames sent per second.</summary>
        public int ArtNetFps { get; set; } = 40;

        public bool AutoPatching { get; set; } = true;

        /// <summary>Undo history depth (see CommandsManager.ClampHistorySteps).</summary>
        public int UndoSteps { get; set; } = 50;

        /// <summary>Number of mapping points above which the patch is cached.</summary>
        public int MappingPatchCacheThreshold { get; set; } = 10000;

        public bool WebServerEnable { get; set; }

        public int WebServerPort { get; set; } = 8443;

        public bool WebServerAllowHttp { get; set; }

        /// <summary>Port of the MCP server; 0 means its default.</summary>
        public int McpPort { get; set; }

        /// <summary>Bearer token of the MCP server; empty until the server first creates one.</summary>
        public string McpToken { get; set; } = string.Empty;

        public bool McpAllowRead { get; set; } = true;

        public bool McpAllowContent { get; set; }

        public bool McpAllowInfra { get; set; }

        public void Save()
        {
            lock (Gate)
            {
                string path = FilePath;
                Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
                File.WriteAllText(path, JsonConvert.SerializeObject(this, Formatting.Indented));
            }
        }

        private static Settings Load(string path)
        {
            try
            {
                if (File.Exists(path))
                    return JsonConvert.DeserializeObject<Settings>(File.ReadAllText(path)) ?? new Settings();
            }
            catch (Exception ex) when (ex is JsonException or IOException or UnauthorizedAccessException)
            {
                NLog.LogManager.GetCurrentClassLogger().Warn(ex, "Settings: {0} could not be read, defaults are used", path);
            }
            return new Settings();
        }
    }
}
