/*
 * Error categories for an update check, from name resolution through an invalid response to
 * Unknown, and the string ids of the two update feeds.
 */
using SmartAssembly.Attributes;

namespace TorveRia.Common.Interfaces
{
    [DoNotObfuscateType]
    public enum UpdateCheckError
    {
        None,
        NameResolution,
        Connection,
        Timeout,
        SecureConnection,
        HttpStatus,
        InvalidResponse,
        Unknown
    }

    /// <summary>
    /// Update feeds the client can read.
    /// </summary>
    public static class UpdateChannels
    {
        public const string Release = "release";
        public const string Dev = "dev";
    }
}
