/*
 * Exposes redundancy control over an authenticated HTTP API: each action calls the injected
 * redundancy service and maps its results or error strings into the response classes below. Reads
 * flatten the service's records into nested DTOs, with enums sent as ints. Writes rebuild a
 * RedundancySettings from the posted DTO. Commands signal success with a null error string and get
 * 204, or 200 with the stored values for settings; any other string becomes a 400 carrying that
 * text.
 */
using TorveRia.Common.Redundancy;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Prism.Ioc;

namespace TorveRia.Controllers;

/// <summary>API pour le pilotage de la redondance depuis l'IHM.</summary>
[ApiController]
[Authorize]
[Route("api/[controller]")]
public class RedundancyController : ControllerBase
{
    private readonly TorveRia.Common.Interfaces.Redundancy.IRedundancyService _service;

    public RedundancyController(TorveRia.Common.Interfaces.Redundancy.IRedundancyService service)
    {
        _service = service;
    }

    /// <summary>
    /// NoStore with location None stops clients and proxies from caching the response, so each
    /// request reflects the service's current state.
    /// </summary>
    [HttpGet("status")]
    [ResponseCache(NoStore = true, Location = ResponseCacheLocation.None)]
    public ActionResult<StatusDto> GetStatus()
    {
        RedundancyStatus status = _service.Status();

        // Peer stays null when the service has no peer info, while PeerKnown, PeerOnline and the
        // silence figures are still copied. Only the first 60 events of the service's sequence are
        // sent, in the service's order.
        return Ok(new StatusDto
        {
            Settings = SettingsDto.From(status.Settings),
            Local = NodeDto.From(status.Local),
            Peer = status.Peer.Info is { } peer ? NodeDto.From(peer) : null,
            PeerKnown = status.Peer.Known,
            PeerOnline = status.Peer.Online,
            PeerSilentSeconds = status.Peer.SilentSeconds,
            PeerLastSeenUtc = status.Peer.LastSeenUtc,
            Reason = status.Reason,
            ProjectsMatch = status.ProjectsMatch,
            OutputSuppressed = status.OutputSuppressed,
            SocketError = status.SocketError,
            Transfer = new TransferDto
            {
                Phase = (int)status.Transfer.Phase,
                FileName = status.Transfer.FileName,
                BytesSent = status.Transfer.BytesSent,
                BytesTotal = status.Transfer.BytesTotal,
                Percent = status.Transfer.Percent,
                Error = status.Transfer.Error,
                FinishedUtc = status.Transfer.FinishedUtc
            },
            Events = [.. status.Events.Take(60).Select(e => new EventDto { TimeUtc = e.TimeUtc, Kind = e.Kind, Detail = e.Detail })],
            NowUtc = DateTime.UtcNow
        });
    }

    /// <summary>
    /// Returns the settings the service currently holds, shared key included, in the same shape
    /// PostSettings accepts.
    /// </summary>
    [HttpGet("settings")]
    public ActionResult<SettingsDto> GetSettings() => Ok(SettingsDto.From(_service.Settings));

    [HttpPost("settings")]
    public IActionResult PostSettings(SettingsDto dto)
    {
        // Role 2 is the only value mapped to Backup: 0, 1 or 3 all become Primary. A null address
        // or key becomes an empty string. Numeric fields pass through with no range check in this
        // method.
        RedundancySettings settings = new()
        {
            Enabled = dto.Enabled,
            Role = dto.Role == 2 ? Common.Enums.RedundancyRole.Backup : Common.Enums.RedundancyRole.Primary,
            PeerAddress = dto.PeerAddress ?? string.Empty,
            Port = dto.Port,
            SharedKey = dto.SharedKey ?? string.Empty,
            HeartbeatMs = dto.HeartbeatMs,
            FailoverMs = dto.FailoverMs,
            AutoFailback = dto.AutoFailback,
            FailbackDelayMs = dto.FailbackDelayMs
        };

        // Apply returns null on success or an error message. On success the response re-reads
        // _service.Settings, so the client sees the values as the service kept them rather than an
        // echo of its own post.
        string? error = _service.Apply(settings);

        return error is null ? Ok(SettingsDto.From(_service.Settings)) : BadRequest(new ErrorDto(error));
    }

    /// <summary>
    /// Takeover and release await the service and answer 204 on a null error, otherwise 400 with
    /// the message.
    /// </summary>
    [HttpPost("takeover")]
    public async Task<IActionResult> TakeOver()
    {
        string? error = await _service.TakeOverAsync();
        return error is null ? NoContent() : BadRequest(new ErrorDto(error));
    }

    [HttpPost("release")]
    public async Task<IActionResult> Release()
    {
        string? error = await _service.ReleaseAsync();
        return error is null ? NoContent() : BadRequest(new ErrorDto(error));
    }

    /// <summary>
    /// media is read from the query string, e.g. send-project?media=true, and is false when absent.
    /// StartProjectTransfer is called synchronously, and a non-null result comes back as 400.
    /// </summary>
    [HttpPost("send-project")]
    public IActionResult SendProject([FromQuery] bool media = false)
    {
        string? error = _service.StartProjectTransfer(media);
        return error is null ? NoContent() : BadRequest(new ErrorDto(error));
    }

    /// <summary>
    /// Wire form of RedundancySettings. The initializers act as defaults when a posted body omits a
    /// field: a body without port or role binds Port as 6473 and Role as 1, which PostSettings
    /// reads as Primary.
    /// </summary>
    public sealed class SettingsDto
    {
        public bool Enabled { get; set; }
        public int Role { get; set; } = 1;
        public string? PeerAddress { get; set; }
        public int Port { get; set; } = 6473;
        public string? SharedKey { get; set; }
        public int HeartbeatMs { get; set; } = 1000;
        public int FailoverMs { get; set; } = 5000;
        public bool AutoFailback { get; set; } = true;
        public int FailbackDelayMs { get; set; } = 10000;

        public static SettingsDto From(RedundancySettings s) => new()
        {
            Enabled = s.Enabled,
            Role = (int)s.Role,
            PeerAddress = s.PeerAddress,
            Port = s.Port,
            SharedKey = s.SharedKey,
            HeartbeatMs = s.HeartbeatMs,
            FailoverMs = s.FailoverMs,
            AutoFailback = s.AutoFailback,
            FailbackDelayMs = s.FailbackDelayMs
        };
    }

    public sealed class NodeDto
    {
        public string Host { get; set; } = string.Empty;
        public string Address { get; set; } = string.Empty;
        public string Version { get; set; } = string.Empty;
        public int Role { get; set; }
        public int State { get; set; }
        public bool ArtNetRunning { get; set; }
        public int ArtNetTicksPerSecond { get; set; }
        public string ProjectName { get; set; } = string.Empty;
        public string ProjectPath { get; set; } = string.Empty;
        public string ProjectHash { get; set; } = string.Empty;
        public DateTime? ProjectModifiedUtc { get; set; }
        public string Playing { get; set; } = string.Empty;
        public int Fps { get; set; }
        public long UptimeSeconds { get; set; }
        public bool ManualStandby { get; set; }

        public static NodeDto From(RedundancyNodeInfo n) => new()
        {
            Host = n.Host,
            Address = n.Address,
            Version = n.Version,
            Role = (int)n.Role,
            State = (int)n.State,
            ArtNetRunning = n.ArtNetRunning,
            ArtNetTicksPerSecond = n.ArtNetTicksPerSecond,
            ProjectName = n.ProjectName,
            ProjectPath = n.ProjectPath,
            ProjectHash = n.ProjectHash,
            ProjectModifiedUtc = n.ProjectModifiedUtc,
            Playing = n.Playing,
            Fps = n.Fps,
            UptimeSeconds = n.UptimeSeconds,
            ManualStandby = n.ManualStandby
        };
    }

    /// <summary>
    /// Mirrors status.Transfer with Phase as an int. Unlike the other DTOs it has no From method
    /// and is filled inline in GetStatus.
    /// </summary>
    public sealed class TransferDto
    {
        public int Phase { get; set; }
        public string FileName { get; set; } = string.Empty;
        public long BytesSent { get; set; }
        public long BytesTotal { get; set; }
        public int Percent { get; set; }
        public string Error { get; set; } = string.Empty;
        public DateTime? FinishedUtc { get; set; }
    }

    public sealed class EventDto
    {
        public DateTime TimeUtc { get; set; }
        public string Kind { get; set; } = string.Empty;
        public string Detail { get; set; } = string.Empty;
    }

    /// <summary>
    /// Peer is nullable while Local is not. NowUtc is set on every response, so the server's clock
    /// travels next to PeerLastSeenUtc and FinishedUtc.
    /// </summary>
    public sealed class StatusDto
    {
        public SettingsDto Settings { get; set; } = new();
        public NodeDto Local { get; set; } = new();
        public NodeDto? Peer { get; set; }
        public bool PeerKnown { get; set; }
        public bool PeerOnline { get; set; }
        public double PeerSilentSeconds { get; set; }
        public DateTime? PeerLastSeenUtc { get; set; }
        public string Reason { get; set; } = string.Empty;
        public bool? ProjectsMatch { get; set; }
        public bool OutputSuppressed { get; set; }
        public string SocketError { get; set; } = string.Empty;
        public TransferDto Transfer { get; set; } = new();
        public List<EventDto> Events { get; set; } = [];
        public DateTime NowUtc { get; set; }
    }

    /// <summary>
    /// Serialized as an object with a single error property holding the service's message.
    /// </summary>
    public sealed record ErrorDto(string Error);
}
