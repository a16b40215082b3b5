using System.Buffers.Binary;
using System.Net;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Text;
using NLog;

namespace TorveRia.Triggers;

/// <summary>
/// OSC in: listens on UDP (the OSC input port, 8000 by default) and reports each message as an "OSC" event whose
/// address is the message's path (for example "/fader/1") and whose value is its first argument: int (i), float
/// (f), string (s), long (h), double (d), bool (T/F) or null. Bundles are opened and each message in them reported.
/// </summary>
public sealed class OscTriggerSource : ITriggerSource
{
    private static readonly Logger Log = LogManager.GetCurrentClassLogger();

    public const int DefaultPort = 8000;
    private static readonly byte[] BundleTag = "#bundle\0"u8.ToArray();

    private readonly IPAddress _address;
    private readonly object _gate = new();
    private readonly SemaphoreSlim _changed = new(0);
    private int? _port;
    private UdpClient? _udp;

    /// <param name="port">The UDP port to listen on (the OSC input port of the settings); null listens on none
    /// until <see cref="Listen"/> gives one.</param>
    /// <param name="listenAddress">The local address to bind; null listens on every interface.</param>
    public OscTriggerSource(int? port = DefaultPort, IPAddress? listenAddress = null)
    {
        _address = listenAddress ?? IPAddress.Any;
        _port = port;
    }

    public string SourceId => "OSC";

    /// <summary>True while a socket is bound to the input port.</summary>
    public bool IsListening => Volatile.Read(ref _udp) != null;

    /// <summary>Closes the socket and binds <paramref name="port"/> at once (null: stops listening); a running
    /// stream goes on with the new socket. A port that cannot be bound is logged, leaves the input off and gives false.</summary>
    public bool Listen(int? port)
    {
        bool bound = true;
        lock (_gate)
        {
            _port = port;
            Interlocked.Exchange(ref _udp, null)?.Dispose();
            try
            {
                if (port is int p) _udp = new UdpClient(new IPEndPoint(_address, p));
            }
            catch (SocketException ex)
            {
                Log.Warn("OSC input: port {0} not bound ({1})", port, ex.Message);
                bound = false;
            }
        }
        _changed.Release();
        return bound;
    }

    public async IAsyncEnumerable<ITriggerEvent> ListenAsync([EnumeratorCancellation] CancellationToken ct)
    {
        if (_udp == null && _port != null) Listen(_port);
        try
        {
            while (!ct.IsCancellationRequested)
            {
                var udp = Volatile.Read(ref _udp);
                if (udp == null)
                {
                    try { await _changed.WaitAsync(ct).ConfigureAwait(false); }
                    catch (OperationCanceledException) { }
                    continue;
                }
                await foreach (var packet in UdpReceiveLoop.ReceiveAllAsync(udp, Log, "OSC", ct).ConfigureAwait(false))
                {
                    var events = new List<ITriggerEvent>();
                    try
                    {
                        Read(packet.Buffer, DateTime.UtcNow, events);
                    }
                    catch (Exception ex) when (ex is ArgumentOutOfRangeException or FormatException)
                    {
                        // A truncated or malformed packet is dropped; the messages read before it still count.
                        Log.Debug(ex, "OSC packet from {0} not readable", packet.RemoteEndPoint);
                    }
                    foreach (var ev in events)
                        yield return ev;
                }
            }
        }
        finally
        {
            Interlocked.Exchange(ref _udp, null)?.Dispose();
        }
    }

    /// <summary>Reads one packet: a message, or a bundle of packets each prefixed by its size.</summary>
    private void Read(ReadOnlySpan<byte> packet, DateTime now, List<ITriggerEvent> events)
    {
        if (packet.StartsWith(BundleTag))
        {
            // "#bundle", an 8-byte time tag, then the elements.
            int pos = BundleTag.Length + 8;
            while (pos + 4 <= packet.Length)
            {
                int size = BinaryPrimitives.ReadInt32BigEndian(packet[pos..]);
                pos += 4;
                if (size < 0 || pos + size > packet.Length)
                    throw new FormatException("OSC bundle element overruns the packet");
                Read(packet.Slice(pos, size), now, events);
                pos += size;
            }
            return;
        }

        int at = 0;
        var path = ReadString(packet, ref at);
        if (!path.StartsWith('/'))
            throw new FormatException("OSC address must start with '/'");
        object? value = null;
        if (at < packet.Length)
        {
            var tags = ReadString(packet, ref at);
            if (tags.Length > 1 && tags[0] == ',')
                value = ReadArgument(tags[1], packet, ref at);
        }
        events.Add(new TriggerEvent(now, SourceId, path, value));
    }

    private static object? ReadArgument(char tag, ReadOnlySpan<byte> packet, ref int at)
    {
        switch (tag)
        {
            case 'i':
                return BinaryPrimitives.ReadInt32BigEndian(packet.Slice(at, 4));
            case 'f':
                return BinaryPrimitives.ReadSingleBigEndian(packet.Slice(at, 4));
            case 'h':
                return BinaryPrimitives.ReadInt64BigEndian(packet.Slice(at, 8));
            case 'd':
                return BinaryPrimitives.ReadDoubleBigEndian(packet.Slice(at, 8));
            case 's':
            case 'S':
                return ReadString(packet, ref at);
            case 'T':
                return true;
            case 'F':
                return false;
            case 'N':
                return null;
            default:
                throw new FormatException($"OSC type tag '{tag}' is not supported");
        }
    }

    /// <summary>A zero-terminated ASCII string padded to a multiple of four bytes.</summary>
    private static string ReadString(ReadOnlySpan<byte> packet, ref int at)
    {
        int end = packet[at..].IndexOf((byte)0);
        if (end < 0)
            throw new FormatException("OSC string is not terminated");
        var text = Encoding.UTF8.GetString(packet.Slice(at, end));
        at += (end + 4) & ~3;
        return text;
    }

    public ValueTask DisposeAsync()
    {
        _udp?.Dispose();
        return ValueTask.CompletedTask;
    }
}
