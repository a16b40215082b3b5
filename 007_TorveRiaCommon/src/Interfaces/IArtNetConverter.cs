using TorveRia.Common.Enums;
using System.Xml;

namespace TorveRia.Common.Interfaces;

/// <summary>
/// Uid and Mac identify a converter. StartUniverse with UniverseCount sets the span of universes it
/// outputs. Oem and EstaManufacturerCode go into the Art-Net packets it sends.
/// </summary>
public interface IArtNetConverter : IArtNetDevice, INamedObject, ISaveLoad, IDevice
{
    System.Guid Uid { get; set; }
	string Mac { get; set; }
	TorveRiaConverterModel ConverterModel { get; set; }
	bool SendFullFrames { get; set; }
	int StartUniverse { get; set; }
	int UniverseCount { get; set; }
	EthernetProtocol EthernetProtocol { get; set; }
	ArtNetControllerTypePort ArtNetControllerTypePort { get; set; }
	int MaxPortCount { get; set; }
	int Delay { get; set; }
	bool SendEmptyPorts { get; set; }
	int Oem { get; set; }
	int EstaManufacturerCode { get; set; }
    bool Blackout { get; set; }
	/// <summary>
	/// Physical ports of the converter; MaxPortCount is configured separately from this list.
	/// </summary>
	public FastObservableCollection<IPhysicalPort> PortList { get; set; }
	void Stop();
	void Start();
	void Restart();
	void LoadFromXml(XmlDocument document, XmlNode xmlNode);
	void SaveToXml(XmlDocument document, XmlNode artNodeOutNode);
	void Send();
	/// <summary>Builds an Art-Net packet for the given universe data.</summary>
	/// <param name="universeData">Channel bytes of the universes to encode.</param>
	/// <param name="artNetPort">UDP destination port to address the packet
	/// at — typically 6454 for Art-Net.</param>
	/// <param name="sequence">Art-Net sequence byte stamped in the packet's
	/// header.</param>
	/// <param name="universeCount">Number of universes encoded in the data
	/// array.</param>
	byte[] GetArtNetPacket(byte[] universeData, int artNetPort, byte sequence, int universeCount);
	/// <summary>
	/// Returns a new converter instance with the same settings.
	/// </summary>
	IArtNetConverter Clone();
    /// <summary>
    /// Sends a macro text command to the device using the given key, sub-key and OEM code.
    /// </summary>
    bool SendCommand(string macroText, byte selectedKey, byte selectedSubKey, int oem);
    int SendShardIndex { get; set; }
	/// <summary>Non-empty when <see cref="IArtNetDevice.IPUnicast"/> is outside this NIC's IPv4 subnet (converter will not see Art-Net).</summary>
	string SubnetWarning { get; }
}
