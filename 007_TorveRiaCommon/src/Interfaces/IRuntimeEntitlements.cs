using System;

namespace TorveRia.Common.Interfaces
{
    /// <summary>
    /// Runtime license limits and feature gates.
    /// </summary>
    public interface IRuntimeEntitlements
    {
        bool IsExpired { get; }

        /// <summary>
        /// Null when there is no expiry.
        /// </summary>
        int? DaysLeft { get; }

        /// <summary>
        /// Takes the number of universes in use and checks it against the quota.
        /// </summary>
        bool IsOverDmxQuota(int used);

        public int AllowedUniverses { get; }

        public DateTime? ExpiresOn { get; }

        public bool HasLicense { get; }

        bool IsUnlimited { get; }

        /// <summary>
        /// Feature checks are methods, so each call reads the current state.
        /// </summary>
        bool IsMcpAllowed();

        bool IsUnrealExportAllowed();

        bool IsPlayerSyncAllowed();

        bool IsPointCloudExportAllowed();

        bool IsWebServerAllowed();

        bool IsOsmEnvironmentAllowed();

        /// <summary>
        /// Fires when anything a caller could cache changes: license change, DMX
        /// device add/remove, etc. Callers are expected to re-evaluate limit checks
        /// on receipt.
        /// </summary>
        event EventHandler Changed;
    }
}
