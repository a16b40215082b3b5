using System;
using System.Collections.Generic;
using TorveRia.Common.Interfaces.Remote;

namespace TorveRia.Common.Interfaces.Diagnostics
{
    /// <summary>
    /// One consistent view of the receiver's diagnostics: engine state, devices, events
    /// and counts.
    /// </summary>
    public sealed record DeviceDiagnosticsSnapshot(
        DiagnosticsEngineInfo Engine,
        IReadOnlyList<DiagnosedDevice> Devices,
        IReadOnlyList<DiagnosticsEvent> Events,
        int ProblemCount,
        int OfflineCount,
        long Stamp,
        DateTime NowUtc)
    {
        /// <summary>Zero value, so a subscriber may treat the absence of a publish as "no
        /// problems" instead of a failure.</summary>
        public static readonly DeviceDiagnosticsSnapshot Empty = new DeviceDiagnosticsSnapshot(
            new DiagnosticsEngineInfo(
                false,
                string.Empty,
                false,
                0,
                0,
                0,
                0,
                Array.Empty<ForeignArtNetSender>(),
                0,
                0,
                null,
                0,
                string.Empty,
                string.Empty),
            Array.Empty<DiagnosedDevice>(),
            Array.Empty<DiagnosticsEvent>(),
            ProblemCount: 0,
            OfflineCount: 0,
            Stamp: 0,
            NowUtc: DateTime.MinValue);
    }

    /// <summary>
    /// Status of the SPI8 receiver and its pixel transfer, as reported by the sender.
    /// <see cref="Source"/> records which kind of machinery the reading came from.
    /// </summary>
    public sealed record Spi8ReceiverInfo(
        DateTime SampledUtc,
        string Version,
        bool Safe,
        uint Accepted,
        uint RejectedSource,
        uint RejectedSync,
        uint OutputFrames,
        int LossMask,
        int Recovering,
        uint LatencyMs,
        uint MaxLatencyMs,
        uint Fault,
        string Report,
        string Error)
    {
        /// <summary>
        /// Per-SPI output readings. Empty when none were reported.
        /// </summary>
        public IReadOnlyList<Spi8OutputInfo> Outputs { get; init; } =
            Array.Empty<Spi8OutputInfo>();

        /// <summary>
        /// Which kind of machinery the reading came from.
        /// </summary>
        public string Source { get; init; } = "";

        /// <summary>
        /// Recovery time in milliseconds.
        /// </summary>
        public uint RecoveryMs { get; init; }

        /// <summary>
        /// Bit mask of SPI outputs in test mode.
        /// </summary>
        public int TestMask { get; init; }

        /// <summary>
        /// Universes that did not arrive.
        /// </summary>
        public string MissingUniverses { get; init; } = "";

        /// <summary>
        /// Universes that arrived but undersized.
        /// </summary>
        public string ShortUniverses { get; init; } = "";

        /// <summary>
        /// Ingress latency in milliseconds.
        /// </summary>
        public uint IngressLatencyMs { get; init; }

        /// <summary>
        /// Largest <see cref="IngressLatencyMs"/> observed.
        /// </summary>
        public uint MaxIngressLatencyMs { get; init; }
    }
}
