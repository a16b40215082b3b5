using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using NorraNia.Audio.Network;

namespace BririTro;

/// <summary>
/// Finds TorveRia hosts that take audio, and their zones.
/// <para>
/// Every two seconds it sends the query <c>TorveRia.AudioLink.Discover</c> (ASCII) by UDP to
/// <see cref="Port"/>, as a broadcast on the local network and, when set, to
/// <see cref="ManualAddress"/> (for hosts a broadcast does not reach). A host answers to the
/// sender with one UTF-8 JSON datagram:
/// <c>{"name":"Stage","port":6980,"zones":[{"id":"hall","name":"Hall","networkEnabled":true}]}</c>
/// (<c>port</c> is where it takes VBAN, 6980 when left out). A host is known by the address it
/// answers from and is dropped when it has not answered for a few seconds.
/// </para>
/// </summary>
public sealed class Discovery : IDisposable
{
    public const int Port = 6981;

    private static readonly byte[] Query = Encoding.ASCII.GetBytes("TorveRia.AudioLink.Discover");
    private static readonly TimeSpan QueryInterval = TimeSpan.FromSeconds(2);
    private static readonly TimeSpan HostTimeout = TimeSpan.FromSeconds(7);

    private readonly Socket _socket = new(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
    private readonly Dictionary<string, (HostInfo Host, string Reply, DateTime Seen)> _found = [];
    private IReadOnlyList<HostInfo> _hosts = [];
    private Thread? _thread;
    private volatile string? _manualAddress;
    private volatile bool _queryNow;
    private volatile bool _disposed;

    /// <summary>A host appeared, changed its zones or went away; raised on the receive thread.</summary>
    public event Action? HostsChanged;

    /// <summary>An address or host name to ask directly; null for broadcast only.</summary>
    public string? ManualAddress
    {
        get => _manualAddress;
        set
        {
            _manualAddress = value;
            _queryNow = true;
        }
    }

    /// <summary>The hosts answering now, by name.</summary>
    public IReadOnlyList<HostInfo> Hosts => Volatile.Read(ref _hosts);

    public void Start()
    {
        if (_thread != null) return;
        _socket.EnableBroadcast = true;
        _socket.ReceiveTimeout = 500;
        _socket.Bind(new IPEndPoint(IPAddress.Any, 0));
        _thread = new Thread(Run) { IsBackground = true, Name = "Audio link discovery" };
        _thread.Start();
    }

    private void Run()
    {
        var buffer = new byte[8192];
        var nextQuery = DateTime.MinValue;
        while (!_disposed)
        {
            if (DateTime.UtcNow >= nextQuery || _queryNow)
            {
                _queryNow = false;
                nextQuery = DateTime.UtcNow + QueryInterval;
                SendQueries();
            }

            bool changed = false;
            try
            {
                EndPoint from = new IPEndPoint(IPAddress.Any, 0);
                int length = _socket.ReceiveFrom(buffer, ref from);
                changed = Accept(((IPEndPoint)from).Address, buffer.AsSpan(0, length));
            }
            catch (SocketException)
            {
                // Receive timeout, or the manual address answered "port unreachable".
            }
            catch (ObjectDisposedException)
            {
                return;
            }

            changed |= Expire();
            if (changed && !_disposed) HostsChanged?.Invoke();
        }
    }

    private void SendQueries()
    {
        var targets = new List<IPAddress> { IPAddress.Broadcast };
        var manual = _manualAddress;
        if (manual != null)
        {
            try
            {
                targets.AddRange(IPAddress.TryParse(manual, out var address)
                    ? [address]
                    : Dns.GetHostAddresses(manual).Where(a => a.AddressFamily == AddressFamily.InterNetwork));
            }
            catch (Exception exception) when (exception is SocketException or ArgumentException)
            {
                // An unknown name finds nothing; the broadcast still goes out.
            }
        }

        foreach (var target in targets)
        {
            try
            {
                _socket.SendTo(Query, new IPEndPoint(target, Port));
            }
            catch (Exception exception) when (exception is SocketException or ArgumentException)
            {
                // No network yet, or an address of another family.
            }
            catch (ObjectDisposedException)
            {
                return;
            }
        }
    }

    private bool Accept(IPAddress address, ReadOnlySpan<byte> datagram)
    {
        string reply = Encoding.UTF8.GetString(datagram);
        HostInfo host;
        try
        {
            using var json = JsonDocument.Parse(reply);
            var root = json.RootElement;
            var zones = root.GetProperty("zones").EnumerateArray()
                .Select(z => new ZoneInfo(
                    z.GetProperty("id").GetString() ?? string.Empty,
                    z.TryGetProperty("name", out var name) ? name.GetString() ?? string.Empty : string.Empty,
                    z.TryGetProperty("networkEnabled", out var enabled) && enabled.GetBoolean()))
                .ToList();
            host = new HostInfo(
                root.TryGetProperty("name", out var hostName) ? hostName.GetString() ?? address.ToString() : address.ToString(),
                address,
                root.TryGetProperty("port", out var port) ? port.GetInt32() : VbanPacket.DefaultPort,
                zones);
        }
        catch (Exception exception) when (exception is JsonException or KeyNotFoundException or InvalidOperationException or FormatException)
        {
            // Not an answer to our query.
            return false;
        }

        lock (_found)
        {
            bool changed = !_found.TryGetValue(host.Key, out var known) || known.Reply != reply;
            _found[host.Key] = (host, reply, DateTime.UtcNow);
            if (changed) Publish();
            return changed;
        }
    }

    private bool Expire()
    {
        lock (_found)
        {
            var gone = _found.Where(x => DateTime.UtcNow - x.Value.Seen > HostTimeout).Select(x => x.Key).ToList();
            foreach (var key in gone) _found.Remove(key);
            if (gone.Count > 0) Publish();
            return gone.Count > 0;
        }
    }

    private void Publish() =>
        Volatile.Write(ref _hosts, _found.Values.Select(x => x.Host).OrderBy(h => h.Name, StringComparer.CurrentCultureIgnoreCase).ToList());

    public void Dispose()
    {
        _disposed = true;
        _socket.Dispose();
    }
}
