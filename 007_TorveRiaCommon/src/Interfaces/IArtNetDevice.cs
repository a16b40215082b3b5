using TorveRia.Common.Enums;
using System.Net;
using System.Net.NetworkInformation;

namespace TorveRia.Common.Interfaces;

/// <summary>
/// PhysicalAddress is the MAC. IPBroadcast or IPUnicast is used according to BroadcastMode. Port is
/// the UDP port.
/// </summary>
public interface IArtNetDevice : IDevice, INamedObject, ISaveLoad, IDisposable
{
	PhysicalAddress PhysicalAddress { get; set; }
	IPAddress IPBroadcast { get; set; }
	IPAddress IPUnicast { get; set; }
	int Port { get; set; }
	ArtNetInSendReceiveType BroadcastMode { get; set; }
	/// <summary>
	/// Gets or sets whether to force the network interface.
	/// </summary>
	bool UseCustomNetworkInterface { get; set; }
}
