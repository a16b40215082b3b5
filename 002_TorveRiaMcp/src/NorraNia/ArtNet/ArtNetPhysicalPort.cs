using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Xml;
using TorveRia.Common;
using TorveRia.Common.Enums;
using TorveRia.Common.Interfaces;

namespace NorraNia.ArtNet
{
    /// <summary>
    /// One output port of an Art-Net/sACN converter: its universes follow from the converter's start
    /// universe and universes per port (or a player's built-in converter's override), and it holds
    /// the fixtures patched to it in output order.
    /// </summary>
    public partial class ArtNetPhysicalPort : IPhysicalPort
    {
        private readonly ArtNetConverter _converter;

        public ArtNetPhysicalPort(ArtNetConverter converter)
        {
            _converter = converter;
        }

        public IDevice Device => _converter;

        public IndexedSet<IBaseFixturePatchElement> FixturesList { get; set; } = new IndexedSet<IBaseFixturePatchElement>();

        /// <summary>Universe of this port set by hand (a player's built-in converter only); null follows the converter.</summary>
        public int? UniverseOverride { get; set; }

        public int Index => _converter.PortList.IndexOf(this);

        public int StartUniverse1 => UniverseOverride ?? _converter.StartUniverse + Math.Max(0, Index) * Math.Max(1, _converter.UniverseCount);

        public int LastUniverse1 => StartUniverse1 + Math.Max(1, _converter.UniverseCount) - 1;

        public AddressUniverse LastAddress
        {
            get
            {
                AddressUniverse last = new AddressUniverse(0, StartUniverse1);
                foreach (IBaseFixturePatchElement el in FixturesList)
                    if (el.LastAddress > last) last = el.LastAddress;
                return last;
            }
        }

        public AddressUniverse NextAddress => LastAddress.Address == 0 ? new AddressUniverse(1, StartUniverse1) : LastAddress + 1;

        public bool Visible { get; set; } = true;

        public string ShortName { get; set; } = string.Empty;

        public PhysicalPortMode PortMode { get; set; } = PhysicalPortMode.Dmx;

        // DMX frames are the engine's (a stand-in here): a port hands no frame data out.
        public IPortData GetData(ArtNetControllerTypePort artNetControllerTypePort) => null;

        public IPortDataWithFixtures GetDataWithFixtures() => null;

        public void Add(IBaseFixturePatchElement basePatchElement)
        {
            if (!FixturesList.Contains(basePatchElement)) FixturesList.Add(basePatchElement);
            basePatchElement.Port = this;
        }

        /// <summary>Fixtures whose footprint lies outside the port's universes.</summary>
        public IEnumerable<IBaseFixturePatchElement> GetFixtureErrors() =>
            FixturesList.Where(el => el.StartUniverse < StartUniverse1 || el.LastAddress.Universe > LastUniverse1).ToList();

        public AddressUniverse GetLastAddress(int index)
        {
            AddressUniverse last = new AddressUniverse(0, StartUniverse1);
            for (int i = 0; i < index && i < FixturesList.Count; i++)
                if (FixturesList[i].LastAddress > last) last = FixturesList[i].LastAddress;
            return last;
        }

        public void SaveToXml(XmlDocument document, XmlNode node)
        {
            XmlElement e = document.CreateElement("port");
            e.SetAttribute("name", ShortName);
            e.SetAttribute("mode", ((int)PortMode).ToString(CultureInfo.InvariantCulture));
            e.SetAttribute("visible", Visible ? "1" : "0");
            if (UniverseOverride is int u) e.SetAttribute("universe", u.ToString(CultureInfo.InvariantCulture));
            node.AppendChild(e);
        }

        public void LoadFromXml(XmlDocument document, XmlNode node)
        {
            if (node is not XmlElement e) return;
            ShortName = e.GetAttribute("name");
            PortMode = (PhysicalPortMode)(int.TryParse(e.GetAttribute("mode"), out int m) ? m : 0);
            Visible = e.GetAttribute("visible") != "0";
            UniverseOverride = int.TryParse(e.GetAttribute("universe"), out int u) ? u : null;
        }
    }
}
