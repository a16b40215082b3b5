using System;
using System.Collections.Generic;

namespace TorveRia.Common.Interfaces.Diagnostics
{
    /// <summary>
    /// One notable event in the receiver's diagnostics.
    /// </summary>
    /// <param name="TimeUtc">Event time in UTC.</param>
    /// <param name="Kind">
    /// One of <see cref="DiagnosticsEventKind"/>. Plain strings rather than an enum so the
    /// wire format is readable and a new kind never breaks an old client.
    /// </param>
    /// <param name="Uid">Producer id of the device concerned, or
    /// <see cref="System.Guid.Empty"/> when there is none.</param>
    /// <param name="Device">Name of the device concerned, or the sender's name for
    /// <see cref="DiagnosticsEventKind.ForeignSender"/>.</param>
    /// <param name="Detail">Human-readable specifics of the event.</param>
    public sealed record DiagnosticsEvent(
        DateTime TimeUtc,
        string Kind,
        Guid Uid,
        string Device,
        string Detail);

    /// <summary>
    /// Known <see cref="DiagnosticsEvent.Kind"/> values.
    /// </summary>
    public static class DiagnosticsEventKind
    {
        /// <summary>A device was seen for the first time.</summary>
        public const string FirstSeen = "first-seen";

        /// <summary>A device went offline.</summary>
        public const string Offline = "offline";

        /// <summary>A device came back online.</summary>
        public const string Online = "online";

        /// <summary>Sending to a device failed.</summary>
        public const string SendError = "send-error";

        /// <summary>Sending to a device works again after an error.</summary>
        public const string SendRestored = "send-restored";

        /// <summary>A sender other than this program was detected.</summary>
        public const string ForeignSender = "foreign-sender";

        /// <summary>Polling failed.</summary>
        public const string PollError = "poll-error";

        /// <summary>The diagnostics started.</summary>
        public const string Started = "started";

        /// <summary>Every known kind.</summary>
        public static readonly IReadOnlyList<string> All = new[]
        {
            Offline,
            Online,
            FirstSeen,
            SendError,
            SendRestored,
            ForeignSender,
            PollError,
            Started
        };
    }
}
