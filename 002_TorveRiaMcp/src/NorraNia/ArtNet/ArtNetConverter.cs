/*
 * Holds one Art-Net/sACN output node's settings (address, UDP port, universes, protocol and its
 * physical ports), saves them as attributes of an XML element and reads them back. Cloning reuses
 * that round trip, so only what SaveToXml writes carries over to a copy. SubnetWarning checks the
 * unicast address against the IPv4 subnets of the sending network card. GetArtNetPacket builds an
 * ArtDmx packet for the start universe. ArtNodeOutSacn adds up the universes that the current
 * project's converters would send.
 */
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Xml;
using Prism.Mvvm;
using TorveRia.Common;
using TorveRia.Common.Enums;
using TorveRia.Common.Interfaces;

namespace NorraNia.ArtNet
{
    /// <summary>
    /// An Art-Net/sACN converter (node out): its address, protocol, start universe, universes per
    /// port and ports. Sending frames is the engine's; Start/Stop only switch the run state here.
    /// </summary>
    public partial class ArtNetConverter : BindableBase, IArtNetConverter
    {
        private string _header = "Converter";
        private bool _visible = true;

        public ArtNetConverter(int portCount = 1)
        {
            // Ports are named "1", "2", … in invariant culture; a portCount of 0 gives no ports,
            // which is what CloneConverter passes.
            for (int i = 0; i < portCount; i++) PortList.Add(new ArtNetPhysicalPort(this) { ShortName = (i + 1).ToString(CultureInfo.InvariantCulture) });
        }

        public Guid Uid { get; set; } = Guid.NewGuid();

        public string Header
        {
            get => _header;
            // Null becomes empty, so Header is never null; SetProperty raises a change notice only
            // when the value differs.
            set => SetProperty(ref _header, value ?? string.Empty);
        }

        public string Mac { get; set; } = string.Empty;

        public TorveRiaConverterModel ConverterModel { get; set; } = TorveRiaConverterModel.Custom;

        public bool SendFullFrames { get; set; }

        public int StartUniverse { get; set; } = 1;

        /// <summary>Universes per port.</summary>
        public int UniverseCount { get; set; } = 1;

        public EthernetProtocol EthernetProtocol { get; set; } = EthernetProtocol.ArtNet;

        public ArtNetControllerTypePort ArtNetControllerTypePort { get; set; } = ArtNetControllerTypePort.DMX;

        public int MaxPortCount { get; set; } = 256;

        public int Delay { get; set; }

        public bool SendEmptyPorts { get; set; }

        public int Oem { get; set; }

        public int EstaManufacturerCode { get; set; }

        public bool Blackout { get; set; }

        public FastObservableCollection<IPhysicalPort> PortList { get; set; } = new FastObservableCollection<IPhysicalPort>();

        public int SendShardIndex { get; set; }

        public PhysicalAddress PhysicalAddress { get; set; } = PhysicalAddress.None;

        public IPAddress IPBroadcast { get; set; } = IPAddress.Broadcast;

        public IPAddress IPUnicast { get; set; } = IPAddress.Loopback;

        public int Port { get; set; } = 6454;

        public ArtNetInSendReceiveType BroadcastMode { get; set; } = ArtNetInSendReceiveType.Unicast;

        public bool UseCustomNetworkInterface { get; set; }

        public DeviceTypeCode DeviceType => DeviceTypeCode.ArtNetNodeOut;

        public RunStatus Status { get; private set; } = RunStatus.Stopped;

        public bool Visible
        {
            get => _visible;
            set => SetProperty(ref _visible, value);
        }

        /// <summary>
        /// Non-empty when <see cref="IPUnicast"/> is outside every IPv4 subnet of the card the converter sends on:
        /// its own card when it has one, else the engine's.
        /// </summary>
        public string SubnetWarning
        {
            get
            {
                // The converter's own card is used when UseCustomNetworkInterface is set,
                // otherwise the engine's default card; a null engine gives a null MAC and so no
                // warning.
                PhysicalAddress mac = UseCustomNetworkInterface ? PhysicalAddress : LSEngine.Instance?.ArtNetEngine?.DefaultPhysicalAddress;
                // No warning is given for a missing MAC, a missing or non-IPv4 unicast address, or
                // 0.0.0.0.
                if (mac == null || IPUnicast == null || IPUnicast.AddressFamily != System.Net.Sockets.AddressFamily.InterNetwork || IPUnicast.Equals(IPAddress.Any))
                    return string.Empty;
                // The card is found by MAC among all interfaces; with no match, nic and cards stay
                // null and the warning is empty.
                NetworkInterface nic = NetworkInterface.GetAllNetworkInterfaces().FirstOrDefault(n => n.GetPhysicalAddress().Equals(mac));
                List<UnicastIPAddressInformation> cards = nic?.GetIPProperties().UnicastAddresses
                    .Where(u => u.Address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork).ToList();
                if (cards == null || cards.Count == 0) return string.Empty;
                byte[] ip = IPUnicast.GetAddressBytes();
                bool Inside(UnicastIPAddressInformation card)
                {
                    byte[] own = card.Address.GetAddressBytes();
                    return Enumerable.Range(0, card.PrefixLength).All(bit => ((ip[bit / 8] ^ own[bit / 8]) & (0x80 >> (bit % 8))) == 0);
                }
                // Lying inside the subnet of any one IPv4 address of the card is enough.
                if (cards.Any(Inside)) return string.Empty;
                return $"{IPUnicast} is outside the subnet of {nic.Name} ({string.Join(", ", cards.Select(c => $"{c.Address}/{c.PrefixLength}"))})";
            }
        }

        /// <summary>Gives the converter the given number of ports (new ones at the end, removed ones from the end).</summary>
        public void SetPortCount(int count)
        {
            while (PortList.Count > count) PortList.Remove(PortList[^1]);
            while (PortList.Count < count) PortList.Add(new ArtNetPhysicalPort(this) { ShortName = (PortList.Count + 1).ToString(CultureInfo.InvariantCulture) });
        }

        public void Start() => Status = RunStatus.Running;

        public void Stop() => Status = RunStatus.Stopped;

        /// <summary>
        /// Ends in Running whatever the status was before.
        /// </summary>
        public void Restart()
        {
            Stop();
            Start();
        }

        public void Send()
        {
        }

        /// <summary>
        /// An ArtDmx packet of the converter's first universe: "Art-Net" id, OpDmx, protocol 14, sequence,
        /// universe, length and the data (artNetPort is the UDP port it goes to, not part of the packet).
        /// </summary>
        public byte[] GetArtNetPacket(byte[] universeData, int artNetPort, byte sequence, int universeCount)
        {
            // Data longer than 512 bytes (one DMX universe) is cut, and null data gives a
            // header-only packet. With 512 bytes the packet is 18 + 512 = 530 bytes.
            int length = Math.Min(512, universeData?.Length ?? 0);
            byte[] packet = new byte[18 + length];
            // The 7 ASCII bytes fill 0–6; byte 7 stays zero from the new array and ends the id.
            System.Text.Encoding.ASCII.GetBytes("Art-Net").CopyTo(packet, 0);
            // OpDmx 0x5000 goes low byte first: 0x00, then 0x50.
            packet[8] = 0x00;
            packet[9] = 0x50;
            // Protocol version is big-endian: byte 10 stays 0, byte 11 is 14. Byte 13 (physical)
            // also stays 0.
            packet[11] = 14;
            packet[12] = sequence;
            // The universe is little-endian with 15 bits. StartUniverse 300 (0x12C) gives 0x2C in
            // byte 14 and 0x01 in byte 15.
            packet[14] = (byte)(StartUniverse & 0xFF);
            packet[15] = (byte)((StartUniverse >> 8) & 0x7F);
            // Length is big-endian: 512 gives 0x02 then 0x00.
            packet[16] = (byte)(length >> 8);
            packet[17] = (byte)length;
            if (length > 0) Array.Copy(universeData, 0, packet, 18, length);
            return packet;
        }

        public bool SendCommand(string macroText, byte selectedKey, byte selectedSubKey, int oem) => false;

        IArtNetConverter IArtNetConverter.Clone() => CloneConverter();

        public virtual ArtNetConverter CloneConverter()
        {
            // Creates the same runtime type through its int constructor with 0 ports, so a
            // subclass needs such a constructor. The ports then come only from the XML.
            ArtNetConverter copy = (ArtNetConverter)Activator.CreateInstance(GetType(), 0);
            XmlDocument doc = new XmlDocument();
            XmlElement node = doc.CreateElement("converter");
            // Properties not written by SaveToXml (SendFullFrames, Delay, Oem, Blackout,
            // MaxPortCount, ArtNetControllerTypePort, SendShardIndex) keep their defaults in the
            // copy.
            SaveToXml(doc, node);
            copy.LoadFromXml(doc, node);
            // A fresh Uid keeps the copy distinct from the source, whose uid it just loaded.
            copy.Uid = Guid.NewGuid();
            return copy;
        }

        public void SaveToXml(XmlDocument document, XmlNode artNodeOutNode)
        {
            XmlElement e = (XmlElement)artNodeOutNode;
            e.SetAttribute("uid", Uid.ToString("N"));
            e.SetAttribute("header", Header);
            // LoadFromXml does not read this flag; the object's type is set by whoever creates it.
            e.SetAttribute("internal", this is ArtNetConverterInternal ? "1" : "0");
            e.SetAttribute("model", ((int)ConverterModel).ToString(CultureInfo.InvariantCulture));
            e.SetAttribute("ip", IPUnicast?.ToString() ?? string.Empty);
            e.SetAttribute("udp", Port.ToString(CultureInfo.InvariantCulture));
            e.SetAttribute("start", StartUniverse.ToString(CultureInfo.InvariantCulture));
            e.SetAttribute("universes", UniverseCount.ToString(CultureInfo.InvariantCulture));
            e.SetAttribute("protocol", ((int)EthernetProtocol).ToString(CultureInfo.InvariantCulture));
            e.SetAttribute("broadcast", BroadcastMode == ArtNetInSendReceiveType.Broadcast ? "1" : "0");
            e.SetAttribute("visible", Visible ? "1" : "0");
            e.SetAttribute("empty", SendEmptyPorts ? "1" : "0");
            e.SetAttribute("esta", EstaManufacturerCode.ToString(CultureInfo.InvariantCulture));
            e.SetAttribute("customnic", UseCustomNetworkInterface ? "1" : "0");
            e.SetAttribute("nic", PhysicalAddress?.ToString() ?? string.Empty);
            e.SetAttribute("mac", Mac ?? string.Empty);
            // Each port writes its own child under this element; LoadFromXml reads them back from
            // children named "port".
            foreach (IPhysicalPort port in PortList) port.SaveToXml(document, e);
        }

        public void LoadFromXml(XmlDocument document, XmlNode xmlNode)
        {
            XmlElement e = (XmlElement)xmlNode;
            // A missing or unparsable attribute yields the given default, so old or partial
            // elements still load.
            static int I(XmlElement x, string n, int d) => int.TryParse(x.GetAttribute(n), NumberStyles.Integer, CultureInfo.InvariantCulture, out int v) ? v : d;
            if (Guid.TryParse(e.GetAttribute("uid"), out Guid uid)) Uid = uid;
            Header = e.GetAttribute("header");
            // A missing model or protocol attribute casts 0 to the enum.
            ConverterModel = (TorveRiaConverterModel)I(e, "model", 0);
            // A missing or bad address falls back to Loopback, the same as a new converter.
            IPUnicast = IPAddress.TryParse(e.GetAttribute("ip"), out IPAddress ip) ? ip : IPAddress.Loopback;
            Port = I(e, "udp", 6454);
            StartUniverse = I(e, "start", 1);
            UniverseCount = I(e, "universes", 1);
            EthernetProtocol = (EthernetProtocol)I(e, "protocol", 0);
            BroadcastMode = e.GetAttribute("broadcast") == "1" ? ArtNetInSendReceiveType.Broadcast : ArtNetInSendReceiveType.Unicast;
            // Visible stays on unless saved as "0"; the other flags are on only when saved as "1".
            Visible = e.GetAttribute("visible") != "0";
            SendEmptyPorts = e.GetAttribute("empty") == "1";
            EstaManufacturerCode = I(e, "esta", 0);
            UseCustomNetworkInterface = e.GetAttribute("customnic") == "1";
            string nic = e.GetAttribute("nic");
            // An empty value gives PhysicalAddress.None; non-empty text goes to
            // PhysicalAddress.Parse, which throws on a malformed value.
            PhysicalAddress = string.IsNullOrEmpty(nic) ? PhysicalAddress.None : PhysicalAddress.Parse(nic);
            Mac = e.GetAttribute("mac");
            // Existing ports are dropped, so after loading the port count equals the number of
            // saved port elements.
            PortList.Clear();
            foreach (XmlElement p in e.SelectNodes("port").OfType<XmlElement>())
            {
                ArtNetPhysicalPort port = new ArtNetPhysicalPort(this);
                PortList.Add(port);
                port.LoadFromXml(document, p);
            }
        }

        /// <summary>
        /// Disposing only sets the status back to Stopped.
        /// </summary>
        public void Dispose() => Stop();

        public override string ToString() => Header;
    }

    /// <summary>The converter built into a TorveRia player (used when the player's UseInternalConverter is on).</summary>
    public partial class ArtNetConverterInternal : ArtNetConverter
    {
        public ArtNetConverterInternal(int portCount = 1) : base(portCount)
        {
            // LoadFromXml overwrites this name with the saved header.
            Header = "Internal";
        }
    }

    /// <summary>Universes sent over Art-Net/sACN by the project's converters.</summary>
    public static class ArtNodeOutSacn
    {
        /// <summary>Universes of all ports (Dmx mode) of the current project's active converters.</summary>
        public static int GetTotalUniverses()
        {
            // A missing container, project or Art-Net data gives a total of 0.
            ICurrentLsProjectService svc = Prism.Ioc.ContainerLocator.Container?.Resolve(typeof(ICurrentLsProjectService)) as ICurrentLsProjectService;
            IArtNetProjectData data = svc?.CurrentProject?.ArtNetProjectData;
            if (data == null) return 0;
            int total = 0;
            // An internal converter counts only when its player has UseInternalConverter on; null
            // entries are skipped.
            foreach (IBaseTorveRiaPlayer player in data.TorveRiaPlayerCollection)
                foreach (IArtNetConverter c in player.ArtNodeOutList)
                    if (c != null && (c is not ArtNetConverterInternal || player.UseInternalConverter))
                        total += Count(c);
            foreach (IArtNetConverter c in data.StandaloneConverters) total += Count(c);
            return total;
        }

        /// <summary>
        /// Dmx-mode ports times universes per port, with at least 1 per port. 4 ports with 3 in Dmx
        /// mode and UniverseCount 2 give 6; with UniverseCount 0 they give 3. A null PortList gives
        /// 0.
        /// </summary>
        private static int Count(IArtNetConverter c) =>
            c.PortList?.Count(p => p.PortMode == PhysicalPortMode.Dmx) * Math.Max(1, c.UniverseCount) ?? 0;
    }
}
