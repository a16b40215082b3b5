namespace TorveRia.Common.Enums;

/// <summary>Built-in DMX output device backend kinds.</summary>
[SmartAssembly.Attributes.DoNotObfuscateType]
public enum DeviceTypeCode
{
	/// <summary>Art-Net node output.</summary>
	ArtNetNodeOut,
	/// <summary>Art-Net node input.</summary>
	ArtNetNodeIn,
	/// <summary>MIDI I/O.</summary>
	Midi,
	/// <summary>Open DMX USB.</summary>
	OpenDmx,
	/// <summary>DMX USB PRO.</summary>
	DmxUsbPro,
	/// <summary>Ultra DMX.</summary>
	UltraDmx,
	/// <summary>Serial COM I/O.</summary>
	SerialCom
}
