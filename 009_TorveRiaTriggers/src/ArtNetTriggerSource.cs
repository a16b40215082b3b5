using System.Buffers.Binary;
using System.Net;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Threading.Channels;
using NLog;
using TorveRia.Common.Utils;
using TorveRia.Triggers.Conditions;

namespace TorveRia.Triggers;

/// <summary>
/// DMX in over Art-Net: listens for ArtDmx packets on UDP (6454 by default) and reports each channel whose level
/// changed as an "ARTNET" event at "universe:U/ch:C" (<see cref="ArtNetAddress"/>), with the level 0–255 as an
/// int. U is the packet's 15-bit port-address, C counts from 1. The first packet of a universe reports every
/// channel it carries.
/// </summary>
public sealed class ArtNetTriggerSource : ITriggerSource
{
    private static readonly Logger Log = LogManager.GetCurrentClassLogger();

    public const int DefaultPort = 6454;
    private const ushort OpDmx = 0x5000;
    private const int DmxHeaderLength = 18;
    private static readonly byte[] ArtNetId = "Art-Net\0"u8.ToArray();

    private readonly IPEndPoint _endPoint;
    private readonly Dictionary<int, byte[]> _levels = new();
    private SharedUdpPort.Membership? _udp;

    /// <param name="port">The UDP port to listen on.</param>
    /// <param name="listenAddress">The local address to bind; null listens on every interface.</param>
    public ArtNetTriggerSource(int port = DefaultPort, IPAddress? listenAddress = null)
    {
        _endPoint = new IPEndPoint(listenAddress ?? IPAddress.Any, port);
    }

    public string SourceId => "ARTNET";

    /// <summary>Joins the port's socket in this process when the stream starts (shared, so the program's other
    /// Art-Net listeners and other programs on this machine keep working; see <see cref="SharedUdpPort"/>) and
    /// leaves it when the stream ends.</summary>
    public async IAsyncEnumerable<ITriggerEvent> ListenAsync([EnumeratorCancellation] CancellationToken ct)
    {
        var packets = Channel.CreateUnbounded<byte[]>(new UnboundedChannelOptions { SingleReader = true });
        var udp = SharedUdpPort.Join(_endPoint, true, r => packets.Writer.TryWrite(r.Buffer));
        _udp = udp;
        try
        {
            while (true)
            {
                byte[] packet;
                try { packet = await packets.Reader.ReadAsync(ct).ConfigureAwait(false); }
                catch (OperationCanceledException) { yield break; }
                catch (ChannelClosedException) { yield break; }
                foreach (var ev in ReadDmx(packet))
                    yield return ev;
            }
        }
        finally
        {
            udp.Dispose();
            _udp = null;
        }
    }

    /// <summary>The changed channels of one ArtDmx packet; any other packet gives none.</summary>
    private List<ITriggerEvent> ReadDmx(byte[] buffer)
    {
        var events = new List<ITriggerEvent>();
        if (buffer.Length < DmxHeaderLength || !buffer.AsSpan(0, ArtNetId.Length).SequenceEqual(ArtNetId)
            || BinaryPrimitives.ReadUInt16LittleEndian(buffer.AsSpan(8)) != OpDmx)
            return events;

        int universe = ((buffer[15] & 0x7F) << 8) | buffer[14];
        int length = Math.Min((int)BinaryPrimitives.ReadUInt16BigEndian(buffer.AsSpan(16)), 512);
        length = Math.Min(length, buffer.Length - DmxHeaderLength);
        bool first = !_levels.TryGetValue(universe, out var levels);
        if (first)
            _levels[universe] = levels = new byte[512];

        var now = DateTime.UtcNow;
        for (int i = 0; i < length; i++)
        {
            byte level = buffer[DmxHeaderLength + i];
            if (!first && levels![i] == level)
                continue;
            levels![i] = level;
            events.Add(new TriggerEvent(now, SourceId, new ArtNetAddress(universe, i + 1).Format(), (int)level));
        }
        return events;
    }

    public ValueTask DisposeAsync()
    {
        _udp?.Dispose();
        return ValueTask.CompletedTask;
    }
}
