using System.ComponentModel;

namespace TorveRia.Common.Enums;

/// <summary>
/// Transport the Open DMX USB adapter drives its single universe over.
/// The 485 IC line can only run one to two universes, so a device either
/// speaks real DMX512 on the 3-pin XLR, or becomes an RS485 bridge to a
/// chain of per-universe 6-channel RGBA fixtures.
/// </summary>
[SmartAssembly.Attributes.DoNotObfuscateType]
public enum PhysicalPortMode
{
	/// <summary>Stable DMX512 framing on the XLR pin.</summary>
	[Description("DMX")]
	Dmx = 0,
	/// <summary>Custom RS485 framing toward <see cref="ChannelEncoder">ChannelEncoder</see>s.</summary>
	[Description("RS485")]
	Rs485 = 1
}
