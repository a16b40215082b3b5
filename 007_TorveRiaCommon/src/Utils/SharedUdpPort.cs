using System.Net;
using System.Net.Sockets;

namespace TorveRia.Common.Utils;

/// <summary>
/// One UDP socket per local end point in this process, handed on to every listener that joins it: the
/// stack gives a unicast datagram to one socket of a port only, so the program's Art-Net listeners (trigger
/// source, device diagnostics, foreign-sender watch, artnet.listen) share one socket and each sees every
/// datagram. The socket is bound when the first listener joins and closed when the last one leaves.
/// </summary>
public sealed class SharedUdpPort
{
    private static readonly Dictionary<IPEndPoint, SharedUdpPort> Open = new();

    private readonly IPEndPoint _endPoint;
    private readonly UdpClient _udp;
    private readonly List<Action<UdpReceiveResult>> _listeners = new();
    private volatile bool _closed;

    private SharedUdpPort(IPEndPoint endPoint, bool reuseAddress)
    {
        _endPoint = endPoint;
        _udp = new UdpClient(endPoint.AddressFamily);
        try
        {
            if (reuseAddress) _udp.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
            _udp.EnableBroadcast = true;
            _udp.Client.Bind(endPoint);
        }
        catch
        {
            _udp.Dispose();
            throw;
        }
        _ = Task.Run(ReceiveLoopAsync);
    }

    /// <summary>
    /// Joins <paramref name="onPacket"/> to the socket of <paramref name="endPoint"/>, binding it first when no
    /// listener holds it (with SO_REUSEADDR when <paramref name="reuseAddress"/>, so other programs keep the
    /// port too). A port that cannot be bound throws. Disposing the result leaves.
    /// </summary>
    public static Membership Join(IPEndPoint endPoint, bool reuseAddress, Action<UdpReceiveResult> onPacket)
    {
        lock (Open)
        {
            if (!Open.TryGetValue(endPoint, out var port))
                Open[endPoint] = port = new SharedUdpPort(endPoint, reuseAddress);
            lock (port._listeners) port._listeners.Add(onPacket);
            return new Membership(port, onPacket);
        }
    }

    private void Leave(Action<UdpReceiveResult> onPacket)
    {
        lock (Open)
        {
            lock (_listeners)
            {
                _listeners.Remove(onPacket);
                if (_listeners.Count > 0) return;
            }
            Open.Remove(_endPoint);
            _closed = true;
            _udp.Dispose();
        }
    }

    private async Task ReceiveLoopAsync()
    {
        while (true)
        {
            UdpReceiveResult packet;
            try { packet = await _udp.ReceiveAsync().ConfigureAwait(false); }
            catch (ObjectDisposedException) { return; }
            // A reset reported for an earlier send: the socket goes on listening.
            catch (SocketException) { if (_closed) return; continue; }

            Action<UdpReceiveResult>[] listeners;
            lock (_listeners) listeners = _listeners.ToArray();
            foreach (var listener in listeners)
                listener(packet);
        }
    }

    /// <summary>One listener's place on a shared socket: sends from the port, and leaves it when disposed.</summary>
    public sealed class Membership : IDisposable
    {
        private readonly SharedUdpPort _port;
        private readonly Action<UdpReceiveResult> _onPacket;
        private int _left;

        internal Membership(SharedUdpPort port, Action<UdpReceiveResult> onPacket)
        {
            _port = port;
            _onPacket = onPacket;
        }

        /// <summary>Sends from the shared socket, so that answers come back to the port.</summary>
        public void Send(byte[] datagram, IPEndPoint target) => _port._udp.Send(datagram, target);

        public void Dispose()
        {
            if (Interlocked.Exchange(ref _left, 1) == 0) _port.Leave(_onPacket);
        }
    }
}
