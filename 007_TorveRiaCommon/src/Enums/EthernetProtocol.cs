/*
 * Selects the Ethernet DMX protocol, Art-Net or sACN, with display names.
 */
namespace TorveRia.Common.Enums;

[SmartAssembly.Attributes.DoNotObfuscateType]
public enum EthernetProtocol
{
	[System.ComponentModel.Description("ArtNet")]
	ArtNet = 0,
    [System.ComponentModel.Description("sACN")]
    sACN = 1
}
