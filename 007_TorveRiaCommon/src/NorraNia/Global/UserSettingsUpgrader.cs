namespace NorraNia.Global
{
    /// <summary>Where the user's settings are kept.</summary>
    public static class UserSettingsUpgrader
    {
        /// <summary>The file that <see cref="NorraNia.Properties.Settings.Default"/> is read from and saved to.</summary>
        public static string CurrentUserConfigPath() => NorraNia.Properties.Settings.FilePath;
    }
}
