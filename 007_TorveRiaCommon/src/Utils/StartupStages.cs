using System;

namespace TorveRia.Common.Utils;

/// <summary>
/// The startup stages, shown as "n/total · title…" under the loading spinner.
/// </summary>
public static class StartupStages
{
    public const int Interface = 1;
    public const int Devices = 2;
    public const int Graphics = 3;
    public const int Audio = 4;
    public const int Network = 5;
    public const int Effects = 6;
    public const int MainWindow = 7;
    public const int Fixtures = 8;
    public const int Services = 9;

    public const int Total = 9;

    // Status strings reported by the engine during startup.
    public const string EngineUsbDevices = "Initializing USB devices...";
    public const string EngineShaders    = "Compiling shaders...";
    public const string EngineFonts      = "Loading fonts...";
    public const string EngineSceneAssets = "Initializing scene assets...";
    public const string EngineAudio      = "Initializing audio...";
    public const string EngineMidi       = "Searching MIDI devices...";
    public const string EngineArtNet     = "Initializing ArtNet...";
    public const string EngineOsc        = "Starting OSC...";
    public const string EngineLayerManager = "Starting layer manager...";
    public const string EngineEffects    = "Loading effects library...";

    /// <summary>Stage of an engine status string, 0 for one this table does not
    /// know.</summary>
    public static int StageOfEngineStatus(string status) => status switch
    {
        EngineUsbDevices => Devices,
        EngineShaders or EngineFonts or EngineSceneAssets => Graphics,
        EngineAudio or EngineMidi => Audio,
        EngineLayerManager or EngineArtNet or EngineOsc => Network,
        EngineEffects => Effects,
        _ => 0,
    };

    /// <summary>
    /// "5/9 · Audio…", with the elapsed seconds appended once
    /// <see cref="ElapsedShownAfter"/> has passed. Empty when no stage or
    /// title is known.
    /// </summary>
    public static string Format(int stage, int total, string title,
        TimeSpan elapsed, string secondsFormat)
    {
        // No stage reported yet - nothing to show.
        if (stage <= 0 || string.IsNullOrEmpty(title))
            return "";

        string text = $"{stage}/{total} · {title}…";
        // The elapsed seconds appear only from 3 s onward and only when a format is supplied. For
        // example, 4.7 s with the format "{0} s" gives "5/9 · Audio… · 4 s".
        if (elapsed >= ElapsedShownAfter && !string.IsNullOrEmpty(secondsFormat))
        {
            string seconds;
            try
            {
                // The seconds are truncated, not rounded. A bad format string falls back to the
                // bare number.
                seconds = string.Format(secondsFormat, (int)elapsed.TotalSeconds);
            }
            catch (FormatException)
            {
                seconds = ((int)elapsed.TotalSeconds).ToString();
            }
            text += " · " + seconds;
        }

        return text;
    }

    /// <summary>
    /// This field is declared after Format, but a static readonly field is set before any static
    /// method runs, so Format always sees 3 s.
    /// </summary>
    public static readonly TimeSpan ElapsedShownAfter = TimeSpan.FromSeconds(3);
}
