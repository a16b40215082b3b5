// Stand-in for the USB-DMX (FTDI) hardware layer: no USB-DMX interface is driven on this machine, so
// the storage lists only devices a host adds and nothing is opened or sent.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using TorveRia.Common;
using TorveRia.Common.Enums;
using TorveRia.Common.Events;
using TorveRia.Common.Interfaces;

namespace NorraNia.Devices.DMX_USB
{
    /// <summary>A USB-DMX interface (FTDI chip) with its DMX ports.</summary>
    public partial class DmxFtdi : IDmxInDevice
    {
        /// <summary>
        /// Ports are named "1", "2" and so on; a portCount of 0 or less gives no ports.
        /// </summary>
        public DmxFtdi(string serial, int portCount = 1)
        {
            Serial = serial;
            Header = "USB-DMX " + serial;
            for (int i = 0; i < portCount; i++) Ports.Add(new DmxPort(this) { ShortName = (i + 1).ToString() });
        }

        public string Serial { get; }

        public string Header { get; set; }

        public List<DmxPort> Ports { get; } = new List<DmxPort>();

        public DeviceTypeCode DeviceType => DeviceTypeCode.DmxUsbPro;

        public RunStatus Status { get; private set; } = RunStatus.Stopped;

        public bool Visible { get; set; } = true;

#pragma warning disable CS0067
        public event OnReceiveData ReceiveData;
#pragma warning restore CS0067

        /// <summary>
        /// Start and Stop only switch Status, and Dispose calls Stop.
        /// </summary>
        public void Start() => Status = RunStatus.Running;

        public void Stop() => Status = RunStatus.Stopped;

        public void Dispose() => Stop();
    }

    /// <summary>One DMX port of a USB-DMX interface: one universe.</summary>
    public partial class DmxPort : IPhysicalPort
    {
        public DmxPort(DmxFtdi device)
        {
            Device = device;
        }

        public IDevice Device { get; }

        public IndexedSet<IBaseFixturePatchElement> FixturesList { get; set; } = new IndexedSet<IBaseFixturePatchElement>();

        public int StartUniverse1 { get; set; } = 1;

        /// <summary>
        /// A port carries a single universe, so its last universe is its start universe.
        /// </summary>
        public int LastUniverse1 => StartUniverse1;

        /// <summary>
        /// This is the highest last address among all fixtures on the port, not necessarily that of
        /// the last one in the list.
        /// </summary>
        public AddressUniverse LastAddress => GetLastAddress(FixturesList.Count);

        /// <summary>
        /// Address 0 means no fixture ended above the starting value that GetLastAddress uses, so
        /// the next free address is 1 of the start universe. Otherwise it is one past the last
        /// address; a last address of 24 gives 25.
        /// </summary>
        public AddressUniverse NextAddress => LastAddress.Address == 0 ? new AddressUniverse(1, StartUniverse1) : LastAddress + 1;

        public bool Visible { get; set; } = true;

        public string ShortName { get; set; } = string.Empty;

        public PhysicalPortMode PortMode { get; set; } = PhysicalPortMode.Dmx;

        public IPortData GetData(ArtNetControllerTypePort artNetControllerTypePort) => null;

        public IPortDataWithFixtures GetDataWithFixtures() => null;

        public void Add(IBaseFixturePatchElement basePatchElement)
        {
            // A fixture already listed is not added again, but its Port is always set to this
            // port.
            if (!FixturesList.Contains(basePatchElement)) FixturesList.Add(basePatchElement);
            basePatchElement.Port = this;
        }

        public IEnumerable<IBaseFixturePatchElement> GetFixtureErrors() =>
            FixturesList.Where(el => el.StartUniverse != StartUniverse1 || el.LastAddress.Universe != StartUniverse1).ToList();

        public AddressUniverse GetLastAddress(int index)
        {
            AddressUniverse last = new AddressUniverse(0, StartUniverse1);
            // Only the first index fixtures are scanned, and an index above the list's count stops
            // at its end; index 0 returns address 0 of the start universe.
            for (int i = 0; i < index && i < FixturesList.Count; i++)
                if (FixturesList[i].LastAddress > last) last = FixturesList[i].LastAddress;
            return last;
        }

        public void SaveToXml(XmlDocument document, XmlNode node)
        {
        }

        public void LoadFromXml(XmlDocument document, XmlNode node)
        {
        }
    }

    /// <summary>The USB-DMX devices known to the engine (none are detected here).</summary>
    public sealed class DmxUsbStorage : IDmxUsbStorage
    {
        private readonly List<IDmxInDevice> _devices = new List<IDmxInDevice>();

        public IEnumerator<IDmxInDevice> GetEnumerator() => _devices.GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

        public void SaveToXml(XmlDocument document)
        {
        }

        public void LoadFromXml(XmlDocument document)
        {
        }

        /// <summary>
        /// Returns null when no DmxFtdi has that serial.
        /// </summary>
        public IDmxInDevice GetFtdi(string serial) => _devices.OfType<DmxFtdi>().FirstOrDefault(d => d.Serial == serial);

        public IEnumerable<IDmxInDevice> GetDevices() => _devices.ToList();

        public void AddDevice(IDmxInDevice device) => _devices.Add(device);

        /// <summary>
        /// The index is clamped, so an out-of-range value inserts at the front or the end.
        /// </summary>
        public void InsertDevice(int index, IDmxInDevice device) => _devices.Insert(Math.Clamp(index, 0, _devices.Count), device);

        public bool RemoveDevice(IDmxInDevice device) => _devices.Remove(device);

        public int IndexOf(IDmxInDevice device) => _devices.IndexOf(device);

        /// <summary>
        /// The replacement takes the old device's place, or is appended when the old device is not
        /// listed.
        /// </summary>
        public void ReplaceDevice(IDmxInDevice oldDevice, IDmxInDevice newDevice)
        {
            int i = _devices.IndexOf(oldDevice);
            if (i >= 0) _devices[i] = newDevice;
            else _devices.Add(newDevice);
        }

        public void Dispose()
        {
            // Each device is disposed, but the list itself is left as it is.
            foreach (IDmxInDevice d in _devices) d.Dispose();
        }
    }
}
