namespace TorveRia.Common.Enums;

/// <summary>Runtime redundancy state shown on the timeline status lamp.</summary>
[SmartAssembly.Attributes.DoNotObfuscateType]
public enum RedundancyNodeState
{
	/// <summary>Disabled or not initialised yet.</summary>
	Disabled = 0,
	/// <summary>Heartbeat silence - assuming our configured role until a peer is heard.</summary>
	Starting,
	/// <summary>This node is currently serving outputs.</summary>
	Active,
	/// <summary>The peer is serving outputs; this node is silent but heartbeating.</summary>
	Standby
}
