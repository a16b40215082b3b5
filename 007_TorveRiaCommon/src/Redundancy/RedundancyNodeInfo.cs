using TorveRia.Common.Enums;
using System;

namespace TorveRia.Common.Redundancy
{
    /// <summary>
    /// Status van één toestel in het primary/backup-paar, zoals het in zijn heartbeat naar de
    /// ander gaat en zoals HIJ die informatie van zijn peer ontvangt.
    /// </summary>
    public sealed class RedundancyNodeInfo
    {
        /// <summary>Stabiele identiteit van het toestel.</summary>
        public string InstanceId { get; set; } = string.Empty;
        public string Host { get; set; } = string.Empty;

        /// <summary>IP-adres van waaruit de peer gehoord wordt (alleen bij de ontvanger gevuld).</summary>
        public string Address { get; set; } = string.Empty;
        public string Version { get; set; } = string.Empty;
        /// <summary>
        /// Only role code 2 is read back as Backup by ParseHeartbeat. Any other code, and a missing
        /// role, becomes Primary.
        /// </summary>
        public RedundancyRole Role { get; set; } = RedundancyRole.Primary;
        /// <summary>
        /// This travels as its integer code. ParseState turns unknown codes into Disabled.
        /// </summary>
        public RedundancyNodeState State { get; set; }

        /// <summary>ArtNet-poort draait daadwerkelijk.</summary>
        public bool ArtNetRunning { get; set; }
        public int ArtNetTicksPerSecond { get; set; }

        /// <summary>Geladen project (bestandsnaam) en volledig pad.</summary>
        public string ProjectName { get; set; } = string.Empty;
        public string ProjectPath { get; set; } = string.Empty;

        /// <summary>Hash van het project-bestand; leeg als er geen is.</summary>
        public string ProjectHash { get; set; } = string.Empty;
        /// <summary>
        /// This is sent as Unix milliseconds, with 0 when there is no value. The receiver maps 0 or
        /// less back to null.
        /// </summary>
        public DateTime? ProjectModifiedUtc { get; set; }

        /// <summary>Wat er op dit moment afspeelt.</summary>
        public string Playing { get; set; } = string.Empty;
        public int Fps { get; set; }
        public long UptimeSeconds { get; set; }

        /// <summary>De operator forceert deze node naar standby.</summary>
        public bool ManualStandby { get; set; }

        /// <summary>UTC-tijdstempel uit het pakket.</summary>
        public DateTime TimestampUtc { get; set; }
    }
}
