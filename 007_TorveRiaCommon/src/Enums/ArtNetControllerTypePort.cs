/*
 * Selects whether converter ports output DMX or SPI; Description gives display text.
 */
namespace TorveRia.Common.Enums;

[SmartAssembly.Attributes.DoNotObfuscateType]
public enum ArtNetControllerTypePort
{
	[System.ComponentModel.Description("DMX")]
	DMX = 0,
    [System.ComponentModel.Description("SPI")]
    SPI = 1
}
