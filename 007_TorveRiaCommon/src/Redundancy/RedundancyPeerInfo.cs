/*
 * Plain data holder for the peer node: known and online flags, last-seen time, silent seconds and
 * its reported node info.
 */
using System;

namespace TorveRia.Common.Redundancy
{
    /// <summary>Bekendheid en bereikbaarheid van de peer-node.</summary>
    public sealed class RedundancyPeerInfo
    {
        public bool Known { get; set; }
        public bool Online { get; set; }
        public DateTime? LastSeenUtc { get; set; }
        public double SilentSeconds { get; set; }
        public RedundancyNodeInfo Info { get; set; }
    }
}
