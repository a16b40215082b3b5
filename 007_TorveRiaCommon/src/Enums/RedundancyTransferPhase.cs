namespace TorveRia.Common.Enums;

/// <summary>Phase of the currently active / last project payload transfer.</summary>
[SmartAssembly.Attributes.DoNotObfuscateType]
public enum RedundancyTransferPhase
{
	/// <summary>No transfer has ever run since the process started.</summary>
	Idle = 0,
	/// <summary>Serialising + gzip-encoding the project XML.</summary>
	Packing,
	/// <summary>Chunks are being sent over the wire.</summary>
	Sending,
	/// <summary>Payload delivered and acknowledged by the peer.</summary>
	Done,
	/// <summary>Transfer aborted after retries or cancel.</summary>
	Failed
}
