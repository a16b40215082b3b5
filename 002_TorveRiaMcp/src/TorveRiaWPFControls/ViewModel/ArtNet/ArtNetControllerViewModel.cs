/*
 * Settings panel view model for one Art-Net converter: each property reads straight from the
 * converter model. Most setters go through Set, which applies the write and raises the calling
 * property's name. StartUniverse and UniverseCount go through ShiftUniverses instead. It records
 * each port's first universe before the write, then moves the fixtures on each port by how far
 * that port moved, then recomputes the duplicate and out-of-range flags. Choosing a model with a
 * fixed port count also resizes the ports, but only on the concrete ArtNetConverter.
 */
using System;
using System.Linq;
using System.Net;
using TorveRia.Common.Enums;
using TorveRia.Common.Interfaces;
using TorveRiaWPFControls;
using TorveRiaWPFControls.ViewModel;
using TorveRiaWPFControls.ViewModel.ArtNet;

// The converter settings panel's view model stands in the device model's namespace, where its callers look for it.
namespace NorraNia.ArtNet
{
    /// <summary>The converter's settings panel: each setter writes the model and keeps the ports' fixtures in range.</summary>
    public partial class ArtNetControllerViewModel : BaseArtNetConverterViewModel
    {
        public ArtNetControllerViewModel(TorveRiaPlayerViewModel owner, IArtNetConverter converter, FixturePatchViewModel tree) : base(owner, converter, tree)
        {
        }

        public bool BroadcastMode
        {
            get => ArtNodeOut.BroadcastMode == ArtNetInSendReceiveType.Broadcast;
            // true writes Broadcast and false writes Unicast. Any mode other than Broadcast reads
            // back as false.
            set => Set(() => ArtNodeOut.BroadcastMode = value ? ArtNetInSendReceiveType.Broadcast : ArtNetInSendReceiveType.Unicast);
        }

        public EthernetProtocol EthernetProtocol
        {
            get => ArtNodeOut.EthernetProtocol;
            set => Set(() => ArtNodeOut.EthernetProtocol = value);
        }

        public IPAddress IpUnicast
        {
            get => ArtNodeOut.IPUnicast;
            set => Set(() => ArtNodeOut.IPUnicast = value);
        }

        public int Port
        {
            get => ArtNodeOut.Port;
            set => Set(() => ArtNodeOut.Port = value);
        }

        /// <summary>A fixed model sets the converter's port count.</summary>
        public TorveRiaConverterModel Model
        {
            get => ArtNodeOut.ConverterModel;
            // The port count is only adjusted when the model has a fixed count and the converter
            // is an ArtNetConverter. Any other implementation keeps its current ports.
            set => Set(() =>
            {
                ArtNodeOut.ConverterModel = value;
                if (NorraNia.Devices.ArtNet.ConverterModelDetection.HasFixedPortCount(value) && ArtNodeOut is ArtNetConverter c)
                    c.SetPortCount(NorraNia.Devices.ArtNet.ConverterModelDetection.PortCountOf(value));
            });
        }

        public int StartUniverse
        {
            get => ArtNodeOut.StartUniverse;
            set => ShiftUniverses(() => ArtNodeOut.StartUniverse = value);
        }

        public int UniverseCount
        {
            get => ArtNodeOut.UniverseCount;
            set => ShiftUniverses(() => ArtNodeOut.UniverseCount = value);
        }

        public bool SendEmptyPorts
        {
            get => ArtNodeOut.SendEmptyPorts;
            set => Set(() => ArtNodeOut.SendEmptyPorts = value);
        }

        public bool UseCustomNetworkInterface
        {
            get => ArtNodeOut.UseCustomNetworkInterface;
            set => Set(() => ArtNodeOut.UseCustomNetworkInterface = value);
        }

        public INetworkDevice SelectedNetworkDevice
        {
            // Matches the engine's network device list by physical address. It gives null when the
            // engine or the list is missing or nothing matches. Setting null clears the stored
            // address.
            get => NorraNia.LSEngine.Instance?.ArtNetEngine?.NetworkDevicesList?.FirstOrDefault(d => Equals(d.PhysicalAddress, ArtNodeOut.PhysicalAddress));
            set => Set(() => ArtNodeOut.PhysicalAddress = value?.PhysicalAddress);
        }

        public bool Visible
        {
            get => ArtNodeOut.Visible;
            set => Set(() => ArtNodeOut.Visible = value);
        }

        /// <summary>
        /// CallerMemberName fills name with the calling property, for example "Port", so only that
        /// binding refreshes.
        /// </summary>
        private void Set(Action apply, [System.Runtime.CompilerServices.CallerMemberName] string name = null)
        {
            apply();
            RaisePropertyChanged(name);
        }

        /// <summary>Moves the fixtures of each port with the port's first universe, as the panel does.</summary>
        private void ShiftUniverses(Action apply, [System.Runtime.CompilerServices.CallerMemberName] string name = null)
        {
            // The snapshot must be taken before the write; without it the per-port shift could not
            // be computed.
            var before = ArtNodeOut.PortList.Select(p => p.StartUniverse1).ToList();
            apply();
            // Ports are paired by index up to the shorter of the old and new lists, so ports added
            // by the change get no shift.
            for (int i = 0; i < ArtNodeOut.PortList.Count && i < before.Count; i++)
            {
                // Example: a port whose first universe moves from 5 to 7 shifts each of its
                // fixtures by 2, so a fixture at universe 6 goes to 8.
                int shift = ArtNodeOut.PortList[i].StartUniverse1 - before[i];
                if (shift == 0) continue;
                foreach (IBaseFixturePatchElement el in ArtNodeOut.PortList[i].FixturesList) el.StartUniverse += shift;
            }
            // The flags are recomputed only after the fixtures have moved, so they reflect the new
            // positions.
            UpdateUniverseDuplicates();
            UpdateIsOutOfRange();
            RaisePropertyChanged(name);
        }
    }

}
