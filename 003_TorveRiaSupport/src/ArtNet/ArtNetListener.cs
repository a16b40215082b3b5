using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text;
using TorveRia.Common.Utils;

namespace TorveRia.Support.ArtNet;

/// <summary>
/// Приёмник эфира Art-Net: слушает UDP-порт, считает пакеты по отправителям (ArtDmx, ArtPoll,
/// ArtPollReply, прочее), запоминает вселенные ArtDmx и имена узлов из ArtPollReply; умеет
/// спросить узлы ArtPoll'ом. Адрес опроса — настройка <see cref="PollAddressVariable"/>
/// (по умолчанию широковещательный).
/// </summary>
public sealed class ArtNetListener : IDisposable
{
    public const int DefaultPort = 6454;

    /// <summary>Переменная окружения с адресом, куда уходит ArtPoll (по умолчанию 255.255.255.255).</summary>
    public const string PollAddressVariable = "LS_ARTNET_POLL_ADDRESS";

    public const ushort OpPoll = 0x2000, OpPollReply = 0x2100, OpDmx = 0x5000, OpAddress = 0x6000;

    private static readonly byte[] Id = "Art-Net\0"u8.ToArray();

    private readonly IPAddress _bind;
    private readonly bool _shared;
    private readonly Dictionary<string, Sender> _senders = new();
    private readonly HashSet<string> _self;
    private SharedUdpPort.Membership? _udp;

    public ArtNetListener(int port) : this(port, null, false) { }

    /// <param name="port">UDP-порт Art-Net.</param>
    /// <param name="bind">Адрес, на котором слушать; null — все.</param>
    /// <param name="shared">Порт делится с другими программами (SO_REUSEADDR): наблюдатель не должен отнимать его у движка.</param>
    public ArtNetListener(int port, IPAddress? bind, bool shared)
    {
        Port = port;
        _bind = bind ?? IPAddress.Any;
        _shared = shared;
        _self = LocalIPv4().ToHashSet();
    }

    public int Port { get; }

    /// <summary>Присоединяется к сокету порта в процессе (<see cref="SharedUdpPort"/>): все приёмники программы видят каждый пакет.</summary>
    public void Start()
    {
        if (_udp is not null) return;
        _udp = SharedUdpPort.Join(new IPEndPoint(_bind, Port), _shared,
            r => Observe(r.RemoteEndPoint.Address.ToString(), r.Buffer, DateTime.Now, Environment.TickCount64));
    }

    public void Stop()
    {
        _udp?.Dispose();
        _udp = null;
    }

    public void Dispose() => Stop();

    /// <summary>Адрес опроса из настройки; не задан — широковещательный.</summary>
    public static IPAddress PollAddress()
        => IPAddress.TryParse(Environment.GetEnvironmentVariable(PollAddressVariable), out var ip) ? ip : IPAddress.Broadcast;

    /// <summary>Спрашивает узлы ArtPoll'ом — по адресу опроса.</summary>
    public void SendArtPoll() => SendArtPoll(new IPEndPoint(PollAddress(), Port));

    /// <summary>ArtPoll одному адресу (устройству проекта).</summary>
    public void SendArtPoll(IPEndPoint target)
    {
        var udp = _udp ?? throw new InvalidOperationException("приёмник не запущен");
        udp.Send(ArtPollPacket(), target);
    }

    /// <summary>Пакет ArtPoll: заголовок, код операции, версия протокола 14, флаги и приоритет — нули.</summary>
    public static byte[] ArtPollPacket()
    {
        var p = new byte[14];
        Id.CopyTo(p, 0);
        p[8] = (byte)(OpPoll & 0xFF);
        p[9] = OpPoll >> 8;
        p[11] = 14;
        return p;
    }

    /// <summary>IPv4-адреса этой машины на работающих интерфейсах (без петли).</summary>
    public static IReadOnlyList<string> LocalIPv4()
    {
        var list = new List<string>();
        try
        {
            foreach (var nic in NetworkInterface.GetAllNetworkInterfaces())
            {
                if (nic.OperationalStatus != OperationalStatus.Up || nic.NetworkInterfaceType == NetworkInterfaceType.Loopback) continue;
                foreach (var u in nic.GetIPProperties().UnicastAddresses)
                    if (u.Address.AddressFamily == AddressFamily.InterNetwork) list.Add(u.Address.ToString());
            }
        }
        catch (Exception) { }
        return list;
    }

    /// <summary>Отправители, замеченные с запуска; объекты живые — приёмник дописывает их, пока работает.</summary>
    public IEnumerable<Sender> Snapshot()
    {
        lock (_senders) return _senders.Values.ToArray();
    }

    /// <summary>Учитывает один датаграм от <paramref name="address"/>.</summary>
    internal void Observe(string address, byte[] packet, DateTime nowLocal, long nowMs)
    {
        Sender s;
        lock (_senders)
        {
            if (!_senders.TryGetValue(address, out s!))
                _senders[address] = s = new Sender(address, _self.Contains(address), nowLocal);
        }
        s.Count(packet, nowLocal, nowMs);
    }

    /// <summary>Один отправитель эфира и всё, что о нём известно.</summary>
    public sealed class Sender
    {
        private const int Buckets = 64;
        private readonly long[] _bucketSecond = new long[Buckets];
        private readonly int[] _bucketCount = new int[Buckets];

        public Sender(string address, bool self, DateTime first)
        {
            Address = address;
            Self = self;
            First = first;
            Last = first;
        }

        public string Address { get; }
        /// <summary>Адрес — один из адресов этой машины.</summary>
        public bool Self { get; }
        public long Packets { get; private set; }
        public long Dmx { get; private set; }
        public long Polls { get; private set; }
        public long PollReplies { get; private set; }
        public long Other { get; private set; }
        /// <summary>Вселенные ArtDmx, 15-битный port-address (0-based). Читать под lock на самом наборе.</summary>
        public HashSet<int> Universes { get; } = new();
        public string ShortName { get; private set; } = "";
        public string LongName { get; private set; } = "";
        public string NodeReport { get; private set; } = "";
        /// <summary>MAC из ArtPollReply; не отвечал — пусто.</summary>
        public string Mac { get; private set; } = "";
        /// <summary>Версия прошивки из ArtPollReply; не отвечал — пусто.</summary>
        public string Firmware { get; private set; } = "";
        /// <summary>Первый и последний пакет, местное время.</summary>
        public DateTime First { get; }
        public DateTime Last { get; private set; }

        /// <summary>Пакетов в секунду за последние <paramref name="windowMs"/> мс (по секундным корзинам, до 60 с).</summary>
        public double PacketsPerSecond(long nowMs, long windowMs)
        {
            var seconds = Math.Clamp(windowMs / 1000, 1, Buckets - 4);
            var now = nowMs / 1000;
            long sum = 0;
            lock (_bucketCount)
                for (var i = 0; i < Buckets; i++)
                    if (_bucketSecond[i] > now - seconds && _bucketSecond[i] <= now) sum += _bucketCount[i];
            return sum / (double)seconds;
        }

        internal void Count(byte[] p, DateTime nowLocal, long nowMs)
        {
            var second = nowMs / 1000;
            lock (_bucketCount)
            {
                var b = (int)(second % Buckets);
                if (_bucketSecond[b] != second) { _bucketSecond[b] = second; _bucketCount[b] = 0; }
                _bucketCount[b]++;
                Packets++;
                Last = nowLocal;

                var op = p.Length >= 10 && p.AsSpan(0, 8).SequenceEqual(Id) ? (ushort)(p[8] | p[9] << 8) : (ushort)0;
                switch (op)
                {
                    case OpDmx when p.Length >= 18:
                        Dmx++;
                        lock (Universes) Universes.Add((p[15] & 0x7F) << 8 | p[14]);
                        break;
                    case OpPoll:
                        Polls++;
                        break;
                    case OpPollReply when p.Length >= 172:
                        PollReplies++;
                        ShortName = Text(p, 26, 18);
                        LongName = Text(p, 44, 64);
                        NodeReport = Text(p, 108, 64);
                        Firmware = $"{p[16]}.{p[17]}";
                        if (p.Length >= 207) Mac = Convert.ToHexString(p, 201, 6);
                        break;
                    default:
                        Other++;
                        break;
                }
            }
        }

        private static string Text(byte[] p, int offset, int length)
        {
            var end = Array.IndexOf(p, (byte)0, offset, length);
            return Encoding.ASCII.GetString(p, offset, (end < 0 ? offset + length : end) - offset).Trim();
        }
    }
}
