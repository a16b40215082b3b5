using System.Net;
using System.Net.Sockets;
using NorraNia.Audio.Network;

namespace BririTro;

/// <summary>
/// Cuts interleaved float audio into VBAN Float32 packets and sends them over UDP to one host.
/// The stream name carries the zone id, so the host knows which zone the audio is for. The peak of
/// everything passed in is kept for the level meter, whether or not a target is set.
/// </summary>
internal sealed class VbanSender : IDisposable
{
    private readonly Socket _socket = new(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
    private readonly byte[] _packet = new byte[VbanPacket.HeaderSize + VbanPacket.MaxDataSize];
    private readonly object _gate = new();
    private IPEndPoint? _target;
    private string _streamName = string.Empty;
    private uint _frameCounter;
    private long _packets;
    private float _peak;
    private volatile bool _play;

    /// <summary>Sets the VBAN play bit: the host is asked to play the audio, not only analyse it.</summary>
    public bool Play
    {
        get => _play;
        set => _play = value;
    }

    public long Packets => Interlocked.Read(ref _packets);

    /// <summary>A null address stops sending; the audio is still metered.</summary>
    public void SetTarget(IPAddress? address, int port, string streamName)
    {
        lock (_gate)
        {
            _target = address == null ? null : new IPEndPoint(address, port);
            _streamName = streamName;
        }
    }

    /// <summary>The highest absolute sample since the last call; the peak starts again from zero.</summary>
    public float TakePeak()
    {
        lock (_gate)
        {
            var peak = _peak;
            _peak = 0;
            return peak;
        }
    }

    /// <summary>
    /// Meters one block of interleaved frames and, with a target and a sample rate that VBAN knows,
    /// sends it as packets of as many frames as one packet holds.
    /// </summary>
    public void Send(ReadOnlySpan<float> interleaved, int channels, int sampleRate)
    {
        float peak = 0;
        foreach (var sample in interleaved)
        {
            peak = Math.Max(peak, Math.Abs(sample));
        }

        lock (_gate)
        {
            _peak = Math.Max(_peak, peak);
            if (_target == null || channels < 1 || Array.IndexOf(VbanPacket.SampleRates, sampleRate) < 0) return;

            // Float32 stereo fits 179 frames in one packet; mono reaches the 256-frame limit first.
            int perPacket = Math.Min(256, VbanPacket.MaxDataSize / (channels * 4));
            if (perPacket < 1) return;
            int frames = interleaved.Length / channels;
            for (int offset = 0; offset < frames; offset += perPacket)
            {
                int count = Math.Min(perPacket, frames - offset);
                int length = VbanPacket.WriteFloat32(_packet, sampleRate,
                    interleaved.Slice(offset * channels, count * channels), count, channels,
                    _streamName, _frameCounter++, Play);
                try
                {
                    _socket.SendTo(_packet.AsSpan(0, length), SocketFlags.None, _target);
                }
                catch (SocketException)
                {
                    // No route to the host right now: this block is lost, the next one tries again.
                    return;
                }
                Interlocked.Increment(ref _packets);
            }
        }
    }

    public void Dispose() => _socket.Dispose();
}
