using TorveRia.Common.Enums;
using System;
using System.Collections.Generic;

namespace TorveRia.Common.Redundancy
{
    /// <summary>
    /// Redundancy-status van dit toestel: instellingen, lokale node, peer, projectoverdracht en
    /// recente gebeurtenissen.
    /// </summary>
    public sealed class RedundancyStatus
    {
        /// <summary>
        /// These three are never null on a new instance because each starts as an empty object.
        /// </summary>
        public RedundancySettings Settings { get; set; } = new();
        public RedundancyNodeInfo Local { get; set; } = new();
        public RedundancyPeerInfo Peer { get; set; } = new();

        /// <summary>Korte reden van de huidige rol, of leeg.</summary>
        public string Reason { get; set; } = string.Empty;

        /// <summary>
        /// <c>true</c>/<c>false</c> vergelijking van de hash van beide projectbestanden; <c>null</c>
        /// als dat niet te bepalen is.
        /// </summary>
        public bool? ProjectsMatch { get; set; }

        /// <summary>De uitvoer van dit toestel wordt onderdrukt.</summary>
        public bool OutputSuppressed { get; set; }

        /// <summary>
        /// Also starts non-null, with Phase at the enum's zero value.
        /// </summary>
        public RedundancyTransferStatus Transfer { get; set; } = new();

        /// <summary>Recente gebeurtenissen, voor het logvenster op het scherm.</summary>
        public IReadOnlyList<RedundancyEvent> Events { get; set; } = Array.Empty<RedundancyEvent>();

        /// <summary>Fout bij het openen van de UDP-socket (poort bezet?); leeg bij een vlotte start.</summary>
        public string SocketError { get; set; } = string.Empty;
    }

    /// <summary>Stand van de projectoverdracht.</summary>
    public sealed class RedundancyTransferStatus
    {
        public RedundancyTransferPhase Phase { get; set; }
        public string FileName { get; set; } = string.Empty;
        public long BytesSent { get; set; }
        public long BytesTotal { get; set; }
        /// <summary>
        /// Integer percentage. Example: 512 of 2048 bytes gives 25. The clamp keeps it within 0–100
        /// if BytesSent runs past BytesTotal, and an unknown total (0) gives 0.
        /// </summary>
        public int Percent => BytesTotal > 0 ? (int)Math.Clamp(BytesSent * 100 / BytesTotal, 0, 100) : 0;
        public DateTime? StartedUtc { get; set; }
        public DateTime? FinishedUtc { get; set; }

        /// <summary>Code van de laatste fout (leeg bij succes of nog niet gebruikt).</summary>
        public string Error { get; set; } = string.Empty;
    }

    /// <summary>Gebeurtenis in het redundancy-logvenster van een toestel.</summary>
    public sealed record RedundancyEvent(DateTime TimeUtc, string Kind, string Detail);
}
