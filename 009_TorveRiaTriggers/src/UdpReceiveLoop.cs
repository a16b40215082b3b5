using System.Net.Sockets;
using System.Runtime.CompilerServices;
using NLog;

namespace TorveRia.Triggers;

/// <summary>The receive loop of the OSC trigger source.</summary>
internal static class UdpReceiveLoop
{
    /// <summary>The datagrams that reach <paramref name="udp"/> until <paramref name="ct"/> is cancelled or the
    /// socket is closed. A socket error (a reset reported by the stack for an earlier send) is logged as
    /// "<paramref name="what"/> receive" and the socket goes on listening.</summary>
    public static async IAsyncEnumerable<UdpReceiveResult> ReceiveAllAsync(UdpClient udp, Logger log, string what,
        [EnumeratorCancellation] CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            UdpReceiveResult packet;
            try
            {
                packet = await udp.ReceiveAsync(ct).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                yield break;
            }
            catch (ObjectDisposedException)
            {
                yield break;
            }
            catch (SocketException ex)
            {
                log.Debug(ex, what + " receive");
                continue;
            }

            yield return packet;
        }
    }
}
