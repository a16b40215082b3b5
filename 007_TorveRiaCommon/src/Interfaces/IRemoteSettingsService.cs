/*
 * Reads a settings snapshot and applies option groups. Six Apply overloads return a string; the
 * access overload takes an optional new password and returns nothing.
 */
namespace TorveRia.Common.Interfaces
{
    public interface IRemoteSettingsService
    {
        RemoteSettingsSnapshot Read(bool includeCacheUsage = true);

        string Apply(StartupOptions options);

        string Apply(ArtNetOptions options);

        string Apply(LocationOptions options);

        string Apply(CacheOptions options);

        string Apply(OscOptions options);

        string Apply(TimecodeOptions options);

        LtcStatusDto ReadLtcStatus();

        void Apply(AccessOptions options, string? newPassword);

        void ClearCache();
    }
}
