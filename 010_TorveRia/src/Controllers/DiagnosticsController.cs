/*
 * Exposes the device diagnostics service to the browser as JSON endpoints. Each read endpoint asks
 * the service for a fresh snapshot and copies it into flat DTO classes: enums become ints, missing
 * optional strings become empty strings and GUIDs become strings, so the client always gets the
 * same field types. The status endpoint returns everything, with the event list capped at 100. The
 * summary endpoint returns only the counters, and the NIC traffic comes from a separate service
 * call. Poll and locate only trigger actions on the service, and the receiver report wraps JSON
 * the device already delivered with its sample time and a staleness flag.
 */
using TorveRia.Common.Enums;
using TorveRia.Common.Interfaces.Diagnostics;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

namespace TorveRia.Controllers;

/// <summary>
/// Diagnose für das Browser-Diagnosefenster: derselbe Snapshot, den die eingebettete
/// Ansicht pollt, als JSON-Endpunkte.
/// </summary>
[ApiController]
[Authorize]
[Route("api/[controller]")]
public class DiagnosticsController : ControllerBase
{
	/// <summary>
	/// Every endpoint reads or acts through this service; the controller keeps no state of its own
	/// between requests.
	/// </summary>
	private readonly IDeviceDiagnosticsService _service;

	public DiagnosticsController(IDeviceDiagnosticsService service)
	{
		_service = service;
	}

	public sealed class EngineDto
	{
		public bool Running { get; set; }
		public string SuppressedReason { get; set; } = string.Empty;
		public bool Overloaded { get; set; }
		public int TicksPerSecond { get; set; }
		public int TargetFps { get; set; }
		public int Workers { get; set; }
		public int UniversesInProject { get; set; }
		/// <summary>Andere Art-Net-Sender im Netz (Pakete auf dem Art-Net-Port).</summary>
		public List<ForeignSenderDto> ForeignSenders { get; set; } = new();
		public int PollIntervalSeconds { get; set; }
		public int OfflineAfterSeconds { get; set; }
		public DateTime? LastPollUtc { get; set; }
		public int PollsSent { get; set; }
		public string PollError { get; set; } = string.Empty;
		public string ListenerError { get; set; } = string.Empty;

		/// <summary>
		/// Copies the engine info field by field. For foreign senders the universe list is shifted
		/// by one, so an internal list [0, 3] is sent as [1, 4].
		/// </summary>
		public static EngineDto From(DiagnosticsEngineInfo e) => new()
		{
			Running = e.Running,
			SuppressedReason = e.SuppressedReason,
			Overloaded = e.Overloaded,
			TicksPerSecond = e.TicksPerSecond,
			TargetFps = e.TargetFps,
			Workers = e.Workers,
			UniversesInProject = e.UniversesInProject,
			ForeignSenders = e.ForeignSenders
				.Select(f => new ForeignSenderDto
				{
					Address = f.Address,
					Name = f.Name,
					// Intern 0-basiert → Anzeige 1-basiert wie im Projekt.
					Universes = f.Universes.Select(u => u + 1).ToList(),
					PacketsPerSecond = f.PacketsPerSecond
				})
				.ToList(),
			PollIntervalSeconds = e.PollIntervalSeconds,
			OfflineAfterSeconds = e.OfflineAfterSeconds,
			LastPollUtc = e.LastPollUtc,
			PollsSent = e.PollsSent,
			PollError = e.PollError,
			ListenerError = e.ListenerError
		};
	}

	public sealed class ForeignSenderDto
	{
		public string Address { get; set; } = string.Empty;
		public string Name { get; set; } = string.Empty;
		public List<int> Universes { get; set; } = new();
		public double PacketsPerSecond { get; set; }
	}

	public sealed class DeviceDto
	{
		public string Uid { get; set; } = string.Empty;
		public int Kind { get; set; }
		public string IconKey { get; set; } = "artnet";
		public int OutputStatus { get; set; }
		public string Name { get; set; } = string.Empty;
		public string Owner { get; set; } = string.Empty;
		public string Ip { get; set; } = string.Empty;
		public string Mac { get; set; } = string.Empty;
		public string ReplyName { get; set; } = string.Empty;
		public int StartUniverse { get; set; }
		public int UniverseCount { get; set; }
		public int Ports { get; set; }
		public int Presence { get; set; }
		public DateTime? LastSeenUtc { get; set; }
		public DateTime? OfflineSinceUtc { get; set; }
		public string Firmware { get; set; } = string.Empty;
		public string NodeReport { get; set; } = string.Empty;
		public ReceiverDto? Receiver { get; set; }
		public bool SendError { get; set; }
		public string SubnetWarning { get; set; } = string.Empty;
		public List<string> Issues { get; set; } = new();

		/// <summary>
		/// Enums are sent as their integer values, and null optional strings become empty strings
		/// so the client never has to test for null. Receiver stays null when the device has no
		/// receiver data, and Issues is copied into a new list.
		/// </summary>
		public static DeviceDto From(DiagnosedDevice d) => new()
		{
			Uid = d.Uid.ToString(),
			Kind = (int)d.Kind,
			IconKey = d.IconKey,
			OutputStatus = (int)d.OutputStatus,
			Name = d.Name,
			Owner = d.Owner ?? string.Empty,
			Ip = d.Ip ?? string.Empty,
			Mac = d.Mac ?? string.Empty,
			StartUniverse = d.StartUniverse,
			UniverseCount = d.UniverseCount,
			Ports = d.Ports,
			Presence = (int)d.Presence,
			LastSeenUtc = d.LastSeenUtc,
			OfflineSinceUtc = d.OfflineSinceUtc,
			ReplyName = d.ReplyName ?? string.Empty,
			Firmware = d.Firmware ?? string.Empty,
			NodeReport = d.NodeReport ?? string.Empty,
			Receiver = d.Receiver != null ? ReceiverDto.From(d.Receiver) : null,
			SendError = d.SendError,
			SubnetWarning = d.SubnetWarning ?? string.Empty,
			Issues = d.Issues.ToList()
		};
	}

	public sealed class ReceiverDto
	{
		public DateTime SampledUtc { get; set; }
		public string Version { get; set; } = "";
		public bool Safe { get; set; }
		public string Error { get; set; } = "";
		public uint Accepted { get; set; }
		public uint OutputFrames { get; set; }
		public uint RejectedSource { get; set; }
		public uint RejectedSync { get; set; }
		public int LossMask { get; set; }
		public int Recovering { get; set; }
		public uint LatencyMs { get; set; }
		public uint MaxLatencyMs { get; set; }
		public uint Fault { get; set; }
		public int TestMask { get; set; }
		public string MissingUniverses { get; set; } = "";
		public string ShortUniverses { get; set; } = "";
		public uint IngressLatencyMs { get; set; }
		public uint MaxIngressLatencyMs { get; set; }
		public string Source { get; set; } = "";
		public uint RecoveryMs { get; set; }
		/// <summary>Ein Outputs-Satz je SPI-Port: [port, universe, count, pixels, reverse 0/1].</summary>
		public int[][] Outputs { get; set; } = Array.Empty<int[]>();

		/// <summary>
		/// Outputs are flattened into int arrays in the fixed order described on the property, with
		/// the reverse flag as 1 or 0. For example, port 2, universe 5, count 3, 510 pixels,
		/// reversed becomes [2, 5, 3, 510, 1].
		/// </summary>
		public static ReceiverDto From(Spi8ReceiverInfo r) => new()
		{
			SampledUtc = r.SampledUtc,
			Version = r.Version,
			Safe = r.Safe,
			Error = r.Error,
			Accepted = r.Accepted,
			OutputFrames = r.OutputFrames,
			RejectedSource = r.RejectedSource,
			RejectedSync = r.RejectedSync,
			LossMask = r.LossMask,
			Recovering = r.Recovering,
			LatencyMs = r.LatencyMs,
			MaxLatencyMs = r.MaxLatencyMs,
			Fault = r.Fault,
			TestMask = r.TestMask,
			MissingUniverses = r.MissingUniverses,
			ShortUniverses = r.ShortUniverses,
			IngressLatencyMs = r.IngressLatencyMs,
			MaxIngressLatencyMs = r.MaxIngressLatencyMs,
			Source = r.Source,
			RecoveryMs = r.RecoveryMs,
			Outputs = r.Outputs.Select(p => new[]
			{
				p.Port, p.Universe, p.Count, p.Pixels, p.Reverse ? 1 : 0
			}).ToArray()
		};
	}

	public sealed class NicDto
	{
		public string Name { get; set; } = string.Empty;
		public string Description { get; set; } = string.Empty;
		public string Ip { get; set; } = string.Empty;
		public string Mac { get; set; } = string.Empty;
		public bool LinkUp { get; set; }
		public bool Wireless { get; set; }
		public bool IsOsRouting { get; set; }
		public long SpeedBps { get; set; }
		public double TxBps { get; set; }
		public double RxBps { get; set; }
		public double TxPps { get; set; }
		public double RxPps { get; set; }
		public double ArtNetBps { get; set; }
		public double ArtNetPps { get; set; }
		public int Converters { get; set; }
		public int Universes { get; set; }
		public long TxBytesTotal { get; set; }
		public long RxBytesTotal { get; set; }
		public double Utilization { get; set; }
		public List<double> TxHistory { get; set; } = new();

		/// <summary>
		/// TxHistory is copied with ToList, so the serialised list is a separate list rather than
		/// the service's own sequence.
		/// </summary>
		public static NicDto From(NicTrafficInfo n) => new()
		{
			Name = n.Name,
			Description = n.Description,
			Ip = n.Ip,
			Mac = n.Mac,
			LinkUp = n.LinkUp,
			Wireless = n.Wireless,
			IsOsRouting = n.IsOsRouting,
			SpeedBps = n.SpeedBps,
			TxBps = n.TxBps,
			RxBps = n.RxBps,
			TxPps = n.TxPps,
			RxPps = n.RxPps,
			ArtNetBps = n.ArtNetBps,
			ArtNetPps = n.ArtNetPps,
			Converters = n.Converters,
			Universes = n.Universes,
			TxBytesTotal = n.TxBytesTotal,
			RxBytesTotal = n.RxBytesTotal,
			Utilization = n.Utilization,
			TxHistory = n.TxHistory.ToList()
		};
	}

	public sealed class EventDto
	{
		public DateTime TimeUtc { get; set; }
		public string Kind { get; set; } = string.Empty;
		public string Uid { get; set; } = string.Empty;
		public string Device { get; set; } = string.Empty;
		public string Detail { get; set; } = string.Empty;
	}

	/// <summary>
	/// Total is the number of devices in the snapshot, and NowUtc is the server clock at response
	/// time, so the client can relate the UTC timestamps in the payload to the server's current
	/// time.
	/// </summary>
	public sealed class StatusDto
	{
		public EngineDto Engine { get; set; } = new();
		public List<DeviceDto> Devices { get; set; } = new();
		public List<EventDto> Events { get; set; } = new();
		public int ProblemCount { get; set; }
		public int OfflineCount { get; set; }
		public int Total { get; set; }
		public long Stamp { get; set; }
		public DateTime NowUtc { get; set; }
	}

	/// <summary>Voller Diagnosezustand — einmal pro Poll-Intervall aus dem Browser abgeholt.</summary>
	[HttpGet("status")]
	[ResponseCache(NoStore = true, Location = ResponseCacheLocation.None)]
	public ActionResult<StatusDto> GetStatus()
	{
		// Snapshot is taken once, so the engine info, devices, events and counters in one response
		// all come from the same state.
		var snap = _service.Snapshot();
		// Only the first 100 events in the snapshot's order are sent. NowUtc is read here, not
		// taken from the snapshot.
		return Ok(new StatusDto
		{
			Engine = EngineDto.From(snap.Engine),
			Devices = snap.Devices.Select(DeviceDto.From).ToList(),
			Events = snap.Events.Take(100).Select(e => new EventDto
			{
				TimeUtc = e.TimeUtc,
				Kind = e.Kind,
				Uid = e.Uid.ToString(),
				Device = e.Device,
				Detail = e.Detail
			}).ToList(),
			ProblemCount = snap.ProblemCount,
			OfflineCount = snap.OfflineCount,
			Total = snap.Devices.Count,
			Stamp = snap.Stamp,
			NowUtc = DateTime.UtcNow
		});
	}

	public sealed class SummaryDto
	{
		public int ProblemCount { get; set; }
		public int OfflineCount { get; set; }
		public int Total { get; set; }
		public long Stamp { get; set; }
	}

	/// <summary>Kompakter Zustand für den Kopfzeilen-Indikator — ohne NIC-Rechnung und Ereignisliste.</summary>
	[HttpGet("summary")]
	[ResponseCache(NoStore = true, Location = ResponseCacheLocation.None)]
	public ActionResult<SummaryDto> GetSummary()
	{
		// Uses the same snapshot call as the status endpoint but builds only the counters; Stamp
		// is passed through unchanged.
		var snap = _service.Snapshot();
		return Ok(new SummaryDto
		{
			ProblemCount = snap.ProblemCount,
			OfflineCount = snap.OfflineCount,
			Total = snap.Devices.Count,
			Stamp = snap.Stamp
		});
	}

	/// <summary>Schnittstellen mit aktueller Datenrate.</summary>
	[HttpGet("nics")]
	[ResponseCache(NoStore = true, Location = ResponseCacheLocation.None)]
	public ActionResult<List<NicDto>> GetNics()
		=> Ok(_service.NicTraffic().Select(NicDto.From).ToList());

	/// <summary>Fordert eine Identifikationsanfrage an — die Antwort kommt wie üblich über den Listener.</summary>
	[HttpPost("poll")]
	public IActionResult Poll()
	{
		// Returns 204 as soon as the request is issued. Any replies show up only in later
		// snapshots, not in this response.
		_service.PollNow();
		return NoContent();
	}

	/// <summary>
	/// Carries a short error code string so the client can tell apart the two failure cases of
	/// Locate.
	/// </summary>
	public sealed record ErrorDto(string Error);

	/// <summary>Gerät identifizieren, ohne seinen Kanal zu ändern.</summary>
	[HttpPost("locate/{uid}")]
	public IActionResult Locate(string uid)
	{
		// A uid that is not a valid GUID gets 400 with code "bad-uid" before the service is asked
		// anything.
		if (!Guid.TryParse(uid, out var g))
		{
			return BadRequest(new ErrorDto("bad-uid"));
		}

		// When the service reports it could not locate the device, the endpoint answers 400 with
		// "no-address", not 404. This keeps both failures on the same status code, told apart only
		// by the code string.
		return _service.Locate(g) ? NoContent() : BadRequest(new ErrorDto("no-address"));
	}

	/// <summary>Baut den Empfänger-Report als eine komplette JSON-Datei.</summary>
	/// <remarks>
	/// Die JSON steht bereits in <see cref="Spi8ReceiverInfo.Report"/> — hier wird sie nur
	/// mit der Messzeit umhüllt, damit erkennbar ist, wie alt die Werte sind.
	/// </remarks>
	[HttpGet("receiver/{uid}/report")]
	[ResponseCache(NoStore = true, Location = ResponseCacheLocation.None)]
	public IActionResult ReceiverReport(string uid)
	{
		// Unlike Locate, a malformed uid here gets a plain 400 with no error body.
		if (!Guid.TryParse(uid, out var g))
		{
			return BadRequest();
		}

		// Searches a fresh snapshot for the device. The same 404 results whether the uid is
		// unknown or the device exists but has no receiver data.
		var receiver = _service.Snapshot().Devices.FirstOrDefault(d => d.Uid == g)?.Receiver;
		if (receiver == null)
		{
			return NotFound();
		}

		// Age is measured against the server's UTC clock. For example, a sample taken 45 seconds
		// ago gives an age over the 30-second limit.
		var age = DateTime.UtcNow - receiver.SampledUtc;
		// The document is built by string concatenation. The sample time uses the "O" round-trip
		// format. Stale is true when the receiver reported an error or the sample is older than 30
		// seconds: 45 s old with no error gives true, and 10 s old with no error gives false.
		// Report is inserted as raw text without re-serialising, so the output is only valid JSON
		// if Report already is.
		var json = "{\"sampled_at\":\"" + receiver.SampledUtc.ToString("O") + "\"," +
		           "\"stale\":" + (receiver.Error.Length > 0 || age > TimeSpan.FromSeconds(30) ? "true" : "false") + "," +
		           "\"receiver\":" + receiver.Report + "}";
		// Sent as a UTF-8 file download named after the uid exactly as it appeared in the route,
		// for example spi8-{uid}.json.
		return File(System.Text.Encoding.UTF8.GetBytes(json), "application/json", $"spi8-{uid}.json");
	}
}
