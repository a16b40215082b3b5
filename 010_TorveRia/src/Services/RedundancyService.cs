/*
 * Runs one node of a redundancy pair over a single port number, UDP for state and TCP for project
 * files. Start opens both sockets and launches three loops on one cancellation token: a heartbeat
 * loop that evaluates and broadcasts state, a datagram receive loop, and a TCP accept loop. Fields
 * under _gate are shared between these loops and the public calls, including peer info and
 * timestamps, manual standby, the transfer status and the event list. RedundancyRules turns those
 * fields into a state, and SetState starts or stops Art-Net only when the state changes. Settings
 * persist in redundancy.json, and Apply restarts everything.
 */
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using TorveRia.Common.Enums;
using TorveRia.Common.Interfaces;
using TorveRia.Common.Interfaces.Redundancy;
using TorveRia.Common.Redundancy;
using TorveRia.Web.Services;
using Microsoft.Extensions.Logging.Abstractions;

namespace TorveRia.Services;

/// <summary>
/// One node of a failover pair. Every heartbeat period it sends its state to the peer (signed UDP
/// datagrams of RedundancyProtocol, on the settings' port), reads the peer's, and lets
/// RedundancyRules decide whether it holds the air (Active) or stands by; it starts or stops the
/// Art-Net output to match. Takeover asks the peer to yield, release puts this node in manual
/// standby and asks the peer to take over. A project transfer sends the current project file (with media:
/// the package the web download collects) over TCP on the same port; the receiver stores it under
/// Redundancy/Received in the documents folder.
/// </summary>
public sealed class RedundancyService : IRedundancyService, IDisposable
{
    private static readonly NLog.Logger Log = NLog.LogManager.GetCurrentClassLogger();
    /// <summary>
    /// The event list keeps the newest entry first; AddEvent drops the oldest once the count passes
    /// 200.
    /// </summary>
    private const int MaxEvents = 200;

    private readonly ISettingsService _appSettings;
    private readonly ICurrentLsProjectService _projects;
    private readonly IArtNetEngine _artNet;
    /// <summary>
    /// Guards the settings, state, peer fields, manual standby flag, transfer status and event
    /// list; every AddEvent call is made while holding it.
    /// </summary>
    private readonly object _gate = new();
    /// <summary>
    /// A fresh id for each process; Handle drops any datagram that carries this id, so a node never
    /// acts on its own messages.
    /// </summary>
    private readonly string _instanceId = Guid.NewGuid().ToString("N");
    /// <summary>
    /// Feeds both the reported uptime and the time since start that the rules receive.
    /// </summary>
    private readonly DateTime _startedUtc = DateTime.UtcNow;
    private readonly List<RedundancyEvent> _events = new();
    private readonly RedundancyTransferStatus _transfer = new();

    private RedundancySettings _settings;
    private RedundancyNodeState _state = RedundancyNodeState.Disabled;
    private DateTime _stateSinceUtc = DateTime.UtcNow;
    private string _reason = RedundancyRules.Reason.Disabled;
    private bool _manualStandby;
    private RedundancyNodeInfo? _peer;
    /// <summary>
    /// _peerSeenUtc is the last heartbeat of any kind, and _peerSendingSeenUtc is the last one in
    /// which the peer was Active with Art-Net running.
    /// </summary>
    private DateTime? _peerSeenUtc;
    private DateTime? _peerSendingSeenUtc;
    /// <summary>
    /// When the peer's yield request arrived; Evaluate hands its age to the rules, and a takeover
    /// clears it.
    /// </summary>
    private DateTime? _yieldReceivedUtc;
    /// <summary>
    /// The name of the last socket error code, cleared after a successful send or bind; it is
    /// written outside the lock.
    /// </summary>
    private string _socketError = string.Empty;

    private CancellationTokenSource? _cts;
    private UdpClient? _udp;
    private TcpListener? _tcp;

    public RedundancyService(ISettingsService appSettings, ICurrentLsProjectService projects, IArtNetEngine artNet)
    {
        _appSettings = appSettings;
        _projects = projects;
        _artNet = artNet;
        // Only the settings are read here; no socket opens until Start.
        _settings = LoadSettings();
    }

    /// <summary>The local address the sockets bind to; tests put two nodes on two loopback addresses.</summary>
    public IPAddress LocalAddress { get; set; } = IPAddress.Any;

    private string SettingsPath => Path.Combine(_appSettings.PathProgrammDocs, "redundancy.json");

    public string ReceivedFolder => Path.Combine(_appSettings.PathProgrammDocs, "Redundancy", "Received");

    public RedundancySettings Settings
    {
        // A clone, so callers cannot change the live settings object.
        get { lock (_gate) return _settings.Clone(); }
    }

    private RedundancySettings LoadSettings()
    {
        try
        {
            // A JSON null becomes the defaults before Normalize. Only JsonException is caught
            // here, and after it the defaults are used.
            if (File.Exists(SettingsPath))
                return (JsonSerializer.Deserialize<RedundancySettings>(File.ReadAllText(SettingsPath)) ?? new()).Normalize();
        }
        catch (JsonException ex)
        {
            Log.Warn(ex, "Redundancy: settings could not be read");
        }
        return new RedundancySettings();
    }

    public string? Apply(RedundancySettings settings)
    {
        // The caller's object is cloned before normalizing. When Validate returns error text,
        // nothing is stored, written or restarted.
        RedundancySettings normalized = settings.Clone().Normalize();
        string? error = normalized.Validate();
        if (error != null) return error;

        lock (_gate)
        {
            _settings = normalized;
            // The peer is forgotten, so the first heartbeat under the new settings logs a fresh
            // "peer" event.
            _peer = null;
            _peerSeenUtc = null;
            AddEvent("settings", normalized.Enabled ? $"enabled as {normalized.Role}" : "disabled");
        }
        Directory.CreateDirectory(_appSettings.PathProgrammDocs);
        File.WriteAllText(SettingsPath, JsonSerializer.Serialize(normalized));
        // Restart calls Stop and then Start, so the new port and peer address take effect on new
        // sockets.
        Restart();
        return null;
    }

    /// <summary>Starts the heartbeat loop when redundancy is enabled (called by the start and after settings change).</summary>
    public void Start()
    {
        RedundancySettings settings = Settings;
        // When disabled, no socket opens and only the Disabled state is set.
        if (!settings.Enabled)
        {
            SetState(RedundancyNodeState.Disabled, RedundancyRules.Reason.Disabled);
            return;
        }

        try
        {
            // UDP and TCP bind the same port number. If either fails, the error code is recorded,
            // the UDP client is dropped, no loop runs and the state stays as it was.
            _udp = new UdpClient(new IPEndPoint(LocalAddress, settings.Port));
            _tcp = new TcpListener(LocalAddress, settings.Port);
            _tcp.Start();
            _socketError = string.Empty;
        }
        catch (SocketException ex)
        {
            _socketError = ex.SocketErrorCode.ToString();
            Log.Warn(ex, "Redundancy: port {0} cannot be opened", settings.Port);
            _udp?.Dispose();
            _udp = null;
            return;
        }

        _cts = new CancellationTokenSource();
        CancellationToken ct = _cts.Token;
        // All three loops watch the same token, so one Stop ends them together.
        _ = Task.Run(() => ReceiveLoop(_udp, ct), ct);
        _ = Task.Run(() => AcceptLoop(_tcp, ct), ct);
        _ = Task.Run(() => HeartbeatLoop(ct), ct);
        Log.Info("Redundancy: running as {0}, peer {1}:{2}", settings.Role, settings.PeerAddress, settings.Port);
    }

    public void Stop()
    {
        // Cancelling and then disposing the sockets wakes any pending receive or accept, which the
        // loops treat as a reason to exit. Stop leaves the state and Art-Net untouched.
        _cts?.Cancel();
        _udp?.Dispose();
        _tcp?.Stop();
        _udp = null;
        _tcp = null;
        _cts = null;
    }

    private void Restart()
    {
        Stop();
        Start();
    }

    public void Dispose() => Stop();

    private async Task HeartbeatLoop(CancellationToken ct)
    {
        // Each pass evaluates first, so the heartbeat sent next already carries the new state, and
        // then waits HeartbeatMs. Cancellation during the wait ends the loop.
        while (!ct.IsCancellationRequested)
        {
            RedundancySettings settings = Settings;
            Evaluate(settings);
            await SendAsync(RedundancyProtocol.HeartbeatBody(LocalInfo(), DateTime.UtcNow));
            try
            {
                await Task.Delay(settings.HeartbeatMs, ct);
            }
            catch (OperationCanceledException)
            {
                return;
            }
        }
    }

    private void Evaluate(RedundancySettings settings)
    {
        DateTime now = DateTime.UtcNow;
        RedundancyRules.Decision decision;
        lock (_gate)
        {
            // Returns the milliseconds since a time, clamped to int.MaxValue, and treats null as
            // int.MaxValue, meaning never. A heartbeat 1.5 s ago gives 1500.
            int Ms(DateTime? since) => since is { } t ? (int)Math.Min(int.MaxValue, (now - t).TotalMilliseconds) : int.MaxValue;
            // This judgment uses only the peer's last heartbeat: Active and reporting Art-Net
            // running.
            bool peerSending = _peer is { ArtNetRunning: true } && _peer.State == RedundancyNodeState.Active;
            // The time since the peer was last sending is 0 while it sends. Otherwise it is
            // measured from the last sending heartbeat, or from any heartbeat if the peer never
            // sent. The yield age is null when no yield is pending.
            decision = RedundancyRules.Decide(new RedundancyRules.Input(
                settings.Enabled, settings.Role, _state, Ms(_stateSinceUtc), _artNet.Status == RunStatus.Running,
                _peer != null, Ms(_peerSeenUtc), _peer?.State ?? RedundancyNodeState.Disabled, peerSending,
                peerSending ? 0 : Ms(_peerSendingSeenUtc ?? _peerSeenUtc), Ms(_startedUtc),
                _yieldReceivedUtc is null ? null : Ms(_yieldReceivedUtc), _manualStandby,
                settings.HeartbeatMs, settings.FailoverMs, settings.AutoFailback, settings.FailbackDelayMs));
            // The decision may set or clear manual standby, under the same lock that read the
            // inputs.
            if (decision.SetManualStandby) _manualStandby = true;
            if (decision.ClearManualStandby) _manualStandby = false;
        }

        // SetState takes the lock itself and may start or stop Art-Net. The yield datagram is sent
        // without waiting for it.
        SetState(decision.State, decision.Reason);
        if (decision.SendYield) _ = SendAsync(RedundancyProtocol.CommandBody(RedundancyProtocol.OpYield, _instanceId, now));
    }

    private void SetState(RedundancyNodeState state, string reason)
    {
        bool changed;
        lock (_gate)
        {
            // The reason is updated on every call, but the event, log line and Art-Net action
            // happen only when the state changes.
            changed = _state != state;
            if (changed)
            {
                _state = state;
                _stateSinceUtc = DateTime.UtcNow;
                AddEvent("state", $"{state.ToString().ToLowerInvariant()}:{reason}");
            }
            _reason = reason;
        }
        if (!changed) return;
        Log.Info("Redundancy: {0} ({1})", state, reason);
        // Becoming Active starts Art-Net if it is not running, and a suppressed state stops it if
        // it is.
        if (state == RedundancyNodeState.Active && _artNet.Status != RunStatus.Running) _artNet.Start();
        else if (RedundancyRules.OutputSuppressed(state) && _artNet.Status == RunStatus.Running) _artNet.Stop();
    }

    private void AddEvent(string kind, string detail)
    {
        // With 200 entries present, this insert makes 201 and the last one is removed.
        _events.Insert(0, new RedundancyEvent(DateTime.UtcNow, kind, detail));
        if (_events.Count > MaxEvents) _events.RemoveAt(_events.Count - 1);
    }

    private RedundancyNodeInfo LocalInfo()
    {
        // The path is read outside the lock. FileHash then reads the whole project file on every
        // heartbeat and every Status call.
        ILSProject? project = _projects.CurrentProject;
        string path = project?.Filename ?? string.Empty;
        lock (_gate)
        {
            return new RedundancyNodeInfo
            {
                InstanceId = _instanceId,
                Host = Environment.MachineName,
                Address = LocalAddress.ToString(),
                Version = typeof(RedundancyService).Assembly.GetName().Version?.ToString() ?? string.Empty,
                Role = _settings.Role,
                State = _state,
                ArtNetRunning = _artNet.Status == RunStatus.Running,
                ArtNetTicksPerSecond = _artNet.SendActualTicksPerSecond,
                ProjectName = Path.GetFileNameWithoutExtension(path),
                ProjectPath = path,
                ProjectHash = FileHash(path),
                ProjectModifiedUtc = File.Exists(path) ? File.GetLastWriteTimeUtc(path) : null,
                UptimeSeconds = (long)(DateTime.UtcNow - _startedUtc).TotalSeconds,
                ManualStandby = _manualStandby,
                TimestampUtc = DateTime.UtcNow
            };
        }
    }

    /// <summary>
    /// Uppercase hex SHA-256 of the file contents, or an empty string when the file does not exist.
    /// Both nodes compute it this way, so their hashes compare directly.
    /// </summary>
    private static string FileHash(string path)
    {
        if (!File.Exists(path)) return string.Empty;
        using FileStream stream = File.OpenRead(path);
        return Convert.ToHexString(SHA256.HashData(stream));
    }

    private async Task SendAsync(JsonObject body)
    {
        RedundancySettings settings = Settings;
        UdpClient? udp = _udp;
        // Returns without sending when the UDP socket is closed or the peer address is not a
        // literal IP; no name lookup is done.
        if (udp == null || !IPAddress.TryParse(settings.PeerAddress, out IPAddress? peer)) return;
        byte[] data = RedundancyProtocol.Encode(body, settings.SharedKey);
        try
        {
            await udp.SendAsync(data, data.Length, new IPEndPoint(peer, settings.Port));
            _socketError = string.Empty;
        }
        catch (Exception ex) when (ex is SocketException or ObjectDisposedException)
        {
            // A disposed socket is recorded as OperationAborted.
            _socketError = (ex as SocketException)?.SocketErrorCode.ToString() ?? nameof(SocketError.OperationAborted);
        }
    }

    private async Task ReceiveLoop(UdpClient udp, CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            UdpReceiveResult received;
            try
            {
                // Cancellation or disposal ends the loop; any other socket error just moves on to
                // the next datagram.
                received = await udp.ReceiveAsync(ct);
            }
            catch (Exception ex) when (ex is OperationCanceledException or ObjectDisposedException)
            {
                return;
            }
            catch (SocketException)
            {
                continue;
            }
            // Oversized datagrams are dropped before any decoding.
            if (received.Buffer.Length > RedundancyProtocol.MaxDatagramBytes) continue;
            Handle(received.Buffer, received.RemoteEndPoint.Address.ToString());
        }
    }

    private void Handle(byte[] data, string address)
    {
        // TryDecode checks the datagram against the shared key and the current time. A rejected
        // datagram is logged as an event with its reason and ignored.
        string key = Settings.SharedKey;
        using JsonDocument? doc = RedundancyProtocol.TryDecode(data, key, DateTime.UtcNow, out JsonElement body, out string error);
        if (doc == null)
        {
            lock (_gate) AddEvent("rejected", $"{address}: {error}");
            return;
        }
        if (RedundancyProtocol.Str(body, "id") == _instanceId) return;

        string op = RedundancyProtocol.Op(body);
        lock (_gate)
        {
            switch (op)
            {
                case RedundancyProtocol.OpHeartbeat:
                    // The "peer" event is logged only when no peer was known, that is after start
                    // or after Apply.
                    if (_peer == null) AddEvent("peer", $"seen at {address}");
                    _peer = RedundancyProtocol.ParseHeartbeat(body, address);
                    _peerSeenUtc = DateTime.UtcNow;
                    // The sending time is refreshed only by a heartbeat that shows the peer Active
                    // with Art-Net running.
                    if (_peer.ArtNetRunning && _peer.State == RedundancyNodeState.Active) _peerSendingSeenUtc = DateTime.UtcNow;
                    break;
                case RedundancyProtocol.OpYield:
                    // The request is only recorded here; Evaluate acts on it at the next
                    // heartbeat.
                    _yieldReceivedUtc = DateTime.UtcNow;
                    AddEvent("yield", $"requested by {address}");
                    break;
                case RedundancyProtocol.OpTakeover:
                    // The peer's takeover command, sent by its release, clears manual standby and
                    // any pending yield on this node.
                    _manualStandby = false;
                    _yieldReceivedUtc = null;
                    AddEvent("takeover", $"requested by {address}");
                    break;
            }
        }
    }

    public RedundancyStatus Status()
    {
        RedundancyNodeInfo local = LocalInfo();
        lock (_gate)
        {
            DateTime now = DateTime.UtcNow;
            // The silent time is 0 when the peer was never seen; IsOnline also gets whether a peer
            // is known at all.
            double silent = _peerSeenUtc is { } seen ? (now - seen).TotalSeconds : 0;
            bool online = RedundancyRules.IsOnline(_peer != null, (int)Math.Min(int.MaxValue, silent * 1000), _settings.FailoverMs);
            return new RedundancyStatus
            {
                Settings = _settings.Clone(),
                Local = local,
                Peer = new RedundancyPeerInfo { Known = _peer != null, Online = online, LastSeenUtc = _peerSeenUtc, SilentSeconds = silent, Info = _peer! },
                Reason = _reason,
                ProjectsMatch = _peer == null || string.IsNullOrEmpty(local.ProjectHash) ? null : _peer.ProjectHash == local.ProjectHash,
                OutputSuppressed = RedundancyRules.OutputSuppressed(_state),
                Transfer = new RedundancyTransferStatus
                {
                    Phase = _transfer.Phase,
                    FileName = _transfer.FileName,
                    BytesSent = _transfer.BytesSent,
                    BytesTotal = _transfer.BytesTotal,
                    StartedUtc = _transfer.StartedUtc,
                    FinishedUtc = _transfer.FinishedUtc,
                    Error = _transfer.Error
                },
                Events = _events.ToArray(),
                SocketError = _socketError
            };
        }
    }

    /// <summary>
    /// Clears standby, asks the peer to yield and becomes Active at once, which starts Art-Net,
    /// without waiting for an answer. It returns "disabled" or null.
    /// </summary>
    public async Task<string?> TakeOverAsync()
    {
        if (!Settings.Enabled) return "disabled";
        lock (_gate)
        {
            _manualStandby = false;
            _yieldReceivedUtc = null;
            AddEvent("takeover", "manual");
        }
        await SendAsync(RedundancyProtocol.CommandBody(RedundancyProtocol.OpYield, _instanceId, DateTime.UtcNow));
        SetState(RedundancyNodeState.Active, RedundancyRules.Reason.PrimaryHolds);
        return null;
    }

    /// <summary>
    /// Sets manual standby, sends the peer a takeover command and goes to Standby, which can stop
    /// Art-Net.
    /// </summary>
    public async Task<string?> ReleaseAsync()
    {
        if (!Settings.Enabled) return "disabled";
        lock (_gate)
        {
            _manualStandby = true;
            AddEvent("release", "manual");
        }
        await SendAsync(RedundancyProtocol.CommandBody(RedundancyProtocol.OpTakeover, _instanceId, DateTime.UtcNow));
        SetState(RedundancyNodeState.Standby, RedundancyRules.Reason.ReleasedManually);
        return null;
    }

    /// <summary>Sends the current project file to the peer; with media, first packs it with its media as the web download does.</summary>
    public string? StartProjectTransfer(bool includeMedia)
    {
        // The checks run in order and return the codes "disabled", "peer-address", "no-project"
        // and then "busy".
        RedundancySettings settings = Settings;
        if (!settings.Enabled) return "disabled";
        if (!IPAddress.TryParse(settings.PeerAddress, out IPAddress? peer)) return "peer-address";
        string? file = _projects.CurrentProject?.Filename;
        if (string.IsNullOrEmpty(file) || !File.Exists(file)) return "no-project";
        lock (_gate)
        {
            // Only one transfer runs at a time; a Done or Failed transfer can be replaced.
            if (_transfer.Phase is RedundancyTransferPhase.Packing or RedundancyTransferPhase.Sending) return "busy";
            _transfer.Phase = includeMedia ? RedundancyTransferPhase.Packing : RedundancyTransferPhase.Sending;
            _transfer.FileName = Path.GetFileName(file);
            _transfer.BytesSent = 0;
            // With media the size is unknown until packing finishes, so it starts at 0.
            _transfer.BytesTotal = includeMedia ? 0 : new FileInfo(file).Length;
            _transfer.StartedUtc = DateTime.UtcNow;
            _transfer.FinishedUtc = null;
            _transfer.Error = string.Empty;
        }
        // Runs in the background; the outcome is reported only through the transfer status and
        // events.
        _ = Task.Run(() => includeMedia ? PackAndSendAsync(peer, settings) : SendProjectAsync(peer, settings, file, Path.GetFileName(file)));
        return null;
    }

    /// <summary>Collects the project with its media into a package (ProjectPackageService) and sends that.</summary>
    private async Task PackAndSendAsync(IPAddress peer, RedundancySettings settings)
    {
        // Polls the packer every 100 ms while its state is Pending.
        ProjectPackageService packages = new(NullLogger<ProjectPackageService>.Instance);
        string token = packages.StartPack(collect: true);
        ProjectPackageService.PackageStatus? status;
        while ((status = packages.Status(token))?.State == ProjectPackageService.PackageState.Pending) await Task.Delay(100);
        // If no package can be taken, the transfer fails with the packer's error code, or
        // "pack-failed" when there is none.
        if (!packages.TryTake(token, out string package, out string name, out _))
        {
            lock (_gate)
            {
                _transfer.Phase = RedundancyTransferPhase.Failed;
                _transfer.Error = status?.ErrorCode ?? "pack-failed";
                _transfer.FinishedUtc = DateTime.UtcNow;
            }
            return;
        }
        try
        {
            lock (_gate)
            {
                _transfer.Phase = RedundancyTransferPhase.Sending;
                _transfer.FileName = name;
                _transfer.BytesTotal = new FileInfo(package).Length;
            }
            await SendProjectAsync(peer, settings, package, name);
        }
        finally
        {
            // The temporary package is deleted whether or not sending succeeded.
            File.Delete(package);
        }
    }

    /// <summary>
    /// The wire format is a 4-byte header length, the encoded header with name, size and SHA-256
    /// hash, then the raw file bytes. Size and hash are taken from the file as it is when sending
    /// begins.
    /// </summary>
    private async Task SendProjectAsync(IPAddress peer, RedundancySettings settings, string file, string name)
    {
        try
        {
            using TcpClient client = new();
            await client.ConnectAsync(peer, settings.Port);
            await using NetworkStream stream = client.GetStream();
            JsonObject header = RedundancyProtocol.CommandBody(RedundancyProtocol.OpProject, _instanceId, DateTime.UtcNow);
            header["name"] = name;
            header["size"] = new FileInfo(file).Length;
            header["hash"] = FileHash(file);
            byte[] head = RedundancyProtocol.Encode(header, settings.SharedKey);
            // BitConverter uses the machine's byte order, and the receiver decodes the same way.
            await stream.WriteAsync(BitConverter.GetBytes(head.Length));
            await stream.WriteAsync(head);
            await using FileStream input = File.OpenRead(file);
            byte[] buffer = new byte[81920];
            int read;
            while ((read = await input.ReadAsync(buffer)) > 0)
            {
                await stream.WriteAsync(buffer.AsMemory(0, read));
                // Progress grows once per chunk of up to 81920 bytes.
                lock (_gate) _transfer.BytesSent += read;
            }
            lock (_gate)
            {
                _transfer.Phase = RedundancyTransferPhase.Done;
                _transfer.FinishedUtc = DateTime.UtcNow;
                AddEvent("transfer", $"sent {_transfer.FileName}");
            }
        }
        catch (Exception ex) when (ex is SocketException or IOException)
        {
            lock (_gate)
            {
                _transfer.Phase = RedundancyTransferPhase.Failed;
                // A socket error becomes "peer-offline" and an I/O error becomes "send-failed".
                _transfer.Error = ex is SocketException ? "peer-offline" : "send-failed";
                _transfer.FinishedUtc = DateTime.UtcNow;
                AddEvent("error", $"transfer:{_transfer.Error}");
            }
        }
    }

    private async Task AcceptLoop(TcpListener listener, CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            TcpClient client;
            try
            {
                client = await listener.AcceptTcpClientAsync(ct);
            }
            catch (Exception ex) when (ex is OperationCanceledException or ObjectDisposedException or SocketException)
            {
                return;
            }
            // Each connection gets its own task, so the accept loop keeps listening.
            _ = Task.Run(() => ReceiveProjectAsync(client, ct), ct);
        }
    }

    private async Task ReceiveProjectAsync(TcpClient client, CancellationToken ct)
    {
        using (client)
        {
            try
            {
                await using NetworkStream stream = client.GetStream();
                byte[] lengthBytes = new byte[4];
                await stream.ReadExactlyAsync(lengthBytes, ct);
                int length = BitConverter.ToInt32(lengthBytes);
                // A header length of zero or less, or one above the datagram limit, closes the
                // connection without an event.
                if (length <= 0 || length > RedundancyProtocol.MaxDatagramBytes) return;
                byte[] head = new byte[length];
                await stream.ReadExactlyAsync(head, ct);
                using JsonDocument? doc = RedundancyProtocol.TryDecode(head, Settings.SharedKey, DateTime.UtcNow, out JsonElement body, out string error);
                // A header with a bad signature or timestamp, or an operation other than a project
                // transfer, is logged as rejected.
                if (doc == null || RedundancyProtocol.Op(body) != RedundancyProtocol.OpProject)
                {
                    lock (_gate) AddEvent("rejected", $"project transfer: {error}");
                    return;
                }
                // GetFileName keeps only the last path part of the sender's name, so the file
                // lands directly in ReceivedFolder. File.Create replaces any file already there
                // with the same name.
                string name = Path.GetFileName(RedundancyProtocol.Str(body, "name"));
                long size = RedundancyProtocol.Long(body, "size");
                if (string.IsNullOrEmpty(name)) return;
                Directory.CreateDirectory(ReceivedFolder);
                string target = Path.Combine(ReceivedFolder, name);
                await using (FileStream output = File.Create(target))
                {
                    byte[] buffer = new byte[81920];
                    long left = size;
                    while (left > 0)
                    {
                        // Reads no more than what remains. For example, 200000 bytes arrive as
                        // 81920, 81920 and 36160. A read of 0 before the end throws, and the
                        // exception is logged as a failed receive.
                        int read = await stream.ReadAsync(buffer.AsMemory(0, (int)Math.Min(buffer.Length, left)), ct);
                        if (read == 0) throw new IOException("The transfer ended early.");
                        await output.WriteAsync(buffer.AsMemory(0, read), ct);
                        left -= read;
                    }
                }
                // The hash of the stored file must equal the header's hash; on a mismatch the file
                // is deleted and the transfer logged as rejected.
                if (FileHash(target) != RedundancyProtocol.Str(body, "hash"))
                {
                    File.Delete(target);
                    lock (_gate) AddEvent("rejected", $"project transfer: {name} hash mismatch");
                    return;
                }
                lock (_gate) AddEvent("transfer", $"received {name}");
                Log.Info("Redundancy: project {0} received from the peer", name);
            }
            catch (Exception ex) when (ex is IOException or SocketException or OperationCanceledException)
            {
                lock (_gate) AddEvent("transfer", $"receive failed: {ex.Message}");
            }
        }
    }
}
