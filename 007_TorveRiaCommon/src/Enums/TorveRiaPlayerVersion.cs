/*
 * Tells player generation V1 (0, the default) from V2, with display labels.
 */
namespace TorveRia.Common.Enums;

[SmartAssembly.Attributes.DoNotObfuscateType]
public enum TorveRiaPlayerVersion
{
	[System.ComponentModel.Description("Player V1")]
	V1 = 0,
	[System.ComponentModel.Description("Player V2")]
	V2 = 1
}
