namespace TorveRia.Common.Enums;

/// <summary>Role of this TorveRia on the redundant pair. Persisted in project config.</summary>
[SmartAssembly.Attributes.DoNotObfuscateType]
public enum RedundancyRole
{
	/// <summary>Configured primary.</summary>
	Primary = 1,
	/// <summary>Configured backup.</summary>
	Backup = 2
}
