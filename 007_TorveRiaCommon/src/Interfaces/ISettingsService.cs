/*
 * Application settings: location as latitude and longitude strings, and startup choices for
 * running on Windows start, auto-loading a file, hiding the UI, the scheduler and Art-Net. It also
 * covers FPS display, dark theme and language, web server port, login, password, HTTP allowance
 * and address, and a read-only documents path.
 */
namespace TorveRia.Common.Interfaces
{
    public interface ISettingsService
    {
        string LocationLatitude { get; set; }

        string LocationLongitude { get; set; }

        bool RunOnWindowsStart { get; set; }

        bool AutoLoadFile { get; set; }

        string AutoLoadFileName { get; set; }

        bool StartSchedulerOnStartup { get; set; }

        bool EnableArtNetOnStartup { get; set; }

        bool HideUiOnAutoLoadFile { get; set; }

        bool ShowFPS { get; set; }
        bool DarkTheme { get; set; }

        string Language { get; set; }
        int WebServerPort { get; set; }

        string WebServerLogin { get; set; }

        string WebServerPassword { get; set; }

        bool WebServerAllowHttp { get; set; }

        string WebServerAddress { get; set; }

        string PathProgrammDocs { get; }
    }
}
