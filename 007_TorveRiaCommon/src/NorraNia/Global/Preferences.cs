using System;
using System.Reflection;

namespace NorraNia.Global
{
    /// <summary>
    /// Program-wide state of the running engine: its version, the file it works on, whether the
    /// project preferences wait to be saved, and the default name of a new player.
    /// </summary>
    public static class Preferences
    {
        /// <summary>Version of the running program.</summary>
        public static Version CurrentVersion { get; set; } =
            (Assembly.GetEntryAssembly() ?? typeof(Preferences).Assembly).GetName().Version;

        /// <summary>The project file the program works on; empty for an unsaved project.</summary>
        public static string CurrentFileName { get; set; } = string.Empty;

        /// <summary>Set when the project preferences changed and have to be saved with the project.</summary>
        public static bool ToSave { get; set; }

        /// <summary>The name a new TorveRia player gets when none is given.</summary>
        public static string TorveRiaPlayerName { get; set; } = "TorveRia Player";
    }
}
