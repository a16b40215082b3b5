using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using NLog;
using Prism.Ioc;
using TorveRia.Common.Enums;
using TorveRia.Common.Interfaces;
using TorveRia.Common.Interfaces.Diagnostics;
using TorveRia.Common.Interfaces.Remote;
using TorveRia.Support.ArtNet;

namespace TorveRia.Support.Diagnostics;

/// <summary>
/// Диагностика устройств проекта: опрашивает конвертеры и плееры ArtPoll'ом, решает их
/// присутствие по <see cref="DevicePresenceRules"/>, ведёт события (появился, пропал, вернулся,
/// ошибка отправки, чужой отправитель) и считает трафик сетевых адаптеров.
/// </summary>
public sealed class DeviceDiagnosticsService : IDeviceDiagnosticsService, IDisposable
{
    private static readonly Logger Log = LogManager.GetCurrentClassLogger();

    public const int PollIntervalSeconds = 3;
    public const int OfflineAfterSeconds = 10;
    /// <summary>Столько опросов устройство без ответа остаётся Unknown, прежде чем стать Offline.</summary>
    public const int SettlePolls = 2;
    public const int MaxEvents = 200;
    private const int HistoryLength = 60;

    private readonly IContainerProvider _services;
    private readonly object _lock = new();
    private readonly List<DiagnosticsEvent> _events = new();
    private readonly Dictionary<Guid, (DevicePresence Presence, bool SendError, DateTime? OfflineSince)> _previous = new();
    private readonly HashSet<string> _foreignSeen = new();
    private readonly HashSet<Guid> _seenOnce = new();
    private readonly Dictionary<string, NicSample> _nics = new();
    private Timer? _timer;
    private ArtNetListener? _listener;
    private DeviceDiagnosticsSnapshot _snapshot = DeviceDiagnosticsSnapshot.Empty;
    private int _polls;
    private DateTime? _lastPoll;
    private string? _pollError;
    private string? _pollErrorDetail;
    private string? _listenerError;
    private long _stamp;

    public DeviceDiagnosticsService(IContainerProvider services)
    {
        _services = services;
    }

    /// <summary>UDP-порт Art-Net, на котором идёт опрос.</summary>
    public int Port { get; init; } = ArtNetListener.DefaultPort;

    public void Start()
    {
        lock (_lock)
        {
            if (_timer is not null) return;
            AddEvent(DiagnosticsEventKind.Started, Guid.Empty, "", "диагностика устройств запущена");
            _timer = new Timer(_ => Tick(), null, TimeSpan.Zero, TimeSpan.FromSeconds(PollIntervalSeconds));
        }
    }

    public void Stop()
    {
        lock (_lock)
        {
            _timer?.Dispose();
            _timer = null;
            _listener?.Dispose();
            _listener = null;
        }
    }

    public void Dispose() => Stop();

    public DeviceDiagnosticsSnapshot Snapshot()
    {
        lock (_lock) return _snapshot;
    }

    public void PollNow() => Task.Run(Tick);

    /// <summary>Просит устройство показать себя (ArtAddress, команда AcLedLocate). Нет адреса — false.</summary>
    public bool Locate(Guid uid)
    {
        var device = Snapshot().Devices.FirstOrDefault(d => d.Uid == uid);
        if (device?.Ip is null || !IPAddress.TryParse(device.Ip, out var ip)) return false;
        try
        {
            using var udp = new UdpClient(AddressFamily.InterNetwork);
            udp.Send(ArtAddressLocatePacket(), new IPEndPoint(ip, Port));
            return true;
        }
        catch (Exception e)
        {
            Log.Info("Diagnostics: locate {0} failed ({1})", device.Ip, e.Message);
            return false;
        }
    }

    /// <summary>ArtAddress без изменений настроек, с командой AcLedLocate (0x04).</summary>
    public static byte[] ArtAddressLocatePacket()
    {
        var p = new byte[107];
        ArtNetListener.ArtPollPacket().AsSpan(0, 8).CopyTo(p);
        p[8] = (byte)(ArtNetListener.OpAddress & 0xFF);
        p[9] = ArtNetListener.OpAddress >> 8;
        p[11] = 14;
        p[12] = 0x7F;                                       // net switch: no change
        p.AsSpan(96, 8).Fill(0x7F);                         // SwIn, SwOut: no change
        p[104] = 0x7F;                                      // sub switch: no change
        p[106] = 0x04;                                      // AcLedLocate
        return p;
    }

    /// <summary>Трафик сетевых адаптеров: скорости по разнице с прошлым замером, доля Art-Net — у выходного адаптера движка.</summary>
    public IReadOnlyList<NicTrafficInfo> NicTraffic()
    {
        var engine = Engine();
        var outputMac = engine?.DefaultPhysicalAddress?.ToString() ?? "";
        var history = NorraNia.Devices.ArtNet.ArtNetSendHistory.Snapshot();
        NorraNia.Devices.ArtNet.ArtNetSendHistory.Sample? lastSend = history.Count > 0 ? history[^1] : null;
        var converters = Converters().ToList();
        var now = Environment.TickCount64;
        var list = new List<NicTrafficInfo>();

        foreach (var nic in NetworkInterface.GetAllNetworkInterfaces())
        {
            if (nic.NetworkInterfaceType == NetworkInterfaceType.Loopback) continue;
            IPv4InterfaceStatistics stats;
            UnicastIPAddressInformation? v4;
            try
            {
                stats = nic.GetIPv4Statistics();
                v4 = nic.GetIPProperties().UnicastAddresses.FirstOrDefault(u => u.Address.AddressFamily == AddressFamily.InterNetwork);
            }
            catch (Exception) { continue; }

            long tx = stats.BytesSent, rx = stats.BytesReceived;
            long txp = stats.UnicastPacketsSent + (OperatingSystem.IsLinux() ? 0 : stats.NonUnicastPacketsSent); // Linux does not count it
            long rxp = stats.UnicastPacketsReceived + stats.NonUnicastPacketsReceived;
            double txBps = 0, rxBps = 0, txPps = 0, rxPps = 0;
            NicSample sample;
            lock (_nics)
            {
                if (_nics.TryGetValue(nic.Id, out var prev) && now > prev.AtMs)
                {
                    var sec = (now - prev.AtMs) / 1000.0;
                    txBps = Math.Max(0, tx - prev.Tx) / sec;
                    rxBps = Math.Max(0, rx - prev.Rx) / sec;
                    txPps = Math.Max(0, txp - prev.TxPackets) / sec;
                    rxPps = Math.Max(0, rxp - prev.RxPackets) / sec;
                }
                sample = _nics[nic.Id] = new NicSample(now, tx, rx, txp, rxp, prev?.History ?? new Queue<double>());
                sample.History.Enqueue(txBps);
                while (sample.History.Count > HistoryLength) sample.History.Dequeue();
            }

            var mac = nic.GetPhysicalAddress().ToString();
            var isOutput = mac.Length > 0 && mac == outputMac;
            var onNic = v4 is null ? [] : converters.Where(c => InSubnet(c.IPUnicast, v4)).ToList();
            list.Add(new NicTrafficInfo(
                nic.Name, nic.Description, v4?.Address.ToString() ?? "", mac,
                nic.OperationalStatus == OperationalStatus.Up,
                nic.NetworkInterfaceType == NetworkInterfaceType.Wireless80211,
                engine?.SendViaOsRouting ?? false,
                Math.Max(0, nic.Speed),
                txBps, rxBps, txPps, rxPps,
                isOutput && lastSend is not null ? lastSend.Value.Bytes : 0,
                isOutput && lastSend is not null ? lastSend.Value.Universes : 0,
                onNic.Count, onNic.Sum(c => c.UniverseCount),
                tx, rx, sample.History.ToArray()));
        }
        return list;
    }

    private void Tick()
    {
        lock (_lock)
        {
            if (_timer is null) return;
            try
            {
                EnsureListener();
                var rows = Devices();
                Poll(rows);
                Publish(rows);
            }
            catch (Exception e)
            {
                Log.Warn(e, "Device diagnostics tick failed");
            }
        }
    }

    private void EnsureListener()
    {
        if (_listener is not null) return;
        var listener = new ArtNetListener(Port, null, true);
        try
        {
            listener.Start();
            _listener = listener;
            _listenerError = null;
        }
        catch (Exception e)
        {
            listener.Dispose();
            string code = FailureCode(e);
            if (_listenerError != code) Log.Info("Device diagnostics: port {0} not available ({1})", Port, e.Message);
            _listenerError = code;
        }
    }

    /// <summary>Устройство проекта, как его видит опрос.</summary>
    private sealed record Row(Guid Uid, DiagnosedDeviceKind Kind, string Name, string? Owner, string? Ip, string? Mac,
        int StartUniverse, int UniverseCount, int Ports, bool SendError, string? SubnetWarning);

    private List<Row> Devices()
    {
        var rows = new List<Row>();
        var data = Project()?.ArtNetProjectData;
        if (data is null) return rows;

        foreach (var player in data.TorveRiaPlayerCollection)
        {
            rows.Add(new Row(player.Uid, DiagnosedDeviceKind.Player, player.Header, null, player.IpEndPoint?.Address?.ToString(),
                player.BoundMac, 0, 0, player.ModelPortCount, false, null));
            foreach (var conv in player.ArtNodeOutList)
                rows.Add(ConverterRow(conv, player.Header));
        }
        foreach (var conv in data.StandaloneConverters)
            rows.Add(ConverterRow(conv, null));
        return rows;
    }

    private static Row ConverterRow(IArtNetConverter c, string? owner)
        => new(c.Uid, DiagnosedDeviceKind.Converter, c.Header, owner, c.IPUnicast?.ToString(), c.Mac,
            c.StartUniverse, c.UniverseCount, c.PortList?.Count ?? 0, c.Status == RunStatus.Error,
            c.SubnetWarning is { Length: > 0 } warning ? warning : null);

    private void Poll(List<Row> rows)
    {
        if (_listener is null) return;
        string? error = null, code = null;
        foreach (var ip in rows.Select(r => r.Ip).Where(ip => ip is not null && ip != "0.0.0.0").Distinct())
        {
            try { _listener.SendArtPoll(new IPEndPoint(IPAddress.Parse(ip!), Port)); }
            catch (Exception e) { error = $"{ip}: {e.Message}"; code = FailureCode(e); }
        }
        _polls++;
        _lastPoll = DateTime.UtcNow;
        if (error is not null && error != _pollErrorDetail) AddEvent(DiagnosticsEventKind.PollError, Guid.Empty, "", error);
        (_pollError, _pollErrorDetail) = (code, error);
    }

    private void Publish(List<Row> rows)
    {
        var now = DateTime.UtcNow;
        var seen = _listener?.Snapshot().ToList() ?? new List<ArtNetListener.Sender>();
        var ipCounts = rows.Where(r => !string.IsNullOrEmpty(r.Ip)).GroupBy(r => r.Ip).ToDictionary(g => g.Key!, g => g.Count());
        var devices = new List<DiagnosedDevice>();

        foreach (var r in rows)
        {
            var key = DevicePresenceRules.KeyOf(r.Mac ?? "", r.Ip ?? "");
            var mac = DevicePresenceRules.NormalizeMac(r.Mac ?? "");
            // A reply counts for the device when it comes from its address, or carries its MAC.
            var reply = seen.Where(s => s.PollReplies > 0 && (s.Address == r.Ip || mac.Length > 0 && DevicePresenceRules.NormalizeMac(s.Mac) == mac))
                            .OrderByDescending(s => s.Last).FirstOrDefault();
            var lastSeen = reply?.Last.ToUniversalTime();
            var presence = DevicePresenceRules.Decide(key, _polls > 0, lastSeen, now, TimeSpan.FromSeconds(OfflineAfterSeconds), _polls, SettlePolls);
            var duplicate = r.Ip is not null && ipCounts.TryGetValue(r.Ip, out var n) && n > 1;
            var issues = DevicePresenceRules.Issues(presence, r.SendError, r.SubnetWarning is not null, duplicate);

            var prev = _previous.TryGetValue(r.Uid, out var p) ? p : (Presence: DevicePresence.Unknown, SendError: false, OfflineSince: null);
            DateTime? offlineSince = presence == DevicePresence.Offline ? prev.OfflineSince ?? now : null;
            // A device is "first seen" once; after that it goes offline and comes back online.
            if (presence != prev.Presence)
            {
                if (presence == DevicePresence.Online)
                    AddEvent(_seenOnce.Add(r.Uid) ? DiagnosticsEventKind.FirstSeen : DiagnosticsEventKind.Online, r.Uid, r.Name, r.Ip ?? "");
                else if (presence == DevicePresence.Offline && prev.Presence == DevicePresence.Online)
                    AddEvent(DiagnosticsEventKind.Offline, r.Uid, r.Name, r.Ip ?? "");
            }
            if (r.SendError != prev.SendError)
                AddEvent(r.SendError ? DiagnosticsEventKind.SendError : DiagnosticsEventKind.SendRestored, r.Uid, r.Name, r.Ip ?? "");
            _previous[r.Uid] = (presence, r.SendError, offlineSince);

            devices.Add(new DiagnosedDevice(r.Uid, r.Kind, r.Name, r.Owner, r.Ip, r.Mac, r.StartUniverse, r.UniverseCount, r.Ports,
                presence, lastSeen, offlineSince, reply is null ? null : (reply.LongName.Length > 0 ? reply.LongName : reply.ShortName),
                reply?.Firmware, reply?.NodeReport, r.SendError, r.SubnetWarning, issues)
            {
                IconKey = r.Kind == DiagnosedDeviceKind.Player ? "player" : "artnet",
            });
        }

        var foreign = Foreign();
        foreach (var f in foreign)
            if (_foreignSeen.Add(f.Address))
                AddEvent(DiagnosticsEventKind.ForeignSender, Guid.Empty, f.Name, $"{f.Address}: {string.Join(", ", f.Universes)}");

        var engine = Engine();
        var info = new DiagnosticsEngineInfo(
            engine?.Status == RunStatus.Running,
            SuppressedReason(),
            engine?.IsSendOverloaded ?? false,
            engine?.SendActualTicksPerSecond ?? 0,
            NorraNia.Properties.Settings.Default.ArtNetFps,
            engine?.SendWorkerCount ?? 0,
            rows.Where(r => r.Kind == DiagnosedDeviceKind.Converter).SelectMany(r => Enumerable.Range(r.StartUniverse, Math.Max(0, r.UniverseCount))).Distinct().Count(),
            foreign,
            PollIntervalSeconds,
            OfflineAfterSeconds,
            _lastPoll,
            _polls,
            _pollError ?? "",
            _listenerError ?? "");

        _snapshot = new DeviceDiagnosticsSnapshot(info, devices, _events.ToArray(),
            devices.Count(d => DevicePresenceRules.CountsAsProblem(d.Issues)) + foreign.Count + (info.Overloaded ? 1 : 0),
            devices.Count(d => d.Presence == DevicePresence.Offline),
            ++_stamp, now);
    }

    /// <summary>The code the page shows for a poll that could not be sent or a port that could not be opened.</summary>
    public static string FailureCode(Exception e) => (e as SocketException)?.SocketErrorCode switch
    {
        SocketError.NetworkUnreachable or SocketError.HostUnreachable => "unreachable",
        SocketError.AddressAlreadyInUse => "port-in-use",
        _ => "failed"
    };

    private void AddEvent(string kind, Guid uid, string device, string detail)
    {
        _events.Add(new DiagnosticsEvent(DateTime.UtcNow, kind, uid, device, detail));
        if (_events.Count > MaxEvents) _events.RemoveRange(0, _events.Count - MaxEvents);
    }

    private IReadOnlyList<ForeignArtNetSender> Foreign()
    {
        try { return _services.Resolve<IForeignArtNetSenderMonitor>()?.Snapshot() ?? []; }
        catch (Exception) { return []; }
    }

    /// <summary>Why the output is held back: the redundancy reason while this node may not send, else "".</summary>
    private string SuppressedReason()
    {
        try
        {
            var redundancy = _services.Resolve<TorveRia.Common.Interfaces.Redundancy.IRedundancyService>();
            return redundancy is not null && redundancy.Settings.Enabled && redundancy.Status() is { OutputSuppressed: true } s ? s.Reason : "";
        }
        catch (Exception) { return ""; }
    }

    private ILSProject? Project()
    {
        try { return _services.Resolve<ICurrentLsProjectService>()?.CurrentProject; }
        catch (Exception) { return null; }
    }

    private IEnumerable<IArtNetConverter> Converters()
    {
        try { return Project()?.ArtNetProjectData.AllConverters().ToList() ?? []; }
        catch (Exception) { return []; }
    }

    private static IArtNetEngine? Engine()
    {
        try { return NorraNia.LSEngine.Instance?.ArtNetEngine; }
        catch (Exception) { return null; }
    }

    private static bool InSubnet(IPAddress? ip, UnicastIPAddressInformation nic)
    {
        if (ip is null || ip.AddressFamily != AddressFamily.InterNetwork || nic.PrefixLength is <= 0 or > 32) return false;
        var mask = nic.PrefixLength == 32 ? uint.MaxValue : ~(uint.MaxValue >> nic.PrefixLength);
        uint a = BitConverter.ToUInt32(ip.GetAddressBytes().Reverse().ToArray()), b = BitConverter.ToUInt32(nic.Address.GetAddressBytes().Reverse().ToArray());
        return (a & mask) == (b & mask);
    }

    private sealed record NicSample(long AtMs, long Tx, long Rx, long TxPackets, long RxPackets, Queue<double> History);
}
