/*
 * Keeps a player box's settings and the converters it outputs to, and saves and loads the
 * project's device tree as XML. ArtNetProjectData holds the players and the standalone converters.
 * On save it writes one "artnet" node under the document root, each player as a "player" child
 * element and each standalone converter as a "converter" child element. On load it clears both
 * lists and rebuilds them from that node. It then puts an already loaded patch back onto the new
 * ports, but only when this object belongs to the current project. NetworkDevice takes a snapshot
 * of one network card's identity and state when it is built.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Xml;
using TorveRia.Common.Enums;
using TorveRia.Common.Interfaces;

namespace NorraNia.ArtNet
{
    /// <summary>
    /// A TorveRia player box in the project: its address, login, model and the converters it
    /// outputs to (its built-in converter first). Talking to the box is the device's; here the
    /// player keeps its settings only.
    /// </summary>
    public partial class TorveRiaPlayer : IBaseTorveRiaPlayer, INamedObject
    {
        /// <summary>
        /// Identity written as the "uid" attribute; a load keeps the current value when that
        /// attribute is missing or cannot be parsed.
        /// </summary>
        public Guid Uid { get; set; } = Guid.NewGuid();

        /// <summary>
        /// Entries may be null: Start, Stop and AllConverters all skip null entries.
        /// </summary>
        public ObservableCollection<IArtNetConverter> ArtNodeOutList { get; } = new ObservableCollection<IArtNetConverter>();

        /// <summary>
        /// Loopback on port 80 until the settings or a load give a real address.
        /// </summary>
        public IPEndPoint IpEndPoint { get; set; } = new IPEndPoint(IPAddress.Loopback, 80);

        public string Username { get; set; } = string.Empty;

        public string Password { get; set; } = string.Empty;

        public bool HTTPS { get; set; }

        public int HTTPPORT { get; set; } = 80;

        public int HTTPSPORT { get; set; } = 443;

        public bool UseInternalConverter { get; set; } = true;

        public string Header { get; set; } = "TorveRia Player";

        public TorveRiaPlayerVersion PlayerVersion { get; set; } = TorveRiaPlayerVersion.V2;

        /// <summary>Ports of the built-in converter of the model.</summary>
        public int ModelPortCount => PlayerVersion == TorveRiaPlayerVersion.V1 ? 4 : 8;

        public string BoundMac { get; set; } = string.Empty;

        public bool IsOpen { get; set; }

        public void Remove(IArtNetConverter artNodeOut) => ArtNodeOutList.Remove(artNodeOut);

        public void AddItem(IArtNetConverter artNodeOut) => ArtNodeOutList.Add(artNodeOut);

        /// <summary>
        /// Null entries in the list are skipped, so a list with gaps does not throw.
        /// </summary>
        public void Stop()
        {
            foreach (IArtNetConverter c in ArtNodeOutList) c?.Stop();
        }

        public void Start()
        {
            foreach (IArtNetConverter c in ArtNodeOutList) c?.Start();
        }

        /// <summary>
        /// Disposing a player only stops its converters; the list itself stays as it is.
        /// </summary>
        public void Dispose() => Stop();

        /// <summary>
        /// Writes onto the element the caller made (the project writes a "player" element); a node
        /// that is not an XmlElement throws on the cast. A null endpoint is saved as an empty "ip"
        /// and port "0". Each converter goes into its own "converter" child, in list order, and
        /// writes its own attributes there.
        /// </summary>
        public void SaveToXml(XmlDocument document, XmlNode node)
        {
            XmlElement e = (XmlElement)node;
            e.SetAttribute("uid", Uid.ToString("N"));
            e.SetAttribute("header", Header);
            e.SetAttribute("ip", IpEndPoint?.Address?.ToString() ?? string.Empty);
            e.SetAttribute("port", (IpEndPoint?.Port ?? 0).ToString(CultureInfo.InvariantCulture));
            e.SetAttribute("user", Username ?? string.Empty);
            e.SetAttribute("password", Password ?? string.Empty);
            e.SetAttribute("https", HTTPS ? "1" : "0");
            e.SetAttribute("httpport", HTTPPORT.ToString(CultureInfo.InvariantCulture));
            e.SetAttribute("httpsport", HTTPSPORT.ToString(CultureInfo.InvariantCulture));
            e.SetAttribute("internal", UseInternalConverter ? "1" : "0");
            e.SetAttribute("version", ((int)PlayerVersion).ToString(CultureInfo.InvariantCulture));
            e.SetAttribute("mac", BoundMac ?? string.Empty);
            foreach (IArtNetConverter c in ArtNodeOutList)
            {
                XmlElement ce = document.CreateElement("converter");
                c.SaveToXml(document, ce);
                e.AppendChild(ce);
            }
        }

        /// <summary>
        /// Fields that are missing or cannot be parsed fall back to defaults: ip loopback, port 80,
        /// httpport 80, httpsport 443, version the enum value 1. "https" is true only for "1",
        /// while "internal" is true unless it is exactly "0", so a missing "internal" attribute
        /// means the built-in converter is used. A missing "header", "user", "password" or "mac"
        /// becomes an empty string.
        /// </summary>
        public void LoadFromXml(XmlDocument document, XmlNode node)
        {
            XmlElement e = (XmlElement)node;
            if (Guid.TryParse(e.GetAttribute("uid"), out Guid uid)) Uid = uid;
            Header = e.GetAttribute("header");
            IPAddress ip = IPAddress.TryParse(e.GetAttribute("ip"), out IPAddress a) ? a : IPAddress.Loopback;
            IpEndPoint = new IPEndPoint(ip, int.TryParse(e.GetAttribute("port"), out int p) ? p : 80);
            Username = e.GetAttribute("user");
            Password = e.GetAttribute("password");
            HTTPS = e.GetAttribute("https") == "1";
            HTTPPORT = int.TryParse(e.GetAttribute("httpport"), out int hp) ? hp : 80;
            HTTPSPORT = int.TryParse(e.GetAttribute("httpsport"), out int hsp) ? hsp : 443;
            UseInternalConverter = e.GetAttribute("internal") != "0";
            PlayerVersion = (TorveRiaPlayerVersion)(int.TryParse(e.GetAttribute("version"), out int v) ? v : 1);
            BoundMac = e.GetAttribute("mac");
            // A load replaces the outputs rather than adding to them.
            ArtNodeOutList.Clear();
            // Only direct "converter" children are read, in document order, so the saved order
            // returns and the built-in converter stays first.
            foreach (XmlElement ce in e.SelectNodes("converter").OfType<XmlElement>())
            {
                // Which class is built depends on the converter element's own "internal"
                // attribute; both are created with 0 and then filled from the XML.
                ArtNetConverter c = ce.GetAttribute("internal") == "1" ? new ArtNetConverterInternal(0) : new ArtNetConverter(0);
                c.LoadFromXml(document, ce);
                ArtNodeOutList.Add(c);
            }
        }

        /// <summary>
        /// Lists and trees that show players display the header.
        /// </summary>
        public override string ToString() => Header;
    }

    /// <summary>The project's devices: players (with their converters) and standalone converters; XML node "artnet".</summary>
    public partial class ArtNetProjectData : IArtNetProjectData
    {
        /// <summary>
        /// Name of the child of the document root that holds the whole device tree.
        /// </summary>
        public const string NodeName = "artnet";

        private readonly ObservableCollection<IBaseTorveRiaPlayer> _players = new ObservableCollection<IBaseTorveRiaPlayer>();
        private readonly List<IArtNetConverter> _standalone = new List<IArtNetConverter>();

        /// <summary>
        /// Exposed only as a sequence, so changes go through Add, Insert, Remove and Clear.
        /// </summary>
        public IEnumerable<IBaseTorveRiaPlayer> TorveRiaPlayerCollection => _players;

        public IEnumerable<IArtNetConverter> StandaloneConverters => _standalone;

        public bool ArtSyncEnable { get; set; }

        public PhysicalAddress DefaultPhysicalAddress { get; set; } = PhysicalAddress.None;

        public void Add(IBaseTorveRiaPlayer player) => _players.Add(player);

        /// <summary>
        /// The index is clamped, so an undo index that is now out of range still inserts. With 3
        /// players, 7 puts the player at the end (3), and -1 puts it at the front.
        /// </summary>
        public void Insert(int index, IBaseTorveRiaPlayer player) => _players.Insert(Math.Clamp(index, 0, _players.Count), player);

        public void Remove(IBaseTorveRiaPlayer playerVmTorveRiaPlayer) => _players.Remove(playerVmTorveRiaPlayer);

        public void Clear() => _players.Clear();

        public void AddStandaloneConverter(IArtNetConverter converter) => _standalone.Add(converter);

        public void InsertStandaloneConverter(int index, IArtNetConverter converter) => _standalone.Insert(Math.Clamp(index, 0, _standalone.Count), converter);

        public void RemoveStandaloneConverter(IArtNetConverter converter) => _standalone.Remove(converter);

        public int IndexOfStandaloneConverter(IArtNetConverter converter) => _standalone.IndexOf(converter);

        public void ClearStandaloneConverters() => _standalone.Clear();

        /// <summary>
        /// Standalone converters come first, then each player's converters in player order. Nulls
        /// are dropped, and the result is a new list, so changing the collections later does not
        /// affect it.
        /// </summary>
        public IEnumerable<IArtNetConverter> AllConverters() =>
            _standalone.Concat(_players.SelectMany(p => p.ArtNodeOutList)).Where(c => c != null).ToList();

        public void SaveToXml(XmlDocument document)
        {
            // Uses the existing root, or creates a "project" root on an empty document.
            XmlElement root = document.DocumentElement ?? (XmlElement)document.AppendChild(document.CreateElement("project"));
            // Any earlier "artnet" node is taken out first, so saving the same document again
            // replaces the device tree instead of adding a second one.
            if (root.SelectSingleNode(NodeName) is XmlNode old) root.RemoveChild(old);
            XmlElement node = document.CreateElement(NodeName);
            node.SetAttribute("sync", ArtSyncEnable ? "1" : "0");
            node.SetAttribute("nic", DefaultPhysicalAddress?.ToString() ?? string.Empty);
            foreach (IBaseTorveRiaPlayer p in _players)
            {
                XmlElement pe = document.CreateElement("player");
                p.SaveToXml(document, pe);
                node.AppendChild(pe);
            }
            foreach (IArtNetConverter c in _standalone)
            {
                XmlElement ce = document.CreateElement("converter");
                c.SaveToXml(document, ce);
                node.AppendChild(ce);
            }
            root.AppendChild(node);
        }

        public void LoadFromXml(XmlDocument document)
        {
            // Both lists are emptied before the node is looked up. A document without an "artnet"
            // node therefore leaves no players or converters, although the sync and network card
            // settings keep their current values.
            Clear();
            ClearStandaloneConverters();
            if (document.DocumentElement?.SelectSingleNode(NodeName) is not XmlElement node) return;
            ArtSyncEnable = node.GetAttribute("sync") == "1";
            string nic = node.GetAttribute("nic");
            // An empty "nic" means no default card; a non-empty value that PhysicalAddress.Parse
            // cannot read throws.
            DefaultPhysicalAddress = string.IsNullOrEmpty(nic) ? PhysicalAddress.None : PhysicalAddress.Parse(nic);
            foreach (XmlElement pe in node.SelectNodes("player").OfType<XmlElement>())
            {
                TorveRiaPlayer p = new TorveRiaPlayer();
                p.LoadFromXml(document, pe);
                _players.Add(p);
            }
            foreach (XmlElement ce in node.SelectNodes("converter").OfType<XmlElement>())
            {
                // Root-level converters are always built as plain ArtNetConverter, unlike a
                // player's list, which checks the "internal" attribute.
                ArtNetConverter c = new ArtNetConverter(0);
                c.LoadFromXml(document, ce);
                _standalone.Add(c);
            }
            // A patch read before the devices is put on its ports now.
            ILSProject project = (Prism.Ioc.ContainerLocator.Container?.Resolve(typeof(ICurrentLsProjectService)) as ICurrentLsProjectService)?.CurrentProject;
            // The ports are linked only when this object is the current project's device data and
            // its patch is a PatchManager. A missing container or project skips the linking.
            if (ReferenceEquals(project?.ArtNetProjectData, this) && project.Patch is Patch.PatchManager patch) patch.LinkPorts(document, this);
        }

        public void Dispose()
        {
            // Players stop their converters when disposed, and each standalone converter is
            // disposed directly.
            foreach (IBaseTorveRiaPlayer p in _players) p.Dispose();
            foreach (IArtNetConverter c in _standalone) c.Dispose();
        }
    }

    /// <summary>A network card of this machine (as the Art-Net engine lists them).</summary>
    public partial class NetworkDevice : Prism.Mvvm.BindableBase, INetworkDevice
    {
        /// <summary>
        /// Takes a snapshot when built: the first IPv4 unicast address (IPAddress.None if the card
        /// has none), and link up only when the status is exactly Up. Later changes to the card are
        /// not reflected.
        /// </summary>
        public NetworkDevice(NetworkInterface nic)
        {
            PhysicalAddress = nic.GetPhysicalAddress();
            IPAddr = nic.GetIPProperties().UnicastAddresses.Select(a => a.Address)
                .FirstOrDefault(a => a.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork) ?? IPAddress.None;
            Name = nic.Name;
            Info = nic.Description;
            IsLinkUp = nic.OperationalStatus == OperationalStatus.Up;
        }

        public PhysicalAddress PhysicalAddress { get; }

        public IPAddress IPAddr { get; }

        public string Name { get; }

        public string Info { get; }

        public bool IsLinkUp { get; }
    }
}
