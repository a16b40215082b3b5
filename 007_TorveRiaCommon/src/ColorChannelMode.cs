/*
 * Lists four ways a color channel is handled; Direct is 0, the default.
 */
namespace TorveRia.Common;

[SmartAssembly.Attributes.DoNotObfuscateType]
public enum ColorChannelMode
{
	Direct,
	Disabled,
	Virtual,
	AddToIntensity
}
